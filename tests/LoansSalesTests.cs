/*
 * Runs the loan, sale, return and extension jobs, plus payment and mode saves, against the shared
 * SQLite test database, then reads the results back both through the entities and straight from
 * the tables. NewCopy and NewBeneficiairy insert fresh rows under GUID ids with raw SQL and load
 * them back through the entities. Lend then saves a loan inside a transaction and marks its copy
 * lent. Each test edits the loaded entities and saves them again, and Column and
 * TestDatabase.Scalar check the stored columns directly. Copy.reset runs before every test and
 * after each Lend, so later copy reads see the saved status.
 */
using Mediatheque.AutoComplete;
using Mediatheque.Entity;
using Mediatheque.Entity.ConnectionSQL;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;

namespace Mediatheque.Tests
{
    /// <summary>
    /// The loan, sale, return and extension jobs, followed through the entities the windows call.
    /// The windows themselves, CurrentSession and the loaders that name a WPF MessageBox can't run
    /// under Mono, so each test does what the window does with the entities, then reads the rows
    /// back the way the windows do.
    /// </summary>
    public class LoansSalesTests
    {
        /// <summary>
        /// Clause appended to GetLoanings to keep only loans still out. Lend stores returnDate as
        /// year 1, which this matches; a real return date drops the loan from the list.
        /// </summary>
        private const string NotReturned = "AND return_date = '0001-01-01'";

        /// <summary>
        /// xUnit builds a new instance for every test, so both calls run before each one.
        /// </summary>
        public LoansSalesTests()
        {
            TestDatabase.Ensure();
            Copy.reset();
        }

        /// <summary>
        /// A fresh GUID per row keeps ids, names and barcodes from clashing with rows left in the
        /// database by earlier tests and runs.
        /// </summary>
        private static string NewId()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// A medium with the given duration type and limits, one reference of it at the given price
        /// and one available copy.
        /// </summary>
        private static Copy NewCopy(string type = "Location", string durationType = "1", long startDay = 0, long endDay = 0, long maxLoaning = 5, long maxLate = 5, double price = 2)
        {
            // Three separate ids, so each call gets its own medium, reference and copy, and no two
            // tests share limits or status.
            string medium = NewId(), reference = NewId(), copy = NewId();
            // durationType is the id of the duration type that ComputeLoaningEndDate reads, and
            // startDay and endDay are the cycle days it uses for type "4". The penalty is fixed at
            // type '1' and amount -1.
            TestDatabase.Execute("INSERT INTO mediums (id, name, code, duration_type_id, duration, start_day, end_day, max_loaning, max_late, penalty_duration_type_id, penalty_amount) VALUES ('"
                + medium + "', 'Support " + medium + "', 'S', '" + durationType + "', 1, " + startDay + ", " + endDay + ", " + maxLoaning + ", " + maxLate + ", '1', '-1')");
            // The price is written with the invariant culture, so 1.5 becomes "1.5" even under
            // fr-FR, where "1,5" would split into two SQL values.
            TestDatabase.Execute("INSERT INTO `references` (id, name, type, price, check_enabled, medium_id) VALUES ('" + reference + "', 'Ref " + reference + "', '" + type + "', " + price.ToString(CultureInfo.InvariantCulture) + ", 1, '" + medium + "')");
            // Status '1' is the available status that the return job restores and that the copy
            // list shows as "Disponible".
            TestDatabase.Execute("INSERT INTO copies (id, reference_id, bar_code, site_id, status_id) VALUES ('" + copy + "', '" + reference + "', 'CB-" + copy + "', '1', '1')");
            // Read back through Copy.get, so the copy carries its reference and medium the way the
            // windows load them.
            return Copy.get(copy);
        }

        private static Beneficiairy NewBeneficiairy(string lastname = "Martin")
        {
            string id = NewId();
            // The matricule is "M" plus the first 8 characters of the id, so it is unique too.
            // Quotes in the last name are doubled so names such as D'Arc stay inside the SQL
            // literal. The first name is always Jeanne, which the suggestion test searches for.
            TestDatabase.Execute("INSERT INTO beneficiairies (id, matricule, firstname, lastname, is_active) VALUES ('" + id + "', 'M" + id.Substring(0, 8) + "', 'Jeanne', '" + lastname.Replace("'", "''") + "', 1)");
            return Beneficiairy.get(id);
        }

