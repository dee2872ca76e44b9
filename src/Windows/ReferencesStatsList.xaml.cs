/*
 * Shows two top-ten lists of references, the most used and the least used, optionally limited to a
 * date range and one category, and exports either list through ToExcel. Date pickers and the
 * category combo box only write to fields. refreshData reruns both queries with those fields at
 * start, on Search and on Reset. refreshDataGrid fills each grid from
 * Statistic.getMostOrLessUsedReferences, choosing the sort order from the mode string and always
 * asking for ten. Both export handlers copy header and rows on the UI thread, run ToExcel on a
 * pool thread and hide the spinner once it finishes.
 */
using Mediatheque.Entity;
using Mediatheque.Tools;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static Mediatheque.Tools.PdfGenerator;

namespace Mediatheque.Windows
{
    /// <summary>
    /// Logique d'interaction pour ReferencesStatsList.xaml
    /// </summary>

    public partial class ReferencesStatsList : Window
    {
        /// <summary>
        /// Stays null until the combo box loses focus with an item selected; Reset and an empty
        /// selection also leave it null.
        /// </summary>
        Category categorySelect;

        List<Statistic> moreUsedReferences = new List<Statistic>();
        List<Statistic> lessUsedReferences = new List<Statistic>();

        /// <summary>
        /// Unlike the loan window, both dates start as DateTime.MinValue, the same value a cleared
        /// picker stores.
        /// </summary>
        DateTime startDate = new DateTime(1, 1, 1);
        DateTime endDate = new DateTime(1, 1, 1);

        public ReferencesStatsList()
        {
            InitializeComponent();
            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);
            InitializeInterface();
        }

        private void InitializeInterface()
        {
            // Categories are sorted by name before being bound, so the combo box order does not
            // depend on the order GetAll returns.
            comboBoxCategory.ItemsSource = Category.GetAll("").OrderBy(x => x.name).ToList();
            // Both reference columns take their header text from Reference.getReferenceLabel, set
            // once here.
            mostUsedReferenceHeader.Header = lessUsedReferenceHeader.Header = Reference.getReferenceLabel();
            refreshData();
            refreshAnimation.Visibility = Visibility.Hidden;
            refreshAnimation.Spin = false;
        }

        public void refreshData()
        {
            refreshDataGrid("most");
            refreshDataGrid("less");
        }

        /// <summary>
        /// Mode "most" asks for ten references in descending order and "less" for ten in ascending
        /// order; any other string leaves both grids as they are.
        /// </summary>
        private void refreshDataGrid(string mode)
        {
            if (mode == "most")
            {
                moreUsedReferences = Statistic.getMostOrLessUsedReferences("DESC", 10, startDate, endDate, categorySelect);
                if (moreUsedReferences.Count >= 0)
                {
                    MostUsedReferencesList.ItemsSource = moreUsedReferences.ToList();
                }
                
                MostUsedReferencesList.Items.Refresh();
            }

            else if (mode == "less")
            {
                lessUsedReferences = Statistic.getMostOrLessUsedReferences("ASC", 10, startDate, endDate, categorySelect);
                if (lessUsedReferences.Count >= 0)
                {
                    LessUsedReferencesList.ItemsSource = lessUsedReferences.ToList();
                }
                
                LessUsedReferencesList.Items.Refresh();
            }
        }

        private void buttonSearch_Click(object sender, RoutedEventArgs e)
        {
            refreshData();
        }

        private void buttonReset_Click(object sender, RoutedEventArgs e)
        {
            categorySelect = null;
            startDate = new DateTime(1, 1, 1);
            endDate = new DateTime(1, 1, 1);
            textBoxStartDate.SelectedDate = null;
            textBoxEndDate.SelectedDate = null;
            // Reset re-enables the combo box and clears its selection, so no category stays
            // selected either on screen or in categorySelect.
            comboBoxCategory.IsEnabled = true;
            comboBoxCategory.SelectedIndex = -1;

            refreshData();
        }

        private void textBoxStartDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (((DatePicker)sender).SelectedDate != null)
            {
                startDate = (DateTime)((DatePicker)sender).SelectedDate;
            }
            else
            {
                // DateTime(1, 1, 1, 0, 0, 0) is the same value as the DateTime(1, 1, 1) used by
                // the end picker and by Reset.
                startDate = new DateTime(1, 1, 1, 0, 0, 0);
            }
        }

        private void textBoxEndDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (((DatePicker)sender).SelectedDate != null)
            {
                endDate = (DateTime)((DatePicker)sender).SelectedDate;
            }
            else
            {
                endDate = new DateTime(1, 1, 1);
            }
        }

        /// <summary>
        /// The category is read when the combo box loses focus, not when its selection changes;
        /// index -1 means nothing is selected.
        /// </summary>
        private void comboBoxCategory_LostFocus(object sender, RoutedEventArgs e)
        {
            if (((ComboBox)sender).SelectedIndex != -1)
            {
                categorySelect = (Category)((ComboBox)sender).SelectedItem;
            }
            else
            {
                categorySelect = null;
            }
        }

        private async void ExportXLSMostUsed(object sender, RoutedEventArgs e)
        {
            refreshAnimation.Visibility = Visibility.Visible;
            refreshAnimation.Spin = true;
            List<string> header = new List<string>();
            for (int c = 0; c < MostUsedReferencesList.Columns.Count; c++) //get headers
            {
                header.Add(Convert.ToString(MostUsedReferencesList.Columns[c].Header));
            }

            // The "most" tag tells ToExcel which list it is exporting; the other handler passes
            // "less".
            // The grid's rows are copied here, on the UI thread that owns the grid.
            List<object> items = MostUsedReferencesList.Items.Cast<object>().ToList();
            Task task = new Task(() => { ToExcel(header, items, "most"); });
            task.Start();
            await task;
            refreshAnimation.Visibility = Visibility.Hidden;
            refreshAnimation.Spin = false;
        }
        /// <summary>
        /// Mirrors ExportXLSMostUsed on the least-used grid; both handlers share one spinner, so if
        /// two exports overlap, the first to finish hides it.
        /// </summary>
        private async void ExportXLSLessUsed(object sender, RoutedEventArgs e)
        {
            refreshAnimation.Visibility = Visibility.Visible;
            refreshAnimation.Spin = true;
            List<string> header = new List<string>();
            for (int c = 0; c < LessUsedReferencesList.Columns.Count; c++) //get headers
            {
                header.Add(Convert.ToString(LessUsedReferencesList.Columns[c].Header));
            }

            // The grid's rows are copied here, on the UI thread that owns the grid.
            List<object> items = LessUsedReferencesList.Items.Cast<object>().ToList();
            Task task = new Task(() => { ToExcel(header, items, "less"); });
            task.Start();
            await task;
            refreshAnimation.Visibility = Visibility.Hidden;
            refreshAnimation.Spin = false;
        }


        /// <summary>
        /// As in the loan window, releases a COM wrapper, reports a failure in a message box and
        /// always forces a garbage collection.
        /// </summary>
        private void releaseObject(object obj)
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
