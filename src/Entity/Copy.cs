/*
 * Maps rows of the `copies` table to Copy objects, one per barcode, and resolves each copy's
 * creator, updater, reference, site and status through the get methods of those entities. Single
 * rows load through the id constructor; lists load through GetAll or GetAllSyncro, which can give
 * every copy one shared Reference instance or a bare Reference holding only its id. getObjectData
 * turns a copy back into column values, adding synchronisation ids on request. A static cache,
 * never null, backs get: replace reloads one entry and reset empties it. The delete and edit
 * checks combine database lookups with the connected user's rights from CurrentSession.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace Mediatheque.Entity
{
    public class Copy : Entity
    {
        protected const string tableName = "`copies`";
        /// <summary>
        /// Cache used by get and replace; the static constructor and reset both start it as an
        /// empty list, so it is never null.
        /// </summary>
        private static List<Copy> all;
        /// <summary>
        /// When true, ToString adds the barcode after the reference name.
        /// </summary>
        public bool fromAutoComplete = false;
        public Beneficiairy createdBy { get; set; }
        public Beneficiairy updatedBy { get; set; }
        public Reference reference { get; set; }
        public Status status { get; set; }
        public Site site { get; set; }
        public string bareCode { get; set; }
        public int delete { get; set; }
        public DateTime createdAt { get; set; }
        public DateTime updatedAt { get; set; }

        static Copy() { all = new List<Copy>(); }

        public Copy()
        {
            bareCode = "";
        }

        public Copy(string id)
        {
            SQLiteDataReader reader = Load(id, tableName, "", "id");

            // Both timestamps keep this placeholder when their column is NULL or empty.
            DateTime dateCreateParse = new DateTime(1, 1, 1, 1, 1, 1);
            DateTime dateUpdateParse = new DateTime(1, 1, 1, 1, 1, 1);
            Beneficiairy createdB = null;
            Beneficiairy updatedB = null;
            Reference reference = null;
            Site site = null;
            Status status = null;
            if (reader.Read())
            {
                if (reader["created_at"].ToString() != null && reader["created_at"].ToString() != "")
                    dateCreateParse = DateTime.ParseExact(reader["created_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                if (reader["updated_at"].ToString() != null && reader["updated_at"].ToString() != "")
                    dateUpdateParse = DateTime.ParseExact(reader["updated_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                // creator and updater ids are looked up only when their column text is non-empty,
                // so a NULL column leaves them null.
                if (!String.IsNullOrEmpty(reader["created_by"].ToString()))
                {
                    createdB = Beneficiairy.get(reader["created_by"].ToString());
                }

                if (!String.IsNullOrEmpty(reader["updated_by"].ToString()))
                {
                    updatedB = Beneficiairy.get(reader["updated_by"].ToString());
                }

                // Reference, site and status are resolved only when their column is not NULL; each
                // goes through that entity's get, which may return a shared cached instance.
                if (!reader.IsDBNull(reader.GetOrdinal("reference_id")))
                {
                    reference = Reference.get(reader["reference_id"].ToString());
                }

                if (!reader.IsDBNull(reader.GetOrdinal("site_id")))
                {
                    site = Site.get(reader["site_id"].ToString());
                }

                if (!reader.IsDBNull(reader.GetOrdinal("status_id")))
                {
                    status = Mediatheque.Entity.Status.get(reader["status_id"].ToString());
                }

                DateTime dateUpdate = new DateTime(1, 1, 1, 1, 1, 1);
                if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                    dateUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                int delete = int.Parse(reader["delete"].ToString());
                // fromAutoComplete is still at its default false here, so a copy built by this
                // constructor formats as the reference name alone.
                init(reader["bar_code"].ToString(), createdB, dateCreateParse, updatedB, dateUpdateParse, ref reference, ref status, ref site, dateUpdate, delete, fromAutoComplete, reader["id"].ToString(), (reader["ws_id"] != null ? reader["ws_id"].ToString() : null));
            }
            reader.Close();
        }

        private void init(string bareCode, Beneficiairy createdBy, DateTime createdAt, Beneficiairy updatedBy, DateTime updatedAt, ref Reference reference, ref Status status, ref Site site, DateTime lastUpdate, int delete, bool fromAutoComplete, string id = "-1", string wsId = null)
        {
            this.delete = delete;
            this.dateUpdate = lastUpdate;
            this.bareCode = bareCode;
            this.createdBy = createdBy;
            this.createdAt = createdAt;
            this.updatedBy = updatedBy;
            this.updatedAt = updatedAt;
            this.reference = reference;
            this.status = status;
            this.site = site;
            this.fromAutoComplete = fromAutoComplete;
            this.wsId = wsId;
            this.id = id;
        }

        /// <summary>
        /// site, reference and status are dereferenced without checks, so all three must be set.
        /// Dates are written in the same "yyyy-MM-dd HH:mm:ss" pattern the loaders parse, so a
        /// round trip keeps them. The "state" entry is always null.
        /// </summary>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            Dictionary<string, string> result = new Dictionary<string, string>()
            {
                { "id", this.Id },
                { "state", null },
                { "site_id", this.site.Id.ToString() },
                { "reference_id", this.reference.Id.ToString() },
                { "status_id", this.status.Id.ToString() },
                { "bar_code", this.bareCode },
                { "created_at", this.createdAt.ToString("yyyy-MM-dd HH:mm:ss") },
                { "created_by", (createdBy != null ? this.createdBy.Id : null) },
                { "updated_at", this.updatedAt.ToString("yyyy-MM-dd HH:mm:ss") },
                { "updated_by", (updatedBy != null ? this.updatedBy.Id : null) },
                { "delete", this.delete.ToString() },
                { "date_update", this.dateUpdateView }
            };

            // Adds the related rows' synchronisation ids, so related entities can be matched by ws
            // id as well as by local id.
            if (withWsFields) {
                result.Add("status", status.name);
                result.Add("status_ws_id", status.WsId);
                result.Add("site_ws_id", site.WsId);
                result.Add("reference_ws_id", reference.WsId);
                result.Add("created_by_ws_id", createdByWsId);
                result.Add("updated_by_ws_id", updatedByWsId);
                result.Add("ws_id", this.WsId);
            }

            return result;
        }

        /// <summary>
        /// referenceParam, when given, is used as is for the copy's reference, which avoids a
        /// lookup per row when all rows share one reference. loadOnlyReferenceId instead builds a
        /// bare Reference holding only the id and skips the cache.
        /// </summary>
        public static Copy LoadFromReader(SQLiteDataReader reader, Reference referenceParam = null, bool loadOnlyReferenceId = false)
        {
            DateTime dateCreateParse = new DateTime(1, 1, 1, 1, 1, 1);
            DateTime dateUpdateParse = new DateTime(1, 1, 1, 1, 1, 1);
            Beneficiairy createdB = null;
            Beneficiairy updatedB = null;
            Reference reference = null;
            Status status = null;
            Site site = null;
            if (reader["created_at"].ToString() != null && reader["created_at"].ToString() != "")
                dateCreateParse = DateTime.ParseExact(reader["created_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            if (reader["updated_at"].ToString() != null && reader["updated_at"].ToString() != "")
                dateUpdateParse = DateTime.ParseExact(reader["updated_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            if (!String.IsNullOrEmpty(reader["created_by"].ToString()))
            {
                createdB = Beneficiairy.get(reader["created_by"].ToString());
            }

            if (!String.IsNullOrEmpty(reader["updated_by"].ToString()))
            {
                updatedB = Beneficiairy.get(reader["updated_by"].ToString());
            }

            if (referenceParam == null)
            {
                // A stored "-1" means no reference, so the field stays null; status and site below
                // follow the same rule.
                if (reader["reference_id"].ToString() != "-1")
                {
                    if (!loadOnlyReferenceId) reference = Reference.get(reader["reference_id"].ToString());
                    else reference = new Reference() { Id = reader["reference_id"].ToString() };
                }
            }
            else
                reference = referenceParam;

            if (reader["status_id"].ToString() != "-1")
            {
                status = Mediatheque.Entity.Status.get(reader["status_id"].ToString());
            }

            if (reader["site_id"].ToString() != "-1")
            {
                site = Site.get(reader["site_id"].ToString());
            }

            DateTime dateUpdate = new DateTime(1, 1, 1, 1, 1, 1);
            if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                dateUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            int delete = int.Parse(reader["delete"].ToString());
            return new Copy() { delete = delete, dateUpdate = dateUpdate, bareCode = reader["bar_code"].ToString(), createdBy = createdB, createdAt = dateCreateParse, updatedBy = updatedB, updatedAt = dateUpdateParse, reference = reference, status = status, site = site, id = reader["id"].ToString(), wsId = (reader["ws_id"] != null ? reader["ws_id"].ToString() : null) };
        }

        /// <summary>
        /// Adds the live-row filter to the caller's fragment in the same way as Category.GetAll,
        /// then delegates.
        /// </summary>
        public static List<Copy> GetAll(string condition = "", Reference reference = null, bool loadOnlyReferenceId = false, string limit = "", bool fromAutoComplete = false)
        {
            if (condition != "")
            {
                condition += " AND `delete` = 0 ";
            }
            else
            {
                condition += " `delete` = 0 ";
            }
            return GetAllSyncro(condition, reference, loadOnlyReferenceId, limit, fromAutoComplete);
        }

        public static List<Copy> GetAllSyncro(string condition = "", Reference reference = null, bool loadOnlyReferenceId = false, string limit = "", bool fromAutoComplete = false)
        {
            List<Copy> data = new List<Copy>();
            data.Clear();
            Copy add;
            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT * FROM `copies`";

            // Builds the WHERE clause from the condition, then the reference filter. For example,
            // with condition " `delete` = 0 " and a reference whose Id is "12", the SQL ends
            // "WHERE  `delete` = 0  AND  reference_id = @id", and @id is bound to "12".
            if (reference != null || condition != "")
            {
                cmd.CommandText += " WHERE " + condition;

                if (condition != "" && reference != null)
                {
                    cmd.CommandText += " AND ";
                }

                if (reference != null)
                {
                    cmd.CommandText += " reference_id = @id";
                    cmd.Parameters.Add(new SQLiteParameter("@id", reference.Id));
                }
            }

            if (limit != "")
            {
                // limit is appended verbatim, for example "20" gives "LIMIT 20".
                cmd.CommandText += " LIMIT " + limit;
            }

            try
            {
                SQLiteDataReader reader = cmd.ExecuteReader();

                while (reader.Read()) {
                    // Passing the filtering reference makes every returned copy share that one
                    // instance.
                    if (reference != null)
                        add = LoadFromReader(reader, reference, loadOnlyReferenceId: loadOnlyReferenceId);
                    else
                        add = LoadFromReader(reader, null, loadOnlyReferenceId: loadOnlyReferenceId);

                    // Set after loading, since LoadFromReader always leaves the flag false.
                    add.fromAutoComplete = fromAutoComplete;

                    data.Add(add);
                }

                reader.Close();
            }
            catch (SQLiteException ex)
            {
                // As in Category, the message is shown to the user, and the copies read before the
                // error are returned.
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }
            return data;
        }

        /// <summary>
        /// Stamps the update date, then saves the row. Like Category.Save, this hides the base
        /// method, so a call through an Entity-typed variable skips the stamp.
        /// </summary>
        public new bool Save(SQLiteTransaction tr = null)
        {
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

        public override bool CanDelete()
        {
            bool test = true;

            SQLiteCommand soldCmd = dbInstance.getSqlLiteCmd();
            SQLiteCommand lendCmd = dbInstance.getSqlLiteCmd();

            soldCmd.CommandText = "SELECT copy_id FROM `sales` WHERE `delete` = 0";
            lendCmd.CommandText = "SELECT copy_id FROM `loanings` WHERE `delete` = 0";
            // Checks live sales first, then live loanings; once a match sets test to false, the
            // second loop stops after a single Read.
            SQLiteDataReader reader = soldCmd.ExecuteReader();

            while (reader.Read() && test)
            {
                if (this.id == reader["copy_id"].ToString())
                {
                    test = false;
                }
            }
            reader.Close();

            reader = lendCmd.ExecuteReader();

            while (reader.Read() && test)
            {
                if (this.id == reader["copy_id"].ToString())
                {
                    test = false;
                }
            }
            reader.Close();

            // Even a copy with no sale or loan can be deleted only by a user holding the
            // COPY_DELETE right.
            return test && CurrentSession.getInstance().isAuthorized("COPY_DELETE");
        }

        public bool CanDeleteView
        {
            get
            {
                // Unlike CanDelete, this runs no query: it needs the right and the status id equal
                // to Status.available, and status must not be null.
                return CurrentSession.getInstance().isAuthorized("COPY_DELETE") && this.status.Id == Mediatheque.Entity.Status.available;
            }
        }

        public bool CanModify
        {
            get
            {
                return CurrentSession.getInstance().isAuthorized("COPY_MODIFY");
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != typeof(Copy))
            {
                return false;
            }
            return Equals((Copy)obj);
        }

        public bool Equals(Copy other)
        {
            if (other == null)
            {
                return false;
            }
            if (object.ReferenceEquals(this, other))
            {
                return true;
            }
            return (other.id == this.id);
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }

        public string StatusView
        {
            get
            {
                return status.name;
            }
            private set { }
        }

        public string SiteView
        {
            get
            {
                return site.name;
            }
            private set { }
        }

        public List<string> IsValidated()
        {
            // Starts with one empty string, so a valid copy yields [""] rather than an empty list;
            // callers must test the content, not the count. Any error replaces that entry, so at
            // most one message is returned.
            List<string> errors = new List<string> { "" };
            bool test = true;

            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();

            // Excludes this copy's own row by id, so an unsaved copy with id "-1" is compared
            // against every live copy.
            cmd.CommandText = "SELECT bar_code FROM `copies` WHERE `delete` = 0 AND id != @id";
            cmd.Parameters.Add(new SQLiteParameter("@id", this.id));
            SQLiteDataReader reader = cmd.ExecuteReader();

            // The empty-barcode check only runs while rows exist and this barcode has not matched
            // yet; with no other live copies in the table, an empty barcode passes.
            while (reader.Read() && test)
            {
                // Every other live copy is compared, so an unchanged saved copy keeps its barcode.
                if (bareCode == reader["bar_code"].ToString())
                {
                    // The duplicate check comes first, so an empty barcode that matches another
                    // empty barcode reports the "already used" message. For example, "ABC" used
                    // elsewhere gives ["ABC est déjà utilisé."].
                    test = false;
                    errors.RemoveAt(0);
                    errors.Add(bareCode + " est déjà utilisé.");
                }
                else if (this.bareCode == "")
                {
                    test = false;
                    errors.RemoveAt(0);
                    errors.Add("Le code-barres ne peut être vide.");
                }
            }
            reader.Close();

            return errors;
        }

        public string Id
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }

        public override string ToString()
        {
            if (fromAutoComplete)
            {
                // reference must not be null in either branch. For example, with the flag set, a
                // reference named "Drill" and barcode "0042" give "Drill | 0042".
                return string.Format("{0} | {1}", reference.name, bareCode);
            }
            else
            {
                return string.Format("{0}", reference.name);
            }
        }

        public string BareCode
        {
            get
            {
                return this.bareCode;
            }
        }

        public Status Status
        {
            get
            {
                return this.status;
            }
            set
            {
                this.status = value;
            }
        }

        /// <summary>
        /// A cached copy has its reference, site and status fetched again from their own caches, so
        /// it picks up any replaced instances; one that is null stays null.
        /// </summary>
        public static Copy get(string id)
        {
            Copy c = all.Where(b => b.id == id).ElementAtOrDefault(0);
            if (c == null)
            {
                // A cache miss loads the row from the database and keeps the new instance for
                // later calls.
                c = new Copy(id);
                all.Add(c);
            } else
            {
                c.reference = c.reference != null ? Reference.get(c.reference.Id) : null;
                c.site = c.site != null ? Site.get(c.site.Id) : null;
                c.status = c.status != null ? Mediatheque.Entity.Status.get(c.status.Id) : null;
            }
            return c;
        }

        /// <summary>
        /// Only a copy already cached is reloaded, and it is added back whatever its delete flag.
        /// Remove compares ids through Equals, so it drops the old instance, and the fresh one is
        /// appended.
        /// </summary>
        public static void replace(string id)
        {
            Copy c = all.Where(b => b.id == id).ElementAtOrDefault(0);
            if (c != null)
            {
                c = new Copy(id);
                Loaning.reset();
                all.Remove(c);
                all.Add(c);
            }
        }

        public static void reset()
        {
            // Discards every cached copy; later get calls reload rows one by one.
            all = new List<Copy>();
        }
    }
}