        /// <summary>
        /// The loan as LoaningSaleManager.buttonValid_Click builds and saves it, inside its SQLite
        /// transaction.
        /// </summary>
        private static Loaning Lend(Beneficiairy tenant, Copy copy, long duration, DateTime start, long cheque = 0)
        {
            // Both end dates use the two-argument ComputeLoaningEndDate, which counts from today,
            // as EndDateFollowsTheDurationTypeOfTheMedium checks, whatever start is. The year-1
            // returnDate is the not-returned value that NotReturned matches.
            Loaning loaning = new Loaning
            {
                createdAt = start,
                updatedAt = new DateTime(1, 1, 1, 1, 1, 1),
                startDate = start,
                endDate = Loaning.ComputeLoaningEndDate(copy, duration),
                reclaimDate = start,
                expectedReturnDate = Loaning.ComputeLoaningEndDate(copy, duration),
                returnDate = new DateTime(1, 1, 1, 1, 1, 1),
                tenant = tenant,
                copy = copy,
                comment = "",
                delayComment = "",
                durationNumber = duration,
                durationPrice = copy.reference.price
            };
            // A cheque number of 0, the default, means no deposit cheque row is added.
            if (cheque != 0)
            {
                loaning.loaningChecks.Add(new LoaningCheck(cheque));
            }
            // Status "2" marks the copy as lent; the save writes it to copies.status_id, which the
            // tests read back.
            loaning.copy.Status = Status.get("2");
            // The loan, its cheque and the copy status are saved in one transaction; nothing is
            // kept until Commit.
            SQLiteTransaction transaction = ConnectionSQLite.getDbInstance().getTransaction();
            Assert.True(loaning.Save(transaction));
            transaction.Commit();
            // Runs after the commit, so the next Copy.get reads the copy with its new status "2"
            // from the database.
            Copy.reset();
            return loaning;
        }

        /// <summary>
        /// Returns the raw value SQLite gives: text columns come back as string and integer columns
        /// as long, hence comparisons with "2" and 1L.
        /// </summary>
        private static object Column(string table, string column, string id)
        {
            return TestDatabase.Scalar("SELECT " + column + " FROM " + table + " WHERE id = '" + id + "'");
        }

        /// <summary>On a French Windows, with a price in cents.</summary>
        [Fact]
        public void LoanIsSavedWithItsChequeAndListedForItsBeneficiary()
        {
            // The culture is saved before switching and put back in finally, so a failing assert
            // can't leave fr-FR on the thread for later tests.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // fr-FR writes decimals with a comma, which is what the 1.5 price must survive on save
            // and load.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                LoanIsListed();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        private void LoanIsListed()
        {
            Beneficiairy tenant = NewBeneficiairy();
            // A price with a fraction, so a culture-dependent format would show up as a wrong
            // durationPrice.
            Copy copy = NewCopy(price: 1.5);

            // A 3-day loan starting now with deposit cheque 4521.
            Loaning saved = Lend(tenant, copy, 3, DateTime.Now, cheque: 4521);

            // The beneficiary is new, so Single fails if the loan is missing or listed twice.
            Loaning listed = tenant.GetLoanings(NotReturned).Single();
            Assert.Equal(saved.Id, listed.Id);
            Assert.Equal(3, listed.durationNumber);
            Assert.Equal(1.5, listed.durationPrice);
            // Duration type "1" counts days, so 3 units end at today plus 3 days, with the time
            // cut off.
            Assert.Equal(DateTime.Today.AddDays(3), listed.endDate);
            Assert.Equal(copy.Id, listed.copy.Id);
            Assert.Equal("2", Column("copies", "status_id", copy.Id));
            // The cheque number comes back as an SQLite integer, hence 4521L.
            Assert.Equal(4521L, TestDatabase.Scalar("SELECT number FROM loaning_checks WHERE loaning_id = '" + saved.Id + "'"));
            // Only the first 10 characters, the yyyy-MM-dd date part, of the stored text are
            // compared, so the time of day doesn't matter.
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), ((string)Column("loanings", "created_at", saved.Id)).Substring(0, 10));
        }

