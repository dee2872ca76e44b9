/*
 * Maps rows of the reservations table to Reservation objects and back, and works out the values a
 * reservation screen shows. Rows come in two ways: the id constructor reads one row through
 * Entity.Load, and LoadFromReader builds an object from each row of the SELECT that GetAll and
 * GetAllSyncro assemble. getObjectData turns an object back into a column-to-text map, using the
 * same date and number formats. Two static lists hold state for the whole process: all, which get
 * fills, and allLoanings, which CanCancel and HasPriority fill on first use. Group-level
 * properties query again for rows that share groupId, and the priority checks compare overlapping
 * date windows of waiting reservations for one reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.Globalization;
using System.Windows;
using Newtonsoft.Json.Linq;
using System.Data;
using Newtonsoft.Json;

namespace Mediatheque.Entity
{
    /// <summary>
    /// Inherits id, wsId and storage from Entity. An id of "-1" is the case in which Save stamps
    /// createdAt instead of updatedAt, and in which Equals compares data instead of ids.
    /// </summary>
    public class Reservation : Entity
    {
        /// <summary>
        /// Wrapped in backticks so it can go straight into SQL text; the TableName override returns
        /// it.
        /// </summary>
        protected const string tableName = "`reservations`";
        public string uniqueNumber { get; set; }
        public Reference reference { get; set; }
        public string status { get; set; }
        public DateTime startDate { get; set; }
        public DateTime endDate { get; set; }
        /// <summary>
        /// reclaimDate and returnDate form the window that the overlap and priority checks use,
        /// while startDate drives the cancel and confirm rules.
        /// </summary>
        public DateTime reclaimDate { get; set; }
        public DateTime returnDate { get; set; }
        public Beneficiairy beneficiary { get; set; }
        public string comment { get; set; }
        public FreeLoaningReason freeLoaningReason { get; set; }
        /// <summary>
        /// Declared with new, so it hides the base price. It holds the stored unit price, which the
        /// Price getter does not return directly.
        /// </summary>
        public new double price { get; set; }
        public int quantity { get; set; }
        /// <summary>
        /// Shared by reservations made together; the group-level properties and CancelReservation
        /// select rows by it. A NULL or empty column reads back as an empty string.
        /// </summary>
        public string groupId { get; set; }
        public DateTime reservationDate { get; set; }
        public double depositCheckAmount { get; set; }
        public Beneficiairy createdBy { get; set; }
        public DateTime createdAt { get; set; }
        public Beneficiairy updatedBy { get; set; }
        public DateTime updatedAt { get; set; }
        /// <summary>
        /// Soft-delete flag, stored as "1" or "0"; the public GetAll leaves out rows where it is
        /// set.
        /// </summary>
        public bool delete { get; set; }
        /// <summary>
        /// Maps each stored status code to the French label used by ReservationStatus and
        /// GroupReservationStatusView. Only these three codes have labels. Because it is an
        /// instance field, each object holds its own copy.
        /// </summary>
        public Dictionary<string, string> statuses = new Dictionary<string, string>() { {waitingStatus, "en attente" }, { confirmedStatus, "confirmée" }, { cancelledStatus, "annulée" } };
        /// <summary>
        /// Process-wide cache for get(). reset() replaces it, and objects returned by GetAll are
        /// never added to it.
        /// </summary>
        static List<Reservation> all = new List<Reservation>();
        /// <summary>
        /// Process-wide list of every loaning. CanCancel or HasPriority load it once while it is
        /// empty. reset() does not clear it, so once it is filled, later loanings are not seen.
        /// </summary>
        static List<Loaning> allLoanings = new List<Loaning>();
        /// <summary>
        /// The status codes are static fields, not constants. They are written into SQL text as
        /// literals and are also the keys of statuses.
        /// </summary>
        public static string waitingStatus = "waiting";
        public static string confirmedStatus = "confirmed";
        public static string cancelledStatus = "cancelled";
        public static string lowerStatus = waitingStatus;
        /// <summary>
        /// Sent as the "type" entry only when getObjectData is called with withWsFields.
        /// </summary>
        public string type = "reservation";

        /// <summary>
        /// Leaves every field at its default; LoadFromReader fills the object through an object
        /// initializer.
        /// </summary>
        public Reservation()
        {

        }

        /// <summary>
        /// Loads one row by id through Entity.Load. When no row matches, init is skipped and every
        /// field, id included, keeps its default; the reader is closed either way.
        /// </summary>
        public Reservation(string id) {
            SQLiteDataReader result = Entity.Load(id, tableName, "", "id");
            Reference tmpReference = null;
            string tmpStatus = "";
            // Year 1 is the value kept for any empty date column, and getObjectData writes it back
            // as 0001-01-01.
            DateTime tmpCreatedAt = new DateTime(1, 1, 1, 0, 0, 0);
            DateTime tmpUpdatedAt = new DateTime(1, 1, 1, 0, 0, 0);
            DateTime tmpStartDate = new DateTime(1, 1, 1);
            DateTime tmpEndDate = new DateTime(1, 1, 1);
            DateTime tmpReclaimDate = new DateTime(1, 1, 1);
            DateTime tmpReturnDate = new DateTime(1, 1, 1);
            string tmpGroupId = "";
            DateTime tmpReservationDate = new DateTime(1, 1, 1);
            Beneficiairy tmpCreatedBy = null;
            Beneficiairy tmpUpdatedBy = null;
            Beneficiairy tmpBeneficiary = null;
            FreeLoaningReason tmpFreeLoaningReason = null;
            double tmpPrice = 0;
            double tmpDepositCheckAmount = 0;

            if (result.Read())
            {
                // The linked reference, beneficiaries and free reason are each resolved through
                // that type's static get, using the stored id.
                if (result["reference_id"].ToString() != null && result["reference_id"].ToString() != "") tmpReference = Reference.get(result["reference_id"].ToString());
                if (result["start_date"].ToString() != null && result["start_date"].ToString() != "") {
                    // A date column may hold a date alone or a date with a time. The short pattern
                    // is tried first; if it fails, the full pattern is tried, and a failure there
                    // propagates out of the constructor.
                    try {
                        tmpStartDate = DateTime.ParseExact(result["start_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    } catch (Exception ex) {
                        tmpStartDate = DateTime.ParseExact(result["start_date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                }
                if (result["end_date"].ToString() != null && result["end_date"].ToString() != "") {
                    try {
                        tmpEndDate = DateTime.ParseExact(result["end_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    } catch (Exception ex) {
                        tmpEndDate = DateTime.ParseExact(result["end_date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                }
                if (result["reclaim_date"].ToString() != null && result["reclaim_date"].ToString() != "") {
                    try {
                        tmpReclaimDate = DateTime.ParseExact(result["reclaim_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    } catch (Exception ex) {
                        tmpReclaimDate = DateTime.ParseExact(result["reclaim_date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                }
                if (result["return_date"].ToString() != null && result["return_date"].ToString() != "") {
                    try {
                        tmpReturnDate = DateTime.ParseExact(result["return_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    } catch (Exception ex) {
                        tmpReturnDate = DateTime.ParseExact(result["return_date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                }
                if (result["reservation_date"].ToString() != null && result["reservation_date"].ToString() != "") {
                    try {
                        tmpReservationDate = DateTime.ParseExact(result["reservation_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    } catch (Exception ex) {
                        tmpReservationDate = DateTime.ParseExact(result["reservation_date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                }
                if (result["beneficiary_id"].ToString() != null && result["beneficiary_id"].ToString() != "") tmpBeneficiary = Beneficiairy.get(result["beneficiary_id"].ToString());
                // Checked with IsDBNull rather than by string, so only a SQL NULL leaves the
                // reason unset.
                if (!result.IsDBNull(result.GetOrdinal("free_reason_id"))) tmpFreeLoaningReason = FreeLoaningReason.get(result["free_reason_id"].ToString());
                // Parsed with the en-GB culture, so the dot is the decimal separator whatever the
                // machine's culture; getObjectData writes it the same way.
                tmpPrice = double.Parse(result["price"].ToString(), CultureInfo.CreateSpecificCulture("en-GB"));
                if (result["status"].ToString() != null && result["status"].ToString() != "") tmpStatus = result["status"].ToString();    
                if (result["created_by"].ToString() != null && result["created_by"].ToString() != "") tmpCreatedBy = Beneficiairy.get(result["created_by"].ToString());
                if (result["updated_by"].ToString() != null && result["updated_by"].ToString() != "") tmpUpdatedBy = Beneficiairy.get(result["updated_by"].ToString());
                // Timestamps accept only the full date-and-time pattern; a value without a time
                // makes ParseExact throw.
                if (result["created_at"].ToString() != null && result["created_at"].ToString() != "") tmpCreatedAt = DateTime.ParseExact(result["created_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                if (result["updated_at"].ToString() != null && result["updated_at"].ToString() != "") tmpUpdatedAt = DateTime.ParseExact(result["updated_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                if (result["group_id"].ToString() != null && result["group_id"].ToString() != "") tmpGroupId = result["group_id"].ToString();
                if (result["deposit_check_amount"].ToString() != null && result["deposit_check_amount"].ToString() != "") tmpDepositCheckAmount = double.Parse(result["deposit_check_amount"].ToString());

                init(
                    result["unique_number"].ToString(),
                    tmpReference,
                    tmpStatus,
                    tmpCreatedAt,
                    tmpCreatedBy, 
                    tmpUpdatedAt,
                    tmpUpdatedBy,
                    tmpStartDate,
                    tmpEndDate,
                    tmpReclaimDate,
                    tmpReturnDate,
                    tmpBeneficiary,
                    ref tmpFreeLoaningReason,
                    result["comment"].ToString(),
                    tmpPrice, 
                    int.Parse(result["quantity"].ToString()),
                    tmpGroupId,
                    tmpReservationDate,
                    tmpDepositCheckAmount,
                    result["delete"].ToString() == "1",
                    result["id"].ToString(),
                    result["ws_id"] != null ? result["ws_id"].ToString() : null
                );
            }
            result.Close();
        }

        /// <summary>
        /// Copies every argument onto the object; wsId and id go into fields that Entity declares.
        /// </summary>
        private void init(
            string uniqueNumber, 
            Reference reference, 
            string status, 
            DateTime createdAt,
            Beneficiairy createdBy,
            DateTime updatedAt,
            Beneficiairy updatedBy,
            DateTime startDate, 
            DateTime endDate,
            DateTime reclaimDate,
            DateTime returnDate,
            Beneficiairy beneficiary, 
            ref FreeLoaningReason freeLoaningReason, 
            string comment, 
            double price, 
            int quantity, 
            string groupId,
            DateTime reservationDate,
            double depositCheckAmount,
            bool delete,
            string id, 
            string wsId = null)
        {
            this.uniqueNumber = uniqueNumber;
            this.reference = reference;
            this.status = status;
            this.wsId = wsId;
            this.id = id;
            this.createdBy = createdBy;
            this.createdAt = createdAt;
            this.updatedBy = updatedBy;
            this.updatedAt = updatedAt;
            this.startDate = startDate;
            this.endDate = endDate;
            this.reclaimDate = reclaimDate;
            this.returnDate = returnDate;
            this.beneficiary = beneficiary;
            this.freeLoaningReason = freeLoaningReason;
            this.comment = comment;
            this.price = price;
            this.quantity = quantity;
            this.groupId = groupId;
            this.reservationDate = reservationDate;
            this.depositCheckAmount = depositCheckAmount;
            this.delete = delete;
        }

        /// <summary>
        /// Builds the column-to-value map used to store the object, with every value as text. Dates
        /// are written as yyyy-MM-dd, timestamps as yyyy-MM-dd HH:mm:ss, price and deposit with
        /// en-GB, and delete as "1" or "0". beneficiary and reference are used without null checks
        /// and must be set. Creator, updater and free reason may be null, which gives null values.
        /// </summary>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false) {
            Dictionary<string, string> data = new Dictionary<string, string>() {
                 { "id", this.id },

                { "unique_number", this.uniqueNumber },
                { "beneficiary_id", this.beneficiary.Id },
                { "reference_id", this.reference.Id },
                { "reference_ws_id", this.reference.WsId },
                { "status", this.status },
                { "start_date", this.startDate.ToString("yyyy-MM-dd") },
                { "end_date", this.endDate.ToString("yyyy-MM-dd") },
                { "reclaim_date", this.reclaimDate.ToString("yyyy-MM-dd") },
                { "return_date", this.returnDate.ToString("yyyy-MM-dd") },
                { "reservation_date", this.reservationDate.ToString("yyyy-MM-dd") },
                { "created_by", createdBy != null ? createdBy.Id : null },
                { "created_at", this.createdAt.ToString("yyyy-MM-dd HH:mm:ss") },
                { "updated_by", updatedBy != null ? updatedBy.Id : null},
                { "updated_at", this.updatedAt.ToString("yyyy-MM-dd HH:mm:ss") },
                { "comment", this.comment },
                { "price", this.price.ToString(CultureInfo.CreateSpecificCulture("en-GB")) },
                { "free_reason_id", freeLoaningReason != null ? freeLoaningReason.Id : null },
                { "quantity", quantity.ToString() },
                { "group_id", null },
                { "deposit_check_amount" , depositCheckAmount.ToString(CultureInfo.CreateSpecificCulture("en-GB")) },
                { "delete", this.delete ? "1" : "0" }
            };
            // The extra keys carry the remote identifier (WsId) of each linked object and the type
            // marker. Without the flag, the map holds only local columns.
            if (withWsFields) {
                data.Add("type", this.type);
                data.Add("beneficiary_ws_id", this.beneficiary.WsId);
                data.Add("created_by_ws_id", createdBy != null ? createdBy.WsId : null);
                data.Add("updated_by_ws_id", updatedBy != null ? updatedBy.WsId : null);
                data.Add("free_reason_ws_id", freeLoaningReason != null ? freeLoaningReason.WsId : null);
                data.Add("group_ws_id", null);
                data.Add("ws_id", this.WsId);
            }
            return data;
        }

        /// <summary>
        /// Builds a Reservation from the current row of a reader that the caller has already
        /// advanced. It neither reads further nor closes the reader, so the caller drives the loop.
        /// Parsing follows the same rules as the id constructor.
        /// </summary>
        public static Reservation LoadFromReader(SQLiteDataReader reader, Beneficiairy benef = null)
        {
            Reference tmpReference = null;
            string tmpStatus = "";
            DateTime tmpCreatedAt = new DateTime(1, 1, 1, 0, 0, 0);
            DateTime tmpUpdatedAt = new DateTime(1, 1, 1, 0, 0, 0);
            DateTime tmpStartDate = new DateTime(1, 1, 1);
            DateTime tmpEndDate = new DateTime(1, 1, 1);
            DateTime tmpReclaimDate = new DateTime(1, 1, 1);
            DateTime tmpReturnDate = new DateTime(1, 1, 1);
            Beneficiairy tmpCreatedBy = null;
            Beneficiairy tmpUpdatedBy = null;
            Beneficiairy tmpBeneficiary = null;
            FreeLoaningReason tmpFreeLoaningReason = null;
            Double tmpPrice = 0;
            string tmpGroupId = "";
            DateTime tmpReservationDate = new DateTime(1, 1, 1);
            double tmpDepositCheckAmount = 0;

            if (reader["reference_id"].ToString() != null && reader["reference_id"].ToString() != "") tmpReference = Reference.get(reader["reference_id"].ToString());
            if (reader["created_at"].ToString() != null && reader["created_at"].ToString() != "") tmpCreatedAt = DateTime.ParseExact(reader["created_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (reader["updated_at"].ToString() != null && reader["updated_at"].ToString() != "") tmpUpdatedAt = DateTime.ParseExact(reader["updated_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (reader["start_date"].ToString() != null && reader["start_date"].ToString() != "")
            {
                try
                {
                    tmpStartDate = DateTime.ParseExact(reader["start_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    tmpStartDate = DateTime.ParseExact(reader["start_date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
            }
            if (reader["end_date"].ToString() != null && reader["end_date"].ToString() != "")
            {
                try
                {
                    tmpEndDate = DateTime.ParseExact(reader["end_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    tmpEndDate = DateTime.ParseExact(reader["end_date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
            }
            if (reader["reclaim_date"].ToString() != null && reader["reclaim_date"].ToString() != "")
            {
                try
                {
                    tmpReclaimDate = DateTime.ParseExact(reader["reclaim_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    tmpReclaimDate = DateTime.ParseExact(reader["reclaim_date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
            }
            if (reader["return_date"].ToString() != null && reader["return_date"].ToString() != "")
            {
                try
                {
                    tmpReturnDate = DateTime.ParseExact(reader["return_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    tmpReturnDate = DateTime.ParseExact(reader["return_date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
            }
            if (reader["reservation_date"].ToString() != null && reader["reservation_date"].ToString() != "") {
                try {
                    tmpReservationDate = DateTime.ParseExact(reader["reservation_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                } catch (Exception ex) {
                    tmpReservationDate = DateTime.ParseExact(reader["reservation_date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
            }
            if (reader["created_by"].ToString() != null && reader["created_by"].ToString() != "") tmpCreatedBy = Beneficiairy.get(reader["created_by"].ToString());
            if (reader["updated_by"].ToString() != null && reader["updated_by"].ToString() != "") tmpUpdatedBy = Beneficiairy.get(reader["updated_by"].ToString());
            // A beneficiary passed as benef is used as is, and beneficiary_id is not looked up.
            // With no benef and an empty column, the beneficiary stays null.
            if (benef == null && reader["beneficiary_id"].ToString() != null && reader["beneficiary_id"].ToString() != "") tmpBeneficiary = Beneficiairy.get(reader["beneficiary_id"].ToString());
            else tmpBeneficiary = benef;
            if (!reader.IsDBNull(reader.GetOrdinal("free_reason_id"))) tmpFreeLoaningReason = FreeLoaningReason.get(reader["free_reason_id"].ToString());
            // Parsed with en-GB, as in the id constructor and as getObjectData writes it.
            tmpPrice = Double.Parse(reader["price"].ToString(), CultureInfo.CreateSpecificCulture("en-GB"));
            if (reader["status"].ToString() != null && reader["status"].ToString() != "") tmpStatus = reader["status"].ToString();
            if (reader["group_id"].ToString() != null && reader["group_id"].ToString() != "") tmpGroupId = reader["group_id"].ToString();
            if (reader["deposit_check_amount"].ToString() != null && reader["deposit_check_amount"].ToString() != "") tmpDepositCheckAmount = double.Parse(reader["deposit_check_amount"].ToString());

            // Uses an object initializer, so init is skipped and statuses and type keep their
            // field initializers.
            return new Reservation()
            {
                uniqueNumber = reader["unique_number"].ToString(),
                reference = tmpReference,
                status = tmpStatus, 
                delete = (reader["delete"].ToString() == "1"),
                createdAt = tmpCreatedAt,
                createdBy = tmpCreatedBy,
                updatedAt = tmpUpdatedAt,
                updatedBy = tmpUpdatedBy,
                startDate = tmpStartDate,
                endDate = tmpEndDate,
                reclaimDate = tmpReclaimDate,
                returnDate = tmpReturnDate,
                beneficiary = tmpBeneficiary,
                freeLoaningReason = tmpFreeLoaningReason,
                comment = reader["comment"].ToString(),
                price = tmpPrice,
                quantity = int.Parse(reader["quantity"].ToString()),
                groupId = tmpGroupId,
                reservationDate = tmpReservationDate,
                depositCheckAmount = tmpDepositCheckAmount,
                Id = reader["id"].ToString(),
                wsId = (reader["ws_id"] != null ? reader["ws_id"].ToString() : null)
            };
        }

        /// <summary>
        /// Stamps createdAt with local time when id is "-1", and updatedAt otherwise, then lets
        /// Entity store the row. Because this hides Entity.Save rather than overriding it, a call
        /// through an Entity-typed variable skips the stamping.
        /// </summary>
        public new bool Save(SQLiteTransaction tr = null) {
            if(id == "-1")
                createdAt = DateTime.Now;
            else
                updatedAt = DateTime.Now;


            return base.Save(tr);
        }

        /// <summary>
        /// Override that gives Entity the backtick-quoted table name.
        /// </summary>
        public override string TableName
        {
            get { return tableName; }
        }

        /// <summary>
        /// Joins "R-", the first four hex characters of a new GUID in upper case, "-", and the
        /// absolute value of Entity.ConvertDateToTimestamp for now. Two calls that get the same
        /// timestamp differ only in the four GUID characters.
        /// </summary>
        public static String GetUniqueNumber()
        {
            return "R-" + Guid.NewGuid().ToString().Substring(0, 4).ToUpper() + "-" + Math.Abs(Entity.ConvertDateToTimestamp(DateTime.Now));
        }

        /// <summary>
        /// Public entry point that always leaves out soft-deleted rows by adding `delete` = 0,
        /// joined with AND when a condition is given. condition and tableJoin go into the SQL text
        /// verbatim, so any values in them must already be quoted.
        /// </summary>
        public static List<Reservation> GetAll(string condition = "", string tableJoin = "", bool isByGroup = false)
        {
            if (condition != "")
                condition += " AND `delete` = 0 ";
            else
                condition += " `delete` = 0 ";

            return GetAllSyncro(condition, tableJoin, isByGroup);
        }

        private static List<Reservation> GetAll(string condition, Dictionary<string, object> parameters)
        {
            return GetAllSyncro(condition + " AND `delete` = 0 ", "", false, parameters);
        }

        /// <summary>
        /// Unlike GetAll, adds no delete filter, so soft-deleted rows are returned too.
        /// </summary>
        public static List<Reservation> GetAllSyncro(string condition = "", string tableJoin = "", bool isByGroup = false) {
            return GetAllSyncro(condition, tableJoin, isByGroup, null);
        }

        /// <summary>
        /// Assembles SELECT * FROM reservations, then tableJoin, then WHERE condition, then GROUP
        /// BY group_id when isByGroup is set. With grouping, SQLite returns one row per group_id
        /// value, taking the other columns from one row of that group. Each row goes through
        /// LoadFromReader.
        /// </summary>
        private static List<Reservation> GetAllSyncro(string condition, string tableJoin, bool isByGroup, Dictionary<string, object> parameters) {
            List<Reservation> tmpList = new List<Reservation>();
            tmpList.Clear();
            Reservation tmpReservation;
            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT * FROM `reservations` " + tableJoin;
            if (condition != "")
                cmd.CommandText += " WHERE " + condition;

            if (isByGroup)
                cmd.CommandText += " GROUP BY `group_id`";

            if (parameters != null)
            {
                cmd.Parameters.Clear();
                foreach (KeyValuePair<string, object> parameter in parameters)
                    cmd.Parameters.AddWithValue(parameter.Key, parameter.Value);
            }

            try
            {
                SQLiteDataReader result = cmd.ExecuteReader();
                while (result.Read())
                {
                    tmpReservation = LoadFromReader(result);
                    tmpList.Add(tmpReservation);
                }
                result.Close();
            }
            catch (SQLiteException ex) {
                MessageBox.Show(ex.Message);
            }

            return tmpList;
        }

        /// <summary>
        /// A reservation starting now or later can always be cancelled; an earlier one only when no
        /// loaning refers to its id.
        /// </summary>
        public bool CanCancel()
        {
            if (startDate >= DateTime.Now)
                return true;
            // Fills the shared loaning cache on first use only; later calls reuse that list.
            if (allLoanings.Count == 0)
                allLoanings = Loaning.GetAll("", "");
            return allLoanings.Where(loaning => loaning.reservation.Id == Id).ToList().Count == 0; 
        }

        /// <summary>
        /// Only the exact Reservation type can compare equal; a derived type returns false even
        /// with the same data.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if(obj == this)
                return true;

            if (obj.GetType() != typeof(Reservation))
                return false;

            return Equals((Reservation)obj);
        }

        /// <summary>
        /// Reference equality is checked first, since == is not overloaded here. If either side has
        /// id "-1", equality rests on the reference's reference value, the beneficiary id and
        /// startDate, and any null gives false. Otherwise the ids must also match, and reference
        /// and beneficiary must be non-null on both sides.
        /// </summary>
        public bool Equals(Reservation other)
        {
            if (other == null) return false;
            if (other == this) return true;

            if (this.id == "-1" || other.Id == "-1")
                return (other.reference != null && this.reference != null
                     && other.reference.reference == this.reference.reference
                     && other.beneficiary != null && this.beneficiary != null && other.beneficiary.Id == this.beneficiary.Id
                     && other.startDate == this.startDate);

            return (other.Id == this.id && other.reference.reference == this.reference.reference
                 && other.beneficiary.Id == this.beneficiary.Id && other.startDate == this.startDate);
        }

        /// <summary>
        /// In group mode, loads every non-deleted, non-cancelled row with this groupId and saves
        /// each one as cancelled; otherwise only this object. Group-mode rows are fresh instances,
        /// so this object's status is not changed in memory. Save results are not checked, and true
        /// is always returned.
        /// </summary>
        public bool CancelReservation(bool isByGroup = false)
        {
            List<Reservation> reservations = new List<Reservation>();
            if (isByGroup)
                reservations = GetAll("`group_id` = @groupId AND `status` != '" + cancelledStatus + "'", new Dictionary<string, object> { { "@groupId", groupId } });
            else
                reservations.Add(this);

            foreach (Reservation reservation in reservations)
            {
                reservation.status = cancelledStatus;
                reservation.Save();
            }

            return true;
        }

        /// <summary>
        /// Asks the current session whether the RESERVATIONS right is granted.
        /// </summary>
        public bool CanAccessReservations
        {
            get
            {
               return CurrentSession.getInstance().isAuthorized("RESERVATIONS");
            }
        }

        /// <summary>
        /// Returns the cached instance for id, or loads it through the id constructor and caches
        /// it. An id with no row still yields, and caches, an object with default fields.
        /// </summary>
        public static new Reservation get(string id)
        {
            Reservation tmpReservation =  all.Where(b => b.id == id).ElementAtOrDefault(0);
            if(tmpReservation == null)
            {
                tmpReservation = new Reservation(id);
                all.Add(tmpReservation);
            }

            return tmpReservation;
        }

        /// <summary>
        /// Empties the get cache, so later get calls reload from the database; allLoanings is left
        /// untouched.
        /// </summary>
        public static new void reset()
        {
            all = new List<Reservation>();
        }

        /// <summary>
        /// Sums the hash codes of reference, beneficiary, startDate and Id, using 0 for a null
        /// reference or beneficiary; Id must not be null.
        /// </summary>
        public override int GetHashCode()
        {
            return (this.reference != null ? this.reference.GetHashCode() : 0) + (this.beneficiary != null ? this.beneficiary.GetHashCode() : 0) + this.startDate.GetHashCode() + this.Id.GetHashCode();
        }


        #region ReservationTab
        /// <summary>
        /// This and the next two properties read the beneficiary without a null check, so
        /// beneficiary must be set.
        /// </summary>
        public string BeneficiaryMatriculeView {
            get {
                return beneficiary.matricule;
            }
        }

        public string BeneficiaryLastnameView {
            get {
                return this.beneficiary.lastname;
            }
        }

        public string BeneficiaryFirstnameView {
            get {
                return this.beneficiary.firstname;
            }
        }

        /// <summary>
        /// Gives "M - L F" from matricule M, last name L and first name F, or just "L F" when the
        /// matricule is null or empty.
        /// </summary>
        public string BeneficiaryView
        {
            get
            {
                return (!string.IsNullOrEmpty(BeneficiaryMatriculeView) ? BeneficiaryMatriculeView + " - " : "") + BeneficiaryLastnameView + " " + BeneficiaryFirstnameView;
            }
        }

        /// <summary>
        /// reference itself must not be null; only a missing category gives an empty string.
        /// </summary>
        public string CategoryCopyView {
            get {
                if (reference.category == null)
                    return "";

                return this.reference.category.name;
            }
        }

        /// <summary>
        /// Returns the status label with its first character in upper case; for example, waiting
        /// gives "En attente". An unknown status gives an empty string.
        /// </summary>
        public string ReservationStatus {
            get {
                if(statuses.ContainsKey(this.status))
                    return this.statuses[this.status].First().ToString().ToUpper() + this.statuses[this.status].Substring(1);

                return "";
            }
        }

        /// <summary>
        /// Combines the statuses of the group's non-deleted, non-cancelled rows. None left gives
        /// cancelled, a single distinct status gives that status, a mix that contains waiting gives
        /// waiting, and any other mix gives confirmed. For example, {confirmed, waiting} yields
        /// waiting.
        /// </summary>
        public string GroupReservationStatus {
            get {
                List<string> distinctList = GetAll("`group_id` = @groupId AND `status` != '" + cancelledStatus + "'", new Dictionary<string, object> { { "@groupId", groupId } }).Select(tmpReservation => tmpReservation.status).Distinct().ToList();
                if (distinctList.Count == 0)
                    return cancelledStatus;
                else if(distinctList.Count == 1)
                    return distinctList[0];
                else if (distinctList.Contains(waitingStatus))
                    return waitingStatus;

                return confirmedStatus;
            }
        }

        /// <summary>
        /// Looks up the label by indexing statuses directly, so a group status outside the three
        /// codes, such as an empty string, makes the indexer throw KeyNotFoundException.
        /// </summary>
        public string GroupReservationStatusView
        {
            get
            {
                string status = GroupReservationStatus;
                return this.statuses[status].First().ToString().ToUpper() + this.statuses[status].Substring(1);
            }
        }

        /// <summary>
        /// Reads reference and its medium without null checks.
        /// </summary>
        public string MediumCopyView {
            get {
                return this.reference.medium.name;
            }
        }

        public string ReferenceCopy {
            get {
                if (reference == null)
                    return "";

                return reference.ReferenceView;
            }
        }

        /// <summary>
        /// The setter is empty, so assignments are dropped and the value always comes from the
        /// reference.
        /// </summary>
        public string NameCopy {
            get {
                if (reference == null)
                    return "";

                return reference.NameView;
            }

            set {
            }
        }

        /// <summary>
        /// Bindable wrapper over the quantity field.
        /// </summary>
        public int Quantity {
            get {
                return quantity;
            }
            set {
                this.quantity = value;
            }
        }

        /// <summary>
        /// The getter returns Loaning.ComputeLoaningOrReservationPrice for this object, not the
        /// stored price. The setter writes the stored price, so a value read back can differ from
        /// the one set.
        /// </summary>
        public new double Price {
            get {
                return Loaning.ComputeLoaningOrReservationPrice(this);
            }
            set {
                this.price = value;
            }
        }

        /// <summary>
        /// Formatted as currency in the current culture.
        /// </summary>
        public string PriceView {
            get {
                return Price.ToString("C");
            }
        }

        /// <summary>
        /// Computed unit price times quantity; for example, a unit price of 2.5 and a quantity of 3
        /// give 7.5. Each read computes the price again.
        /// </summary>
        public double TotalPrice {
            get {
                return Loaning.ComputeLoaningOrReservationPrice(this)*this.quantity;
            }
        }

        public string TotalPriceView {
            get {
                return TotalPrice.ToString("C");
            }
        }

        /// <summary>
        /// Adds up TotalPrice for every non-deleted row in the group, including cancelled ones,
        /// since no status filter is applied. Each row triggers its own price computation.
        /// </summary>
        public string GroupTotalPriceView {
            get {
                double tmpPrice = 0;
                List<Reservation> reservations = GetAll("`group_id` = @groupId", new Dictionary<string, object> { { "@groupId", groupId } });
                foreach (Reservation tmpReservation in reservations) {
                    tmpPrice += tmpReservation.TotalPrice;
                }

                return tmpPrice.ToString("C");
            }
        }

        /// <summary>
        /// Display dates use the day/month/year pattern. The "/" in the pattern becomes the current
        /// culture's date separator, and an unset date shows as 01/01/0001.
        /// </summary>
        public string EndDateView {
            get {
                return this.endDate.ToString("dd/MM/yyyy");
            }
        }

        public string StartDateView {
            get {
                return this.startDate.ToString("dd/MM/yyyy");
            }
        }

        public string ReclaimDateView {
            get {
                return this.reclaimDate.ToString("dd/MM/yyyy");
            }
        }

        public string ReturnDateView {
            get {
                return this.returnDate.ToString("dd/MM/yyyy");
            }
        }

        /// <summary>
        /// The stored price turned into text with the current culture, not the computed Price.
        /// </summary>
        public string DurationPrice {
            get {
                return price + "";
            }
        }

        public string DurationPriceView {
            get {
                return price.ToString("C");
            }
        }

        /// <summary>
        /// Total quantity held by other waiting, non-deleted reservations of the same reference
        /// that were created before this one and whose reclaim-to-return window overlaps this one.
        /// Two windows overlap when the other's reclaim or return date lies inside this window, or
        /// this reclaimDate lies inside the other's. For example, a window from the 10th to the
        /// 15th matches one from the 5th to the 12th through its return date. Dates are compared as
        /// yyyy-MM-dd text.
        /// </summary>
        public int ReferenceNumberReserved
        {
            get
            {
                return GetAll(" `id` != @id AND `status` = '" + waitingStatus + "' " +
                    "AND ((`reclaim_date` BETWEEN '" + reclaimDate.ToString("yyyy-MM-dd") +
                    "' AND '" + returnDate.ToString("yyyy-MM-dd") + "') OR " +
                    "(`return_date` BETWEEN '" + reclaimDate.ToString("yyyy-MM-dd") +
                    "' AND '" + returnDate.ToString("yyyy-MM-dd") + "') OR (@reclaimDate BETWEEN `reclaim_date` AND `return_date`)) AND `created_at` < '" + createdAt.ToString("yyyy-MM-dd HH:mm:ss") + "' " +
                    "AND `reference_id` = @referenceId", new Dictionary<string, object> { { "@id", Id }, { "@referenceId", reference.Id }, { "@reclaimDate", reclaimDate.ToString("yyyy-MM-dd") } }).Select(reservation => reservation.quantity).Sum();
            }
        }

        /// <summary>
        /// Queue position among waiting reservations for the same reference whose window overlaps
        /// this one's and that were created earlier. Each earlier group
        /// counts once, and the result starts at 1. Returns 0 when this is not waiting or starts
        /// before today.
        /// </summary>
        public int PriorityNumber
        {
            get
            {
                // Uses the same filter as ReferenceNumberReserved, but counts distinct groupId
                // values instead of summing quantities. For example, three earlier matching rows
                // in two groups give priority 3.
                if (this.status == waitingStatus && DateTime.Compare(startDate, DateTime.Today) >= 0)
                {
                    return GetAll(" `id` != @id AND `status` = '" + waitingStatus + "' " +
                        "AND ((`reclaim_date` BETWEEN '" + reclaimDate.ToString("yyyy-MM-dd") +
                        "' AND '" + returnDate.ToString("yyyy-MM-dd") + "') OR " +
                        "(`return_date` BETWEEN '" + reclaimDate.ToString("yyyy-MM-dd") +
                        "' AND '" + returnDate.ToString("yyyy-MM-dd") + "') OR (@reclaimDate BETWEEN `reclaim_date` AND `return_date`)) AND `created_at` < '" + createdAt.ToString("yyyy-MM-dd HH:mm:ss") + "' AND " +
                        "`reference_id` = @referenceId", new Dictionary<string, object> { { "@id", Id }, { "@referenceId", reference.Id }, { "@reclaimDate", reclaimDate.ToString("yyyy-MM-dd") } })
                    .Select(reservation => reservation.groupId).Distinct().Count() + 1;
                }

                return 0;
            }
        }

        /// <summary>
        /// Shows "-" for priority 0.
        /// </summary>
        public string PriorityNumberView
        {
            get
            {
                int priority = PriorityNumber;
                if (priority == 0)
                    return "-";
                else
                    return priority.ToString();
            }
        }

        /// <summary>
        /// True only for a waiting reservation whose quantity fits within the reference's copies,
        /// and for which enough copies are free to cover both it and earlier overlapping waiting
        /// reservations. For example, 3 free copies with 2 already reserved earlier allow a
        /// quantity of 1 but not 2.
        /// </summary>
        public bool HasPriority
        {
            get
            {
                if (reference != null && reclaimDate != null && returnDate != null)
                {
                    if (this.status == waitingStatus)
                    {
                        // A request for more units than the reference has copies returns false
                        // before any query.
                        if (quantity > reference.copies.Count)
                            return false;

                        int referenceNumberReserved = ReferenceNumberReserved;
                        if(allLoanings.Count == 0)
                            allLoanings = Loaning.GetAll("", "");
                        CurrentSession currentSession = CurrentSession.getInstance();
                        // The condition passed matches loanings whose span contains this
                        // reclaimDate or returnDate. That span runs from reclaim_date to
                        // expected_return_date plus the session's reloaning day count. The copies
                        // returned are the ones counted as free for this window.
                        List<Copy> copies = reference.GetReferenceCopiesNotRent("(('" + reclaimDate.ToString("yyyy-MM-dd") +
                                        "' BETWEEN `loanings`.`reclaim_date` AND DATE(`loanings`.`expected_return_date`, '+" + currentSession.reloaningPeriodDaysNumber.value + " day')) OR " +
                                        "('" + returnDate.ToString("yyyy-MM-dd") + "' BETWEEN `loanings`.`reclaim_date` AND DATE(`loanings`.`expected_return_date`, '+" + currentSession.reloaningPeriodDaysNumber.value + " day')))");
                        
                        // Free copies must cover both what earlier reservations hold and this
                        // quantity; equality is enough.
                        if (copies.Count >= referenceNumberReserved + quantity)
                            return true;
                    }
                }

                return false;
            }
        }

        public string HasPriorityView
        {
            get
            {
                if (!HasPriority)
                    return "Non";
                else
                    return "Oui";
            }
        }

        public int CopyNumberByGroup
        {
            get
            {
                // Sums quantity over every non-deleted row in the group, whatever its status.
                return GetAll("`group_id` = @groupId", new Dictionary<string, object> { { "@groupId", groupId } }).Sum(reservation => reservation.quantity);
            }
        }

        public List<Reference> GroupReferences
        {
            get
            {
                // One entry per group row, in query order, so a reference repeated in the group
                // appears more than once.
                return GetAll("`group_id` = @groupId", new Dictionary<string, object> { { "@groupId", groupId } }).Select(tmpReservation => tmpReservation.reference).ToList();
            }
        }

        /// <summary>
        /// Only a cancelled reservation cannot be printed.
        /// </summary>
        public bool CanPrint()
        {
            return this.status != cancelledStatus;
        }

        /// <summary>
        /// Every reservation in scope (this one alone, or all non-deleted rows of the group) must
        /// be waiting and start today or later. An empty group gives true.
        /// </summary>
        public bool CanBeConfirmed(bool isByGroup = false) {
            List<Reservation> reservations = new List<Reservation>();
            if (isByGroup)
                reservations = GetAll("`group_id` = @groupId", new Dictionary<string, object> { { "@groupId", groupId } });
            else
                reservations.Add(this);
            foreach (Reservation reservation in reservations) {
                if (reservation.status != waitingStatus || reservation.startDate < DateTime.Today)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Applies exactly the same rule as CanBeConfirmed.
        /// </summary>
        public bool CanBeCancelled(bool isByGroup = false) {
            List<Reservation> reservations = new List<Reservation>();
            if (isByGroup)
                reservations = GetAll("`group_id` = @groupId", new Dictionary<string, object> { { "@groupId", groupId } });
            else
                reservations.Add(this);
            foreach (Reservation reservation in reservations) {
                if (reservation.status != waitingStatus || reservation.startDate < DateTime.Today)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Checks whether one reservation can be confirmed and may ask the user. It returns false
        /// when no copy is free in this window, using the same loaning-span condition as
        /// HasPriority. It also returns false when the reservation lacks priority and the user
        /// answers No, or when fewer copies are free than requested and the user declines.
        /// Otherwise it returns true.
        /// </summary>
        public bool CanConfirmReservationsGroup()
        {
            List<Reservation> reservations = new List<Reservation>();
            
            string reclaimDate = this.reclaimDate.ToString("yyyy-MM-dd");
            string returnDate = this.returnDate.ToString("yyyy-MM-dd");
            CurrentSession currentSession = CurrentSession.getInstance();
            List<Copy> copies = reference.GetReferenceCopiesNotRent("(('" + reclaimDate +
                "' BETWEEN `loanings`.`reclaim_date` AND DATE(`loanings`.`expected_return_date`, '+" + currentSession.reloaningPeriodDaysNumber.value + " day')) OR " +
                "('" + returnDate + "' BETWEEN `loanings`.`reclaim_date` AND DATE(`loanings`.`expected_return_date`, '+" + currentSession.reloaningPeriodDaysNumber.value + " day')))");
            if (copies.Count == 0)
                return false;

            if (!HasPriority && System.Windows.Forms.MessageBox.Show("La réservation pour la référence '" + reference.NameView + "' n'est pas prioritaire. Souhaitez-vous tout de même la confirmer ?", "Attention", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.No)
                return false;

            // The second message states the number of free copies, not the requested quantity.
            int quantity = this.quantity;
            if (copies.Count < quantity)
            {
                quantity = copies.Count;
                if (System.Windows.Forms.MessageBox.Show("Seulement " + quantity + " exemplaire(s) disponible(s) pour la référence '" + reference.NameView + "'. Souhaitez-vous confirmer la réservation ? ", "Attention", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.No)
                    return false;
            }                
            
            return true;
        }
        #endregion

        /// <summary>
        /// Returns waiting reservations whose reclaim date is before a cutoff and that no loaning
        /// refers to, kept only when HasPriority holds. The cutoff is now plus the session's hours
        /// setting (0 when empty), cut to yyyy-MM-dd. For example, 48 hours moves it two days
        /// ahead, and the strict &lt; leaves out reservations reclaimed on that day. HasPriority
        /// runs several queries for each row.
        /// </summary>
        public static List<Reservation> GetPriorities()
        {
            CurrentSession currentSession = CurrentSession.getInstance();
            return GetAll("`status` = '" + waitingStatus + "' AND " +
                "`reclaim_date` < '" + DateTime.Now.AddHours(currentSession.loaningsCallingAgainNumberHours.value != "" ? double.Parse(currentSession.loaningsCallingAgainNumberHours.value) : 0).ToString("yyyy-MM-dd") +
                "' AND NOT EXISTS (SELECT 'a' FROM `loanings` WHERE `loanings`.`reservation_id` = `reservations`.`id`)")
                .Where(reservation => reservation.HasPriority).ToList();
        }

        /// <summary>
        /// Narrows reservationsRes by the beneficiary text chosen in the box, split on '|'. Three
        /// parts are read as matricule, last name and first name; otherwise the first two parts are
        /// last name and first name. Each part is trimmed, and an empty part skips its filter. With
        /// a selection, reservationsRes must be non-null and the text must split into at least two
        /// parts; with no selection the list is returned unchanged.
        /// </summary>
        public static List<Reservation> GetAutoCompleteRestrictions(WpfControls.AutoCompleteTextBox beneficiairiesAutoComplete, List<Reservation> reservationsRes = null)
        {
            object selectedItem = beneficiairiesAutoComplete.SelectedItem;
            if (selectedItem != null && selectedItem.ToString() != "")
            {
                string[] beneficiairySplit = selectedItem.ToString().Split('|');
                // For example, "M | L | " keeps rows whose beneficiary has matricule M and last
                // name L, with no first-name filter.
                if (beneficiairySplit.Count() == 3)
                {
                    if (beneficiairySplit[0].Trim() != "")
                        reservationsRes = reservationsRes.Where(b => b.beneficiary.matricule == beneficiairySplit[0].Trim()).ToList();
                    if (beneficiairySplit[1].Trim() != "")
                        reservationsRes = reservationsRes.Where(b => b.beneficiary.lastname == beneficiairySplit[1].Trim()).ToList();
                    if (beneficiairySplit[2].Trim() != "")
                        reservationsRes = reservationsRes.Where(b => b.beneficiary.firstname == beneficiairySplit[2].Trim()).ToList();
                }
                else
                {
                    if (beneficiairySplit[0].Trim() != "")
                        reservationsRes = reservationsRes.Where(b => b.beneficiary.lastname == beneficiairySplit[0].Trim()).ToList();
                    if (beneficiairySplit[1].Trim() != "")
                        reservationsRes = reservationsRes.Where(b => b.beneficiary.firstname == beneficiairySplit[1].Trim()).ToList();
                }
            }
            return reservationsRes;
        }

      

        /// <summary>
        /// Computes a loan end date from the duration type of the copy's medium. Type "1" adds
        /// durationNumber days to now, "2" adds that many 7-day weeks and "3" that many 30-day
        /// spans, keeping the current time of day. Type "4" lines up with the medium's start and
        /// end weekdays and returns midnight of the result day. Any other type throws.
        /// </summary>
        public static DateTime ComputeLoaningEndDate(Copy copy, long durationNumber)
        {
            DateTime today = DateTime.Now;
            if (copy.reference.medium.durationType.Id == "1")
                return today.AddDays(durationNumber);
            else if (copy.reference.medium.durationType.Id == "2")
                return today.AddDays(durationNumber * 7);
            else if (copy.reference.medium.durationType.Id == "3")
                return today.AddDays(durationNumber * 30);
            else if (copy.reference.medium.durationType.Id == "4")
            {
                // Weekday numbers follow DayOfWeek, where Sunday is 0 and Saturday is 6.
                int duration = 0;
                int startDay = (int)copy.reference.medium.startDay;
                int endDay = (int)copy.reference.medium.endDay;
                int todayDay = (int)today.DayOfWeek;
                // With a single turnover weekday, the first period runs up to its next occurrence
                // and each further period adds a week. For example, start day 3 and today 1 give 2
                // days, plus 7 for a second period, so 9; today 5 gives 7 - 2 = 5 days. When today
                // is the start day, the result is durationNumber full weeks.
                if (startDay == endDay)
                {
                    if (todayDay != startDay)
                    {
                        if (todayDay > startDay)
                            duration = 7 - Math.Abs(todayDay - startDay);
                        else
                            duration = Math.Abs(todayDay - startDay);

                        duration += (int)((durationNumber - 1) * 7);                        
                    }
                    else                        
                        duration += (int)(durationNumber * 7);
                }
                else
                {
                    // With two turnover weekdays, each pair of periods is a full week. An odd
                    // count adds the stretch to the next turnover: start to end when today lies in
                    // [startDay, endDay), otherwise the other side of the week.
                    duration = (int)(7 * Math.Floor(durationNumber / 2d));
                    if ((durationNumber % 2) > 0)
                    {
                        if (todayDay >= startDay && todayDay < endDay)
                            duration += Math.Abs(endDay - startDay);
                        else
                            duration += (7 - Math.Abs(endDay - startDay));
                    }

                    // When today is neither turnover day, the days already past since the last
                    // turnover are removed. For example, start 1, end 4, today 2 and one period
                    // give 0 + 3 - 1 = 2 days, landing on day 4.
                    if(todayDay != startDay && todayDay != endDay)
                    {
                        if (todayDay >= startDay && todayDay < endDay)
                            duration -= Math.Abs(todayDay - startDay);
                        else if (endDay > todayDay)
                            duration -= (7 - Math.Abs(endDay - todayDay));
                        else
                            duration -= Math.Abs(endDay - todayDay);
                    }
                }

                return new DateTime(today.Year, today.Month, today.Day).AddDays(duration);
            }
            else
                throw new Exception("Impossible de calculer la date de fin.");
        }

        /// <summary>
        /// Returns the price of a sale, loaning or reservation. A sale returns its TotalPrice. A
        /// loaning or reservation with a free reason whose id is not "-1" costs 0. Otherwise the
        /// Operation rows tied to the entity and type are summed as durationAmount times
        /// durationNumber; for example, 2.0 × 3 plus 1.5 × 2 gives 9. With no such rows, the stored
        /// price is used.
        /// </summary>
        public static double ComputeLoaningOrReservationPrice(Entity entity)
        {
            Sale sale = entity as Sale;
            Loaning loaning = null;
            Reservation reservation = null;
            string operationType = "";
            bool isFree = false;

            if (sale != null)
                return sale.TotalPrice;
            if((loaning = entity as Loaning) != null)
            {
                operationType = "loaning";
                isFree = loaning.freeLoaningReason != null && loaning.freeLoaningReason.Id != "-1";
            }
            else if ((reservation = entity as Reservation) != null)
            {
                operationType = "reservation";
                isFree = reservation.freeLoaningReason != null && reservation.freeLoaningReason.Id != "-1";
            }

            double tmpPrice = 0;
            if (!isFree)
            {
                // The entity id goes into the SQL text as a quoted literal. For any other Entity
                // type operationType stays empty, and with no matching operations the result is 0.
                List<Operation> operations = Operation.GetAll("`out_id` = '" + entity.Id + "' AND `operation_type` = '" + operationType + "'");
                if (operations.Count > 0)
                    tmpPrice = operations.Sum(operation => operation.durationAmount * operation.durationNumber);
                else if (loaning != null)
                    tmpPrice = loaning.price;
                else if (reservation != null)
                    tmpPrice = reservation.price;
            }

            return tmpPrice;
        }
    }
}
