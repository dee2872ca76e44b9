/*
 * Shows a menu of settings windows and gates each of its buttons on a permission key checked
 * against the current session. The refresh method sets every button's enabled state from those
 * checks. It runs at construction and again each time a child window closes. Each click handler
 * checks its key once more before opening anything. It then hides this menu, opens the child as a
 * modal dialog, refreshes the buttons and shows the menu again as a modal dialog, so only one of
 * these windows is visible at a time.
 */
using Mediatheque.Entity;
using Mediatheque.Tools;
using Mediatheque.Windows.Parameters;
using System.Windows;

namespace Mediatheque.Windows.Menus
{
    public partial class Parameters : Window
    {
        /// <summary>
        /// Session object returned by CurrentSession.getInstance(), fetched once when the window is
        /// built; every authorization check in this class goes through it.
        /// </summary>
        CurrentSession currentSession = CurrentSession.getInstance();

        public Parameters()
        {
            InitializeComponent();
            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);
            // Runs before the window is first shown, so the user never sees a button enabled that
            // their session does not allow.
            this.refresh();
        }

        /// <summary>
        /// Maps each button to one permission key: the button is enabled exactly when isAuthorized
        /// returns true for that key. For example, a session authorized for PARAMETER_SITE but not
        /// PARAMETER_LAW ends with buttonSite enabled and buttonLaw disabled. It can be called any
        /// number of times, because each pass writes both the true and false cases.
        /// </summary>
        public void refresh()
        {
            if (!currentSession.isAuthorized("PARAMETER_CATEGORY"))
            {
                buttonCat.IsEnabled = false;
            }
            else
            {
                buttonCat.IsEnabled = true;
            }

            if (!currentSession.isAuthorized("PARAMETER_SYNCRONIZE"))
            {
                buttonSynchro.IsEnabled = false;
            }
            else
            {
                buttonSynchro.IsEnabled = true;
            }

            if (!currentSession.isAuthorized("PARAMETER_GENERAL"))
            {
                buttonParam.IsEnabled = false;
            }
            else
            {
                buttonParam.IsEnabled = true;
            }

            if (!currentSession.isAuthorized("PARAMETER_LAW"))
            {
                buttonLaw.IsEnabled = false;
            }
            else
            {
                buttonLaw.IsEnabled = true;
            }

            if (!currentSession.isAuthorized("PARAMETER_SITE"))
            {
                buttonSite.IsEnabled = false;
            }
            else
            {
                buttonSite.IsEnabled = true;
            }

            if (!currentSession.isAuthorized("PARAMETER_MEDIUM"))
            {
                buttonMedia.IsEnabled = false;
            }
            else
            {
                buttonMedia.IsEnabled = true;
            }

            if (!currentSession.isAuthorized("PARAMETER_REFERENCE"))
            {
                buttonRef.IsEnabled = false;
            }
            else
            {
                buttonRef.IsEnabled = true;
            }

            if (!currentSession.isAuthorized("PARAMETER_DELAY"))
            {
                buttonDelay.IsEnabled = false;
            }
            else
            {
                buttonDelay.IsEnabled = true;
            }

            if (!currentSession.isAuthorized("PARAMETER_DELAY"))
            {
                buttonFreeLoaningReasons.IsEnabled = false;
            }
            else
            {
                buttonFreeLoaningReasons.IsEnabled = true;
            }
        }

        /// <summary>
        /// Opens category management only if the session is still authorized at click time, not
        /// just when the button was last refreshed.
        /// </summary>
        private void buttonCateg_Click(object sender, RoutedEventArgs e)
        {
            if (currentSession.isAuthorized("PARAMETER_CATEGORY"))
            {
                CategoryManagement window = new CategoryManagement();
                // Hiding first leaves only the child on screen; the child's ShowDialog blocks this
                // handler until that window closes.
                this.Hide();
                window.ShowDialog();
                // Button states are recomputed before the menu reappears, so they match the
                // session's authorizations as they stand after the child has closed.
                this.refresh();
                // Redisplays the menu modally, so this handler does not return until the menu
                // itself is closed or hidden again.
                this.ShowDialog();
            }
        }

        private void buttonSynchro_Click(object sender, RoutedEventArgs e)
        {
            if (currentSession.isAuthorized("PARAMETER_SYNCRONIZE"))
            {
                Synchronizer window = new Synchronizer();
                this.Hide();
                window.ShowDialog();
                this.refresh();
                this.ShowDialog();
            }
        }

        private void buttonParam_Click(object sender, RoutedEventArgs e)
        {
            if (currentSession.isAuthorized("PARAMETER_GENERAL"))
            {
                GeneralManager window = new GeneralManager();
                this.Hide();
                window.ShowDialog();
                this.refresh();
                this.ShowDialog();
            }
        }

        private void buttonLaw_Click(object sender, RoutedEventArgs e)
        {
            if (currentSession.isAuthorized("PARAMETER_LAW"))
            {
                // Opened under the PARAMETER_LAW key; the refresh that follows reflects whatever
                // the session reports once this window closes.
                RightManager window = new RightManager();
                this.Hide();
                window.ShowDialog();
                this.refresh();
                this.ShowDialog();
            }
        }

        private void buttonSite_Click(object sender, RoutedEventArgs e)
        {
            if (currentSession.isAuthorized("PARAMETER_SITE"))
            {
                SiteManager window = new SiteManager();
                this.Hide();
                window.ShowDialog();
                this.refresh();
                this.ShowDialog();
            }
        }

        private void buttonParamEmail_Click(object sender, RoutedEventArgs e)
        {

        }

        private void buttonMedium_Click(object sender, RoutedEventArgs e)
        {
            if (currentSession.isAuthorized("PARAMETER_MEDIUM"))
            {
                // Same check, hide, wait, refresh and redisplay sequence as the category handler,
                // keyed on PARAMETER_MEDIUM.
                MediumManager window = new MediumManager();
                this.Hide();
                window.ShowDialog();
                this.refresh();
                this.ShowDialog();
            }
        }

        private void buttonRef_Click(object sender, RoutedEventArgs e)
        {
            if (currentSession.isAuthorized("PARAMETER_REFERENCE"))
            {
                ReferenceManager window = new ReferenceManager();
                this.Hide();
                window.ShowDialog();
                this.refresh();
                this.ShowDialog();
            }
        }

        private void buttonDelay_Click(object sender, RoutedEventArgs e)
        {
            if (currentSession.isAuthorized("PARAMETER_DELAY"))
            {
                // Follows the same sequence under the PARAMETER_DELAY key.
                ReasonDelayManager window = new ReasonDelayManager();
                this.Hide();
                window.ShowDialog();
                this.refresh();
                this.ShowDialog();
            }
        }

        private void buttonFreeLoaningReasons_Click(object sender, RoutedEventArgs e)
        {
            if (currentSession.isAuthorized("PARAMETER_DELAY"))
            {
                // Same modal sequence, opening the free-loaning reason manager.
                FreeLoaningReasonManager window = new FreeLoaningReasonManager();
                this.Hide();
                window.ShowDialog();
                this.refresh();
                this.ShowDialog();
            }
        }
    }
}