        [Fact]
        public void SaleIsSavedAndListed()
        {
            Beneficiairy buyer = NewBeneficiairy();
            // A "Vente" reference at the default price of 2.
            Copy copy = NewCopy("Vente");
            Sale sale = new Sale
            {
                createdAt = DateTime.Now,
                updatedAt = new DateTime(1, 1, 1, 1, 1, 1),
                buyer = buyer,
                copy = copy,
                comment = "",
                price = copy.reference.price,
                quantity = 3,
                date = DateTime.Now
            };
            // Status "4" is the sold status, read back from copies.status_id below.
            sale.copy.Status = Status.get("4");
            SQLiteTransaction transaction = ConnectionSQLite.getDbInstance().getTransaction();
            Assert.True(sale.Save(transaction));
            transaction.Commit();

            // GetAll returns every sale in the shared database, so this one is picked out by id.
            Sale listed = Sale.GetAll().Single(s => s.Id == sale.Id);
            Assert.Equal(3, listed.quantity);
            // TotalPrice is price times quantity: 2 × 3 = 6.
            Assert.Equal(6, listed.TotalPrice);
            Assert.Equal(buyer.Id, listed.buyer.Id);
            Assert.Equal(sale.Id, buyer.GetSales().Single().Id);
            Assert.Equal("4", Column("copies", "status_id", copy.Id));
        }

        [Fact]
        public void ReturnedLoanFreesTheCopyAndGivesBackTheCheque()
        {
            Beneficiairy tenant = NewBeneficiairy();
            // A one-day loan started two days ago, with cheque 77, so it is already past its end.
            Loaning loaning = Lend(tenant, NewCopy(), 1, DateTime.Now.AddDays(-2), cheque: 77);

            // As LoaningSaleReturn.buttonValid_Click does on a loan with no amount to settle.
            loaning.copy.Status = Status.get("1");
            loaning.updatedAt = DateTime.Now;
            loaning.returnDate = DateTime.Now;
            // Flags the deposit cheque as given back; it is saved with the loan and read back as 1
            // below.
            loaning.loaningChecks.First().returned = true;
            SQLiteTransaction transaction = ConnectionSQLite.getDbInstance().getTransaction();
            Assert.True(loaning.Save(transaction));
            transaction.Commit();

            // Setting returnDate drops the loan from the not-returned list.
            Assert.Empty(tenant.GetLoanings(NotReturned));
            // Without a filter the loan is still listed. Its return date comes back as today at
            // midnight, so only the date part is stored.
            Assert.Equal(DateTime.Today, tenant.GetLoanings().Single().returnDate);
            Assert.Equal("1", Column("copies", "status_id", loaning.copy.Id));
            // returned is stored as the integer 1, read as long.
            Assert.Equal(1L, TestDatabase.Scalar("SELECT returned FROM loaning_checks WHERE loaning_id = '" + loaning.Id + "'"));
        }

        [Fact]
        public void PartOfASaleIsReturned()
        {
            Beneficiairy buyer = NewBeneficiairy();
            // Saved without a transaction through the parameterless Save.
            Sale sale = new Sale { createdAt = DateTime.Now, buyer = buyer, copy = NewCopy("Vente"), comment = "", price = 2, quantity = 3, date = DateTime.Now };
            sale.copy.Status = Status.get("4");
            Assert.True(sale.Save());

            // As LoaningSaleReturn.buttonValid_Click does when 2 of the 3 come back.
            Sale listed = buyer.GetSales().Single();
            listed.copy.Status = Status.get("1");
            listed.updatedAt = DateTime.Now;
            // 3 sold minus 2 returned leaves 1 on the sale row.
            listed.quantity -= 2;
            SQLiteTransaction transaction = ConnectionSQLite.getDbInstance().getTransaction();
            Assert.True(listed.Save(transaction));
            transaction.Commit();

            Assert.Equal(1, Sale.GetAll().Single(s => s.Id == sale.Id).quantity);
            // The copy goes back to status "1" even though one unit is still sold.
            Assert.Equal("1", Column("copies", "status_id", sale.copy.Id));
        }

