/*
 * Checks that each statistics grid, its export and its row loader agree on column paths and cell
 * values, against the shared test database. Rows come from a literal SELECT through Load, or from
 * a query's own SQL through ProgramSql and Query, and both fill Statistic through LoadFromReader
 * with the query's method name. GridPaths reads the column bindings from the window's XAML, and
 * ExportPaths and Cells read PdfGenerator's private column map and its cell reader by reflection.
 * Condition and StateFiltered call the private loan-state restriction builder. NewBeneficiary and
 * Lend seed rows under fresh GUIDs, so tests sharing the database never see each other's rows.
 */
using Mediatheque.Entity;
using Mediatheque.Entity.ConnectionSQL;
using Mediatheque.Tools;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Xml.Linq;
using Xunit;

namespace Mediatheque.Tests
{
    /// <summary>
    /// The statistic queries name a WPF MessageBox in their catch, so Mono can't run them: each job
    /// is followed here from the row load the query hands its rows to (Statistic.LoadFromReader),
    /// through the columns its window binds, to the cells its Excel export writes; the queries'
    /// own SQL, read from their compiled code, runs on loans saved through Loaning.
    /// </summary>
    public class StatisticsTests
    {
        public StatisticsTests()
        {
            // Every test relies on the schema being in place before it inserts rows.
            TestDatabase.Ensure();
        }

        [Fact]
        public void DayMovementsShowAndExportWhatTheMovementQueryLoads()
        {
            // The beneficiary row lets the loader turn the id in the beneficiairy column into a
            // name, which the export writes as last name then first name.
            string beneficiary = Guid.NewGuid().ToString();
            TestDatabase.Execute("INSERT INTO beneficiairies (id, firstname, lastname) VALUES ('" + beneficiary + "', 'Lise', 'Moreau')");
            Statistic row = Load("SELECT 'MOV-1' AS copy_barcode, 'Perceuse' AS reference_name, 'Outillage' AS category_name, '" + beneficiary + "' AS beneficiairy", "getInOrOutMovements");

            // The out and in movement windows bind the same grid name, and both must match the one
            // "Statistic" export key.
            foreach (string window in new[] { "OutMovementsList", "InMovementsList" })
            {
                Assert.Equal(ExportPaths("Statistic"), GridPaths(window, "MovementsList"));
            }
            Assert.Equal(new[] { "Perceuse", "MOV-1", "Outillage", "Moreau Lise" }, Cells(row, "Statistic"));
        }

        [Fact]
        public void MostAndLeastLoanedReferencesShowAndExportWhatTheReferenceQueryLoads()
        {
            // The count column nb comes back from the export as text, so 3 is written as "3".
            Statistic row = Load("SELECT 'REF-1' AS copy_barcode, 'Scie' AS reference_name, 3 AS nb", "getMostOrLessUsedReferences");

            // The most and least used grids live in one window and each has its own export key,
            // but both keys export the same cells for one row.
            Assert.Equal(ExportPaths("Statisticmost"), GridPaths("ReferencesStatsList", "MostUsedReferencesList"));
            Assert.Equal(ExportPaths("Statisticless"), GridPaths("ReferencesStatsList", "LessUsedReferencesList"));
            Assert.Equal(new[] { "Scie", "REF-1", "3" }, Cells(row, "Statisticmost"));
            Assert.Equal(new[] { "Scie", "REF-1", "3" }, Cells(row, "Statisticless"));
        }

        /// <summary>LoaningsList and SalesList export every column they show, the last one too.</summary>
        [Fact]
        public void LoanAndSaleExportsHoldEveryColumnTheListsShow()
        {
            // Any binding settings after a comma in the loans grid are dropped, so only the path
            // part is compared with the export's path list.
            Assert.Equal(ExportPaths("Loaning"), GridPaths("LoaningSale/LoaningsList", "LoaningList").Select(path => path.Split(',')[0]));
            Assert.Equal(ExportPaths("Sale"), GridPaths("LoaningSale/SalesList", "SaleList"));
        }

