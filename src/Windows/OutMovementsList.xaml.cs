/*
 * Lists the outgoing movements of one chosen day in a grid and can export the grid to Excel.
 * refreshData asks Statistic.getInOrOutMovements for the "out" movements of the date field; that
 * field starts at today, follows the picker, and returns to 1/1/0001 on reset. The grid reloads
 * only through refreshData, on load, search or reset. ExportXLS reads the headers and rows on the
 * UI thread and runs ToExcel on a worker task, with the spinner visible until it finishes.
 */
using Mediatheque.Entity;
using Mediatheque.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Excel = Microsoft.Office.Interop.Excel;
using static Mediatheque.Tools.PdfGenerator;

namespace Mediatheque.Windows
{
    /// <summary>
    /// Logique d'interaction pour OutMovementsList.xaml
    /// </summary>
    public partial class OutMovementsList : Window
    {
        List<Statistic> movementsList = new List<Statistic>();

        DateTime date = new DateTime();

        public OutMovementsList()
        {
            InitializeComponent();
            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);
            InitializeInterface();
        }

        private void InitializeInterface()
        {
            // Today is set in both the field and the picker so the first query and the shown date
            // match.
            this.date = DateTime.Today;
            this.textBoxDate.SelectedDate = this.date;
            this.referenceNameHeader.Header = Reference.getReferenceLabel();

            this.refreshData();

            this.refreshAnimation.Visibility = Visibility.Hidden;
            this.refreshAnimation.Spin = false;
        }

        public void refreshData()
        {
            // The same query serves both directions; "out" is passed here instead of "in".
            this.movementsList = Statistic.getInOrOutMovements("out", date);
            if (movementsList.Count >= 0)
            {
                this.MovementsList.ItemsSource = this.movementsList.ToList();
            }

            // Items.Refresh makes the grid redraw from the newly assigned list.
            this.MovementsList.Items.Refresh();
        }

        private void buttonSearch_Click(object sender, RoutedEventArgs e)
        {
            this.refreshData();
        }

        private void buttonReset_Click(object sender, RoutedEventArgs e)
        {
            this.date = new DateTime();

            // Clearing the picker after setting the field leaves the field at 1/1/0001 whether or
            // not the picker's handler runs, since both paths store that value.
            this.textBoxDate.SelectedDate = null;

            this.refreshData();
        }

        private void textBoxDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (((DatePicker)sender).SelectedDate != null)
            {
                this.date = ((DatePicker)sender).SelectedDate.Value;
            }
            else
            {
                this.date = new DateTime(1, 1, 1, 0, 0, 0);
            }
        }

        private async void ExportXLS(object sender, RoutedEventArgs e)
        {
            this.refreshAnimation.Visibility = Visibility.Visible;
            this.refreshAnimation.Spin = true;

            List<string> header = new List<string>();

            // Header labels are read in column order, hidden columns included.
            for (int c = 0; c < this.MovementsList.Columns.Count; c++)
            {
                header.Add(Convert.ToString(this.MovementsList.Columns[c].Header));
            }

            // The grid's rows are copied here, on the UI thread that owns the grid.
            List<object> items = this.MovementsList.Items.Cast<object>().ToList();
            System.Threading.Tasks.Task export = new System.Threading.Tasks.Task(() => { ToExcel(header, items); });
            export.Start();
            await export;

            this.refreshAnimation.Visibility = Visibility.Hidden;
            this.refreshAnimation.Spin = false;
        }

        /// <summary>
        /// Any exception from ReleaseComObject is shown to the user rather than rethrown; the
        /// finally block forces a garbage collection either way.
        /// </summary>
        private void releaseObject(Object obj)
        {
            try
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
                obj = null;
            }
            catch (Exception ex)
            {
                obj = null;
                MessageBox.Show("Exception Occurred while releasing object." + ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
        }
    }
}
