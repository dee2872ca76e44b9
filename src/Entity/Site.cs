/*
 * Maps rows of the `sites` table to Site objects and back. A site is read by id through the
 * constructor or row by row in GetAllSyncro via LoadFromReader. getObjectData turns one back into
 * column/value strings, adding ws_id when asked. get and replace keep a static list of loaded
 * sites matched by id, which reset empties. Save creates a row when the id is "-1" and otherwise
 * calls the base Save; CanDelete refuses while a non-deleted copy names the site.
 */
namespace Mediatheque.Entity
{
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Forms;



    /// <summary>
    /// Site entity.
    /// </summary>
    public class Site : Entity
    {

        /// <summary>
        /// Cache used by get and replace; the static constructor creates it, so get works before
        /// any reset.
        /// </summary>
        protected static List<Site> all;

        /// <summary>
        /// Table label.
        /// </summary>
        protected const string tableName = "`sites`";

        #region public variables
        public string name { get; set; }

        public int delete { get; set; }

        /// <summary>
        /// Stored as "1" or "0"; any other stored value reads as false.
        /// </summary>
        public bool enabled { get; set; }

        #endregion

        static Site()
        {
            all = new List<Site>();
        }

        public Site() { }
        /// <summary>
        /// constructor with id
        /// </summary>
        /// <param name="id">the id</param>
        public Site(string id)
        {
            // If no row matches, every field keeps its default, including a null id.
            SQLiteDataReader reader = Entity.Load(id, tableName, "", "id");

            if (reader.Read())
            {

                // An empty date_update yields 0001-01-01 01:01:01; any other text must match
                // yyyy-MM-dd HH:mm:ss or ParseExact throws.
                DateTime dateUpdate = new DateTime(1, 1, 1, 1, 1, 1);
                if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                {
                    dateUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                this.dateUpdate = dateUpdate;

                this.delete = Int32.Parse(reader["delete"].ToString());

                this.name = reader["name"].ToString();

                this.id = reader["id"].ToString();

                // A NULL ws_id is DBNull, not null, so wsId becomes an empty string.
                this.wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null;

                this.enabled = reader["enabled"].ToString() == "1";
            }
            reader.Close();
        }


        /// <summary>
        /// enabled is written as "1" or "0", the same values the loaders test for when reading it
        /// back.
        /// </summary>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            Dictionary<string, string> result = new Dictionary<string, string>
            {
                { "id", this.Id },
                { "name", this.name },
                { "delete", this.delete.ToString() },
                { "enabled", this.enabled ? "1": "0" },
                { "date_update", this.dateUpdateView }
            };

            if (withWsFields)
            {
                result.Add("ws_id", this.WsId);
            }

            return result;
        }

        /// <summary>
        /// Gets the table name.
        /// </summary>
        public override String TableName
        {
            get
            {
                return tableName;
            }
        }

        /// <summary>
        /// Save method.
        /// </summary>
        /// <returns>Is the save Ok</returns>
        public bool Save(SQLiteTransaction tr = null)
        {
            // Stamps dateUpdate first. An id of "-1" then goes to Create, and any other id goes to
            // the base Save.
            dateUpdate = DateTime.Now;

            if (this.id == "-1")
            {
                return this.Create(tr);
            }
            else
            {
                return base.Save(tr);
            }
        }

        /// <summary>
        /// Delete method.
        /// </summary>
        /// <returns>Is the delete Ok.</returns>
        public override bool CanDelete()
        {
            bool result = true;
            SQLiteCommand sqlLiteCmd = Entity.dbInstance.getSqlLiteCmd();
            // Scans the site_id of every non-deleted copy and stops at the first one equal to this
            // site's id. A single such copy makes the result false; deleted copies never block.
            sqlLiteCmd.CommandText = "SELECT site_id FROM `copies` WHERE `delete` = 0";
            SQLiteDataReader reader = sqlLiteCmd.ExecuteReader();
            while (reader.Read() && result)
            {
                if (this.Id == reader["site_id"].ToString())
                {
                    result = false;
                }
            }
            reader.Close();

            return result;
        }

