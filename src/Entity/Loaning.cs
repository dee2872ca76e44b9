/*
 * Maps rows of the local SQLite `loanings` table to loans of a copy to a beneficiary, with their
 * checks, dates, price and reasons, and writes them back. A loan comes in through the id
 * constructor, which reads one row, or through LoadFromReader, which reads the current row of a
 * shared reader. Both parse date columns as "yyyy-MM-dd" with a time-stamped fallback and resolve
 * linked entities through those entities' static get methods. getObjectData turns a loan back into
 * column strings, and adds remote ids when asked. A static list caches loans by id for get and
 * replace; Save and the delete methods also act on the loan's checks, and the many properties
 * format values for display or compute status, delay, price and end dates.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Windows;
using WpfControls;

namespace Mediatheque.Entity
{
    /// <summary>
    /// The fields id, wsId and dateUpdate, the members dbInstance and Entity.Load, and the base
    /// Save, Delete and LogicalDelete used below are not declared in this class and come from
    /// elsewhere, mainly the Entity base.
    /// </summary>
    public class Loaning : Entity
    {

        /// <summary>
        /// The name keeps its backquotes so it can go into SQL text as is, both in the FROM clause
        /// of GetAllSyncro and through the TableName override.
        /// </summary>
        protected const string tableName = "`loanings`";
        /// <summary>
        /// This value is sent as the "type" entry only when getObjectData is called with
        /// withWsFields set to true.
        /// </summary>
        public String type = "loaning";
        public Beneficiairy tenant { get; set; }
        public DateTime startDate { get; set; }
        public DateTime endDate { get; set; }
        public DateTime reclaimDate { get; set; }
        public DateTime expectedReturnDate { get; set; }
        /// <summary>
        /// A return date equal to defaultReturnDate means the copy is still out; StatusLoaning,
        /// Delay and ReturnDateView all branch on that comparison.
        /// </summary>
        public DateTime returnDate { get; set; }
        /// <summary>
        /// This is not read from the row and not set by init; ComputeLoaningOrReservationPrice
        /// falls back to it only when no operation rows exist for the loan.
        /// </summary>
        public double price { get; set; }
        public Copy copy { get; set; }
        public String comment { get; set; }
        public String delayComment { get; set; }
        public ReasonDelay reasonDelay { get; set; }
        public FreeLoaningReason freeLoaningReason { get; set; }
        /// <summary>
        /// This is the number of duration units charged, and durationPrice is the price of one
        /// unit; Price, PriceView and CancelLoaning multiply the two, so 3 units at 1.5 give 4.5.
        /// </summary>
        public long durationNumber { get; set; }
        public double durationPrice { get; set; }
        public Beneficiairy createdBy { get; set; }
        public Beneficiairy updatedBy { get; set; }
        public List<LoaningCheck> loaningChecks { get; set; }
        /// <summary>
        /// A value of 0 marks a live row. GetAll and GetLoaningCheck filter on `delete` = 0, while
        /// GetAllSyncro returns rows with any value.
        /// </summary>
        public Int32 delete { get; set; }
        public DateTime createdAt { get; set; }
        public DateTime updatedAt { get; set; }
        public Reservation reservation { get; set; }
        /// <summary>
        /// Midnight of 1 January in year 1, the same value as DateTime.MinValue and
        /// default(DateTime). The loaders also leave empty date columns at this value.
        /// </summary>
        public static DateTime defaultReturnDate = new DateTime(1, 1, 1);
       


        /// <summary>
        /// This per-process cache is filled only by get and replace; GetAll and LoadFromReader
        /// build new objects without adding them to it.
        /// </summary>
        private static List<Loaning> all = new List<Loaning>();

        public Loaning()
        {
            // The list starts empty so the loops in Save, Delete and LogicalDelete can run on a
            // new loan. LoadFromReader's object initializer also runs this constructor.
            loaningChecks = new List<LoaningCheck>();
        }

        /* Data from database */
        public Loaning(string id)
        {

            // Entity.Load returns an open reader on the row for this id; it is closed at the end
            // of this constructor once init has run.
            SQLiteDataReader reader = Entity.Load(id, tableName);

            // These year-1 values remain for any column that is empty or NULL. This constructor
            // does not chain to the parameterless one, so loaningChecks is set only in init.
            DateTime createdAt = new DateTime(1, 1, 1, 0, 0, 0);
            DateTime updatedAt = new DateTime(1, 1, 1, 0, 0, 0);
            DateTime startDate = new DateTime(1, 1, 1, 0, 0, 0);
            DateTime endDate = new DateTime(1, 1, 1, 0, 0, 0);
            DateTime reclaimDate = new DateTime(1, 1, 1);
            DateTime expectedReturnDate = new DateTime(1, 1, 1);
            DateTime returnDate = new DateTime(1, 1, 1);
            Beneficiairy createdBy = null;
            Beneficiairy updatedBy = null;
            Beneficiairy tenant = null;
            Copy copy = null;
            ReasonDelay reasonDelay = null;
            FreeLoaningReason freeLoaningReason = null;
            double durationPrice = 0;

            // When no row matches, nothing below runs. Every field keeps its type default,
            // including a null loaningChecks and a null id, and the reader is still closed.
            if (reader.Read())
            {
                // A NULL column reads as DBNull, whose ToString is an empty string, so the
                // empty-string test is what skips NULLs; the null test never fires.
                if (reader["created_at"].ToString() != null && reader["created_at"].ToString() != "")
                    createdAt = DateTime.ParseExact(reader["created_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                if (reader["updated_at"].ToString() != null && reader["updated_at"].ToString() != "")
                    updatedAt = DateTime.ParseExact(reader["updated_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                if (reader["start_date"].ToString() != null && reader["start_date"].ToString() != "")
                {
                    // Date columns may hold either a bare date or a full timestamp. The date-only
                    // format is tried first, and the timestamp format is the fallback; if both
                    // fail, the exception leaves the constructor.
                    try
                    {
                        startDate = DateTime.ParseExact(reader["start_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        startDate = DateTime.ParseExact(reader["start_date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                }
                if (reader["end_date"].ToString() != null && reader["end_date"].ToString() != "")
                {
                    try
                    {
                        endDate = DateTime.ParseExact(reader["end_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        endDate = DateTime.ParseExact(reader["end_date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                }
                if (reader["return_date"].ToString() != null && reader["return_date"].ToString() != "")
                {
                    try
                    {
                        returnDate = DateTime.ParseExact(reader["return_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        returnDate = DateTime.ParseExact(reader["return_date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                }
                if (!String.IsNullOrEmpty(reader["reclaim_date"].ToString()))
                {
                    try
                    {
                        reclaimDate = DateTime.ParseExact(reader["reclaim_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        reclaimDate = DateTime.ParseExact(reader["reclaim_date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                }
                if (!String.IsNullOrEmpty(reader["expected_return_date"].ToString()))
                {
                    try
                    {
                        expectedReturnDate = DateTime.ParseExact(reader["expected_return_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        expectedReturnDate = DateTime.ParseExact(reader["expected_return_date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                }
                // Beneficiairy.get is given the id as text; whatever it returns becomes createdBy.
                if (!String.IsNullOrEmpty(reader["created_by"].ToString()))
                {
                    createdBy = Beneficiairy.get(reader["created_by"].ToString());
                }
                if (!String.IsNullOrEmpty(reader["updated_by"].ToString()))
                {
                    updatedBy = Beneficiairy.get(reader["updated_by"].ToString());
                }
                if (!String.IsNullOrEmpty(reader["beneficiary_id"].ToString()))
                {
                    tenant = Beneficiairy.get(reader["beneficiary_id"].ToString());
                }
                // These three ids are tested for DBNull rather than for empty text, so a stored
                // empty string would still be passed to the lookup.
                if (!reader.IsDBNull(reader.GetOrdinal("delay_reason_id")))
                {
                    reasonDelay = Mediatheque.Entity.ReasonDelay.get(reader["delay_reason_id"].ToString());
                }
                if (!reader.IsDBNull(reader.GetOrdinal("free_reason_id")))
                {
                    freeLoaningReason = FreeLoaningReason.get(reader["free_reason_id"].ToString());
                }
                if (!reader.IsDBNull(reader.GetOrdinal("copy_id")))
                {
                    copy = Copy.get(reader["copy_id"].ToString());
                }
                // The en-GB culture reads '.' as the decimal separator whatever the machine's
                // culture is. An empty or NULL column gives "", which Double.Parse rejects with an
                // exception.
                durationPrice = Double.Parse(reader["duration_price"].ToString(), CultureInfo.CreateSpecificCulture("en-GB"));

                // The checks are queried by this.id, which init sets again below.
                this.id = reader["id"].ToString();
                List<LoaningCheck> loaningChecks = GetLoaningCheck();

                // Unlike the other defaults, an empty date_update leaves 01:01:01 on 1 January of
                // year 1.
                DateTime sqliteDate = new DateTime(1, 1, 1, 1, 1, 1);
                if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                    sqliteDate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                // Int32.Parse throws when the column is empty or not numeric.
                int delete = Int32.Parse(reader["delete"].ToString());

                // The cast to Int64 needs duration_number to come back as a 64-bit integer, which
                // is how SQLite integers are read. A NULL ws_id comes back as DBNull, not null, so
                // the test passes and wsId becomes an empty string.
                init(createdAt, createdBy, updatedAt, updatedBy, startDate, endDate, reclaimDate, expectedReturnDate, returnDate, tenant, ref copy, ref reasonDelay, ref freeLoaningReason, reader["comment"].ToString(), reader["delay_comment"].ToString(), (Int64)reader["duration_number"], durationPrice, loaningChecks, sqliteDate, delete, reader["id"].ToString(), reader["ws_id"] != null ? reader["ws_id"].ToString() : null);
            }
            reader.Close();
        }

        /// <summary>
        /// init copies every value onto the object. The ref parameters are only read. The price
        /// argument fills durationPrice, and the price property is left untouched.
        /// </summary>
        private void init(DateTime createdAt, Beneficiairy createdBy, DateTime updatedAt, Beneficiairy updatedBy,
            DateTime startDate, DateTime endDate, DateTime reclaimDate, DateTime expectedReturnDate, DateTime returnDate,
            Beneficiairy tenant, ref Copy copy, ref ReasonDelay reasonDelay, ref FreeLoaningReason freeLoaningReason, String comment,
            String delayComment, long durationNumber, double price, List<LoaningCheck> loaningChecks, DateTime lastUpdate, int delete, string id, string wsId)
        {
            this.delete = delete;
            dateUpdate = lastUpdate;
            this.id = id;
            this.wsId = wsId;
            this.createdBy = createdBy;
            this.createdAt = createdAt;
            this.updatedBy = updatedBy;
            this.updatedAt = updatedAt;
            this.startDate = startDate;
            this.endDate = endDate;
            this.reclaimDate = reclaimDate;
            this.expectedReturnDate = expectedReturnDate;
            this.returnDate = returnDate;
            this.tenant = tenant;
            this.copy = copy;
            this.reasonDelay = reasonDelay;
            this.freeLoaningReason = freeLoaningReason;
            this.comment = comment;
            this.delayComment = delayComment;
            this.durationNumber = durationNumber;
            this.durationPrice = price;
            this.loaningChecks = loaningChecks;
        }

        /// <summary>
        /// Keys are the `loanings` column names. Date columns are cut to "yyyy-MM-dd", so any time
        /// of day is lost, while created_at and updated_at keep the time. duration_price uses en-GB
        /// so the text parses back in the loaders.
        /// </summary>
        public override Dictionary<String, String> getObjectData(bool withWsFields = false)
        {
            // tenant and copy are used without a null test, so both must be set. Columns this
            // class does not keep (unique_number, group_id, deposit_check_amount, return_comment)
            // are always sent as null.
            Dictionary<String, String> data = new Dictionary<string, string>
            {
                { "id", id },
                { "unique_number", null },
                { "beneficiary_id", tenant.Id.ToString() },
                { "group_id", null },
                { "start_date", startDate.ToString("yyyy-MM-dd") },
                { "end_date", endDate.ToString("yyyy-MM-dd") },
                { "reclaim_date", reclaimDate != null ? reclaimDate.ToString("yyyy-MM-dd") : null },
                { "expected_return_date", expectedReturnDate != null ? expectedReturnDate.ToString("yyyy-MM-dd") : null },
                { "return_date", returnDate.ToString("yyyy-MM-dd") },
                { "deposit_check_amount", null },
                { "copy_id", copy.Id.ToString() },
                { "created_at", createdAt.ToString("yyyy-MM-dd HH:mm:ss") },
                { "created_by", createdBy != null ? createdBy.Id : null },
                { "updated_at", updatedAt.ToString("yyyy-MM-dd HH:mm:ss") },
                { "updated_by", updatedBy != null ? updatedBy.Id : null },
                { "comment", comment },
                { "duration_number", durationNumber.ToString() },
                { "duration_price", durationPrice.ToString(CultureInfo.CreateSpecificCulture("en-GB")) },
                { "delay_reason_id", reasonDelay!=null?reasonDelay.Id:null },
                { "free_reason_id", freeLoaningReason!=null?freeLoaningReason.Id.ToString():null },
                { "delay_comment", delayComment },
                { "return_comment", null },
                { "delete", delete.ToString() },
                { "date_update",dateUpdateView}
            };
            // The remote fields mirror the local foreign keys with each linked entity's WsId. Here
            // too, tenant and copy are used without a null test.
            if (withWsFields)
            {
                data.Add("type", this.type);
                data.Add("beneficiary_ws_id", tenant.WsId);
                data.Add("group_ws_id", null);
                data.Add("copy_ws_id", copy.WsId);
                data.Add("created_by_ws_id", createdBy != null ? createdBy.WsId : null);
                data.Add("updated_by_ws_id", updatedBy != null ? updatedBy.WsId : null);
                data.Add("delay_reason_ws_id", reasonDelay != null ? reasonDelay.WsId : null);
                data.Add("free_reason_ws_id", freeLoaningReason != null ? freeLoaningReason.WsId : null);
                data.Add("ws_id", WsId);
            }
            return data;
        }

        /// <summary>
        /// Reads the row the reader is already positioned on, so the caller must call Read first
        /// and close the reader afterwards. The returned loan has an empty check list; GetAllSyncro
        /// fills it in a second step.
        /// </summary>
        public static Loaning LoadFromReader(SQLiteDataReader reader, Beneficiairy benef = null)
        {


            DateTime createdAt = new DateTime(1, 1, 1, 0, 0, 0);
            DateTime updatedAt = new DateTime(1, 1, 1, 0, 0, 0);
            DateTime startDate = new DateTime(1, 1, 1, 0, 0, 0);
            DateTime endDate = new DateTime(1, 1, 1, 0, 0, 0);
            DateTime reclaimDate = new DateTime(1, 1, 1);
            DateTime expectedReturnDate = new DateTime(1, 1, 1);
            DateTime returnDate = new DateTime(1, 1, 1);
            Beneficiairy createdBy = null;
            Beneficiairy updatedBy = null;
            Beneficiairy tenant = null;
            Copy copy = null;
            ReasonDelay reasonDelay = null;
            FreeLoaningReason freeLoaningReason = null;
            double durationPrice = 0;


            if (reader["created_at"].ToString() != null && reader["created_at"].ToString() != "")
                createdAt = DateTime.ParseExact(reader["created_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            if (reader["updated_at"].ToString() != null && reader["updated_at"].ToString() != "")
                updatedAt = DateTime.ParseExact(reader["updated_at"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            if (reader["start_date"].ToString() != null && reader["start_date"].ToString() != "")
            {
                try
                {
                    startDate = DateTime.ParseExact(reader["start_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                catch
                {
                    startDate = DateTime.ParseExact(reader["start_date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
            }
            if (reader["end_date"].ToString() != null && reader["end_date"].ToString() != "")
            {
                try
                {
                    endDate = DateTime.ParseExact(reader["end_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                catch
                {
                    endDate = DateTime.ParseExact(reader["end_date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
            }
            if (reader["return_date"].ToString() != null && reader["return_date"].ToString() != "")
            {
                try
                {
                    returnDate = DateTime.ParseExact(reader["return_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                catch
                {
                    returnDate = DateTime.ParseExact(reader["return_date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
            }
            if (!String.IsNullOrEmpty(reader["reclaim_date"].ToString()))
            {
                try
                {
                    reclaimDate = DateTime.ParseExact(reader["reclaim_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                catch
                {
                    reclaimDate = DateTime.ParseExact(reader["reclaim_date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
            }
            if (!String.IsNullOrEmpty(reader["expected_return_date"].ToString()))
            {
                try
                {
                    expectedReturnDate = DateTime.ParseExact(reader["expected_return_date"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                catch
                {
                    expectedReturnDate = DateTime.ParseExact(reader["expected_return_date"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
            }
            if (!String.IsNullOrEmpty(reader["created_by"].ToString()))
            {
                createdBy = Beneficiairy.get(reader["created_by"].ToString());
            }
            if (!String.IsNullOrEmpty(reader["updated_by"].ToString()))
            {
                updatedBy = Beneficiairy.get(reader["updated_by"].ToString());
            }
            // When benef is given, it becomes the tenant without a lookup, which lets a caller
            // that already holds the beneficiary avoid one. When benef is null and the column is
            // empty, the else branch also runs and tenant stays null.
            if (benef == null && !String.IsNullOrEmpty(reader["beneficiary_id"].ToString()))
            {
                tenant = Beneficiairy.get(reader["beneficiary_id"].ToString());
            }
            else
            {
                tenant = benef;
            }
            if (!reader.IsDBNull(reader.GetOrdinal("delay_reason_id")))
            {
                reasonDelay = Mediatheque.Entity.ReasonDelay.get(reader["delay_reason_id"].ToString());
            }
            if (!reader.IsDBNull(reader.GetOrdinal("free_reason_id")))
            {
                freeLoaningReason = FreeLoaningReason.get(reader["free_reason_id"].ToString());
            }
            if (!reader.IsDBNull(reader.GetOrdinal("copy_id")))
            {
                copy = Copy.get(reader["copy_id"].ToString());
            }
            durationPrice = Double.Parse(reader["duration_price"].ToString(), CultureInfo.CreateSpecificCulture("en-GB"));
            // Unlike the constructor, no checks are queried here, so the id is only kept for the
            // initializer below.
            string id = reader["id"].ToString();
            DateTime sqliteDate = new DateTime(1, 1, 1, 1, 1, 1);
            if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                sqliteDate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            int delete = Int32.Parse(reader["delete"].ToString());

            // The object initializer runs the parameterless constructor first, so loaningChecks
            // starts as an empty list. The id goes through the Id property, while wsId is set
            // directly.
            return new Loaning { delete = delete, dateUpdate = sqliteDate, createdAt = createdAt, createdBy = createdBy, updatedAt = updatedAt, updatedBy = updatedBy, startDate = startDate, endDate = endDate, reclaimDate = reclaimDate, expectedReturnDate = expectedReturnDate, returnDate = returnDate, tenant = tenant, copy = copy, reasonDelay = reasonDelay, freeLoaningReason = freeLoaningReason, comment = reader["comment"].ToString(), delayComment = reader["delay_comment"].ToString(), durationNumber = (Int64)reader["duration_number"], durationPrice = durationPrice, Id = id, wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null };
        }

        /// <summary>
        /// Each check is pointed at this loan before it is deleted. valid ends up holding only the
        /// result of the last check's Delete, and base.Delete runs only when that result is true or
        /// there are no checks.
        /// </summary>
        public bool Delete()
        {
            bool valid = true;
            foreach (LoaningCheck loaningCheck in this.loaningChecks)
            {
                loaningCheck.loaning = this;
                valid = loaningCheck.Delete();
            }
            return valid && base.Delete();
        }
        /// <summary>
        /// Uses the same order as Delete, but each check and then the loan are marked as deleted
        /// through LogicalDelete instead of being removed.
        /// </summary>
        public bool LogicalDelete()
        {
            bool valid = true;
            foreach (LoaningCheck loaningCheck in this.loaningChecks)
            {
                loaningCheck.loaning = this;
                valid = loaningCheck.LogicalDelete();
            }
            return valid && base.LogicalDelete();
        }

        /// <summary>
        /// dateUpdate is set to now before saving, so the row's date_update marks this local change for
        /// sync. Checks are saved after the loan and are pointed back at it first. The copy is
        /// saved last because its status changes with the loan. Once one save fails, the later
        /// saves are skipped by short-circuit evaluation.
        /// </summary>
        public bool Save(SQLiteTransaction tr = null)
        {
            dateUpdate = DateTime.Now;
            bool valid = base.Save(tr);
            foreach (LoaningCheck loaningCheck in this.loaningChecks)
            {
                loaningCheck.loaning = this;
                valid = valid && loaningCheck.Save(tr);
            }
            // copy must not be null, because it is saved without a test.
            return valid && this.copy.Save(tr);
        }

        public override string TableName
        {
            get
            {
                // Returns the backquoted name, ready to be placed into SQL text.
                return tableName;
            }
        }

        public string tenantWsId
        {
            get
            {
                // Unlike the Benef…View properties, this one gives null when there is no tenant
                // instead of throwing.
                if (this.tenant == null)
                {
                    return null;
                }
                return this.tenant.WsId;
            }
        }
        /// <summary>
        /// The lowercase …View properties use "yyyy-MM-dd", while StartDateView, EndDateView and
        /// ReturnDateView further down use "dd/MM/yyyy".
        /// </summary>
        public String startDateView
        {
            get
            {
                return startDate.ToString("yyyy-MM-dd");
            }
        }

        public String endDateView
        {
            get
            {
                return endDate.ToString("yyyy-MM-dd");
            }
        }
        public String returnDateView
        {
            get
            {
                return returnDate.ToString("yyyy-MM-dd");
            }
        }


        /// <summary>
        /// Loads the live checks whose loaning_id equals this.id, through a bound parameter. Each
        /// check is built with this loan as its owner. On an SQLite error the message is shown in a
        /// box and whatever was read so far is returned.
        /// </summary>
        private List<LoaningCheck> GetLoaningCheck()
        {
            List<LoaningCheck> listLoaningCheck = new List<LoaningCheck>();
            LoaningCheck loaningCheck;
            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT * FROM `loaning_checks` WHERE loaning_id = @id AND `delete` = 0 ";
            cmd.Parameters.Add(new SQLiteParameter("@id", this.id));
            try
            {
                var reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    loaningCheck = LoaningCheck.LoadFromReader(reader, this);
                    listLoaningCheck.Add(loaningCheck);
                }
                reader.Close();
            }
            catch (SQLiteException ex)
            {
                MessageBox.Show(ex.Message);
            }
            return listLoaningCheck;
        }

        /// <summary>
        /// condition is raw SQL placed after WHERE. For example, "beneficiary_id = 5" becomes
        /// "beneficiary_id = 5 AND `delete` = 0 ", and an empty condition becomes just the delete
        /// filter.
        /// </summary>
        public static List<Loaning> GetAll(string condition = "", string tableJoin = "")
        {
            if (condition != "")
                condition = condition + " AND `delete` = 0 ";
            else
                condition += " `delete` = 0 ";

            return Loaning.GetAllSyncro(condition, tableJoin);
        }

        /// <summary>
        /// The query is SELECT * FROM `loanings`, then tableJoin and an optional WHERE condition,
        /// with no delete filter. Both strings go into the SQL unchanged. Each loan then runs its
        /// own check query, so n rows lead to n + 1 queries.
        /// </summary>
        public static List<Loaning> GetAllSyncro(string condition = "", string tableJoin = "")
        {
            List<Loaning> loanings = new List<Loaning>();
            loanings.Clear();

            Loaning loaning;
            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT * FROM " + tableName + " " + tableJoin; //query pour return tout les loanings
            if (condition != "")
            {
                cmd.CommandText = cmd.CommandText + " WHERE " + condition;
            }
            try
            {
                var reader = cmd.ExecuteReader();

                while (reader.Read()) //parcoure table
                {
                    // LoadFromReader reads columns by name. With a join, a column name that exists
                    // in both tables may therefore come from the joined table.
                    loaning = Loaning.LoadFromReader(reader);
                    loaning.loaningChecks = loaning.GetLoaningCheck();
                    loanings.Add(loaning);
                }
                reader.Close();
            }
            catch (SQLiteException ex)
            {
                MessageBox.Show(ex.Message);
            }
            return loanings;
        }

        /// <summary>
        /// Reads the loaning_id of every live check in the table and compares each one with this
        /// loan's id as text. The loan can be deleted only if no live check points to it.
        /// </summary>
        public override bool CanDelete()
        {
            bool canDelete = true;
            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT loaning_id FROM `loaning_checks` WHERE `delete` = 0";
            var reader = cmd.ExecuteReader();

            while (reader.Read() & canDelete)
            {
                if (id == reader["loaning_id"].ToString())
                {
                    canDelete = false;
                }
            }
            reader.Close();

            return canDelete;
        }

        public String BenefFirstnameView
        {
            get
            {
                // Like the other Benef…View properties, this throws when tenant is null.
                return tenant.firstname;
            }
        }
        public String BenefMatriculeView
        {
            get
            {
                return tenant.matricule;
            }
        }
        public String BenefLastnameView
        {
            get
            {
                return tenant.lastname;
            }
        }
        public String CategoryCopyView
        {
            get
            {
                // Returns an empty text when the reference has no category. copy and
                // copy.reference must still be set.
                if (copy.reference.category == null)
                {
                    return "";
                }
                return copy.reference.category.name;
            }
        }
        public String StatusCopyView
        {
            get
            {
                return copy.status.name;
            }
        }
        public string StatusLoaning
        {
            get
            {
                // The tests run in order. A return date equal to the start date gives "Annulé",
                // even when both still hold the default. Any other set return date gives
                // "Terminé", and the default gives "En cours".
                if (returnDate == startDate)
                {
                    //Canceled

                    return "Annulé";
                }
                else if (returnDate != defaultReturnDate)
                {
                    //Closed

                    return "Terminé";
                }
                else if ((returnDate == defaultReturnDate))
                {
                    //Encours

                    return "En cours";
                }
                return "Non Disponible";
            }
        }
        public String MediumCopyView
        {
            get
            {
                return copy.reference.medium.name;
            }
        }
        public String ReferenceCopy
        {
            get
            {
                return copy.reference.ReferenceView;
            }
        }

        public String NameCopy
        {
            get
            {
                return copy.reference.NameView;
            }
        }
        public String NameBenefCopy
        {
            get
            {
                // The tenant text is cut to 10 characters plus "..." when it is longer than 10.
                // The reference name is cut to 17 characters plus "..." only when it is longer
                // than 20, so a 25-character name shows as 20 characters, and names of 18 to 20
                // characters stay whole.
                String firstPart = "";
                if (Enumerable.Count(tenant.ToString()) > 10)
                    firstPart = firstPart + tenant.ToString().Substring(0, 10) + "...";
                else
                    firstPart += tenant.ToString();
                firstPart += " - ";
                if (Enumerable.Count(copy.reference.NameView.ToString()) > 20)
                    firstPart = firstPart + copy.reference.NameView.ToString().Substring(0, 17) + "...";
                else
                    firstPart += copy.reference.NameView.ToString();

                return firstPart;
            }
        }
        public String TypeCopy
        {
            get
            {
                return copy.reference.type;
            }
        }
        public String CycleView
        {
            get
            {
                return copy.reference.medium.durationType.name;
            }
        }
        public Int64 MaxLoaningView
        {
            get
            {
                return copy.reference.medium.maxLoaning;
            }
        }

        public Int64 MaxLateView
        {
            get
            {
                return copy.reference.medium.maxLate;
            }
        }


        public String Price
        {
            get
            {
                // Concatenating with "" formats the product in the current culture, so 3 × 2.5
                // shows as "7.5" or "7,5" depending on the machine.
                return (this.durationNumber * this.durationPrice) + "";
            }
        }
        public String PriceView
        {
            get
            {

                // The "C" format adds the current culture's currency symbol and its usual number
                // of decimals.
                return (this.durationNumber * this.durationPrice).ToString("C");
            }
        }
        public String EndDateView
        {
            get
            {
                return endDate.ToString("dd/MM/yyyy");
            }
        }
        public String StartDateView
        {
            get
            {
                return startDate.ToString("dd/MM/yyyy");
            }
        }
        public String ReturnDateView
        {
            get
            {
                // A loan that has not been returned shows an empty text instead of the year-1
                // date.
                return (returnDate == defaultReturnDate) ? "" : returnDate.ToString("dd/MM/yyyy");
            }
        }


        public String DurationPrice
        {
            get
            {
                return durationPrice + "";
            }
        }
        public String DurationPriceView
        {
            get
            {
                return durationPrice.ToString("C");
            }
        }
        /// <summary>
        /// The setter writes to the copy itself, so the new bar code is stored when Save saves the
        /// copy.
        /// </summary>
        public String BareCodeCopy
        {
            get
            {
                return copy.bareCode;
            }
            set
            {
                this.copy.bareCode = value;
            }
        }
        public Boolean EditableBareCode
        {
            get
            {

                // This is true only for an empty string; a null bar code gives false.
                return (copy.bareCode == ""); //pour cette version

            }
        }
        public Boolean VisibilitySpinner
        {
            get
            {

                return true;

            }
        }

        /// <summary>
        /// Inside this class, the name ReasonDelay refers to this property, which is why the static
        /// lookups elsewhere spell out Mediatheque.Entity.ReasonDelay.get.
        /// </summary>
        public String ReasonDelay
        {
            get
            {
                if (reasonDelay != null)
                {
                    return reasonDelay.name;
                }
                return "";
            }
        }
        public String ReasonDelayView
        {
            get
            {
                if (reasonDelay != null)
                {
                    return reasonDelay.name;
                }
                return "";
            }
        }
        /// <summary>
        /// Only loans returned after endDate, or not returned yet, can show a delay. Today is taken
        /// at midnight by formatting DateTime.Now as a date and parsing it back. In the condition
        /// further down, &amp;&amp; binds tighter than ||.
        /// </summary>
        public String Delay
        {
            get
            {
                //If not deliver the day before end date
                if (returnDate > endDate || returnDate == defaultReturnDate)
                {
                    //If the copy have not been returned
                    TimeSpan difference;
                    if (returnDate != defaultReturnDate)
                        difference = returnDate - endDate;
                    else
                        difference = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd")) - endDate;


                    // TimeSpan.Days drops partial days. endDate can carry a time of day from
                    // ComputeLoaningEndDate, so an end date of the 10th at 15:00 checked at
                    // midnight on the 13th gives 2 days, not 3.
                    int numberOfDay = difference.Days;
                    //if delayed and end date if past : copy doesn't have been returned
                    if (numberOfDay > 0 && endDate < DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd")) || endDate < returnDate)
                    {
                        // Duration type "4" is the weekday cycle mode of ComputeLoaningEndDate, so
                        // the delay is shown in cycles instead of days.
                        if (copy.reference.medium.durationType.Id == "4")
                        {
                            if ((int)startDate.DayOfWeek < copy.reference.medium.startDay && numberOfDay < 0)
                                numberOfDay += 7;
                            else if ((int)startDate.DayOfWeek > copy.reference.medium.endDay && numberOfDay < 0)
                                numberOfDay += 7;

                            int numberOfCycle = 0;
                            if (copy.reference.medium.startDay == copy.reference.medium.endDay)
                            {
                                // When the cycle has a single day, each started week counts as one
                                // cycle: 10 days gives Ceiling(1.43), which is 2 cycles.
                                numberOfCycle = (int)Math.Ceiling(Math.Abs(numberOfDay / 7.0));
                            }
                            else if (copy.reference.medium.startDay == (int)endDate.DayOfWeek)
                            {

                                // The end date falls on the cycle's start day here. The count
                                // depends on today's weekday even for a returned loan: a weekday
                                // in [startDay, endDay) counts 1 cycle, any other counts 2.
                                if ((int)DateTime.Now.DayOfWeek >= copy.reference.medium.startDay && (int)DateTime.Now.DayOfWeek < copy.reference.medium.endDay)
                                {
                                    ++numberOfCycle;
                                }
                                else
                                {
                                    numberOfCycle += 2;
                                }
                            }
                            else
                            {
                                // The end date falls on the cycle's end day. The counts are
                                // swapped: 2 cycles inside the [startDay, endDay) window and 1
                                // outside it.
                                if ((int)DateTime.Now.DayOfWeek >= copy.reference.medium.startDay && (int)DateTime.Now.DayOfWeek < copy.reference.medium.endDay)
                                {
                                    numberOfCycle += 2;
                                }
                                else
                                {
                                    ++numberOfCycle;
                                }
                            }
                            // A delay of less than one whole day shows nothing, even though a
                            // cycle count was computed.
                            if (numberOfDay != 0)
                            {
                                return numberOfCycle + " cycle(s)";
                            }
                            return "";
                        }
                        if (numberOfDay != 0)
                        {
                            // For example, an end date on the 10th and a return on the 13th show
                            // "3 jour(s)".
                            return Math.Abs(numberOfDay) + " jour(s)";
                        }
                        return "";
                    }
                }

                return "";
            }
        }

        override public Boolean Equals(object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // The type must be exactly Loaning, so an instance of a derived type is never equal to
            // a Loaning.
            if (obj.GetType() != typeof(Loaning))
                return false;


            return Equals((Loaning)obj);
        }
        /// <summary>
        /// Two loans match when their copy bar code, tenant id and start date are equal, and also
        /// their ids unless either id is "-1". copy and tenant must be non-null on both sides.
        /// </summary>
        public Boolean Equals(Loaning other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            if (id == "-1" || other.Id == "-1")
            {
                return (other.copy.bareCode == copy.bareCode && other.tenant.Id == tenant.Id && other.startDate == startDate);
            }
            return ((other.Id == id) && other.copy.bareCode == copy.bareCode && other.tenant.Id == tenant.Id && other.startDate == startDate);
        }
        /// <summary>
        /// Built from the fields Equals always compares. Throws if copy, tenant, bar code or the
        /// tenant's Id is null.
        /// </summary>
        public override int GetHashCode()
        {
            return copy.bareCode.GetHashCode() + tenant.Id.GetHashCode() + startDate.GetHashCode();
        }

        /// <summary>
        /// Undoes a return in memory. The copy gets status "2" and every check is marked as not
        /// returned. returnDate goes back to the default, so StatusLoaning shows "En cours" again.
        /// The delay and free-loan data are cleared. Nothing is saved; the caller must call Save.
        /// </summary>
        public void CancelReturn()
        {
            this.copy.Status = Status.get("2");
            var checks = this.loaningChecks;
            foreach (LoaningCheck loaningCheck in checks)
            {
                loaningCheck.returned = false;
            }
            this.returnDate = defaultReturnDate;
            this.updatedAt = DateTime.Now;
            // CurrentSession must have a connected user, or this line throws.
            this.updatedBy = CurrentSession.getInstance().userConnected.beneficiary;
            this.reasonDelay = null;
            this.freeLoaningReason = null;
            this.delayComment = "";
        }
      
        /// <summary>
        /// Refunds the tenant's account the rounded total price (durationNumber × durationPrice, to
        /// 2 decimals) through the remote sync, and records an accounting entry tied to the debit
        /// id; a free loan (a free reason other than "-1") charged nothing and gets no refund. Then
        /// it frees the copy (status "1") at the current site and closes the loan with
        /// returnDate = now. Nothing is saved here; the caller must call Save.
        /// </summary>
        public void CancelLoaning(Boolean returnCheck, MySqlTransaction trMySql)
        {
            // The total is rounded to cents before the refund: 3 units at 1.3333 make 3.9999,
            // which is refunded as 4.00.
            double totalPrice = Math.Round(this.durationNumber * this.durationPrice, 2);
            if (freeLoaningReason == null || freeLoaningReason.Id == "-1")
            {
                // The id returned by DebitCE links the accounting entry to that debit. Both calls
                // receive trMySql, so the caller decides whether both are committed or rolled back
                // together.
                long debitId =Mediatheque.Tools.JalleviaSynchronizer.DebitCE(this.tenant,totalPrice,"cancellation",trMySql);
                Mediatheque.Tools.JalleviaSynchronizer.DebitCEAccountingEntry(this.tenant, totalPrice, this,debitId,trMySql);
            }
            this.copy.Status = Status.get(Status.available);
            this.copy.site = CurrentSession.getInstance().site;
            this.updatedBy = CurrentSession.getInstance().userConnected.beneficiary;
            this.updatedAt = DateTime.Now;
            this.returnDate = DateTime.Now;

            // Only the first check is touched, and returnCheck copies straight into its returned
            // flag. Any other checks keep their current state.
            if (loaningChecks.Count > 0)//there is at least one check
            {
                if (returnCheck)//checkbox  meaning "try to return the reservation ?" is filled
                {
                    loaningChecks[0].returned = true;
                }
                else
                {
                    loaningChecks[0].returned = false;
                }
            }
        }

        public bool CanRightLoaningAndSell
        {
            get
            {
                // The permission is looked up in the current session each time the property is
                // read; nothing is cached on the loan.
                return CurrentSession.getInstance().isAuthorized("LOANING_SELL");
            }
        }
        public bool CanRightReturn
        {
            get
            {
                return CurrentSession.getInstance().isAuthorized("LOANING_RETURN");
            }
        }

        /// <summary>
        /// On a miss, the loan is read from the database and cached, even when no row exists. On a
        /// hit, the loan's own columns are not read again; only the linked tenant, reasons, copy
        /// and checks are fetched again, and tenant and copy must be non-null. Use replace to
        /// re-read the row.
        /// </summary>
        public static Loaning get(string id)
        {
            Loaning loaning = all.Where(b => b.id == id).ElementAtOrDefault(0);
            if (loaning == null)
            {
                loaning = new Loaning(id);
                all.Add(loaning);
            }
            else
            {
                loaning.tenant = Beneficiairy.get(loaning.tenant.Id);
                if (loaning.reasonDelay != null)
                    loaning.reasonDelay = Mediatheque.Entity.ReasonDelay.get(loaning.reasonDelay.Id);
                if (loaning.freeLoaningReason != null)
                    loaning.freeLoaningReason = FreeLoaningReason.get(loaning.freeLoaningReason.Id);
                loaning.copy = Copy.get(loaning.copy.Id);
                loaning.loaningChecks = loaning.GetLoaningCheck();
            }
            return loaning;
        }

        public static void reset()
        {
            // Replacing the list drops every cached loan, so the next get reads each loan from the
            // database again.
            all = new List<Loaning>();
        }

        /// <summary>
        /// The cached entry is removed, then a fresh load is cached in its place.
        /// </summary>
        public static void replace(string id)
        {
            // Does nothing when the id is not cached, so replace never adds a loan that get has
            // not loaded before.
            Loaning loaning = all.Where(b => b.id == id).ElementAtOrDefault(0);
            if (loaning != null)
            {
                all.Remove(loaning);
                loaning = new Loaning(id);
                all.Add(loaning);
            }
        }

        /// <summary>
        /// Returns the start (now when none is given) plus a span set by the medium's duration
        /// type: "1" adds days, "2" weeks of 7 days, "3" months counted as 30 days, "4" a weekday
        /// cycle; any other id throws. The result keeps the start's time of day.
        /// </summary>
        public static DateTime ComputeLoaningEndDate(Copy copy, Int64 durationNumber, DateTime? from = null)
        {
            // With no start given, the current time of day is kept, so the end date carries it as
            // well.
            DateTime start = from ?? DateTime.Now;
            if (copy.reference.medium.durationType.Id == "1")
            {
                return start.AddDays(durationNumber);
            }
            else if (copy.reference.medium.durationType.Id == "2")
            {
                return start.AddDays(durationNumber * 7);
            }
            else if (copy.reference.medium.durationType.Id == "3")
            {
                return start.AddDays(durationNumber * 30);
            }
            else if (copy.reference.medium.durationType.Id == "4")
            {

                // Cycle mode: startDay and endDay are DayOfWeek numbers (Sunday = 0). The end date
                // lands on one of these weekdays, and each unit of durationNumber moves by one
                // cycle boundary. Gaps between days count forward, across the weekend too.
                int number_day_diff = 0;
                int startDay = (int)copy.reference.medium.startDay;
                int endDay = (int)copy.reference.medium.endDay;
                int dayOfLoaning = (int)start.DayOfWeek;
                // Days since the last startDay, and the length of the startDay to endDay window.
                int sinceStart = (dayOfLoaning - startDay + 7) % 7;
                int window = (endDay - startDay + 7) % 7;
                // One cycle day: with startDay = endDay = 1 (Monday) and a loan on Wednesday (3),
                // sinceStart is 2 and the first unit ends 7 - 2 = 5 days later, on Monday. A
                // durationNumber of 2 adds 7 more, for 12 days.
                if (startDay == endDay)
                {
                    if (dayOfLoaning != startDay)
                    {
                        number_day_diff = 7 - sinceStart;
                        number_day_diff += (int)((durationNumber - 1) * 7);
                    }
                    else
                    {
                        // A loan made on the cycle day itself runs whole weeks: one unit ends on
                        // the same weekday of the next week.
                        number_day_diff += (int)(durationNumber * 7);
                    }
                }
                else
                {
                    // With two cycle days, each pair of units is one full week. An odd unit adds
                    // the half-cycle that begins with the window the loan day falls in: the window
                    // inside [startDay, endDay), the rest of the week otherwise.
                    number_day_diff = (int)(7 * Math.Floor(durationNumber / 2.0));
                    // With startDay 1 (Monday) and endDay 4 (Thursday), the window is 3. A loan on
                    // Tuesday has sinceStart 1, so one unit gives 0 + 3 - 1 = 2 days (Thursday),
                    // and two units give 7 - 1 = 6 days (the next Monday).
                    if (durationNumber % 2 > 0)
                    {
                        number_day_diff += sinceStart < window ? window : 7 - window;
                    }
                    // With the same days, a loan on Friday has sinceStart 4, which is outside the
                    // window. One unit gives 0 + (7 - 3) - (4 - 3) = 3 days, landing on Monday.
                    number_day_diff -= sinceStart < window ? sinceStart : sinceStart - window;

                }
                // Only the date is shifted; the hour comes from the start, and getObjectData
                // later drops it when it formats with "yyyy-MM-dd".
                return start.AddDays(number_day_diff);
            }
            // Reached for any duration type other than "1" to "4".
            throw new Exception("Impossible de calculer la date de fin.");
        }

        /// <summary>
        /// Narrows loaningsRes to the tenant picked in the autocomplete box. With no selection, or
        /// an empty text, the list comes back unchanged.
        /// </summary>
        public static List<Loaning> GetAutoCompleteRestrictions(AutoCompleteTextBox beneficiairiesAutoComplete, List<Loaning> loaningsRes = null)
        {
            object selItem = beneficiairiesAutoComplete.SelectedItem;
            if (selItem != null && selItem.ToString() != "")// On est pas dans le stub de l'autocomplete
            {

                //We parse the beneficiairy's description to retrieve separated informations (matricule, lastname, firstname)
                string[] beneficiairySplit = selItem.ToString().Split('|');

                // The selected text is split on '|'. Three parts are read as
                // matricule|lastname|firstname, and any other count as lastname|firstname. A blank
                // part adds no filter. Parts are trimmed, while tenant values are compared
                // exactly, case included.
                if (beneficiairySplit.Count() == 3)
                {
                    // 3 champs remplies
                    if (beneficiairySplit[0].Trim() != "")
                        loaningsRes = loaningsRes.Where(b => b.tenant.matricule == beneficiairySplit[0].Trim()).ToList();
                    if (beneficiairySplit[1].Trim() != "")
                        loaningsRes = loaningsRes.Where(b => b.tenant.lastname == beneficiairySplit[1].Trim()).ToList();
                    if (beneficiairySplit[2].Trim() != "")
                        loaningsRes = loaningsRes.Where(b => b.tenant.firstname == beneficiairySplit[2].Trim()).ToList();
                }
                else
                {
                    //2 champs remplies
                    if (beneficiairySplit[0].Trim() != "")
                        loaningsRes = loaningsRes.Where(b => b.tenant.lastname == beneficiairySplit[0].Trim()).ToList();
                    if (beneficiairySplit[1].Trim() != "")
                        loaningsRes = loaningsRes.Where(b => b.tenant.firstname == beneficiairySplit[1].Trim()).ToList();
                }

            }
            return loaningsRes;
        }


        /// <summary>
        /// A sale returns its own TotalPrice. A loan or reservation with a free reason other than
        /// "-1" costs 0. Otherwise the stored operations are summed, and the entity's price is used
        /// when none exist. Any other entity searches with an empty operation type and gives 0 when
        /// nothing matches.
        /// </summary>
        public static double ComputeLoaningOrReservationPrice(Entity entity)
        {
            Sale sale = null;
            Loaning loaning = null;
            Reservation reservation = null;

            var operationType = "";
            bool exemption = false;

            if ((sale = entity as Sale) != null)
            {
                return sale.TotalPrice;
            }
            else if ((loaning = entity as Loaning) != null)
            {
                operationType = "loaning";
                exemption = loaning.freeLoaningReason != null && loaning.freeLoaningReason.Id != "-1";
            }
            else if ((reservation = entity as Reservation) != null)
            {
                operationType = "reservation";
                exemption = reservation.freeLoaningReason != null && reservation.freeLoaningReason.Id != "-1";
            }
            double returnPrice = 0;
            if (!exemption)
            {
                // Doubling single quotes lets the id sit inside the quoted SQL literal, and a null
                // id becomes an empty string.
                var operations = Operation.GetAll("`out_id` = '" + (entity.Id ?? "").Replace("'", "''") + "' AND `operation_type` = '" + operationType + "'");
                if (operations.Count > 0)
                {
                    // Each operation adds its amount times its units: 2 × 1.5 plus 1 × 3 gives 6.
                    returnPrice = operations.Sum(operation => operation.durationAmount * operation.durationNumber);
                }
                else
                {
                    if (loaning != null)
                        returnPrice = loaning.price;
                    else if (reservation != null)
                        returnPrice = reservation.price;
                }
            }
            return returnPrice;
        }
    }
}
