/*
 * Collects the settings of a new medium from the form, checks them and saves one Medium built from
 * them. The constructor fills both duration combos from DurationType.GetAll and preselects the
 * first entry. The selection and checkbox handlers show or hide the cycle-day and penalty inputs,
 * and buttonValid_Click reads only the inputs the current mode uses. Each check that fails shows a
 * message box and returns, so the window stays open. After a save the window sets status and
 * closes, and the opening window reads that flag to decide whether to reload its list.
 */
using System;
using Mediatheque.Entity;
using System.Windows;
using System.Windows.Controls;
using Mediatheque.Tools;

namespace Mediatheque.Windows.Parameters
{
    /// <summary>
    /// Logique d'interaction pour MediumAdd.xaml
    /// </summary>
    public partial class MediumAdd : Window
    {
        /// <summary>
        /// Set to true only after a save; the caller reads it once ShowDialog returns.
        /// </summary>
        public bool status = false;
        CurrentSession currentSession = CurrentSession.getInstance();

        public MediumAdd()
        {
            InitializeComponent();
            Mediatheque.Tools.Background.setIcon(this);
            Mediatheque.Tools.Background.setTitle(this);
            this.comboBoxDuration.ItemsSource = DurationType.GetAll();
            // When GetAll returns entries, preselecting index 0 gives SelectedItem a value, so the
            // casts and .name reads in buttonValid_Click and comboBoxDuration_SelectionChanged
            // have something to work on.
            this.comboBoxDuration.SelectedIndex = 0;
            this.comboBoxPenaltyDuration.ItemsSource = DurationType.GetAll();
            this.comboBoxPenaltyDuration.SelectedIndex = 0;
        }

