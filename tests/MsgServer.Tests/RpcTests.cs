/*
 * Runs RPC calls end to end through a Loopback connection, with an RpcHandler registered in the
 * pair's RpcDirectory. Call builds a request of four in-parameters and three out-parameter types.
 * The tests check what reaches the handler, what comes back, and the result codes when nothing is
 * registered, when function 0 is used, and when the connection drops mid-call. The "ServerMgr"
 * collection makes xUnit run these tests one after another, never alongside the other classes in
 * that collection.
 */
using System.Threading.Tasks;
using Proxy.Mono.Transport.MsgServer;
using Xunit;

namespace MsgServer.Tests
{
    [Collection("ServerMgr")]
    public class RpcTests
    {
        /// <summary>
        /// Out-parameter type codes, narrowed to bytes for AddOutParam.
        /// </summary>
        const byte OUT_I4 = (byte)Const.RPC_OUT_I4;
        const byte OUT_I8 = (byte)Const.RPC_OUT_I8;
        const byte OUT_PTR = (byte)Const.RPC_OUT_PTR;

        /// <summary>
        /// Registration happens after connecting. The ErrorPaths test shows that a handler
        /// registered between calls is reached by the next call.
        /// </summary>
        static async Task<Loopback> ConnectWithHandler(RpcHandler handler)
        {
            var loopback = await Loopback.ConnectAsync();
            loopback.Rpc.RegisterServer(Const.MSG_SLOT_RPC, handler);
            return loopback;
        }

        /// <summary>
        /// In-parameters in order are a string, an int, 1L &lt;&lt; 40 as a long, and a record.
        /// They are followed by out slots for an int, a long and a pointer.
        /// </summary>
        static RpcClient Call(MessageServer client, uint function)
        {
            var call = new RpcClient(client, function);
            call.AddParam("text");
            call.AddParam(42);
            call.AddParam(1L << 40);
            call.AddParam(MemoryDataset.Row("k", "v"));
            call.AddOutParam(OUT_I4);
            call.AddOutParam(OUT_I8);
            call.AddOutParam(OUT_PTR);
            return call;
        }

        [Fact]
        public async Task InvokeAsyncCarriesInParamsAndReturnsOutParams()
        {
            var handler = new RpcHandler();
            using (var loopback = await ConnectWithHandler(handler))
            {
                var call = Call(loopback.Client, 5);
                Assert.Equal(0, await Loopback.Within(call.InvokeAsync()));

                object[] received = await Loopback.Within(handler.Called.Task);
                Assert.Equal("text", received[0]);
                Assert.Equal(42, received[1]);
                Assert.Equal(1L << 40, received[2]);
                // The record parameter reaches the handler as its raw Data bytes.
                Assert.Equal(MemoryDataset.Row("k", "v").Data, (byte[])received[3]);
                Assert.Equal(0, call.ResultCode);
                // The handler's answers 7, 70000000000 and "seven" land at indices 4 to 6, after
                // the four in-parameters.
                Assert.Equal(new object[] { null, null, null, null, 7, 70000000000L, "seven", null }, call.ResultParams);
            }
        }

        [Fact]
        public async Task InvokeWaitsAndInvokeNoWaitDoesNot()
        {
            var handler = new RpcHandler();
            using (var loopback = await ConnectWithHandler(handler))
            {
                var call = Call(loopback.Client, 5);
                // Invoke blocks until the reply arrives, so it runs on the thread pool where
                // Within can bound it.
                Assert.Equal(0, await Loopback.Within(Task.Run(() => call.Invoke())));
                Assert.Equal("seven", call.ResultParams[6]);

                // Registering a second handler on the same slot replaces the first, giving a fresh
                // Called task.
                var unanswered = new RpcHandler();
                loopback.Rpc.RegisterServer(Const.MSG_SLOT_RPC, unanswered);
                Assert.Equal(0, new RpcClient(loopback.Client, RpcHandler.NO_ANSWER).InvokeNoWait());
                // No parameters were added to this call, so the handler receives an empty array.
                Assert.Empty(await Loopback.Within(unanswered.Called.Task));
            }
        }

        [Fact]
        public async Task ErrorPaths()
        {
            // Registered only after the first two calls, so those run against an empty slot.
            var handler = new RpcHandler();
            using (var loopback = await Loopback.ConnectAsync())
            {
                // nothing registered for the RPC slot
                Assert.Equal(unchecked((int)0x80004001), await Loopback.Within(Call(loopback.Client, 5).InvokeAsync()));
                // function 0 is never sent
                Assert.Equal(-1978727926, await new RpcClient(loopback.Client, 0).InvokeAsync());

                loopback.Rpc.RegisterServer(Const.MSG_SLOT_RPC, handler);
                Task<int> pending = new RpcClient(loopback.Client, RpcHandler.NO_ANSWER).InvokeAsync();
                // Waiting for the handler guarantees the disconnect happens while the call is
                // still unanswered.
                await Loopback.Within(handler.Called.Task);
                loopback.Client.Disconnect();
                // The pending call completes with an error code instead of waiting forever.
                Assert.Equal(-1978727924, await Loopback.Within(pending));
            }
        }
    }
}
