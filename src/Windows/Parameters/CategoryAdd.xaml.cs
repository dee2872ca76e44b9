/*
 * Creates a new category from the name typed in the dialog and saves it. The status flag becomes
 * true only after a save, so the management window refreshes its list only then.
 */
using Mediatheque.Entity;
using System.Windows;

namespace Mediatheque.Windows.Parameters
{
    /// <summary>
    /// Logique d'interaction pour CategoryAdd.xaml
    /// </summary>
    public partial class CategoryAdd : Window
    {
        public bool status;

        /// <summary>
        /// Constructeur de la classe
        /// </summary>
        public CategoryAdd()
        {
            this.InitializeComponent();
            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);
        }
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void buttonValid_Click(object sender, RoutedEventArgs e)
        {
            Category category = new Category();
            // The text is saved as typed, and no check is made here on empty or repeated names.
            category.Name = textBoxLabel.Text;
            category.Save();

            MessageBox.Show("La catégorie a bien été ajoutée.", "Information");
            status = true;
            this.Close();
        }
    }
}
