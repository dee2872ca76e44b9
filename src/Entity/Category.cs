/*
 * Maps rows of the `categories` table to Category objects and pairs each category with an access
 * right whose code is "CATEGORY_" followed by the category id. Rows come in through the id
 * constructor or LoadFromReader. Lists come from GetAll, which keeps live rows only, or from
 * GetAllSyncro, which also returns deleted rows; both skip rows with an empty or NULL name. Save,
 * Create, Delete and LogicalDelete act on the row first and change the right only when that step
 * succeeds. A static cache serves lookups by id: get fills it, replace refreshes one entry and
 * reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;

namespace Mediatheque.Entity
{
    public class Category : Entity
    {
        protected const string tableName = "`categories`";
        /// <summary>
        /// Access right tied to this category, coded "CATEGORY_" plus the id; it is saved, deleted
        /// and renamed together with the category.
        /// </summary>
        private Right right;
        /// <summary>
        /// Cache of live, named categories shared by get and replace; null until first needed and
        /// again after reset.
        /// </summary>
        protected static List<Category> all;

        public string name { get; private set; }
        public int delete { get; set; }
        public Category() { }

        public Category(string id)
        {
            SQLiteDataReader reader = Load(id, tableName, "", "id");
            if (reader.Read())
            {
                Right right = new Right("CATEGORY_" + id, true, null);

                // A NULL or empty date_update leaves this placeholder date; any other text must
                // match the exact pattern below, or ParseExact throws.
                DateTime dateUpdate = new DateTime(1, 1, 1, 1, 1, 1);
                if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                    dateUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                int delete = int.Parse(reader["delete"].ToString());
                init(reader["name"].ToString(), right, dateUpdate, delete, reader["id"].ToString(), (reader["ws_id"] != null ? reader["ws_id"].ToString() : null));
            }

            reader.Close();
        }

        private void init(string name, Right right, DateTime lastUpdate, int delete, string id = "-1", string wsId = null)
        {
            this.delete = delete;
            this.dateUpdate = lastUpdate;
            this.name = name;
            this.right = right;
            this.id = id;
            this.wsId = wsId;
        }

        /// <summary>
        /// withWsFields adds the synchronisation id as "ws_id"; the date goes out in its view form
        /// from the base entity.
        /// </summary>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            Dictionary<string, string> result = new Dictionary<string, string>()
            {
                { "id", this.id },
                { "name", name},
                { "delete", this.delete.ToString() },
                { "date_update", this.dateUpdateView }
            };

            if (withWsFields)
            {
                result.Add("ws_id", WsId);
            }

            return result;
        }

        /// <summary>
        /// Builds a category from the reader's current row without moving the reader, so the caller
        /// drives Read and Close.
        /// </summary>
        public static Category LoadFromReader(SQLiteDataReader reader)
        {
            string categoryId = reader["id"].ToString();

            DateTime dateUpdate = new DateTime(1, 1, 1, 1, 1, 1);
            if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                dateUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            int delete = int.Parse(reader["delete"].ToString());

            return new Category()
            {
                delete = delete,
                dateUpdate = dateUpdate,
                name = reader["name"].ToString(),
                right = new Right("CATEGORY_" + categoryId.ToString(), true, null),
                id = categoryId,
                wsId = (reader["ws_id"] != null ? reader["ws_id"].ToString() : null)
            };
        }

        public override string TableName
        {
            get
            {
                return tableName;
            }
        }

        /// <summary>
        /// Adds the live-row filter to the caller's SQL fragment. For example, "id = 3" becomes "id
        /// = 3 AND `delete` = 0 ", and an empty condition becomes " `delete` = 0 ".
        /// </summary>
        public static List<Category> GetAll(string condition = "")
        {
            if(condition != "")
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
        /// The condition is appended verbatim after the name filter, so it must be a valid SQL
        /// fragment. On an SQLite error the message is shown to the user, and the rows read so far
        /// are returned, which may be none.
        /// </summary>
        public static List<Category> GetAllSyncro(string condition = "")
        {
            List<Category> data = new List<Category>();
            data.Clear();
            Category add;
            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT * FROM `categories` WHERE name != '' AND name IS NOT NULL";
            if (condition != "")
            {
                cmd.CommandText += " AND " + condition;
            }
            try
            {
                SQLiteDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    add = LoadFromReader(reader);

                    data.Add(add);
                }

                reader.Close();
            }
            catch (SQLiteException ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }
            return data;
        }

        /// <summary>
        /// Scans every live reference and compares its category_id text with this id, stopping at
        /// the first match; true means no live reference uses the category.
        /// </summary>
        public override bool CanDelete()
        {
            bool test = true;
            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();

            cmd.CommandText = "SELECT category_id FROM `references` WHERE `delete` = 0";
            SQLiteDataReader reader = cmd.ExecuteReader();

            while (reader.Read() && test)
            {
                if (id == reader["category_id"].ToString())
                {
                    test = false;
                }
            }
            reader.Close();

            return test;
        }

        /// <summary>
        /// An id of "-1" marks a category not yet stored, so it goes to Create. Otherwise the right
        /// is saved only if the row save succeeds. Because this method hides the base one instead
        /// of overriding it, a call through an Entity-typed variable runs the base Save and skips
        /// both the date stamp and the right.
        /// </summary>
        public new bool Save(SQLiteTransaction tr = null)
        {
            this.dateUpdate = DateTime.Now;
            if (id == "-1")
            {
                return Create(tr);
            }
            else
            {
                return base.Save(tr) && right.Save(tr);
            }
        }

        public new bool Create(SQLiteTransaction tr = null)
        {
            // The base Create is expected to replace the "-1" id; only then can the right get its
            // final code, as in "CATEGORY_7" for id 7.
            bool test = base.Create(tr);
            if (id != "-1" && test)
            {
                RightGroup gp = new RightGroup("CATEGORY", true);
                Right r = new Right() { group = gp, name = "Accès à la location de la catégorie " + name, code = "CATEGORY_" + id };
                right = r;
                test = test && r.Save(tr);
            }
            return test;
        }

        public new bool Delete()
        {
            // Short-circuit order: the right is deleted only after the row delete succeeds.
            return base.Delete() && right.Delete();
        }

        public new bool LogicalDelete()
        {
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
                // When renamed before being saved, the right is built with code "CATEGORY_-1", and
                // Create later saves a right under the real id in its place.
                if (right == null || right.Id == "-1")
                {
                    RightGroup gp = new RightGroup("CATEGORY", true);
                    right = new Right() { group = gp, name = "Accès à la location de la catégorie " + name, code = "CATEGORY_" + id };
                }
                else
                {
                    // A right already stored is only relabelled here; the new label reaches the
                    // database on the next Save.
                    right.name = "Accès à la location de la catégorie " + name;
                }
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
            // Exact type check, so an instance of a derived type never equals a Category even with
            // the same id.
            if (obj.GetType() != typeof(Category))
            {
                return false;
            }
            return Equals((Category)obj);
        }

        public bool Equals(Category other)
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
            // Matches Equals, which compares ids only, so two instances of one row hash alike.
            return id.GetHashCode();
        }

        public static Category get(string id)
        {
            // The cache is filled on first use and again when an id is missing from it, as for a
            // category created since or received by the multi-site synchronisation. A reference
            // with no category carries "-1" or "0". Ids of deleted or unnamed categories return
            // null.
            if (all == null || (id != "-1" && id != "0" && !all.Any(c => c.id == id)))
            {
                all = GetAll("");
            }

            // Returns the first cached category with this id, or null.
            return all.Where(c => c.id == id).ElementAtOrDefault(0);
        }

        /// <summary>
        /// Does nothing when the cache was never loaded. Otherwise it reloads the category and
        /// resets the reference cache, which holds category instances; a category deleted or left
        /// unnamed since leaves the cache.
        /// </summary>
        public static void replace(string id)
        {
            if (all == null)
            {
                return;
            }

            Category c = all.Where(b => b.id == id).ElementAtOrDefault(0);
            if (c != null)
            {
                // Reloads the row into a fresh instance; the cached one is not updated in place.
                c = new Category(id);
                Reference.reset();
                // Remove matches through Equals, which compares ids, so it drops the old cached
                // instance even though c now points to the new one.
                all.Remove(c);
                if (c.delete == 0 && !string.IsNullOrEmpty(c.name))
                {
                    all.Add(c);
                }
            }
        }

        public static void reset()
        {
            // The next get reloads the whole list from the database.
            all = null;
        }
    }
}