        /// <summary>A sale changed elsewhere after it was cached is reloaded by replace.</summary>
        [Fact]
        public void ReplacedSaleTakesItsNewDate()
        {
            // A sale with a fixed date that is saved, then cached by the Sale.get call that
            // follows.
            Sale sale = new Sale { createdAt = DateTime.Now, buyer = NewBeneficiairy(), copy = NewCopy("Vente"), comment = "", price = 2, quantity = 1, date = new DateTime(2026, 3, 2, 10, 0, 0) };
            sale.copy.Status = Status.get("4");
            Assert.True(sale.Save());
            Sale.get(sale.Id);

            // GetAll builds a separate object from the table, standing in for a change made
            // outside the cache.
            Sale changed = Sale.GetAll().Single(s => s.Id == sale.Id);
            // Moves the date three days later and saves it behind the cached entry.
            changed.date = new DateTime(2026, 3, 5, 10, 0, 0);
            Assert.True(changed.Save());
            // Without this reload, Sale.get would go on returning the cached object with the first
            // date.
            Sale.replace(sale.Id);

            Assert.Equal(new DateTime(2026, 3, 5, 10, 0, 0), Sale.get(sale.Id).date);
        }

        /// <summary>A payment for a sale, loaded by id and saved again, keeps its link and comment.</summary>
        [Fact]
        public void PaymentLoadedByIdKeepsItsLinkAndComment()
        {
            // entityGroupId is a random id; no sale row is needed for the payment to save.
            Payment payment = new Payment { paymentType = Payment.payment, paymentMethod = Payment.cash, entityLabel = Payment.saleEntity, entityGroupId = NewId(), amount = 5, comment = "Acompte", createdAt = DateTime.Now, updatedAt = DateTime.Now };
            Assert.True(payment.Save());

            Payment loaded = Payment.get(payment.Id);
            // The stored entity code is shown through EntityView; the sale entity shows as "Vente"
            // while the column holds "sale".
            Assert.Equal("Vente", loaded.EntityView);
            // Saving the loaded payment again must write back the entity and comment it was read
            // with, not blanks.
            Assert.True(loaded.Save());

            Assert.Equal("sale", Column("payments", "entity", payment.Id));
            Assert.Equal("Acompte", Column("payments", "comment", payment.Id));
        }

        [Fact]
        public void PaymentWithBlankColumnsShowsDashes()
        {
            // No type, method or entity is set, so those columns are saved empty.
            Payment payment = new Payment { createdAt = DateTime.Now, updatedAt = DateTime.Now };
            Assert.True(payment.Save());

            // GetAll takes a raw WHERE condition; id is backquoted as in the entities' own
            // queries.
            Payment listed = Payment.GetAll("`id` = '" + payment.Id + "'").Single();

            // Each view turns a blank column into "-".
            Assert.Equal("-", listed.EntityView);
            Assert.Equal("-", listed.PaymentTypeView);
            Assert.Equal("-", listed.PaymentMethodView);
        }

        /// <summary>A mode from the cache keeps its code and payment code when saved.</summary>
        [Fact]
        public void CachedModeIsSavedWithItsCodes()
        {
            string id = NewId();
            // The mode is inserted with SQL, outside the cache, and disabled.
            TestDatabase.Execute("INSERT INTO modes (id, name, code, payment_code, enabled) VALUES ('" + id + "', 'Ludothèque', 'ludo', 'jeux', 0)");
            // Empties the mode cache so Mode.get loads the new row from the table.
            Mode.reset();

            Assert.True(Mode.get(id).Save());

            // Both codes must survive a save of the cached mode unchanged.
            Assert.Equal("ludo", Column("modes", "code", id));
            Assert.Equal("jeux", Column("modes", "payment_code", id));
        }

