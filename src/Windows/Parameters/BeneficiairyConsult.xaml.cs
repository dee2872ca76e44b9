/*
 * Shows one beneficiary's details in a window that can only be closed. The constructor stores the
 * beneficiary and fills the controls once. The session's deposit-cheque parameter decides whether
 * the cheque checkbox appears at all. The checkbox handlers then show or hide the cheque number
 * and date fields.
 */
using Mediatheque.Entity;
using System;
using System.Windows;

namespace Mediatheque.Windows.Parameters
{
    /// <summary>
    /// Logique d'interaction pour BeneficiairyConsult.xaml
    /// </summary>
    public partial class BeneficiairyConsult : Window
    {
        private bool statut;
        /// <summary>
        /// Public, and it holds the same object that was passed to the constructor.
        /// </summary>
        public Beneficiairy beneficiairy;

        /// <summary>
        /// Constructeur de la classe
        /// </summary>
        /// <param name="beneficiairy">Le bénéficiaire qui est consulté</param>
        public BeneficiairyConsult(Beneficiairy beneficiairy)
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

            // The parameter is compared as text, so only the exact string "1" turns the cheque
            // option on. Any other value hides the checkbox and its label.
            if (CurrentSession.getInstance().depositCheck.value == "1")
            {
                if (this.beneficiairy.depositCheck)
                {
                    this.textBoxNumCheck.Visibility = Visibility.Visible;
                    this.datePickerCheck.Visibility = Visibility.Visible;
                    this.labelNumCheck.Visibility = Visibility.Visible;
                    this.labelDateCheck.Visibility = Visibility.Visible;
                }
                // Set after the block and only here: its Checked handler shows the cheque fields.
                this.checkBox.IsChecked = this.beneficiairy.depositCheck;
            }
            else
            {
                this.checkBox.Visibility = Visibility.Hidden;
                this.label.Visibility = Visibility.Hidden;
            }
            // DateTime(1, 1, 1) is the default DateTime value and marks a beneficiary with no
            // cheque date, so the picker offers today's date instead of year 1.
            if (this.beneficiairy.checkDate.Equals(new DateTime(1, 1, 1)))
            {
                this.datePickerCheck.SelectedDate = DateTime.Now;
            }
            else
            {
                this.datePickerCheck.SelectedDate = this.beneficiairy.checkDate;
            }
            // Filled even when the cheque fields are hidden, so they already hold the stored
            // values if the checkbox is ticked.
            this.textBoxNumCheck.Text = this.beneficiairy.checkNumber.ToString();
        }

        public bool Statut { get => statut; private set => statut = value; }
        /// <summary>
        /// Shows the same four cheque controls as the block in InitializeInterface.
        /// </summary>
        private void HandleCheck(object sender, RoutedEventArgs e)
        {
            this.textBoxNumCheck.Visibility = Visibility.Visible;
            this.datePickerCheck.Visibility = Visibility.Visible;
            this.labelNumCheck.Visibility = Visibility.Visible;
            this.labelDateCheck.Visibility = Visibility.Visible;
           
        }

        /// <summary>
        /// Reverses HandleCheck. Hidden keeps each control's layout space, unlike Collapsed.
        /// </summary>
        private void HandleUnchecked(object sender, RoutedEventArgs e)
        {
            this.textBoxNumCheck.Visibility = Visibility.Hidden;
            this.datePickerCheck.Visibility = Visibility.Hidden;
            this.labelNumCheck.Visibility = Visibility.Hidden;
            this.labelDateCheck.Visibility = Visibility.Hidden;
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
