/*
 * Edits the settings of one existing medium: label, codes, loan duration and its duration type,
 * loan and late limits, enabled state, penalty amount and penalty duration type.
 * InitializeInterface copies the entity into the controls, showing the cycle day pickers only for
 * the "Cycle(s)" type and the penalty amount only when one is set. buttonValid checks the fields
 * in turn and returns at the first bad one, so the medium is changed only when all of them pass.
 * It then saves, calls Medium.reset and sets statut for the caller. The selection and checkbox
 * handlers show the cycle and penalty controls only while they apply.
 */
using Mediatheque.Entity;
using Mediatheque.Tools;
using System;
using System.Globalization;
using System.Windows;


namespace Mediatheque.Windows.Parameters
{
    /// <summary>
    /// Logique d'interaction pour MediumModif.xaml
    /// </summary>
    public partial class MediumModif : Window
    {
        protected Medium medium;
        /// <summary>
        /// Set to true only after a successful save; a cancelled or rejected form leaves it false.
        /// </summary>
        public bool statut;
        /// <summary>
        /// Session object obtained through getInstance; buttonValid takes the connected user's
        /// beneficiary from it to stamp updatedBy.
        /// </summary>
        CurrentSession currentSession = CurrentSession.getInstance();

        public MediumModif(Medium medium)
        {
            InitializeComponent();

            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);

            this.medium = medium;
            InitializeInterface();
        }

        private void InitializeInterface()
        {
            // Each combo gets its own list from GetAll and is then selected by the Id of the
            // medium's current type.
            comboBoxDuration.ItemsSource = DurationType.GetAll();
            comboBoxDuration.SelectedValue = this.medium.durationType.Id;

            comboBoxPenaltyDuration.ItemsSource = DurationType.GetAll();
            comboBoxPenaltyDuration.SelectedValue = this.medium.penaltyDurationType.Id;

            textBoxLabel.Text = this.medium.name;
            textBoxAccountCode.Text = this.medium.accountingCode.ToString();
            textBoxCode.Text = this.medium.code.ToString();
            textBoxDuration.Text = this.medium.duration.ToString();
            textBoxMaxLoaning.Text = this.medium.maxLoaning.ToString();
            textBoxMaxLate.Text = this.medium.maxLate.ToString();

            checkBoxActivated.IsChecked = this.medium.enabled;

            // The day pickers are filled and shown only for the cycle-based duration type, which
            // is matched by its display name.
            if (((DurationType)comboBoxDuration.SelectedItem).name == "Cycle(s)")
            {
                // Stored days are DayOfWeek numbers (0 = Dimanche, 1 = Lundi) and the combo
                // indexes start at Lundi, so a stored 3 selects index 2, Mercredi, and 0 index 6.
                this.comboBoxEndDay.SelectedIndex = ((int)this.medium.endDay + 6) % 7;
                this.comboBoxStartDay.SelectedIndex = ((int)this.medium.startDay + 6) % 7;

                comboBoxStartDay.Visibility = Visibility.Visible;
                comboBoxEndDay.Visibility = Visibility.Visible;
                labelEndDay.Visibility = Visibility.Visible;
                labelStartDay.Visibility = Visibility.Visible;
            }

            // A penaltyAmount of -1 means no penalty: the amount box stays empty and the penalty
            // checkbox is not ticked here.
            if (this.medium.penaltyAmount != -1)
            {
                textBoxPenaltyAmount.Text = this.medium.penaltyAmount.ToString();
                checkBoxMediumPenaltiesActivate.IsChecked = true;

                labelPenaltyAmount.Visibility = labelMediumPenaltiesDevise.Visibility = textBoxPenaltyAmount.Visibility = Visibility.Visible;
            }
        }

