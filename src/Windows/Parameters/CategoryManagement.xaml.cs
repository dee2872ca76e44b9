/*
 * Lists the categories in a grid and sends each row action to its own dialog: edit opens
 * CategoryModif, new opens CategoryAdd, and delete asks for confirmation first. After a change
 * that reports success, the grid is rebuilt through refresh, which reloads every category sorted
 * by name.
 */
using Mediatheque.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Mediatheque.Windows.Parameters
{
    /// <summary>
    /// Logique d'interaction pour CategoryManagement.xaml
    /// </summary>
    public partial class CategoryManagement : Window
    {
        /// <summary>
        /// Constructeur de la classe
        /// </summary>
        public CategoryManagement()
        {
            this.InitializeComponent();
            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);
            this.refresh();
        }

        private void buttonModif_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button takes its DataContext from its row, so it is the Category that row
            // displays.
            if (((Button)sender).DataContext != null)
            {
                CategoryModif categoryModif = new CategoryModif((Category)((FrameworkElement)sender).DataContext);
                categoryModif.ShowDialog();
                if (categoryModif.statut)
                {
                    this.refresh();
                    return;
                }
            }
            else
            {
                MessageBox.Show("Aucune catégorie n'est sélectionnée.", "Erreur");
            }
        }

        private void buttonDel_Click(object sender, RoutedEventArgs e)
        {
            if (((Button)sender).DataContext != null)
            {
                // A Windows Forms box is used for the Yes/No choice. Answering No does nothing and
                // shows no message.
                if (System.Windows.Forms.MessageBox.Show("Êtes-vous sûr de vouloir supprimer la catégorie?", "Confirmation", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                {
                    ((Category)((FrameworkElement)sender).DataContext).LogicalDelete();
                    MessageBox.Show("La catégorie a été supprimée.", "Information");
                    this.refresh();
                    return;
                }
            }
            else
            {
                MessageBox.Show("Aucune catégorie n'est sélectionnée.", "Erreur");
            }
        }

        private void buttonNew_Click(object sender, RoutedEventArgs e)
        {
            CategoryAdd categoryAdd = new CategoryAdd();
            categoryAdd.ShowDialog();
            if (categoryAdd.status)
            {
                this.refresh();
            }
        }

        private void refresh()
        {
            // ToList fixes the sorted result, so the loop below and the grid use the same list.
            dataGrid.ItemsSource = Category.GetAll("").OrderBy(x => x.name).ToList();
            // Selecting each item in turn leaves the last one in name order selected. An empty
            // list leaves no selection.
            foreach (Category selectedItem in dataGrid.ItemsSource)
            {
                dataGrid.SelectedValue = selectedItem;
            }
        }
    }
}