        /// <summary>A 14-day loan started 10 days ago, extended by 7 days, ends 21 days after its start.</summary>
        [Fact]
        public void ExtendedLoanKeepsTheAddedCyclesAndItsNewEndDate()
        {
            Beneficiairy tenant = NewBeneficiairy();
            // A 14-day loan dated 10 days back.
            Lend(tenant, NewCopy(durationType: "1"), 14, DateTime.Today.AddDays(-10));

            // As LoaningExtend.buttonValid_Click does with the loan from the manager's grid.
            Loaning loaning = tenant.GetLoanings(NotReturned).Single();
            // 14 + 7 = 21 days.
            loaning.durationNumber += 7;
            // The three-argument overload counts from the loan's own start: (today − 10) + 21 =
            // today + 11.
            loaning.endDate = Loaning.ComputeLoaningEndDate(loaning.copy, loaning.durationNumber, loaning.startDate);
            // The expected return date moves with the end date.
            loaning.expectedReturnDate = loaning.endDate;
            loaning.updatedAt = DateTime.Now;
            SQLiteTransaction transaction = ConnectionSQLite.getDbInstance().getTransaction();
            Assert.True(loaning.Save(transaction));
            transaction.Commit();

            Loaning extended = tenant.GetLoanings(NotReturned).Single();
            Assert.Equal(21, extended.durationNumber);
            Assert.Equal(DateTime.Today.AddDays(11), extended.endDate);
            // An extension leaves the copy lent, status "2".
            Assert.Equal("2", Column("copies", "status_id", loaning.copy.Id));
        }

        [Fact]
        public void LimitsCountOngoingLoansAndLateOnesOnly()
        {
            Beneficiairy tenant = NewBeneficiairy();
            // A one-day loan started 5 days ago whose end is then forced 2 days into the past and
            // saved without a transaction, making it the one late loan.
            Loaning late = Lend(tenant, NewCopy(), 1, DateTime.Now.AddDays(-5));
            late.endDate = DateTime.Today.AddDays(-2);
            Assert.True(late.Save());
            // A current loan ending in 4 days: ongoing but not late.
            Lend(tenant, NewCopy(), 4, DateTime.Now);
            Loaning returned = Lend(tenant, NewCopy(), 1, DateTime.Now.AddDays(-5));
            // A return date other than year 1 takes the loan out of both queries.
            returned.returnDate = DateTime.Now.AddDays(-1);
            Assert.True(returned.Save());
            Loaning cancelled = Lend(tenant, NewCopy(), 1, DateTime.Now);
            // A return date equal to the start date marks a cancelled loan; start_date !=
            // return_date below leaves it out.
            cancelled.returnDate = cancelled.startDate;
            Assert.True(cancelled.Save());

            // The two queries LoaningSaleManager.CanAddCopy counts against the limits.
            List<Loaning> ongoing = tenant.GetLoanings(" AND `loanings`.`return_date` = '" + new DateTime(1, 1, 1).ToString("yyyy-MM-dd") + "' AND `loanings`.`start_date` != `loanings`.`return_date`");
            // Late adds an end date before today, compared as yyyy-MM-dd text.
            List<Loaning> lates = tenant.GetLoanings(" AND `loanings`.`return_date` = '" + new DateTime(1, 1, 1).ToString("yyyy-MM-dd") + "' AND `loanings`.`start_date` != `loanings`.`return_date` AND `loanings`.`end_date` < '" + DateTime.Today.ToString("yyyy-MM-dd") + "'");

            // Late plus current gives 2; returned and cancelled are excluded.
            Assert.Equal(2, ongoing.Count);
            Assert.Equal(late.Id, lates.Single().Id);
            // NewCopy's default maxLoaning is 5, read through copy, reference and medium.
            Assert.Equal(5, ongoing[0].copy.reference.medium.maxLoaning);
        }

        [Fact]
        public void EndDateFollowsTheDurationTypeOfTheMedium()
        {
            // DayOfWeek as a number, Sunday 0 to Saturday 6, the scale the cycle days use.
            int today = (int)DateTime.Now.DayOfWeek;
            // Wraps Saturday (6) round to Sunday (0).
            int tomorrow = (today + 1) % 7;

            // Type "1" counts days: 2 → 2 days.
            Assert.Equal(DateTime.Today.AddDays(2), Loaning.ComputeLoaningEndDate(NewCopy(durationType: "1"), 2).Date);
            // Type "2" counts weeks: 2 → 14 days.
            Assert.Equal(DateTime.Today.AddDays(14), Loaning.ComputeLoaningEndDate(NewCopy(durationType: "2"), 2).Date);
            // Two units of type "3" come out at 60 days.
            Assert.Equal(DateTime.Today.AddDays(60), Loaning.ComputeLoaningEndDate(NewCopy(durationType: "3"), 2).Date);
            // One cycle day: a loan on that day lasts whole weeks, one made the day before runs
            // to the cycle day first.
            Assert.Equal(DateTime.Today.AddDays(14), Loaning.ComputeLoaningEndDate(NewCopy(durationType: "4", startDay: today, endDay: today), 2).Date);
            // Tomorrow is the cycle day, so the first cycle ends after 1 day and the second adds
            // 7: 1 + 7 = 8.
            Assert.Equal(DateTime.Today.AddDays(8), Loaning.ComputeLoaningEndDate(NewCopy(durationType: "4", startDay: tomorrow, endDay: tomorrow), 2).Date);
        }

