/*
 * Lists the free-loaning reasons in a grid sorted by name and lets the user edit, add or logically
 * delete them. Edit and add open FreeLoaningReasonModifAdd as a modal dialog. The grid is reloaded
 * only when the dialog's statut flag comes back true, that is, after a save. Delete asks for
 * confirmation and reloads after LogicalDelete. Every change goes through refresh, which rebuilds
 * the grid from FreeLoaningReason.GetAll.
 */
using Mediatheque.Entity;
using Mediatheque.Tools;
using System.Linq;
using System.Windows;
using Forms = System.Windows.Forms;

namespace Mediatheque.Windows.Parameters
{
    /// <summary>
    /// Logique d'interaction pour FreeLoaningReasonManager.xaml
    /// </summary>
    public partial class FreeLoaningReasonManager : Window
    {
        public FreeLoaningReasonManager()
        {
            InitializeComponent();
            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);
            refresh();
        }

        private void buttonModif_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button sits in a grid row, so its DataContext is that row's
            // FreeLoaningReason, and the dialog is handed that same object to edit.
            if ((((System.Windows.Controls.Button)sender).DataContext) != null)
            {
                FreeLoaningReasonModifAdd freeLoaningReasonModifAdd = new FreeLoaningReasonModifAdd((FreeLoaningReason)((System.Windows.Controls.Button)sender).DataContext);
                freeLoaningReasonModifAdd.ShowDialog();
                if (freeLoaningReasonModifAdd.statut == true)
                {
                    refresh();
                }
            }
            else
            {
                MessageBox.Show("Aucune catégorie n'est sélectionnée.", "Erreur");
            }
        }

        private void buttonDel_Click(object sender, RoutedEventArgs e)
        {
            if (((System.Windows.Controls.Button)sender).DataContext != null)
            {
                // The Windows Forms box is used here for its Yes/No buttons; any answer other than
                // Yes leaves the reason untouched.
                if (Forms.MessageBox.Show("Êtes-vous sûr de vouloir supprimer le motif de gratuité ?", "Confirmation", Forms.MessageBoxButtons.YesNo, Forms.MessageBoxIcon.Question) == Forms.DialogResult.Yes)
                {
                    ((FreeLoaningReason)((System.Windows.Controls.Button)sender).DataContext).LogicalDelete();
                    MessageBox.Show("Le motif de gratuité a été supprimé.", "Information");
                    refresh();
                }
            }
            else
            {
                MessageBox.Show("Aucun motif de gratuité n'est sélectionné.", "Erreur");
            }
        }

        private void buttonNew_Click(object sender, RoutedEventArgs e)
        {
            FreeLoaningReasonModifAdd freeLoaningReasonModifAdd = new FreeLoaningReasonModifAdd();
            freeLoaningReasonModifAdd.ShowDialog();
            if (freeLoaningReasonModifAdd.statut == true)
            {
                refresh();
            }
        }

        private void refresh()
        {
            this.dataGrid.ItemsSource = FreeLoaningReason.GetAll().OrderBy(x => x.name).ToList();

            // Each pass overwrites SelectedValue, so only the last assignment stands: the last
            // reason in name order. An empty list skips the loop and leaves the selection as it
            // was.
            foreach (FreeLoaningReason freeLoaningReason in this.dataGrid.ItemsSource)
            {
                this.dataGrid.SelectedValue = freeLoaningReason;
            }
        }
    }
}
