using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Transport.MsgServer
{
    /// <summary>
    /// Handles one request at a time. Reply reads the request state from fields, so starting a
    /// second request before the first finishes overwrites them.
    /// </summary>
    public class RemoteTable : IMsgSrvReplyTarget
    {
        public object ReplyTarget { get; set; }

        // parameters for all requests
        private MessageServer m_MessageServer;
        private String m_Database;
        private String m_Table;
        private String m_Dataset;     // database\table unless table is not specified

        // our wait handle wait for result
        private AsyncAutoResetEvent m_hDone;

        private uint m_Request;
         

        // result received from server
        private Int32 m_Result;

        // flags to add - for SET and GET
        private UInt32 m_Flags;

        // record we send up for SETGET, SET, GET, and DELETE
        private Record m_Record;

        // record we return for GET
        private Record m_RecordOut;

        // record set we return for ENUM
        private RecordSet m_CurrentRecordSet;

        private TableCB m_TableCB;

        InstanceLogger instanceLogger;

        public RemoteTable(MessageServer messageserver)
        {
            this.m_MessageServer = messageserver;
            m_hDone = new AsyncAutoResetEvent(false);
            m_Record = new Record();
            m_Result = 0;
        }

        /// <summary>
        /// table must not be null. For example, ("db", "t") gives "db\t", and ("db", "") gives
        /// "db".
        /// </summary>
        public void SetDataset(String database, String table)
        {
            this.m_Database = database;
            this.m_Table = table;
            this.m_Dataset = database;
            if (table.Length > 0)
            {
                this.m_Dataset += "\\";
                this.m_Dataset += table;
            }
        }

        public int Result
        {
            get { return this.m_Result; }
        }

        //  Store a value in the table
        //  flags is zero or more of DS_CREATE, DS_UPDATE, DS_ENTIRE, or DS_NOALLHOSTS added together
        //  record is a record to store - if a record in the database already has the same key, it will be replaced
        //  returns zero if operation is successful
        public async Task<int> SetRecordAsync(UInt32 flags, Record record)
        {
            m_Flags = flags;
            m_Record = new Record(record);
            
            int i = await ExecRequest(Const.MSG_DB_SET);
            // A send failure is returned as is. Otherwise the result is the code the server sent
            // with MSG_RESULT.
            return HRESULT.FAILED(i) ? i : m_Result;
        }

        /// <summary>
        /// Store a value in the table and returns that record from the database
        /// </summary>
        /// <param name="flags"></param>
        /// <param name="record"></param>
        /// <returns></returns>
        public async Task<Record> SetGetRecordAsync(UInt32 flags, Record record)
        {
            m_Flags = flags;
            m_Record = new Record(record);
            // A fresh record keeps rows from an earlier call out of the result. The status code is
            // not returned, so read Result.
            m_RecordOut = new Record();

            await ExecRequest(Const.MSG_DB_SET_GET);
            return m_RecordOut;
        }

        //  Get all of the values in a table, or those matching the optional record template.
        //  returns the RecordSet holding the results
        public async Task<RecordSet> EnumerateAsync(Record record = null)
        {
            m_Record = new Record(record);
            m_CurrentRecordSet = new RecordSet();
            await ExecRequest(Const.MSG_DB_QUERY);
            RecordSet recordset = this.m_CurrentRecordSet;
            m_CurrentRecordSet = null;
            return recordset;
        }
        public async Task<RecordSet> EnumerateWithCallbackAsync(TableCB callback, Record record = null)
        {
            m_Record = new Record(record);
            // With a callback, Reply sends rows to the callback and builds no record set, so this
            // returns null.
            m_CurrentRecordSet = null;
            m_TableCB = callback;
            await ExecRequest(Const.MSG_DB_QUERY);
            m_TableCB = null;
            RecordSet recordset = this.m_CurrentRecordSet;
            m_CurrentRecordSet = null;
            return recordset;
        }

        //  Get all of the values in a table into the provided RecordSet.
        //  recordset is a RecordSet which is Record[], the results are placed in this object
        //  returns 0 on success
        public int Enumerate(out RecordSet recordset)
        {
            if (m_Record != null) m_Record.Reset();
            return EnumerateImp(Const.MSG_DB_QUERY, out recordset);
        }

        //  Get some or all the values in a table into the provided RecordSet.
        //  record is the query template used.  if present, only records matching this template will be returned.
        //  recordset is a RecordSet which is Record[], the results are placed in this object
        //  returns zero on success
        public int EnumerateEx(Record record, out RecordSet recordset)
        {
            m_Record = new Record(record);
            return EnumerateImp(Const.MSG_DB_QUERYEX, out recordset);
        }

        //  Get some or all the values in a table into the provided RecordSet.
        //  record is the query template used.  if present, only records matching this template will be returned.
        //  recordset is a RecordSet which is Record[], the results are placed in this object
        //  returns 0 on success
        private int EnumerateImp(UInt32 request, out RecordSet recordset)
        {
            recordset = null;
            m_CurrentRecordSet = new RecordSet();
            // Blocks on the async request. The return value is m_Result, which holds the send
            // error on failure and the server code on success.
            int i = ExecRequest(request).Result;
            if (HRESULT.SUCCEEDED(i))
                recordset = m_CurrentRecordSet;
            m_CurrentRecordSet = null;
            return m_Result;
        }

        /// <summary>
        /// This has two phases: send, which returns at once on failure, then wait for Reply. It
        /// returns 0 after the wait, and callers read the server code from m_Result.
        /// </summary>
        private async Task<Int32> ExecRequest(UInt32 request)
        {
            Int32 i = await ExecRequestAsync(request);
            if (HRESULT.FAILED(i))
            {
                return i;
            }
            return await WaitAsync();
        }
        private async Task<Int32> ExecRequestAsync(uint request)
        {
                
            m_Request = request;

            // Reset happens before the ID is requested, so a Set left over from an earlier request
            // cannot end this wait.
            m_hDone.Reset();
            var result = await m_MessageServer.RequestMessageIDAsync(this);
            m_Result = result.Item1;
            uint id = result.Item2;
            if (HRESULT.FAILED(m_Result))
            {
                // On failure the event is set and the error returned, and ExecRequest never waits.
                m_hDone.Set();
                return m_Result;
            }
            m_Result = await IssueRequest(id);
            if (HRESULT.FAILED(m_Result))
            {
                m_hDone.Set();
                return m_Result;
            }
            return (0);
        }

        private async Task<Int32> IssueRequest(uint nID)
        {
            Int32 nResult = 0;

            // Context messages (flags, then dataset) go with ID 0. Only the final command carries
            // nID, so only its replies are routed back to this object. Each step runs only if the
            // previous one succeeded.
            switch (m_Request)
            {
                case Const.MSG_DB_QUERY:
                case Const.MSG_DB_QUERYEX:
                    nResult = await SendMessage(0, Const.MSG_DB_DATASET, System.Text.Encoding.UTF8.GetBytes(m_Dataset));
                    if (HRESULT.SUCCEEDED(nResult))
                        nResult = await SendMessage(nID, m_Request, m_Record.Data);
                    break;

                case Const.MSG_DB_SET:
                case Const.MSG_DB_SET_GET:
                    nResult = await SendMessage(0, Const.MSG_DB_FLAGS, BitConverter.GetBytes(m_Flags));
                    if (HRESULT.SUCCEEDED(nResult))
                        nResult = await SendMessage(0, Const.MSG_DB_DATASET, System.Text.Encoding.UTF8.GetBytes(m_Dataset));
                    if (HRESULT.SUCCEEDED(nResult))
                        nResult = await SendMessage(nID, m_Request, m_Record.Data);
                    break;

                case Const.MSG_DB_GET:
                case Const.MSG_DB_DELETE:
                case Const.MSG_DB_DELETEEX:
                    // Only DELETEEX sends flags. For GET and DELETE nResult is still 0 here, so
                    // the dataset is always sent.
                    if (m_Request == Const.MSG_DB_DELETEEX)
                        nResult = await SendMessage(0, Const.MSG_DB_FLAGS, BitConverter.GetBytes(m_Flags));
                    if (HRESULT.SUCCEEDED(nResult))
                        nResult = await SendMessage(0, Const.MSG_DB_DATASET, System.Text.Encoding.UTF8.GetBytes(m_Dataset));
                    if (HRESULT.SUCCEEDED(nResult))
                        nResult = await SendMessage(nID, m_Request, m_Record.Data);
                    break;

                case Const.MSG_DB_NOTIFICATION:
                    nResult = await SendMessage(0, Const.MSG_DB_FLAGS, BitConverter.GetBytes(m_Flags));
                    if (HRESULT.SUCCEEDED(nResult))
                        nResult = await SendMessage(0, Const.MSG_DB_DATASET, System.Text.Encoding.UTF8.GetBytes(m_Dataset));
                    if (HRESULT.SUCCEEDED(nResult))
                        nResult = await SendMessage(nID, m_Request, m_Record.Data);
                    break;
                default:
                    // An unknown request is stored in m_Result too, so the Result property reports
                    // it.
                    nResult = m_Result = HRESULT.E_INVALIDARG;
                    break;

            }
            Log.WriteInfo(DebugCategory.Message, "RemoteTable({0})::IssueRequest nRequest=0x{1:X} nID={2} (0x{3:X}) {4}",
                         m_Dataset, m_Request, nID, nID, HRESULT.FAILED(nResult) ? "FAILED" : "SUCCESS");

            return nResult;
        }

        private async Task<Int32> SendMessage(UInt32 nID, UInt32 nRequest, byte[] pData)
        {
            
            Message pMsg = new Message(nID, Message.MakeSlotCommand(Const.MSG_SLOT_DB, nRequest), pData);
            return await m_MessageServer.RequestAsync(pMsg);
        }

        private Int32 Wait()
        {
            m_hDone.WaitAsync().Wait();
            return 0;
        }

        private async Task<Int32> WaitAsync()
        {
            await m_hDone.WaitAsync();
            return 0;
        }

        /// <summary>
        /// MSG_RESULT, disconnect and unexpected types end the request, but rows never do. The
        /// method always returns OK, whatever the message was.
        /// </summary>
        public int Reply(Message message)
        {
            UInt32 type = message.Type;
            switch (type)
            {
                case (Const.MSG_RESULT):
                    m_Result = message.Result;
                    Log.WriteInfo(DebugCategory.Message,"RemoteTable({0})::Reply nRequest=0x{1:X} received result 0x{2:X}", m_Dataset, m_Request, m_Result);
                    m_hDone.Set();
                    break;

                case (Const.MSG_ERR_DISCONNECT):
                    Log.WriteError(DebugCategory.Message,"RemoteTable({0})::Reply nRequest=0x{1:X} received unexpected disconnect", m_Dataset, m_Request);
                    m_Result = -1978727918;
                    m_hDone.Set();
                    break;

                default:
                    if (type == Const.MSG_DB_ROW)
                    {
                        Log.WriteInfo(DebugCategory.Message, "RemoteTable({0})::Reply nRequest=0x{1:X} received a row",
                            m_Dataset, m_Request);

                        // Query rows go to the callback if one is set, or else to the record set.
                        // With neither, they are dropped.
                        if (m_Request == Const.MSG_DB_QUERY || m_Request == Const.MSG_DB_QUERYEX)
                        {
                            if (m_TableCB != null)
                            {
                                m_TableCB.OnRow(new Record(message.Data));
                            }
                            else if (m_CurrentRecordSet != null)
                            {
                                m_CurrentRecordSet.Add(new Record(message.Data));
                            }
                        }
                        else
                        {
                            // For non-query requests every row is passed to the same m_RecordOut.
                            if (m_RecordOut == null)
                            {
                                m_RecordOut = new Record();
                            }
                            m_RecordOut.SetRecordData(message.Data);
                        }
                        //  don't mark our object as done, we will get row requests until we get a result
                    }
                    else
                    {
                        Log.WriteError(DebugCategory.Message,"RemoteTable({0})::Reply nRequest=0x{1:X} received unexpected message type {2}", m_Dataset, m_Request, message.Type);
                        m_Result = -1978727920;
                        m_hDone.Set();
                    }
                    break;
            }
            return (HRESULT.OK);
        }
        public int ReplyTargetID(out int ID)
        {
            // Always reports ID 0.
            ID = 0;
            return (0);
        }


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


    }
}
