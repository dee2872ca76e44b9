/*
 * Maps rows of the `profile_rights` link table, each pairing a Profile with a Right, and builds
 * column data from the ids of both ends. Every row read resolves its two ends by constructing a
 * Profile and a Right from their ids. Each link therefore costs extra queries, and each Profile
 * load in turn fetches all of that profile's rights.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Data.SQLite;
using System.Globalization;

namespace Mediatheque.Entity
{
    public class ProfileRight : Entity
    {
        protected const string tableName = "`profile_rights`";
        
        public Profile profile { get; set; }
        public Right right { get; set; }
        public Int32 delete { get; set; }



        public ProfileRight()
        {

        }

        /// <summary>
        /// If no row matches the id, profile, right and id all stay null.
        /// </summary>
        public ProfileRight(String id)
        {
            SQLiteDataReader reader = Load(id, tableName);
            if (reader.Read())
            {
                DateTime lastUpdate = new DateTime(1, 1, 1, 1, 1, 1);
                if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                {
                    lastUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                // Both ends are loaded eagerly here, each through its own constructor query.
                init(new Profile(reader["profile_id"].ToString()), new Right(reader["right_id"].ToString()), lastUpdate, int.Parse(reader["delete"].ToString()), id, reader["ws_id"] != null ? reader["ws_id"].ToString() : null);
            }
            reader.Close();
        }

        private void init(Profile profile, Right right, DateTime dateUpdate, Int32 delete, String id, String wsId)
        {
            this.profile = profile;
            this.right = right;
            this.dateUpdate = dateUpdate;
            this.delete = delete;
            this.id = id;
            this.wsId = wsId;
        }

        /// <summary>
        /// date_update is written from dateUpdate directly, so the placeholder stamp is stored unchanged if
        /// it was never set.
        /// </summary>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            // A missing right or profile is written as a null id instead of throwing.
            Dictionary<String, String> data = new Dictionary<String, String>
            {
                {"id",this.Id},
                {"right_id",this.right != null ? this.right.Id : null},
                {"profile_id", this.profile != null ? this.profile.Id : null},
                {"delete",this.delete.ToString()},
                {"date_update", this.dateUpdate.ToString("yyyy-MM-dd HH:mm:ss")}
            };
            // With ws fields, the ws ids of both ends are added instead of the link's own ws_id;
            // each is null when its end is missing.
            if (withWsFields)
            {
                data.Add("right_ws_id", this.right != null ? this.right.WsId : null);
                data.Add("profile_ws_id", this.profile != null ? this.profile.WsId : null);
            }
            return data;
        }

        /// <summary>
        /// Each call runs a Profile load, which also fetches that profile's rights, and a Right
        /// load, while the caller's reader stays open.
        /// </summary>
        public static ProfileRight LoadFromReader(SQLiteDataReader reader)
        {
            DateTime lastUpdate = new DateTime(1, 1, 1, 1, 1, 1);
            if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
            {
                lastUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            return new ProfileRight()
            {
                dateUpdate = lastUpdate,
                profile = new Profile(reader["profile_id"].ToString()),
                right = new Right(reader["right_id"].ToString()),
                delete = int.Parse(reader["delete"].ToString()),
                id = reader["id"].ToString(),
                wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null
            };
        }

        /// <summary>
        /// Applies no soft-delete filter, and the condition is appended as raw SQL. On
        /// SQLiteException the message is shown and the links read so far are returned.
        /// </summary>
        public static List<ProfileRight> GetAllSyncro(string condition = "")
        {
            List<ProfileRight> all = new List<ProfileRight>();
            all.Clear();

            SQLiteCommand sqlLiteCmd = dbInstance.getSqlLiteCmd();
            sqlLiteCmd.CommandText = "SELECT * FROM `profile_rights`";

            if (condition != "")
            {
                sqlLiteCmd.CommandText += " WHERE " + condition;
            }
            try
            {
                SQLiteDataReader reader = sqlLiteCmd.ExecuteReader();
                while (reader.Read())
                {
                    all.Add(LoadFromReader(reader));
                }
                reader.Close();
            }
            catch (SQLiteException ex)
            {
                MessageBox.Show(ex.Message);
            }

            return all;
        }
    }
}
