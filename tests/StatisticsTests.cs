using Mediatheque.Entity;
using Mediatheque.Entity.ConnectionSQL;
using Mediatheque.Tools;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace Mediatheque.Tests
{
    /// <summary>
    /// The statistic queries name a WPF MessageBox in their catch, so Mono can't run them: each job
    /// is followed here from the row load the query hands its rows to (Statistic.LoadFromReader),
    /// through the columns its window binds, to the cells its Excel export writes.
    /// </summary>
    public class StatisticsTests
    {
        public StatisticsTests()
        {
            TestDatabase.Ensure();
        }

        [Fact]
        public void DayMovementsShowAndExportWhatTheMovementQueryLoads()
        {
            string beneficiary = Guid.NewGuid().ToString();
            TestDatabase.Execute("INSERT INTO beneficiairies (id, firstname, lastname) VALUES ('" + beneficiary + "', 'Lise', 'Moreau')");
            Statistic row = Load("SELECT 'MOV-1' AS copy_barcode, 'Perceuse' AS reference_name, 'Outillage' AS category_name, '" + beneficiary + "' AS beneficiairy", "getInOrOutMovements");

            foreach (string window in new[] { "OutMovementsList", "InMovementsList" })
            {
                Assert.Equal(ExportPaths("Statistic"), GridPaths(window, "MovementsList"));
            }
            Assert.Equal(new[] { "Perceuse", "MOV-1", "Outillage", "Moreau Lise" }, Cells(row, "Statistic"));
        }

        [Fact]
        public void MostAndLeastLoanedReferencesShowAndExportWhatTheReferenceQueryLoads()
        {
            Statistic row = Load("SELECT 'REF-1' AS copy_barcode, 'Scie' AS reference_name, 3 AS nb", "getMostOrLessUsedReferences");

            Assert.Equal(ExportPaths("Statisticmost"), GridPaths("ReferencesStatsList", "MostUsedReferencesList"));
            Assert.Equal(ExportPaths("Statisticless"), GridPaths("ReferencesStatsList", "LessUsedReferencesList"));
            Assert.Equal(new[] { "Scie", "REF-1", "3" }, Cells(row, "Statisticmost"));
            Assert.Equal(new[] { "Scie", "REF-1", "3" }, Cells(row, "Statisticless"));
        }

        [Fact]
        public void BeneficiaryLoansShowAndExportWhatTheLoanQueryLoads()
        {
            string beneficiary = Guid.NewGuid().ToString();
            TestDatabase.Execute("INSERT INTO beneficiairies (id, firstname, lastname) VALUES ('" + beneficiary + "', 'Paul', 'Girard')");
            Statistic row = Load("SELECT '" + beneficiary + "' AS beneficiairy, 'LOAN-1' AS copy_barcode, 'Ponceuse' AS reference_name, 'Outils' AS medium_name, '2024-03-05' AS start_date, 'En cours' AS loaning_status", "getBeneficiairyLoaningList");

            Assert.Equal(ExportPaths("Statisticloanings"), GridPaths("BeneficiairiesLoaningsList", "BeneficiairyLoaningList"));
            Assert.Equal(new[] { "LOAN-1", "Ponceuse", "Outils", "05/03/2024", "En cours" }, Cells(row, "Statisticloanings"));
            Assert.Equal(beneficiary, row.BeneficiairyIdView);
        }

        [Fact]
        public void BeneficiaryLoansAreFilteredByTheTickedLoanStates()
        {
            string beneficiary = Guid.NewGuid().ToString();
            TestDatabase.Execute("INSERT INTO loanings (id, beneficiary_id, start_date, end_date, return_date) VALUES " +
                "('" + beneficiary + "-cancel', '" + beneficiary + "', '2024-05-02', '2024-05-09', '2024-05-02'), " +
                "('" + beneficiary + "-now', '" + beneficiary + "', '2024-05-02', '2024-05-09', '0001-01-01'), " +
                "('" + beneficiary + "-end', '" + beneficiary + "', '2024-05-02', '2024-05-09', '2024-05-08'), " +
                "('" + beneficiary + "-before', '" + beneficiary + "', '2024-04-01', '2024-04-08', '0001-01-01')");
            DateTime start = new DateTime(2024, 5, 1);

            Assert.Equal(new[] { "now" }, StateFiltered(beneficiary, start, false, true, false));
            Assert.Equal(new[] { "cancel", "end" }, StateFiltered(beneficiary, start, true, false, true));
            Assert.Empty(StateFiltered(beneficiary, start, false, false, false));
        }

        private static List<string> StateFiltered(string beneficiary, DateTime start, bool cancel, bool now, bool end)
        {
            MethodInfo restriction = typeof(Statistic).GetMethod("getDateRestrictionForBeneficiariesLoaning", BindingFlags.NonPublic | BindingFlags.Static);
            string condition = (string)restriction.Invoke(null, new object[] { start, new DateTime(1, 1, 1),
                new Dictionary<string, bool> { { "cancelLoaning", cancel }, { "nowLoaning", now }, { "endLoaning", end } } });

            SQLiteCommand cmd = ConnectionSQLite.getDbInstance().getSqlLiteCmd();
            cmd.CommandText = "SELECT `id` FROM `loanings` WHERE `beneficiary_id` = '" + beneficiary + "' " + condition + " ORDER BY `id`";
            List<string> ids = new List<string>();
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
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
                Assert.True(reader.Read());
                stat.LoadFromReader(reader, from);
            }
            return stat;
        }

        private static string[] ExportPaths(string key)
        {
            var columns = (Dictionary<string, string[]>)typeof(PdfGenerator).GetField("columns", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return columns[key];
        }

        /// <summary>The cells the export writes for this row, through the export's own reading of a path.</summary>
        private static string[] Cells(Statistic row, string key)
        {
            MethodInfo cellValue = typeof(PdfGenerator).GetMethod("CellValue", BindingFlags.NonPublic | BindingFlags.Static);
            return ExportPaths(key).Select(path => (string)cellValue.Invoke(null, new object[] { row, path })).ToArray();
        }

        /// <summary>The binding paths of a grid's columns, in order, from the window's XAML in src.</summary>
        private static string[] GridPaths(string window, string grid)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "src", "Windows")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            XElement dataGrid = XDocument.Load(Path.Combine(dir, "src", "Windows", window + ".xaml")).Descendants()
                .Single(e => e.Name.LocalName == "DataGrid" && (string)e.Attribute(x + "Name") == grid);
            Assert.Equal("False", (string)dataGrid.Attribute("AutoGenerateColumns"));
            return dataGrid.Descendants().Where(e => e.Name.LocalName == "DataGridTextColumn")
                .Select(e => ((string)e.Attribute("Binding")).Replace("{Binding", "").Trim(' ', '}')).ToArray();
        }
    }
}
