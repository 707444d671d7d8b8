/*
 * Gives the server side the in-memory collaborators that the tests inspect. MemoryDataset serves
 * the dataset interface from a list, where a record's identity is the string in its KEY field.
 * RpcHandler records the first call it receives and answers with fixed out-parameters. Replies
 * gathers the row messages that arrive for one raw request until a final message settles its
 * result. Every method returns 0 for success, and HRESULT.E_FAIL when a key is not found.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Utility.PrxCom;

namespace MsgServer.Tests
{
    /// <summary>
    /// The caller's dataset: records kept in memory, keyed by the string in field KEY.
    /// </summary>
    class MemoryDataset : IMsgSrvDataset
    {
        public const uint VALUE = 0;
        public const uint KEY = 1;
        /// <summary>
        /// Field names and ids match VALUE and KEY. The schema test expects them listed in this
        /// order, "value" then "key".
        /// </summary>
        public static readonly SchemaField[] Schema = { new SchemaField("value", 's', 0), new SchemaField("key", 's', 1) };
        public readonly List<Record> Records = new List<Record>();
        /// <summary>
        /// Holds the record given to EnumStart so a test can check what reached the dataset.
        /// Enumeration itself ignores it and yields every record.
        /// </summary>
        public Record Template;
        public uint NotificationBitFlags;
        /// <summary>
        /// Cursor into Records, set to -1 before the first EnumNext.
        /// </summary>
        int m_Current;

        /// <summary>
        /// VALUE is always added before KEY, so two rows built from the same strings have equal
        /// Data bytes, which the tests compare.
        /// </summary>
        public static Record Row(string key, string value)
        {
            var record = new Record();
            record.AddField(VALUE, value);
            record.AddField(KEY, key);
            return record;
        }

        /// <summary>
        /// A record without a KEY field gives null.
        /// </summary>
        public static string Key(Record record) => record.GetField(KEY, out string key) ? key : null;

        /// <summary>
        /// Returns the first index with an equal key, or -1. Two records that both lack KEY match,
        /// since null equals null.
        /// </summary>
        int Find(Record record) => Records.FindIndex(r => Key(r) == Key(record));

        public int EnumStart(Record record)
        {
            Template = record;
            m_Current = -1;
            return 0;
        }

        /// <summary>
        /// Returns 0 while a record is available and 1 past the end. With two records the cursor
        /// goes -1 to 0 (0), then 1 (0), then 2 (1).
        /// </summary>
        public int EnumNext() => ++m_Current < Records.Count ? 0 : 1;

        public int GetCurrent(out Record record)
        {
            // Valid only after EnumNext has returned 0.
            record = Records[m_Current];
            return 0;
        }

        public int EnumEnd() => 0;

        /// <summary>
        /// Upsert by key that ignores nFlags, so create and update behave alike and the whole
        /// stored record is replaced.
        /// </summary>
        public int SetRecord(uint nFlags, Record record)
        {
            int index = Find(record);
            if (index >= 0)
                Records[index] = record;
            else
                Records.Add(record);
            return 0;
        }

        public int SetGetRecord(uint nFlags, Record record, out Record recordGet)
        {
            SetRecord(nFlags, record);
            // SetRecord has just stored this key, so Find cannot return -1 here.
            recordGet = Records[Find(record)];
            return 0;
        }

        public int DeleteRecord(uint nFlags, Record record)
        {
            int index = Find(record);
            // The flags, including a deep-delete flag, do not change what is removed.
            if (index < 0)
                return HRESULT.E_FAIL;
            Records.RemoveAt(index);
            return 0;
        }

        public int GetRecord(Record record, out Record recordGet)
        {
            int index = Find(record);
            // On a miss the out record is null and the result is E_FAIL.
            recordGet = index >= 0 ? Records[index] : null;
            return index >= 0 ? 0 : HRESULT.E_FAIL;
        }

        public int EnableNotification(uint nFlags, uint nBitFlags, Record record)
        {
            // Only the bit flags are kept; nFlags and the record are ignored.
            NotificationBitFlags = nBitFlags;
            return 0;
        }
    }

    /// <summary>
    /// The caller's RPC handler: keeps the call's parameters and answers 7, 70000000000 and "seven" as out-parameters,
    /// except for function NO_ANSWER, which it leaves unanswered.
    /// </summary>
    class RpcHandler : IMsgSrvRequestTarget
    {
        /// <summary>
        /// For this function the handler sends no reply, so the caller's request stays pending.
        /// </summary>
        public const uint NO_ANSWER = 99;
        /// <summary>
        /// Completes with the parameters of the first call only, because later calls' TrySetResult
        /// has no effect.
        /// </summary>
        public readonly TaskCompletionSource<object[]> Called = new TaskCompletionSource<object[]>(TaskCreationOptions.RunContinuationsAsynchronously);

        public int Request(Message message, IMsgSrvReplyTarget replyTarget)
        {
            var command = new RpcCommand(message);
            // Completed before replying, so tests can await the call even when no answer follows.
            Called.TrySetResult(command.Params);
            if (command.Function == NO_ANSWER)
                return 0;
            var reply = new RpcReply(0);
            reply.AddReplyParam(7);
            reply.AddReplyParam(70000000000L);
            reply.AddReplyParam("seven");
            // The answer reuses the request's ID, which the client uses to match it to the pending
            // call.
            var answer = new Message(message.ID, 0, null);
            reply.Package(answer);
            return replyTarget.Reply(answer);
        }
    }

    /// <summary>
    /// A peer's reply target for raw requests: keeps the rows and completes with the result.
    /// </summary>
    class Replies : IMsgSrvReplyTarget
    {
        public readonly List<Record> Rows = new List<Record>();
        public readonly TaskCompletionSource<int> Result = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        public object ReplyTarget { get; set; }

        public int Reply(Message message)
        {
            // Rows arrive before the final message. Any other message type completes Result, with
            // -1 unless it is a result message.
            if (message.Type == Const.MSG_DB_ROW)
                Rows.Add(new Record(message.Data));
            else
                Result.TrySetResult(message.Type == Const.MSG_RESULT ? message.Result : -1);
            return 0;
        }

        public int ReplyTargetID(out int ID)
        {
            ID = 0;
            return 0;
        }
    }
}
