/*
 * Maps rows of the `reasons_delay` table to ReasonDelay objects, and maps them back into a column
 * map through getObjectData. The constructor reads one row by id, and GetAllSyncro reads any
 * matching rows through LoadFromReader. GetAll restricts that bulk read to rows whose `delete` is
 * 0. get serves lookups from a static cache of those live reasons, filled on first use; reset
 * empties it and replace refreshes one id. CanDelete checks delay_reason_id in the loanings table,
 * and equality rests on the id alone.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Data.SQLite;
using System.Linq;
using System.Globalization;

namespace Mediatheque.Entity
{
    public class ReasonDelay : Entity
    {
        public String name{ get; set;}
        public String code{ get; set;}
        public Boolean enabled{ get; set;}
        public Int32 delete { get; set; }

        protected const string tableName = "`reasons_delay`";

        /// <summary>
        /// Null until get first fills it from GetAll, so soft-deleted reasons are absent.
        /// </summary>
        protected static List<ReasonDelay> all;

        public ReasonDelay()
        {

        }

        /// <summary>
        /// When the id matches no row, nothing is assigned, so id stays at its default too; the
        /// reader is closed in both cases.
        /// </summary>
        public ReasonDelay(String id)
        {

            SQLiteDataReader reader = Load(id, tableName);
            if (reader.Read())
            {
                // When date_update is empty, dateUpdate keeps its default value.
                if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                {
                    this.dateUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }

                this.name = reader["name"].ToString();
                this.code = reader["code_reason"].ToString();
                this.enabled = reader["enabled"].ToString() == "1";
                // Throws FormatException when the column is NULL, since that reads as an empty
                // string.
                this.delete = int.Parse(reader["delete"].ToString());
                this.id = id;
                // DBNull is not null, so a NULL ws_id yields an empty string rather than null.
                this.wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null;
            }
            reader.Close();
        }

        /// <summary>
        /// date_update comes from dateUpdate, which Save sets just before the base save writes it.
        /// </summary>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            // Stored as "1" or "0", matching how the readers test enabled.
            string intEnabled = enabled == true ? "1" : "0";
            Dictionary<String, String> data = new Dictionary<String, String>
                                    {
                                        {"id",this.Id},
                                        {"name",name},
                                        {"code_reason",this.code},
                                        {"enabled",intEnabled},
                                        {"delete",this.delete.ToString()},
                                        {"date_update",this.dateUpdate.ToString("yyyy-MM-dd HH:mm:ss")}
                                    };
            if(withWsFields)
            {
                data.Add("ws_id", this.WsId);
            }
            return data;
        }

        public bool Save(SQLiteTransaction tr = null)
        {
            // Stamped with local time before the base save, whatever its outcome.
            this.dateUpdate = DateTime.Now;
            return base.Save(tr);
        }

        public override string TableName
        {
            get
            {
                return tableName;
            }
        }

        public static ReasonDelay LoadFromReader(SQLiteDataReader reader)
        {

            // Stays 0001-01-01 01:01:01 when date_update is empty.
            DateTime lastUpdate = new DateTime(1, 1, 1, 1, 1, 1);
            if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
            {
                lastUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            int delete = int.Parse(reader["delete"].ToString());

            return new ReasonDelay()
            {
                delete = delete,
                dateUpdate = lastUpdate,
                name = reader["name"].ToString(),
                code = reader["code_reason"].ToString(),
                enabled = reader["enabled"].ToString() == "1",
                id = reader["id"].ToString(),
                wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null
            };
        }

        /// <summary>
        /// The caller's condition is raw SQL, and " AND `delete` = 0 " is appended to it. For
        /// example, "code_reason = 'X'" becomes "code_reason = 'X' AND `delete` = 0 ". With no
        /// condition, the filter stands alone.
        /// </summary>
        public static List<ReasonDelay> GetAll(string condition = "")
        {

            if (condition != "")
            {
                condition += " AND `delete` = 0 ";
            }
            else
            {
                condition += " `delete` = 0 ";
            }

            return GetAllSyncro(condition);
        }

        /// <summary>
        /// No soft-delete filter is applied here. If reading fails with SQLiteException, the
        /// message is shown and the partial list is returned.
        /// </summary>
        public static List<ReasonDelay> GetAllSyncro(string condition = "")
        {
            List<ReasonDelay> all = new List<ReasonDelay>();
            all.Clear();
            ReasonDelay temp;

            SQLiteCommand sqlLiteCmd = dbInstance.getSqlLiteCmd();
            sqlLiteCmd.CommandText = "SELECT * FROM " + tableName;

            if (condition != "")
            {
                sqlLiteCmd.CommandText += " WHERE " + condition;
            }
            sqlLiteCmd.ExecuteNonQuery();

            try
            {
                SQLiteDataReader reader = sqlLiteCmd.ExecuteReader();
                while (reader.Read())
                {
                    temp = ReasonDelay.LoadFromReader(reader);
                    all.Add(temp);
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
        /// Walks the delay_reason_id of every live loaning and stops at the first one equal to this
        /// id, returning false. True means no live loaning uses this reason.
        /// </summary>
        public override bool CanDelete()
        {
            bool can = true;

            SQLiteCommand sqlLiteCmd = dbInstance.getSqlLiteCmd();
            sqlLiteCmd.CommandText = "SELECT delay_reason_id FROM `loanings` WHERE `delete` = 0";

            SQLiteDataReader reader = sqlLiteCmd.ExecuteReader();

            while (reader.Read() && can)
            {
                if (this.id == reader["delay_reason_id"].ToString())
                {
                    can = false;
                }
            }
            reader.Close();

            return can;
        }

        public bool Equals(ReasonDelay other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Equal when ids match; all other fields are ignored.
            return other.id == this.id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof(ReasonDelay)) return false;
            return Equals((ReasonDelay)obj);
        }

        public override int GetHashCode()
        {
            // Throws NullReferenceException when id is null.
            return this.id.GetHashCode();
        }

        /// <summary>
        /// Runs the CanDelete query on every read.
        /// </summary>
        public bool CanDeleteView
        {
            get
            {
                return this.CanDelete();
            }
        }

        public override string ToString()
        {
            return name;
        }

        public static ReasonDelay get(String id)
        {
            if (all == null)
            {
                all = ReasonDelay.GetAll();
            }
            // Returns null for unknown or soft-deleted ids.
            return all.Where(m => m.id == id).ElementAtOrDefault(0);
        }

        public static void reset()
        {
            all = null;
        }

        /// <summary>
        /// Precondition: get has filled the cache, or the lookup throws on a null list. The
        /// reloaded instance replaces the old one through id-based Remove and lands at the end of
        /// the list; unknown ids are ignored.
        /// </summary>
        public static void replace(String id)
        {
            ReasonDelay fr = all.Where(b => b.id == id).ElementAtOrDefault(0);
            if (fr != null)
            {
                fr = new ReasonDelay(id);
                all.Remove(fr);
                all.Add(fr);
            }
        }
    }
}
