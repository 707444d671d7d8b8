/*
 * Describes dataset fields with SchemaField and exposes registered schemas as a read-only dataset.
 * DbDirectory creates SchemaDataset for the "schema" database, with the table naming the dataset
 * whose schema is wanted. EnumStart looks that name up in the directory's schema map, and EnumNext
 * and GetCurrent then yield one record per field. Init must run before EnumStart, since only Init
 * sets the directory reference. Writes, single gets and notifications all return the
 * not-implemented code.
 */
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Transport.MsgServer
{
    /// <summary>
    /// Store each field's property
    /// </summary>
    public struct SchemaField
    {
        public string name;
        public char type;
        public uint key;
        public uint maxSize;
        /// <summary>
        /// maxSize always starts at 0, because this constructor takes no value for it.
        /// </summary>
        public SchemaField(string name, char type, uint key)
        {
            this.name = name;
            this.type = type;
            this.key = key;
            maxSize = 0;
        }
    }

    /// <summary>
    /// Schema dataset pseudo-implementation
    /// </summary>
    public class SchemaDataset : IMsgSrvDataset
    {
        #region Public members

        // The schema of Schema
        public static SchemaField[] Schema = new SchemaField[]
        {
            new SchemaField("name", 's', 0),
            new SchemaField("type", 'c', 1),
            new SchemaField("key", 'i', 2),
            new SchemaField("maxsize", 'i', 3)
        };

        public SchemaDataset(string table, IMsgSrvReplyTarget replyTarget)
        {
            m_table = table;
            m_replyTarget = replyTarget;
        }

        #endregion

        #region Implementations

        public void Init(DbDirectory directory)
        {
            m_DbDirectory = directory;
        }

        /// <summary>
        /// An unknown table fails with the no-such-schema code and leaves the cursor unchanged. On
        /// success the cursor sits before the first field, so the first EnumNext moves to index 0.
        /// The record argument is not used.
        /// </summary>
        public int EnumStart(Record record)
        {
            if (m_DbDirectory.m_Schemas.ContainsKey(m_table))
            {
                m_fields = m_DbDirectory.m_Schemas[m_table];
            }
            else
            {
                return unchecked((int)0x8A0F0103); // DBR_E_NOSUCHSCHEMA;
            }
            m_current = -1;
            return 0;
        }

        public int EnumNext()
        {
            // Returns 1 once past the last field; with a four-field schema, calls one to four
            // return 0 and the fifth returns 1. An empty schema returns 1 at once.
            if (++m_current >= m_fields.Length)
            {
                return 1;
            }
            return 0;
        }

        public int GetCurrent(out Record record)
        {
            // Keys 0 to 3 match the keys in the built-in Schema array, so each row follows the
            // schema dataset's own layout. The type character is sent as its integer code.
            record = new Record();
            record.AddField(0, m_fields[m_current].name);
            record.AddField(1, (int)m_fields[m_current].type);
            record.AddField(2, m_fields[m_current].key);
            record.AddField(3, m_fields[m_current].maxSize);
            return 0;
        }

        public int EnumEnd()
        {
            return 0;
        }

        public int SetRecord(uint nFlags, Record record)
        {
            return unchecked((int)0x80004001); // "Request not implemented"
        }

        public int SetGetRecord(uint nFlags, Record record, out Record recordGet)
        {
            recordGet = null;
            return unchecked((int)0x80004001); // "Request not implemented"
        }

        public int DeleteRecord(uint nFlags, Record record)
        {
            return unchecked((int)0x80004001); // "Request not implemented"
        }

        public int GetRecord(Record record, out Record recordGet)
        {
            recordGet = null;
            return unchecked((int)0x80004001); // "Request not implemented"
        }

        public int EnableNotification(uint nFlags, uint nBitFlags, Record record)
        {
            return unchecked((int)0x80004001); // "Request not implemented"
        }
            
        #endregion

        #region Privates

        DbDirectory m_DbDirectory;
        string m_table;
        SchemaField[] m_fields;
        int m_current;
        private IMsgSrvReplyTarget m_replyTarget;

        #endregion
    }
}
