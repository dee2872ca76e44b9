/*
 * Maps rows of the `agencies` table to Agency objects and back. An agency is filled in one of two
 * ways: the id constructor reads one row through the base Load, or LoadFromReader builds one per
 * row for GetAllSyncro. GetAllSyncro runs a SELECT with an optional raw SQL condition.
 * getObjectData turns the object into column/value strings, and Save stamps dateUpdate before
 * handing off to the base Save. The static list `all` is a lazy cache shared by get, reset and
 * replace: get fills it on first use, reset drops it so the next get rereads the table, and
 * replace swaps in a freshly loaded copy of one agency.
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
    public class Agency : Entity
    {
        /// <summary>
        /// Backtick-quoted so it can be placed straight into SQL text; it is passed to the base
        /// Load and returned by TableName.
        /// </summary>
        protected const string tableName = "`agencies`";
        /// <summary>
        /// Null means not loaded yet, so once loaded even an empty table leaves a non-null empty
        /// list here.
        /// </summary>
        protected static List<Agency> all = null;
        public string name { get; set; }
        public bool delete { get; set; }

        public Agency()
            : base()
        { }

        /// <summary>
        /// Chargement depuis la base de données d'une agence à partir de son ID
        /// </summary>
        /// <param name="id">ID de l'agence</param>
        public Agency(string id)
            : base()
        {
            // If no row has this id, Read returns false and every field keeps its default value.
            SQLiteDataReader reader = Load(id, tableName);
            if (reader.Read())
            {
                this.id = id;
                name = reader["name"].ToString();
                // The column is compared as text, so only "1" counts as deleted; "0", empty or any
                // other value reads as false.
                delete = reader["delete"].ToString() == "1";
                // An empty date_update leaves dateUpdate untouched; a non-empty value must match
                // yyyy-MM-dd HH:mm:ss exactly or ParseExact throws.
                if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                {
                    this.dateUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                wsId = reader["ws_id"].ToString();
            }
            reader.Close();
        }

        /// <summary>
        /// Keys are column names and values are strings; delete becomes "1" or "0", the form both
        /// readers turn back into a bool, and ws_id is added only when withWsFields is true.
        /// </summary>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            Dictionary<string, string> rdata = new Dictionary<string, string> {
                {"id", Id},
                { "name", name },
                {"delete", delete ? "1" : "0"},
                { "date_update", dateUpdateView }
            };
            if (withWsFields)
            {
                rdata.Add("ws_id", WsId);
            }
            return rdata;
        }



        /// <summary>
        /// Declared without override, so it hides the base Save: dateUpdate is set to local now
        /// only when Save is called through a reference typed as Agency.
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


        /// <summary>
        /// Reads the `delete` column as the id constructor does.
        /// </summary>
        public static Agency LoadFromReader(SQLiteDataReader reader)
        {
            // Kept when date_update is empty, so every agency without a stored date gets this same
            // value.
            DateTime date_update = new DateTime(1, 1, 1, 1, 1, 1);
            if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
            {
                date_update = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }

            return new Agency
            {
                delete = reader["delete"].ToString() == "1",
                dateUpdate = date_update,
                name = reader["name"].ToString(),
                id = reader["id"].ToString(),
                wsId = reader["ws_id"].ToString()
            };
        }

        public static List<Agency> GetAll(string condition = "")
        {
            // No filter is added here, so rows with `delete` = 1 are returned too.
            return GetAllSyncro(condition);
        }

        public static List<Agency> GetAllSyncro(string condition = "")
        {
            List<Agency> rlist = new List<Agency>();
            rlist.Clear();

            Agency agency;
            SQLiteCommand SQLCmd = dbInstance.getSqlLiteCmd();

            // The condition goes in as raw SQL after WHERE; for example "`name` = 'A'" gives
            // SELECT * FROM `agencies` WHERE `name` = 'A'.
            SQLCmd.CommandText = "SELECT * FROM `agencies`";
            if (condition != "")
            {
                SQLCmd.CommandText += " WHERE " + condition;
            }
            SQLCmd.ExecuteNonQuery();
            // A SQLite error is shown to the user and the rows read before it are still returned,
            // so callers get a possibly partial or empty list rather than an exception.
            try
            {
                SQLiteDataReader sqlite_datareader = SQLCmd.ExecuteReader();
                while (sqlite_datareader.Read())
                {
                    agency = LoadFromReader(sqlite_datareader);
                    rlist.Add(agency);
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
        /// Returns false as soon as one beneficiary row references this agency; setting rvalue to
        /// false ends the while test, so the loop body runs at most once, and no rows leaves it
        /// true.
        /// </summary>
        public override bool CanDelete()
        {
            bool rvalue = true;
            SQLiteCommand SQLCmd = dbInstance.getSqlLiteCmd();
            SQLCmd.CommandText = "SELECT `agency_id` FROM `beneficiairies` WHERE `agency_id` = @id";
            SQLCmd.Parameters.Add(new SQLiteParameter("@id", Id));
            SQLiteDataReader sqlite_datareader = SQLCmd.ExecuteReader();

            while (sqlite_datareader.Read() && rvalue)
            {
                rvalue = false;
            }

            sqlite_datareader.Close();
            return rvalue;
        }

        /// <summary>
        /// Once the type is exactly Agency, equality is by id alone, so two objects loaded
        /// separately for the same row compare equal; List.Remove in replace relies on this.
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
            if (obj.GetType() != typeof(Agency))
            {
                return false;
            }
            return Equals((Agency)obj);
        }

        public bool Equals(Agency other)
        {
            if (other == null)
            {
                return false;
            }
            return (this == other || other.id == this.id);
        }

        /// <summary>
        /// Hashes the same id that Equals compares, so equal agencies land in the same hash bucket.
        /// </summary>
        public override int GetHashCode()
        {
            return id.GetHashCode();
        }
        #region UI accessor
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
        /// Loads the whole table on the first call, then answers from the cache; returns null when
        /// no cached agency has the id.
        /// </summary>
        public static Agency get(string id)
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

            // Remove matches by id through Equals, so it drops the old cached agency even though
            // el now holds the new one, which is then appended at the end; an id not in the cache
            // is ignored.
            Agency el = all.Where(m => m.id == id).ElementAtOrDefault(0);
            if (el != null)
            {
                el = new Agency(id);
                all.Remove(el);
                all.Add(el);
            }
        }
        #endregion
    }
}
