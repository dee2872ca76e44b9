/*
 * Represents one named duration type from the duration_types table and keeps a lazily filled
 * static cache of all of them. The first get call fills the cache through GetAll, replace reloads
 * one cached entry from the database by id, and reset empties the cache so the next get queries
 * again. CanDelete checks whether any medium not flagged deleted still refers to this id, and
 * getObjectData gives the fields to write back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using MySql.Data.MySqlClient;
using System.Windows.Forms;
using Mediatheque;

namespace Mediatheque.Entity
{
    public class DurationType:Entity
    {
        protected const string tableName = "`duration_types`";
        /// <summary>
        /// Shared by all instances; null means the cache has not been loaded yet or was cleared by
        /// reset.
        /// </summary>
        protected static List<DurationType> all;

        public string name { get; set; }

        public DurationType() : base() { }

        public DurationType(string id) : base()
        {
            // At most one row is read; if no row matches, name, id and wsId are left unset by this
            // constructor.
            var sqlRecordElement = Load(id, tableName, "", "id");

            if (sqlRecordElement.Read())
            {
                init(sqlRecordElement["name"].ToString(), sqlRecordElement["id"].ToString(), (sqlRecordElement["ws_id"] != null ? sqlRecordElement["ws_id"].ToString() : null));
            }

            sqlRecordElement.Close();
        }

        private void init(string name, string id = "-1", string wsId = null)
        {
            this.name = name;
            this.wsId = wsId;
            this.id = id;
        }

        /// <summary>
        /// Only name is returned, whatever withWsFields is, so id and ws_id never appear in the
        /// data.
        /// </summary>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            var data = new Dictionary<string, string>();
            data.Add("name", this.name);
            return data;
        }

        /// <summary>
        /// The caller positions the reader on a row and keeps ownership of it, including closing
        /// it.
        /// </summary>
        public static DurationType LoadFromReader(SQLiteDataReader reader)
        {
            return new DurationType()
            {
                name = reader["name"].ToString(),
                id = reader["id"].ToString(),
                wsId = (reader["ws_id"] != null ? reader["ws_id"].ToString() : null)
            };
        }

        public override string TableName
        {
            get { return DurationType.tableName; }
        }

        /// <summary>
        /// Rows with an empty or NULL name are excluded, so they never reach the cache; on an
        /// SQLiteException the message is shown and the rows read so far are returned.
        /// </summary>
        public static List<DurationType> GetAll()
        {
            var elements = new List<DurationType>();
            elements.Clear();
            DurationType Element;
            SQLiteCommand sqlite_cmd = Entity.dbInstance.getSqlLiteCmd();

            sqlite_cmd.CommandText = "SELECT * FROM " + DurationType.tableName + " WHERE name != '' AND name IS NOT NULL";
            sqlite_cmd.ExecuteNonQuery();
            try
            {
                SQLiteDataReader sqlite_datareader = sqlite_cmd.ExecuteReader();
                while (sqlite_datareader.Read())
                {
                    Element = DurationType.LoadFromReader(sqlite_datareader);
                    elements.Add(Element);
                }
                sqlite_datareader.Close();
            }
            catch (SQLiteException e)
            {
                MessageBox.Show(e.Message);
            }
            return elements;
        }

        /// <summary>
        /// Stops at the first medium not flagged deleted whose duration_type_id, compared as text,
        /// equals this id and returns false; with no such medium, or no mediums at all, it returns
        /// true.
        /// </summary>
        public override bool CanDelete()
        {
            var toReturn = true;
            SQLiteCommand sqlite_cmd = Entity.dbInstance.getSqlLiteCmd();

            sqlite_cmd.CommandText = "SELECT duration_type_id FROM `mediums` WHERE `delete` = 0";
            SQLiteDataReader sqlite_datareader;
            sqlite_datareader = sqlite_cmd.ExecuteReader();
            while (sqlite_datareader.Read() && toReturn == true)
            {
                if (this.id == sqlite_datareader["duration_type_id"].ToString())
                {
                    toReturn = false;
                }
            }
            sqlite_datareader.Close();

            return toReturn;
        }

        /// <summary>
        /// An unknown id gives null, and rows added to the table after the first call are not seen
        /// until reset.
        /// </summary>
        public static DurationType get(string id)
        {
            if (all == null)
            {
                all = DurationType.GetAll();
            }
            return all.Where(c => c.id == id).ElementAtOrDefault(0);
        }

        /// <summary>
        /// Expects the cache to be filled already; only an id present in it is reloaded, and the
        /// new instance goes to the end of the list, changing its order.
        /// </summary>
        public static void replace(string id)
        {
            DurationType el = all.Where(b => b.id == id).ElementAtOrDefault(0);
            if (el != null)
            {
                all.Remove(el);
                el = new DurationType(id);
                all.Add(el);
            }
        }

        public static void reset()
        {
            all = null;
        }
    }
}
