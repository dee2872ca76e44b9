/*
 * Shows a window that lists sales and filters them by date range, beneficiary, category, medium,
 * reference and barcode copy. The combo boxes, date pickers and autocomplete only record the
 * chosen filter values in fields. The list changes only when refreshData runs, which happens at
 * startup, on Search and on Reset. refreshData starts from the full sale list each time and
 * narrows it with every filter that is set. The visible rows can be exported to a spreadsheet on a
 * background task while a spinner turns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Mediatheque.Entity;
using Mediatheque.Tools;
using static Mediatheque.Tools.PdfGenerator;

namespace Mediatheque.Windows.LoaningSale
{
    public partial class SalesList : Window
    {
        /// <summary>
        /// Full list of sales, loaded once at startup; refreshData builds new filtered lists from
        /// it and leaves it as loaded.
        /// </summary>
        private List<Sale> sales = new List<Sale>();

        private List<Beneficiairy> beneficiaries = new List<Beneficiairy>();

        /// <summary>
        /// Copies whose reference type is "Vente"; it refills the barcode box when the reference
        /// filter is cleared.
        /// </summary>
        private List<Copy> copies = new List<Copy>();

        private List<Reference> references = new List<Reference>();

        /// <summary>
        /// The year-1 date means no start date is chosen; refreshData skips the date filter while
        /// it holds this value.
        /// </summary>
        private DateTime startDate = new DateTime(1, 1, 1);

        private DateTime endDate = new DateTime(1, 1, 1);

        /// <summary>
        /// Filter values stay null until a box loses focus with a selection, and null means the
        /// filter is off.
        /// </summary>
        private Category categorySelect;

        private Medium mediumSelect;

        private Copy copySelected;

        private Reference refSelected;
        /// <summary>
        /// InitializeComponent must run first, because InitializeInterface reads and fills the
        /// controls it creates.
        /// </summary>
        public SalesList()
        {
            InitializeComponent();
            Mediatheque.Tools.Background.setIcon(this);
            Mediatheque.Tools.Background.setTitle(this);
            InitializeInterface();
        }

      /// <summary>
      /// Loads the data, fills the filter boxes with sale copies and references and with all
      /// categories and media, sorted by name or barcode, and shows the first unfiltered list. The
      /// spinner is then hidden until an export starts.
      /// </summary>
      private void InitializeInterface()
        {
            sales = Sale.GetAll();
            beneficiairiesAutoComplete.Provider = new Mediatheque.AutoComplete.BeneficiairiesSuggestionProvider();
            beneficiairiesAutoComplete.SelectedItem = "";
            copies = Copy.GetAll();
            copies = copies.Where(c => c.reference.type == "Vente").OrderBy(x => x.reference.name).ToList();            
            comboBoxBarCode.ItemsSource = copies.OrderBy(x => x.bareCode).ToList();
            references = Reference.GetAll();
            references = references.Where(r => r.type == "Vente").ToList();
            comboBoxRef.ItemsSource = references.OrderBy(x => x.name).ToList();
            comboBoxCategory.ItemsSource = Category.GetAll().OrderBy(x => x.name).ToList();
            comboBoxMedium.ItemsSource = Medium.GetAll().OrderBy(x => x.name).ToList();
            // refreshData replaces this binding at once with a sorted copy, so the grid never
            // shows the raw list in load order.
            SaleList.ItemsSource = sales;          
            refreshData();
            refreshAnimation.Visibility = Visibility.Hidden;
            refreshAnimation.Spin = false;
        }

        /// <summary>
        /// Each set filter narrows the previous result with Where, so the filters combine with AND.
        /// The result is sorted by ReferenceCopy before it is bound to the grid.
        /// </summary>
        public void refreshData()
        {
            List<Sale> eventualSales = sales;
            if (startDate != new DateTime(1, 1, 1))
            {
                eventualSales = eventualSales.Where(l => l.date >= startDate).ToList();
            }
            if (endDate != new DateTime(1, 1, 1))
            {
                // The end day is widened by one day. If the end picker holds day D at midnight,
                // sales dated at any time on day D pass, and so do sales at exactly midnight of
                // day D+1.
                eventualSales = eventualSales.Where(l => l.date <= endDate.AddDays(1)).ToList();
            }
            // The beneficiary restriction comes from the autocomplete control's current selection,
            // read here and not stored in a field.
            eventualSales = Sale.GetAutoCompleteRestrictions(this.beneficiairiesAutoComplete, eventualSales);
            if(categorySelect != null)
            {
                eventualSales = eventualSales.Where(l => categorySelect.Equals(l.copy.reference.category)).ToList();
            }
            if(mediumSelect != null)
            {
                eventualSales = eventualSales.Where(l => l.copy.reference.medium.Equals(mediumSelect)).ToList();
            }
            if(copySelected != null)
            {
                eventualSales = eventualSales.Where(l => l.copy.Equals(copySelected)).ToList();
            }
            if(refSelected != null)
            {
                eventualSales = eventualSales.Where(l => l.copy.reference.Equals(refSelected)).ToList();
            }
            if (eventualSales.Count >= 0)
            {
                SaleList.ItemsSource = eventualSales.OrderBy(x => x.ReferenceCopy).ToList();
            }
            SaleList.Items.Refresh();
          
        }

        /// <summary>
        /// Filter fields are set when their controls change or lose focus, so the grid catches up
        /// only when this is clicked.
        /// </summary>
        private void buttonSearch_Click(object sender, RoutedEventArgs e)
        {
            refreshData();
        }

        /// <summary>
        /// Clears every filter field and control and unlocks the category and medium boxes, which a
        /// chosen reference locks. It then reloads the grid from the full list.
        /// </summary>
        private void buttonReset_Click(object sender, RoutedEventArgs e)
        {
            copySelected = null;
            categorySelect = null;
            mediumSelect = null;
            refSelected = null;
            startDate = new DateTime(1, 1, 1);
            endDate = new DateTime(1, 1, 1);
            textBoxStartDate.SelectedDate = null;
            textBoxEndDate.SelectedDate = null;
            this.beneficiairiesAutoComplete.SelectedItem = "";
            this.comboBoxRef.SelectedIndex = -1;
            this.comboBoxBarCode.SelectedIndex = -1;
            this.comboBoxCategory.IsEnabled = true;
            this.comboBoxCategory.SelectedIndex = -1;
            this.comboBoxMedium.IsEnabled = true;
            this.comboBoxMedium.SelectedIndex = -1;            
            refreshData();
        }

        /// <summary>
        /// Only records the date; clearing the picker puts back the year-1 value that means no
        /// start date.
        /// </summary>
        private void textBoxStartDate_SelectedDateChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (((System.Windows.Controls.DatePicker)sender).SelectedDate != null)
            {
                startDate = ((System.Windows.Controls.DatePicker)sender).SelectedDate.Value;
            }
            else
            {
                startDate = new DateTime(1, 1, 1, 0, 0, 0);
            }
        }

        private void textBoxEndDate_SelectedDateChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (((System.Windows.Controls.DatePicker)sender).SelectedDate != null)
            {
                endDate = ((System.Windows.Controls.DatePicker)sender).SelectedDate.Value;
            }
            else
            {
                endDate = new DateTime(1, 1, 1);
            }
        }

        /// <summary>
        /// A selection counts only once the box loses focus; typing text that matches no item
        /// leaves the index at -1 and turns the copy filter off.
        /// </summary>
        private void comboBoxBarCode_LostFocus(object sender, RoutedEventArgs e)
        {
            if (((System.Windows.Controls.ComboBox)sender).SelectedIndex != -1)
            {
                copySelected = (Copy)((System.Windows.Controls.ComboBox)sender).SelectedItem;
            }
            else
            {
                copySelected = null;
            }
        }

        /// <summary>
        /// Choosing a reference narrows the barcode box to that reference's copies. It also fixes
        /// the category and medium filters to the reference's own values and locks those boxes, so
        /// they cannot contradict the reference.
        /// </summary>
        private void comboBoxRef_LostFocus(object sender, RoutedEventArgs e)
        {
            if (((System.Windows.Controls.ComboBox)sender).SelectedIndex != -1)
            {
                refSelected = (Reference)((System.Windows.Controls.ComboBox)sender).SelectedItem;
                comboBoxBarCode.ItemsSource = refSelected.copies.OrderBy(x => x.bareCode).ToList();
                // A copy of another reference leaves the barcode list, and its filter with it.
                if (!refSelected.copies.Contains(copySelected)) { copySelected = null; }
                this.comboBoxCategory.IsEnabled = false;
                // Setting SelectedValue on a disabled box does not fire its LostFocus handler, so
                // categorySelect and mediumSelect are set here too.
                this.comboBoxCategory.SelectedValue = categorySelect = refSelected.category;
                this.comboBoxMedium.IsEnabled = false;
                this.comboBoxMedium.SelectedValue = mediumSelect = refSelected.medium;
            }
            else
            {
                refSelected = null;
                categorySelect = null;
                mediumSelect = null;
                copySelected = null;
                // Clearing the reference puts back the full barcode list of sale copies and clears
                // it, and clears and unlocks the category and medium boxes, with their filters.
                this.comboBoxBarCode.ItemsSource = copies.OrderBy(x => x.bareCode).ToList();
                this.comboBoxBarCode.SelectedIndex = -1;
                this.comboBoxCategory.IsEnabled = true;
                this.comboBoxCategory.SelectedIndex = -1;
                this.comboBoxMedium.IsEnabled = true;
                this.comboBoxMedium.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// The category box is disabled while a reference is chosen, so this handler then leaves
        /// the value set from the reference.
        /// </summary>
        private void comboBoxCategory_LostFocus(object sender, RoutedEventArgs e)
        {
            if (((System.Windows.Controls.ComboBox)sender).SelectedIndex != -1)
            {
                categorySelect = (Category)((System.Windows.Controls.ComboBox)sender).SelectedItem;  
            }
            else
            {
                categorySelect = null;
            }
        }

        private void comboBoxMedium_LostFocus(object sender, RoutedEventArgs e)
        {
            if (((System.Windows.Controls.ComboBox)sender).SelectedIndex != -1)
            {
                mediumSelect = (Medium)((System.Windows.Controls.ComboBox)sender).SelectedItem;
            }
            else
            {
                mediumSelect = null;
            }
        }

        /// <summary>
        /// Headers come from the grid's column headers in column order and are turned into strings,
        /// because a header may hold any object.
        /// </summary>
        private async void ExportXLS(object sender, RoutedEventArgs e)
        {
           
            refreshAnimation.Visibility = Visibility.Visible;
            refreshAnimation.Spin = true;
            List<string> header = new List<string>();
            for (int i = 0; i < SaleList.Columns.Count; i++)
            {
                header.Add((Convert.ToString(SaleList.Columns[i].Header)));

            }
            // The grid's items are copied here, on the UI thread, and handed to a background task.
            // While the task runs, this handler yields and the spinner keeps turning, and once the
            // export is done the spinner is hidden again.
            List<object> items = this.SaleList.Items.Cast<object>().ToList();
            // await resumes on the UI thread, so the spinner can be hidden directly after the
            // export.
            await Task.Factory.StartNew(() => ToExcel(header, items));
            refreshAnimation.Visibility = Visibility.Hidden;
            refreshAnimation.Spin = false;
        }
     /// <summary>
     /// Releases a COM object through Marshal.ReleaseComObject. A failure is shown in a message box
     /// instead of being thrown, and the finally block forces a garbage collection whether or not
     /// the release succeeded.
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
                System.GC.Collect();
            }
        }
    }
}
