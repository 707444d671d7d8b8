/*
 * Keeps a name-keyed registry of dataset factories and their field schemas, and builds a dataset
 * instance for a requested database name. The constructor registers the built-in schema listing
 * under the name "schema", so that entry is present from the start. CreateDataset handles "schema"
 * itself by building a SchemaDataset bound to this directory, which later reads the schema map to
 * list a registered dataset's fields; any other name goes through its registered factory.
 * Registering an existing name replaces both its factory and its schema.
 */
using System.Collections.Generic;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Transport.MsgServer
{
    /// <summary>
    /// DbDirectory manages DBServer's datasets
    /// </summary>
    public class DbDirectory
    {
        #region Public members

        /// <summary>
        /// Both maps are public and SchemaDataset reads m_Schemas directly by table name, so a
        /// schema is listed only when the client asks for "schema\" followed by the exact name it
        /// was registered under.
        /// </summary>
        public Dictionary<string, DatasetFactory> m_DatasetFactories = new Dictionary<string, DatasetFactory>();
        public Dictionary<string, SchemaField[]> m_Schemas = new Dictionary<string, SchemaField[]>();

        public DbDirectory()
        {
            RegisterSchema("schema", SchemaDataset.Schema);
        }

        /// <summary>
        /// Register a dataset by name, factory and schema
        /// </summary>
        /// <param name="dataset">dataset's name</param>
        /// <param name="factory">dataset's factory instance</param>
        /// <param name="fields">dataset's schema fields array instance</param>
        public int RegisterDataset(string dataset, DatasetFactory factory, SchemaField[] fields)
        {
            // Remove-then-Add gives replace semantics for a repeated name; a plain Add would throw
            // ArgumentException. The return value is always 0.
            if (m_DatasetFactories.ContainsKey(dataset))
            {
                m_DatasetFactories.Remove(dataset);
            }
            m_DatasetFactories.Add(dataset, factory);
            RegisterSchema(dataset, fields);
            return 0;
        }

        /// <summary>
        /// Register a schema fields array by name
        /// </summary>
        /// <param name="dataset">dataset's name</param>
        /// <param name="fields">schema field array instance</param>
        private void RegisterSchema(string dataset, SchemaField[] fields)
        {
            if (m_Schemas.ContainsKey(dataset))
            {
                m_Schemas.Remove(dataset);
            }
            m_Schemas.Add(dataset, fields);
        }

        
        public IMsgSrvDataset CreateDataset(string database, string table, IMsgSrvReplyTarget replyTarget)
        {
            IMsgSrvDataset ret = null;
            if (database == "schema")
            {
                SchemaDataset d = new SchemaDataset(table, replyTarget);
                d.Init(this);
                ret = d;
            }
            else if (m_DatasetFactories.ContainsKey(database))
            {
                DatasetFactory f;
                f = m_DatasetFactories[database];
                // A null factory stored under a name falls through to the null result and the
                // error log below, just like an unregistered name.
                if (f != null)
                {
                    ret = f(table, replyTarget);
                }
            }
            if (ret == null)
            {
                Log.WriteError(0x10000UL, "CreateDataset no entry for database {0}", database);
            }
            return ret;
        }

        #endregion

        #region Privates

        private InstanceLogger instanceLogger;

        private InstanceLogger Log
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
