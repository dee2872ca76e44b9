/*
 * Maps rows of the `references` table, with their tag rows in `reference_tags` and their image
 * blob, to Reference objects and writes them back. Loading goes through the id constructor (one
 * row) or through GetAllSyncro and LoadFromReader (many rows). Both parse the same text date
 * format that getObjectData writes. Save chooses between an INSERT and an UPDATE by whether the id
 * is still "-1", then reconciles tags and rewrites the image. A static list caches instances for
 * get, replace and reset, and most queries skip rows whose `delete` column is not 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Data.SQLite;
using System.Globalization;

namespace Mediatheque.Entity
{
	public class Reference : Entity
	{
		/// <summary>
		/// Backticks quote the table name because REFERENCES is an SQL keyword; TableName returns
		/// this value, and Delete uses it through TableName.
		/// </summary>
		protected const string tableName = "`" + "references" + "`";
        /// <summary>
        /// Process-wide cache filled by get, swapped entry by entry by replace and emptied by
        /// reset; it holds one instance per id that was requested.
        /// </summary>
        private static List<Reference> all = new List<Reference>();

        public string name { get; set; }

		public string description { get; set; }

        public string reference { get; set; }

        public MemoryStream image { get; set; }

        public Beneficiairy createdBy { get; set; }
        
        public Beneficiairy updatedBy { get; set; }
        
        public double price { get; set; }

        public double depositCheckAmount { get; set; }
        
        public Medium medium { get; set; }

        public Reference linkReference { get; set; }

        public Category category { get; set; }

		/// <summary>
		/// Maps each tag to its value for this reference; SaveTags treats an empty value as a
		/// request to delete the stored row.
		/// </summary>
		public Dictionary<Tag, string> tags { get; set; }
        
        public string type { get; set; }

		/// <summary>
		/// Set by init only when the id is not "-1", and by GetAllSyncro; LoadFromReader leaves it
		/// null, and GetReferenceCopiesNotRent needs it to be set.
		/// </summary>
		public List<Copy> copies { get; set; }

        public bool checkCaution { get; set; }

		/// <summary>
		/// Soft-delete flag written back by getObjectData; the queries in this class only return
		/// rows where it is 0.
		/// </summary>
		public int delete { get; set; }

        public DateTime createdAt { get; set; }
        
        public DateTime updatedAt { get; set; }
        
		
		public const string loaningLabel = "Location";
		public const string reservationLabel = "Réservation";
		public const string saleLabel = "Vente";

        public Reference() { }
        /// <summary>
        /// Loads one reference by id; if no row matches, the fields keep their defaults because
        /// init is never reached.
        /// </summary>
        public Reference(string id)
		{
			SQLiteDataReader reader = Load(id, tableName, "", "id");
			// The tag rows are read before the main row, so the tags dictionary is complete when
			// it is handed to init.
			SQLiteDataReader readerTags = LoadTag(id);
            Dictionary<Tag, string> tags = new Dictionary<Tag, string>();

            // Placeholder for a missing timestamp: an empty created_at leaves 0001-01-01 01:01:01
            // in place instead of failing the parse.
            DateTime createdAt = new DateTime(1, 1, 1, 1, 1, 1);
            DateTime updatedAt = new DateTime(1, 1, 1, 1, 1, 1);

            Beneficiairy createdBy = null;
            Beneficiairy updatedBy = null;
            Reference linkedReference = null;
            MemoryStream image = null;

			while (readerTags.Read())
			{
				tags.Add(new Tag(readerTags["tag_id"].ToString()), readerTags["value"].ToString());
			}

            if (reader.Read())
            {

                // The text must match "yyyy-MM-dd HH:mm:ss" exactly, the same format getObjectData
                // writes, or ParseExact throws.
                if (reader["created_at"].ToString() != null && reader["created_at"].ToString() != "")
                {
                    createdAt = DateTime.ParseExact(reader["created_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                if (reader["updated_at"].ToString() != null && reader["updated_at"].ToString() != "")
                {
                    updatedAt = DateTime.ParseExact(reader["updated_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                if (!string.IsNullOrEmpty(reader["created_by"].ToString()))
                {
                    createdBy = Beneficiairy.get(reader["created_by"].ToString());
                }
                if (!string.IsNullOrEmpty(reader["updated_by"].ToString()))
                {
                    updatedBy = Beneficiairy.get(reader["updated_by"].ToString());
                }


                Medium medium = Medium.get(reader["medium_id"].ToString());

                // A linked reference is loaded with a fresh constructor call, not through the get
                // cache, so each load builds its own copy of the linked object.
                if (!reader.IsDBNull(reader.GetOrdinal("linked_reference_id")))
                {
                    linkedReference = new Reference(reader["linked_reference_id"].ToString());
                }

                Category category = Category.get(reader["category_id"].ToString());

                Double price = Double.Parse(reader["price"].ToString());

                // The image column is only checked for NULL here; the bytes themselves are fetched
                // by a second query in LoadImage.
                if (!reader.IsDBNull(reader.GetOrdinal("image")))
                {
                    image = LoadImage(reader["id"].ToString());
                }
                // The flag is stored as text "1" or "0"; any other value reads as false.
                bool checkCaution = reader["check_enabled"].ToString() == "1" ? true : false;
                DateTime lastUpdate = new DateTime(1, 1, 1, 1, 1, 1);
                if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                {
                    lastUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                int delete = Int32.Parse(reader["delete"].ToString());


                // All parsed values go through init, which also loads the copies for this id.
                init(reader["name"].ToString(), reader["description"].ToString(), reader["reference"].ToString(), image, createdBy, createdAt, updatedBy, updatedAt, price, reader["deposit_check_amount"] != null ? Double.Parse(reader["deposit_check_amount"].ToString()) : 0d, ref medium, ref linkedReference, ref category, tags, reader["type"].ToString(), checkCaution, lastUpdate, reader["id"].ToString(), reader["ws_id"] != null ? reader["ws_id"].ToString() : null);

            }
            reader.Close();
        }

		/// <summary>
		/// Assigns every field in one place; with the default id "-1" the object counts as new and
		/// no copies are loaded, so copies stays null.
		/// </summary>
		void init(string name, string description, string reference, MemoryStream image, Beneficiairy createdBy, DateTime createdAt,
		          Beneficiairy updatedBy, DateTime updatedAt, double price, double depositCheckAmount,
		          ref Medium medium, ref Reference linkReference, ref Category category,
		          Dictionary<Tag, string> tags, string type, bool checkCaution, DateTime lastUpdate, string id = "-1", string wsId = null)
		{
			this.dateUpdate = lastUpdate;
            this.name = name;
            this.description = description;
            this.reference = reference;
            this.image = image;
            this.createdBy = createdBy;
            this.createdAt = createdAt;
            this.updatedBy = updatedBy;
            this.updatedAt = updatedAt;
            this.price = price;
            this.depositCheckAmount = depositCheckAmount;
            this.medium = medium;
            this.linkReference = linkReference;
            this.category = category;
            this.tags = tags;
            this.type = type;
			this.wsId = wsId;
            this.id = id;
            this.checkCaution = checkCaution;
			// Copies are fetched only for a stored reference, because a new one has no rows in
			// `copies` yet.
			if (id != "-1") copies = Copy.GetAll("", this, false, "", false);
		}

		/// <summary>
		/// Builds the column-to-text map that Save and Create turn into SQL parameters, so each key
		/// here must be a column of `references`.
		/// </summary>
		public override Dictionary<string, string> getObjectData(bool withWsFields = false)
		{
			int intCheckCaution = this.checkCaution ? 1 : 0;
            // Amounts use the en-GB culture so the decimal separator is always a dot: a price of
            // 12.5 becomes "12.5" whatever the machine culture is.
            Dictionary<string, string> objectData = new Dictionary<string, string> {
                { "id", this.id },
				{ "name", this.name },
				{ "description", description },
				{ "reference", this.reference },
				{ "deposit_check_amount", this.depositCheckAmount.ToString(CultureInfo.CreateSpecificCulture("en-GB")) },
				{ "created_by", createdBy != null ? createdBy.Id : null },
				{ "created_at", createdAt.ToString("yyyy-MM-dd HH:mm:ss") },
				{ "updated_by", updatedBy != null ? updatedBy.Id : null },
				{ "updated_at", updatedAt.ToString("yyyy-MM-dd HH:mm:ss") },
				{ "price", this.price.ToString(CultureInfo.CreateSpecificCulture("en-GB")) },
				{ "medium_id", this.medium.Id.ToString() },
				{ "linked_reference_id", linkReference != null ? linkReference.id : null },
				{ "category_id", category != null ? this.category.Id.ToString() : "0" },
				{ "check_enabled", intCheckCaution.ToString() },
                { "type", this.type },
                { "delete", delete.ToString() },
                { "date_update", dateUpdateView }
                
            };

			// With withWsFields set, the map also carries the WsId of each related object, and
			// null for any object that is absent.
			if (withWsFields)
			{
				objectData.Add("created_by_ws_id", createdBy != null ? createdBy.WsId : null);
				objectData.Add("updated_by_ws_id", updatedBy != null ? updatedBy.WsId : null);
				objectData.Add("medium_ws_id", medium != null ? medium.WsId : null);
				objectData.Add("linked_reference_ws_id", linkReference != null ? linkReference.WsId : null);
				objectData.Add("category_ws_id", category != null ? category.WsId : null);
				objectData.Add("ws_id", WsId);
			}

			return objectData;
		}

		/// <summary>
		/// Builds a Reference from the current row of an open reader without moving the reader; it
		/// runs one extra query for the tags and, if an image is present, one more for the image.
		/// </summary>
		public static Reference LoadFromReader(SQLiteDataReader reader)
		{
			Dictionary<Tag, string> tags = new Dictionary<Tag, string>();

			SQLiteDataReader readerTags = LoadTag(reader["id"].ToString());
			DateTime createdAt = new DateTime(1, 1, 1, 1, 1, 1);
            DateTime updatedAt = new DateTime(1, 1, 1, 1, 1, 1);
            Beneficiairy createdBy = null;
            Beneficiairy updatedBy = null;
            Reference linkedReference = null;
			MemoryStream image = null;
			double price = 0;

			while (readerTags.Read())
			{
				tags.Add(new Tag(readerTags["tag_id"].ToString()), readerTags["value"].ToString());
			}

			// These parsing steps match the id constructor, so a row loaded either way gets the
			// same field values.
			bool checkCaution = reader["check_enabled"].ToString() == "1" ? true : false;

			if (reader["created_at"].ToString() != null && reader["created_at"].ToString() != "")
            {
            	createdAt = DateTime.ParseExact(reader["created_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
			if (reader["updated_at"].ToString() != null && reader["updated_at"].ToString() != "")
            {
            	updatedAt = DateTime.ParseExact(reader["updated_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
			if (!string.IsNullOrEmpty(reader["created_by"].ToString()))
			{
				createdBy = Beneficiairy.get(reader["created_by"].ToString());
			}
			if (!string.IsNullOrEmpty(reader["updated_by"].ToString()))
			{
            	updatedBy = Beneficiairy.get(reader["updated_by"].ToString());
			}


			Medium medium = Medium.get(reader["medium_id"].ToString());

			// Here "-1" marks a row with no link, and the linked object comes through the get
			// cache, unlike the constructor, which checks for NULL and always builds a new object.
			if (reader["linked_reference_id"].ToString() != "-1")
			{
				linkedReference = Reference.get(reader["linked_reference_id"].ToString());
			}

			if (!reader.IsDBNull(reader.GetOrdinal("image")))
			{
				image = LoadImage(reader["id"].ToString());
			}

			Category category = Category.get(reader["category_id"].ToString());

			price = Double.Parse(reader["price"].ToString());
			DateTime lastUpdate = new DateTime(1, 1, 1, 1, 1, 1);
			if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
			{
				lastUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
			}
			int delete = Int32.Parse(reader["delete"].ToString());

			// The object is built with an initializer, not init, so copies is left for the caller
			// to fill, as GetAllSyncro does.
			return new Reference { delete = delete, dateUpdate = lastUpdate, name = reader["name"].ToString(), description = reader["description"].ToString(), checkCaution = checkCaution, reference = reader["reference"].ToString(), image = image, createdBy = createdBy, createdAt = createdAt, updatedBy = updatedBy, updatedAt = updatedAt, price = price, depositCheckAmount = reader["deposit_check_amount"] != null ? Double.Parse(reader["deposit_check_amount"].ToString()) : 0d, medium = medium, linkReference = linkedReference, category = category, tags = tags, type = reader["type"].ToString(), id = reader["id"].ToString(), wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null };
		}

		/// <summary>
		/// Adds the soft-delete filter to the caller's condition: "category_id = 3" becomes
		/// "category_id = 3 AND `delete` = 0 ", and an empty condition becomes " `delete` = 0 ".
		/// </summary>
		public static List<Reference> GetAll(string condition = "", string tableJoin = "")
		{
			if(condition != "")
               {
            	   condition = condition + " AND `delete` = 0 ";
               }
            else
            {
            	condition = condition + " `delete` = 0 ";
            }
			return GetAllSyncro (condition, tableJoin);
		}

        /// <summary>
        /// Runs the query with no soft-delete filter of its own; the condition and tableJoin are
        /// pasted into the SQL text as given, so callers must pass SQL that is already well formed.
        /// </summary>
        public static List<Reference> GetAllSyncro(string condition = "", string tableJoin = "")
        {
            List<Reference> list = new List<Reference>();
            list.Clear();
            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            // tableJoin comes before WHERE, giving for example "SELECT * FROM `references` JOIN
            // ... WHERE cond".
            cmd.CommandText = "SELECT * FROM `references` " + tableJoin;
            if (condition != "")
            {
                cmd.CommandText = cmd.CommandText + " WHERE " + condition;
            }

            // All copies are loaded once and grouped in memory by reference id, which avoids one
            // copies query per reference row.
            List<Copy> copies = Copy.GetAll("", null, true, "", false);
			
			SQLiteDataReader reader;
			try
			{
				reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					Reference reference = LoadFromReader(reader);
					reference.copies = copies.Where(c => c.reference.id == reference.id).ToList();
					foreach (Copy copy in reference.copies)
					{
						// Each copy is pointed back at this new instance, so copy.reference and
						// the list entry are the same object.
						copy.reference = reference;
					}

					list.Add(reference);
				}
				reader.Close();
			}
			catch (SQLiteException ex)
			{
				// On an SQL error the message is shown to the user and whatever rows were read so
				// far are returned.
				MessageBox.Show(ex.Message);
			}
			
            return list;
        }

		/// <summary>
		/// Treats a stream of 4 bytes or fewer as no image and returns null; SaveImage uses the
		/// same threshold to decide when to store NULL.
		/// </summary>
		public byte[] GetImageBytes()
		{
			if (image == null || (image != null && image.Length <= 4))
				return null;
			return image.ToArray();
		}

		/// <summary>
		/// A reference can be deleted only when no other live reference links to it, it has no live
		/// copy, and the session holds COPY_DELETE.
		/// </summary>
		public override bool CanDelete()
		{
			bool result = true;
			SQLiteCommand referenceReader = dbInstance.getSqlLiteCmd();
			SQLiteCommand copiesDaoReader = dbInstance.getSqlLiteCmd();

			// The id != @id clause ignores a reference that links to itself.
			referenceReader.CommandText = "SELECT linked_reference_id FROM `references` WHERE linked_reference_id = @id AND id != @id AND `delete` = 0";
			referenceReader.Parameters.Add(new SQLiteParameter("@id", id));
			copiesDaoReader.CommandText = "SELECT reference_id FROM `copies` WHERE reference_id = @id AND `delete` = 0";
			copiesDaoReader.Parameters.Add(new SQLiteParameter("@id", id));

			SQLiteDataReader refReader = referenceReader.ExecuteReader();
			// The loop stops at the first match, since one blocking row is enough.
			while (refReader.Read() && result)
			{
				if (id == refReader["linked_reference_id"].ToString()) result = false;
			}
			refReader.Close();

			SQLiteDataReader copReader = copiesDaoReader.ExecuteReader();
			while (copReader.Read() && result)
			{
				if (id == copReader["reference_id"].ToString()) result = false;
			}
			copReader.Close();

			return result && CurrentSession.getInstance().isAuthorized("COPY_DELETE");
		}

		/// <summary>
		/// Editing rights are read from the session each time the property is used.
		/// </summary>
		public bool CanModify
		{
			get
			{
				return CurrentSession.getInstance().isAuthorized("COPY_MODIFY");
			}
		}

		/// <summary>
		/// Refuses to add a duplicate key and throws instead of overwriting; use replaceTag to
		/// change a value.
		/// </summary>
		public void addTag(Tag tag, string value)
		{
            if (!tags.ContainsKey(tag))
            {
                tags.Add(tag, value);
            }
            else throw new Exception("Tag does not add, because tag exist in tags dictionary.");
		}

		/// <summary>
		/// Throws when the tag is absent, so a new tag must be added with addTag first.
		/// </summary>
		public void replaceTag(Tag tag, string value)
		{
            if (tags.ContainsKey(tag))
            {
                tags.Remove(tag);
                tags.Add(tag, value);
            }
            else throw new Exception("Tag does not replace, because tag not exist in tags dictionary.");
		}

		/// <summary>
		/// Throws when the tag is absent instead of returning false; the stored row is left in
		/// place until a deletion is saved.
		/// </summary>
		public bool removeTag(Tag tag)
        {
            if (tags.ContainsKey(tag))
            {
                return tags.Remove(tag);
            }
            else throw new Exception("Tag does not remove, because Tag not exist in tags dictionary.");
        }

        /// <summary>
        /// Stamps dateUpdate before the row data is gathered, then inserts or updates the row,
        /// reconciles tags and rewrites the image, all on tr when one is given.
        /// </summary>
        public void Save(SQLiteTransaction tr = null)
        {
			this.dateUpdate = DateTime.Now;
			if (this.id == "-1")
            {
                Create(tr);
            }
            else
			{
				Dictionary<string, string> objectData = this.getObjectData();
				SQLiteCommand referenceCommand = dbInstance.getSqlLiteCmd();
				if (tr != null)
				{
					referenceCommand.Transaction = tr;
				}
				// The SET list begins with the image, and each getObjectData key is then added as
				// "`key` = @key,"; the trailing comma is cut off before the WHERE clause.
				referenceCommand.CommandText = "UPDATE `references` SET `image` = @image,";
				foreach (string i in objectData.Keys)
				{
					referenceCommand.CommandText += "`" + i + "` = @" + i + ",";
					referenceCommand.Parameters.Add(new SQLiteParameter("@" + i, objectData[i]));
				}

				referenceCommand.CommandText = referenceCommand.CommandText.Substring(0, referenceCommand.CommandText.Length - 1);
				referenceCommand.CommandText += " WHERE `id` = @id";
				referenceCommand.Parameters.Add(new SQLiteParameter("@id", this.id));
                referenceCommand.Parameters.Add(new SQLiteParameter("@image", this.image));
                referenceCommand.ExecuteNonQuery();
			}
			// Tags and image are written after the main row, so on an insert the row exists before
			// its tag rows point at it.
			SaveTags(tr);
			SaveImage(tr);
        }

		/// <summary>
		/// Reconciles stored tags with the in-memory dictionary: an existing key with a non-empty
		/// value is updated, an existing key with an empty value is deleted, and a new key is
		/// inserted.
		/// </summary>
		public void SaveTags(SQLiteTransaction tr = null)
		{
			SQLiteCommand referenceTagCommand = dbInstance.getSqlLiteCmd();
			if (tr != null)
			{
				referenceTagCommand.Transaction = tr;
			}
			referenceTagCommand.CommandText = " SELECT * FROM `reference_tags` WHERE `reference_id` = @reference_id AND `delete` = 0";
			referenceTagCommand.Parameters.Add(new SQLiteParameter("@reference_id", this.id));
			// Loaded keys are new Tag instances, so ContainsKey relies on Tag's own equality to
			// match them with the keys in tags.
			Dictionary<Tag, string> saveTags = new Dictionary<Tag, string>();
			SQLiteDataReader reader = referenceTagCommand.ExecuteReader();
			while (reader.Read())
			{
				saveTags.Add(new Tag(reader["tag_id"].ToString()), reader["value"].ToString());
			}

			// Tags that are stored but no longer present in tags are left untouched by this loop.
			foreach(Tag tag in this.tags.Keys)
			{
				if (saveTags.ContainsKey(tag))
				{
					if (this.tags[tag] != "")
						this.UpdateTag(tag, tr);
					else
						this.DeleteTag(tag, tr);
				}
				else
				{
					this.CreateTag(tag, tr);
				}
			}
		}

        protected void Create(SQLiteTransaction tr = null)
        {
            // BeforeCreate runs before getObjectData, so anything it sets on the object is
            // included in the inserted row.
            this.BeforeCreate();
            Dictionary<string, string> objectData = this.getObjectData();
            SQLiteCommand referenceCommand = dbInstance.getSqlLiteCmd();
            if (tr != null)
            {
                referenceCommand.Transaction = tr;
            }
            referenceCommand.CommandText = "INSERT INTO `references` (`id`, `" + string.Join("`,`", objectData.Keys) + "`) VALUES (@id,";
            foreach (string i in objectData.Keys)
            {
                referenceCommand.CommandText += "@" + i + ",";
                referenceCommand.Parameters.Add(new SQLiteParameter("@" + i, objectData[i]));
            }
            referenceCommand.Parameters.Add(new SQLiteParameter("@id", this.id));
            referenceCommand.CommandText = referenceCommand.CommandText.Substring(0, referenceCommand.CommandText.Length - 1);
            referenceCommand.CommandText += ")";
            referenceCommand.ExecuteNonQuery();
		}

		/// <summary>
		/// Each tag row gets a new GUID as its id and the current time, in the stored date format,
		/// as date_update.
		/// </summary>
		protected void CreateTag(Tag tag, SQLiteTransaction tr = null)
		{
			SQLiteCommand referenceTagCommand = dbInstance.getSqlLiteCmd();
			if (tr != null)
			{
				referenceTagCommand.Transaction = tr;
			}
			referenceTagCommand.CommandText = "INSERT INTO `reference_tags` (`id`, `reference_id`, `tag_id`, `value` , `date_update`) VALUES ";
			referenceTagCommand.CommandText += "(@id, @reference_id, @tag_id, @value, @date_update)";

			referenceTagCommand.Parameters.Add(new SQLiteParameter("@id", Guid.NewGuid().ToString()));
			referenceTagCommand.Parameters.Add(new SQLiteParameter("@reference_id", this.id));
			referenceTagCommand.Parameters.Add(new SQLiteParameter("@tag_id", tag.Id));
			referenceTagCommand.Parameters.Add(new SQLiteParameter("@value", this.tags[tag]));
			referenceTagCommand.Parameters.Add(new SQLiteParameter("@date_update", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));

			referenceTagCommand.ExecuteNonQuery();
		}

		/// <summary>
		/// Matches on the (tag_id, reference_id) pair, so every row for that pair gets the new
		/// value.
		/// </summary>
		protected void UpdateTag(Tag tag, SQLiteTransaction tr = null)
		{
			SQLiteCommand referenceTagCommand = dbInstance.getSqlLiteCmd();
			if (tr != null)
			{
				referenceTagCommand.Transaction = tr;
			}
			referenceTagCommand.CommandText = "UPDATE `reference_tags` SET value = @value, `date_update` = @date_update";
			referenceTagCommand.CommandText += " WHERE `tag_id` = @tag_id AND `reference_id` = @reference_id";
			referenceTagCommand.Parameters.Add(new SQLiteParameter("@reference_id", this.id));
			referenceTagCommand.Parameters.Add(new SQLiteParameter("@tag_id", tag.Id));
			referenceTagCommand.Parameters.Add(new SQLiteParameter("@value", this.tags[tag]));
			referenceTagCommand.Parameters.Add(new SQLiteParameter("@date_update", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));

			referenceTagCommand.ExecuteNonQuery();
		}

        /// <summary>
        /// Removes the reference for good, not through the `delete` flag: first its tag rows, then
        /// its copy rows, then its own row. It returns false for an object that was never saved (id
        /// "-1").
        /// </summary>
        public bool Delete(SQLiteTransaction tr = null)
        {
            if (this.id != "-1")
            {
                SQLiteCommand referenceTagCommand = dbInstance.getSqlLiteCmd();
                if (tr != null)
                {
                    referenceTagCommand.Transaction = tr;
                }
                referenceTagCommand.CommandText = "DELETE FROM `reference_tags`";
                referenceTagCommand.CommandText += " WHERE `reference_id` = @reference_id";
                referenceTagCommand.Parameters.Add(new SQLiteParameter("@reference_id", this.id));
                referenceTagCommand.ExecuteNonQuery();

                referenceTagCommand = dbInstance.getSqlLiteCmd();
                referenceTagCommand.CommandText = "DELETE FROM `copies`";
                referenceTagCommand.CommandText += " WHERE `reference_id` = @reference_id";
                referenceTagCommand.Parameters.Add(new SQLiteParameter("@reference_id", this.id));
                referenceTagCommand.ExecuteNonQuery();

                referenceTagCommand = dbInstance.getSqlLiteCmd();
                referenceTagCommand.CommandText = "DELETE FROM " + this.TableName + " WHERE `id` = @id";
                referenceTagCommand.Parameters.Add(new SQLiteParameter("@id", this.id));
                referenceTagCommand.ExecuteNonQuery();

                return true;
            }
            return false;
		}

		/// <summary>
		/// Physically deletes the tag row; SaveTags calls it when a stored tag's value has been set
		/// to "".
		/// </summary>
		protected void DeleteTag(Tag tag, SQLiteTransaction tr = null)
		{
			SQLiteCommand referenceTagCommand = dbInstance.getSqlLiteCmd();
			if (tr != null)
			{
				referenceTagCommand.Transaction = tr;
			}
			referenceTagCommand.CommandText = "DELETE FROM `reference_tags`";
			referenceTagCommand.CommandText += " WHERE `tag_id` = @tag_id AND `reference_id` = @reference_id";
			referenceTagCommand.Parameters.Add(new SQLiteParameter("@reference_id", this.id));
			referenceTagCommand.Parameters.Add(new SQLiteParameter("@tag_id", tag.Id));

			referenceTagCommand.ExecuteNonQuery();
		}

		/// <summary>
		/// Returns an open reader over the live tag rows; the caller iterates it.
		/// </summary>
		protected static SQLiteDataReader LoadTag(string id)
		{
			SQLiteCommand referenceTagCommand = dbInstance.getSqlLiteCmd();

			referenceTagCommand.CommandText = "SELECT * FROM `reference_tags` WHERE `reference_id` = @id  AND `delete` = 0";
			referenceTagCommand.Parameters.Add(new SQLiteParameter("@id", id));

			return referenceTagCommand.ExecuteReader();
		}

		/// <summary>
		/// Stores the stream bytes when the stream holds more than 4 bytes, otherwise NULL; a
		/// failure is shown in a message box and not thrown.
		/// </summary>
		protected void SaveImage(SQLiteTransaction tr = null)
		{
			SQLiteCommand SaveImageCommand = dbInstance.getSqlLiteCmd();
			if (tr != null)
			{
				SaveImageCommand.Transaction = tr;
			}
			SaveImageCommand.CommandText = string.Format("UPDATE `references` SET `image` = @image WHERE `id` = @id");
			if (image != null && image.Length > 4) SaveImageCommand.Parameters.Add(new SQLiteParameter("@image", image.ToArray()));
			else SaveImageCommand.Parameters.Add(new SQLiteParameter("@image", null));
			SaveImageCommand.Parameters.Add(new SQLiteParameter("@id", this.id));

			try
			{
				SaveImageCommand.ExecuteNonQuery();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}

		/// <summary>
		/// Concatenates the image bytes of every matching live row into one stream; with no row or
		/// a NULL image it returns an empty stream, which GetImageBytes treats as no image.
		/// </summary>
		public static MemoryStream LoadImage(string id)
		{
			MemoryStream imageBytes = new MemoryStream();
			SQLiteCommand loadImageCommand = dbInstance.getSqlLiteCmd();
			loadImageCommand.CommandText = string.Format("SELECT `image` FROM `references` WHERE `id` = @id AND `delete` = 0");
			loadImageCommand.Parameters.Add(new SQLiteParameter("@id", id));

			try
			{
				System.Data.IDataReader reader = loadImageCommand.ExecuteReader();
				try
				{
					while (reader.Read())
						//Get the bytes
						if (!reader.IsDBNull(0))
						{
							byte[] imageByte = (byte[])reader[0];
							imageBytes.Write(imageByte, 0, imageByte.Length);
						}
				}
				catch (Exception ex)
				{
					System.Windows.Forms.MessageBox.Show(ex.Message);
				}
			}
			catch (Exception ex2)
			{
				System.Windows.Forms.MessageBox.Show(ex2.Message);
			}

			return imageBytes;
		}

		public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj == null)
            {
                return false;
            }

			if (ReferenceEquals(this, obj))
			{
				return true;
			}
			// Checks the exact type, so an instance of a subclass never equals a Reference.
			if (obj.GetType() != typeof(Reference))
			{
				return false;
			}

			return Equals((Reference)obj);
        }

        /// <summary>
        /// Compares the stored fields, with images compared byte by byte and null treated as empty;
        /// other.medium must not be null.
        /// </summary>
        public bool Equals(Reference other)
        {
            // If parameter is null return false:
            if (other == null)
            {
                return false;
            }

			if (ReferenceEquals(this, other))
			{
				return true;
			}
			// Return true if the fields match:
			return (other.id == this.id)
                && (other.name == this.name) 
				&& other.medium.Equals(this.medium) 
				&& ((other.category != null && other.category.Equals(this.category)) || (other.category == null && other.category == this.category))
                && (other.price == this.price) 
                && (other.reference == this.reference)
                && (other.type == this.type)
				&& (other.description == this.description)
				&& (other.GetImageBytes() ?? new byte[0]).SequenceEqual(this.GetImageBytes() ?? new byte[0])
				&& (other.checkCaution == this.checkCaution);
        }

        /// <summary>
        /// Uses only the id, which every pair of equal references shares, so hashing agrees with
        /// Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return id.GetHashCode();
        }

        public string NameView
        {
            get { return name; }
            private set { }
        }

        public string LinkReferenceView
        {
            // A missing link, or a link whose id is "-1", gives an empty string instead of null.
            get { return (linkReference != null && linkReference.Id != "-1") ? linkReference.name : ""; }
            private set { }
        }

        public string LinkReferenceCodeView
        {
            get { return (linkReference != null && linkReference.Id != "-1") ? linkReference.reference : ""; }
            private set { }
        }
        public string CategoryView
        {
            get { return category != null ? category.name : ""; }
            private set { }
        }

        public string MediumView
        {
            get { return medium != null ? medium.name : ""; }
            private set { }
        }

        public string ReferenceView
        {
            get { return reference; }
            private set { }
        }

        public override string TableName
        {
            get { return tableName; }
        }

        public override string ToString()
        {
            return string.Format("{0}", name); 
        }

        /// <summary>
        /// Returns the cached instance for this id, or loads it with the constructor and caches it;
        /// later calls for the same id return that same object.
        /// </summary>
        public static Reference get(string id)
        {
            Reference data = (from b in Reference.all where b.id == id select b).ElementAtOrDefault(0);
            if (data == null)
            {
                data = new Reference(id);
                Reference.all.Add(data);
            }
            return data;
        }

		/// <summary>
		/// Reloads a cached reference from the database and swaps it into the cache; ids that are
		/// not cached are ignored.
		/// </summary>
		public static void replace(string id)
		{
			Reference data = (from b in Reference.all where b.id == id select b).ElementAtOrDefault(0);
			if (data != null)
			{
				Reference newReference = new Reference(id);
				foreach (Copy c in newReference.copies)
				{
					// Repoints the fresh copies at the new instance before Copy.reset, so no copy
					// keeps the stale object.
					c.reference = newReference;
				}
				Copy.reset();
				Reference.all.Remove(data);
				Reference.all.Add(newReference);
			}
		}

        public static void reset()
        {
            Reference.all = new List<Reference>();
        }

		public static string getReferenceLabel()
			{
				// Picks one of two display labels depending on whether the session's brico option
				// is enabled.
				return !CurrentSession.getInstance().brico.enabled ? "Article" : "Outil / Matériel";
			}

		/// <summary>
		/// Returns this reference's copies that have no open loan, where an open loan is one whose
		/// return_date still equals Loaning.defaultReturnDate. The caller's condition is added
		/// inside the NOT EXISTS subquery.
		/// </summary>
		public List<Copy> GetReferenceCopiesNotRent(string condition = "")
		{
				// The copy ids are quoted into an IN list: ids a and b give "`id` IN ('a', 'b')",
				// and no copies give "IN ('')", which matches nothing.
				return Copy.GetAll("`id` IN ('" + String.Join("', '", copies.Select(copy => copy.Id)) + "') AND NOT EXISTS (" +
				"SELECT 'a'" +
				"FROM `loanings`" +
				"WHERE `loanings`.`copy_id` = `copies`.`id` AND `loanings`.`return_date` = '" + Loaning.defaultReturnDate.ToString("yyyy-MM-dd") + "' " + (condition != "" ? " AND " + condition : "") + ")");
		}		
	}
}
