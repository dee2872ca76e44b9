/*
 * Shows, for a chosen date range and set of loan states, one row per beneficiary, and on
 * double-click that beneficiary's loans in a second grid. Date pickers and check boxes only write
 * to fields. Nothing is queried until Search, Reset or a double-click, and each of these passes
 * the current fields to Statistic. refreshData fills the beneficiary grid and empties the loan
 * grid. The loan grid can be exported through ToExcel on a pool thread while a spinner turns.
 */
using Mediatheque.Entity;
using Mediatheque.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static Mediatheque.Tools.PdfGenerator;

namespace Mediatheque.Windows
{
    /// <summary>
    /// Logique d'interaction pour BeneficiairiesLoaningsList.xaml
    /// </summary>

    public partial class BeneficiairiesLoaningsList : Window
    {
        List<Statistic> beneficiairiesList = new List<Statistic>();

        List<Statistic> lessUsedReferences = new List<Statistic>();

        /// <summary>
        /// Together with endDate, the default range runs from the first of the current month to
        /// today at midnight: on 15 March it is 1 March 00:00 to 15 March 00:00.
        /// </summary>
        DateTime startDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); // Valeur par défaut : 1er jour du mois en cours.
        DateTime endDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day); // Valeur par défaut : jour actuel.

        List<Loaning> loanings = new List<Loaning>();
        /// <summary>
        /// The three loan-state flags mirror the check boxes and are sent as the values of a
        /// dictionary keyed by their own names.
        /// </summary>
        bool cancelLoaning;
        bool nowLoaning = true; // Par défaut, les prêts en cours sont compris dans le résultat.
        bool endLoaning;

        Beneficiairy currentBeneficiairy = new Beneficiairy();

        public BeneficiairiesLoaningsList()
        {
            InitializeComponent();
            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);
            InitializeInterface();
        }

        private void InitializeInterface()
        {
            textBoxStartDate.SelectedDate = startDate;
            textBoxEndDate.SelectedDate = endDate;
            checkBoxCancelLoaning.IsChecked = cancelLoaning;
            checkBoxNowLoaning.IsChecked = nowLoaning;
            checkBoxEndLoaning.IsChecked = endLoaning;
            refreshData();
            refreshAnimation.Visibility = Visibility.Hidden;
            refreshAnimation.Spin = false;
        }

        public void refreshData()
        {
            // The same three-key dictionary is built again in Row_MouseDoubleClick, so both
            // queries read their filter from the same fields.
            beneficiairiesList = Statistic.getBeneficiairiesList(startDate, endDate, new Dictionary<string, bool> { { "cancelLoaning", cancelLoaning }, { "nowLoaning", nowLoaning }, { "endLoaning", endLoaning } });
            
            if (beneficiairiesList.Count >= 0)
            {
                BeneficiairiesList.ItemsSource = beneficiairiesList.ToList();
            }

            BeneficiairiesList.Items.Refresh();
            // The loan grid gets an empty list so it no longer shows the loans of a beneficiary
            // from the previous result.
            List<Statistic> loanings = new List<Statistic>();
            BeneficiairyLoaningList.ItemsSource = loanings.ToList();
            BeneficiairyLoaningList.Items.Refresh();
        }

        private void buttonSearch_Click(object sender, RoutedEventArgs e)
        {
            refreshData();
        }

        private void buttonReset_Click(object sender, RoutedEventArgs e)
        {
            // Reset widens the search: both dates become DateTime.MinValue, the value a cleared
            // picker also stores, and all three flags turn false, including nowLoaning, which
            // starts true.
            startDate = new DateTime(1,1,1);
            endDate = new DateTime(1,1,1);
            textBoxStartDate.SelectedDate = null;
            textBoxEndDate.SelectedDate = null;

            // Chained assignment is evaluated right to left, so the fields are set to false first
            // and that same false is then given to each check box.
            checkBoxCancelLoaning.IsChecked = checkBoxNowLoaning.IsChecked = checkBoxEndLoaning.IsChecked = cancelLoaning = nowLoaning = endLoaning = false;

            refreshData();
        }

        private void Row_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // ContainerFromElement walks up from the clicked element to its row; it gives null for
            // a click on a header or empty space, which leaves the loan grid unchanged.
            DataGridRow row = ItemsControl.ContainerFromElement((DataGrid)sender, e.OriginalSource as DependencyObject) as DataGridRow;
            if (row == null)
                return;

            // The beneficiary comes from the grid's selection, and the query uses the dates and
            // flags as they are now, which can differ from those of the last Search if the user
            // changed them since.
            Statistic beneficiairy = (Statistic)BeneficiairiesList.SelectedItem;
            List<Statistic> loanings = Statistic.getBeneficiairyLoaningList(startDate, endDate, new Dictionary<string, bool> { { "cancelLoaning", cancelLoaning }, { "nowLoaning", nowLoaning }, { "endLoaning", endLoaning } }, beneficiairy.BeneficiairyIdView);
            BeneficiairyLoaningList.ItemsSource = loanings.ToList();
            BeneficiairyLoaningList.Items.Refresh();
        }

        private void textBoxStartDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the picker stores DateTime.MinValue; either value takes effect only at the
            // next query.
            if (((DatePicker)sender).SelectedDate != null)
            {
                startDate = (DateTime)((DatePicker)sender).SelectedDate;
            }
            else
            {
                startDate = new DateTime(1,1,1);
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
                endDate = new DateTime(1,1,1);
            }
        }

        private void checkBoxLoaningNow_Checked(object sender, RoutedEventArgs e)
        {
            nowLoaning = true;
        }

        private void checkBoxLoaningNow_Unchecked(object sender, RoutedEventArgs e)
        {
            nowLoaning = false;
        }

        private void checkBoxLoaningEnd_Checked(object sender, RoutedEventArgs e)
        {
            endLoaning = true;
        }

        private void checkBoxLoaningEnd_Unchecked(object sender, RoutedEventArgs e)
        {
            endLoaning = false;
        }

        private void checkBoxLoaningCancel_Checked(object sender, RoutedEventArgs e)
        {
            cancelLoaning = true;
        }

        private void checkBoxLoaningCancel_Unchecked(object sender, RoutedEventArgs e)
        {
            cancelLoaning = false;
        }

        private async void ExportXLS(object sender, RoutedEventArgs e)
        {
            refreshAnimation.Visibility = Visibility.Visible;
            refreshAnimation.Spin = true;
            List<string> header = new List<string>();
            // Headers are read in column order; Convert.ToString turns a null header into an empty
            // string.
            for (int c = 0; c < BeneficiairyLoaningList.Columns.Count; c++) //get headers
            {
                header.Add(Convert.ToString(BeneficiairyLoaningList.Columns[c].Header));
            }

            // ToExcel runs on a pool thread so the spinner keeps turning. The await resumes on the
            // UI thread, where hiding it is allowed.
            // The grid's rows are copied here, on the UI thread that owns the grid.
            List<object> items = BeneficiairyLoaningList.Items.Cast<object>().ToList();
            Task task = new Task(() => { ToExcel(header, items, "loanings"); });
            task.Start();
            await task;
            refreshAnimation.Visibility = Visibility.Hidden;
            refreshAnimation.Spin = false;
        }

        /// <summary>
        /// Releases a COM wrapper through Marshal, shows the exception text in a message box if
        /// that fails, and forces a garbage collection in every case.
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
