/*
 * Lists every reference in a grid sorted by name and lets the user edit one, add one or delete
 * one. Row buttons get their Reference through their DataContext. After an edit or add dialog
 * reports success, or after a confirmed deletion, the grid is rebuilt from Reference.GetAll with
 * empty filters and sorted by name again.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Mediatheque.Entity;
using Mediatheque.Tools;


using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System.Net.Http;
using static System.Net.Mime.MediaTypeNames;
using System.Windows.Threading;




namespace Mediatheque.Windows.Parameters
{
    /// <summary>
    /// Logique d'interaction pour ReferenceManager.xaml
    /// </summary>
    public partial class ReferenceManager : Window
    {
        public ReferenceManager()
        {
            InitializeComponent();
            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);
            // ItemsSource gets a new sorted list. The same query is repeated after every change,
            // so the grid shows what was stored rather than an edited copy.
            dataGrid.ItemsSource = Entity.Reference.GetAll("", "").OrderBy(x => x.name).ToList();
        }

        private void buttonModif_Click(object sender, RoutedEventArgs e)
        {
            // The handler reaches the row's Reference through the clicked button's DataContext; a
            // null DataContext means the button is not bound to a row.
            if (((Button)sender).DataContext != null)
            {
                ReferenceModif referenceModif = new ReferenceModif((Reference)((Button)sender).DataContext);
                referenceModif.ShowDialog();
                // The grid is reloaded only when the edit dialog set statut after saving; closing
                // it with Cancel leaves the grid as it was.
                if (referenceModif.statut)
                {
                    dataGrid.ItemsSource = Entity.Reference.GetAll("", "").OrderBy(x => x.name).ToList();
                }
            }
            else
            {
                
                MessageBox.Show("Aucune référence n'est sélectionnée.", "Erreur");
            }
        }

        private void buttonNew_Click(object sender, RoutedEventArgs e)
        {
            ReferenceAdd referenceAdd = new ReferenceAdd();
            referenceAdd.ShowDialog();
            // The grid is reloaded only when the add dialog reports status true.
            if (referenceAdd.status)
            {
                dataGrid.ItemsSource = Entity.Reference.GetAll("", "").OrderBy(x => x.name).ToList();
            }
        }

        private void buttonDel_Click(object sender, RoutedEventArgs e)
        {
            if (((Button)sender).DataContext != null)
            {
                // Only a Yes answer in this Windows Forms dialog goes on to delete the reference;
                // any other answer does nothing.
                if (System.Windows.Forms.MessageBox.Show("Êtes-vous sûr de vouloir supprimer la référence?", "Confirmation", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                {
                    ((Reference)((Button)sender).DataContext).LogicalDelete();
                    // LogicalDelete has already run on the row's reference by the time this
                    // message shows, and the reload afterwards rebuilds the grid from GetAll.
                    MessageBox.Show("La référence a été supprimée.", "Information");
                    dataGrid.ItemsSource = Entity.Reference.GetAll("", "").OrderBy(x => x.name).ToList();
                }
            }
            else
            {

                MessageBox.Show("Aucune référence n'est sélectionnée.", "Erreur");
            }
        }

        private void buttonExport_Click(object sender, RoutedEventArgs e)
        {
        }

    }
}
