/*
 * Shows a menu of statistics lists, each reached through a button that is enabled only when the
 * current session holds the matching permission key. Refresh sets all four button states and runs
 * at construction and after each list window closes. Each handler checks its key again, hides this
 * menu, shows the list modally, refreshes and then reshows the menu modally.
 */
using Mediatheque.Entity;
using Mediatheque.Tools;
using System.Windows;

namespace Mediatheque.Windows.Menus
{
    public partial class Statistics : Window
    {
        /// <summary>
        /// Session object returned by CurrentSession.getInstance() and read once at construction;
        /// refresh and every click handler ask it for authorization.
        /// </summary>
        CurrentSession currentSession = CurrentSession.getInstance();

        public Statistics()
        {
            InitializeComponent();

            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);
            this.refresh();
        }

        /// <summary>
        /// Each button's IsEnabled equals isAuthorized for its key. For example, a session with
        /// only STATISTIC_REFERENCE leaves buttonReferencesStatsList as the single enabled button
        /// of the four.
        /// </summary>
        public void refresh()
        {
            if (!currentSession.isAuthorized("STATISTIC_EXITSDAY"))
            {
                buttonOutMovements.IsEnabled = false;
            }
            else
            {
                buttonOutMovements.IsEnabled = true;
            }

            if (!currentSession.isAuthorized("STATISTIC_REFERENCE"))
            {
                buttonReferencesStatsList.IsEnabled = false;
            }
            else
            {
                buttonReferencesStatsList.IsEnabled = true;
            }

            if (!currentSession.isAuthorized("STATISTIC_RETURNSDAY"))
            {
                buttonInMovements.IsEnabled = false;
            }
            else
            {
                buttonInMovements.IsEnabled = true;
            }

            if (!currentSession.isAuthorized("STATISTIC_LOANINGS_BENEFICIARY"))
            {
                buttonBeneficiairiesLoaning.IsEnabled = false;
            }
            else
            {
                buttonBeneficiairiesLoaning.IsEnabled = true;
            }
        }

        /// <summary>
        /// Re-checks STATISTIC_EXITSDAY at click time, so the list opens only if the session still
        /// allows it.
        /// </summary>
        private void buttonOutMovements_Click(object sender, RoutedEventArgs e)
        {
            if (currentSession.isAuthorized("STATISTIC_EXITSDAY"))
            {
                OutMovementsList window = new OutMovementsList();
                // The child's ShowDialog blocks here until the list window closes, and the hidden
                // menu stays off screen until then.
                this.Hide();
                window.ShowDialog();
                // Recomputes the buttons before the menu reappears, so they match the session as
                // it stands after the list has closed.
                this.refresh();
                this.ShowDialog();
            }
        }

        private void buttonReferencesStatsList_Click(object sender, RoutedEventArgs e)
        {
            if (currentSession.isAuthorized("STATISTIC_REFERENCE"))
            {
                ReferencesStatsList window = new ReferencesStatsList();
                this.Hide();
                window.ShowDialog();
                this.refresh();
                this.ShowDialog();
            }
        }

        private void buttonInMovements_Click(object sender, RoutedEventArgs e)
        {
            if (currentSession.isAuthorized("STATISTIC_RETURNSDAY"))
            {
                InMovementsList window = new InMovementsList();
                this.Hide();
                window.ShowDialog();
                this.refresh();
                this.ShowDialog();
            }
        }

        private void buttonBeneficiairiesLoaning_Click(object sender, RoutedEventArgs e)
        {
            if (currentSession.isAuthorized("STATISTIC_LOANINGS_BENEFICIARY"))
            {
                // Same hide, modal show, refresh and reshow sequence, gated on
                // STATISTIC_LOANINGS_BENEFICIARY.
                BeneficiairiesLoaningsList window = new BeneficiairiesLoaningsList();
                this.Hide();
                window.ShowDialog();
                this.refresh();
                this.ShowDialog();
            }
        }
    }
}