        [Fact]
        public void BeneficiaryLoansShowAndExportWhatTheLoanQueryLoads()
        {
            string beneficiary = Guid.NewGuid().ToString();
            TestDatabase.Execute("INSERT INTO beneficiairies (id, firstname, lastname) VALUES ('" + beneficiary + "', 'Paul', 'Girard')");
            // The start date is given as ISO text, and the export writes it day first with
            // slashes.
            Statistic row = Load("SELECT '" + beneficiary + "' AS beneficiairy, 'LOAN-1' AS copy_barcode, 'Ponceuse' AS reference_name, 'Outils' AS medium_name, '2024-03-05' AS start_date, 'En cours' AS loaning_status", "getBeneficiairyLoaningList");

            Assert.Equal(ExportPaths("Statisticloanings"), GridPaths("BeneficiairiesLoaningsList", "BeneficiairyLoaningList"));
            Assert.Equal(new[] { "LOAN-1", "Ponceuse", "Outils", "05/03/2024", "En cours" }, Cells(row, "Statisticloanings"));
            // The row keeps the raw beneficiary id for the view, while the export shows only the
            // loan columns.
            Assert.Equal(beneficiary, row.BeneficiairyIdView);
        }

        [Fact]
        public void BeneficiaryLoansAreFilteredByTheTickedLoanStates()
        {
            // Ids are the beneficiary GUID plus a suffix, and StateFiltered strips the GUID so the
            // asserts read the suffix alone.
            string beneficiary = Guid.NewGuid().ToString();
            // A return date equal to the start date marks a cancelled loan, the year-one date a
            // loan not yet returned, and a return before the due date an ended one; the last loan
            // starts and ends before the window start.
            TestDatabase.Execute("INSERT INTO loanings (id, beneficiary_id, start_date, end_date, return_date) VALUES " +
                "('" + beneficiary + "-cancel', '" + beneficiary + "', '2024-05-02', '2024-05-09', '2024-05-02'), " +
                "('" + beneficiary + "-now', '" + beneficiary + "', '2024-05-02', '2024-05-09', '0001-01-01'), " +
                "('" + beneficiary + "-end', '" + beneficiary + "', '2024-05-02', '2024-05-09', '2024-05-08'), " +
                "('" + beneficiary + "-before', '" + beneficiary + "', '2024-04-01', '2024-04-08', '0001-01-01')");
            DateTime start = new DateTime(2024, 5, 1);

            // With only ongoing ticked, the unreturned loan from before the window start is left
            // out, so "now" is the only id.
            Assert.Equal(new[] { "now" }, StateFiltered(beneficiary, start, false, true, false));
            // Ticking cancelled and ended gives both in id order, because StateFiltered sorts by
            // id.
            Assert.Equal(new[] { "cancel", "end" }, StateFiltered(beneficiary, start, true, false, true));
            // With no state ticked, nothing matches.
            Assert.Empty(StateFiltered(beneficiary, start, false, false, false));
        }

        [Fact]
        public void BeneficiaryLoansOverlappingTheRangeAreKept()
        {
            // The returned loan lies wholly before the range; the running one starts before the
            // range and ends after it, so only its overlap keeps it.
            string beneficiary = NewBeneficiary();
            Lend(beneficiary, "-1", new DateTime(2023, 1, 2), new DateTime(2023, 1, 9), new DateTime(2023, 1, 9));
            Loaning running = Lend(beneficiary, "-1", new DateTime(2024, 4, 20), new DateTime(2024, 6, 20), new DateTime(1, 1, 1));

            Assert.Equal(new[] { running.copy.bareCode }, LoansListed(beneficiary, new DateTime(2024, 5, 1), new DateTime(2024, 5, 20), false, true, true).Select(s => s.copybarcode));
        }

        [Fact]
        public void BeneficiaryLoansFollowTheTickedStatesWithoutDates()
        {
            string beneficiary = NewBeneficiary();
            Loaning returned = Lend(beneficiary, "-1", new DateTime(2023, 1, 2), new DateTime(2023, 1, 9), new DateTime(2023, 1, 9));
            // The running loan is unreturned, so ticking only ended leaves it out.
            Lend(beneficiary, "-1", new DateTime(2024, 4, 20), new DateTime(2024, 6, 20), new DateTime(1, 1, 1));

            // Year-one start and end dates lift the date bounds, so the ticked states alone decide
            // which loans are listed.
            Assert.Equal(new[] { returned.copy.bareCode }, LoansListed(beneficiary, new DateTime(1, 1, 1), new DateTime(1, 1, 1), false, false, true).Select(s => s.copybarcode));
        }

