/*
 * Edits an existing Site or creates a new one when none is given, filling the label box and
 * activation check box from it. Validating copies the form back, saves the site, calls Site.reset
 * and reports addition or modification; callers can read statut and site after the window closes.
 */
using System;
using FontWeights = System.Windows.FontWeights;
using Window = System.Windows.Window;
using System.Windows;
using System.Windows.Controls;

using Mediatheque.Entity;

namespace Mediatheque.Windows.Parameters
{
    /// <summary>
    /// Logique d'interaction pour SiteModifAdd.xaml
    /// </summary>
    public partial class SiteModifAdd : Window
    {
        public Site site;
        /// <summary>
        /// Set to true only by validation, so it stays false when the window is cancelled or closed
        /// otherwise.
        /// </summary>
        public bool statut;

        public SiteModifAdd(Site site = null)
        {
            InitializeComponent();

            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);

            this.site = site;

            // Selon que l'on souhaite modifier un site ou en ajouter un nouveau
            if (this.site != null)
            {
                this.Title = "Modification du site";

                InitializeInterface();
            }
            else
            {
                this.site = new Site();
            }
        }

        private void InitializeInterface()
        {
            textBoxLabel.Text = site.name;
            checkBoxActivated.IsChecked = site.enabled;
        }

        #region Events buttons
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void buttonValid_Click(object sender, RoutedEventArgs e)
        {
            // Captured before Save, since an Id of "-1" marks a site not yet saved and picks the
            // "added" message.
            string oldId = site.Id;

            site.name       = textBoxLabel.Text;  
            site.enabled    = checkBoxActivated.IsChecked.Value;

            statut = true;

            // When the edited site equals the session's site, the session now holds this edited
            // instance.
            if(CurrentSession.getInstance().site.Equals(site))
            {
                CurrentSession.getInstance().site = site;
            }

            site.Save();
            Site.reset();

            if (oldId != "-1")
            {
                MessageBox.Show("Le site a été modifié.", "Information");
            }
            else
            {
                MessageBox.Show("Le site a été ajouté.", "Information");
            }

            this.Close();
        }
        #endregion
    }
}
