/*
 * Maps rows of the `profiles` table to Profile objects, each carrying the list of rights linked to
 * it through `profile_rights`. Profiles can be read and updated but not created or deleted: Save
 * refuses the id "-1", and Delete and CanDelete refuse unconditionally. Save first updates the
 * profile row. SaveRights then flags all of the profile's existing link rows as deleted and
 * inserts one fresh row per right in the list, optionally inside a caller's transaction. Lookups
 * go through a static cache of every profile row, filled on first use by get or getByJallevia.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.Data.SQLite;
using System.Globalization;

namespace Mediatheque.Entity
{
    public class Profile : Entity
    {
        protected const string tableName = "`profiles`";
        protected const string tableNameLink = "`profile_rights`";
        /// <summary>
        /// Cache shared by get and getByJallevia; null means it is filled on first lookup, and reset
        /// sets it back to null.
        /// </summary>
        protected static List<Profile> all;

        public Int64 jalleviaId { get; set; }
        public String name { get; set; }
        public bool enabled { get; set; }

        public List<Right> rights { get; set; }

        public bool delete { get; set; }

        static Profile()
        {

        }

        public Profile()
        {

        }

        /// <summary>
        /// Loads one profile by id; if no row matches, the fields keep their defaults and rights
        /// stays null, which SaveRights cannot handle.
        /// </summary>
        public Profile(String id)
        {
            SQLiteDataReader reader = Load(id, tableName);
            if (reader.Read())
            {
                bool enabled = reader["enabled"].ToString() == "1";

                // 0001-01-01 01:01:01 stands for a row with no date_update.
                DateTime lastUpdate = new DateTime(1, 1, 1, 1, 1, 1);
                if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                {
                    lastUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                // The cast to Int64 fails if jallevia_id comes back as DBNull or as another numeric
                // type.
                init(reader["name"].ToString(), enabled, (Int64)reader["jallevia_id"], reader["delete"].ToString() == "1", lastUpdate, reader["id"].ToString(), reader["ws_id"] != null ? reader["ws_id"].ToString() : null);
            }
            reader.Close();
        }

        /// <summary>
        /// Rights are fetched last, after id and every other field are set, because this instance
        /// is passed to Right.GetAll.
        /// </summary>
        private void init(String name, bool enabled, Int64 jalleviaId, bool delete, DateTime lastUpdate, String id, String wsId)
        {
            this.name = name;
            this.enabled = enabled;
            this.jalleviaId = jalleviaId;
            this.delete = delete;
            this.id = id;
            this.wsId = wsId;
            this.dateUpdate = lastUpdate;

            this.rights = Right.GetAll("", this);
            
        }
        public override string TableName
        {
            get
            {
                return tableName;
            }
        }

        /// <summary>
        /// Produces the column-to-value map that Save turns into its SET clause. The enabled and
        /// delete booleans become "1" or "0", and ws_id is added only when withWsFields is true.
        /// </summary>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            Dictionary<string, string> data = new Dictionary<string, string>
                                    {
                                        {"id",this.Id},
                                        {"name",name},
                                        {"enabled",(enabled == true?1:0).ToString()},
                                        {"delete",(this.delete == true?"1":"0")},
                                        {"jallevia_id",jalleviaId.ToString()},
                                        {"date_update", this.dateUpdateView}
                                    };
            if (withWsFields)
            {
                data.Add("ws_id", this.WsId);
            }

            return data;
        }

        /// <summary>
        /// Builds a profile from the current row without touching rights; GetAll fills them
        /// afterwards. The jallevia_id cast has the same DBNull and type limits as in the
        /// constructor.
        /// </summary>
        public static Profile LoadFromReader(SQLiteDataReader reader)
        {
            bool enabled = reader["enabled"].ToString() == "1";

            DateTime lastUpdate = new DateTime(1, 1, 1, 1, 1, 1);
            if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
            {
                lastUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }

            return new Profile()
            {
                name = reader["name"].ToString(),
                enabled = enabled,
                delete = reader["delete"].ToString() == "1",
                jalleviaId = (Int64)reader["jallevia_id"],
                dateUpdate = lastUpdate,
                id = reader["id"].ToString(),
                wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null
            };
        }

        /// <summary>
        /// Reads every profile row with no soft-delete filter, and loads each profile's rights
        /// while the profiles reader is still open. On SQLiteException a message box is shown, and
        /// the profiles read so far are returned.
        /// </summary>
        public static List<Profile> GetAll()
        {
            List<Profile> all = new List<Profile>();
            all.Clear();
            Profile temp;

            SQLiteCommand sqlLiteCmd = dbInstance.getSqlLiteCmd();
            sqlLiteCmd.CommandText = "SELECT * FROM " + tableName;
            try
            {
                SQLiteDataReader reader = sqlLiteCmd.ExecuteReader();
                while (reader.Read())
                {
                    temp = LoadFromReader(reader);
                    if (temp != null)
                    {
                        temp.rights = Right.GetAll("", temp);

                        all.Add(temp);
                    }
                }
                reader.Close();
            }
            catch (SQLiteException ex)
            {
                MessageBox.Show(ex.Message);
            }

            return all;
        }

        /// <summary>
        /// Profiles are never reported as deletable.
        /// </summary>
        public override bool CanDelete()
        {
            return false;
        }

        public bool Save(SQLiteTransaction tr = null)
        {
            // An id of "-1" marks a profile that has no row yet; creating one is refused with
            // InvalidOperationException.
            if (id == "-1")
            {
                throw new InvalidOperationException("Create a profile is not possible.");
            }

            // update
            Dictionary<String, String> objectData = this.getObjectData();
            SQLiteCommand sqlLiteCmd = dbInstance.getSqlLiteCmd();
            if (tr != null)
            {
                sqlLiteCmd.Transaction = tr;
            }

            sqlLiteCmd.CommandText = "UPDATE " + tableName +
                                    " SET ";

            // Builds one `key` = @key pair per data column. For the six keys this gives "UPDATE
            // `profiles` SET `id` = @id,`name` = @name,...,`date_update` = @date_update," before
            // the trailing comma is cut and the WHERE clause is added.
            foreach (String key in objectData.Keys)
            {
                sqlLiteCmd.CommandText += "`" + key + "` = @" + key + ",";
                sqlLiteCmd.Parameters.Add(new SQLiteParameter("@" + key, objectData[key]));
            }
            sqlLiteCmd.CommandText = sqlLiteCmd.CommandText.Substring(0, sqlLiteCmd.CommandText.Length - 1);
            sqlLiteCmd.CommandText += " WHERE id = @id";
            sqlLiteCmd.Parameters.Add(new SQLiteParameter("@id", id));
            sqlLiteCmd.Parameters.Add(new SQLiteParameter("@jalleviaId", jalleviaId));
            sqlLiteCmd.Parameters.Add(new SQLiteParameter("@enabled", enabled));
            sqlLiteCmd.Parameters.Add(new SQLiteParameter("@name", name));


            // True when at least one row matched. The && short-circuits, so rights are not
            // rewritten when the update matched no row.
            bool saveProfile = (sqlLiteCmd.ExecuteNonQuery() >= 1);

            return (saveProfile && this.SaveRights(tr));
        }

        /// <summary>
        /// Replaces the profile's rights in two steps: every existing link row for this id is
        /// flagged deleted, then one new row with a fresh GUID is inserted per right. Requires
        /// rights to be non-null. With an empty list the old links are only flagged, and true is
        /// returned.
        /// </summary>
        public bool SaveRights(SQLiteTransaction tr = null)
        {
            SQLiteCommand sqlLiteCmd = dbInstance.getSqlLiteCmd();
            if (tr != null)
            {
                sqlLiteCmd.Transaction = tr;
            }
            sqlLiteCmd.CommandText = "UPDATE" + tableNameLink +
                                    " SET `delete` = 1 WHERE profile_id = @id";
            sqlLiteCmd.Parameters.Add(new SQLiteParameter("@id", id));
            sqlLiteCmd.ExecuteNonQuery();

            if (rights.Count > 0)
            {
                Int32 i = 0;
                sqlLiteCmd = dbInstance.getSqlLiteCmd();
                if (tr != null)
                {
                    sqlLiteCmd.Transaction = tr;
                }
                sqlLiteCmd.CommandText = "INSERT INTO " + tableNameLink +
                                        " (id, profile_id, right_id) VALUES ";
                // Parameters are numbered per right, so two rights give "(@0id,
                // @0profile_id,@0right_id),(@1id, @1profile_id,@1right_id)" once the last comma is
                // removed.
                foreach (Right right in rights)
                {
                    sqlLiteCmd.CommandText += "(@" + i + "id, @" + i + "profile_id,@" + i + "right_id),";
                    sqlLiteCmd.Parameters.Add(new SQLiteParameter("@" + i + "id", Guid.NewGuid().ToString()));
                    sqlLiteCmd.Parameters.Add(new SQLiteParameter("@" + i + "profile_id", this.id));
                    sqlLiteCmd.Parameters.Add(new SQLiteParameter("@" + i + "right_id", right.Id));

                    i++;
                }
                sqlLiteCmd.CommandText = sqlLiteCmd.CommandText.Substring(0, sqlLiteCmd.CommandText.Length - 1);
                try
                {
                    // Any exception during the insert is shown in a message box and reported as
                    // false. The link rows flagged deleted above stay flagged unless the caller's
                    // transaction is rolled back.
                    return (sqlLiteCmd.ExecuteNonQuery() >= 1);

                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    return false;
                }
                
            }
            return true;
        }

        /// <summary>
        /// Always throws, so no profile can be deleted through this method.
        /// </summary>
        public bool Delete()
        {
            throw new InvalidOperationException("Create a profile is not possible.");
        }

        public bool Equals(Profile other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return other.id == this.id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof(Profile)) return false;
            return Equals((Profile)obj);
        }

        public override int GetHashCode()
        {
            // Throws NullReferenceException when id is null.
            return id.GetHashCode();
        }

        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// Looks up a profile by id in the cache and returns null when none matches. The cache
        /// includes soft-deleted profiles, because GetAll applies no filter.
        /// </summary>
        public static Profile get(String id)
        {
            if (all == null)
            {
                all = Profile.GetAll();
            }
            return all.Where(m => m.id == id).ElementAtOrDefault(0);
        }

        public static Profile getByJallevia(Int64 jalleviaId)
        {
            if (all == null)
            {
                all = Profile.GetAll();
            }
            // Returns the first cached profile with this jallevia id, or null.
            return all.Where(p => p.jalleviaId == jalleviaId).ElementAtOrDefault(0);
        }

        /// <summary>
        /// Reloads one profile from the database into the cache; ids not already cached are
        /// ignored, as is every id while the cache is null. Remove relies on id equality to drop
        /// the old instance.
        /// </summary>
        public static void replace(String id)
        {
            if (all == null)
            {
                return;
            }

            Profile p = all.Where(b => b.id == id).ElementAtOrDefault(0);
            if (p != null)
            {
                p = new Profile(id);
                all.Remove(p);
                all.Add(p);
            }
        }

        public static void reset()
        {
            all = null;
        }
    }
}
