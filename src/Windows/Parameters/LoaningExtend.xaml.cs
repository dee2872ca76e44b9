/*
 * Extends an existing loan by a number of cycles, charging the cycle price times the cycle count.
 * The charge must fit within the wallet balance passed in. The constructor takes the unit price
 * from the copy's reference and fills the labels. Leaving the duration box validates it and shows
 * the total. OK checks the count again, adds the cycles, and recomputes the end date. It then
 * records the charge and the updated loan inside a MySQL transaction and an SQLite transaction,
 * committing the MySQL one first. The amount and hasChanges fields are public for the caller.
 */
using Mediatheque.Entity;
using Mediatheque.Entity.ConnectionSQL;
using Mediatheque.Tools;
using System;
using System.Collections.Generic;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace Mediatheque.Windows.Parameters
{
    public partial class LoaningExtend : Window
    {
        public Loaning loaning;

        /// <summary>
        /// The wallet balance given by the caller, compared against price times cycles. It is not
        /// updated here.
        /// </summary>
        public double beneficiairyWallet;
        /// <summary>
        /// The price of one cycle, taken from loaning.copy.reference.price.
        /// </summary>
        private double durationPrice;
        /// <summary>
        /// Set on OK to the charged total for the extra cycles only.
        /// </summary>
        public double amount;

        public bool hasChanges = false;
        
        CurrentSession session = CurrentSession.getInstance();

        public List<Loaning> loanings = new List<Loaning>();

        public LoaningExtend(Loaning loaning, double beneficiairyWallet)
        {
            this.loaning = loaning;
            this.beneficiairyWallet = beneficiairyWallet;
            
            // Read before InitializeComponent. It needs copy and reference to be non-null.
            this.durationPrice = this.loaning.copy.reference.price;

            InitializeComponent();

            Mediatheque.Tools.Background.setIcon(this);
            Mediatheque.Tools.Background.setTitle(this);

            InitializeInterface();
        }

        private void InitializeInterface()
        {
            loanings = Loaning.GetAll("", "");

            beneficiairy.Content = loaning.BenefLastnameView + " " + loaning.BenefFirstnameView;
            barCode.Content = loaning.BareCodeCopy;
            copy.Content = loaning.NameCopy;
            category.Content = loaning.CategoryCopyView;
            comment.Text = loaning.comment;
            cycleDuration.Content = loaning.CycleView;
            unitPrice.Content = durationPrice.ToString("C");
            // Shows "-" until a duration is entered and the box loses focus.
            totalPrice.Content = "-";
        }

        /// <summary>
        /// Rejects only text that parses to a number of zero or less. For example, "0" gives false,
        /// while "abc" and "" give true and are handled later.
        /// </summary>
        private bool CheckDurationNumber()
        {
            int number;
            if (int.TryParse(textBoxDurationNumber.Text, out number))
            {
                if (number <= 0)
                {
                    MessageBox.Show("Veuillez saisir un nombre de cycles supérieur à 0.", "Erreur");
                    return false;
                }
            }
            return true;
        }

        private bool CanExtendLoaning()
        {
            // A count that parses and is positive must also be affordable. For example, a price of
            // 1.50 × 3 = 4.50, which a wallet of 4.00 fails.
            bool canExtend = CheckDurationNumber();

            if (canExtend)
            {
                int number;
                if (!int.TryParse(textBoxDurationNumber.Text, out number))
                {
                    MessageBox.Show("Veuillez vérifier la durée saisie.", "Erreur");
                    canExtend = false;
                }
                else if (!(beneficiairyWallet >= (durationPrice * number)))
                {
                    MessageBox.Show("Le montant du porte-monnaie électronique est insuffisant.", "Erreur");
                    canExtend = false;
                }
            }

            return canExtend;
        }

        private void ComputeLoaningPrices()
        {
            unitPrice.Content = durationPrice.ToString("C");


            try
            {
                // Empty text shows 0 as currency. For example, a price of 2.00 with "4" gives 8.00
                // in the current culture's "C" format. Non-numeric text makes int.Parse throw,
                // which clears the box and the total.
                totalPrice.Content = (String.IsNullOrEmpty(textBoxDurationNumber.Text) ? 0 : durationPrice * int.Parse(textBoxDurationNumber.Text)).ToString("C");
            }
            catch
            {
                totalPrice.Content = "";
                textBoxDurationNumber.Text = "";
                MessageBox.Show("Veuillez vérifier la durée saisie.", "Erreur");
            }
        }

        private void buttonValid_Click(object sender, RoutedEventArgs e)
        {
            //Check the values!
            if (CanExtendLoaning())
            {
                // This parse cannot fail, because CanExtendLoaning has already parsed the same
                // text.
                int durationNumber = int.Parse(textBoxDurationNumber.Text);

                // The extra cycles are added to the existing count, and the end date is recomputed
                // from the loan's start for the new total, for example 2 + 3 = 5 cycles.
                loaning.durationNumber += durationNumber;

                // The end date is recomputed for the new total number of cycles. The expected
                // return date follows it.
                loaning.endDate = Loaning.ComputeLoaningEndDate(loaning.copy, loaning.durationNumber, loaning.startDate);
                loaning.expectedReturnDate = loaning.endDate;

                //Save the metadata
                loaning.updatedAt = DateTime.Now;
                loaning.updatedBy = session.userConnected.beneficiary;

                //Save loaning with transaction
                try
                {
                    // Opened outside the inner try, so a failure here reaches the outer catch and
                    // its general message.
                    var transaction = ConnectionSQLite.getDbInstance().getTransaction();
                    MySql.Data.MySqlClient.MySqlTransaction mySqlTransaction = null;
                    try
                    {
                        mySqlTransaction = ConnectionSQL.getDbInstance("jallevia").getTransaction();

                        // Only the new cycles are charged. The cycles already paid are not billed
                        // again.
                        amount = (durationPrice * durationNumber);

                        // CreditCE returns an entry id, which is passed to the second call
                        // together with the loan. Both calls run in the MySQL transaction.
                        long accountingEntry_id = JalleviaSynchronizer.CreditCE(loaning.tenant, amount, "loan", mySqlTransaction);
                        JalleviaSynchronizer.CreditCEAccountingEntry(loaning.tenant, amount, loaning, accountingEntry_id, mySqlTransaction);

                        loaning.Save(transaction);

                        // The MySQL transaction is committed before the SQLite transaction that
                        // holds the saved loan.
                        mySqlTransaction.Commit();

                        transaction.Commit();

                        MessageBox.Show("La prolongation a été effectuée.", "Information");
                    }
                    catch
                    {
                        MessageBox.Show("Une erreur est survenue lors du débit du porte-monnaie.\nLa prolongation n'a pas pu être prise en compte.", "Information");
                    }
                    finally
                    {
                        // Disposing rolls back whichever transaction was not committed, so neither
                        // connection is left inside a transaction.
                        transaction.Dispose();
                        mySqlTransaction?.Dispose();
                    }
                }

                catch
                {
                    MessageBox.Show("Une erreur est survenue.\nLa prolongation de l'emprunt n'a pas pu être prise en compte.", "Information");
                }

                // Set once the attempt has finished, including after either error message.
                hasChanges = true;

                //Close window
                Close();
            }
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            //Nothin' change, forget and close !
            Close();
        }

        private void textBoxDurationNumber_LostFocus(object sender, RoutedEventArgs e)
        {
            // The validation message shows first, and then the price labels are refreshed from the
            // same text.
            CheckDurationNumber();
            ComputeLoaningPrices();
        }

    }
}
