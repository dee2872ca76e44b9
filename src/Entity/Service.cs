/*
 * Maps rows of the `services` table to Service objects and keeps a lazily loaded list of them.
 * Objects come from the id constructor, which reads one row through the base Load, or from
 * LoadFromReader, which GetAllSyncro calls for each row of a SELECT with an optional raw WHERE
 * condition. GetAll adds no filter, so deleted rows are included. CanDelete refuses deletion while
 * any beneficiary points at the service. get, reset and replace share the static `all` list, and
 * equality by id is what lets replace find the cached entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Data.SQLite;

namespace Mediatheque.Entity
{
    public class Service : Entity
    {
        protected const string tableName = "`services`";
        /// <summary>
        /// Null until the first get; reset sets it back to null so the table is reread on the next
        /// get.
        /// </summary>
        protected static List<Service> all = null;

        public string name { get; set; }
        public bool delete { get; set; }

        public Service()
            : base()
        { }

        /// <summary>
        /// Chargement depuis la base de données d'un service à partir de son ID
        /// </summary>
        /// <param name="id">ID du service</param>
        public Service(string id)
            : base()
        {
            // If the id matches no row, the fields stay at their defaults.
            SQLiteDataReader reader = Load(id, tableName);
            if (reader.Read())
            {
                this.id = id;
                name = reader["name"].ToString();
                // Only the text "1" reads as deleted; any other value gives false.
                delete = reader["delete"].ToString() == "1";
                if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                {
                    this.dateUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                this.wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null;
            }
            reader.Close();
        }

        /// <summary>
        /// date_update is formatted here as yyyy-MM-dd HH:mm:ss, the pattern both readers parse, so
        /// a written value reads back to the second.
        /// </summary>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            Dictionary<string, string> rdata = new Dictionary<string, string> {
                {"id", Id},
                { "name", name },
                { "delete", delete ? "1" : "0"},
                { "date_update", dateUpdate.ToString("yyyy-MM-dd HH:mm:ss") }
            };
            if (withWsFields)
            {
                rdata.Add("ws_id", WsId);
            }
            return rdata;
        }



        /// <summary>
        /// Hides the base Save instead of overriding it: dateUpdate is set to local now only when
        /// the call goes through a Service-typed reference.
        /// </summary>
        public bool Save(SQLiteTransaction tr = null)
        {
            dateUpdate = DateTime.Now;
            return base.Save(tr);
        }



        public override string TableName
        {
            get { return tableName; }
        }


        public static Service LoadFromReader(SQLiteDataReader reader)
        {
            // Used as dateUpdate when the date_update column is empty.
            DateTime dateUpdate = new DateTime(1, 1, 1, 1, 1, 1);
            if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
            {
                dateUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }

            return new Service
            {
                delete = reader["delete"].ToString() == "1",
                dateUpdate = dateUpdate,
                name = reader["name"].ToString(),
                id = reader["id"].ToString(),
                wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null
            };
        }

        public static List<Service> GetAll(string condition = "")
        {
            return GetAllSyncro(condition);
        }

        public static List<Service> GetAllSyncro(string condition = "")
        {
            List<Service> rlist = new List<Service>();
            rlist.Clear();

            Service service;
            SQLiteCommand SQLCmd = dbInstance.getSqlLiteCmd();

            // With a condition this builds SELECT * FROM `services` WHERE followed by the
            // condition. A SQLite error stops reading and is shown to the user, and the rows read
            // so far are still returned.
            SQLCmd.CommandText = "SELECT * FROM `services`";
            if (condition != "")
            {
                SQLCmd.CommandText += " WHERE " + condition;
            }
            SQLCmd.ExecuteNonQuery();
            try
            {
                SQLiteDataReader sqlite_datareader = SQLCmd.ExecuteReader();
                while (sqlite_datareader.Read())
                {
                    service = LoadFromReader(sqlite_datareader);
                    rlist.Add(service);
                }
                sqlite_datareader.Close();
            }
            catch (SQLiteException ex)
            {
                MessageBox.Show(ex.Message);
            }
            return rlist;
        }
        /// <summary>
        /// One beneficiary row with this service_id is enough to return false; the &amp;&amp;
        /// rvalue test stops the loop after that first row, and no rows leaves it true.
        /// </summary>
        public override bool CanDelete()
        {
            bool rvalue = true;
            SQLiteCommand SQLCmd = dbInstance.getSqlLiteCmd();
            SQLCmd.CommandText = "SELECT `service_id` FROM `beneficiairies` WHERE `service_id` = @id";
            SQLCmd.Parameters.Add(new SQLiteParameter("@id", Id));
            SQLiteDataReader sqlite_datareader = SQLCmd.ExecuteReader();

            while (sqlite_datareader.Read() && rvalue)
            {
                rvalue = false;
            }

            sqlite_datareader.Close();
            return rvalue;
        }
        #region Accesseurs spécifiques à l'UI


        /// <summary>
        /// Equal only to an object of exactly type Service with the same id; subclasses and other
        /// entity types compare unequal.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (this == obj)
            {
                return true;
            }
            if (obj.GetType() != typeof(Service))
            {
                return false;
            }
            return Equals((Service)obj);
        }

        public bool Equals(Service other)
        {
            if (other == null)
            {
                return false;
            }
            return (this == other || other.id == this.id);
        }

        public override int GetHashCode()
        {
            // Uses the same id as Equals, so equal services produce equal hashes.
            return id.GetHashCode();
        }
        public bool CanDeleteView
        {
            get
            {
                return CanDelete();
            }
        }

        #endregion
        public override string ToString()
        {
            return this.name;
        }
        #region static methods


        /// <summary>
        /// The first call loads every service through GetAll; later calls search the cache and
        /// return null for an unknown id.
        /// </summary>
        public static Service get(string id)
        {
            if (all == null)
            {
                all = GetAll();
            }
            return all.Where(m => m.id == id).ElementAtOrDefault(0);
        }
        // Reload the list
        public static void reset()
        {
            all = null;
        }
        // replace element in the list
        public static void replace(string id)
        {
            if (all == null)
            {
                return;
            }

            // Only an id already cached is refreshed. A new object is built from the database,
            // Remove finds the old entry through id equality, and the new one goes to the end of
            // the list.
            Service el = all.Where(m => m.id == id).ElementAtOrDefault(0);
            if (el != null)
            {
                el = new Service(id);
                all.Remove(el);
                all.Add(el);
            }
        }
        #endregion
    }
}