        private void buttonValid_Click(object sender, RoutedEventArgs e)
        {
            DateTime date = DateTime.Now;
            // A new record has not been updated yet, so updatedBy stays null and updatedAt gets
            // this fixed early date instead of a real one.
            DateTime dateZero = new DateTime(1, 1, 1, 1, 1, 1);
            Beneficiairy beneficiairy = currentSession.userConnected.beneficiary;
            Beneficiairy beneficiairyZero = null;

            DurationType oTypeMedium = (DurationType)this.comboBoxDuration.SelectedItem;
            // Stays -1 when penalties are off; a parsed amount replaces it only while the penalty
            // checkbox is ticked.
            double penaltyAmount = -1;
            DurationType oTypeMediumPenalties = (DurationType)this.comboBoxPenaltyDuration.SelectedItem;
            long accountingCode = 0;
            long duration = 0;
            long maxLoaning = 0;
            long maxLate = 0;
            // Both stay -1 unless the cycle duration type is chosen, in which case they receive
            // weekday numbers below.
            long endDay = -1;
            long startDay = -1;

            // Cycle mode is recognised by the exact display name "Cycle(s)", the same test
            // comboBoxDuration_SelectionChanged uses to show the day pickers.
            if ((((DurationType)this.comboBoxDuration.SelectedItem).name) == "Cycle(s)")
            {
                if (this.comboBoxStartDay.SelectedIndex == -1)
                {
                    MessageBox.Show("Le jour de départ, du cycle, est obligatoire.", "Erreur");
                    return;
                }
                if (this.comboBoxEndDay.SelectedIndex == -1)
                {
                    MessageBox.Show("Le jour de fin, du cycle, est obligatoire.", "Erreur");
                    return;
                }
                // Days are stored as DayOfWeek numbers: combo index 0 (Lundi) becomes 1 and 6
                // (Dimanche) becomes 0.
                endDay = (this.comboBoxEndDay.SelectedIndex + 1) % 7;
                startDay = (this.comboBoxStartDay.SelectedIndex + 1) % 7;
            }

            if (this.textBoxDuration.Text == "")
            {
                MessageBox.Show("La durée est obligatoire.", "Erreur");
                return;
            }

            // An empty amount gets its own message here; text that is present but not a number
            // falls through to the parse below.
            if ((bool)this.checkBoxMediumPenaltiesActivate.IsChecked == true && this.textBoxPenaltyAmount.Text == "")
            {
                MessageBox.Show("Le montant de la pénalité est obligatoire.", "Erreur");
                return;
            }

            if ((bool)this.checkBoxMediumPenaltiesActivate.IsChecked == true)
            {
                try
                {
                    // Read in the current culture, the form MediumModif shows it in: "2,50" gives
                    // 2.5 on a French machine.
                    penaltyAmount = double.Parse(this.textBoxPenaltyAmount.Text);
                    if (penaltyAmount < 0)
                    {
                        MessageBox.Show("Le montant de la pénalité doit être supérieur ou égal à 0.", "Erreur");
                        return;
                    }
                }
                catch
                {
                    MessageBox.Show("Le montant de la pénalité n'est pas correcte.", "Erreur");
                    return;
                }
            }

            try
            {
                // Math.Abs turns "-5" into 5, while "-9223372036854775808" parses but makes
                // Math.Abs throw OverflowException, which this catch reports like any unparsable
                // duration.
                duration = Math.Abs(Int64.Parse(this.textBoxDuration.Text));
            }
            catch
            {
                MessageBox.Show("La durée n'est pas correcte.", "Erreur");
                return;
            }
            if (this.textBoxMaxLoaning.Text == "")
            {
                MessageBox.Show("Le nombre d'emprunts maximum est obligatoire.", "Erreur");
                return;
            }
            try
            {
                maxLoaning = Math.Abs(Int64.Parse(this.textBoxMaxLoaning.Text));
            }
            catch
            {
                MessageBox.Show("Le nombre d'emprunts maximum n'est pas correcte.", "Erreur");
                return;
            }
            // No emptiness check comes before this parse or the accounting code parse, so an empty
            // box throws FormatException and is reported as an incorrect value, which makes both
            // fields required in practice.
            try
            {
                maxLate = Math.Abs(Int64.Parse(this.textBoxMaxLate.Text));
            }
            catch
            {
                MessageBox.Show("Le nombre maximum de retards n'est pas correcte.", "Erreur");
                return;
            }
            try
            {
                accountingCode = Math.Abs(Int64.Parse(this.textBoxAccountCode.Text));
            }
            catch
            {
                MessageBox.Show("Le code comptable de la recette n'est pas correct.", "Erreur");
                return;
            }

            // Label and code are taken exactly as typed, with no check that they are filled in.
            Medium newMedium = new Medium
            {
                Name = this.textBoxLabel.Text,
                code = this.textBoxCode.Text,
                enabled = (bool)this.checkBoxActivated.IsChecked,
                durationType = oTypeMedium,
                penaltyAmount = penaltyAmount,
                penaltyDurationType = oTypeMediumPenalties,
                createdBy = beneficiairy,
                createdAt = date,
                updatedBy = beneficiairyZero,
                updatedAt = dateZero,
                accountingCode = accountingCode,
                duration = duration,
                maxLoaning = maxLoaning,
                maxLate = maxLate,
                startDay = startDay,
                endDay = endDay
            };
            newMedium.Save(null);
            MessageBox.Show("Le support a été ajouté.", "Information");
            // Reached only when Save returns without throwing, so the caller's reload depends on a
            // completed save.
            status = true;
            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void comboBoxDuration_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((((DurationType)this.comboBoxDuration.SelectedItem).name) == "Cycle(s)")
            {
                this.comboBoxStartDay.Visibility = Visibility.Visible;
                this.comboBoxEndDay.Visibility = Visibility.Visible;
                this.labelEndDay.Visibility = Visibility.Visible;
                this.labelStartDay.Visibility = Visibility.Visible;
            }
            else
            {
                this.comboBoxStartDay.Visibility = Visibility.Hidden;
                this.comboBoxEndDay.Visibility = Visibility.Hidden;
                this.labelEndDay.Visibility = Visibility.Hidden;
                this.labelStartDay.Visibility = Visibility.Hidden;
                // Clearing both day selections means that going back to the cycle type requires
                // picking both days again, which the checks at the top of buttonValid_Click
                // enforce.
                this.comboBoxEndDay.SelectedIndex = -1;
                this.comboBoxStartDay.SelectedIndex = -1;
            }
        }

        private void checkBoxMediumPenaltiesActivate_Checked(object sender, RoutedEventArgs e)
        {
            // The chained assignment gives all three controls the same visibility;
            // buttonValid_Click reads the amount only while this checkbox is ticked.
            this.labelPenaltyAmount.Visibility = this.textBoxPenaltyAmount.Visibility = this.labelMediumPenaltiesDevise.Visibility = Visibility.Visible;
        }

        private void checkBoxMediumPenaltiesActivate_Unchecked(object sender, RoutedEventArgs e)
        {
            this.labelPenaltyAmount.Visibility = this.textBoxPenaltyAmount.Visibility = this.labelMediumPenaltiesDevise.Visibility = Visibility.Hidden;
        }
    }
}
