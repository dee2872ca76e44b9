/*
 * Checks the settings entities, from categories, supports, sites and reasons to references with
 * their copies, beneficiaries and the export columns, by saving, listing, editing and logically
 * deleting them as the settings windows do. Tests build entities directly or insert beneficiary
 * rows with raw SQL, then read them back through the entity lists or straight from the tables with
 * TestDatabase.Scalar. Categories and supports each have a row in rights, coded by a prefix plus
 * the entity id, whose name and delete flag follow the entity. Values that must be unique carry
 * the run suffix of the test instance.
 */
using Mediatheque.Entity;
using System;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Mediatheque.Tests
{
    /// <summary>
    /// The Paramètres jobs as their windows run them, through the entities (the windows themselves
    /// need WPF, which doesn't run here).
    /// </summary>
    public class ParametersTests
    {
        /// <summary>
        /// Barcodes, ids and names that must not repeat carry it: the test database outlives a run.
        /// </summary>
        private readonly string run = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// xUnit creates an instance per test, so Ensure runs before each one and each test gets
        /// its own run value.
        /// </summary>
        public ParametersTests()
        {
            TestDatabase.Ensure();
        }

        private static object RightOf(string code, string column)
        {
            // The column name is backquoted because one of those read is `delete`, an SQL keyword.
            return TestDatabase.Scalar("SELECT `" + column + "` FROM rights WHERE code = '" + code + "'");
        }

        [Fact]
        public void CategoryIsAddedRenamedAndDeletedWithItsRight()
        {
            // CategoryAdd
            Category category = new Category();
            // Set through the Name property, which the right's name follows.
            category.Name = "Catégorie P4";
            Assert.True(category.Save());
            // The right's code is "CATEGORY_" plus the new category id, so it is only known after
            // Save.
            string code = "CATEGORY_" + category.Id;
            // COUNT(*) comes back as an SQLite integer, hence 1L.
            Assert.Equal(1L, TestDatabase.Scalar("SELECT COUNT(*) FROM rights WHERE code = '" + code + "'"));
            Assert.Equal("CATEGORY", RightOf(code, "group_code"));
            // Saved again as CategoryAdd left it, it updates that right and adds none.
            Assert.True(category.Save());
            Assert.Equal(1L, TestDatabase.Scalar("SELECT COUNT(*) FROM rights WHERE name = 'Accès à la location de la catégorie Catégorie P4'"));

            // CategoryManagement lists it; CategoryModif renames the listed one, and its right follows.
            Category listed = Category.GetAll("").Single(c => c.Id == category.Id);
            listed.Name = "Catégorie P4 bis";
            Assert.True(listed.Save());
            // The id constructor reads the category straight from the table.
            Assert.Equal("Catégorie P4 bis", new Category(category.Id).name);
            Assert.Equal("Accès à la location de la catégorie Catégorie P4 bis", RightOf(code, "name"));

            // Supprimer
            Assert.True(listed.LogicalDelete());
            Assert.DoesNotContain(Category.GetAll(""), c => c.Id == category.Id);
            Assert.Equal(1L, RightOf(code, "delete"));
        }

        [Fact]
        public void MediumIsAddedEditedAndDeletedWithItsRight()
        {
            // The first duration type serves as both the loan and the penalty type.
            DurationType days = DurationType.GetAll().First();
            // MediumAdd
            Medium medium = new Medium
            {
                Name = "Support P4",
                code = "SP4",
                enabled = true,
                durationType = days,
                penaltyAmount = 2.5,
                penaltyDurationType = days,
                createdAt = DateTime.Now,
                updatedAt = new DateTime(1, 1, 1, 1, 1, 1),
                accountingCode = 706000,
                duration = 3,
                maxLoaning = 2,
                maxLate = 1,
                startDay = -1,
                endDay = -1
            };
            // null: saved without a transaction.
            Assert.True(medium.Save(null));
            string code = "MEDIUM_" + medium.Id;
            Assert.Equal("MEDIUM", RightOf(code, "group_code"));
            // Saved again as MediumAdd left it, it updates that right and adds none.
            Assert.True(medium.Save(null));
            Assert.Equal(1L, TestDatabase.Scalar("SELECT COUNT(*) FROM rights WHERE name = 'Accès à la location du support Support P4'"));

            // MediumManager lists it; MediumModif edits the listed one.
            Medium listed = Medium.GetAll().Single(m => m.Id == medium.Id);
            // The fractional penalty and the long duration must come back as saved.
            Assert.Equal(2.5, listed.penaltyAmount);
            Assert.Equal(3L, listed.duration);
            listed.Name = "Support P4 bis";
            listed.maxLoaning = 4;
            Assert.True(listed.Save());
            // Empties the support cache so the next list is read from the table, not the edited
            // object.
            Medium.reset();
            Medium edited = Medium.GetAll().Single(m => m.Id == medium.Id);
            Assert.Equal("Support P4 bis", edited.name);
            Assert.Equal(4L, edited.maxLoaning);
            Assert.Equal("Accès à la location du support Support P4 bis", RightOf(code, "name"));

            Assert.True(edited.LogicalDelete());
            Assert.DoesNotContain(Medium.GetAll(), m => m.Id == medium.Id);
            // The support's right is flagged deleted with it.
            Assert.Equal(1L, RightOf(code, "delete"));
        }

        /// <summary>
        /// MediumAdd and CategoryAdd save through the entities while the caches are already
        /// filled; a reference of the new support and category then loads with both, and under
        /// fr-FR the late fee comes back as saved.
        /// </summary>
        [Fact]
        public void ReferenceOfASupportAndCategoryAddedInTheSessionLoadsWithThem()
        {
            // Saved and restored in finally so fr-FR doesn't leak to other tests.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fr-FR");
            try
            {
                // Filled as by any earlier screen.
                Medium.get("1");
                Category.get("1");
                DurationType days = DurationType.GetAll().First();
                // run keeps the name and code unique across runs.
                Medium medium = new Medium { Name = "Support " + run, code = "S" + run, durationType = days, penaltyAmount = 2.5, penaltyDurationType = days };
                Assert.True(medium.Save(null));
                Category category = new Category { Name = "Catégorie " + run };
                Assert.True(category.Save());
                // An empty tag dictionary is given explicitly; 12.5 tests the decimal under fr-FR.
                Reference reference = new Reference { name = "Référence " + run, reference = run, type = "Location", medium = medium, category = category, depositCheckAmount = 12.5, tags = new System.Collections.Generic.Dictionary<Tag, string>() };
                // The result of this Save isn't asserted; the reads below show whether it stored
                // the reference.
                reference.Save(null);

                Reference read = Reference.get(reference.Id);
                // Both links are compared at once as an id array.
                Assert.Equal(new[] { medium.Id, category.Id }, new[] { read.medium.Id, read.category.Id });
                // The support's late fee, 2.5, must come back through the reference under fr-FR.
                Assert.Equal(2.5, read.medium.penaltyAmount);
                Assert.Equal(12.5, read.depositCheckAmount);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void SitesListedLeaveOutDeletedOnesAndTheSettingsLeaveOutDisabledOnes()
        {
            // SiteModifAdd
            Site site = new Site { name = "Site P4", enabled = true };
            Assert.True(site.Save());
            Assert.Contains(Site.GetAll(""), s => s.Id == site.Id);
            // The filter is raw SQL, the one the settings window's site list uses.
            Assert.Contains(Site.GetAll(" enabled = 1 "), s => s.Id == site.Id);

            // Disabled: still managed, but GeneralManager's list leaves it out.
            site.enabled = false;
            Assert.True(site.Save());
            Assert.Contains(Site.GetAll(""), s => s.Id == site.Id);
            // Disabled: still in the unfiltered list, absent from the enabled one.
            Assert.DoesNotContain(Site.GetAll(" enabled = 1 "), s => s.Id == site.Id);

            // SiteManager's Supprimer
            Assert.True(site.LogicalDelete());
            // After the logical delete even the unfiltered list leaves it out.
            Assert.DoesNotContain(Site.GetAll(""), s => s.Id == site.Id);
        }

        [Fact]
        public void DelayAndFreeLoanReasonsAreAddedEditedAndDeleted()
        {
            // ReasonDelayModifAdd, new then edited
            ReasonDelay delay = new ReasonDelay { name = "Retard P4", code = "RP4", enabled = true };
            Assert.True(delay.Save());
            delay.name = "Retard P4 bis";
            delay.enabled = false;
            // The second save updates the same row rather than adding one.
            Assert.True(delay.Save());
            ReasonDelay readDelay = new ReasonDelay(delay.Id);
            Assert.Equal("Retard P4 bis", readDelay.name);
            // The code is kept although only the name and enabled flag changed.
            Assert.Equal("RP4", readDelay.code);
            Assert.False(readDelay.enabled);
            Assert.True(readDelay.LogicalDelete());
            // reasons_delay keeps the row with its delete flag set to 1.
            Assert.Equal(1L, TestDatabase.Scalar("SELECT `delete` FROM reasons_delay WHERE id = '" + delay.Id + "'"));

            // FreeLoaningReasonModifAdd, new then edited
            FreeLoaningReason free = new FreeLoaningReason { name = "Gratuit P4", code = "GP4", enabled = true };
            Assert.True(free.Save());
            free.name = "Gratuit P4 bis";
            Assert.True(free.Save());
            FreeLoaningReason readFree = new FreeLoaningReason(free.Id);
            Assert.Equal("Gratuit P4 bis", readFree.name);
            Assert.Equal("GP4", readFree.code);
            // Only the name was edited, so the free-loan reason stays enabled.
            Assert.True(readFree.enabled);
            Assert.True(readFree.LogicalDelete());
            // Free-loan reasons have their own table, reasons_free.
            Assert.Equal(1L, TestDatabase.Scalar("SELECT `delete` FROM reasons_free WHERE id = '" + free.Id + "'"));
        }

        [Fact]
        public void CopiesOfAReferenceAreListedAndOneIsRenamed()
        {
            DurationType days = DurationType.GetAll().First();
            Medium medium = new Medium { Name = "Support copies P4", code = "SCP4", durationType = days, penaltyDurationType = days };
            Assert.True(medium.Save(null));
            // ReferenceAdd: the reference, then one copy per barcode.
            Reference reference = new Reference { name = "Référence P4", reference = "RP4", type = "Location", medium = medium, tags = new System.Collections.Generic.Dictionary<Tag, string>() };
            reference.Save(null);
            // One copy per barcode, each prefixed with run so barcodes don't repeat across runs.
            foreach (string bareCode in new[] { "1", "2" })
            {
                // Status "1" and site "1" exist in the test database; Save(null) saves without a
                // transaction.
                Assert.True(new Copy { reference = reference, bareCode = run + bareCode, Status = Status.get("1"), site = Site.get("1") }.Save(null));
            }

            // The reference as CopyList re-reads it after adding a copy hands its copies to
            // ReferenceCopiesList.
            Reference listed = Reference.get(reference.Id);
            // Copies come back in no set order, so barcodes are sorted before comparing.
            Assert.Equal(new[] { run + "1", run + "2" }, listed.copies.Select(c => c.BareCode).OrderBy(c => c));
            // Status "1" shows as "Disponible".
            Assert.All(listed.copies, c => Assert.Equal("Disponible", c.StatusView));

            // CopyModif on one of them.
            Copy copy = listed.copies.Single(c => c.BareCode == run + "2");
            copy.bareCode = run + "3";
            // IsValidated returns messages whose first entry is "" when the copy is valid.
            Assert.Equal("", copy.IsValidated()[0]);
            Assert.True(copy.Save(null));
            // Once saved, the copy's own barcode doesn't count as taken.
            Assert.Equal("", copy.IsValidated()[0]);
            // Empties the copy cache so the reference built below reads its copies from the table.
            Copy.reset();
            Assert.Equal(new[] { run + "1", run + "3" }, new Reference(reference.Id).copies.Select(c => c.BareCode).OrderBy(c => c));
            copy.bareCode = run + "1";
            // run + "1" belongs to the other copy, so validation names it as already used.
            Assert.Equal(run + "1 est déjà utilisé.", copy.IsValidated()[0]);
        }

        /// <summary>
        /// Deleting a reference (CopyList) is refused while another reference links to it.
        /// </summary>
        [Fact]
        public void ReferenceLinkedToByAnotherIsNotDeleted()
        {
            // A blank, unsaved medium shared by both references.
            Medium medium = new Medium();
            Reference linked = new Reference { name = "Lié " + run, reference = "L" + run, type = "Location", medium = medium, tags = new System.Collections.Generic.Dictionary<Tag, string>() };
            linked.Save(null);
            // The second reference points at the first through linkReference.
            new Reference { name = "Liant " + run, reference = "R" + run, type = "Location", medium = medium, linkReference = linked, tags = new System.Collections.Generic.Dictionary<Tag, string>() }.Save(null);

            // The link alone makes CanDelete refuse.
            Assert.False(linked.CanDelete());
        }

        /// <summary>
        /// replace reloads one cached entry: a category deleted since leaves the cache, and a cache
        /// not loaded yet is left alone.
        /// </summary>
        [Fact]
        public void CacheReplaceDropsADeletedCategoryAndWaitsForTheCache()
        {
            Category category = new Category { Name = "Catégorie " + run };
            Assert.True(category.Save());
            // Loads the category into the cache.
            Assert.NotNull(Category.get(category.Id));
            Assert.True(category.LogicalDelete());
            Category.replace(category.Id);
            // After the delete, replace removes it, so get returns null.
            Assert.Null(Category.get(category.Id));

            // Each cache is emptied and then replaced; there is no assert, so the test fails only
            // if replace throws on a cache not loaded.
            Medium.reset();
            Medium.replace("1");
            Supplier.reset();
            Supplier.replace("1");
        }

        private void InsertBeneficiary(string id, string matricule, string firstname, string lastname)
        {
            // The id is prefixed with run. check_date year 1 and deposit_check 0 mean no cheque;
            // is_active 1 and `delete` 0 keep the row listed. contract_type 'CDD P4' is what
            // GetContractsType should return below.
            TestDatabase.Execute("INSERT INTO beneficiairies (id, jallevia_id, matricule, firstname, lastname, private_email, exit_date, contract_type, deposit_check, check_number, check_date, wallet_id, is_active, `delete`) " +
                "VALUES ('" + run + id + "', 0, '" + matricule + "', '" + firstname + "', '" + lastname + "', '', '2030-01-31', 'CDD P4', 0, 0, '0001-01-01', -1, 1, 0)");
        }

        [Fact]
        public void BeneficiariesListSuggestsByEveryWordTyped()
        {
            // Two beneficiaries share a last name made unique by run.
            InsertBeneficiary("1", "M1", "Jeanne", "Zorbalet" + run);
            InsertBeneficiary("2", "M2", "Paul", "Zorbalet" + run);
            var provider = new Mediatheque.AutoComplete.BeneficiairiesSuggestionProvider();

            // Two letters are too few: the provider returns null, not an empty list.
            Assert.Null(provider.GetSuggestions("Zo"));
            // Lower-case input still finds both, so matching ignores case.
            var both = provider.GetSuggestions("zorbalet" + run).Cast<Beneficiairy>().ToList();
            Assert.Equal(new[] { run + "1", run + "2" }, both.Select(b => b.Id).OrderBy(id => id));
            // A second word narrows the match to the one whose first name fits.
            var one = provider.GetSuggestions("Zorbalet" + run + " Paul").Cast<Beneficiairy>().Single();
            // The text GetAutoCompleteRestrictions splits to filter the list.
            Assert.Equal("M2 | Zorbalet" + run + " | Paul", one.ToString());
            // The contract types come from the stored rows, so the inserted 'CDD P4' appears.
            Assert.Contains("CDD P4", Beneficiairy.GetContractsType());
        }

        [Fact]
        public void DepositChequeOfABeneficiaryIsSavedAndListed()
        {
            InsertBeneficiary("3", "M3", "Marc", "Quillard");
            // BeneficiairyModif on the listed beneficiary
            Beneficiairy beneficiairy = Beneficiairy.GetAll("", "", false).Single(b => b.Id == run + "3");
            beneficiairy.depositCheck = true;
            beneficiairy.checkNumber = 7654321;
            // A leap day, so the date must survive the save and load unchanged.
            beneficiairy.checkDate = new DateTime(2024, 2, 29);
            Assert.True(beneficiairy.Save());

            Beneficiairy listed = Beneficiairy.GetAll("", "", false).Single(b => b.Id == run + "3");
            // The views show true as "Oui", the number as text and the date as day/month/year.
            Assert.Equal(new[] { "Oui", "7654321", "29/02/2024" }, new[] { listed.DepositCheckView, listed.CheckNumberView, listed.CheckDateView });
            // The exit date written by InsertBeneficiary comes back as a DateTime.
            Assert.Equal(new DateTime(2030, 1, 31), listed.exitDate);
        }

        /// <summary>
        /// ToExcel itself takes a WPF ItemCollection, so the cells its rows get are read through
        /// the same lookup, for the rows of CopyList and BeneficiairiesList.
        /// </summary>
        [Fact]
        public void ExportWritesTheColumnsTheListsShow()
        {
            Type generator = typeof(Mediatheque.Tools.PdfGenerator);
            // columns is a private static map from an item's type name to the property paths it
            // exports; it is reached by reflection.
            var columns = (System.Collections.Generic.Dictionary<string, string[]>)generator.GetField("columns", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // CellValue is the private lookup that turns an item and a path into the cell text.
            MethodInfo cell = generator.GetMethod("CellValue", BindingFlags.NonPublic | BindingFlags.Static);
            // Builds a row in column order, as the export does for each item; a type absent from
            // columns throws KeyNotFoundException.
            Func<object, string[]> row = item => columns[item.GetType().Name].Select(path => (string)cell.Invoke(null, new object[] { item, path })).ToArray();

            Reference reference = new Reference { name = "Le livre", reference = "REF-P4", type = "Vente" };
            // A reference exports its name, code and type.
            Assert.Equal(new[] { "Le livre", "REF-P4", "Vente" }, row(reference));

            Beneficiairy beneficiairy = new Beneficiairy
            {
                lastname = "Martin",
                firstname = "Léa",
                contractType = "CDI",
                exitDate = new DateTime(2025, 6, 30),
                matricule = "M42",
                depositCheck = true,
                checkNumber = 1234567,
                checkDate = new DateTime(2024, 1, 15)
            };
            // Dates come out as day/month/year, the cheque flag as "Oui" and the cheque number as
            // text.
            Assert.Equal(new[] { "Martin", "Léa", "CDI", "30/06/2025", "M42", "Oui", "1234567", "15/01/2024" }, row(beneficiairy));
        }
    }
}
