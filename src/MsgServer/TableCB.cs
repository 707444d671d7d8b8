using System;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Transport.MsgServer
{
    public class TableCBEventArgs : EventArgs
    {
        public int nbytes_;
        public int nbytestotal_;

        public TableCBEventArgs(int nbytes, int nbytestotal)
        {
            this.nbytes_ = nbytes;
            this.nbytestotal_ = nbytestotal;
        }
    }

    /// <summary>
    /// Base class for database call back object allows for database queries for large amounts of data
    /// This object allows for the ability to stream the results of the query instead of building the entire returned data set
    /// </summary>
    public abstract class TableCB
    {

        /// <summary>
        /// Minimum number of milliseconds between progress events. The field is static, so it is
        /// shared by all handlers.
        /// </summary>
        public static int DB_NOTIFY_ROW_INTERVAL = 500;
        protected int m_nRows;
        protected int m_nTotalBytes;
        /// <summary>
        /// This starts at 0, and the current time in milliseconds is far beyond 500, so the first
        /// row always fires an event.
        /// </summary>
        protected long m_dwLastNotify;
        protected int m_hrLastResult;
        
        InstanceLogger instanceLogger;
        
        public TableCB()
        {
            m_nRows = 0;
            m_nTotalBytes = 0;
            m_dwLastNotify = 0;
            m_hrLastResult = 0;
        }

        public abstract void OnRow(Record Record);

        public int GetNumRows()
        {
            return m_nRows;
        }

        public int GetNumBytes()
        {
            return m_nTotalBytes;
        }

        public int GetLastResult()
        {
            return m_hrLastResult;
        }

        public event EventHandler<TableCBEventArgs> TableCBEvent;

        protected void FireTableCBEvent(int nbytes)
        {
            if (TableCBEvent != null)
            {
                TableCBEvent(this, new TableCBEventArgs(nbytes, m_nTotalBytes));
            }
        }

        protected InstanceLogger Log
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
    /// <summary>
    /// Dataset handler will write records in the record set to the "Data" array.  
    /// Only the unkeyed field of each record is written to the Data array, until the Data array is filled.
    /// </summary>
    public class GlobalDataHandler : TableCB
    {
        private byte[] data_;
        private Int32 index_;
        private int maxData_;

        public GlobalDataHandler(ref byte[] data) : base()
        {
            // data_ refers to the caller's array, so results land in it directly.
            data_ = data;
            index_ = 0;
            maxData_ = data.Length;
        }

        /// <summary>
        /// Copies only the first key-0 field of each row, cut to the space left. For example, with
        /// a 100-byte buffer and two 60-byte rows, the second copies 40 bytes and later rows copy
        /// 0.
        /// </summary>
        override public void OnRow(Record Record)
        {
            uint lgth = 0;
            UInt32 key = 0;
            int index = 0;
            int p;
            while (Record.NextField(ref index, out key, out p, out lgth))
            {
                if (key == 0)  // we don't send up the keys to the client
                {
                    // Clamping lgth to Int32.MaxValue first keeps the uint-to-int cast from going
                    // negative.
                    int copy = Math.Min((int)Math.Min(lgth, (uint)Int32.MaxValue), maxData_ - m_nTotalBytes);

                    System.Array.Copy(Record.Data, p, data_, index_, copy);
                    index_ = index_ + copy;
                    m_nTotalBytes += copy;
                    break;
                }
            }
            m_nRows++;

            long dwNow = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            if (dwNow - m_dwLastNotify >= DB_NOTIFY_ROW_INTERVAL)
            {
                m_dwLastNotify = dwNow;
                // lgth is the length of the last field examined, or 0 if the row had no fields.
                FireTableCBEvent((int)lgth);
            }
            return;
        }

    }
    /// <summary>
    /// TableCB object that streams the contents of the database to a stream.
    /// </summary>
    public class StreamDataHandler : TableCB
    {
        System.IO.Stream stream_;
        Int32 index_;

        public StreamDataHandler(System.IO.Stream Stream) : base()
        {
            stream_ = Stream;
            index_ = 0;
        }

        override public void OnRow(Record Record)
        {
            uint lgth = 0;
            uint key = 0;
            int index = 0;
            int p;
            while (Record.NextField(ref index, out key, out p, out lgth))
            {
                if (key == 0)
                {
                    try
                    {
                        // Write errors are stored in m_hrLastResult and not rethrown, so the
                        // remaining rows still stream. The failed row's bytes are not counted.
                        stream_.Write(Record.Data, p, (int)lgth);
                        index_ = index_ + (int)lgth;
                        m_nTotalBytes = m_nTotalBytes + (int)lgth;
                    }
                    catch (Exception e)
                    {
                        Log.WriteError("StreamDataHandler.OnRow caught exception {0}", e);
                        m_hrLastResult = e.HResult;
                    }
                    break;
                }
            }
            Log.WriteInfo(DebugCategory.Message, "StreamDataHandler.OnRow record {0} contains {1} bytes", m_nRows, lgth);
            m_nRows++;

            long dwNow = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            if (dwNow - m_dwLastNotify >= DB_NOTIFY_ROW_INTERVAL)
            {
                m_dwLastNotify = dwNow;
                FireTableCBEvent((int)lgth);
            }
            return;
        }

    }

}
