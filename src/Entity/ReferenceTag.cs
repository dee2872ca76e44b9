/*
 * Maps rows of the reference_tags table to ReferenceTag objects and back; each row links a
 * Reference to a Tag with a text value and a soft-delete flag. The id constructor loads one row
 * and fills the fields through init. LoadFromReader builds an object from the current row of an
 * open reader, and GetAllSyncro uses it to list rows. getObjectData turns an object into
 * column/string pairs with the linked ids and, on request, their ws identifiers.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Windows;

namespace Mediatheque.Entity
{
    public class ReferenceTag : Entity
    {
        /// <summary>
        /// The table name
        /// </summary>
        protected const string tableName = "`reference_tags`";

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public string value { get; set; }
        /// <summary>
        /// Gets or sets the reference.
        /// </summary>
        /// <value>
        /// The reference.
        /// </value>
        private Reference reference { get; set; }
        /// <summary>
        /// Gets or sets the tag.
        /// </summary>
        /// <value>
        /// The tag.
        /// </value>
        private Tag tag { get; set; }

        /// <summary>
        /// Soft-delete flag stored as an integer in the `delete` column. Loading parses it with
        /// int.Parse, so a non-numeric column value throws.
        /// </summary>
        public int delete { get; set; }

        /// <summary>
        /// Empty value constructor
        /// </summary>
        public ReferenceTag() { }

        /// <summary>
        /// value id constructor
        /// </summary>
        /// <param name="id">The identifier.</param>
        public ReferenceTag(string id)
        {
            // Fetches the row whose id column equals the argument through the inherited Load. If
            // nothing matches, Read returns false and the object keeps its default values.
            var reader = Load(id, tableName, "", "id");
            if (reader.Read())
            {
                // Fallback timestamp (year 1, January 1, 01:01:01), kept when date_update is
                // empty. A DBNull column also lands here, because its ToString gives an empty
                // string.
                DateTime date = new DateTime(1, 1, 1, 1, 1, 1);
                if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                    date = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                // The reference is resolved through Reference.get and the tag through the
                // one-argument Tag constructor, which runs its own query by id.
                init(reader["value"].ToString(),
                    Reference.get(reader["reference_id"].ToString()),
                    new Tag(reader["tag_id"].ToString()),
                    date,
                    int.Parse(reader["delete"].ToString()),
                    reader["id"].ToString(),
                    reader["ws_id"] != null ? reader["ws_id"].ToString() : null
                    );
            }
            reader.Close();
        }

        /// <summary>
        /// Initializes the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="reference">The reference.</param>
        /// <param name="tag">The tag.</param>
        /// <param name="lastUpdate">The last update.</param>
        private void init(string value, Reference reference, Tag tag, DateTime lastUpdate, int delete, string id = "-1", string wsId = null)
        {
            this.delete = delete;
            this.dateUpdate = lastUpdate;
            this.value = value;
            this.reference = reference;
            this.tag = tag;
            this.id = id;
            this.wsId = wsId;
        }

        /// <summary>
        /// Builds an object from the row the reader already points at, without advancing it, so the
        /// caller must have called Read. Unlike the id constructor, it creates the reference with
        /// new Reference rather than Reference.get.
        /// </summary>
        public static ReferenceTag LoadFromReader(SQLiteDataReader reader)
        {
            DateTime date = new DateTime(1, 1, 1, 1, 1, 1);
            if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                date = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return new ReferenceTag()
            {
                delete = int.Parse(reader["delete"].ToString()),
                dateUpdate = date,
                value = reader["value"].ToString(),
                tag = new Tag(reader["tag_id"].ToString()),
                reference = new Reference(reader["reference_id"].ToString()),
                id = reader["id"].ToString(),
                wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null
            };

        }

        /// <summary>
        /// Returns every row, deleted ones included, unless condition filters them. The condition
        /// is appended verbatim after WHERE as SQL text; for example, "`delete` = 0" gives SELECT *
        /// FROM `reference_tags` WHERE `delete` = 0.
        /// </summary>
        public static List<ReferenceTag> GetAllSyncro(string condition = "")
        {
            List<ReferenceTag> re = new List<ReferenceTag>();
            re.Clear();
            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT * FROM `reference_tags`";
            if (condition != "")
            {
                cmd.CommandText += " WHERE " + condition;
            }
            try
            {
                SQLiteDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    re.Add(LoadFromReader(reader));
                }
                reader.Close();
            }
            catch (SQLiteException e)
            {
                // Only SQLite errors are caught: the message is shown in a dialog and the rows
                // read before the failure, possibly none, are returned.
                System.Windows.Forms.MessageBox.Show(e.Message);
            }
            return re;
        }
        /// <summary>
        /// Gets the object data.
        /// </summary>
        /// <returns></returns>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            Dictionary<string, string> re = new Dictionary<string, string>();
            re.Add("id", Id);
            re.Add("value", value);
            // A missing reference or tag yields a null id here rather than an exception.
            re.Add("reference_id", reference != null ? reference.Id : null);
            re.Add("tag_id", tag != null ? tag.Id : null);
            re.Add("delete", delete.ToString());
            // The date is always written, so an object with no stored date sends the year-1
            // fallback.
            re.Add("date_update", dateUpdate.ToString("yyyy-MM-dd HH:mm:ss"));
            // The extra keys carry the ws identifiers of the linked reference and tag and of this
            // object, with null for a missing link.
            if (withWsFields)
            {
                re.Add("reference_ws_id", reference != null ? reference.WsId : null);
                re.Add("tag_ws_id", tag != null ? tag.WsId : null);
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
    }
}
