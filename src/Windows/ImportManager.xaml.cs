/*
 * Shows the rows read from a spreadsheet in a grid and hands that grid to ImportCopies. The
 * constructor builds a DataTable whose columns follow the heading names sorted by their numbers
 * and whose cells follow each row's columns sorted by index, so positions in the grid match the
 * headings. A simulation run writes the errors and the log into the text box and enables the
 * import button. The import run sets saved, which the opener can read once the dialog closes.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Mediatheque.Entity;

namespace Mediatheque.Windows {
    /// <summary>
    /// Shows the rows read from the spreadsheet, then imports them through ImportCopies: a
    /// simulation first, whose log and errors are shown, then the import itself.
    /// </summary>
    public partial class ImportManager : Window {
        /// <summary>
        /// Set only by a real import, not by a simulation or a cancel, and set even when that
        /// import reported errors.
        /// </summary>
        public bool saved = false;
        private List<ImportColumn> importColumnsHeading;

        public ImportManager(Dictionary<string, int> importColumnsHeadingName, List<ImportColumn> importColumnsHeading, List<ImportRow> importDataRows) {
            InitializeComponent();
            Mediatheque.Tools.Background.setIcon(this);
            Mediatheque.Tools.Background.setTitle(this);
            this.importColumnsHeading = importColumnsHeading;
            // ExecuteImport reads each row's ItemArray at the heading's number minus 1, so the
            // table's columns follow the headings' numbers.
            var table = new DataTable();
            foreach (KeyValuePair<string, int> heading in importColumnsHeadingName.OrderBy(heading => heading.Value)) {
                table.Columns.Add(heading.Key);
            }
            foreach (ImportRow row in importDataRows) {
                // Sorting by index puts each value under its heading whatever order the row lists
                // them in: columns with index 2 then 1 are added as the index-1 value, then the
                // index-2 value.
                table.Rows.Add(row.importColumns.OrderBy(column => column.index).Select(column => (object) column.value).ToArray());
            }
            importDataGrid.ItemsSource = table.DefaultView;
        }

        private void importDataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e) {
            // Generated columns are named after the DataTable columns, which are the heading
            // names; a heading with no ImportColumn, or a width of 0 or less, keeps the grid's
            // default width.
            ImportColumn column = importColumnsHeading.FirstOrDefault(c => c.name == e.PropertyName);
            if (column != null && column.width > 0) {
                e.Column.Width = column.width;
                e.Column.CanUserResize = column.canUserResize;
            }
        }

        private void buttonSimulation_Click(object sender, RoutedEventArgs e) {
            ImportCopies.ExecuteImport(importDataGrid, true);
            // Errors come first, then the log lines, one per line.
            textBoxLog.Text = string.Join("\n", Import.errors.Concat(Import.importLog));
            buttonImport.IsEnabled = true;
        }

        private void buttonImport_Click(object sender, RoutedEventArgs e) {
            ImportCopies.ExecuteImport(importDataGrid, false);
            saved = true;
            MessageBox.Show("L'import est terminé." + (Import.errors.Count > 0 ? "\n" + string.Join("\n", Import.errors) : ""), "Information");
            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e) {
            Close();
        }
    }
}