        private void buttonValid_Click(object sender, RoutedEventArgs e)
        {
            DateTime date = DateTime.Now;
            Beneficiairy userConnected = currentSession.userConnected.beneficiary;

            DurationType durationtype = (DurationType)comboBoxDuration.SelectedItem;
            // Keeps -1, the no-penalty marker that InitializeInterface reads back, unless the
            // penalty box is ticked.
            double PenaltyAmount = -1;
            DurationType penaltyDurationtype = (DurationType)comboBoxPenaltyDuration.SelectedItem;
            long AccountingCode = 0;
            long maxDurationLoaning = 0;
            long maxMediumsLoaning = 0;
            long maxLate = 0;

            // Start and end days are required only for the cycle type; for other types the day
            // pickers are not checked.
            if (((DurationType)comboBoxDuration.SelectedItem).name == "Cycle(s)")
            {
                if (comboBoxStartDay.SelectedIndex == -1)
                {
                    MessageBox.Show("Le jour de départ, du cycle, est obligatoire.", "Erreur"); return;
                }
                if (comboBoxEndDay.SelectedIndex == -1)
                {
                    MessageBox.Show("Le jour de fin, du cycle, est obligatoire.", "Erreur"); return;
                }
            }

            if (textBoxDuration.Text == "")
            {
                MessageBox.Show("La durée est obligatoire.", "Erreur"); return;
            }

            try
            {
                // Math.Abs turns a typed "-14" into 14. Text that is not a whole number, or is out
                // of long range, lands in the catch. "-9223372036854775808" parses, but Math.Abs
                // throws OverflowException on it, and the same catch reports that.
                maxDurationLoaning = Math.Abs(long.Parse(textBoxDuration.Text));
            }
            catch
            {
                MessageBox.Show("La durée n'est pas correcte.", "Erreur"); return;
            }

            // An empty amount is reported separately from an unreadable one. When the box is not
            // ticked, the amount text is ignored whatever it holds.
            if (checkBoxMediumPenaltiesActivate.IsChecked == true && textBoxPenaltyAmount.Text == "")
            {
                MessageBox.Show("Le montant de la pénalité est obligatoire.", "Erreur"); return;
            }

            if (checkBoxMediumPenaltiesActivate.IsChecked == true)
            {
                // Read in the current culture, the form the box is filled in: "2,50" gives 2.5 on
                // a French machine.
                try
                {
                    PenaltyAmount = double.Parse(textBoxPenaltyAmount.Text);
                    // Unlike the whole-number fields, a negative amount is refused instead of
                    // being made positive; 0 is allowed.
                    if (PenaltyAmount < 0)
                    {
                        MessageBox.Show("Le montant de la pénalité doit être supérieur ou égal à 0.", "Erreur"); return;
                    }
                }
                catch
                {
                    MessageBox.Show("Le montant de la pénalité n'est pas correcte.", "Erreur"); return;
                }
            }

            if (textBoxMaxLoaning.Text == "")
            {
                MessageBox.Show("Le nombre d'emprunts maximum est obligatoire.", "Erreur"); return;
            }
            try
            {
                maxMediumsLoaning = Math.Abs(long.Parse(textBoxMaxLoaning.Text));
            }
            catch
            {
                MessageBox.Show("Le nombre d'emprunts maximum n'est pas correcte.", "Erreur"); return;
            }

            // There is no empty check here: an empty max-late box fails long.Parse and is reported
            // as incorrect rather than as required. The same holds for the accounting code below.
            try
            {
                maxLate = Math.Abs(long.Parse(textBoxMaxLate.Text));
            }
            catch
            {
                MessageBox.Show("Le nombre maximum de retards n'est pas correcte.", "Erreur"); return;
            }

            try
            {
                AccountingCode = Math.Abs(long.Parse(textBoxAccountCode.Text));
            }
            catch
            {
                MessageBox.Show("Le code comptable de la recette n'est pas correct.", "Erreur"); return;
            }


            // Reached only when every check above has passed, so a rejected form changes no field
            // of the medium.
            medium.Name = textBoxLabel.Text;
            medium.updatedBy = userConnected;
            medium.updatedAt = date;
            medium.accountingCode = AccountingCode;
            medium.code = textBoxCode.Text;
            medium.duration = maxDurationLoaning;
            medium.maxLoaning = maxMediumsLoaning;
            medium.maxLate = maxLate;
            medium.enabled = (bool)checkBoxActivated.IsChecked;
            medium.durationType = durationtype;
            medium.penaltyAmount = PenaltyAmount;
            medium.penaltyDurationType = penaltyDurationtype;
            // Saved as DayOfWeek numbers; with a non-cycle type both indexes are -1, so start and
            // end days are saved as 0.
            medium.startDay = (this.comboBoxStartDay.SelectedIndex + 1) % 7;
            medium.endDay = (this.comboBoxEndDay.SelectedIndex + 1) % 7;

            // Medium.reset runs after Save and before the window closes, so it has finished by the
            // time the caller acts on statut.
            medium.Save();
            Medium.reset();
            this.statut = true;
            MessageBox.Show("Le support a été modifié.", "Information");
            this.Close();

        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Leaving the cycle type clears both day pickers to -1, which is what makes buttonValid
        /// save 0 for start and end day. Returning to the cycle type shows the pickers empty, so
        /// both days must be chosen again before saving.
        /// </summary>
        private void comboBoxDuration_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (((DurationType)comboBoxDuration.SelectedItem).name != "Cycle(s)")
            {
                comboBoxStartDay.Visibility = Visibility.Hidden;
                comboBoxEndDay.Visibility = Visibility.Hidden;
                labelStartDay.Visibility = Visibility.Hidden;
                labelEndDay.Visibility = Visibility.Hidden;
                comboBoxEndDay.SelectedIndex = -1;
                comboBoxStartDay.SelectedIndex = -1;
            }
            else
            {
                comboBoxStartDay.Visibility = Visibility.Visible;
                comboBoxEndDay.Visibility = Visibility.Visible;
                labelEndDay.Visibility = Visibility.Visible;
                labelStartDay.Visibility = Visibility.Visible;
            }
        }

        private void checkBoxMediumPenaltiesActivate_Checked(object sender, RoutedEventArgs e)
        {
            labelPenaltyAmount.Visibility = labelMediumPenaltiesDevise.Visibility = textBoxPenaltyAmount.Visibility = Visibility.Visible;
        }

        private void checkBoxMediumPenaltiesActivate_Unchecked(object sender, RoutedEventArgs e)
        {
            // Hiding keeps the typed amount. buttonValid ignores it while the box is unticked, so
            // the saved amount falls back to -1.
            labelPenaltyAmount.Visibility = labelMediumPenaltiesDevise.Visibility = textBoxPenaltyAmount.Visibility = Visibility.Hidden;
        }

    }
}
