/*
 * Edits an existing free-loaning reason or creates a new one, writing its name, code and enabled
 * state back to the entity on validation. The constructor either fills the fields from the given
 * entity or starts from a new FreeLoaningReason, so buttonValid always has an object to save.
 * After Save and FreeLoaningReason.reset it sets statut. The caller reads statut once ShowDialog
 * returns and uses it to decide whether to reload.
 */
using Mediatheque.Entity;
using Mediatheque.Tools;
using System.Windows;


namespace Mediatheque.Windows.Parameters
{
    /// <summary>
    /// Logique d'interaction pour FreeLoaningReasonModifAdd.xaml
    /// </summary>
    public partial class FreeLoaningReasonModifAdd : Window
    {
        public FreeLoaningReason freeLoaningReason;
        /// <summary>
        /// Stays false when the dialog is cancelled or closed without validating.
        /// </summary>
        public bool statut;

        public FreeLoaningReasonModifAdd(FreeLoaningReason freeLoaningReason = null)
        {
            InitializeComponent();
            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);

            this.freeLoaningReason = freeLoaningReason;
            if (this.freeLoaningReason != null)
            {
                InitializeInterface();
            }
            else
            {
                this.freeLoaningReason = new FreeLoaningReason();
            }
        }

        private void InitializeInterface()
        {
            this.textBoxLabel.Text = this.freeLoaningReason.name;
            this.textBoxCode.Text = this.freeLoaningReason.code;
            this.checkBoxActivated.IsChecked = this.freeLoaningReason.enabled;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void buttonValid_Click(object sender, RoutedEventArgs e)
        {
            // Read before Save so that the message reflects the entity as it was when the dialog
            // opened: an Id of "-1" is treated as a new record and gets the ajouté message.
            string id = this.freeLoaningReason.Id;
            this.freeLoaningReason.name = this.textBoxLabel.Text;
            this.freeLoaningReason.code = this.textBoxCode.Text;
            this.freeLoaningReason.enabled = (bool)this.checkBoxActivated.IsChecked;
            this.freeLoaningReason.Save();
            FreeLoaningReason.reset();
            this.statut = true;
            if (id != "-1")
            {
                MessageBox.Show("Le motif de gratuité a été modifié.", "Information");
            }
            else
            {
                MessageBox.Show("Le motif de gratuité a été ajouté.", "Information");
            }
            this.Close();
        }
    }
}
