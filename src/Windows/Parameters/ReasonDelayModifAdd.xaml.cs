/*
 * Edits or creates one delay reason with its label, code and enabled flag. The constructor fills
 * the controls from the reason it is given, or creates a new ReasonDelay when given none, so
 * buttonValid always has an entity to save. Validation saves it, calls ReasonDelay.reset and sets
 * statut. ReasonDelayManager checks statut after the modal dialog closes.
 */
using System.Windows.Controls;
using System.Windows;
using FontWeights = System.Windows.FontWeights;
using Window = System.Windows.Window;

using Mediatheque.Entity;

namespace Mediatheque.Windows.Parameters
{
    /// <summary>
    /// Logique d'interaction pour ReasonDelayModifAdd.xaml
    /// </summary>
    public partial class ReasonDelayModifAdd : Window
    {
        public ReasonDelay reasonDelay;
        public bool statut;

        public ReasonDelayModifAdd(ReasonDelay reasonDelay = null)
        {
            InitializeComponent();

            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);

            this.reasonDelay = reasonDelay;

            // Selon que l'on souhaite modifier un motif de retard ou en ajouter un nouveau
            if (this.reasonDelay != null)
            {
                InitializeInterface();
            }
            else
            {
                this.reasonDelay = new ReasonDelay();
            }
        }

        private void InitializeInterface()
        {
            textBoxLabel.Text     = reasonDelay.name;
            textBoxCode.Text      = reasonDelay.code;
            checkBoxActivated.IsChecked = reasonDelay.enabled;
        }

        #region Events buttons
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void buttonValid_Click(object sender, RoutedEventArgs e)
        {
            // Taken before Save: an Id of "-1" at this point selects the ajouté message, and any
            // other Id selects the modifié one.
            string oldId = reasonDelay.Id;

            reasonDelay.name      = textBoxLabel.Text;
            reasonDelay.code      = textBoxCode.Text;
            // IsChecked.Value needs the checkbox to hold true or false; a null state would throw
            // InvalidOperationException.
            reasonDelay.enabled   = checkBoxActivated.IsChecked.Value;

            reasonDelay.Save();

            ReasonDelay.reset();

            statut = true;

            if (oldId != "-1")
            {
                MessageBox.Show("Le motif de retard a été modifié.", "Information");
            }
            else
            {
                MessageBox.Show("Le motif de retard a été ajouté.", "Information");
            }

            this.Close();
        }
        #endregion
    }
}
