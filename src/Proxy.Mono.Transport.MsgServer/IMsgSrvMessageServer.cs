/*
 * Declares the contracts that link the message server to its peers. A factory delegate makes a
 * dataset for a table name. The server interface registers request handlers by slot and sends
 * Message requests. Two further interfaces describe the reply and request targets. RpcServer in
 * this namespace implements IMsgSrvRequestTarget and answers through IMsgSrvReplyTarget.Reply.
 */
namespace Proxy.Mono.Transport.MsgServer
{
	using Proxy.Mono.Transport.PrxNetClient;
	using Proxy.Mono.Transport.PrxNetClient.Asf;
	using Proxy.Mono.Utility;
	using Proxy.Mono.Utility.PrxCom;
	using System.Threading.Tasks;

	public delegate IMsgSrvDataset DatasetFactory(string table, IMsgSrvReplyTarget replyTarget);
	//####################################################################
	//=====================================================================
	public interface IMsgSrvMessageServer
	{
		//---------------------------------------------------------------------
		void RegisterRequestTarget(int nSlot, IMsgSrvRequestTarget Target);
		void UnregisterRequestTarget(int nSlot);
		//---------------------------------------------------------------------
		int Start();      
		int Stop(int ErrorCode = Result.OK);     
		int Connect(string Protocol, int Port, string Application, string Station, ItemNameType ItemType, string Item, 
			string Username, string Password, MediumType ReadableStream, MediumType WritableStream, int ReadableStreamProtocolVersion);
		int Disconnect();       

		int RequestMessageID(IMsgSrvReplyTarget ReplyTarget, out uint ID);
		/// <summary>
		/// Async form of RequestMessageID: the status and the allocated ID come back as one tuple
		/// instead of a return value plus an out parameter.
		/// </summary>
		Task<(int Result, uint MessageID)> RequestMessageIDAsync(IMsgSrvReplyTarget ReplyTarget);

		int Request(Message message);
		Task<int> RequestAsync(Message message);
		int StopWithError ( int ErrorCode );

		ConnectionInfo CurrentConnection { get; }
		bool IsServer { get; }
	} //}}}
	public interface IMsgSrvReplyTarget
	{
		int Reply(Message message);
		int ReplyTargetID(out int ID);
		object ReplyTarget { get; set; }
	}
	public interface IMsgSrvRequestTarget
	{
		int Request(Message message, IMsgSrvReplyTarget ReplyTarget);
	}
}
