/*
 * Base for spreadsheet imports: the constructor lets the user pick an .xlsx file, opens it through
 * Excel interop and keeps the used range of its active sheet. CompleteImportDataGrid then reads
 * the first row of that range as headings into a static name-to-position map and every later row
 * into an ImportRow holding one ImportColumn value per heading. Subclasses override ExecuteImport
 * to act on a DataGrid. The heading, log, error and session fields are static, so all imports
 * share them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using System.Windows.Controls;
using System.Linq;
using System.Windows;

namespace Mediatheque.Entity
{
    abstract class Import : Entity
    {
        /// <summary>
        /// Stays null when the dialog is cancelled, and CompleteImportDataGrid then does nothing.
        /// </summary>
        protected Microsoft.Office.Interop.Excel.Range range;

        public static List<ImportColumn> importColumnsHeading;
        /// <summary>
        /// Rebuilt on each CompleteImportDataGrid call, replacing what an earlier import left in
        /// this shared field.
        /// </summary>
        public static Dictionary<string, int> importColumnsHeadingName;
        public List<ImportRow> importDataRows;
        /// <summary>
        /// Compared with the range's column count after reading, to warn about a file with too few
        /// columns.
        /// </summary>
        public int importColumnsHeadingNumber;

        public static List<string> typesList;
        /// <summary>
        /// Set to true only once a file has been opened.
        /// </summary>
        public bool canCompleteImportDataGrid = false;

        public static CurrentSession currentSession = CurrentSession.getInstance();

        public static List<string> importLog = new List<string>();
        public static List<string> errors = new List<string>();

        /// <summary>
        /// Opens the spreadsheet the user picks and keeps its used range for CompleteImportDataGrid.
        /// </summary>
        protected Import()
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "Excel files (*.xlsx) | *.xlsx";
            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // null as no file.
            if (openFileDialog.ShowDialog() == true)
            {
                var workbook = new Microsoft.Office.Interop.Excel.Application().Workbooks.Open(openFileDialog.FileName);
                // Cells indices used later are relative to this range, so its row 1 is the first
                // used row, which need not be sheet row 1.
                range = ((Worksheet)workbook.ActiveSheet).UsedRange;
                importDataRows = new List<ImportRow>();
                canCompleteImportDataGrid = true;
            }
        }

        public void CompleteImportDataGrid()
        {
            if (range != null)
            {
                // Headings map to consecutive numbers counted from 1 over non-blank cells only;
                // each data row is then read at the sheet column each heading stands in.
                importColumnsHeadingName = new Dictionary<string, int>();
                var headingColumns = new List<int>();
                // Row 1 supplies the headings; each later row, blank or not, becomes one
                // ImportRow.
                for (var i = 1; i <= range.Rows.Count; i++)
                {
                    if (i == 1)
                    {
                        var j = 1;
                        // Every heading cell of the sheet is scanned, blank ones included.
                        for (var k = 1; k <= range.Columns.Count; k++)
                        {
                            string value = (range.Cells[i, k].Value2 != null ? Convert.ToString(range.Cells[i, k].Value2, System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")) : "");

                            // A heading text already seen is skipped, so its first column is read.
                            if ((!string.IsNullOrWhiteSpace(value)) && !importColumnsHeadingName.ContainsKey(value))
                            {
                                importColumnsHeadingName.Add((value), j++);
                                headingColumns.Add(k);
                            }
                        }
                    }
                    else
                    {
                        var importRow = new List<ImportColumn>();
                        var index = 1;
                        // Example: headings "Titre" in column 1, a blank in column 2 and "Auteur"
                        // in column 3 give Titre→1 and Auteur→2 with headingColumns [1, 3], so
                        // each row reads columns 1 and 3 into ImportColumns numbered 1 and 2.
                        foreach (KeyValuePair<string, int> heading in importColumnsHeadingName)
                        {
                            // Empty cells become an empty string rather than null; numbers are
                            // written in the en-GB form ImportCopies parses them in.
                            var column = headingColumns[heading.Value - 1];
                            string value = (range.Cells[i, column].Value2 != null ? Convert.ToString(range.Cells[i, column].Value2, System.Globalization.CultureInfo.CreateSpecificCulture("en-GB")) : "");
                            // Name is empty and width 0; only index and value carry data from the
                            // sheet.
                            importRow.Add(new ImportColumn(index++, "", 0, false, value));
                        }
                        importDataRows.Add(new ImportRow(importRow));
                    }
                }
                // The message lists the headings that were found, not the ones expected.
                if (range.Columns.Count < importColumnsHeadingNumber)
                {
                    MessageBox.Show("Le fichier n'est pas correct. Vérifiez que les colonnes suivantes soient bien présentes : " + string.Join(", ", importColumnsHeadingName.Keys) + ".", "Erreur");
                }
            }
        }

        /// <summary>
        /// Does nothing by default.
        /// </summary>
        public virtual void ExecuteImport(DataGrid dataToImport) { }
    }

    public class ImportColumn
    {
        /// <summary>
        /// 1-based position of the value within its row, in heading order.
        /// </summary>
        public int index { get; }
        public string name { get; set; }
        public int width { get; set; }
        public bool canUserResize { get; set; }
        public string value { get; set; }
        public ImportColumn(int index, string name, int width = 0, bool canUserResize = false, string value = null)
        {
            this.index = index;
            this.name = name;
            this.width = width;
            this.canUserResize = canUserResize;
            this.value = value;
        }
    }

    public class ImportRow
    {
        public List<ImportColumn> importColumns = new List<ImportColumn>();
        public ImportRow(List<ImportColumn> importColumns)
        {
            // The list passed in is kept as the same reference, not copied, replacing the one from
            // the field initializer.
            this.importColumns = importColumns;
        }
    }
}
