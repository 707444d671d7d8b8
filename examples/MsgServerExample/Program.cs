// The caller's part of the library, in one process: a listener that serves one RPC handler and one dataset,
// and a client that connects to it over loopback, calls the RPC, stores and lists records and reads the schema.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Utility.PrxCom;

namespace MsgServerExample
{
    /// <summary>
    /// The example's dataset: records kept in a list, each a name (field 0) and an id (field 1).
    /// </summary>
    class NamesDataset : IMsgSrvDataset
    {
        const int E_NOTIMPL = unchecked((int)0x80004001);
        public static readonly SchemaField[] Schema = { new SchemaField("name", 's', 0), new SchemaField("id", 'i', 1) };
        readonly List<Record> m_Records = new List<Record>();
        int m_Current;

        public int EnumStart(Record record)
        {
            // The record argument is ignored. The cursor goes to -1 so that the first EnumNext
            // moves it onto index 0.
            m_Current = -1;
            return 0;
        }

        /// <summary>
        /// Returns 0 while the advanced cursor is on a record and 1 once it passes the end. With
        /// two stored records, three calls return 0, 0, then 1.
        /// </summary>
        public int EnumNext() => ++m_Current < m_Records.Count ? 0 : 1;

        public int GetCurrent(out Record record)
        {
            // Valid only after EnumNext has returned 0; before that, or past the end, the index is
            // out of range for the list.
            record = m_Records[m_Current];
            return 0;
        }

        public int EnumEnd() => 0;

        public int SetRecord(uint nFlags, Record record)
        {
            // The flags are ignored and every call appends, so storing the same name or id twice
            // keeps both records.
            m_Records.Add(record);
            return 0;
        }

        public int SetGetRecord(uint nFlags, Record record, out Record recordGet)
        {
            recordGet = null;
            return E_NOTIMPL;
        }

        public int DeleteRecord(uint nFlags, Record record) => E_NOTIMPL;

        public int GetRecord(Record record, out Record recordGet)
        {
            recordGet = null;
            return E_NOTIMPL;
        }

        public int EnableNotification(uint nFlags, uint nBitFlags, Record record) => E_NOTIMPL;
    }

    /// <summary>
    /// The example's RPC handler: answers the sum of its two integer parameters.
    /// </summary>
    class AddHandler : IMsgSrvRequestTarget
    {
        public int Request(Message message, IMsgSrvReplyTarget replyTarget)
        {
            // The two parameters are cast straight to int; with the client below they are 2 and 3,
            // so the reply parameter is 5.
            var command = new RpcCommand(message);
            var reply = new RpcReply(0);
            reply.AddReplyParam((int)command.Params[0] + (int)command.Params[1]);
            // The answer message carries the request's ID, and the reply is packaged into it
            // before being handed to the reply target.
            var answer = new Message(message.ID, 0, null);
            reply.Package(answer);
            return replyTarget.Reply(answer);
        }
    }

    static class Program
    {
        const string APPLICATION = "MsgServerExample";

        static async Task<int> Main(string[] args)
        {
            // The first argument, if given, must parse as an integer or int.Parse throws;
            // otherwise port 5405 is used.
            int port = args.Length > 0 ? int.Parse(args[0]) : 5405;

            var rpcDirectory = new RpcDirectory();
            rpcDirectory.RegisterServer(Const.MSG_SLOT_RPC, new AddHandler());
            var dbDirectory = new DbDirectory();
            var names = new NamesDataset();
            // The factory ignores its table and reply-target arguments and returns the one
            // instance, so every connection sees the same records.
            dbDirectory.RegisterDataset("names", (table, replyTarget) => names, NamesDataset.Schema);

            var listener = new MessageServerListener();
            var serverDown = new TaskCompletionSource<bool>();
            // Each accepted connection gets its own RpcServer and DbServer over the shared
            // directories. TrySetResult lets a second disconnect pass without an exception.
            listener.AcceptConnection += server =>
            {
                server.RegisterRequestTarget(Const.MSG_SLOT_RPC, new RpcServer(rpcDirectory));
                server.RegisterRequestTarget(Const.MSG_SLOT_DB, new DbServer(dbDirectory));
                server.Disconnected += (s, e) => serverDown.TrySetResult(true);
            };
            if (listener.Listen(TransportProtocols.TCP, port, APPLICATION) != 0)
            {
                Console.Error.WriteLine($"can't listen on port {port}");
                return 1;
            }

            var client = new MessageServer();
            // RunContinuationsAsynchronously keeps the rest of Main from running inline inside the
            // connect event handler.
            var connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.ConnectSucceeded += (s, e) => connected.TrySetResult(true);
            client.ConnectFailed += (s, e) => connected.TrySetResult(false);
            client.Connect("TCP", port, APPLICATION, "localhost", default, "", "", "", default, default, 1);
            // Connect reports its outcome only through the two events, so Main waits here for
            // whichever fires.
            if (!await connected.Task)
            {
                Console.Error.WriteLine($"can't connect to port {port}");
                return 1;
            }
            Console.WriteLine($"connected to {APPLICATION} on port {port}");

            var call = new RpcClient(client, 1);
            call.AddParam(2);
            call.AddParam(3);
            // The out slot follows the two inputs, so the sum comes back at ResultParams[2].
            call.AddOutParam((byte)Const.RPC_OUT_I4);
            int result = await call.InvokeAsync();
            Console.WriteLine($"rpc add(2, 3): result 0x{result:X}, answer {call.ResultParams[2]}");

            var table = new RemoteTable(client);
            table.SetDataset("names", "");
            foreach (var (id, name) in new[] { (1, "alpha"), (2, "beta") })
            {
                var record = new Record();
                record.AddField(0, name);
                record.AddField(1, id);
                // NamesDataset ignores the DS_CREATE flag and returns 0, so each store prints
                // result 0x0.
                Console.WriteLine($"store {name}: result 0x{await table.SetRecordAsync(Const.DS_CREATE, record):X}");
            }
            foreach (Record row in await table.EnumerateAsync())
            {
                row.GetField(0, out string name);
                // The id is read back as uint although it was stored as an int.
                row.GetField(1, out uint id);
                Console.WriteLine($"row: {id} {name}");
            }

            var schema = new RemoteTable(client);
            // Here the second argument names the dataset whose fields are listed. Each row carries
            // a field name and its type character, such as 's' for name.
            schema.SetDataset("schema", "names");
            foreach (Record field in await schema.EnumerateAsync())
            {
                field.GetField(0, out string name);
                field.GetField(1, out uint type);
                Console.WriteLine($"schema field: {name} '{(char)type}'");
            }

            client.Disconnect();
            // The listener is stopped only after the server side has seen the disconnect.
            await serverDown.Task;
            listener.Stop();
            Console.WriteLine("stopped");
            return 0;
        }
    }
}
