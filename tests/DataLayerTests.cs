/*
 * Tests the entity layer against a prepared database. xUnit builds a new instance for each test,
 * so every test first calls TestDatabase.Ensure. The tests check that the settings, modes and site
 * the session relies on are present, and that settings are found by code and by id. They also
 * check saving, changing and deleting through the entities, and how dates and decimals are stored
 * and exported. TestDatabase.Scalar reads back the raw column values.
 */
using Mediatheque.Entity;
using System;
using Xunit;

namespace Mediatheque.Tests
{
    public class DataLayerTests
    {
        public DataLayerTests()
        {
            TestDatabase.Ensure();
        }

        [Fact]
        public void ShippedSchemaHoldsEverySettingTheSessionNeeds()
        {
            // CurrentSession shuts the program down when one of these is missing.
            foreach (string code in new[] { "date_update", "deposit_check", "max_loaning", "max_late", "url", "force_beneficiairies_sync",
                "wallet_accounting_code", "beneficiairy_accounting_code", "free_loaning", "ws_environment_id",
                "loanings_calling_again_number_hours", "reloaning_period_days_number", "alert_beneficiary_wallet", "firstStart" })
            {
                // The test counts an Id of "-1" as not found, so each code must match a row.
                Assert.NotEqual("-1", new Parameter(code, isCode: true).Id);
            }
            Assert.NotEqual("-1", new Mode("media").Id);
            Assert.NotEqual("-1", new Mode("brico").Id);
            // The site setting holds a site id, and that site must exist as well.
            Assert.NotEqual("-1", Site.get(new Parameter("site", isCode: true).value).Id);
        }

        [Fact]
        public void SettingIsFoundByCodeAndById()
        {
            Parameter byCode = new Parameter("firstStart", true);
            Parameter byId = new Parameter(byCode.Id);

            Assert.Equal("1", byCode.value);
            Assert.Equal("firstStart", byId.code);
            Assert.Equal("1", byId.value);
            // Without isCode the string is taken as an id, so the code alone gives "-1", while the
            // real id gives back both code and value.
            Assert.Equal("-1", new Parameter("firstStart").Id);
        }

        [Fact]
        public void EntityIsSavedChangedAndDeleted()
        {
            Site site = new Site { name = "Annexe", enabled = true };
            Assert.True(site.Save());
            // A fresh instance built from the id reads the row from the database, not the object
            // in memory.
            Assert.Equal("Annexe", new Site(site.Id).name);

            site.name = "Annexe nord";
            Assert.True(site.Save());
            Assert.Equal("Annexe nord", new Site(site.Id).name);
            // Saving an existing row must stamp date_update; the check only rules out the zero
            // DateTime written as text.
            Assert.NotEqual("0001-01-01 00:00:00", TestDatabase.Scalar("SELECT date_update FROM sites WHERE id = '" + site.Id + "'"));

            Assert.True(site.Delete());
            // Compared with a long, so the count must come back as a 64-bit integer; a boxed int 0
            // would not be equal.
            Assert.Equal(0L, TestDatabase.Scalar("SELECT COUNT(*) FROM sites WHERE id = '" + site.Id + "'"));
        }

        [Fact]
        public void CopyIsSavedWithTheDatesItWasGiven()
        {
            DateTime created = new DateTime(2024, 3, 5, 10, 30, 0);
            Copy copy = new Copy
            {
                bareCode = "DATES-1",
                reference = new Reference(),
                status = new Status(),
                site = new Site(),
                createdAt = created,
                updatedAt = created.AddDays(1)
            };
            // New, unsaved Reference, Status and Site objects are enough for this save to succeed.
            Assert.True(copy.Save());

            // Dates are stored as "yyyy-MM-dd HH:mm:ss" text. The second check shows that
            // updatedAt is kept as given (5 March plus one day is 6 March) rather than replaced by
            // the time of the save.
            Assert.Equal("2024-03-05 10:30:00", TestDatabase.Scalar("SELECT created_at FROM copies WHERE id = '" + copy.Id + "'"));
            Assert.Equal("2024-03-06 10:30:00", TestDatabase.Scalar("SELECT updated_at FROM copies WHERE id = '" + copy.Id + "'"));
            copy.Delete();
        }

        /// <summary>
        /// Loanings and sales look their copy up once per row, so a copy is found again from the
        /// cache, here one whose status is gone.
        /// </summary>
        [Fact]
        public void CopyWithoutAStatusIsFoundAgain()
        {
            Copy copy = new Copy { bareCode = "GET-1", reference = new Reference(), status = new Status(), site = new Site() };
            Assert.True(copy.Save());

            // Both the first lookup and the repeat must give a null status.
            Assert.Null(Copy.get(copy.Id).status);
            Assert.Null(Copy.get(copy.Id).status);
            copy.Delete();
        }

        /// <summary>
        /// The multi-site export sends each row as its (string id) constructor and
        /// getObjectData(true) give it; under fr-FR, as the program runs.
        /// </summary>
        [Fact]
        public void SupplierAndPriceAreExportedAsStored()
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // fr-FR writes decimals with a comma, so under it 12.5 must still come out as "12.5",
            // not "12,5".
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fr-FR");
            try
            {
                Supplier supplier = new Supplier { name = "Fournisseur" };
                Assert.True(supplier.Save());
                // date_update must come out as exactly the text the table holds, not reformatted
                // through the culture.
                Assert.Equal(TestDatabase.Scalar("SELECT date_update FROM suppliers WHERE id = '" + supplier.Id + "'"), new Supplier(supplier.Id).getObjectData(true)["date_update"]);

                // Inserted with plain SQL, so the stored amount is exactly 12.5 before the entity
                // reads it.
                TestDatabase.Execute("INSERT INTO references_prices (id, reference_id, duration_type, amount) VALUES ('PRICE-1', '-1', 'jour', 12.5)");
                Assert.Equal("12.5", new ReferencePrice("PRICE-1").getObjectData(true)["amount"]);
            }
            finally
            {
                // Restored in finally, so a failed assertion does not leave fr-FR on the thread
                // for the tests that follow.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
