// Stand-in for the definitions of Proxy.Mono.Transport.PrxNetClient that MessageServer, its listener and Utility use:
// result codes, message types, connection details, event arguments and certificate-error records.
using System;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public enum TransportProtocols
    {
        TCP
    }

    public class PrxNetClientException : Exception
    {
        public PrxNetClientException(string message)
            : base(message)
        {
        }
    }

    public static class PrxNetClientDef
    {
        public const int S_OK = 0;
        public const int E_NET_TRANSPORT_NOT_CONNECTED = unchecked((int)0x8A0E0001);
        public const int E_NETSESSION_PEER_DISCONNECT = unchecked((int)0x8A0E0002);

        // the MsgServer message types, as in MsgServer's Const
        public const uint ASMSG_RPC_CMD_INVOKE = 0x00000000;
        public const uint ASMSG_RESULT = 0x8000;
        public const uint ASMSG_ERR_DISCONNECT = 0x8001;
        public const uint ASMSG_DB_QUERY = 0x00010000;
        public const uint ASMSG_DB_DATASET = 0x00010001;
        public const uint ASMSG_DB_FLAGS = 0x00010002;
        public const uint ASMSG_DB_SET = 0x00010003;
        public const uint ASMSG_DB_GET = 0x00010004;
        public const uint ASMSG_DB_DELETE = 0x00010005;
        public const uint ASMSG_DB_SET_GET = 0x00010006;
        public const uint ASMSG_DB_NOTIFICATION = 0x00010007;
        public const uint ASMSG_DB_DELETEEX = 0x00010008;
        public const uint ASMSG_DB_QUERYEX = 0x00010009;
        public const uint ASMSG_DB_ROW = 0x00018000;
    }

    public static class NetSessionMgrDef
    {
        public enum ProgressState
        {
            Connecting
        }
    }

    public class ConnectionInfo
    {
        public string Station { get; set; }
        public string Protocol { get; set; }
        public string Application { get; set; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class ConnectedEventArgs : EventArgs
    {
    }

    public class DisconnectedEventArgs : EventArgs
    {
        public DisconnectedEventArgs(int hResult)
        {
            HResult = hResult;
        }

        public int HResult { get; }
    }

    public class ConnectionProgressEventArgs : EventArgs
    {
        public ConnectionProgressEventArgs(NetSessionMgrDef.ProgressState progress)
        {
            Progress = progress;
        }

        public NetSessionMgrDef.ProgressState Progress { get; }
    }

    public enum CertErrorAction
    {
    }

    public class ProxyEncodedCert
    {
        public uint Encoding { get; set; }
        public string Name { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public byte[] Data { get; set; }
        public byte[] Thumbprint { get; set; }
    }

    public class ProxyCertError
    {
        public ProxyEncodedCert Cert { get; set; }
        public int Error { get; set; }
        public CertErrorAction Action { get; set; }
    }
}
