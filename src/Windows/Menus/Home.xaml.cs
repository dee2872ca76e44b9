/*
 * Main menu window: it lists the loans due back today and the overdue loans, and opens each
 * management window as a modal dialog. Every menu handler first asks the shared CurrentSession
 * singleton whether the user holds a named right. It then shows its dialog and calls refresh once
 * the dialog closes. refresh reloads both loan lists through Loaning.GetAll and enables or
 * disables each menu button from the same right names, so the screen reflects current loans and
 * rights after each dialog.
 */
using System;
using System.Linq;
using System.Windows;
using Mediatheque.Entity;
using Mediatheque.Tools;
using Mediatheque.Windows.LoaningSale;

namespace Mediatheque.Windows.Menus
{
    /// <summary>
    /// Logique d'interaction pour Home.xaml
    /// </summary>
    public partial class Home : Window
    {
        /// <summary>
        /// Shared session singleton; every right check in this window goes through it.
        /// </summary>
        private CurrentSession currentSession = CurrentSession.getInstance();

        public Home()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it writes to labelReturn and the list boxes,
            // which exist only once the XAML is loaded.
            InitializeInterface();
        }

        public void InitializeInterface()
        {
            // The heading shows today in day/month/year form, while refresh builds its filters
            // with year-month-day.
            this.labelReturn.Content = "Liste des retours prévus le " + DateTime.Now.ToString("dd/MM/yyyy") + " :";

            refresh();
        }

        ////Méthodes permettant les redirections vers les autres fenêtres du logiciel
        private void buttonParam_Click(object sender, RoutedEventArgs e)
        {
            // Checked again at click time even though refresh disables buttons without this right;
            // the dialog opens only when the check passes.
            if (currentSession.isAuthorized("PARAMETER"))
            {
                Parameters parameters = new Parameters();
                parameters.ShowDialog();
                // Refreshing after the dialog closes picks up any loans or rights it changed.
                refresh();
            }
        }

        private void buttonLSell_Click(object sender, RoutedEventArgs e)
        {
            if (currentSession.isAuthorized("LIST_SELL"))
            {
                SalesList salesList = new SalesList();
                salesList.ShowDialog();
                refresh();
            }
        }

        private void buttonLBorrowing_Click(object sender, RoutedEventArgs e)
        {
            if (currentSession.isAuthorized("LIST_LOANINGS"))
            {
                LoaningsList loaningsList = new LoaningsList();
                loaningsList.ShowDialog();
                refresh();
            }
        }

        private void buttonBorrowing_Click(object sender, RoutedEventArgs e)
        {
            if (currentSession.isAuthorized("LOANING_SELL"))
            {
                // Unlike the other windows, this one shows itself modally from its constructor, so
                // the list refresh runs once it is closed.
                LoaningSaleManager loaningSaleManager = new LoaningSaleManager();
                refresh();
            }
        }

        private void buttonBenef_Click(object sender, RoutedEventArgs e)
        {
            if (currentSession.isAuthorized("LIST_BENEFICIARIES"))
            {
                BeneficiairiesList peopleList = new BeneficiairiesList();
                peopleList.ShowDialog();
                refresh();
            }
        }

        private void buttonArticle_Click(object sender, RoutedEventArgs e)
        {
            if (currentSession.isAuthorized("COPY"))
            {
                CopyList copyList = new CopyList();
                copyList.ShowDialog();
                refresh();
            }
        }

        private void buttonReturn_Click(object sender, RoutedEventArgs e)
        {
            if (currentSession.isAuthorized("LOANING_RETURN"))
            {
                // Passes null, so no loan is handed in, unlike ButtonReturnL_Click, which passes
                // the clicked row's loan.
                LoaningSaleReturn loaningSaleReturn = new LoaningSaleReturn(null);
                loaningSaleReturn.ShowDialog();
                refresh();
            }
        }

        private void buttonStat_Click(object sender, RoutedEventArgs e)
        {
            if (currentSession.isAuthorized("STATISTIC"))
            {
                Statistics statistics = new Statistics();
                statistics.ShowDialog();
                refresh();
            }
        }

        private void ButtonReturnL_Click(object sender, RoutedEventArgs e)
        {
            if (currentSession.isAuthorized("LOANING_RETURN"))
            {
                // The button sits in a list row, so its DataContext is the Loaning that row
                // displays; the cast fails if anything else is bound there.
                LoaningSaleReturn loaningSaleReturn = new LoaningSaleReturn((Loaning)((System.Windows.Controls.Button)sender).DataContext);
                loaningSaleReturn.ShowDialog();
                refresh();
            }
        }

        private void refresh()
        {
            
            // Due today: loans whose return_date still equals Loaning.defaultReturnDate and whose
            // end_date is today's date formatted yyyy-MM-dd, sorted by ReferenceCopy.
            this.listBoxReturn.ItemsSource = Loaning.GetAll(" return_date = '" + Loaning.defaultReturnDate.ToString("yyyy-MM-dd") + "' AND end_date = '" + DateTime.Now.ToString("yyyy-MM-dd") + "'", "").OrderBy(x => x.ReferenceCopy).ToList();

            // Overdue: the same return_date condition, but with end_date earlier than today; an
            // end date of yesterday lands here, and one of today lands in the list above.
            this.listBoxDelay.ItemsSource = Loaning.GetAll(" return_date = '" + Loaning.defaultReturnDate.ToString("yyyy-MM-dd") + "' AND end_date < '" + DateTime.Now.ToString("yyyy-MM-dd") + "'", "").OrderBy(x => x.ReferenceCopy).ToList();
            // Each button is enabled only when the session holds the same right name its click
            // handler checks, and this is re-evaluated on every refresh.
            if (!currentSession.isAuthorized("PARAMETER")) this.buttonParameters.IsEnabled = false;
            else this.buttonParameters.IsEnabled = true;
            if (!currentSession.isAuthorized("LIST_SELL")) this.buttonLSell.IsEnabled = false;
            else this.buttonLSell.IsEnabled = true;
            if (!currentSession.isAuthorized("LIST_LOANINGS")) this.buttonLBorrowing.IsEnabled = false;
            else this.buttonLBorrowing.IsEnabled = true;
            if (!currentSession.isAuthorized("LOANING_SELL")) this.buttonBorrowing.IsEnabled = false;
            else this.buttonBorrowing.IsEnabled = true;
            if (!currentSession.isAuthorized("LIST_BENEFICIARIES")) this.buttonBenef.IsEnabled = false;
            else this.buttonBenef.IsEnabled = true;
            if (!currentSession.isAuthorized("COPY")) this.buttonArticle.IsEnabled = false;
            else this.buttonArticle.IsEnabled = true;
            if (!currentSession.isAuthorized("LOANING_RETURN")) this.buttonReturn.IsEnabled = false;
            else this.buttonReturn.IsEnabled = true;
            if (!currentSession.isAuthorized("STATISTIC")) this.buttonStat.IsEnabled = false;
            else this.buttonStat.IsEnabled = true;
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
