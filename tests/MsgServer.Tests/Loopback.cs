/*
 * Brings up a real TCP connection on the loopback interface for each test. ConnectAsync hooks
 * AcceptConnection before listening, so each accepted server connection gets the RPC and DB
 * request targets and is kept in Server. It then listens on a port from FreePort, connects the
 * client, and waits for both sides to report ConnectSucceeded. Every wait goes through Within, so
 * a stalled connection fails the test after ten seconds instead of hanging. Dispose closes the
 * client before stopping the listener.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Xunit;

namespace MsgServer.Tests
{
    /// <summary>
    /// A listener and a client connected over loopback on a free port, joined as a caller joins them:
    /// the accepted MessageServer serves RPCs and databases from Rpc and Db.
    /// </summary>
    sealed class Loopback : IDisposable
    {
        public const string Application = "MsgServerTests";
        public readonly MessageServerListener Listener = new MessageServerListener();
        public readonly MessageServer Client = new MessageServer();
        public readonly RpcDirectory Rpc = new RpcDirectory();
        public readonly DbDirectory Db = new DbDirectory();
        public MessageServer Server;
        public int Port;

        /// <summary>
        /// Binding to port 0 lets the operating system choose an unused port. The probe reads that
        /// port back and releases it, so Listen can take it.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static async Task<T> Within<T>(Task<T> task)
        {
            // WhenAny completes with whichever task finishes first; if the ten-second delay wins,
            // Assert.Same fails the test. The second await then yields the result or rethrows the
            // task's exception.
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(10))));
            return await task;
        }

        public static async Task<Loopback> ConnectAsync(int protocolVersionForV2Headers = int.MaxValue, int requestedVersion = 1)
        {
            var loopback = new Loopback();
            // Asynchronous continuations keep TrySetResult, called from the transport's event,
            // from running the awaiting test code inline on that thread.
            var serverUp = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var clientUp = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            loopback.Listener.ProtocolVersionForV2Headers = protocolVersionForV2Headers;
            loopback.Listener.AcceptConnection += server =>
            {
                server.RegisterRequestTarget(Const.MSG_SLOT_RPC, new RpcServer(loopback.Rpc));
                server.RegisterRequestTarget(Const.MSG_SLOT_DB, new DbServer(loopback.Db));
                // TrySetResult ignores a repeated ConnectSucceeded event, where SetResult would
                // throw.
                server.ConnectSucceeded += (s, e) => serverUp.TrySetResult(true);
                loopback.Server = server;
            };
            int port = loopback.Port = FreePort();
            // Listen reports success as 0.
            Assert.Equal(0, loopback.Listener.Listen(TransportProtocols.TCP, port, Application));
            loopback.Client.ProtocolVersionForV2Headers = protocolVersionForV2Headers;
            loopback.Client.ConnectSucceeded += (s, e) => clientUp.TrySetResult(true);
            loopback.Client.Connect("TCP", port, Application, "localhost", default, "", "", "", default, default, requestedVersion);
            // The server side is awaited first, but both must come up before the pair is returned.
            await Within(serverUp.Task);
            await Within(clientUp.Task);
            return loopback;
        }

        /// <summary>
        /// The listener is stopped only after the client is disconnected.
        /// </summary>
        public void Dispose()
        {
            // the server's end stops by itself when it sees the client go
            Client.Disconnect();
            Listener.Stop();
        }
    }
}
