/*
 * Maps target slot numbers to the request targets that handle RPC invocations for them; RpcServer
 * looks up the slot of each incoming invoke here, and an unknown slot yields null.
 */
namespace Proxy.Mono.Transport.MsgServer
{
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Net.Sockets;


	//####################################################################
	//=====================================================================
	public class RpcDirectory
	{
		private Dictionary<uint, IMsgSrvRequestTarget> m_RpcServers = new Dictionary<uint, IMsgSrvRequestTarget>();
		private Proxy.Mono.Utility.PrxLog.InstanceLogger instanceLogger;

		public int RegisterServer(uint targetslot, IMsgSrvRequestTarget requestTarget)
		{
			// Registering a slot that is already taken replaces the previous target instead of
			// throwing, and the call always returns Result.OK.
			if(m_RpcServers.ContainsKey(targetslot)) m_RpcServers.Remove(targetslot);
			m_RpcServers.Add(targetslot, requestTarget);
			return Result.OK;
		}
		public IMsgSrvRequestTarget GetServer(uint targetslot)
		{
			IMsgSrvRequestTarget server = null;
			if(m_RpcServers.ContainsKey(targetslot)) server = m_RpcServers[targetslot];
			return server;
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
