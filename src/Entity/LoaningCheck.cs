/*
 * Maps rows of the loaning_checks table to LoaningCheck objects and back. Rows are read through
 * LoadFromReader, which both the id constructor and GetAllSyncro use. LoadFromReader resolves the
 * parent Loaning through Loaning.get unless the caller passes one in. getObjectData turns an
 * object back into column strings for the inherited Entity save path. GetAll adds a delete-flag
 * filter to whatever condition it is given, while GetAllSyncro returns rows whatever their delete
 * flag. Save stamps dateUpdate with the current time before handing over to Entity.Save.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Windows;

namespace Mediatheque.Entity
{
    public class LoaningCheck : Entity
    {
        protected const string tableName = "`loaning_checks`";

        #region Public Properties
        /// <summary>
        /// Parent loan; getObjectData reads its Id and WsId without a null check, so it must be set
        /// before the check is saved or exported.
        /// </summary>
        public Loaning loaning { get; set; }
        public long number { get; set; }
        public bool returned { get; set; }
        /// <summary>
        /// Delete flag stored as an integer; GetAll keeps only rows where it is 0.
        /// </summary>
        public int delete { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Used by LoadFromReader's object initialisers, which set every field themselves.
        /// </summary>
        private LoaningCheck()
        {
        }

        /// <summary>
        /// Starts an unsaved check for a given number, with no loan, not returned, and dateUpdate
        /// set to now.
        /// </summary>
        public LoaningCheck(long number)
        {
            this.number = number;
            this.loaning = null;
            this.returned = false;
            this.dateUpdate = DateTime.Now;
        }

        /// <summary>
        /// Loads one row by id; the multi-site export builds every entity through this
        /// constructor. When no row matches, the fields keep their defaults.
        /// </summary>
        public LoaningCheck(string id)
        {
            // Looks the row up by its id column.
            SQLiteDataReader reader = Entity.Load(id, tableName, "", "id");
            if (reader.Read())
            {
                LoaningCheck check = LoadFromReader(reader);
                // Copies the fields of the temporary object built by LoadFromReader onto this
                // instance, because a constructor cannot return another object.
                init(check.loaning, check.number, check.returned, check.dateUpdate, check.delete, check.id, check.wsId);
            }
            reader.Close();
        }
        #endregion

        #region Private Functions
        private void init(Loaning loaning, long number, bool returned, DateTime lastUpdate, int delete, string id = "-1", string wsId = null)
        {
            this.dateUpdate = lastUpdate;
            this.loaning = loaning;
            this.number = number;
            this.returned = returned;
            this.id = id;
            this.wsId = wsId;
            this.delete = delete;
        }
        #endregion

        #region Accessors
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            // returned is written as "1" or "0", the form LoadFromReader compares against when
            // reading it back.
            Dictionary<string, string> ret = new Dictionary<string, string>() { { "id", this.Id }, { "number", number.ToString() }, { "returned", (this.returned ? "1" : "0") }, { "loaning_id", this.loaning.Id.ToString() }, { "delete", this.delete.ToString() }, { "date_update", this.dateUpdateView } };
            // The export form adds this check's ws_id and the parent loan's ws_id alongside the
            // local ids.
            if (withWsFields)
            {
                ret.Add("ws_id", this.WsId);
                ret.Add("loaning_ws_id", this.loaning.WsId);
            }
            return ret;
        }

        public static LoaningCheck LoadFromReader(SQLiteDataReader reader, Loaning loaning = null)
        {
            bool returned = reader["returned"].ToString() == "1";
            // Placeholder kept when date_update is empty; a non-empty value must match yyyy-MM-dd
            // HH:mm:ss exactly or ParseExact throws, so a value with fractional seconds fails.
            DateTime lastUPDate = new DateTime(1, 1, 1, 1, 1, 1);
            int delete = Int32.Parse(reader["delete"].ToString());
            if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
            {
                lastUPDate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }

            // A loan supplied by the caller is reused; otherwise Loaning.get resolves it from
            // loaning_id for each row.
            if (loaning == null)
            {
                // The (long) cast needs number to come back as a 64-bit integer; any other stored
                // type throws InvalidCastException.
                return new LoaningCheck() { delete = delete, dateUpdate = lastUPDate, loaning = Loaning.get(reader["loaning_id"].ToString()),
                    returned = returned, number = (long)reader["number"], id = reader["id"].ToString(),
                    wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null };
            }

            return new LoaningCheck() { delete = delete, dateUpdate = lastUPDate, loaning = loaning,
                returned = returned, number = (long)reader["number"], id = reader["id"].ToString(),
                wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null };
        }

        public new bool Save(SQLiteTransaction tr = null)
        {
            // Stamping here means every save, insert or update, records the time of the latest
            // local change.
            this.dateUpdate = DateTime.Now;
            return base.Save(tr);
        }

        public override string TableName { get { return tableName; } }
        #endregion

        #region Static
        public static List<LoaningCheck> GetAll(string condition = "")
        {
            if (condition != "")
            {
                // For example "loaning_id = 5" becomes "loaning_id = 5 AND `delete` = 0"; a
                // condition using OR must be parenthesised by the caller, because AND binds
                // tighter.
                condition += " AND `delete` = 0 ";
            }
            else
            {
                condition += " `delete` = 0 ";
            }

            return GetAllSyncro(condition);
        }

        public static List<LoaningCheck> GetAllSyncro(string condition = "")
        {
            List<LoaningCheck> objList = new List<LoaningCheck>();
            objList.Clear();

            LoaningCheck obj;
            SQLiteCommand cmd = Entity.dbInstance.getSqlLiteCmd();
            // The condition is pasted into the SQL text, so it must be valid SQLite syntax over
            // loaning_checks columns.
            cmd.CommandText = "SELECT * FROM `loaning_checks`";
            if (condition != "")
            {
                cmd.CommandText = cmd.CommandText + " WHERE " + condition;
            }

            cmd.ExecuteNonQuery();
            // On an SQLiteException raised while reading, the message is shown and the rows read
            // up to that point are returned.
            try
            {
                SQLiteDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    obj = LoaningCheck.LoadFromReader(reader);
                    objList.Add(obj);
                }

                reader.Close();
            }
            catch (SQLiteException ex)
            {
                MessageBox.Show(ex.Message);
            }

            return objList;
        }

        public override bool CanDelete()
        {
            // Checks are never deletable through the generic delete path.
            return false;
        }
        #endregion
    }
}
