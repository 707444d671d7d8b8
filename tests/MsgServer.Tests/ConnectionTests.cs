/*
 * Drives MessageServer and MessageServerListener over TCP on the local machine. The cases are a
 * connection that succeeds at both ends, connects that fail because the port no longer listens or
 * no listener has that application name, a listen on a port that is already taken, disconnects
 * with and without an error code, and a second connect after a disconnect. Each test turns an
 * event into a TaskCompletionSource and awaits it through Loopback.Within.
 * RunContinuationsAsynchronously keeps the test from resuming inside the event handler on the
 * thread that raised it, and TrySetResult lets a repeated event pass without throwing.
 */
using System;
using System.Threading.Tasks;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Xunit;

namespace MsgServer.Tests
{
    // ServerMgr is one per process: tests that listen run one at a time
    [Collection("ServerMgr")]
    public class ConnectionTests
    {
        [Fact]
        public async Task ClientConnectsAndBothEndsSucceed()
        {
            using (var loopback = await Loopback.ConnectAsync())
            {
                Assert.NotNull(loopback.Server);
                // The two ends of one connection must tell themselves apart: only the accepted end
                // counts as the server.
                Assert.True(loopback.Server.IsServer);
                Assert.False(loopback.Client.IsServer);
            }
        }

        [Fact]
        public async Task ConnectFailsWhereNothingListensAnyMore()
        {
            var listener = new MessageServerListener();
            int port = Loopback.FreePort();
            // Listen returns 0 on success. Stopping at once leaves a port that was just free and
            // now refuses connections.
            Assert.Equal(0, listener.Listen(TransportProtocols.TCP, port, Loopback.Application));
            listener.Stop();
            var client = new MessageServer();
            bool progressed = false;
            var failed = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Progress is expected even though the connect fails, because the Connecting notice
            // comes before the socket is tried.
            client.ConnectionProgress += (s, e) => progressed = true;
            client.ConnectFailed += (s, e) => failed.TrySetResult(e.Exception);
            client.Connect("TCP", port, Loopback.Application, "localhost", default, "", "", "", default, default, 1);
            Assert.NotNull(await Loopback.Within(failed.Task));
            Assert.True(progressed);
            client.Disconnect();
        }

        [Fact]
        public async Task ConnectFailsForAnApplicationNobodyListensFor()
        {
            var listener = new MessageServerListener();
            var listenerError = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The listener is expected to report the unknown name on its own Error event, apart
            // from the client's failure.
            listener.Error += e => listenerError.TrySetResult(e);
            int port = Loopback.FreePort();
            Assert.Equal(0, listener.Listen(TransportProtocols.TCP, port, Loopback.Application));
            var client = new MessageServer();
            var failed = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.ConnectFailed += (s, e) => failed.TrySetResult(e.Exception);
            try
            {
                client.Connect("TCP", port, "NoSuchApplication", "localhost", default, "", "", "", default, default, 1);
                // Both ends see a PrxNetClientException. The client sees it for the refused hello,
                // and the listener sees it for the name that nobody watches.
                Assert.IsType<PrxNetClientException>(await Loopback.Within(failed.Task));
                Assert.IsType<PrxNetClientException>(await Loopback.Within(listenerError.Task));
            }
            finally
            {
                client.Disconnect();
                listener.Stop();
            }
        }

        [Fact]
        public void ListenOnAPortInUseFails()
        {
            // Port 0 lets the operating system choose a free port, which this holder then keeps
            // bound for the test.
            var holder = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, 0);
            holder.Start();
            var listener = new MessageServerListener();
            try
            {
                int port = ((System.Net.IPEndPoint)holder.LocalEndpoint).Port;
                // A taken port shows up as this result code from Listen, not as an exception.
                Assert.Equal(unchecked((int)0xC004C000), listener.Listen(TransportProtocols.TCP, port, Loopback.Application));
            }
            finally
            {
                listener.Stop();
                holder.Stop();
            }
        }

        [Fact]
        public async Task StopWithErrorDisconnectsThePeerWithThatCode()
        {
            using (var loopback = await Loopback.ConnectAsync())
            {
                var disconnected = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                loopback.Server.Disconnected += (s, e) => disconnected.TrySetResult(e.HResult);
                // The server's Disconnected should carry exactly the code the client stopped with,
                // not the plain peer-disconnect code that DisconnectEndsThePeer expects.
                loopback.Client.StopWithError(unchecked((int)0x8A0F1234));
                Assert.Equal(unchecked((int)0x8A0F1234), await Loopback.Within(disconnected.Task));
            }
        }

        [Fact]
        public async Task ClientConnectsAgainAfterDisconnect()
        {
            using (var loopback = await Loopback.ConnectAsync())
            {
                // The RPC handler is registered once, while the first connection is still up. The
                // call over the second connection must still reach it and return 0.
                loopback.Rpc.RegisterServer(Const.MSG_SLOT_RPC, new RpcHandler());
                loopback.Client.Disconnect();
                var clientUp = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // This subscribes before Connect is called, so a success raised from the
                // connecting task cannot be missed.
                loopback.Client.ConnectSucceeded += (s, e) => clientUp.TrySetResult(true);
                loopback.Client.Connect("TCP", loopback.Port, Loopback.Application, "localhost", default, "", "", "", default, default, 1);
                await Loopback.Within(clientUp.Task);
                Assert.Equal(0, await Loopback.Within(new RpcClient(loopback.Client, 5).InvokeAsync()));

                // and the new connection ends as the first one would
                var disconnected = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                loopback.Client.Disconnected += (s, e) => disconnected.TrySetResult(e.HResult);
                loopback.Server.Disconnect();
                await Loopback.Within(disconnected.Task);
                // Once the peer has gone, an RPC call returns E_NET_TRANSPORT_NOT_CONNECTED as its
                // result instead of throwing.
                Assert.Equal(PrxNetClientDef.E_NET_TRANSPORT_NOT_CONNECTED, await Loopback.Within(new RpcClient(loopback.Client, 5).InvokeAsync()));
            }
        }

        [Fact]
        public async Task DisconnectEndsThePeer()
        {
            using (var loopback = await Loopback.ConnectAsync())
            {
                var disconnected = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                loopback.Client.Disconnected += (s, e) => disconnected.TrySetResult(e.HResult);
                loopback.Server.Disconnect();
                // A disconnect that sends no error code reaches the other end as
                // E_NETSESSION_PEER_DISCONNECT.
                Assert.Equal(PrxNetClientDef.E_NETSESSION_PEER_DISCONNECT, await Loopback.Within(disconnected.Task));
            }
        }
    }
}