        /// <summary>
        /// Cycle days are DayOfWeek numbers, Sunday 0, and a cycle may wrap the weekend: from
        /// Friday to Monday, a Monday loan of one cycle ends on Friday and a forced Saturday loan
        /// on Monday; from Sunday to Wednesday, a Sunday loan ends on Wednesday.
        /// </summary>
        [Fact]
        public void CycleEndDatesCountForwardAcrossTheWeekend()
        {
            // Friday is 5 and Monday 1, so this cycle wraps the weekend.
            Copy fridayToMonday = NewCopy(durationType: "4", startDay: 5, endDay: 1);
            Copy sundayToWednesday = NewCopy(durationType: "4", startDay: 0, endDay: 3);
            // A Monday; the other start days are offsets from it.
            DateTime monday = new DateTime(2026, 12, 14);

            // Each cycle runs to the next cycle day: from Monday, the first is the Friday, 4 days
            // on.
            Assert.Equal(new DateTime(2026, 12, 18), Loaning.ComputeLoaningEndDate(fridayToMonday, 1, monday));
            // Monday + 5 is a Saturday, inside the cycle; its next cycle day is the Monday 2 days
            // later.
            Assert.Equal(new DateTime(2026, 12, 21), Loaning.ComputeLoaningEndDate(fridayToMonday, 1, monday.AddDays(5)));
            // From the next Monday, two cycles reach Friday, then the Monday after: 7 days in all.
            Assert.Equal(new DateTime(2026, 12, 28), Loaning.ComputeLoaningEndDate(fridayToMonday, 2, monday.AddDays(7)));
            // Monday − 1 is a Sunday, the start day; one cycle ends on Wednesday, 3 days later.
            Assert.Equal(new DateTime(2026, 12, 16), Loaning.ComputeLoaningEndDate(sundayToWednesday, 1, monday.AddDays(-1)));
        }

        /// <summary>
        /// The Référence filter of LoaningsList and SalesList compares a reference of the list
        /// with a loan's own, each loaded with its picture.
        /// </summary>
        [Fact]
        public void ReferenceWithAPictureMatchesItsLoans()
        {
            Copy copy = NewCopy();
            // Stores a few bytes in the image column, so both loads below carry a picture.
            TestDatabase.Execute("UPDATE `references` SET image = X'89504E470D0A1A0A' WHERE id = '" + copy.reference.Id + "'");
            // The list opens on caches loaded after the picture was saved, as after a start.
            Reference.reset();
            Copy.reset();
            // Two empty filters list every reference; this one is picked out by id.
            Reference listed = Reference.GetAll("", "").Single(r => r.Id == copy.reference.Id);

            // The copy's reference, loaded its own way, must still equal the listed one.
            Assert.True(Copy.get(copy.Id).reference.Equals(listed));
        }

        [Fact]
        public void BeneficiaryProviderFindsANameWithAnApostrophe()
        {
            // The apostrophe is doubled by NewBeneficiairy. The GUID suffix keeps the name unique
            // in the shared database.
            Beneficiairy darc = NewBeneficiairy("D'Arc-" + NewId().Substring(0, 6));

            // The last name plus a lower-case start of the first name; both words must match.
            List<Beneficiairy> found = new BeneficiairiesSuggestionProvider().GetSuggestions(darc.lastname + " jea").Cast<Beneficiairy>().ToList();

            Assert.Equal(darc.Id, found.Single().Id);
            // Its text is what LoaningsList and SalesList split to filter on the beneficiary.
            Assert.Equal(darc.matricule + " | " + darc.lastname + " | Jeanne", found.Single().ToString());
        }
    }
}
