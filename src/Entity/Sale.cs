/*
 * Maps rows of the `sales` table to Sale objects and back, and supplies display values for sale
 * grids. A sale is read either by id through the constructor, which uses Entity.Load, or row by
 * row in GetAllSyncro through LoadFromReader. Both paths resolve the creator, updater and buyer
 * through Beneficiairy.get and the copy through Copy.get. get and replace keep a static list of
 * loaded sales matched by id, and reset empties it. getObjectData turns a sale into a column-name
 * to string map, adding web-service ids when asked. Save stamps dateUpdate and then saves both the
 * sale and its copy.
 */
namespace Mediatheque.Entity
{
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Forms;
    using WpfControls;

    /// <summary>
    /// Sale entity.
    /// </summary>
    public class Sale : Entity
    {
        /// <summary>
        /// Stock all the sales in memory to avoid multiple db selects.
        /// </summary>
        private static List<Sale> all = new List<Sale>();
        /// <summary>
        /// Table label.
        /// </summary>
        protected const string tableName = "`sales`";
        /// <summary>
        /// Type export in web service.
        /// </summary>
        public string type = "sale";
        #region public variables

        public Beneficiairy createdBy { get; set; }

        public Beneficiairy updatedBy { get; set; }

        /// <summary>
        /// Sale date, parsed and written as yyyy-MM-dd HH:mm:ss; DateView shows it day-first.
        /// </summary>
        public DateTime date { get; set; }

        public Beneficiairy buyer { get; set; }

        public Copy copy { get; set; }

        public string comment { get; set; }

        /// <summary>
        /// Unit price; TotalPrice and TotalPriceView multiply it by quantity.
        /// </summary>
        public double price { get; set; }

        public int quantity { get; set; }

        /// <summary>
        /// Soft-delete flag kept as an integer; GetAll keeps only rows where it is 0.
        /// </summary>
        public int delete { get; set; }

        public DateTime createdAt { get; set; }

        public DateTime updatedAt { get; set; }
        #endregion
        /// <summary>
        /// Parameterless constructor used by LoadFromReader's object initializer, leaving every
        /// field at its default.
        /// </summary>
        public Sale()
        {

        }

