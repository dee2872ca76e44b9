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
                Assert.NotEqual("-1", new Parameter(code, isCode: true).Id);
            }
            Assert.NotEqual("-1", new Mode("media").Id);
            Assert.NotEqual("-1", new Mode("brico").Id);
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
            Assert.Equal("-1", new Parameter("firstStart").Id);
        }

        [Fact]
        public void EntityIsSavedChangedAndDeleted()
        {
            Site site = new Site { name = "Annexe", enabled = true };
            Assert.True(site.Save());
            Assert.Equal("Annexe", new Site(site.Id).name);

            site.name = "Annexe nord";
            Assert.True(site.Save());
            Assert.Equal("Annexe nord", new Site(site.Id).name);
            Assert.NotEqual("0001-01-01 00:00:00", TestDatabase.Scalar("SELECT date_update FROM sites WHERE id = '" + site.Id + "'"));

            Assert.True(site.Delete());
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
            Assert.True(copy.Save());

            Assert.Equal("2024-03-05 10:30:00", TestDatabase.Scalar("SELECT created_at FROM copies WHERE id = '" + copy.Id + "'"));
            Assert.Equal("2024-03-06 10:30:00", TestDatabase.Scalar("SELECT updated_at FROM copies WHERE id = '" + copy.Id + "'"));
            copy.Delete();
        }
    }
}
