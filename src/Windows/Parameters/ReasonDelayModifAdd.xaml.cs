using Mediatheque.Entity;
using Mediatheque.Tools;
using System.Windows;


namespace Mediatheque.Windows.Parameters
{
    /// <summary>
    /// Logique d'interaction pour ReasonDelayModifAdd.xaml
    /// </summary>
    public partial class ReasonDelayModifAdd
    {
        public ReasonDelay reasonDelay;
        public bool statut;

        /// <summary>
        /// A null argument means adding a new late-return reason; otherwise the given one is edited
        /// in place.
        /// </summary>
        public ReasonDelayModifAdd(ReasonDelay Support = null)
        {
            InitializeComponent();
            Background.setIcon(this);
            Background.setTitle(this);

            this.reasonDelay = Support;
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
            this.textBoxLabel.Text = this.reasonDelay.name;
            this.textBoxCode.Text = this.reasonDelay.code;
            this.checkBoxActivated.IsChecked = this.reasonDelay.enabled;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void buttonValid_Click(object sender, RoutedEventArgs e)
        {
            // Captured before Save because an Id of "-1" marks a record that has not been stored
            // yet, which picks the "added" message.
            string id = this.reasonDelay.Id;
            this.reasonDelay.name = this.textBoxLabel.Text;
            this.reasonDelay.code = this.textBoxCode.Text;
            this.reasonDelay.enabled = (bool)this.checkBoxActivated.IsChecked;
            this.reasonDelay.Save();
            // Reset right after the save, before the list reloads.
            ReasonDelay.reset();
            // Read by ReasonDelayManager to decide whether to reload its grid.
            this.statut = true;
            if (id != "-1")
            {
                MessageBox.Show("Le motif de retard a été modifié.", "Information");
            }
            else
            {
                MessageBox.Show("Le motif de retard a été ajouté.", "Information");
            }
            this.Close();
        }
    }
}
