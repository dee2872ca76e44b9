/*
 * Lists the media returned by Medium.GetAll, sorted by name, in a data grid and lets the user add,
 * edit or delete one. Add and edit open MediumAdd or MediumModif as modal dialogs and reload the
 * grid only when the dialog's flag reports a change. Delete first asks for a Yes/No confirmation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using Mediatheque.Entity;
using Mediatheque.Tools;

namespace Mediatheque.Windows.Parameters
{
    /// <summary>
    /// Logique d'interaction pour MediumManager.xaml
    /// </summary>
    public partial class MediumManager : Window
    {
        public MediumManager()
        {
            InitializeComponent();
            Mediatheque.Tools.Background.setIcon(this);
            Mediatheque.Tools.Background.setTitle(this);
            this.dataGrid.ItemsSource = Medium.GetAll("").OrderBy(x => x.name).ToList();
        }

        private void buttonModif_Click(object sender, RoutedEventArgs e)
        {
            // Each row button's DataContext is the Medium bound to its grid row; a null context
            // means no medium is attached to the clicked button.
            if (((Button)sender).DataContext != null)
            {
                MediumModif oMediumSupportModif = new MediumModif(((Medium)((Button)sender).DataContext));
                oMediumSupportModif.ShowDialog();
                // statut is the edit dialog's change flag; only a true value triggers a reload
                // from Medium.GetAll.
                if (oMediumSupportModif.statut == true)
                {
                    this.dataGrid.ItemsSource = Medium.GetAll("");
                }
            }
            else
            {
                System.Windows.MessageBox.Show("Aucun support n'est sélectionné.", "Erreur");
            }
        }

        private void buttonNew_Click(object sender, RoutedEventArgs e)
        {
            MediumAdd oMediumSupportAdd = new MediumAdd();
            oMediumSupportAdd.ShowDialog();
            if (oMediumSupportAdd.status == true)
            {
                this.dataGrid.ItemsSource = Medium.GetAll("");
            }
        }

        private void buttonDel_Click(object sender, RoutedEventArgs e)
        {
            if (((Button)sender).DataContext != null)
            {
                // The Windows Forms message box supplies the Yes/No buttons; any answer but Yes
                // leaves the medium untouched.
                if (System.Windows.Forms.MessageBox.Show("Êtes-vous sûr de vouloir supprimer le support?", "Confirmation", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                {
                    ((Medium)((Button)sender).DataContext).LogicalDelete();
                    System.Windows.MessageBox.Show("Le support a été supprimé.", "Information");
                    // Reloads the grid from Medium.GetAll so it reflects the deletion.
                    this.dataGrid.ItemsSource = Medium.GetAll("");
                }
            }
            else
            {
                System.Windows.MessageBox.Show("Aucun support n'est sélectionné.", "Erreur");
            }
        }

        private void buttonExport_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