        /// <summary>
        /// LoadFromReader.
        /// </summary>
        /// <param name="reader">the reader.</param>
        /// <returns>site.</returns>
        public static Site LoadFromReader(SQLiteDataReader reader)
        {
            // Same parsing rules as the id constructor, applied to the reader's current row, which
            // the caller advances and closes.
            DateTime dateUpdate = new DateTime(1, 1, 1, 1, 1, 1);
            if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
            {
                dateUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            int delete = Int32.Parse(reader["delete"].ToString());


            return new Site
            {
                enabled = reader["enabled"].ToString() == "1",
                dateUpdate = dateUpdate,
                delete = delete,
                id = reader["id"].ToString(),
                name = reader["name"].ToString(),
                wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null
            };
        }

        /// <summary>
        /// GetAll
        /// Get all static method.
        /// </summary>
        /// <returns>the list.</returns>
        public static List<Site> GetAll(string condition = "")
        {
            // For example, "name = 'X'" becomes "name = 'X' AND `delete` = 0 ", and an empty
            // condition keeps only non-deleted sites.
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
        /// Get all Syncro.
        /// Get all static method.
        /// </summary>
        /// <returns>the list.</returns>
        public static List<Site> GetAllSyncro(string condition = "")
        {
            List<Site> elements = new List<Site>();
            Site element;

            SQLiteCommand sqlLiteCmd = Entity.dbInstance.getSqlLiteCmd();

            // condition is appended after WHERE as raw SQL; an empty one returns deleted sites
            // too.
            sqlLiteCmd.CommandText = "SELECT * FROM `sites`";
            if (condition != "")
            {
                sqlLiteCmd.CommandText += " WHERE " + condition;
            }

            // An SQLiteException is shown in a message box and the sites read so far are returned.
            try
            {
                SQLiteDataReader reader = sqlLiteCmd.ExecuteReader();
                while (reader.Read())
                {
                    element = LoadFromReader(reader);
                    elements.Add(element);
                }
                reader.Close();
            }
            catch (SQLiteException e)
            {
                MessageBox.Show(e.Message);
            }
            return elements;
        }

        /// <summary>
        /// get site by id.
        /// </summary>
        /// <param name="id">the id.</param>
        /// <returns>site</returns>
        public static Site get(string id)
        {
            Site site;

            // A cached site is returned as is, with no reload.
            site = all.Where(b => b.id == id).ElementAtOrDefault(0);

            if (site == null)
            {
                site = new Site(id);
                all.Add(site);
            }

            return site;
        }

        /// <summary>
        /// replace site by id.
        /// </summary>
        /// <param name="id">the id.</param>
        public static void replace(string id)
        {

            // Only ids already cached are reloaded. The fresh site is built first; List.Remove
            // then uses the Equals below, which compares ids, so it removes the cached site with
            // that id before the fresh one is added.
            Site site = all.Where(b => b.id == id).ElementAtOrDefault(0);

            if (site != null)
            {
                site = new Site(id);
                all.Remove(site);
                all.Add(site);
            }
        }

        public static void reset()
        {
            // New empty list, so the next get for any id reads from the database again.
            all = new List<Site>();
        }
        /// <summary>
        /// Override Equals.
        /// </summary>
        /// <param name="obj">the site.</param>
        /// <returns>boolean</returns>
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

            // Exact type comparison, so a subclass instance never equals a Site.
            if (obj.GetType() != typeof(Site))
            {
                return false;
            }

            return this.Equals((Site)obj);
        }

        /// <summary>
        /// Redifine Equals.
        /// </summary>
        /// <param name="other">the site.</param>
        /// <returns>boolean.</returns>
        public bool Equals(Site other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Sites compare by id alone, consistent with GetHashCode. This is also what lets
            // replace remove a cached site by id.
            return other.id == this.id;
        }

        /// <summary>
        /// Redifine GetHashCode.
        /// </summary>
        /// <returns>hashcode.</returns>
        public override int GetHashCode()
        {
            return this.id.GetHashCode();
        }
    }
}
