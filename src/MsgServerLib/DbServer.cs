/*
 * Dispatches database request messages and keeps state across requests: the database and table
 * chosen by the last MSG_DB_DATASET message, and the flags set by the last MSG_DB_FLAGS message.
 * Each data request builds a fresh dataset from the directory using that selection, so the dataset
 * message must come before query, set, get, delete or notification requests. Rows go back as
 * MSG_DB_ROW messages tagged with the request ID, and when that ID is nonzero a final MSG_RESULT
 * message carries the four-byte status code. Request itself returns 0 whatever the outcome.
 */
using System;
using System.Text;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Transport.MsgServer
{
    /// <summary>
    /// DbServer processes MsgServer's database related messages
    /// </summary>
    public class DbServer : IMsgSrvRequestTarget
    {
        #region Public members
        
        /// <summary>
        /// Field keys looked up in a notification request's record; the bit-flags and key fields
        /// must both be present for notification to be enabled.
        /// </summary>
        public enum NotificationSchemaID
        {
            SCHEMA_FIELD_CHANGED = 0xF000,
            SCHEMA_NOTIFICATION_BITFLAGS = 0xF001,
            SCHEMA_NOTIFICATION_KEY = 0xF002
        }

        public DbServer(DbDirectory directory)
        {
            m_DbDirectory = directory;
        }
        
        public int Request(Message request, IMsgSrvReplyTarget replyTarget)
        {
            int ret;
            IMsgSrvDataset dataset = null;
            Record data = null;
            Record response;
            uint nId = request.ID;
            const int S_OK = 0;
            // Starts as the unknown-error code, so a message type that no case handles reports
            // failure in the final result message.
            int result = unchecked((int)0x8A0F0204); // DBR_E_UNKNOWN

            switch (request.Type) {
                case Const.MSG_DB_DATASET:
                    // The payload is the UTF-8 text "database\table": the first segment becomes
                    // the database, and the rest, rejoined with backslashes, becomes the table.
                    // For example "cfg\a\b" gives database "cfg" and table "a\b", while "cfg"
                    // alone gives an empty table. An empty payload keeps the previous selection
                    // but still reports success.
                    if (request.Size > 0) { // dataset name with "database\table" format
                        m_sDataset = Encoding.UTF8.GetString(request.Data, 0, request.Data.Length);
                        string[] arr = m_sDataset.Split('\\');
                        m_sDatabase = arr[0];
                        m_sTable = "";
                        if (arr.Length > 1)
                        {
                            for (int i = 1; i < arr.Length; i++)
                            {
                                if (i > 1)
                                {
                                    m_sTable += "\\";
                                }
                                m_sTable += arr[i];
                            }
                        }
                    }
                    Log.WriteInfo(0x10000UL, "Request() MSG_DB_DATASET database({0}) table({1})", m_sDatabase, m_sTable);
                    result = S_OK;
                    break;
                case Const.MSG_DB_QUERY:
                case Const.MSG_DB_QUERYEX: // query database with specified criteria
                    Log.WriteInfo(0x10000UL, "Request() MSG_DB_QUERY, database({0}) table({1})", m_sDatabase, m_sTable);
                    // The dataset comes from the current selection, so a missing MSG_DB_DATASET or
                    // an unregistered database yields the no-such-dataset result.
                    dataset = m_DbDirectory.CreateDataset(m_sDatabase, m_sTable, replyTarget);
                    if (dataset == null) {
                       result = unchecked((int)0x8A0F0101); // DBR_E_NOSUCHDATASET
                       break;
                    }
                    // Only the extended query carries criteria; a plain query passes a null record
                    // to EnumStart.
                    if (request.Type == Const.MSG_DB_QUERYEX) {
                        data = new Record(request.Data);
                        Log.WriteInfo(0x10000UL, "Request() MSG_DB_QUERYEX, param length({0})", data.Data.Length);
                    }
                    
                    ret = dataset.EnumStart(data);
                    if (HRESULT.FAILED(ret))
                    {
                        result = ret;
                        break;
                    }
                    // EnumNext returns S_OK while a row is available, and any other value ends the
                    // loop. Rows whose GetCurrent fails or yields null are skipped, and a failed
                    // reply stops sending rows, yet EnumEnd still runs and the query reports S_OK.
                    while (dataset.EnumNext() == S_OK)
                    {
                        if (HRESULT.SUCCEEDED(dataset.GetCurrent(out data)))
                        {
                            if (data != null)
                            {
                                ret = replyTarget.Reply(new Message(nId, Const.MSG_DB_ROW, data.Data));
                                if (HRESULT.FAILED(ret))
                                {
                                    break;
                                }
                            }
                        }
                    }
                    dataset.EnumEnd();
                    result = S_OK;
                    break;
                case Const.MSG_DB_FLAGS:
                    // Reads a 32-bit value from the start of the payload. It stays in effect for
                    // later set, set-get, delete and notification requests until it is changed. A
                    // payload shorter than four bytes makes the read throw.
                    m_nFlags = request.Reader.ReadUInt32();
                    Log.WriteInfo("Request() MSG_DB_FLAGS, flags({0:X})", m_nFlags);
                    result = S_OK;
                    break;
                case Const.MSG_DB_SET:
                    // Set record in database
                    Log.WriteInfo(0x10000UL, "Request() MSG_DB_SET, database({0}) table({1})", m_sDatabase, m_sTable);
                    dataset = m_DbDirectory.CreateDataset(m_sDatabase, m_sTable, replyTarget);
                    if (dataset == null) {
                       result = unchecked((int)0x8A0F0101); // DBR_E_NOSUCHDATASET
                       break;
                    }
                    data = new Record(request.Data);
                    ret = dataset.SetRecord(m_nFlags, data);
                    // Failure codes pass through unchanged, while any success code from the
                    // dataset is normalized to S_OK.
                    result = (HRESULT.FAILED(ret) ? ret : S_OK);
                    break;
                case Const.MSG_DB_SET_GET:
                    // Set record in database, get record back
                    Log.WriteInfo("Request() MSG_DB_SET_GET, database({0}) table({1})", m_sDatabase, m_sTable);
                    dataset = m_DbDirectory.CreateDataset(m_sDatabase, m_sTable, replyTarget);
                    if (dataset == null) {
                       result = unchecked((int)0x8A0F0101); // DBR_E_NOSUCHDATASET
                       break;
                    }
                    data = new Record(request.Data);
                    // On success the returned record goes out as one MSG_DB_ROW reply before the
                    // result message; a null record sends a row with no payload.
                    ret = dataset.SetGetRecord(m_nFlags, data, out response);
                    if (HRESULT.FAILED(ret))
                    {
                        result = ret;
                        break;
                    }
                    ret = replyTarget.Reply(new Message(nId, Const.MSG_DB_ROW, response?.Data));
                    result = (HRESULT.FAILED(ret) ? ret : S_OK);
                    break;
                case Const.MSG_DB_DELETE:
                case Const.MSG_DB_DELETEEX:
                    // Delete record in database
                    Log.WriteInfo(0x10000UL, "Request() MSG_DB_DELETE(flags {0:X}), database({1}) table({2})", m_nFlags, m_sDatabase, m_sTable);
                    dataset = m_DbDirectory.CreateDataset(m_sDatabase, m_sTable, replyTarget);
                    if (dataset == null) {
                       result = unchecked((int)0x8A0F0101); // DBR_E_NOSUCHDATASET
                       break;
                    }
                    data = new Record(request.Data);
                    ret = dataset.DeleteRecord(m_nFlags, data);
                    result = (HRESULT.FAILED(ret) ? ret : S_OK);
                    break;
                case Const.MSG_DB_GET:
                    // Get record from database by specified key
                    Log.WriteInfo(0x10000UL, "Request() MSG_DB_GET, database({0}) table({1})", m_sDatabase, m_sTable);
                    dataset = m_DbDirectory.CreateDataset(m_sDatabase, m_sTable, replyTarget);
                    if (dataset == null) {
                       result = unchecked((int)0x8A0F0101); // DBR_E_NOSUCHDATASET
                       break;
                    }
                    data = new Record(request.Data);
                    // The fetched record is sent as one MSG_DB_ROW reply, and a failed reply
                    // becomes the request's result.
                    ret = dataset.GetRecord(data, out response);
                    if (HRESULT.FAILED(ret))
                    {
                        result = ret;
                        break;
                    }
                    ret = replyTarget.Reply(new Message(nId, Const.MSG_DB_ROW, response.Data));
                    result = (HRESULT.FAILED(ret) ? ret : S_OK);
                    break;
                case Const.MSG_DB_NOTIFICATION:
                    // Enable record notification
                    Log.WriteInfo(0x10000UL, "Request() MSG_DB_NOTIFICATION, database({0}) table({1})", m_sDatabase, m_sTable);
                    dataset = m_DbDirectory.CreateDataset(m_sDatabase, m_sTable, replyTarget);
                    if (dataset == null) {
                        result = unchecked((int)0x8A0F0101); // DBR_E_NOSUCHDATASET
                        break;
                    }
                    data = new Record(request.Data);
                    uint uBitFlags = 0;
                    string szSchemaKey;
                    // Both the bit-flags field and the key field must be readable from the record;
                    // otherwise the request fails with the code below without calling the dataset.
                    // Only the DS_ENABLED bit of the stored flags is passed on, along with the bit
                    // flags and the whole record.
                    if (data.GetField((uint)NotificationSchemaID.SCHEMA_NOTIFICATION_BITFLAGS, out uBitFlags) &&
                        data.GetField((uint)NotificationSchemaID.SCHEMA_NOTIFICATION_KEY, out szSchemaKey)) {

                        ret = dataset.EnableNotification(Const.DS_ENABLED & m_nFlags, uBitFlags, data);
                        result = (HRESULT.FAILED(ret) ? ret : S_OK);
                    } else {
                        result = unchecked((int)0x8A0F0205);
                    }
                    break;
                default:
                    // The result stays at the unknown-error code set above, which is what gets
                    // reported.
                    Log.WriteError(0x10000UL, "Request() unknown message type({0})", request.Type);
                    break;
            }
            
            // With ID 0 no result message is sent, although any rows already replied for a query
            // have gone out with that ID.
            if (nId != 0)
            {
                if (HRESULT.SUCCEEDED(result))
                {
                    Log.WriteInfo(0x10000UL, "Request() succeeded, result code({0:X})", result);
                }
                else
                {
                    Log.WriteError(0x10000UL, "Request() failed, result code({0:X})", result);
                }
                // The status travels as the four bytes produced by BitConverter.GetBytes, in the
                // machine's byte order.
                replyTarget.Reply(new Message(nId, Const.MSG_RESULT, BitConverter.GetBytes(result)));
            }
            
            return 0;
        }

        #endregion

        #region Privates

        private DbDirectory m_DbDirectory;
        
        // Current targeting database\table
        private string m_sDataset;
        
        // Current targeting database
        private string m_sDatabase;

        // Current targeting table
        private string m_sTable;

        // Current enum/notification flags
        private uint m_nFlags;

        /// <summary>
        /// Created on first use through Log and reused after that, tagged with this server
        /// instance.
        /// </summary>
        InstanceLogger instanceLogger;

        InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null)
                {
                    instanceLogger = new InstanceLogger(Debug.Log, this);
                }
                return instanceLogger;
            }
        }

        #endregion
    }
}
