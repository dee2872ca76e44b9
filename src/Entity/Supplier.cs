/*
 * Maps rows of the `suppliers` table, holding name, phone, contact and enabled flag, plus audit
 * fields that getObjectData exports. The id constructor reads one row through the base Load and
 * passes its columns to init, while LoadFromReader builds one supplier per row for GetAllSyncro.
 * GetAll adds `delete` = 0, so it lists only suppliers not flagged as deleted. CanDelete scans
 * non-deleted references for this supplier's id. The static `all` list is the shared cache: get
 * fills it from GetAll, reset clears it and replace patches one entry. Equality by id is what lets
 * replace find the cached entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using Mediatheque.Entity;
using System.Data.SQLite;

namespace Mediatheque.Entity
{
    public class Supplier : Entity
    {
        protected const string tableName = "`suppliers`";
        protected static List<Supplier> all = null;

        public string name { get; set; }
        public string phone { get; set; }
        public string corresponding { get; set; }
        public bool enabled { get; set; }
        /// <summary>
        /// Private, so outside code cannot read or set it; only init and LoadFromReader set it, and
        /// getObjectData writes it out as "1" or "0".
        /// </summary>
        bool delete { get; set; }


        public Supplier()
            : base()
        { }

        /// <summary>
        /// Chargement depuis la base de données d'un fournisseur à partir de son ID
        /// </summary>
        /// <param name="id">ID du fournisseur</param>
        public Supplier(string id)
            : base()
        {
            SQLiteDataReader reader = Load(id, tableName);
            if (reader.Read())
            {
                // Kept as dateUpdate when date_update is empty.
                DateTime dateUpdate = new DateTime(1, 1, 1, 1, 1, 1);
                if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                {
                    dateUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                // The id passed in is stored rather than the row's id column, and ws_id is passed
                // as the web service id.
                init(
                    reader["name"].ToString(),   // Nom
                    reader["phone"].ToString(),  // Téléphone
                    reader["corresponding"].ToString(),  // Correspondant
                    reader["enabled"].ToString() == "1", // Actif
                    reader["delete"].ToString() == "1",
                    dateUpdate,    // Date de mise à jour de ce record
                    id,
                    reader["ws_id"] != null ? reader["ws_id"].ToString() : null     // ID du webservice
                );
            }
            reader.Close();
        }


        /// <summary>
        /// Initialisation par valeurs
        /// </summary>
        /// <param name="dateUpdate">Date de mise à jour du record concernant la référence</param>
        /// <param name="id">ID de l'élément</param>
        private void init(string name, string phone, string corresponding, bool enabled, bool delete, DateTime dateUpdate, string id = "-1", string wsId = null)
        {
            // Assigns every field at once; id defaults to "-1" and wsId to null when no values are
            // supplied for them.
            this.wsId = wsId;
            this.id = id;
            this.name = name;
            this.phone = phone;
            this.corresponding = corresponding;
            this.enabled = enabled;
            this.delete = delete;
            this.dateUpdate = dateUpdate;
        }

        /// <summary>
        /// created_by and updated_by hold the related entity's Id, or null when unset. With
        /// withWsFields, the web service ids of those two entities and of the supplier itself are
        /// added.
        /// </summary>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            Dictionary<string, string> rdata = new Dictionary<string, string>()
            {
                {"id", Id},
                {"name", name},
                {"phone", phone},
                {"corresponding", corresponding},
                {"enabled", enabled ? "1" : "0"},
                {"delete", delete ? "1" : "0"},
                {"date_update", dateUpdateView},
                {"created_at", createdAtView},
                {"created_by", createdBy != null ? createdBy.Id : null },
                {"updated_at", updatedAtView},
                {"updated_by", updatedBy != null ? updatedBy.Id : null},
            };
            if (withWsFields)
            {
                rdata.Add("created_by_ws_id", createdByWsId);
                rdata.Add("updated_by_ws_id", updatedByWsId);
                rdata.Add("ws_id", WsId);
            }
            return rdata;
        }



        public bool Save(SQLiteTransaction tr = null)
        {
            dateUpdate = DateTime.Now;
            return base.Save(tr);
        }



        public override string TableName
        {
            get { return tableName; }
        }


        /// <summary>
        /// Does not read the ws_id column, so suppliers listed by GetAll or cached by get do not
        /// get their wsId from the row.
        /// </summary>
        public static Supplier LoadFromReader(SQLiteDataReader reader)
        {
            DateTime dateUpdate = new DateTime(1, 1, 1, 1, 1, 1);
            if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
            {
                dateUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }

            return new Supplier
            {
                delete = reader["delete"].ToString() == "1",
                dateUpdate = dateUpdate,
                name = reader["name"].ToString(),
                phone = reader["phone"].ToString(),
                corresponding = reader["corresponding"].ToString(),
                enabled = reader["enabled"].ToString() == "1",
                id = reader["id"].ToString(),
            };
        }

        /// <summary>
        /// Appends the soft-delete filter, so "`enabled` = 1" becomes "`enabled` = 1 AND `delete` =
        /// 0 "; with no condition, only deleted suppliers are excluded.
        /// </summary>
        public static List<Supplier> GetAll(string condition = "")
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

        public static List<Supplier> GetAllSyncro(string condition = "")
        {
            List<Supplier> rlist = new List<Supplier>();
            rlist.Clear();

            Supplier supplier;
            SQLiteCommand SQLCmd = dbInstance.getSqlLiteCmd();

            // The condition goes in raw after WHERE; a SQLite error is shown to the user and the
            // suppliers read before it are still returned.
            SQLCmd.CommandText = "SELECT * FROM `suppliers`";
            if (condition != "")
            {
                SQLCmd.CommandText += " WHERE " + condition;
            }
            SQLCmd.ExecuteNonQuery();
            try
            {
                SQLiteDataReader sqlite_datareader = SQLCmd.ExecuteReader();
                while (sqlite_datareader.Read())
                {
                    supplier = LoadFromReader(sqlite_datareader);
                    rlist.Add(supplier);
                }
                sqlite_datareader.Close();
            }
            catch (SQLiteException ex)
            {
                MessageBox.Show(ex.Message);
            }
            return rlist;
        }

        /// <summary>
        /// Reads supplier_id from every non-deleted reference and compares it as text with this id.
        /// The first match sets rvalue to false and the &amp;&amp; rvalue test ends the loop.
        /// References flagged as deleted never block deletion.
        /// </summary>
        public override bool CanDelete()
        {
            bool rvalue = true;
            SQLiteCommand SQLCmd = dbInstance.getSqlLiteCmd();
            SQLCmd.CommandText = "SELECT `supplier_id` FROM `references` WHERE `delete` = 0";
            SQLiteDataReader sqlite_datareader = SQLCmd.ExecuteReader();

            while (sqlite_datareader.Read() && rvalue)
            {
                if (this.id == sqlite_datareader["supplier_id"].ToString())
                {
                    rvalue = false;
                }
            }

            sqlite_datareader.Close();
            return rvalue;
        }

        public override bool Equals(Object obj)
        {
            // A null or non-Supplier object is rejected before the reference check; everything
            // else goes to the typed overload, which compares ids.
            if (obj == null || obj.GetType() != typeof(Supplier))
            {
                return false;
            }
            if (this == obj)
            {
                return true;
            }
            return Equals((Supplier)obj);
        }

        public bool Equals(Supplier other)
        {
            if (other == null)
            {
                return false;
            }
            if (this == other)
            {
                return true;
            }
            return other.id == id;
        }

        public override int GetHashCode()
        {
            // Hashes the id that Equals compares, so equal suppliers produce equal hashes.
            return id.GetHashCode();
        }
        #region Accesseurs spécifiques à l'UI
        public bool CanDeleteView
        {
            get
            {
                return CanDelete();
            }
        }
        /// <summary>
        /// Display form of phone: null or empty shows "-", while the lowercase phone property keeps
        /// the stored value.
        /// </summary>
        public string Phone
        {
            get
            {
                if (string.IsNullOrEmpty(phone))
                {
                    return "-";
                }
                return phone;
            }
        }
        /// <summary>
        /// Display form of corresponding: null or empty shows "-", while the stored value is left
        /// unchanged.
        /// </summary>
        public string Corresponding
        {
            get
            {
                if (string.IsNullOrEmpty(corresponding))
                {
                    return "-";
                }
                return corresponding;
            }
        }
        #endregion
        public override string ToString()
        {
            return name;
        }
        #region static methods


        /// <summary>
        /// The cache is filled through GetAll, so a supplier flagged as deleted is never in it and
        /// get returns null for its id.
        /// </summary>
        public static Supplier get(string id)
        {
            if (all == null)
            {
                all = GetAll();
            }
            return all.Where(m => m.id == id).ElementAtOrDefault(0);
        }
        // Reload the list
        public static void reset()
        {
            all = null;
        }
        // replace element in the list; nothing to replace while the list is not loaded
        public static void replace(string id)
        {
            if (all == null)
            {
                return;
            }
            // Only a cached id is reloaded. Remove matches the old entry by id even though el
            // holds the fresh copy, which is then appended at the end.
            Supplier el = all.Where(m => m.id == id).ElementAtOrDefault(0);
            if (el != null)
            {
                el = new Supplier(id);
                all.Remove(el);
                all.Add(el);
            }
        }
        #endregion

    }
}
