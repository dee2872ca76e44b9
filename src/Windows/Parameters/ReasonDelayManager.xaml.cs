/*
 * Lists the delay reasons by name in a grid and offers edit, add and logical delete for them. Edit
 * passes the row's ReasonDelay to ReasonDelayModifAdd, and add opens that dialog empty. Both are
 * modal and reload the list only if the dialog's statut is true. Delete confirms first, then calls
 * LogicalDelete and reloads. Every reload rebuilds the grid from ReasonDelay.GetAll through
 * refresh.
 */
using Mediatheque.Entity;
using Mediatheque.Tools;
using System.Linq;
using System.Windows;
using Forms = System.Windows.Forms;

namespace Mediatheque.Windows.Parameters
{
    /// <summary>
    /// Logique d'interaction pour ReasonDelayManager.xaml
    /// </summary>
    public partial class ReasonDelayManager : Window
    {
        public ReasonDelayManager()
        {
            InitializeComponent();
            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);
            refresh();
        }

        private void buttonModif_Click(object sender, RoutedEventArgs e)
        {
            // DataContext is the ReasonDelay bound to the row that holds the button; null means
            // there is no row item behind the button.
            if ((((System.Windows.Controls.Button)sender).DataContext) != null)
            {
                ReasonDelayModifAdd reasonDelayModifAdd = new ReasonDelayModifAdd((ReasonDelay)((System.Windows.Controls.Button)sender).DataContext);
                reasonDelayModifAdd.ShowDialog();
                if (reasonDelayModifAdd.statut == true)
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
                // Only a Yes answer deletes; No closes the box with nothing changed.
                if (Forms.MessageBox.Show("Êtes-vous sûr de vouloir supprimer le motif de retard?", "Confirmation", Forms.MessageBoxButtons.YesNo, Forms.MessageBoxIcon.Question) == Forms.DialogResult.Yes)
                {
                    ((ReasonDelay)((System.Windows.Controls.Button)sender).DataContext).LogicalDelete();
                    MessageBox.Show("Le motif de retard a été supprimé.", "Information");
                    refresh();
                }
            }
            else
            {
                MessageBox.Show("Aucun motif de retard n'est sélectionné.", "Erreur");
            }
        }

        private void buttonNew_Click(object sender, RoutedEventArgs e)
        {
            ReasonDelayModifAdd reasonDelayModifAdd = new ReasonDelayModifAdd();
            reasonDelayModifAdd.ShowDialog();
            if (reasonDelayModifAdd.statut == true)
            {
                refresh();
            }
        }

        private void refresh()
        {
            this.dataGrid.ItemsSource = ReasonDelay.GetAll().OrderBy(x => x.name).ToList();

            // Setting SelectedValue for each item in turn means only the last assignment, the last
            // reason by name, stands. With no reasons the loop does nothing.
            foreach (ReasonDelay reasonDelay in this.dataGrid.ItemsSource)
            {
                this.dataGrid.SelectedValue = reasonDelay;
            }
        }
    }
}
