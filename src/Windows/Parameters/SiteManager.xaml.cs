using Mediatheque.Entity;
using System.Linq;
using System.Windows;

namespace Mediatheque.Windows.Parameters
{
    /// <summary>
    /// Logique d'interaction pour SiteManager.xaml
    /// </summary>
    public partial class SiteManager : Window
    {

        /// <summary>
        /// Lists the sites sorted by name. Editing a site opens SiteModifAdd on the bound object
        /// itself, so a redraw is enough afterwards.
        /// </summary>
        public SiteManager()
        {
            InitializeComponent();
            
            dataGrid.ItemsSource = Site.GetAll("").OrderBy(r => r.name).ToList(); //récupère la liste des sites, triée par nom
        }
        /// <summary>
        /// Bouton de modification d'un site
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonModif_Click(object sender, RoutedEventArgs e)
        {
            SiteModifAdd siteModifAdd = new SiteModifAdd((Site)((System.Windows.Controls.Button)sender).DataContext);
            siteModifAdd.ShowDialog();
            // statut is true only when the dialog reports a change. A cancelled edit leaves the
            // grid as it was.
            if (siteModifAdd.statut) dataGrid.Items.Refresh();
        }
        /// <summary>
        /// Bouton de suppression d'un site
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonDel_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the site on its row. A null DataContext means there is
            // no site to delete.
            if (((System.Windows.Controls.Button)sender).DataContext != null)
            {
                if (System.Windows.Forms.MessageBox.Show("Êtes-vous sûr de vouloir supprimer le site?", "Confirmation", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                {
                    ((Site)((System.Windows.Controls.Button)sender).DataContext).LogicalDelete();
                    MessageBox.Show("Le site a été supprimée.", "Information");
                    dataGrid.ItemsSource = Site.GetAll("").OrderBy(r => r.name).ToList(); //récupère la liste des sites, triée par nom
                    dataGrid.Items.Refresh();
                }
            }
            else MessageBox.Show("Aucun site n'est sélectionné.", "Erreur");
        }
        /// <summary>
        /// Bouton d'ajout d'un site
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonNew_Click(object sender, RoutedEventArgs e)
        {
            SiteModifAdd siteModifAdd = new SiteModifAdd(null);
            siteModifAdd.ShowDialog();
            if (siteModifAdd.statut)
            {
                // A new site is not in the current list, so the list is fetched again and sorted
                // by name, unlike after an edit.
                dataGrid.ItemsSource = Site.GetAll("").OrderBy(r => r.name).ToList(); //récupère la liste des sites, triée par nom
                dataGrid.Items.Refresh();
            }
        }
    }
}
