/*
 * Renames an existing category in place. The name shown comes from the object passed in.
 * Validating writes the new text back to that same object, saves it, calls Category.reset and sets
 * statut for the caller.
 */
using Mediatheque.Entity;
using System.Windows;

namespace Mediatheque.Windows.Parameters
{
    /// <summary>
    /// Logique d'interaction pour CategoryModif.xaml
    /// </summary>
    public partial class CategoryModif : Window
    {
        private Category category;
        public bool statut;

        /// <summary>
        /// Constructeur de la classe
        /// </summary>
        public CategoryModif(Category category)
        {
            this.InitializeComponent();
            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);
            this.category = category;
            this.InitializeInterface();
        }

        /// <summary>
        /// Initialise l'interface
        /// </summary>
        private void InitializeInterface()
        {
            textBoxLabel.Text = category.name;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void buttonValid_Click(object sender, RoutedEventArgs e)
        {
            // Only validating changes the object, so cancelling leaves the category untouched,
            // including the instance shown in the management grid.
            category.Name = textBoxLabel.Text;
            category.Save();
            Category.reset();
            this.statut = true;
            MessageBox.Show("La catégorie a été modifiée.", "Information");
            this.Close();
        }
    }
}
