/*
 * Maps rows of the payments table to Payment objects. Each records an amount paid by type and
 * method, and points through a group id and an entity label to the loanings or sales it covers.
 * Rows are read three ways: the id constructor through Entity.Load and init, LoadFromReader for
 * each row of GetAllSyncro, and get, which caches constructed payments in a static list until
 * reset clears it. getObjectData turns a payment back into column strings in the same date formats
 * LoadFromReader parses, and LogicalDelete marks a row deleted so GetAll stops returning it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Mediatheque.Entity
{
    public class Payment : Entity
    {
        /// <summary>
        /// Backquoted so it can be pasted straight into the SQL strings built below.
        /// </summary>
        protected const string tableName = "`payments`";
        /// <summary>
        /// The next four strings are the values stored in payment_type. paymentTypes maps each to
        /// the label shown to users, and PaymentTypeView falls back to "-" for any value not among
        /// its keys.
        /// </summary>
        public const string payment = "payment";
        public const string extend = "extend";
        public const string reimbursement = "reimbursement";
        public const string penalty = "penalty";
        public const string defaultPaymentType = "payment";
        public static Dictionary<string, string> paymentTypes = new Dictionary<string, string> { { payment, "Paiement" }, { extend, "Extension" }, { reimbursement, "Remboursement" }, { penalty, "Pénalité" } };
        /// <summary>
        /// Values stored in payment_method. Cheque and credit card are the only methods
        /// RegisteredView and CanRegister treat as registrable; cash is not.
        /// </summary>
        public const string creditCard = "credit card";
        public const string cheque = "cheque";
        public const string cash = "cash";
        public const string defaultPaymentMethod = "credit card";
        public static Dictionary<string, string> paymentMethods = new Dictionary<string, string> { { creditCard, "CB" }, { cheque, "Chèque" }, { cash, "Espèces" } };
        /// <summary>
        /// Values of the entity column. They decide whether entityGroupId is matched against
        /// loanings or sales in init, LoadFromReader and Beneficiary.
        /// </summary>
        public const string loaningEntity = "loaning";
        public const string saleEntity = "sale";
        public static Dictionary<string, string> entitiesLabel = new Dictionary<string, string> { { loaningEntity, "Location" }, { saleEntity, "Vente" } };

        public string paymentType { get; set; }
        public string paymentMethod { get; set; }
        public string entityGroupId { get; set; }
        public string entityLabel { get; set; }
        /// <summary>
        /// Loanings or sales sharing entityGroupId, filled at load time and not refreshed when the
        /// group id or label is later changed.
        /// </summary>
        public List<Entity> entities { get; set; }
        public double amount { get; set; }
        /// <summary>
        /// Read as 1 when registered and 0 otherwise. CanModify allows edits only at 0, and
        /// RegisteredView shows "Oui" only at 1.
        /// </summary>
        public int registered { get; set; }
        public DateTime registeringDate { get; set; }

        public string comment { get; set; }

        public string chequeNumber { get; set; }
        public string chequeTenant { get; set; }
        public string chequeFiscalResidence { get; set; }

        public string chequeDepositSlip { get; set; }

        public Beneficiairy createdBy { get; set; }
        public DateTime createdAt { get; set; }

        public Beneficiairy updatedBy { get; set; }
        public DateTime updatedAt { get; set; }

        public bool delete { get; set; }

        /// <summary>
        /// Cache behind get, holding every payment it has built. GetAll and LoadFromReader bypass
        /// it, so the same row can exist both here and as a separate object in a returned list.
        /// </summary>
        private static List<Payment> all = new List<Payment>();
        public bool isCheque { get; set; }
        /// <summary>
        /// True for payments made by the parameterless constructor, which includes every payment
        /// from LoadFromReader, and false for those from the id constructor.
        /// </summary>
        public bool register { get; set; }
        public double depositChequeSlipAmount { get; set; }

        public Payment()
        {
            this.register = true;
        }

        /// <summary>
        /// Loads one row by id. If no row is found, fields keep their defaults and no linked
        /// entities are loaded.
        /// </summary>
        public Payment(string id)
        {
            SQLiteDataReader reader = Entity.Load(id, tableName, "", "id");
            string type = null, method = null, entityGroupId = null, entityLabel = null,
                chequeNumber = null, chequeTenant = null, fiscalResidence = null, chequeDepositSlip = null;
            double amount = 0;
            int registered = 0;
            // Year-one dates stand for missing values. Dates here are parsed with
            // Convert.ToDateTime under the current culture, whereas LoadFromReader uses exact
            // formats.
            DateTime registeringDate = new DateTime(1, 1, 1, 1, 1, 1), createdAt = new DateTime(1, 1, 1, 1, 1, 1), updatedAt = new DateTime(1, 1, 1, 1, 1, 1);
            Beneficiairy createdBy = null, updatedBy = null;

            if (reader.Read())
            {
                // Each column is kept only when its text is non-empty, so empty and NULL columns
                // both leave the local at its default.
                if (reader["payment_type"].ToString() != null && reader["payment_type"].ToString() != "")
                    type = reader["payment_type"].ToString();
                if (reader["payment_method"].ToString() != null && reader["payment_method"].ToString() != "")
                    method = reader["payment_method"].ToString();
                if (reader["entity_group_id"].ToString() != null && reader["entity_group_id"].ToString() != "")
                    entityGroupId = reader["entity_group_id"].ToString();
                // The link label is the "entity" column, as in LoadFromReader and getObjectData.
                if (reader["entity"].ToString() != null && reader["entity"].ToString() != "")
                    entityLabel = reader["entity"].ToString();
                // double.Parse uses the current culture, the same one getObjectData's
                // amount.ToString() writes with, so the stored text reads back under that culture.
                if (reader["amount"].ToString() != null && reader["amount"].ToString() != "")
                    amount = double.Parse(reader["amount"].ToString());
                if (reader["cheque_number"].ToString() != null && reader["cheque_number"].ToString() != "")
                    chequeNumber = reader["cheque_number"].ToString();
                if (reader["cheque_tenant"].ToString() != null && reader["cheque_tenant"].ToString() != "")
                    chequeTenant = reader["cheque_tenant"].ToString();
                if (reader["cheque_fiscal_residence"].ToString() != null && reader["cheque_fiscal_residence"].ToString() != "")
                    fiscalResidence = reader["cheque_fiscal_residence"].ToString();
                if (reader["cheque_deposit_slip"].ToString() != null && reader["cheque_deposit_slip"].ToString() != "")
                    chequeDepositSlip = reader["cheque_deposit_slip"].ToString();
                if (reader["comment"].ToString() != null && reader["comment"].ToString() != "")
                    this.comment = reader["comment"].ToString();
                if (reader["registered"].ToString() != null && reader["registered"].ToString() != "")
                    registered = int.Parse(reader["registered"].ToString());
                if (reader["registering_date"].ToString() != null && reader["registering_date"].ToString() != "")
                    registeringDate = Convert.ToDateTime(reader["registering_date"].ToString());
                if (reader["created_by"].ToString() != null && reader["created_by"].ToString() != "")
                    createdBy = Beneficiairy.get(reader["created_by"].ToString());
                if (reader["created_at"].ToString() != null && reader["created_at"].ToString() != "")
                    createdAt = Convert.ToDateTime(reader["created_at"].ToString());
                if (reader["updated_by"].ToString() != null && reader["updated_by"].ToString() != "")
                    updatedBy = Beneficiairy.get(reader["updated_by"].ToString());
                if (reader["updated_at"].ToString() != null && reader["updated_at"].ToString() != "")
                    updatedAt = Convert.ToDateTime(reader["updated_at"].ToString());
                // Only the exact text "1" counts as deleted; any other value, including empty,
                // gives false.
                this.delete = reader["delete"].ToString() == "1";
                init(type, method, entityGroupId, entityLabel, amount, registered, registeringDate, chequeNumber, chequeTenant, fiscalResidence,
                    chequeDepositSlip, createdBy, createdAt, updatedBy, updatedAt, this.delete, reader["id"].ToString(), reader["ws_id"] != null ? reader["ws_id"].ToString() : null);
            }
            reader.Close();
        }

        /// <summary>
        /// Copies every value onto the instance, then loads the linked loanings or sales by group
        /// id, but only for a stored payment (id other than "-1"). An unknown or null label leaves
        /// entities null.
        /// </summary>
        private void init(string paymentType, string paymentMethod, string entityGroupId, string entityLabel, double amount,
            int registered, DateTime registeringDate, string chequeNumber, string chequeTenant, string chequeFiscalResidence,
            string chequeDepositSlip, Beneficiairy createdBy, DateTime createdAt, Beneficiairy updatedBy, DateTime updatedAt, bool delete,
            string id = "-1", string wsId = null)
        {
            this.paymentType = paymentType;
            this.paymentMethod = paymentMethod;
            this.entityGroupId = entityGroupId;
            this.entityLabel = entityLabel;
            this.amount = amount;
            this.registered = registered;
            this.registeringDate = registeringDate;
            this.chequeNumber = chequeNumber;
            this.chequeTenant = chequeTenant;
            this.chequeFiscalResidence = chequeFiscalResidence;
            this.chequeDepositSlip = chequeDepositSlip;
            this.createdBy = createdBy;
            this.createdAt = createdAt;
            this.updatedBy = updatedBy;
            this.updatedAt = updatedAt;
            this.delete = delete;
            this.id = id;
            this.wsId = wsId;
            if (this.id != "-1")
            {
                if (entityLabel == loaningEntity)
                {
                    // The group id is quoted through EscapeLiteral, so an id such as a'b becomes
                    // 'a''b' in the SQL.
                    this.entities = Loaning.GetAll("`group_id` = '" + EscapeLiteral(entityGroupId) + "'").ToList<Entity>();
                } else if (entityLabel == saleEntity)
                {
                    this.entities = Sale.GetAll("`group_id` = '" + EscapeLiteral(entityGroupId) + "'").ToList<Entity>();
                }
            }
        }

        /// <summary>
        /// Builds the column-name to text map used to write this payment, in the formats
        /// LoadFromReader expects: registering_date as yyyy-MM-dd, so its time part is dropped, and
        /// created_at and updated_at as yyyy-MM-dd HH:mm:ss. Users are stored by Id, or null when
        /// absent. For example, delete true becomes "1", and amount 12.5 under an invariant culture
        /// becomes "12.5".
        /// </summary>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            Dictionary<string, string> toReturn = new Dictionary<string, string> {
                {"id", Id },
                {"payment_type", this.paymentType },
                {"payment_method", this.paymentMethod },
                {"entity_group_id", this.entityGroupId },
                {"entity", this.entityLabel },
                {"amount", this.amount.ToString() },
                {"cheque_number", this.chequeNumber },
                {"cheque_tenant", this.chequeTenant },
                {"cheque_fiscal_residence", this.chequeFiscalResidence },
                {"cheque_deposit_slip", this.chequeDepositSlip },
                {"registered", this.registered.ToString() },
                {"registering_date", this.registeringDate.ToString("yyyy-MM-dd") },
                {"comment", this.comment },
                {"created_by", this.createdBy != null ? this.createdBy.Id : null },
                {"created_at", this.createdAt.ToString("yyyy-MM-dd HH:mm:ss") },
                {"updated_by", this.updatedBy != null ? this.updatedBy.Id : null },
                {"updated_at", this.updatedAt.ToString("yyyy-MM-dd HH:mm:ss") },
                {"delete", this.delete ? "1" : "0" }
            };
            // Web-service ids for the payment and its two users are added only on request, for
            // callers that exchange data with a remote service.
            if (withWsFields)
            {
                toReturn.Add("ws_id", this.WsId);
                toReturn.Add("created_by_ws_id", this.createdBy != null ? this.createdBy.WsId : null);
                toReturn.Add("updated_by_ws_id", this.updatedBy != null ? this.updatedBy.WsId : null);
            }
            return toReturn;
        }

        /// <summary>
        /// Builds a payment from the current row of an open reader without advancing it, so the
        /// caller must have called Read first. It also runs one extra query for the linked loanings
        /// or sales.
        /// </summary>
        public static Payment LoadFromReader(SQLiteDataReader reader)
        {
            string type = null, method = null, entityGroupId = null, entityLabel = null, comment = null,
                chequeNumber = null, chequeTenant = null, fiscalResidence = null, chequeDepositSlip = null; ;
            double amount = 0;
            int registered = 0;
            // registeringDate defaults to midnight of year one, unlike the 01:01:01 defaults used
            // for the other dates and in the id constructor.
            DateTime registeringDate = new DateTime(1, 1, 1),
                createdAt = new DateTime(1, 1, 1, 1, 1, 1),
                updatedAt = new DateTime(1, 1, 1, 1, 1, 1);
            Beneficiairy createdBy = null, updatedBy = null;

            if (reader["payment_type"].ToString() != null && reader["payment_type"].ToString() != "")
                type = reader["payment_type"].ToString();
            if (reader["payment_method"].ToString() != null && reader["payment_method"].ToString() != "")
                method = reader["payment_method"].ToString();
            if (reader["entity_group_id"].ToString() != null && reader["entity_group_id"].ToString() != "")
                entityGroupId = reader["entity_group_id"].ToString();
            if (reader["entity"].ToString() != null && reader["entity"].ToString() != "")
                entityLabel = reader["entity"].ToString();
            if (reader["amount"].ToString() != null && reader["amount"].ToString() != "")
                amount = double.Parse(reader["amount"].ToString());
            if (reader["registered"].ToString() != null && reader["registered"].ToString() != "")
                registered = int.Parse(reader["registered"].ToString());
            // ParseExact throws FormatException if a stored date does not match the pattern
            // getObjectData writes.
            if (reader["registering_date"].ToString() != null && reader["registering_date"].ToString() != "")
                registeringDate = DateTime.ParseExact(reader["registering_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (reader["comment"].ToString() != null && reader["comment"].ToString() != "")
                comment = reader["comment"].ToString();
            if (reader["cheque_number"].ToString() != null && reader["cheque_number"].ToString() != "")
                chequeNumber = reader["cheque_number"].ToString();
            if (reader["cheque_tenant"].ToString() != null && reader["cheque_tenant"].ToString() != "")
                chequeTenant = reader["cheque_tenant"].ToString();
            if (reader["cheque_fiscal_residence"].ToString() != null && reader["cheque_fiscal_residence"].ToString() != "")
                fiscalResidence = reader["cheque_fiscal_residence"].ToString();
            if (reader["cheque_deposit_slip"].ToString() != null && reader["cheque_deposit_slip"].ToString() != "")
                chequeDepositSlip = reader["cheque_deposit_slip"].ToString();
            if (reader["created_by"].ToString() != null && reader["created_by"].ToString() != "")
                createdBy = Beneficiairy.get(reader["created_by"].ToString());
            if (reader["created_at"].ToString() != null && reader["created_at"].ToString() != "")
                createdAt = DateTime.ParseExact(reader["created_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (reader["updated_by"].ToString() != null && reader["updated_by"].ToString() != "")
                updatedBy = Beneficiairy.get(reader["updated_by"].ToString());
            if (reader["updated_at"].ToString() != null && reader["updated_at"].ToString() != "")
                updatedAt = DateTime.ParseExact(reader["updated_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // Starts empty, so a label other than loaning or sale yields an empty list rather than
            // the null that init leaves.
            List<Entity> entities = new List<Entity>();
            switch (entityLabel)
            {
                case loaningEntity:
                    entities = Loaning.GetAll("`group_id` = '" + EscapeLiteral(entityGroupId) + "'").ToList<Entity>();
                    break;
                case saleEntity:
                    entities = Sale.GetAll("`group_id` = '" + EscapeLiteral(entityGroupId) + "'").ToList<Entity>();
                    break;
            }
            
            // Built through the parameterless constructor, so register is true on every payment
            // returned here.
            return new Payment()
            {
                entities = entities,
                paymentType = type,
                paymentMethod = method,
                entityGroupId = entityGroupId,
                entityLabel = entityLabel,
                amount = amount,
                registered = registered,
                registeringDate = registeringDate,
                comment = comment,
                chequeNumber = chequeNumber,
                chequeTenant = chequeTenant,
                chequeFiscalResidence = fiscalResidence,
                chequeDepositSlip = chequeDepositSlip,
                createdBy = createdBy,
                createdAt = createdAt,
                updatedBy = updatedBy,
                updatedAt = updatedAt,
                delete = reader["delete"].ToString() == "1",
                id = reader["id"].ToString()
            };
        }

        /// <summary>
        /// Adds the not-deleted filter to any caller condition. For example, "`entity` = 'sale'"
        /// becomes "`entity` = 'sale' AND `deleted_by` IS NULL ". AND binds tighter than OR in SQL,
        /// so a caller condition holding OR needs its own parentheses to be filtered as a whole.
        /// </summary>
        public static List<Payment> GetAll(string condition = "", string groupBy = "")
        {
            if (condition != "")
            {
                condition += " AND `deleted_by` IS NULL ";
            } else
            {
                condition += " `deleted_by` IS NULL ";
            }
            return GetAllSyncro(condition, groupBy);
        }

        /// <summary>
        /// Runs the query with no deletion filter, so deleted rows are included; condition and
        /// groupBy are pasted into the SQL as given. On a SQLite error the message is shown in a
        /// dialog, and the rows read so far, possibly none, are returned instead of an exception.
        /// </summary>
        public static List<Payment> GetAllSyncro(string condition = "", string groupBy = "")
        {
            Payment payment = new Payment();
            List<Payment> payments = new List<Payment>();
            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT * FROM " + tableName;
            if (condition != "")
            {
                cmd.CommandText += " WHERE " + condition;
            }
            if (groupBy != "")
            {
                cmd.CommandText += " GROUP BY " + groupBy;
            }
            try
            {
                SQLiteDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    payment = LoadFromReader(reader);
                    payments.Add(payment);
                }
                reader.Close();
            }
            catch (SQLiteException e)
            {
                MessageBox.Show(e.Message);
            }
            return payments;
        }

        /// <summary>
        /// Returns the cached payment with this id, or loads one and caches it. An id with no row
        /// is cached too, as a payment left at its defaults.
        /// </summary>
        public static Payment get(string id)
        {
            Payment p = all.Where(payment => payment.id == id).ElementAtOrDefault(0);
            if (p == null)
            {
                p = new Payment(id);
                all.Add(p);
            }
            return p;
        }

        /// <summary>
        /// Replaces the cache, so later get calls read the database again.
        /// </summary>
        public static void reset()
        {
            all = new List<Payment>();
        }

        public override string TableName
        {
            get
            {
                return tableName;
            }
        }

        public static bool CanAccess()
        {
            // Every permission check below goes through this one PAYMENTS right.
            return CurrentSession.getInstance().isAuthorized("PAYMENTS");
        }

        public bool CanDelete
        {
            get
            {
                // True only for a payment that has not been stored yet, whose Id is still "-1".
                return CanAccess() && this.Id == "-1";
            }
        }

        public bool CanModify()
        {
            return this.registered == 0 && CanAccess();
        }

        public bool CanRegister()
        {
            // Registration applies only to cheque and credit-card payments, and only while the
            // payment is still modifiable, that is, still unregistered.
            return this.CanModify() && (this.paymentMethod == cheque || this.paymentMethod == creditCard);
        }

        /// <summary>
        /// Marks the stored row deleted by the current user rather than removing it, and stamps
        /// date_update with the local time. Returns true only when exactly one row was updated; an
        /// unstored payment returns false without a query. The in-memory delete flag and the get
        /// cache are left unchanged.
        /// </summary>
        public bool LogicalDelete()
        {
            if (this.id != "-1")
            {
                SQLiteCommand cmd = Entity.dbInstance.getSqlLiteCmd();
                CurrentSession session = CurrentSession.getInstance();
                cmd.CommandText = "UPDATE " + this.TableName + " SET `delete` = 1, `deleted_by` = @deletedBy, " +
                    "`date_update` = '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                cmd.CommandText += " WHERE id = @id";
                cmd.Parameters.Add(new SQLiteParameter("@deletedBy", session.userConnected.beneficiary.Id));
                cmd.Parameters.Add(new SQLiteParameter("@id", this.id));
                return cmd.ExecuteNonQuery() == 1;
            }
            return false;
        }

        public bool Equals(Payment other)
        {
            if (other == null)
            {
                return false;
            }

            // Two payments match when they are the same object or share an id, so two unstored
            // payments with id "-1" compare equal.
            return this == other || other.id == this.id;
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

        public bool IsCheque
        {
            // The getter derives the answer from paymentMethod alone; the setter only writes the
            // isCheque property.
            get { return this.paymentMethod == Payment.cheque; }
            set { isCheque = value; }
        }

        /// <summary>
        /// Each read queries the database again and returns the tenant of the first loaning or the
        /// buyer of the first sale in the group. It returns null when the label is neither or the
        /// group is empty.
        /// </summary>
        public Beneficiairy Beneficiary
        {
            get
            {
                switch (this.entityLabel)
                {
                    case loaningEntity:
                        return Loaning.GetAll("`group_id` = '" + EscapeLiteral(this.entityGroupId) + "'").Select(tmpLoaning => tmpLoaning.tenant).FirstOrDefault();
                    case saleEntity:
                        return Sale.GetAll("`group_id` = '" + EscapeLiteral(this.entityGroupId) + "'").Select(tmpSale => tmpSale.buyer).FirstOrDefault();
                    default:
                        return null;
                }
            }
        }

        public string BeneficiaryView
        {
            get
            {
                // Read once into a local, because each read of Beneficiary runs a query.
                Beneficiairy beneficiary = this.Beneficiary;
                return beneficiary != null ? beneficiary.ToString() : "-";
            }
        }

        public string EntityView
        {
            get
            {
                // A payment with no entity label shows "-", as ContainsKey throws on a null key.
                if (this.entityLabel == null || !Payment.entitiesLabel.ContainsKey(this.entityLabel)) return "-";
                return Payment.entitiesLabel[this.entityLabel];
            }
        }

        public string PaymentTypeView
        {
            get
            {
                if (this.paymentType == null || !Payment.paymentTypes.ContainsKey(this.paymentType)) return "-";
                return Payment.paymentTypes[this.paymentType];
            }
        }

        public Dictionary<string, string> PaymentTypes
        {
            get { return Payment.paymentTypes; }
        }

        public string PaymentMethodView
        {
            get
            {
                if (this.paymentMethod == null || !Payment.paymentMethods.ContainsKey(this.paymentMethod)) return "-";
                return Payment.paymentMethods[this.paymentMethod];
            }
        }

        public Dictionary<string, string> PaymentMethods
        {
            get { return Payment.paymentMethods; }
        }

        public string PaymentAmountView
        {
            // Formats with the current culture's currency pattern. The setter parses a plain
            // number in the same culture, so text that includes the currency symbol throws
            // FormatException.
            get { return this.amount.ToString("C"); }
            set
            {
                this.amount = Double.Parse(value);
            }
        }

        public string DepositChequeSlipAmountView
        {
            // Same formatting and parsing rules as PaymentAmountView.
            get { return this.depositChequeSlipAmount.ToString("C"); }
            set
            {
                this.depositChequeSlipAmount = Double.Parse(value);
            }
        }

        public string PaymentCreationDate
        {
            get
            {
                // An unset creation date shows as 01/01/0001.
                return this.createdAt.ToString("dd/MM/yyyy");
            }
        }

        public string RegisteredView
        {
            get
            {
                // Cash payments have no registration state, so they show "-" whatever registered
                // holds.
                if (this.paymentMethod == Payment.cheque || this.paymentMethod == Payment.creditCard)
                {
                    return this.registered == 1 ? "Oui" : "Non";
                }
                return "-";
            }
        }

        public string RegisteringDate
        {
            get { return this.registeringDate.ToString("dd/MM/yyyy"); }
        }

        public string ChequeNumber
        {
            get { return this.chequeNumber; }
            set { this.chequeNumber = value; }
        }

        public string ChequeTenant
        {
            get { return this.chequeTenant; }
            set {
                this.chequeTenant = value;
            }
        }

        public string ChequeFiscalResidence
        {
            get { return chequeFiscalResidence; }
            set { this.chequeFiscalResidence = value; }
        }

        public string ChequeDepositSlip
        {
            get
            {
                return this.chequeDepositSlip;
            }
            set
            {
                this.chequeDepositSlip = value;
            }
        }

        public bool CheckPayment()
        {
            return true;
        }

        /// <summary>
        /// Looks only among payments not deleted. The number is an int, so it goes into the SQL
        /// without escaping.
        /// </summary>
        public static bool ChequeDepositSlipNumberExists(int number)
        {
            return GetAll("`cheque_deposit_slip` = '" + number.ToString() + "'").Count > 0;
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal; null becomes
        /// the empty string.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }
    }
}
