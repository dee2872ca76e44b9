/*
 * Maps rows of the tags table to Tag objects and back; each row is a named tag tied to a Mode,
 * with a soft-delete flag. Objects come from a lookup by id or by name in the constructors, or
 * from LoadFromReader over the rows GetAllSyncro reads; GetAll narrows that list to live tags.
 * getObjectData turns a tag into column/string pairs, and Save stamps the update time before
 * handing off to the base class. CanDelete and getValuesAllTags query reference_tags for live
 * links to this tag. Equality and hashing rest on the id alone.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace Mediatheque.Entity
{
    public class Tag : Entity
    {
        /// <summary>
        /// The table name
        /// </summary>
        protected const string tableName = "`tags`";

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string name { get; set; }
        /// <summary>
        /// Gets or sets the mode.
        /// </summary>
        /// <value>
        /// The mode.
        /// </value>
        private Mode mode { get; set; }
        /// <summary>
        /// Soft-delete flag; the name lookup, GetAll and CanDelete treat 0 as live.
        /// </summary>
        public int delete { get; set; }
        /// <summary>
        /// Public, non-readonly static ids set in the static constructor, so other code can still
        /// reassign them.
        /// </summary>
        public static string authorTagId;
        public static string publisherTagId;

        static Tag()
        {
            authorTagId = "1";
            publisherTagId = "3";
        }

        /// <summary>
        /// Empty value constructor
        /// </summary>
        public Tag() { }

        /// <summary>
        /// value id constructor
        /// </summary>
        /// <param name="idName">The identifier.</param>
        public Tag(string idName)
        {
            // A call with a single string argument binds to this constructor rather than the
            // overload with the optional flag, because C# prefers a candidate that needs no
            // default argument. So new Tag(x) always looks up by id.
            var reader = Load(idName, tableName, "", "id");
            if (reader.Read())
            {
                // Same year-1 fallback as elsewhere when date_update is empty.
                DateTime date = new DateTime(1, 1, 1, 1, 1, 1);
                if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                    date = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                int delete = int.Parse(reader["delete"].ToString());
                init(reader["name"].ToString(),
                    new Mode(reader["mode_id"].ToString(), true),
                    date,
                    delete,
                    reader["id"].ToString(),
                    reader["ws_id"] != null ? reader["ws_id"].ToString() : null);
            }
            reader.Close();
        }

        /// <summary>
        /// Looks up by id when isName is false, and otherwise by name through the private Load,
        /// which skips deleted tags; the by-id path does not check the delete flag. If several live
        /// tags share a name, the first row returned is used.
        /// </summary>
        public Tag(string idName, bool isName = false)
        {
            if (isName == false)
            {
                var reader = Load(idName, tableName, "", "id");
                if (reader.Read())
                {
                    DateTime date = new DateTime(1, 1, 1, 1, 1, 1);
                    if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                        date = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    int delete = int.Parse(reader["delete"].ToString());
                    init(reader["name"].ToString(),
                        new Mode(reader["mode_id"].ToString(), true),
                        date,
                        delete,
                        reader["id"].ToString(),
                        reader["ws_id"] != null ? reader["ws_id"].ToString() : null);
                }
                reader.Close();
            }
            else
            {
                var reader = Load(idName);
                if (reader.Read())
                {
                    DateTime date = new DateTime(1, 1, 1, 1, 1, 1);
                    if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                        date = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    int delete = int.Parse(reader["delete"].ToString());
                    init(reader["name"].ToString(),
                        new Mode(reader["mode_id"].ToString(), true),
                        date,
                        delete,
                        reader["id"].ToString(),
                        reader["ws_id"] != null ? reader["ws_id"].ToString() : null);
                }
                reader.Close();
            }
        }

        /// <summary>
        /// Initializes the specified values.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="mode">The mode.</param>
        /// <param name="lastUpdate">The last update.</param>
        private void init(string name, Mode mode, DateTime lastUpdate, int delete, string id = "-1", string wsId = null)
        {
            this.delete = delete;
            this.dateUpdate = lastUpdate;
            this.name = name;
            this.mode = mode;
            this.id = id;
            this.wsId = wsId;
        }

        /// <summary>
        /// Gets the object data.
        /// </summary>
        /// <returns></returns>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            Dictionary<string, string> re = new Dictionary<string, string>();
            re.Add("id", Id);
            re.Add("name", name);
            // mode is read without a null check, so a tag with no mode throws here, unlike in
            // modeWsId.
            re.Add("mode_id", mode.Id.ToString());
            re.Add("delete", delete.ToString());
            // Uses the inherited dateUpdateView for the date text, whereas ReferenceTag formats
            // dateUpdate itself.
            re.Add("date_update", dateUpdateView);
            if (withWsFields)
            {
                re.Add("mode_ws_id", mode.WsId);
                re.Add("ws_id", WsId);
            }
            return re;
        }

        /// <summary>
        /// Gets the name of the table.
        /// </summary>
        /// <value>
        /// The name of the table.
        /// </value>
        public override string TableName
        {
            get
            {
                return tableName;
            }
        }
        /// <summary>
        /// Gets the mode ws identifier.
        /// </summary>
        /// <value>
        /// The mode ws identifier.
        /// </value>
        public string modeWsId
        {
            get
            {
                // Gives null for a tag without a mode instead of throwing.
                return mode == null ? null : mode.WsId;
            }
        }
        /// <summary>
        /// Saves the specified tr.
        /// </summary>
        /// <param name="tr">The tr.</param>
        /// <returns></returns>
        public new bool Save(SQLiteTransaction tr = null)
        {
            // Stamps the current local time before saving. This method hides rather than overrides
            // the base Save, so the stamp is set only when Save is called through a Tag-typed
            // reference.
            this.dateUpdate = DateTime.Now;
            return base.Save(tr);
        }
        /// <summary>
        /// Loads from reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns></returns>

        public static Tag LoadFromReader(SQLiteDataReader reader)
        {
            // Reads the current row of a reader the caller has already advanced with Read, parsing
            // it the same way as the constructors.
            DateTime date = new DateTime(1, 1, 1, 1, 1, 1);
            if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                date = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            int delete = int.Parse(reader["delete"].ToString());
            return new Tag()
            {
                delete = delete,
                dateUpdate = date,
                name = reader["name"].ToString(),
                mode = new Mode(reader["mode_id"].ToString(), true),
                id = reader["id"].ToString(),
                wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null
            };
        }
        /// <summary>
        /// Matches the name exactly, and only among tags whose delete column is 0. The caller must
        /// close the returned reader.
        /// </summary>
        private SQLiteDataReader Load(string name)
        {
            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT * FROM `tags` WHERE name = @name AND `delete` = 0";
            cmd.Parameters.Add(new SQLiteParameter("@name", name));
            return cmd.ExecuteReader();
        }
        public static List<Tag> GetAll(string media, string condition = "")
        {
            // Adds the live-only filter to the caller's condition. For example, "name = 'x'"
            // becomes "name = 'x' AND `delete` = 0 ", and an empty condition becomes " `delete` =
            // 0 ".
            if (condition != "")
                condition += " AND `delete` = 0 ";
            else
                condition += " `delete` = 0 ";

            return GetAllSyncro(media, condition);
        }

        /// <summary>
        /// Unlike GetAll, this returns deleted tags too unless condition excludes them. media is a
        /// mode id sent as a bound parameter, with "-1" meaning no mode filter; condition is raw
        /// SQL.
        /// </summary>
        public static List<Tag> GetAllSyncro(string media, string condition = "")
        {
            List<Tag> re = new List<Tag>();
            re.Clear();
            Tag temp;
            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT * FROM `tags`";
            // Builds the WHERE clause from whichever parts are present. With condition " `delete`
            // = 0 " and media "2", the query ends in WHERE  `delete` = 0  AND   mode_id = @modeId;
            // with an empty condition and media "-1", no WHERE is added.
            if (condition != "" || media != "-1")
            {
                cmd.CommandText += " WHERE " + condition;
                if (condition != "" && media != "-1") cmd.CommandText += " AND ";
                if (media != "-1") { cmd.CommandText += "  mode_id = @modeId "; cmd.Parameters.Add(new SQLiteParameter("@modeId", media)); }
            }
            try
            {
                SQLiteDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    temp = Tag.LoadFromReader(reader);
                    re.Add(temp);
                }
                reader.Close();
            }
            catch (SQLiteException e)
            {
                // Only SQLite errors are caught; the message is shown and whatever rows were read
                // before the failure are returned.
                System.Windows.Forms.MessageBox.Show(e.Message);
            }
            return re;
        }

        /// <summary>
        /// A tag may be deleted only if no live reference_tags row points to it. Each live tag_id
        /// is compared as text with this id, and the scan stops at the first match.
        /// </summary>
        public override bool CanDelete()
        {
            bool re = true;

            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT tag_id FROM `reference_tags` WHERE `delete` = 0";
            SQLiteDataReader reader = cmd.ExecuteReader();
            while (reader.Read() && re == true)
            {
                if (this.id == reader["tag_id"].ToString())
                {
                    re = false;
                }
            }
            reader.Close();
            return re;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact type Tag, so an instance of a derived type never equals a Tag.
            if (obj.GetType() != typeof(Tag)) return false;
            return Equals((Tag)obj);
        }

        /// <summary>
        /// Two tags are equal when their id strings match, consistent with GetHashCode, so tags can
        /// be used as dictionary keys or deduplicated by id.
        /// </summary>
        public bool Equals(Tag other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            return
                other.id == this.id; ;
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }
        /// <summary>
        /// Returns the distinct non-empty values that live reference_tags rows hold for this tag,
        /// in the order SQLite returns them.
        /// </summary>
        public List<string> getValuesAllTags()
        {
            List<string> re = new List<string>();
            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT DISTINCT value FROM `reference_tags` WHERE value != '' AND tag_id = @id AND `delete` = 0";
            cmd.Parameters.Add(new SQLiteParameter("@id", this.id));
                SQLiteDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    re.Add(reader["value"].ToString());
                }
                reader.Close();
            return re;
        }
    }
}