        [Fact]
        public void LoansOfUncategorisedReferencesAreCountedWithAnEmptyCategory()
        {
            // "Aucune" in ReferenceAdd saves -1, the import saves 0.
            string beneficiary = NewBeneficiary();
            // Both loans start today and are unreturned, so the default view of ongoing loans this
            // month counts them.
            Loaning none = Lend(beneficiary, "-1", DateTime.Today, DateTime.Today.AddDays(7), new DateTime(1, 1, 1));
            Loaning imported = Lend(beneficiary, "0", DateTime.Today, DateTime.Today.AddDays(7), new DateTime(1, 1, 1));
            string[] barcodes = { none.copy.bareCode, imported.copy.bareCode };

            // An empty between value closes the first gap, and the query's rows are narrowed to
            // these two barcodes because the database is shared.
            List<Statistic> movements = Query(ProgramSql("getInOrOutMovements", ""), "getInOrOutMovements").Where(s => barcodes.Contains(s.copybarcode)).ToList();
            Assert.Equal(new[] { "", "" }, movements.Select(s => s.categoryname));
            // The loans per beneficiary window's default view: this month, ongoing loans.
            DateTime monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // The condition is built by the same private method the window uses, so its SQL
            // matches the default view exactly.
            string condition = Condition(monthStart, DateTime.Today, false, true, false);
            // Both uncategorised loans must count for the beneficiary, whether the category id is
            // -1 or 0.
            Assert.Equal(2, Query(ProgramSql("getBeneficiairiesList", condition), "getBeneficiairiesList").Single(s => s.BeneficiairyIdView == beneficiary).loaningsnumber);
            Assert.Equal(2, LoansListed(beneficiary, monthStart, DateTime.Today, false, true, false).Count);
        }

        private static string NewBeneficiary()
        {
            // A fresh GUID keeps each test's beneficiary and its loans apart in the shared
            // database.
            string id = Guid.NewGuid().ToString();
            TestDatabase.Execute("INSERT INTO beneficiairies (id, firstname, lastname) VALUES ('" + id + "', 'Anne', 'Roux')");
            return id;
        }

        /// <summary>A loan of a new copy, saved through Loaning as the loan window saves it.</summary>
        private static Loaning Lend(string beneficiary, string category, DateTime start, DateTime end, DateTime returned)
        {
            // Each call makes its own medium, reference and copy, so the copy's barcode is unique
            // and a test can pick out its own loans by that barcode.
            string medium = Guid.NewGuid().ToString(), reference = Guid.NewGuid().ToString(), copy = Guid.NewGuid().ToString();
            TestDatabase.Execute("INSERT INTO mediums (id, name, code, duration_type_id, duration, penalty_duration_type_id, penalty_amount) VALUES ('" + medium + "', 'Outils', 'O', '1', 1, '1', '-1')");
            TestDatabase.Execute("INSERT INTO `references` (id, name, type, price, check_enabled, medium_id, category_id) VALUES ('" + reference + "', 'Scie', 'Location', 2, 1, '" + medium + "', '" + category + "')");
            TestDatabase.Execute("INSERT INTO copies (id, reference_id, bar_code, site_id, status_id) VALUES ('" + copy + "', '" + reference + "', 'ST-" + copy + "', '1', '1')");
            // A year-one returnDate marks a loan not yet returned, as the state tests read it.
            Loaning loaning = new Loaning { createdAt = start, startDate = start, endDate = end, reclaimDate = start, expectedReturnDate = end, returnDate = returned,
                tenant = Beneficiairy.get(beneficiary), copy = Copy.get(copy), comment = "", delayComment = "", durationNumber = 1, durationPrice = 2 };
            // Save must succeed, or the test fails here rather than later on an empty list.
            Assert.True(loaning.Save());
            return loaning;
        }

