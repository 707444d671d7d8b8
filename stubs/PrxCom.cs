// Stand-in for Proxy.Mono.Utility.PrxCom: HRESULT helpers, the field-encoded Record, its RecordSet,
// the critical section and lock that MessageServer takes, and the task helpers that src/ calls.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;

namespace Proxy.Mono.Utility.PrxCom
{
    public static class HRESULT
    {
        public const int OK = 0;
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_INVALIDARG = unchecked((int)0x80070057);

        public static bool FAILED(int hr) => hr < 0;
        public static bool SUCCEEDED(int hr) => hr >= 0;
    }

    /// <summary>
    /// A run of fields, each a FIELD_PREFIX (UInt16 id, UInt16 size) followed by its bytes.
    /// </summary>
    public class Record
    {
        private const int SIZEOF_FIELD_PREFIX = 4;
        private byte[] m_Data;

        public Record()
        {
            Reset();
        }

        public Record(Record record)
        {
            SetRecordData(record?.m_Data);
        }

        public Record(byte[] data)
        {
            SetRecordData(data);
        }

        public byte[] Data => m_Data;

        public void Reset()
        {
            m_Data = new byte[0];
        }

        public void SetRecordData(byte[] data)
        {
            m_Data = data == null ? new byte[0] : (byte[])data.Clone();
        }

        public int GetNumFields()
        {
            int nFields = 0;
            int index = 0;
            while (NextField(ref index, out _, out _, out _))
            {
                nFields++;
            }
            return nFields;
        }

        /// <summary>
        /// Reads the field at index: its id, the offset of its bytes in Data and their length; index moves past it.
        /// </summary>
        public bool NextField(ref int index, out uint key, out int p, out uint lgth)
        {
            key = 0;
            p = 0;
            lgth = 0;
            if (index < 0 || index + SIZEOF_FIELD_PREFIX > m_Data.Length)
            {
                return false;
            }
            key = BitConverter.ToUInt16(m_Data, index);
            lgth = BitConverter.ToUInt16(m_Data, index + 2);
            p = index + SIZEOF_FIELD_PREFIX;
            if (p + lgth > m_Data.Length)
            {
                return false;
            }
            index = p + (int)lgth;
            return true;
        }

        public void AddField(uint id, byte[] data)
        {
            byte[] newdata = new byte[m_Data.Length + SIZEOF_FIELD_PREFIX + data.Length];
            m_Data.CopyTo(newdata, 0);
            BitConverter.GetBytes((UInt16)id).CopyTo(newdata, m_Data.Length);
            BitConverter.GetBytes((UInt16)data.Length).CopyTo(newdata, m_Data.Length + 2);
            data.CopyTo(newdata, m_Data.Length + SIZEOF_FIELD_PREFIX);
            m_Data = newdata;
        }

        public void AddField(uint id, string value) => AddField(id, Encoding.UTF8.GetBytes(value));
        public void AddField(uint id, int value) => AddField(id, BitConverter.GetBytes(value));
        public void AddField(uint id, uint value) => AddField(id, BitConverter.GetBytes(value));

        public bool GetField(uint id, out byte[] data)
        {
            int index = 0;
            while (NextField(ref index, out uint key, out int p, out uint lgth))
            {
                if (key == id)
                {
                    data = new byte[lgth];
                    Array.Copy(m_Data, p, data, 0, lgth);
                    return true;
                }
            }
            data = null;
            return false;
        }

        public bool GetField(uint id, out string value)
        {
            bool found = GetField(id, out byte[] data);
            value = found ? Encoding.UTF8.GetString(data, 0, data.Length) : null;
            return found;
        }

        public bool GetField(uint id, out uint value)
        {
            bool found = GetField(id, out byte[] data) && data.Length == sizeof(uint);
            value = found ? BitConverter.ToUInt32(data, 0) : 0;
            return found;
        }
    }

    public class RecordSet : List<Record>
    {
    }

    /// <summary>
    /// The monitor that guards MessageServer's request slots; lock (criticalSection) takes the same one.
    /// </summary>
    public class PrxCriticalSection
    {
        public int threadId;

        public void Lock(Action action)
        {
            lock (this)
            {
                action();
            }
        }
    }

    /// <summary>
    /// Takes and releases a PrxCriticalSection; Unlock releases only what this lock holds.
    /// </summary>
    public class SimpleLock
    {
        private readonly PrxCriticalSection m_CriticalSection;
        private bool m_Locked;

        public SimpleLock(ref PrxCriticalSection criticalSection, bool lockNow)
        {
            m_CriticalSection = criticalSection;
            if (lockNow)
            {
                Lock();
            }
        }

        public void Lock()
        {
            Monitor.Enter(m_CriticalSection);
            m_Locked = true;
        }

        public void Unlock()
        {
            if (m_Locked)
            {
                m_Locked = false;
                Monitor.Exit(m_CriticalSection);
            }
        }
    }

    public static class TaskExtensions
    {
        /// <summary>
        /// Waits for task at most timeout; true when the task finished in time. Never throws for the time-out.
        /// </summary>
        public static async Task<bool> TimeoutAfterDontTrow(this Task task, TimeSpan timeout)
        {
            return await Task.WhenAny(task, Task.Delay(timeout)) == task;
        }

        /// <summary>
        /// Clears the event if it is set, without waiting.
        /// </summary>
        public static void Reset(this AsyncAutoResetEvent autoResetEvent)
        {
            _ = autoResetEvent.WaitAsync(new CancellationToken(true));
        }
    }
}
