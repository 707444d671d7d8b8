/*
 * Handles incoming RPC invoke requests by looking up the handler registered for the request's
 * target slot in an RpcDirectory and passing the request and reply target on. Anything it cannot
 * route is answered at once with an E_NOTIMPL reply carrying the request's ID.
 */
namespace Proxy.Mono.Transport.MsgServer
{
	//####################################################################
	//=====================================================================
	public class RpcServer : IMsgSrvRequestTarget
	{
		private const ulong LogCategory = Proxy.Mono.Utility.PrxLog.DebugCategory.RPC;
		private const int E_NOTIMPL = unchecked((int)0x80004001);
		private const uint SLOT_COMMAND_REPLY = Const.MSG_RESULT;

		private RpcDirectory m_RpcDirectory;
		private Proxy.Mono.Utility.PrxLog.InstanceLogger instanceLogger;

		public RpcServer(RpcDirectory directory)
		{
			m_RpcDirectory = directory;
		}

		public int Request(Message request, IMsgSrvReplyTarget replyTarget)
		{
			if(request.OpCode == Const.MSG_RPC_CMD_INVOKE)
			{
				IMsgSrvRequestTarget server = m_RpcDirectory.GetServer(request.TargetSlot);
				if(server != null)
				{
					Log.WriteInfo(LogCategory, "Request processing invoke");
					server.Request(request, replyTarget);
				}
				else
				{
					Log.WriteError(LogCategory, "Request no server for slot {0}", request.TargetSlot);
					Reply(E_NOTIMPL, request.ID, replyTarget);
				}
			}
			else
			{
				Log.WriteError(LogCategory, "Request invalid opcode {0}", request.OpCode);
				Reply(E_NOTIMPL, request.ID, replyTarget);
			}
			// Result.OK is returned on every path; failures reach the caller only as the reply's
			// result code.
			return Result.OK;
		}

		public static void Reply(int hr, uint ID, IMsgSrvReplyTarget replyTarget)
		{
			RpcReply reply = new RpcReply(hr);
			// The request's ID is reused so the caller can match this reply; the payload is a bare
			// reply header with no out values.
			Message message = new Message(ID, SLOT_COMMAND_REPLY, reply.GetBytes());
			replyTarget.Reply(message);
		}

		private Proxy.Mono.Utility.PrxLog.InstanceLogger Log
		{
			get
			{
				if(instanceLogger == null)
				{
					instanceLogger = new Proxy.Mono.Utility.PrxLog.InstanceLogger(Debug.Log, this);
				}
				return instanceLogger;
			}
		}
	}
}