        private static string Condition(DateTime start, DateTime end, bool cancel, bool now, bool ended)
        {
            // The restriction builder is private and static, so it is reached by reflection, and
            // the dictionary keys must match the names it reads.
            MethodInfo restriction = typeof(Statistic).GetMethod("getDateRestrictionForBeneficiariesLoaning", BindingFlags.NonPublic | BindingFlags.Static);
            return (string)restriction.Invoke(null, new object[] { start, end,
                new Dictionary<string, bool> { { "cancelLoaning", cancel }, { "nowLoaning", now }, { "endLoaning", ended } } });
        }

        /// <summary>A beneficiary's loans as the detail grid of the loans per beneficiary window gets them.</summary>
        private static List<Statistic> LoansListed(string beneficiary, DateTime start, DateTime end, bool cancel, bool now, bool ended)
        {
            // The first gap in the query's SQL gets a year-one date written as yyyy-MM-dd, and the
            // second gets the date and state condition.
            string sql = ProgramSql("getBeneficiairyLoaningList", new DateTime(1, 1, 1).ToString("yyyy-MM-dd"), Condition(start, end, cancel, now, ended));
            return Query(sql, "getBeneficiairyLoaningList", beneficiary);
        }

        private static List<Statistic> Query(string sql, string from, string beneficiary = null)
        {
            SQLiteCommand cmd = ConnectionSQLite.getDbInstance().getSqlLiteCmd();
            cmd.CommandText = sql;
            // The parameter is always bound, as null when no beneficiary is given, and SQL that
            // does not name it simply ignores it.
            cmd.Parameters.AddWithValue("@beneficiairyId", beneficiary);
            List<Statistic> rows = new List<Statistic>();
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    Statistic stat = new Statistic();
                    // The method name tells LoadFromReader which columns this query's rows carry.
                    stat.LoadFromReader(reader, from);
                    rows.Add(stat);
                }
            }
            return rows;
        }

        /// <summary>
        /// The SQL a Statistic query method sends: the SQL literals of its compiled code from the
        /// SELECT on, joined by the values the method puts between them. Mono can't run the method
        /// itself (its catch names a MessageBox).
        /// </summary>
        private static string ProgramSql(string method, params string[] between)
        {
            // Only public methods are found here, so the name must be a public method of
            // Statistic.
            MethodInfo m = typeof(Statistic).GetMethod(method);
            byte[] il = m.GetMethodBody().GetILAsByteArray();
            // Every OpCodes field is keyed by its Value, which for two-byte codes is the negative
            // short formed from the 0xFE prefix and the second byte.
            Dictionary<short, OpCode> codes = typeof(OpCodes).GetFields().Select(f => (OpCode)f.GetValue(null)).ToDictionary(c => c.Value);
            List<string> literals = new List<string>();
            for (int i = 0; i < il.Length;)
            {
                // 0xFE starts a two-byte opcode, so the second byte completes the key, and any
                // other byte is a one-byte code on its own.
                OpCode code = codes[il[i] == 0xFE ? (short)(0xFE00 | il[i + 1]) : il[i]];
                // This skips the opcode bytes, leaving i on the operand.
                i += code.Size;
                if (code == OpCodes.Ldstr)
                {
                    // For ldstr the 4-byte operand is a string token, resolved through the
                    // method's module to the literal itself.
                    literals.Add(m.Module.ResolveString(BitConverter.ToInt32(il, i)));
                }
                OperandType t = code.OperandType;
                // The operand is skipped by its type: 0, 1, 2, 8 or 4 bytes, and for a switch 4
                // plus 4 per target, so a switch over 3 targets skips 16 bytes.
                i += t == OperandType.InlineNone ? 0 : t == OperandType.ShortInlineBrTarget || t == OperandType.ShortInlineI || t == OperandType.ShortInlineVar ? 1
                    : t == OperandType.InlineVar ? 2 : t == OperandType.InlineI8 || t == OperandType.InlineR ? 8 : t == OperandType.InlineSwitch ? 4 + 4 * BitConverter.ToInt32(il, i) : 4;
            }
            // The date format is an argument of the program's ToString, not a piece of its SQL.
            literals = literals.SkipWhile(l => !l.StartsWith("SELECT")).Where(l => l != "yyyy-MM-dd").ToList();
            // Example: with literals "SELECT a", " WHERE x", " ORDER" and between { "", "C" }, the
            // result is "SELECT a WHERE xC ORDER".
            string sql = literals[0];
            for (int i = 0; i < between.Length; i++)
            {
                // Literals beyond between.Length + 1 are not used.
                sql += between[i] + literals[i + 1];
            }
            return sql;
        }

        private static List<string> StateFiltered(string beneficiary, DateTime start, bool cancel, bool now, bool end)
        {
            // The end argument is year-one, so this call leaves the end of the range open and
            // filters by the start and the ticked states.
            MethodInfo restriction = typeof(Statistic).GetMethod("getDateRestrictionForBeneficiariesLoaning", BindingFlags.NonPublic | BindingFlags.Static);
            string condition = (string)restriction.Invoke(null, new object[] { start, new DateTime(1, 1, 1),
                new Dictionary<string, bool> { { "cancelLoaning", cancel }, { "nowLoaning", now }, { "endLoaning", end } } });

            SQLiteCommand cmd = ConnectionSQLite.getDbInstance().getSqlLiteCmd();
            // Ordering by id gives the suffixes in alphabetical order, which is the order the
            // asserts expect.
            cmd.CommandText = "SELECT `id` FROM `loanings` WHERE `beneficiary_id` = '" + beneficiary + "' " + condition + " ORDER BY `id`";
            List<string> ids = new List<string>();
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // The Substring removes the GUID and its hyphen, leaving the suffix such as
                    // "now".
                    ids.Add(reader["id"].ToString().Substring(beneficiary.Length + 1));
                }
            }
            return ids;
        }

        private static Statistic Load(string select, string from)
        {
            SQLiteCommand cmd = ConnectionSQLite.getDbInstance().getSqlLiteCmd();
            cmd.CommandText = select;
            Statistic stat = new Statistic();
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                // The SELECT must give at least one row; only the first is loaded.
                Assert.True(reader.Read());
                stat.LoadFromReader(reader, from);
            }
            return stat;
        }

        private static string[] ExportPaths(string key)
        {
            // The map's key is an export name and its value holds the bound paths in the order the
            // export writes its columns.
            var columns = (Dictionary<string, string[]>)typeof(PdfGenerator).GetField("columns", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return columns[key];
        }

        /// <summary>The cells the export writes for this row, through the export's own reading of a path.</summary>
        private static string[] Cells(Statistic row, string key)
        {
            MethodInfo cellValue = typeof(PdfGenerator).GetMethod("CellValue", BindingFlags.NonPublic | BindingFlags.Static);
            // Each cell is read through the export's own path reader, so a path it cannot resolve
            // shows up as a mismatch here.
            return ExportPaths(key).Select(path => (string)cellValue.Invoke(null, new object[] { row, path })).ToArray();
        }

        /// <summary>The binding paths of a grid's columns, in order, from the window's XAML in src.</summary>
        private static string[] GridPaths(string window, string grid)
        {
            // The search walks up one directory at a time from the test output folder until it
            // finds the folder holding src/Windows.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "src", "Windows")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            // x:Name lives in the XAML namespace, so the grid's name attribute must be looked up
            // with it.
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            XElement dataGrid = XDocument.Load(Path.Combine(dir, "src", "Windows", window + ".xaml")).Descendants()
                .Single(e => e.Name.LocalName == "DataGrid" && (string)e.Attribute(x + "Name") == grid);
            // With AutoGenerateColumns off, the declared text columns are all the grid shows.
            Assert.Equal("False", (string)dataGrid.Attribute("AutoGenerateColumns"));
            // A binding such as "{Binding Path}" is reduced to "Path" by removing the prefix and
            // trimming spaces and braces.
            return dataGrid.Descendants().Where(e => e.Name.LocalName == "DataGridTextColumn")
                .Select(e => ((string)e.Attribute("Binding")).Replace("{Binding", "").Trim(' ', '}')).ToArray();
        }
    }
}
