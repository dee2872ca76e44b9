/*
 * Runs a modal window where a staff user picks an active beneficiary and an available copy, then
 * records either a sale or a loan for them. Leaving a picker field resolves the typed text to an
 * object and sets the shared fields copy and currentBeneficiairy. LoadBeneficiairy then fetches
 * the open loanings, the sales and the wallet balance, and ComputeLoaningOrSalePrices keeps
 * unitPriceValue, totalPriceValue and walletLoaningOrSale in step with the entered duration or
 * quantity. On validation, CanAddCopy runs every check first. The row is then written inside a
 * SQLite transaction, and when the total is non-zero an accounting movement is written inside a
 * MySQL transaction. The SQLite commit comes only after the MySQL commit has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Mediatheque.Entity;
using Mediatheque.Entity.ConnectionSQL;
using Mediatheque.Tools;
using Mediatheque.Windows.MessageBoxPerso;
using MySql.Data.MySqlClient;
using Xceed.Wpf.Toolkit;
using System.Windows.Input;
using System.Data.SQLite;
using System.Globalization;
using Mediatheque.Windows.Parameters;
using MessageBox = System.Windows.MessageBox;

namespace Mediatheque.Windows.LoaningSale
{
    /// <summary>
    /// Logique d'interaction pour LoaningSaleManager.xaml
    /// </summary>
    public partial class LoaningSaleManager : Window
    {
        /// <summary>
        /// Session settings are read as strings: freeLoaning, alertBeneficiaryWallet and
        /// depositCheck are compared with "0" or "1", while maxLoaning and maxLate are parsed as
        /// integers in CanAddCopy.
        /// </summary>
        CurrentSession currentSession = CurrentSession.getInstance();

        /// <summary>
        /// Active beneficiaries sorted by last name. They feed the autocomplete list and the
        /// free-text matching in beneficiairiesAutoComplete_LostFocus, so the first match there is
        /// the first by last name.
        /// </summary>
        private List<Beneficiairy> beneficiairies;
        /// <summary>
        /// Open loanings of the current beneficiary, bound to the loanings datagrid.
        /// UpdateDatagrids replaces this list, and buttonValid_Click appends to it after a
        /// successful save.
        /// </summary>
        private List<Loaning> beneficiairyLoanings = new List<Loaning>();
        /// <summary>
        /// Sales of the current beneficiary, bound to the sales datagrid and handled the same way
        /// as the loanings list.
        /// </summary>
        private List<Sale> beneficiairySales = new List<Sale>();
        /// <summary>
        /// Copies whose status was available when InitializeInterface last ran; the lost-focus
        /// matching for copies searches this list.
        /// </summary>
        private List<Copy> copies;

        private ScanReader scanReader = new ScanReader();

        /// <summary>
        /// Shared SQLite connection that supplies the transaction for each validation in
        /// buttonValid_Click.
        /// </summary>
        private ConnectionSQLite connection = ConnectionSQLite.getDbInstance();

        /// <summary>
        /// French culture used by every StartsWith call in this window, so prefix matching on
        /// names, matricules and barcodes ignores case under its rules.
        /// </summary>
        private CultureInfo cultureInfo = CultureInfo.GetCultureInfo("fr-FR");

        private string SelectedBeneficiaryName { get; set; }
        private string SelectedCopyName { get; set; }

        /// <summary>
        /// Filled only when the free-loaning setting is not "0"; it is the source of the reasons
        /// combo box.
        /// </summary>
        private List<FreeLoaningReason> freeLoaningReasons;
        /// <summary>
        /// Reason picked in the combo box, or null when nothing is selected. It is copied onto the
        /// new loaning when one is saved.
        /// </summary>
        private FreeLoaningReason freeLoaningReason;

        /// <summary>
        /// Copy currently being sold or loaned, or null. It is set in copiesAutoComplete_LostFocus
        /// and cleared by resetCopy.
        /// </summary>
        private Copy copy;

        /// <summary>
        /// Beneficiary being served, or null. It is set on leaving the beneficiary field, and
        /// LoadBeneficiairy can clear it when a required deposit cheque is missing.
        /// </summary>
        private Beneficiairy currentBeneficiairy;

        /// <summary>
        /// Fetched wallet balance. The displayed balance after the operation is walletBefore minus
        /// walletLoaningOrSale: for example 20.00 minus a 14.00 loan shows 6.00.
        /// </summary>
        private double walletBefore;
        private double walletLoaningOrSale;
        /// <summary>
        /// unitPriceValue is the reference price, and totalPriceValue is that price times the
        /// duration or quantity. For example 3.50 × 4 gives 14.00.
        /// </summary>
        private double unitPriceValue;
        private double totalPriceValue;

        /// <summary>
        /// Deposit cheque captured by CanAddCopy. It is cleared at the start of every check so that
        /// a cheque from an earlier attempt is never attached to a new loaning.
        /// </summary>
        private LoaningCheck loaningCheck;

        public LoaningSaleManager()
        {
            // The interface is filled before ShowDialog. Because ShowDialog blocks, the
            // constructor only returns once the window has been closed.
            InitializeComponent();

            Mediatheque.Tools.Background.setIcon(this);
            Mediatheque.Tools.Background.setTitle(this);

            InitializeInterface();

            this.ShowDialog();
        }

        public void InitializeInterface()
        {
            // Fills or refills every field; the constructor calls it, and so does the cancel
            // button after clearing the beneficiary.
            beneficiairies = Beneficiairy.GetAll("`is_active` = 1").OrderBy(b => b.lastname).ToList();
            beneficiairiesAutoComplete.ItemFilter += SearchBeneficiaries;
            beneficiairiesAutoComplete.ItemsSource = beneficiairies;
            // The empty string stands for "no selection" in both pickers, which is why
            // copiesAutoComplete_LostFocus has to handle a string as well as a Copy.
            beneficiairiesAutoComplete.SelectedItem = "";

            walletBefore = 0;
            walletBeforeValue.Content = walletBefore.ToString("C");
            walletAfterValue.Content = "0,00 €";
            walletLoaningOrSale = 0;
            copyPriceValue.Content = walletLoaningOrSale.ToString("C");

            contractType.Content = "-";
            exitDate.Content = "-";

            // The available status id is concatenated straight into the SQL condition passed to
            // Copy.GetAll.
            copies = Copy.GetAll("`status_id` = " + Status.available);
            copiesAutoComplete.ItemFilter += SearchCopies;
            copiesAutoComplete.ItemsSource = copies;
            copiesAutoComplete.SelectedItem = "";

            type.Content = "-";
            category.Content = "-";
            cycleDuration.Content = "-";

            unitPriceValue = 0;
            totalPriceValue = 0;
            unitPrice.Content = unitPriceValue.ToString("C");
            totalPrice.Content = totalPriceValue.ToString("C");

            labelFreeLoaningReason.Visibility = Visibility.Hidden;
            comboBoxFreeLoaningReasons.Visibility = Visibility.Hidden;

            // With copy null at this point, this hides the quantity field, clears the duration and
            // recomputes both prices to zero.
            ManageQuantityAndCycleFields();

            BeneficiairyLoanings.ItemsSource = null;
            BeneficiairySales.ItemsSource = null;

            // When free loaning is switched off in the session, every free-loaning control is
            // hidden. Otherwise the enabled reasons are loaded sorted by name, with the box
            // unchecked and nothing selected.
            if (currentSession.freeLoaning.value == "0")
            {
                labelFreeLoaning.Visibility = Visibility.Hidden;
                labelFreeLoaningReason.Visibility = Visibility.Hidden;
                checkBoxFreeLoaning.Visibility = Visibility.Hidden;
                comboBoxFreeLoaningReasons.Visibility = Visibility.Hidden;
            }
            else
            {
                checkBoxFreeLoaning.IsChecked = false;
                freeLoaningReasons = FreeLoaningReason.GetAll(" enabled = 1 ").OrderBy(b => b.name).ToList();
                comboBoxFreeLoaningReasons.ItemsSource = freeLoaningReasons.ToList();
                comboBoxFreeLoaningReasons.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Permet la recherche dans la ComboBox beneficiairiesAutoComplete
        /// </summary>
        /// <param name="search">Chaine recherchée</param>
        /// <param name="value">Tous les bénéficiaires</param>
        /// <returns>True ou False</returns>
        private bool SearchBeneficiaries(string search, object value)
        {
            // Any item that is not a Beneficiairy is rejected. A beneficiary matches when the last
            // name, the first name or the matricule starts with the typed text, ignoring case.
            Beneficiairy b = value as Beneficiairy;
            if (b != null)
            {
                if (b.lastname.StartsWith(search, true, cultureInfo) || b.firstname.StartsWith(search, true, cultureInfo) || b.matricule.StartsWith(search, true, cultureInfo))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Permet la recherche dans la ComboBox copiesAutoComplete
        /// </summary>
        /// <param name="search">Chaine recherchée</param>
        /// <param name="value">Tous les copies</param>
        /// <returns>True ou False</returns>
        private bool SearchCopies(string search, object value)
        {
            // Same filter as for beneficiaries, but a copy must also still have the available
            // status. It matches on a barcode prefix or a reference-name prefix.
            Copy b = value as Copy;
            if (b != null && b.status.Id == Status.available)
            {
                if (b.bareCode.StartsWith(search, true, cultureInfo) || b.reference.name.StartsWith(search, true, cultureInfo))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Met à jour les données sur le contrat du bénéficiaire
        /// </summary>
        public void UpdateBeneficiairyData()
        {
            // LoadBeneficiairy is called just before this and returns at its first await. When the
            // wallet fetch has not completed yet, this reset runs before the fetched balance is
            // assigned to walletBefore.
            walletBefore = 0;

            if (currentBeneficiairy != null)
            {
                contractType.Content = currentBeneficiairy.contractType;
                exitDate.Content = currentBeneficiairy.ExitDateView;
            }
            else
            {
                // Clearing the picker to the empty string keeps it consistent when
                // LoadBeneficiairy has just dropped the beneficiary.
                beneficiairiesAutoComplete.SelectedItem = "";
                contractType.Content = "-";
                exitDate.Content = "-";
            }
        }

        /// <summary>
        /// Met à jour les locations et les ventes du bénéficiaire
        /// </summary>
        public void UpdateDatagrids()
        {
            if (currentBeneficiairy != null)
            {
                // An open loaning is one whose return date is still the default date 0001-01-01.
                beneficiairyLoanings = currentBeneficiairy.GetLoanings("AND return_date = '0001-01-01'");
                beneficiairySales = currentBeneficiairy.GetSales();

                BeneficiairyLoanings.ItemsSource = beneficiairyLoanings;
                BeneficiairySales.ItemsSource = beneficiairySales;

                // A loaning counts as late once its end date plus one day is earlier than now. An
                // end date of 10 March at midnight becomes late after 11 March at midnight. The
                // count is shown as a warning only and does not block anything.
                if (beneficiairyLoanings.Count(l => l.endDate.AddDays(1) < DateTime.Now) > 0)
                {
                    MessageBox.Show(
                        "Cet employé a " + beneficiairyLoanings.Where(l => l.endDate.AddDays(1) < DateTime.Now).Count() + " retard(s).",
                        "Attention"
                    );
                }
            }
            else
            {
                BeneficiairyLoanings.ItemsSource = null;
                BeneficiairySales.ItemsSource = null;
            }
        }

        /// <summary>
        /// Teste si on peut ajouter un exemplaire
        /// </summary>
        /// <returns>True ou False</returns>
        private bool CanAddCopy()
        {
            // The checks run in a fixed order: a copy is selected, a beneficiary is selected, a
            // free reason is given when the box is checked, the wallet covers the price, and
            // finally the rules for loans or sales. The first failure shows a message and returns
            // false before anything is written.
            loaningCheck = null;

            if (copy == null)
            {
                MessageBox.Show("Merci de sélectionner un article.", "Erreur");
                return false;
            }

            if (currentBeneficiairy == null)
            {
                MessageBox.Show("Merci de sélectionner un bénéficiaire.", "Erreur");
                return false;
            }

            if (checkBoxFreeLoaning.IsChecked == true && comboBoxFreeLoaningReasons.SelectedItem == null)
            {
                MessageBox.Show("Aucun motif de gratuité n'a été sélectionné.", "Erreur");
                return false;
            }

            // On test le porte-monnaie avant la transaction
            double walletTest = 0;
            
            // On met le paramètre walletLoaningOrSale à jour car il devient caduque quand on a atteint
            // le nombre de location souhaité
            walletLoaningOrSale = Math.Round(totalPriceValue, 2);
            // For example, a balance of 10.00 and a total of 12.50 give -2.50, so a priced copy is
            // refused; the message appears only when the wallet alert setting is "1". Rounding to
            // two decimals keeps floating-point residue from turning an exact balance negative.
            walletTest = Math.Round(walletBefore - walletLoaningOrSale, 2);
            // The wallet is not tested only when the free box is checked and a reason is selected,
            // because only then is the total zero.
            if (checkBoxFreeLoaning.IsChecked == false || comboBoxFreeLoaningReasons.SelectedIndex == -1)
            {
                if (copy.reference.price > 0 && walletTest < 0)
                {
                    if (currentSession.alertBeneficiaryWallet.value == "1")
                    {
                        MessageBox.Show("Le montant du porte-monnaie électronique est insuffisant.", "Erreur");
                    }
                    return false;
                }
            }

            // On teste s'il peut louer un doc
            if (copy.reference.type == "Location")
            {
                // Vérification de l'autorisation de sortie de support selon le jour de retour
                if (copy.reference.medium.durationType.Id == "4")
                {
                    // The medium's start and end days are cast to integers and compared with
                    // today's DayOfWeek value, which counts from Sunday as 0. On any other day, a
                    // Yes/No prompt lets the user force the loan, and answering No refuses it.
                    var day = (int)copy.reference.medium.startDay;
                    var dayBack = (int)copy.reference.medium.endDay;
                    var today = (int)DateTime.Now.DayOfWeek;

                    if (today != day && today != dayBack)
                    {
                        if(System.Windows.Forms.MessageBox.Show("La location est effectuée un jour autre que celui du jour de départ du cycle.\nVoulez-vous forcer la location ?", "Attention", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.No)
                        {
                            return false;
                        }
                    }
                }

                // S'il y a caution d'un chèque
                if (copy.reference.checkCaution)
                {
                    // A non-zero valueReturn is kept as the cheque number, while 0 means the user
                    // chose not to give a cheque, which refuses the loan. This prompt comes before
                    // the limit checks, so a cheque can be typed in and the loan still be refused
                    // afterwards.
                    MessageBoxInput mbi = new MessageBoxInput("Saisie", "Cette location nécessite un chèque de caution.", "Numéro du chèque de caution", "Ajouter le chèque", "Pas de chèque");
                    mbi.ShowDialog();
                    if (mbi.valueReturn != 0)
                    {
                        loaningCheck = new LoaningCheck(mbi.valueReturn);
                    }
                    else
                    {
                        return false;
                    }
                }

                // Vérifier si le nombre de locations autorisées pour ce type de support est atteint ou non
                List<Loaning> beneficiairyActualLoanings = currentBeneficiairy.GetLoanings(" AND `loanings`.`return_date` = '" + Loaning.defaultReturnDate.ToString("yyyy-MM-dd") + "' AND `loanings`.`start_date` != `loanings`.`return_date`");
                // Loans that are still out are those with the default return date and a start date
                // different from that return date. The per-medium limit is checked first, then the
                // global session limit. For example, with a medium maximum of 2 and two open loans
                // on that medium, the loan is refused.
                if (beneficiairyActualLoanings.Where(loaning => loaning.copy.reference.medium == copy.reference.medium).Count() >= copy.reference.medium.maxLoaning)
                {
                    MessageBox.Show("Le salarié n'est plus autorisé à louer (nombre maximum de locations atteint pour le support " + copy.reference.MediumView + ").");
                    return false;
                }
                else if (beneficiairyActualLoanings.Count() >= Int32.Parse(currentSession.maxLoaning.value))
                {
                    MessageBox.Show("Le salarié n'est plus autorisé à louer (nombre maximum de locations atteint).");
                    return false;
                }

                // Vérifier si le nombre de retards autorisés pour ce type de support est atteint ou non
                List<Loaning> beneficiairyActualLatings = currentBeneficiairy.GetLoanings(" AND `loanings`.`return_date` = '" + Loaning.defaultReturnDate.ToString("yyyy-MM-dd") + "' AND `loanings`.`start_date` != `loanings`.`return_date` AND `loanings`.`end_date` < '" + DateTime.Today.ToString("yyyy-MM-dd") + "'");
                // Open loans whose end date is before today count as late, and they are compared
                // first with the medium's maxLate and then with the session's maxLate.
                if (beneficiairyActualLatings.Count() >= copy.reference.medium.maxLate)
                {
                    MessageBox.Show("Le salarié n'est plus autorisé à louer (nombre maximum de retards atteint pour le support " + copy.reference.MediumView + ").");
                    return false;
                }
                else if (beneficiairyActualLatings.Count() >= Int32.Parse(currentSession.maxLate.value))
                {
                    MessageBox.Show("Le salarié n'est plus autorisé à louer (nombre maximum de retards atteint).");
                    return false;
                }
            }
            else if (copy.reference.type == "Vente" && copy.bareCode == "")
            {
                // A sale needs a non-empty barcode. A type that is neither a loan nor a sale
                // passes straight through to true.
                MessageBox.Show("L'article que vous souhaitez vendre n'a pas de code-barres.", "Erreur");
                return false;
            }  

            return true;
        }

        /// <summary>
        /// Bouton permettant de valider une location / une vente
        /// </summary>
        /// <param name="sender">Bouton "buttonValid"</param>
        /// <param name="e">Evènement CLick sur le bouton "buttonValid"</param>
        private void buttonValid_Click(object sender, RoutedEventArgs e)
        {
            // Only one of the two objects below is filled, depending on the reference type. The
            // saved flag decides later whether the SQLite transaction is committed or rolled back.
            if (CanAddCopy())
            {
                // Records whether the sale or loan row was saved.
                bool saved = false;

                // SQLite
                SQLiteTransaction transactionSQLite = connection.getTransaction();

                // MySQL
                MySqlTransaction transactionMyqSQL = null;

                // Vente
                Sale sale = new Sale();

                // Location
                Loaning loaning = new Loaning();

                DateTime dateNow = DateTime.Now;
                Beneficiairy createdBy = currentSession.userConnected.beneficiary;
                Beneficiairy updatedBy = null;
                DateTime updatedAt = new DateTime(1, 1, 1, 1, 1, 1);

                string comment = textBoxComment.Text;

                if (copy.reference.type == "Vente")
                {
                    try
                    {
                        // The quantity is parsed from the text box, so empty or non-numeric text
                        // throws here. The catch below shows the message and saved stays false,
                        // which leads to a rollback further down.
                        sale = new Sale()
                        {
                            createdAt = dateNow,
                            createdBy = createdBy,
                            updatedAt = updatedAt,
                            updatedBy = updatedBy,
                            buyer = currentBeneficiairy,
                            copy = copy,
                            comment = comment,
                            price = unitPriceValue,
                            quantity = Int32.Parse(textBoxQuantity.Text),
                            date = DateTime.Now
                        };
                        sale.copy = copy;
                        // The copy's status is changed on the copy object before Save runs, inside
                        // the same SQLite transaction.
                        sale.copy.Status = Status.get("4");
                        if (sale.Save(transactionSQLite))
                        {
                            saved = true;
                            // The datagrid is given a fresh copy of the list and refreshed so that
                            // the new sale appears without reloading from the database.
                            beneficiairySales.Add(sale);
                            BeneficiairySales.ItemsSource = beneficiairySales.ToList();
                            BeneficiairySales.Items.Refresh();
                        }

                        Copy.reset();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
                else if (copy.reference.type == "Location")
                {
                    try
                    {
                        // La durée du prêt : celle saisie, sur laquelle le montant est calculé
                        long numberOfDays = Int64.Parse(textBoxNumberDuration.Text);

                        // Date de la sortie
                        DateTime loaningStartDate = DateTime.Now;

                        // Date de retour maximum
                        DateTime loaningEndDate = Loaning.ComputeLoaningEndDate(copy, numberOfDays);

                        // Date de retour du support
                        DateTime loaningReturnDate = new DateTime(1, 1, 1, 1, 1, 1);

                        // The reclaim date starts equal to the start date, and the expected return
                        // date equals the computed end date. A return date of year 1 marks the
                        // loaning as still open.
                        loaning = new Loaning()
                        {
                            createdAt = dateNow,
                            createdBy = createdBy,
                            updatedAt = updatedAt,
                            updatedBy = updatedBy,
                            startDate = loaningStartDate,
                            endDate = loaningEndDate,
                            reclaimDate = loaningStartDate,
                            expectedReturnDate = loaningEndDate,
                            returnDate = loaningReturnDate,
                            tenant = currentBeneficiairy,
                            copy = copy,
                            reasonDelay = null,
                            freeLoaningReason = this.freeLoaningReason,
                            comment = comment,
                            delayComment = "",
                            durationNumber = numberOfDays,
                            durationPrice = unitPriceValue
                        };
                        // The cheque captured in CanAddCopy travels with the loaning so that it is
                        // saved along with it.
                        if(this.loaningCheck != null)
                        {
                            loaning.loaningChecks.Add(this.loaningCheck);
                        }
                        loaning.copy = this.copy;
                        loaning.copy.Status = Status.get("2");
                        if (loaning.Save(transactionSQLite))
                        {
                            saved = true;
                            beneficiairyLoanings.Add(loaning);
                            BeneficiairyLoanings.ItemsSource = beneficiairyLoanings.ToList();
                            BeneficiairyLoanings.Items.Refresh();
                        }
                        
                        Copy.reset();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }

                try
                {
                    // The MySQL step runs only for a saved row with a non-zero total, so free or
                    // zero-priced operations go straight to the SQLite commit. CreditCE returns
                    // the movement id, and CreditCEAccountingEntry links the entry to that id and
                    // to the sale or loaning.
                    if (saved)
                    {
                        // Si le prix total n'est pas nul
                        if (totalPriceValue != 0)
                        {
                            try
                            {
                                // On démarre la transaction dans jallevia
                                transactionMyqSQL = ConnectionSQL.getDbInstance("jallevia").getTransaction();

                                long idAccountingMovement = 0;

                                if (copy.reference.type == "Vente")
                                {
                                    idAccountingMovement = JalleviaSynchronizer.CreditCE(currentBeneficiairy, totalPriceValue, "sale", transactionMyqSQL);
                                    JalleviaSynchronizer.CreditCEAccountingEntry(currentBeneficiairy, totalPriceValue, sale, idAccountingMovement, transactionMyqSQL);
                                }
                                else if (copy.reference.type == "Location")
                                {
                                    idAccountingMovement = JalleviaSynchronizer.CreditCE(currentBeneficiairy, totalPriceValue, "loan", transactionMyqSQL);
                                    JalleviaSynchronizer.CreditCEAccountingEntry(currentBeneficiairy, totalPriceValue, loaning, idAccountingMovement, transactionMyqSQL);
                                }
                                transactionMyqSQL.Commit();
                            }
                            catch
                            {
                                // A MySQL failure is rolled back and turned into a new exception.
                                // The outer catch then rolls back the SQLite transaction, so the
                                // sale or loaning is not kept without its payment.
                                transactionMyqSQL.Rollback();
                                throw new Exception();
                            }
                        }

                        transactionSQLite.Commit();

                        MessageBox.Show("La location / vente a été effectuée");
                    }
                    else
                    {
                        transactionSQLite.Rollback();

                        MessageBox.Show("Une erreur est survenue durant la création de la location / vente.\nLa location / vente est annulée");
                    }
                }
                catch (Exception ex)
                {
                    transactionSQLite.Rollback();
                    MessageBox.Show(ex.Message);
                    MessageBox.Show("Une erreur est survenue durant la création du paiement.\nVérifier votre connexion internet.\nLa location / vente est annulée.");
                }

                // This cleanup runs whatever the outcome: the copy fields are cleared, the debit
                // amount is zeroed, and the beneficiary is reloaded so the grids and the balance
                // reflect what was actually stored.
                resetCopy();
                walletLoaningOrSale = 0;
                copyPriceValue.Content = walletLoaningOrSale.ToString("C");
                LoadBeneficiairy();
            }
        }

        /// <summary>
        /// Bouton permettant d'annuler la création d'une location / vente
        /// </summary>
        /// <param name="sender">Bouton "buttonCancel"</param>
        /// <param name="e">Evènement CLick sur le bouton "buttonCancel"</param>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the beneficiary before InitializeInterface leaves both pickers empty.
            // resetCopy then clears the copy fields that InitializeInterface does not touch.
            currentBeneficiairy = null;
            InitializeInterface();
            resetCopy();
        }

        /// <summary>
        /// Bouton permettant de fermer la fenêtre
        /// </summary>
        /// <param name="sender">Bouton "buttonClose"</param>
        /// <param name="e">Evènement CLick sur le bouton "buttonClose"</param>
        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Lorsque l'on change le type de document, cela actionne plusieurs évènements
        /// </summary>
        public void CopyChanged()
        {
            // ManageQuantityAndCycleFields fills in the medium's default duration and recomputes
            // on its own. For example, a duration of 7 at a price of 1.00 shows a total of 7.00
            // right after the copy is picked.
            ComputeLoaningOrSalePrices();
            ManageQuantityAndCycleFields();

            if (copy != null)
            {
                type.Content = copy.reference.type;
                category.Content = copy.reference.category != null ? copy.reference.CategoryView : "-";
                // The copy's cycle duration label shows the medium's duration type name.
                cycleDuration.Content = copy.reference.medium.durationType.name;
            }
            else
            {
                copiesAutoComplete.SelectedItem = "";
                type.Content = "-";
                category.Content = "-";
                cycleDuration.Content = "";
            }
        }

        /// <summary>
        /// Permet de rénitialiser les champs lorsque l'on valide la création d'un emprunt
        /// </summary>
        private void resetCopy()
        {
            // Clears everything tied to the copy but keeps the beneficiary, so several operations
            // can be entered for the same person.
            copy = null;
            copiesAutoComplete.SelectedItem = "";
            comboBoxFreeLoaningReasons.SelectedIndex = -1;
            checkBoxFreeLoaning.IsChecked = false;
            category.Content = "-";
            type.Content = "-";
            textBoxComment.Text = "";
            textBoxNumberDuration.Text = "";
            cycleDuration.Content = "";
            textBoxQuantity.Text = "";
            unitPriceValue = 0;
            totalPriceValue = 0;
            unitPrice.Content = unitPriceValue.ToString("C");
            totalPrice.Content = totalPriceValue.ToString("C");

            // Called last so that the visibility and the zero prices follow from copy being null.
            ManageQuantityAndCycleFields();
        }

        /// <summary>
        /// Set la durée d'un copie
        /// </summary>
        /// <param name="sender">Bouton de la cellule "Count" du datagrid "BeneficiairyLoanings"</param>
        /// <param name="e">Evènement Spin sur le bouton</param>
        private void ButtonSpinner_Spin(object sender, Xceed.Wpf.Toolkit.SpinEventArgs e)
        {
            // The spinner's text box holds the duration, and empty text counts as 0. The loaning
            // row is read from the spinner's DataContext.
            ButtonSpinner spinner = (ButtonSpinner)sender;
            TextBox textBox = (TextBox)spinner.Content;
            int numberDuration = string.IsNullOrEmpty(textBox.Text) ? 0 : Convert.ToInt32(textBox.Text);

            Loaning loaning = spinner.DataContext as Loaning;

            if (loaning.freeLoaningReason.Id != "0")
            {
                numberDuration++;
            }
            else
            {
                // A paid duration goes up only when the balance left after one more unit stays
                // strictly positive. For example, with a balance of 10, an amount of 7 and a price
                // of 2, the result is 1, so it goes up to an amount of 9; the next step would give
                // -1 and is refused. It never goes down below 1.
                if (e.Direction == SpinDirection.Increase)
                {
                    if (Math.Round(walletBefore - walletLoaningOrSale - ((Loaning)((ButtonSpinner)sender).DataContext).copy.reference.price, 2) > 0)
                    {
                        numberDuration++;
                        walletLoaningOrSale += Math.Round(((Loaning)((ButtonSpinner)sender).DataContext).copy.reference.price, 2);
                    }
                }   
                else if (numberDuration > 1)
                {
                    numberDuration--;
                    walletLoaningOrSale -= Math.Round(((Loaning)((ButtonSpinner)sender).DataContext).copy.reference.price, 2);
                }

                walletAfterValue.Content = Math.Round(walletBefore - walletLoaningOrSale, 2).ToString("C");
                copyPriceValue.Content = walletLoaningOrSale.ToString("C");
            }   

            ((Loaning)((ButtonSpinner)sender).DataContext).durationNumber = numberDuration;
            ((Loaning)((ButtonSpinner)sender).DataContext).endDate = Loaning.ComputeLoaningEndDate(loaning.copy, numberDuration);

            BeneficiairyLoanings.Items.Refresh();

            textBox.Text = numberDuration.ToString();
        }

        /// <summary>
        /// Lorsque l'on sélectionne un bénéficiaire
        /// </summary>
        /// <param name="checkBeneficiairyWallet">Si on doit vérifier le porte-monnaie electronique du bénéficiaire</param>
        public async void LoadBeneficiairy(bool checkBeneficiairyWallet = false)
        {
            // When the session requires a deposit cheque and the beneficiary has not given one,
            // the beneficiary is dropped and the wallet shows zero. Otherwise the grids are
            // reloaded and the wallet is fetched.
            if (currentSession.depositCheck.value == "1" && currentBeneficiairy != null && !currentBeneficiairy.depositCheck)
            {
                MessageBox.Show("Ce bénéficiaire n'a pas déposé de chèque de caution.", "Information");
                currentBeneficiairy = null;

                walletBefore = 0;
                walletBeforeValue.Content = walletBefore.ToString("C");
                walletAfterValue.Content = walletBefore.ToString("C");
            }
            else
            {
                try
                {
                    UpdateDatagrids();

                    if (currentBeneficiairy != null)
                    {
                        // Because this method is async void, its callers continue as soon as this
                        // await starts, and exceptions after it are handled only by the catches
                        // below.
                        walletBefore = await currentBeneficiairy.GetWallet();
                        // The wallet warnings appear only when the beneficiary has just changed, a
                        // priced copy is selected, the operation is not free and wallet alerts are
                        // on. An empty wallet (≤ 0) gets one message and a wallet smaller than the
                        // total gets another; neither one blocks anything.
                        if (checkBeneficiairyWallet && copy != null && (checkBoxFreeLoaning.IsChecked == false || comboBoxFreeLoaningReasons.SelectedIndex == -1) && copy.reference.price > 0 && currentSession.alertBeneficiaryWallet.value == "1")
                        {
                            if (walletBefore <= 0)
                            {
                                MessageBox.Show("Le porte-monnaie du bénéficiaire est vide", "Information");
                            }
                            else if (walletBefore - totalPriceValue < 0)
                            {
                                MessageBox.Show("Le porte-monnaie du bénéficiaire est insuffisant pour effectuer la " + copy.reference.type, "Information");
                            }
                        }
                    }
                    else
                    {
                        walletBefore = 0;
                    }

                    walletBeforeValue.Content = walletBefore.ToString("C");
                    // The balance after the operation uses walletLoaningOrSale, which is zero
                    // right after a validation, a return or a reset.
                    walletAfterValue.Content = (walletBefore - walletLoaningOrSale).ToString("C");
                }
                catch (System.Net.Http.HttpRequestException e)
                {
                    // Errors in the wallet call end up here. For network and other errors, a
                    // message is shown only when wallet alerts are on.
                    MessageBox.Show(e.InnerException.Message + "\nVérifier votre connexion internet. \nLe porte-monnaie du bénéficiaire est donc de 0.00€.", "Erreur");
                }
                catch (System.Net.WebException e)
                {
                    if (currentSession.alertBeneficiaryWallet.value == "1")
                    {
                        MessageBox.Show(e.Message + "\nLe porte-monnaie du bénéficiaire est donc de 0.00€.", "Erreur");
                    }
                }
                catch (Exception e)
                {
                    if (currentSession.alertBeneficiaryWallet.value == "1")
                    {
                        MessageBox.Show(e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Lorsque l'on sélectionne un motif de gratuité
        /// </summary>
        private void comboBoxFreeLoaningReasons_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selected item is null when the index is -1, for example after the checkbox is
            // unchecked, and the prices are then recomputed as not free.
            freeLoaningReason = (FreeLoaningReason)comboBoxFreeLoaningReasons.SelectedItem;
            ComputeLoaningOrSalePrices();
        }

        /// <summary>
        /// Lorsque l'on sort du champ d'un bénéficiaire
        /// </summary>
        private void beneficiairiesAutoComplete_LostFocus(object sender, RoutedEventArgs e)
        {
            // Text typed without choosing from the list is matched to the first beneficiary, in
            // last-name order, whose matricule, first name or last name starts with it, or whose
            // display text equals it exactly. An empty field clears the selection.
            refreshAnimation.Visibility = Visibility.Visible;

            if (!(beneficiairiesAutoComplete.SelectedItem is Beneficiairy))
            {
                if (!string.IsNullOrEmpty(beneficiairiesAutoComplete.Text))
                {
                    List<Beneficiairy> searchedBeneficiary = beneficiairies.Where(beneficiary =>
                        beneficiary.matricule.StartsWith(beneficiairiesAutoComplete.Text, true, cultureInfo) ||
                        beneficiary.firstname.StartsWith(beneficiairiesAutoComplete.Text, true, cultureInfo) ||
                        beneficiary.lastname.StartsWith(beneficiairiesAutoComplete.Text, true, cultureInfo) ||
                        beneficiary.ToString() == beneficiairiesAutoComplete.Text
                    ).ToList();

                    beneficiairiesAutoComplete.SelectedItem = searchedBeneficiary.FirstOrDefault();
                }
                else
                {
                    beneficiairiesAutoComplete.SelectedItem = null;
                }
            }

            // The wallet warnings are requested only when the resolved beneficiary differs from
            // the current one, so leaving the field again without a change does not repeat them.
            bool checkWallet = !(beneficiairiesAutoComplete.SelectedItem as Beneficiairy == currentBeneficiairy);

            this.currentBeneficiairy = beneficiairiesAutoComplete.SelectedItem as Beneficiairy;
            // LoadBeneficiairy is not awaited, so UpdateBeneficiairyData and the hiding of the
            // animation run while the wallet may still be loading.
            LoadBeneficiairy(checkWallet);

            UpdateBeneficiairyData();

            refreshAnimation.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Lorsque l'on sort du champ d'un copie
        /// </summary>
        private void copiesAutoComplete_LostFocus(object sender, RoutedEventArgs e)
        {
            refreshAnimation.Visibility = Visibility.Visible;

            // Free text typed without picking from the list is matched to the first available copy
            // whose barcode or name starts with it; a scanned full barcode selects its exact copy.
            if (!(copiesAutoComplete.SelectedItem is Copy))
            {
                if (!string.IsNullOrEmpty(copiesAutoComplete.Text))
                {
                    copiesAutoComplete.SelectedItem = copies.Where(copy =>
                        copy.status.Id == Status.available &&
                        (copy.bareCode.StartsWith(copiesAutoComplete.Text, true, cultureInfo) ||
                        copy.reference.name.StartsWith(copiesAutoComplete.Text, true, cultureInfo))
                    ).FirstOrDefault();
                }
                else
                {
                    copiesAutoComplete.SelectedItem = null;
                }
            }

            // The selection is either a Copy or the empty-string placeholder; the placeholder
            // leads to copy being null.
            if (copiesAutoComplete.SelectedItem != null)
            {
                if (copiesAutoComplete.SelectedItem.GetType() == typeof(Copy) || (string)copiesAutoComplete.SelectedItem != "")
                {   
                    this.copy = (Copy)copiesAutoComplete.SelectedItem;
                }
                else
                {
                    this.copy = null;
                }
            }
            else
            {
                this.copy = null;
            }
            // CopyChanged recomputes the prices, switches between the quantity and duration
            // fields, and fills in the type, category and cycle labels.
            CopyChanged();
            refreshAnimation.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Lorsque l'on fait une restitution
        /// </summary>
        /// <param name="sender">Bouton de la cellule "Action" du datagrid "BeneficiairyLoanings"</param>
        /// <param name="e">Evènement Click sur le bouton</param>
        private void buttonReturn_Click(object sender, RoutedEventArgs e)
        {
            // The clicked row, a loaning or a sale, is passed to the return dialog. The
            // beneficiary is reloaded only when that dialog reports changes.
            LoaningSaleReturn loaningSaleReturn = new LoaningSaleReturn((sender as Button).DataContext as Entity.Entity);
            loaningSaleReturn.ShowDialog();

            if (loaningSaleReturn.hasChanges)
            {
                walletLoaningOrSale = 0;
                copyPriceValue.Content = walletLoaningOrSale.ToString("C");
                LoadBeneficiairy();
            }
        }

        /// <summary>
        /// Lorsque l'on fait une prolongation d'une location
        /// </summary>
        /// <param name="sender">Bouton de la cellule "Extend" du datagrid "BeneficiairyLoanings"</param>
        /// <param name="e">Evènement Click sur le bouton</param>
        private void buttonExtendLoaning_Click(object sender, RoutedEventArgs e)
        {
            // The current wallet balance is passed to the extension dialog together with the
            // clicked loaning.
            LoaningExtend loaningExtand = new LoaningExtend((sender as Button).DataContext as Loaning, walletBefore);
            loaningExtand.ShowDialog();
            if (loaningExtand.hasChanges)
            {
                LoadBeneficiairy();
            }
        }

        /// <summary>
        /// Lorsque l'on clique sur la checkbox de gratuité
        /// </summary>
        private void checkBoxFreeLoaning_Checked(object sender, RoutedEventArgs e)
        {
            // Checking the box only shows the reason selector. The total stays unchanged until a
            // reason is picked, because ComputeLoaningOrSalePrices also needs a selected index.
            labelFreeLoaningReason.Visibility = Visibility.Visible;
            comboBoxFreeLoaningReasons.Visibility = Visibility.Visible;

            ComputeLoaningOrSalePrices();
        }

        /// <summary>
        /// Lorsque l'on décoche la checkbox de gratuité
        /// </summary>
        private void checkBoxFreeLoaning_Unchecked(object sender, RoutedEventArgs e)
        {
            labelFreeLoaningReason.Visibility = Visibility.Hidden;
            comboBoxFreeLoaningReasons.Visibility = Visibility.Hidden;
            // Clearing the selection also raises SelectionChanged, which resets freeLoaningReason
            // to null.
            comboBoxFreeLoaningReasons.SelectedIndex = -1;

            ComputeLoaningOrSalePrices();
        }

        /// <summary>
        /// Lorsque l'on coche ou que l'on décoche la gratuitée sur une location, cela actionne plusieurs évènements
        /// </summary>
        private void ComputeLoaningOrSalePrices()
        {
            // The unit price is always the reference price. The total is unit × duration for a
            // loan and unit × quantity for anything else, with empty text giving 0. Non-numeric
            // text throws, and the catch shows the message and keeps the previous total. A free
            // operation with a reason selected gets a total of 0.
            if (copy != null)
            {
                unitPriceValue = copy.reference.price;

                if (checkBoxFreeLoaning.IsChecked == false || comboBoxFreeLoaningReasons.SelectedIndex == -1)
                {
                    try
                    {
                        if (copy.reference.type == "Location")
                        {
                            totalPriceValue = !textBoxNumberDuration.Text.Equals("") ? copy.reference.price * Int32.Parse(textBoxNumberDuration.Text) : 0;
                        }
                        else
                        {
                            totalPriceValue = !textBoxQuantity.Text.Equals("") ? copy.reference.price * Int32.Parse(textBoxQuantity.Text) : 0;
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.Message);
                    }
                    
                }
                else
                {
                    totalPriceValue = 0;
                }
            }
            else
            {
                unitPriceValue = 0;
                totalPriceValue = 0;
            }

            unitPrice.Content = unitPriceValue.ToString("C");
            totalPrice.Content = totalPriceValue.ToString("C");


            // The debit amount is reset to the computed total, which replaces any change made
            // earlier by the datagrid spinners.
            walletLoaningOrSale = totalPriceValue;
            copyPriceValue.Content = walletLoaningOrSale.ToString("C");
            walletAfterValue.Content = (walletBefore - walletLoaningOrSale).ToString("C");


        }

        /// <summary>
        /// S'active lorsque l'on relâche une touche du clavier dans le champ de la durée d'une location
        /// </summary>
        private void textBoxNumberDuration_KeyUp(object sender, KeyEventArgs e)
        {
            ComputeLoaningOrSalePrices();
        }

        /// <summary>
        /// S'active lorsque l'on relâche une touche du clavier dans le champ de la quantité
        /// </summary>
        private void textBoxQuantity_KeyUp(object sender, KeyEventArgs e)
        {
            ComputeLoaningOrSalePrices();
        }

        /// <summary>
        /// Permet d'afficher la durée d'un emprunt ou la quantité d'un achat selon le type
        /// </summary>
        private void ManageQuantityAndCycleFields()
        {
            // A sale shows only the quantity field and clears the duration. Any other type shows
            // the duration, prefilled with the medium's default duration. With no copy, the
            // duration field is shown empty.
            if (copy != null)
            {
                if (copy.reference.type == "Vente")
                {
                    labelQuantity.Visibility = Visibility.Visible;
                    textBoxQuantity.Visibility = Visibility.Visible;
                    labelDuration.Visibility = Visibility.Hidden;
                    textBoxNumberDuration.Visibility = Visibility.Hidden;
                    cycleDuration.Visibility = Visibility.Hidden;

                    textBoxNumberDuration.Text = "";
                }
                else
                {
                    labelQuantity.Visibility = Visibility.Hidden;
                    textBoxQuantity.Visibility = Visibility.Hidden;
                    labelDuration.Visibility = Visibility.Visible;
                    textBoxNumberDuration.Visibility = Visibility.Visible;
                    cycleDuration.Visibility = Visibility.Visible;

                    textBoxNumberDuration.Text = copy.reference.medium.duration.ToString();
                }
            }
            else
            {
                labelQuantity.Visibility = Visibility.Hidden;
                textBoxQuantity.Visibility = Visibility.Hidden;
                labelDuration.Visibility = Visibility.Visible;
                textBoxNumberDuration.Visibility = Visibility.Visible;
                cycleDuration.Visibility = Visibility.Visible;

                textBoxNumberDuration.Text = "";
            }
            // Prices are recomputed because the duration text has just changed.
            ComputeLoaningOrSalePrices();
        }

        /// <summary>
        /// Permet de désactiver la touche "Entrée" du clavier et de valider automatiquement le champ
        /// </summary>
        /// <param name="sender">Le champ AutoComplete</param>
        /// <param name="e">Evènement clavier</param>
        private void autoComplete_KeyUp(object sender, KeyEventArgs e)
        {
            // Pressing Enter raises LostFocusEvent on the box itself, so the typed text is
            // resolved and applied exactly as it is when the user leaves the field.
            if (e.Key == Key.Return)
            {
                var actualAutoComplete = (sender as AutoCompleteBox);
                actualAutoComplete.RaiseEvent(new RoutedEventArgs(LostFocusEvent, actualAutoComplete));
            }
        }
    }
}
