using System.Windows;
using System.Windows.Controls;
using Mediatheque.Entity;

namespace Mediatheque.Windows {
    /// <summary>
    /// Lists the copies of one reference; each copy opens CopyModif, which edits it in place.
    /// </summary>
    public partial class ReferenceCopiesList : Window {
        public ReferenceCopiesList(Reference reference) {
            InitializeComponent();
            Mediatheque.Tools.Background.setIcon(this);
            Mediatheque.Tools.Background.setTitle(this);
            copiesDataGrid.ItemsSource = reference.copies;
        }

        private void buttonModif_Click(object sender, RoutedEventArgs e) {
            var modif = new Parameters.CopyModif((Copy) ((Button) sender).DataContext);
            modif.ShowDialog();
            if (modif.statut) {
                copiesDataGrid.Items.Refresh();
            }
        }
    }
}
