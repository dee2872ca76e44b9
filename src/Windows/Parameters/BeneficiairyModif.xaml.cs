/*
 * Lets the user edit a beneficiary's deposit-cheque data and save it. The constructor fills the
 * controls from the given beneficiary. Validating copies the checkbox, number and date back onto
 * that same object, saves it and sets Statut so the calling window knows a change was made.
 * Cancelling closes without touching the object. The cheque option appears only when the session's
 * deposit-cheque parameter is "1".
 */
using Mediatheque.Entity;
using System;
using System.Windows;

namespace Mediatheque.Windows.Parameters
{
    /// <summary>
    /// Logique d'interaction pour BeneficiairyModif.xaml
    /// </summary>
    public partial class BeneficiairyModif : Window
    {
        private bool statut;
        public Beneficiairy beneficiairy;

        /// <summary>
        /// Constructeur de la classe
        /// </summary>
        /// <param name="beneficiairy">Le bénéficiaire qui est modfié</param>
        public BeneficiairyModif(Beneficiairy beneficiairy)
        {
            this.InitializeComponent();
            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);
            this.beneficiairy = beneficiairy;
            this.InitializeInterface();
        }

        /// <summary>
        /// Initialise l'interface
        /// </summary>
        private void InitializeInterface()
        {
            this.textBoxSalarie.Text = this.beneficiairy.firstname + " " + this.beneficiairy.lastname + " " + this.beneficiairy.matricule;
            this.textBoxContract.Text = this.beneficiairy.contractType;
            this.textBoxExitDate.Text = this.beneficiairy.ExitDateView;

            // This is set before the session check. Even when the option is off and the checkbox
            // hidden, it holds the beneficiary's current value, so validating writes that value
            // back unchanged.
            this.checkBox.IsChecked = this.beneficiairy.depositCheck;
            if (CurrentSession.getInstance().depositCheck.value == "1")
            {
                if (this.beneficiairy.depositCheck)
                {
                    this.textBoxNumCheck.Visibility = Visibility.Visible;
                    this.datePickerCheck.Visibility = Visibility.Visible;
                    this.labelNumCheck.Visibility = Visibility.Visible;
                    this.labelDateCheck.Visibility = Visibility.Visible;
                }
            }
            else
            {
                this.checkBox.Visibility = Visibility.Hidden;
                this.label.Visibility = Visibility.Hidden;
            }
            // The year-1 DateTime is the no-cheque marker that buttonValid_Click writes when the
            // box is unticked, and the picker shows today in its place.
            if (this.beneficiairy.checkDate.Equals(new DateTime(1, 1, 1)))
            {
                this.datePickerCheck.SelectedDate = DateTime.Now;
            }
            else
            {
                this.datePickerCheck.SelectedDate = this.beneficiairy.checkDate;
            }
            this.textBoxNumCheck.Text = this.beneficiairy.checkNumber.ToString();
        }

        public bool Statut { get => statut; private set => statut = value; }

        private void buttonValid_Click(object sender, RoutedEventArgs e)
        {
            this.beneficiairy.depositCheck = this.checkBox.IsChecked.Value;
            // A ticked box makes a non-zero cheque number required, and an unticked one resets the
            // number and date.
            if (this.beneficiairy.depositCheck)
            {
                try
                {
                    // Math.Abs turns an entry such as "-42" into 42. Any of these throw and land
                    // in the catch: text that is not a whole number, the value long.MinValue
                    // (which Math.Abs cannot negate), or an empty date picker, whose
                    // SelectedDate.Value throws.
                    this.beneficiairy.checkNumber = Math.Abs(long.Parse(this.textBoxNumCheck.Text));
                    this.beneficiairy.checkDate = this.datePickerCheck.SelectedDate.Value;
                }
                catch
                {
                    MessageBox.Show("Le numéro de chèque n'est pas correcte.", "Erreur");
                    return;
                }
                // Reached only after a successful parse, so an entry of "0" is rejected here.
                if (this.beneficiairy.checkNumber == 0)
                {
                    MessageBox.Show("Le numéro de chèque est obligatoire.", "Erreur");
                    return;
                }
            }
            else
            {
                // These two values are what InitializeInterface treats as having no cheque: a
                // number of 0 and the year-1 date.
                this.beneficiairy.checkNumber = 0;
                this.beneficiairy.checkDate = new DateTime(1, 1, 1);
            }
            this.beneficiairy.Save();
            Beneficiairy.reset();
            // Set only after Save and Beneficiairy.reset, so any validation return leaves Statut
            // false.
            this.statut = true;

            MessageBox.Show("Bénéficiaire modifié", "Information");
            this.Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void HandleCheck(object sender, RoutedEventArgs e)
        {
            this.textBoxNumCheck.Visibility = Visibility.Visible;
            this.datePickerCheck.Visibility = Visibility.Visible;
            this.labelNumCheck.Visibility = Visibility.Visible;
            this.labelDateCheck.Visibility = Visibility.Visible;

        }

        private void HandleUnchecked(object sender, RoutedEventArgs e)
        {
            this.textBoxNumCheck.Visibility = Visibility.Hidden;
            this.datePickerCheck.Visibility = Visibility.Hidden;
            this.labelNumCheck.Visibility = Visibility.Hidden;
            this.labelDateCheck.Visibility = Visibility.Hidden;
        }
    }
}