        /// <summary>
        /// Loads one row by id. If no row matches, Read returns false and init is never called, so
        /// every field keeps its default, including a null id.
        /// </summary>
        public Sale(string id)
        {
            SQLiteDataReader reader = Entity.Load(id, tableName, "", "id");

            // Year-1 values stand for empty date columns. Non-empty ones must match yyyy-MM-dd
            // HH:mm:ss exactly, or ParseExact throws a FormatException.
            DateTime cr = new DateTime(1, 1, 1, 0, 0, 0);
            DateTime up = new DateTime(1, 1, 1, 0, 0, 0);
            DateTime date = new DateTime(1, 1, 1, 0, 0, 0);
            Beneficiairy cb = null;
            Beneficiairy ub = null;
            Beneficiairy be = null;
            Copy co = null;
            double price = 0;
            int quantity = 0;

            if (reader.Read())
            {
                if (reader["created_at"].ToString() != null && reader["created_at"].ToString() != "")
                {
                    cr = DateTime.ParseExact(reader["created_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                if (reader["updated_at"].ToString() != null && reader["updated_at"].ToString() != "")
                {
                    up = DateTime.ParseExact(reader["updated_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                if (reader["date"].ToString() != null && reader["date"].ToString() != "")
                {
                    date = DateTime.ParseExact(reader["date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                // Related beneficiaries are looked up only for non-empty ids, so a NULL or empty
                // column leaves that reference null.
                if (!String.IsNullOrEmpty(reader["created_by"].ToString()))
                {
                    cb = Beneficiairy.get(reader["created_by"].ToString());
                }
                if (!String.IsNullOrEmpty(reader["updated_by"].ToString()))
                {
                    ub = Beneficiairy.get(reader["updated_by"].ToString());
                }
                if (!String.IsNullOrEmpty(reader["beneficiary_id"].ToString()))
                {
                    be = Beneficiairy.get(reader["beneficiary_id"].ToString());
                }
                // copy_id is tested with IsDBNull rather than for an empty string, so only a NULL
                // column leaves copy null.
                if (!reader.IsDBNull(reader.GetOrdinal("copy_id")))
                {
                    co = Copy.get(reader["copy_id"].ToString());
                }

                // price and quantity are parsed with the current culture and throw on an empty or
                // NULL column, unlike the dates above, which fall back to defaults.
                price = Double.Parse(reader["price"].ToString());
                quantity = Int32.Parse(reader["quantity"].ToString());
                // This default differs from the others: an empty date_update yields 0001-01-01
                // 01:01:01 rather than midnight.
                DateTime dateUpdate = new DateTime(1, 1, 1, 1, 1, 1);
                if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                {
                    dateUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                int delete = Int32.Parse(reader["delete"].ToString());

                // A NULL ws_id arrives as DBNull, not null, so the check passes and wsId becomes
                // the empty string that DBNull.ToString returns.
                init(cr, cb, up, ub, date, be, co, reader["comment"].ToString(), price, quantity, dateUpdate, delete, reader["id"].ToString(),
                    reader["ws_id"] != null ? reader["ws_id"].ToString() : null);
            }
            reader.Close();
        }

        /// <summary>
        /// Copies the parsed values onto this instance. Several neighbouring parameters share a
        /// type (three DateTime, three Beneficiairy), so the argument order in the constructor's
        /// call must match this signature exactly.
        /// </summary>
        private void init(DateTime create, Beneficiairy userC, DateTime update, Beneficiairy userU, DateTime date, Beneficiairy buyer, Copy copy,
            string comment, double price, int quantity, DateTime lastUpdate, int delete, string id, string wsId)
        {
            this.delete = delete;
            this.dateUpdate = lastUpdate;
            this.createdAt = create;
            this.createdBy = userC;
            this.updatedAt = update;
            this.updatedBy = userU;
            this.date = date;
            this.buyer = buyer;
            this.copy = copy;
            this.comment = comment;
            this.price = price;
            this.quantity = quantity;
            this.id = id;
            this.wsId = wsId;
        }

        /// <summary>
        /// Builds a map keyed by the column names the loaders read, plus unique_number and
        /// group_id, which are always null. buyer and copy must be set, since their ids are read
        /// without a check, while a missing createdBy or updatedBy becomes null.
        /// </summary>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            // Dates use the yyyy-MM-dd HH:mm:ss pattern the loaders parse. price uses the en-GB
            // culture, so 2.5 is written as "2.5" with a period whatever the current culture.
            Dictionary<string, string> result = new Dictionary<string, string>
            {
                { "id", this.id },
                { "unique_number", null },
                { "beneficiary_id", buyer.Id },
                { "group_id", null },
                { "date", date.ToString("yyyy-MM-dd HH:mm:ss") },
                { "copy_id", copy.Id.ToString() },
                { "created_at", this.createdAt.ToString("yyyy-MM-dd HH:mm:ss") },
                { "created_by", this.createdBy != null ? this.createdBy.Id : null },
                { "updated_at", this.updatedAt.ToString("yyyy-MM-dd HH:mm:ss") },
                { "updated_by", this.updatedBy != null ? this.updatedBy.Id : null },
                { "comment", this.comment },
                { "price", this.price.ToString(CultureInfo.CreateSpecificCulture("en-GB")) },
                { "quantity", this.quantity.ToString() },
                { "delete", this.delete.ToString() },
                { "date_update", this.dateUpdateView }
            };

            // Web-service mode adds the type tag "sale", this sale's ws_id and the ws ids of
            // buyer, copy and users next to the local ids. Group fields stay null as above.
            if (withWsFields)
            {
                result.Add("type", this.type);
                result.Add("beneficiary_ws_id", this.buyer.WsId);
                result.Add("group_ws_id", null);
                result.Add("copy_ws_id", this.copy.WsId);
                result.Add("created_by_ws_id", this.createdBy != null ? this.createdBy.WsId : null);
                result.Add("updated_by_ws_id", this.updatedBy != null ? this.updatedBy.WsId : null);
                result.Add("ws_id", this.WsId);
            }

            return result;
        }

        /// <summary>
        /// LoadFromReader.
        /// </summary>
        /// <param name="reader">reader parameter.</param>
        /// <returns>Sale.</returns>
        public static Sale LoadFromReader(SQLiteDataReader reader)
        {
            // Same parsing rules as the id constructor, applied to the reader's current row. The
            // caller positions the reader with Read and closes it afterwards.
            DateTime cr = new DateTime(1, 1, 1, 0, 0, 0);
            DateTime up = new DateTime(1, 1, 1, 0, 0, 0);
            DateTime d = new DateTime(1, 1, 1, 0, 0, 0);
            Beneficiairy cb = null;
            Beneficiairy ub = null;
            Beneficiairy be = null;
            Copy co = null;
            double p = 0;
            int q = 0;
            if (reader["created_at"].ToString() != null && reader["created_at"].ToString() != "")
            {
                cr = DateTime.ParseExact(reader["created_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (reader["updated_at"].ToString() != null && reader["updated_at"].ToString() != "")
            {
                up = DateTime.ParseExact(reader["updated_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (reader["date"].ToString() != null && reader["date"].ToString() != "")
            {
                d = DateTime.ParseExact(reader["date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (!String.IsNullOrEmpty(reader["created_by"].ToString()))
            {
                cb = Beneficiairy.get(reader["created_by"].ToString());
            }
            if (!String.IsNullOrEmpty(reader["updated_by"].ToString()))
            {
                ub = Beneficiairy.get(reader["updated_by"].ToString());
            }
            if (!String.IsNullOrEmpty(reader["beneficiary_id"].ToString()))
            {
                be = Beneficiairy.get(reader["beneficiary_id"].ToString());
            }
            if (!reader.IsDBNull(reader.GetOrdinal("copy_id")))
            {
                co = Copy.get(reader["copy_id"].ToString());
            }
            // An empty date_update yields 0001-01-01 01:01:01, as in the constructor.
            DateTime dateUpdate = new DateTime(1, 1, 1, 1, 1, 1);
            if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
            {
                dateUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            int delete = Int32.Parse(reader["delete"].ToString());

            p = Double.Parse(reader["price"].ToString());
            q = Int32.Parse(reader["quantity"].ToString());

            // The Sale is built directly instead of through init, so a field added to init must
            // also be set here.
            return new Sale
            {
                delete = delete,
                dateUpdate = dateUpdate,
                createdAt = cr,
                createdBy = cb,
                updatedAt = up,
                updatedBy = ub,
                date = d,
                buyer = be,
                copy = co,
                comment = reader["comment"].ToString(),
                price = p,
                quantity = q,
                Id = reader["id"].ToString(),
                wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null
            };
        }

        /// <summary>
        /// Save method.
        /// </summary>
        /// <returns>Is the save Ok</returns>
        public new bool Save(SQLiteTransaction tr = null)
        {
            // dateUpdate is set to the current local time before either save runs.
            dateUpdate = DateTime.Now;
            bool result = base.Save(tr);
            // The non-short-circuit & makes copy.Save run even when the sale's own save failed.
            // Copy.reset is called only when both succeed; otherwise false is returned. copy must
            // not be null here.
            if (result & copy.Save(tr))
            {
                Copy.reset();
            }
            else
            {
                result = false;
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
        /// Gets a value indicating whether returning the sale is allowed.
        /// </summary>
        public bool CanRightReturn
        {
            get
            {
                // Returning needs a positive quantity and the LOANING_RETURN right in the current
                // session. For example, a quantity of 0 disables it whatever the rights.
                return this.quantity > 0 && CurrentSession.getInstance().isAuthorized("LOANING_RETURN");
            }
        }
        #region attributes for sales datagrid view

        public string CategoryCopyView
        {
            get
            {
                // The grid properties below read through copy, copy.reference and buyer without
                // null checks, so they need a fully loaded sale. Only a missing category is turned
                // into an empty string.
                return this.copy.reference.category == null ? "" : this.copy.reference.category.name;
            }
        }

        public string ReferenceCopy
        {
            get
            {
                return this.copy.reference.ReferenceView;
            }
        }

        public string NameCopy
        {
            get
            {
                return this.copy.reference.NameView;
            }
        }

        public string TypeCopy
        {
            get
            {
                return this.copy.reference.type;
            }
        }

        public string Price
        {
            get
            {
                // Concatenation formats with the current culture, so 2.5 shows as "2,5" under a
                // comma-decimal culture, unlike getObjectData's en-GB text.
                return this.price + "";
            }
        }

        public string DurationPrice
        {
            get
            {
                // Same text as Price.
                return Price;
            }
        }

        public string PriceView
        {
            get
            {
                // Currency format of the current culture.
                return this.price.ToString("C");
            }
        }

        public int QuantityView
        {
            get
            {
                return this.quantity;
            }
        }

        public string TotalPriceView
        {
            get
            {
                // Line total. For example, price 2.5 and quantity 3 give 7.5, shown as currency;
                // TotalPrice returns the same product as a number.
                return (this.price * this.quantity).ToString("C");
            }
        }

        public string BenefMatriculeView
        {
            get
            {
                return this.buyer.matricule;
            }
        }

        public string BenefLastnameView
        {
            get
            {
                return this.buyer.lastname;
            }
        }

        public string BenefFirstnameView
        {
            get
            {
                return this.buyer.firstname;
            }
        }

        public string MediumCopyView
        {
            get
            {
                return this.copy.reference.medium.name;
            }
        }

        public string DateView
        {
            get
            {
                // Day-first display text, while storage uses yyyy-MM-dd HH:mm:ss.
                return this.date.ToString("dd/MM/yyyy");
            }
        }

        public string BareCodeCopy
        {
            get
            {
                return this.copy.bareCode;
            }
            set
            {
                // Writes straight into the copy instance held by this sale; Save stores that copy
                // together with the sale.
                this.copy.bareCode = value;
            }
        }

        public bool EditableBareCode
        {
            get
            {
                // Only an empty-string barcode makes the cell editable; a null barcode does not.
                return this.copy.bareCode == "";
            }
        }

        public bool VisibilitySpinner
        {
            get
            {
                // Constant false, so the spinner is never shown for sales.
                return false;
            }
        }

        public double TotalPrice
        {
            get
            {
                return this.price * this.quantity;
            }
        }
        #endregion
        #region equals and hasCode

        /// <summary>
        /// Override Equals.
        /// </summary>
        /// <param name="obj">The sale.</param>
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

            // Exact type comparison, so a subclass instance never equals a Sale; matching types go
            // on to Equals(Sale).
            if (obj.GetType() != typeof(Sale))
            {
                return false;
            }

            return this.Equals((Sale)obj);
        }

        /// <summary>
        /// Redifine Equals.
        /// </summary>
        /// <param name="other">the sale.</param>
        /// <returns>boolean.</returns>
        public bool Equals(Sale other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Sales match on copy barcode, buyer id and date, not on id. Two rows with the same
            // copy, buyer and date therefore compare equal.
            return other.copy.bareCode == this.copy.bareCode && other.buyer.Id == this.buyer.Id && other.date == this.date;
        }

        /// <summary>
        /// Redifine GetHashCode.
        /// </summary>
        /// <returns>hashcode.</returns>
        public override int GetHashCode()
        {
            // Sums the three hashes; in the default unchecked context the addition wraps on
            // overflow instead of throwing.
            return this.copy.bareCode.GetHashCode() + this.buyer.GetHashCode() + this.date.GetHashCode();
        }
        #endregion
        /// <summary>
        /// GetAll
        /// Get all static method.
        /// </summary>
        /// <param name="condition">Where condition.</param>
        /// <param name="tableJoin">Join tables.</param>
        /// <returns>List sale.</returns>
        public static List<Sale> GetAll(string condition = "", string tableJoin = "")
        {
            // For example, "beneficiary_id = 5" becomes "beneficiary_id = 5 AND `delete` = 0 ",
            // and an empty condition becomes just the delete test, so soft-deleted sales are never
            // returned here.
            if(condition != "")
            {
                condition += " AND `delete` = 0 ";
            }
            else
            {
                condition += " `delete` = 0 ";
            }

            return GetAllSyncro(condition, tableJoin);
        }

        /// <summary>
        /// Get all Syncro.
        /// </summary>
        /// <param name="condition">Where condition.</param>
        /// <param name="tableJoin">Join tables.</param>
        /// <returns>List sale.</returns>
        public static List<Sale> GetAllSyncro(string condition = "", string tableJoin = "")
        {
            List<Sale> elements = new List<Sale>();
            elements.Clear();
            Sale element;

            SQLiteCommand sqlLiteCmd = Entity.dbInstance.getSqlLiteCmd();

            // tableJoin is placed right after the table name and condition after WHERE as raw SQL
            // text, so both must be complete fragments. An empty condition returns every row,
            // deleted ones included.
            sqlLiteCmd.CommandText = "SELECT * FROM `sales` " + tableJoin;
            if (condition != "")
            {
                sqlLiteCmd.CommandText += " WHERE " + condition;
            }
            sqlLiteCmd.ExecuteNonQuery();
            // An SQLiteException is shown in a message box, and the rows read so far are still
            // returned. Other exceptions, such as parse errors in LoadFromReader, propagate to the
            // caller.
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
        /// A sale can not be deleted.
        /// </summary>
        /// <returns>Is the delete Ok.</returns>
        public override bool CanDelete()
        {
            // Constant false, so no sale passes the deletion check.
            return false;
        }

        /// <summary>
        /// get sale by id.
        /// </summary>
        /// <param name="id">the id.</param>
        /// <returns>sale</returns>
        public static Sale get(string id)
        {
            Sale sale;

            // First cached sale with this id, or null when none is cached.
            sale = all.Where(b => b.id == id).ElementAtOrDefault(0);

            if (sale == null)
            {
                // On a miss the sale is loaded and cached, even when no row exists and its fields
                // stay at their defaults.
                sale = new Sale(id);
                all.Add(sale);
            }
            else
            {
                // On a hit, buyer and copy are fetched again from their own caches by id, so newer
                // instances held there replace the references stored on the sale.
                sale.buyer = Beneficiairy.get(sale.buyer.Id);
                sale.copy = Copy.get(sale.copy.Id);
            }

            return sale;
        }

        /// <summary>
        /// replace sale by id.
        /// </summary>
        /// <param name="id">the id.</param>
        public static void replace(string id)
        {
            // Only ids already cached are reloaded; an unknown id is ignored. The old instance is
            // dropped from the list, but callers still holding it keep its old values.
            Sale sale = all.Where(b => b.id == id).ElementAtOrDefault(0);

            if (sale != null)
            {
                all.Remove(sale);
                sale = new Sale(id);
                all.Add(sale);
            }
        }

        public static void reset()
        {
            // Swaps in a new empty list, so the next get for any id loads from the database again.
            all = new List<Sale>();
        }

        /// <summary>
        /// Filters salesRes by the text of the selected autocomplete item split on '|'. Three parts
        /// are read as matricule, last name and first name; any other count uses the first two as
        /// last name and first name. Each trimmed part filters by exact match only when non-empty.
        /// For example, "M7 | Doe | " keeps sales whose buyer has matricule "M7" and last name
        /// "Doe". With nothing selected, salesRes comes back unchanged.
        /// </summary>
        public static List<Sale> GetAutoCompleteRestrictions(AutoCompleteTextBox beneficiairiesAutoComplete, List<Sale> salesRes = null)
        {
            object beneficiairySelected = beneficiairiesAutoComplete.SelectedItem;

            if (beneficiairySelected != null && beneficiairySelected.ToString() != "")
            {
                string[] beneficiairySplit = beneficiairySelected.ToString().Split('|');

                if (beneficiairySplit.Count() == 3)
                {
                    if (beneficiairySplit[0].Trim() != "")
                    {
                        salesRes = salesRes.Where(b => b.buyer.matricule == beneficiairySplit[0].Trim()).ToList();
                    }
                    if (beneficiairySplit[1].Trim() != "")
                    {
                        salesRes = salesRes.Where(b => b.buyer.lastname == beneficiairySplit[1].Trim()).ToList();
                    }
                    if (beneficiairySplit[2].Trim() != "")
                    {
                        salesRes = salesRes.Where(b => b.buyer.firstname == beneficiairySplit[2].Trim()).ToList();
                    }
                }
                else
                {
                    if (beneficiairySplit[0].Trim() != "")
                    {
                        salesRes = salesRes.Where(b => b.buyer.lastname == beneficiairySplit[0].Trim()).ToList();
                    }
                    if (beneficiairySplit[1].Trim() != "")
                    {
                        salesRes = salesRes.Where(b => b.buyer.firstname == beneficiairySplit[1].Trim()).ToList();
                    }
                }
            }

            return salesRes;
        }
    }
}
