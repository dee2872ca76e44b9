/*
 * Maps rows of the mediums table to Medium objects, together with the access right each medium
 * owns. Rows are read either by the id constructor or by LoadFromReader. Both resolve linked
 * duration types and beneficiaries through their get caches and build a Right whose code is
 * MEDIUM_ followed by the medium id. Save, Create, Delete and LogicalDelete act on the row and
 * then on that right. A static list caches the non-deleted media that have a non-empty name; get
 * fills it, replace refreshes one entry and reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Mediatheque.Entity { 
public class Medium : Entity
    {
        protected const string tableName = "`mediums`";
        #region Public Properties
        /// <summary>
        /// The setter is private, so outside code renames through the Name property, which keeps
        /// the linked right's label in step.
        /// </summary>
        public string name { get; private set; }
        public string code { get; set; }
        public bool enabled { get; set; }
        public DurationType durationType { get; set; }
        public double penaltyAmount { get; set; }
        public DurationType penaltyDurationType { get; set; }
        public Beneficiairy createdBy { get; set; }
        public Beneficiairy updatedBy { get; set; }
        public long accountingCode { get; set; }
        public long duration { get; set; }
        public long maxLoaning { get; set; }
        public long maxLate { get; set; }
        public long startDay { get; set; }
        public long endDay { get; set; }
        /// <summary>
        /// Right guarding loans of this medium; rebuilt by Create and the Name setter, and saved,
        /// deleted or logically deleted together with the row.
        /// </summary>
        private Right right { get; set; }
        public int delete { get; set; }
        public DateTime createdAt { get; set; }
        public DateTime updatedAt { get; set; }
        #endregion

        #region Constructors
        public Medium()
        {
        }

        public Medium(string id)
        {
            SQLiteDataReader result = Entity.Load(id, tableName);
            // Placeholder dates kept when a column is empty; non-empty values must match
            // yyyy-MM-dd HH:mm:ss exactly or ParseExact throws.
            DateTime createdAt = new DateTime(1, 1, 1, 1, 1, 1), updatedAt = new DateTime(1, 1, 1, 1, 1, 1);
            Beneficiairy creator = null, updateur = null;
            if (result.Read())
            {
                if (result["created_at"].ToString() != null && result["created_at"].ToString() != "")
                {
                    createdAt = DateTime.ParseExact(result["created_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                if (result["updated_at"].ToString() != null && result["updated_at"].ToString() != "")
                {
                    updatedAt = DateTime.ParseExact(result["updated_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                // An empty created_by or updated_by leaves the beneficiary null instead of calling
                // Beneficiairy.get.
                if (!string.IsNullOrEmpty(result["created_by"].ToString()))
                {
                    creator = Beneficiairy.get(result["created_by"].ToString());
                }
                if (!string.IsNullOrEmpty(result["updated_by"].ToString()))
                {
                    updateur = Beneficiairy.get(result["updated_by"].ToString());
                }

                DurationType durationType = DurationType.get(result["duration_type_id"].ToString());
                // Parsed with en-GB so a dot is the decimal separator whatever the machine
                // culture, matching how getObjectData writes it; "2.5" reads as 2.5.
                double penaltyAmount = double.Parse(result["penalty_amount"].ToString(), CultureInfo.CreateSpecificCulture("en-GB"));
                DurationType penaltyDurationType = DurationType.get(result["penalty_duration_type_id"].ToString());
                bool enabled = result["enabled"].ToString() == "1";
                string code = result["code"].ToString();
                // Builds the linked right from its code, MEDIUM_ followed by this id, so id 7
                // gives MEDIUM_7.
                Right right = new Right("MEDIUM_" + id, true);
                DateTime lastUPdate = new DateTime(1, 1, 1, 1, 1, 1);
                if (result["date_update"].ToString() != null && result["date_update"].ToString() != "")
                {
                    lastUPdate = DateTime.ParseExact(result["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                int delete = Int32.Parse(result["delete"].ToString());

                // The (long) casts require these columns to come back as 64-bit integers; when no
                // row matches, init is skipped and every field keeps its default.
                this.init(result["name"].ToString(), code, enabled, durationType, penaltyAmount, penaltyDurationType,
                    creator, createdAt, updateur, updatedAt, (long)result["accounting_code"], (long)result["duration"],
                    (long)result["max_loaning"], (long)result["max_late"], (long)result["start_day"], (long)result["end_day"],
                    right, lastUPdate, delete, result["id"].ToString(), result["ws_id"] != null ? result["ws_id"].ToString() : null);
            }
            result.Close();
        }

        private void init(string name, string code, bool enabled, DurationType durationType, double penaltyAmount,
            DurationType penaltyDurationType, Beneficiairy createdBy, DateTime createdAt, Beneficiairy updatedBy,
            DateTime updatedAt, long accountingCode, long duration, long maxLoaning, long maxLate, long startDay,
            long endDay, Right right, DateTime lastUpdate, int delete, string id = "-1", string wsId = null)
        {
            this.delete = delete;
            this.dateUpdate = lastUpdate;
            this.right = right;
            this.name = name;
            this.id = id;
            this.wsId = wsId;
            this.code = code;
            this.enabled = enabled;
            this.durationType = durationType;
            this.penaltyAmount = penaltyAmount;
            this.penaltyDurationType = penaltyDurationType;
            this.createdBy = createdBy;
            this.createdAt = createdAt;
            this.updatedBy = updatedBy;
            this.updatedAt = updatedAt;
            this.accountingCode = accountingCode;
            this.duration = duration;
            this.maxLoaning = maxLoaning;
            this.maxLate = maxLate;
            this.startDay = startDay;
            this.endDay = endDay;
        }
        #endregion

        #region Accessors

        /// <summary>
        /// Produces column-name to string pairs for saving. durationType and penaltyDurationType
        /// must be set, because their Id is read without a null check, while a missing creator or
        /// updater is written as null.
        /// </summary>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            int intEnabled = this.enabled ? 1 : 0;
            Dictionary<string, string> ret = new Dictionary<string, string>()
                {
                                { "id", id },
                                { "name", name },
                                { "code", code },
                                { "enabled", intEnabled.ToString() },
                                { "duration_type_id", durationType.Id.ToString() },
                                { "penalty_amount", penaltyAmount.ToString(CultureInfo.CreateSpecificCulture("en-GB")) },
                                { "penalty_duration_type_id", penaltyDurationType.Id.ToString() },
                                { "created_by", createdBy != null ? createdBy.Id : null },
                                { "created_at", createdAt.ToString("yyyy-MM-dd HH:mm:ss") },
                                { "updated_by", updatedBy != null ? updatedBy.Id : null },
                                { "updated_at", updatedAt.ToString("yyyy-MM-dd HH:mm:ss") },
                                { "accounting_code", accountingCode.ToString() },
                                { "duration", duration.ToString() },
                                { "max_loaning", maxLoaning.ToString() },
                                { "max_late", maxLate.ToString() },
                                { "start_day", startDay.ToString() },
                                { "end_day", endDay.ToString() },
                                { "delete", this.delete.ToString() },
                                { "date_update", this.dateUpdateView }
                };

            // The export form adds the ws_id of the medium and of each linked duration type and
            // beneficiary.
            if (withWsFields)
            {
                ret.Add("duration_type_ws_id", durationType.WsId);
                ret.Add("penalty_duration_type_ws_id", penaltyDurationType.WsId);
                ret.Add("created_by_ws_id", createdBy != null ? createdBy.WsId : null);
                ret.Add("updated_by_ws_id", updatedBy != null ? updatedBy.WsId : null);
                ret.Add("ws_id", WsId);
            }

            return ret;
        }

        public static Medium LoadFromReader(SQLiteDataReader reader)
        {
            // Unlike the id constructor, this always passes created_by to Beneficiairy.get, and it
            // sets updated_by to null only when the column holds -1, not when it is empty.
            DateTime createdAt = new DateTime(1, 1, 1, 1, 1, 1), updatedAt = new DateTime(1, 1, 1, 1, 1, 1);
            if (reader["created_at"].ToString() != null && reader["created_at"].ToString() != "")
            {
                createdAt = DateTime.ParseExact(reader["created_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (reader["updated_at"].ToString() != null && reader["updated_at"].ToString() != "")
            {
                updatedAt = DateTime.ParseExact(reader["updated_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            Beneficiairy creator = Beneficiairy.get(reader["created_by"].ToString()), updateur;
            if (reader["updated_by"].ToString() != "-1")
            {
                updateur = Beneficiairy.get(reader["updated_by"].ToString());
            }
            else
            {
                updateur = null;
            }

            DurationType durationType = DurationType.get(reader["duration_type_id"].ToString());
            // Same en-GB parsing as the id constructor, so amounts written by getObjectData read
            // back unchanged.
            double penaltyAmount = double.Parse(reader["penalty_amount"].ToString(), CultureInfo.CreateSpecificCulture("en-GB"));
            DurationType penaltyDurationType = DurationType.get(reader["penalty_duration_type_id"].ToString());
            bool enabled = reader["enabled"].ToString() == "1";
            string code = reader["code"].ToString();
            Right right = new Right("MEDIUM_" + reader["id"].ToString(), true);

            DateTime lastUPdate = new DateTime(1, 1, 1, 1, 1, 1);
            if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
            {
                lastUPdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            int delete = Int32.Parse(reader["delete"].ToString());

            // The initialiser can set name despite its private setter because it runs inside
            // Medium; this bypasses the Name setter and keeps the right built above.
            return new Medium()
            {
                delete = delete,
                dateUpdate = lastUPdate,
                right = right,
                name = reader["name"].ToString(),
                code = code,
                enabled = enabled,
                durationType = durationType,
                penaltyAmount = penaltyAmount,
                penaltyDurationType = penaltyDurationType,
                createdBy = creator,
                createdAt = createdAt,
                updatedBy = updateur,
                updatedAt = updatedAt,
                accountingCode = (long)reader["accounting_code"],
                duration = (long)reader["duration"],
                maxLoaning = (long)reader["max_loaning"],
                maxLate = (long)reader["max_late"],
                startDay = (long)reader["start_day"],
                endDay = (long)reader["end_day"],
                id = reader["id"].ToString(),
                wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null
            };
        }

        public override string TableName { get { return tableName; } }

        /// <summary>
        /// For example "code = 'X'" becomes "code = 'X' AND `delete` = 0"; with no condition only
        /// the delete filter is used.
        /// </summary>
        public static List<Medium> GetAll(string condition = "")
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

        public static List<Medium> GetAllSyncro(string condition = "")
        {
            List<Medium> objList = new List<Medium>();
            objList.Clear();

            Medium obj;
            SQLiteCommand cmd = Entity.dbInstance.getSqlLiteCmd();
            // Rows with an empty or NULL name are always left out, and the caller's condition is
            // joined with AND, so it must not start with WHERE.
            cmd.CommandText = "SELECT * FROM `mediums` WHERE name != '' AND name IS NOT NULL ";
            if (condition != "")
            {
                cmd.CommandText = cmd.CommandText + " AND " + condition;
            }

            cmd.ExecuteNonQuery();
            // If reading fails with an SQLiteException, the message is shown and the rows read so
            // far are returned.
            try
            {
                SQLiteDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    obj = Medium.LoadFromReader(reader);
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

        /// <summary>
        /// A medium with id -1 has never been inserted and goes to Create. Otherwise every column
        /// from getObjectData is written by an UPDATE, and the right is then saved with the same
        /// transaction.
        /// </summary>
        public new bool Save(SQLiteTransaction tr = null)
        {
            this.dateUpdate = DateTime.Now;
            if (id == "-1")
            {
                return Create(tr);
            }
            else {
                Dictionary<string, string> columns = getObjectData();


                SQLiteCommand cmd = Entity.dbInstance.getSqlLiteCmd();
                cmd.CommandText = "UPDATE " + TableName + " set ";
                if (tr != null)
                {
                    cmd.Transaction = tr;
                }

                foreach (String col in columns.Keys)
                {
                    // Builds one assignment per column, so name and code give `name` =
                    // @name,`code` = @code; the trailing comma is then cut before WHERE is
                    // appended.
                    cmd.CommandText += "`" + col + "` = @" + col + ",";
                    cmd.Parameters.Add(new SQLiteParameter("@" + col, columns[col]));
                }
                cmd.CommandText = cmd.CommandText.Substring(0, cmd.CommandText.Length - 1);
                cmd.CommandText += " WHERE id = @id";
                cmd.Parameters.Add(new SQLiteParameter("@id", id));

                // True only when exactly one row changed and the right saved; && skips saving the
                // right when the update changed no row.
                return (cmd.ExecuteNonQuery() == 1) && right.Save(tr);
            }
        }

        public new bool Create(SQLiteTransaction tr = null)
        {
            // The right's code is built from the id that base.Create leaves on this object; while
            // id is still -1 no right is made.
            bool ret = base.Create(tr);

            if (id != "-1" & ret)
            {
                // Replaces any right built by the Name setter before the insert, whose code would
                // then have ended in -1.
                Right r = new Right()
                {
                    group = new RightGroup("MEDIUM", true),
                    name = "Accès à la location du support " + name,
                    code = "MEDIUM_" + id
                };

                right = r;
                ret = ret && r.Save(tr);
            }

            return ret;
        }

        public bool Delete()
        {
            // With &&, the right is only removed after the row itself was removed.
            return base.Delete() && right.Delete();
        }

        public bool LogicalDelete()
        {
            // Same order for logical deletion: the right is flagged only when the row was flagged.
            return base.LogicalDelete() && right.LogicalDelete();
        }

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
                // A right that has not been saved yet is rebuilt with a fresh label and code. A
                // saved right keeps its code and only gets the new label, which is written on the
                // next Save.
                if (right == null || right.Id == "-1")
                {
                    right = new Right()
                    {
                        group = new RightGroup("MEDIUM", true),
                        name = "Accès à la location du support " + name,
                        code = "MEDIUM_" + id
                    };
                }
                else
                {
                    right.name = "Accès à la location du support " + name;
                }
            }
        }

        public override bool CanDelete()
        {
            bool ret = true;

            SQLiteCommand cmd = Entity.dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT medium_id FROM `references` WHERE `delete` = 0";
            SQLiteDataReader result = cmd.ExecuteReader();
            // Scans every non-deleted reference and stops after the first one whose medium_id
            // equals this id; ids are compared as strings.
            while (result.Read() & ret == true)
            {
                if (id == result["medium_id"].ToString())
                {
                    ret = false;
                }
            }
            result.Close();

            return ret;
        }

        public String DurationView { get { return duration.ToString() + " " + durationType.name; } }
        /// <summary>
        /// -1 marks a penalty set per item and is shown as text instead of an amount.
        /// </summary>
        public String PenaltyAmountView { get { if (penaltyAmount == -1) { return "Géré à l'article"; } return penaltyAmount.ToString() + " €"; } }
        public String PenaltyDurationView { get { return penaltyDurationType.name; } }

        #region comparaison
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Only exact Medium instances can compare equal, not subclasses; equality then rests
            // on the id string.
            if (obj.GetType() != typeof(Medium))
            {
                return false;
            }

            return this.Equals((Medium)obj);
        }

        public bool Equals(Medium other)
        {
            if (other == null)
            {
                return false;
            }

            // Optimization for a common success case.
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Two unsaved media, both with id -1, compare equal.
            return other.id == this.id;
        }

        public override int GetHashCode()
        {
            // Hashing the id keeps GetHashCode consistent with Equals, which hashed collections
            // rely on.
            return id.GetHashCode();
        }
        #endregion
        #endregion

        #region Static
        /// <summary>
        /// Lazily fills a shared cache of non-deleted media on first use, and fills it again when
        /// the id is not in it, so a medium added since is seen; other changes wait for reset or
        /// replace.
        /// </summary>
        public static Medium get(string id)
        {
            // An id missing from the cache triggers a full reload on each call, so asking for an
            // unknown or deleted id queries the database every time.
            if (all == null || !all.Any(m => m.id == id))
            {
                all = Medium.GetAll();
            }

            // Returns null when the id is still absent after reloading.
            return all.Where(m => m.id == id).ElementAtOrDefault(0);
        }

        /// <summary>
        /// Reloads one cached medium from the database and clears the reference cache too; ids not
        /// already cached are ignored, as is every id while the cache is not loaded.
        /// </summary>
        public static void replace(string id)
        {
            if (all == null)
            {
                return;
            }

            Medium obj = all.Where(m => m.id == id).ElementAtOrDefault(0);
            if (obj != null)
            {
                // Loads a fresh copy straight from the database. The cached instance is not
                // updated in place, so code still holding the old object keeps its old values.
                obj = new Medium(id);

                Reference.reset();
                // Remove finds the old cached instance through the id-based Equals even though obj
                // is a new object; the fresh copy then goes to the end of the list.
                all.Remove(obj);
                all.Add(obj);
            }
        }

        public static void reset()
        {
            Medium.all = null;
        }

        /// <summary>
        /// Shared cache; null means not loaded yet.
        /// </summary>
        protected static List<Medium> all;
        #endregion
    }
}
