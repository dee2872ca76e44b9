/*
 * Drives a WPF window that records the return of a loaned or sold copy. The constructor takes an
 * optional loan or sale: given one, the window opens locked on it and closes after validation;
 * given none, it lists the open loans and lets the user search by beneficiary, bar code or copy,
 * clearing the form after each return. The search and scan handlers set the shared fields loaning,
 * sale and selectedBeneficiairy. refresh then shows the fields for the current item, calling
 * CalculateMontantComplement to price a late or early loan return. The validation handler writes
 * any wallet entry through JalleviaSynchronizer in a MySQL transaction and saves the loan or sale
 * in a SQLite transaction, committing the MySQL side before the SQLite one.
 */
using Mediatheque.Entity;
using Mediatheque.Entity.ConnectionSQL;
using Mediatheque.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Mediatheque.Windows.LoaningSale
{
    public partial class LoaningSaleReturn
    {
        /// <summary>
        /// Beneficiaries offered in the search combo; InitializeInterface fills it with a filter
        /// that depends on the kind of entity passed in.
        /// </summary>
        private List<Beneficiairy> beneficiairies = new List<Beneficiairy>();
        /// <summary>
        /// Open loans and sales that feed the item combos. In search mode (no entity passed) a
        /// returned loan or sale is removed from its list.
        /// </summary>
        public List<Loaning> loanings = new List<Loaning>();
        public List<Sale> sales = new List<Sale>();
        /// <summary>
        /// Null when the window is opened for a free search. When set, a validation ends by closing
        /// the window with hasChanges set, instead of clearing the form.
        /// </summary>
        private Entity.Entity selectedEntity;
        /// <summary>
        /// The loan being returned; the validation takes the loan path whenever this is non-null,
        /// before it looks at sale.
        /// </summary>
        public Loaning loaning;
        public Sale sale;

        /// <summary>
        /// Beneficiary whose items are displayed; refresh fills nothing while this is null.
        /// </summary>
        private Beneficiairy selectedBeneficiairy;
        /// <summary>
        /// Set by the validation from the due date. A late loan with a non-zero amount goes through
        /// the penalty path, and any other non-zero amount is refunded.
        /// </summary>
        public bool isLate;
        /// <summary>
        /// Computed by CalculateMontantComplement for the current loan: a penalty when late, a
        /// refund when the loan is returned early or on its start day. Zero means no wallet
        /// transaction is written.
        /// </summary>
        public double amount = 0;

        /// <summary>
        /// Set when the user refuses the penalty. The next validation then requires a late reason
        /// and saves the return without any wallet entry. refresh clears it, and picking a
        /// different loan clears it too.
        /// </summary>
        private bool resWindowPenal = false;

        /// <summary>
        /// Display texts built by CalculateMontantComplement; refresh copies them into the late
        /// box, the complement box and the complement label.
        /// </summary>
        private string textLate = "";
        private string textComplement = "";
        private string textLabelComplement = "";
        /// <summary>
        /// Next free grid row for a conditional label and its control. Each placement uses the
        /// current row and then moves the counter down one. Handlers that start a fresh display put
        /// it back to 13.
        /// </summary>
        private int firstRowNext = 13;

        /// <summary>
        /// Keystroke analyzer shared by the key handlers. It receives each key together with
        /// comboBoxBarCodeSearch, and the handlers read and clear its bareCodeScanEnd flag.
        /// </summary>
        private readonly ScanReader scanReader = new ScanReader();
        private CurrentSession session = CurrentSession.getInstance();
        /// <summary>
        /// Set to true just before a window opened on a given loan or sale closes from the
        /// validation button; the caller can read it after the window closes.
        /// </summary>
        public bool hasChanges;

        /// <summary>
        /// InitializeInterface reads selectedEntity, so the assignment must stay before that call.
        /// </summary>
        public LoaningSaleReturn(Entity.Entity entity = null)
        {
            InitializeComponent();

            Mediatheque.Tools.Background.setIcon(this);
            Mediatheque.Tools.Background.setTitle(this);

            selectedEntity = entity;

            InitializeInterface();
        }

        #region Initialisation Window

        private void InitializeInterface()
        {
            // Filter passed to Beneficiairy.GetAll; each branch below sets it.
            var queryBeneficiaries = "";

            if (selectedEntity is Loaning)
            {
                loaning = selectedEntity as Loaning;
                // Only loans without a return date (the default date or NULL) can be returned.
                loanings = Loaning.GetAll("(`return_date` = '" + Loaning.defaultReturnDate.ToString("yyyy-MM-dd") + "' OR `return_date` IS NULL)");
                // A loan from a beneficiary's list (LoaningSaleManager) comes without its deposit
                // cheques; the same loan in this list has them.
                loaning = loanings.Where(l => l.Equals(loaning)).DefaultIfEmpty(loaning).First();

                // The bar code and copy combos share the same loan objects, sorted in two
                // different orders.
                comboBoxBarCodeSearch.ItemsSource = loanings.OrderBy(c => c.copy.bareCode);
                comboBoxCopy.ItemsSource = loanings.OrderBy(c => c.NameCopy);
                // The beneficiary is taken from the loan, and the three combos are disabled so
                // that the window stays on this one loan.
                selectedBeneficiairy = loaning.tenant;

                comboBoxBeneficiarySearch.IsEnabled = false;
                comboBoxBarCodeSearch.IsEnabled = false;
                comboBoxCopy.IsEnabled = false;

                // Selecting the loan object in both combos makes them display it; the selection is
                // matched against the lists loaded just above.
                comboBoxBarCodeSearch.SelectedValue = loaning;
                comboBoxCopy.SelectedValue = loaning;

                // Beneficiaries are limited to those with at least one loan whose return date is
                // '0001-01-01' or NULL.
                queryBeneficiaries = "EXISTS ( SELECT `id` FROM `loanings` WHERE (`loanings`.`return_date` = '0001-01-01' OR `loanings`.`return_date` IS NULL) AND `beneficiairies`.`id` = `loanings`.`beneficiary_id` )";
            }
            else if (selectedEntity is Sale)
            {
                sale = selectedEntity as Sale;
                sales = Sale.GetAll("");

                comboBoxBarCodeSearch.ItemsSource = sales.OrderBy(c => c.copy.bareCode);
                comboBoxCopy.ItemsSource = sales.OrderBy(c => c.NameCopy);
                selectedBeneficiairy = sale.buyer;

                comboBoxBeneficiarySearch.IsEnabled = false;
                comboBoxBarCodeSearch.IsEnabled = false;
                comboBoxCopy.IsEnabled = false;

                comboBoxBarCodeSearch.SelectedValue = sale;
                comboBoxCopy.SelectedValue = sale;

                // Same set-up as for a loan but built from the sale list; this beneficiary filter
                // keeps anyone with at least one sale.
                queryBeneficiaries = "EXISTS ( SELECT `id` FROM `sales` WHERE `beneficiairies`.`id` = `sales`.`beneficiary_id` )";
            }
            else
            {
                // Search mode: no item is selected yet and the item combos show every open loan.
                // Sales are not loaded, so sale buyers appear only in the beneficiary combo.
                selectedBeneficiairy = null;

                queryBeneficiaries = "(EXISTS ( SELECT `id` FROM `loanings` WHERE (`loanings`.`return_date` = '0001-01-01' OR `loanings`.`return_date` IS NULL ) AND `beneficiairies`.`id` = `loanings`.`beneficiary_id`) OR EXISTS ( SELECT `id` FROM `sales` WHERE `beneficiairies`.`id` = `sales`.`beneficiary_id` ))";

                loanings = Loaning.GetAll("(`return_date` = '" + Loaning.defaultReturnDate.ToString("yyyy-MM-dd") + "' OR `return_date` IS NULL)");
                comboBoxBarCodeSearch.ItemsSource = loanings.OrderBy(c => c.copy.bareCode);
                comboBoxCopy.ItemsSource = loanings.OrderBy(c => c.NameCopy);
            }

            beneficiairies = Beneficiairy.GetAll(queryBeneficiaries);
            // In search mode selectedBeneficiairy is null, which leaves the combo empty.
            comboBoxBeneficiarySearch.ItemsSource = beneficiairies.OrderBy(b => b.lastname);
            comboBoxBeneficiarySearch.SelectedValue = selectedBeneficiairy;
            // Only enabled delay reasons are offered, sorted by name.
            comboBoxLateReason.ItemsSource = ReasonDelay.GetAll("").Where(r => r.enabled).OrderBy(b => b.name);

            // refresh must run after the lists and the selection are in place, because it reads
            // loaning, sale and selectedBeneficiairy.
            refresh();

            // refresh only shows the deposit cheque fields when the setting is "1"; with "0" they
            // are hidden here as well.
            if (session.depositCheck.value == "0")
            {
                labelCautionCheck.Visibility = Visibility.Hidden;
                textBoxCautionCheck.Visibility = Visibility.Hidden;
                StackPanelCaution.Visibility = Visibility.Hidden;
            }
        }

        #endregion

        #region Eventslistener
        /// <summary>
        /// Records the return of the current loan or sale. For a loan it prices the return, asks
        /// about the deposit cheque and the penalty, then saves. For a sale it checks the quantity
        /// and amount, lowers the sale quantity and saves. A validation that returns early (missing
        /// input, refused penalty) leaves the window open; any other ending closes a window opened
        /// on an entity.
        /// </summary>
        private void buttonValid_Click(object sender, RoutedEventArgs e)
        {
            if (loaning != null)
            {
                // Recomputed here so that the amount matches today's date at the moment of
                // validation, not the date when the loan was displayed.
                CalculateMontantComplement();

                //Check if late of not
                var dateDiff = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd")) - loaning.endDate;
                int days = dateDiff.Days;
                // A loan is late only when its due date is strictly before today. A due date of
                // yesterday gives days = 1 and isLate true; a return on the due date gives 0.
                isLate = (days > 0 && loaning.endDate < DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd")));

                // The copy is moved to the session's site and made available. These changes, and
                // the return fields below, are only stored by loaning.Save further down.
                loaning.copy.site = session.site;
                loaning.copy.Status = Status.get(Status.available);
                loaning.updatedAt = DateTime.Now;
                loaning.updatedBy = session.userConnected.beneficiary;
                loaning.returnDate = DateTime.Now;
                loaning.delayComment = textBoxCommentLate.Text;

                // The cheque question is asked only on the first validation; after a refused
                // penalty resWindowPenal is true and the earlier answer stands. Only the first
                // cheque in the list is offered and marked.
                if (loaning.loaningChecks.Count > 0 && !resWindowPenal)
                {
                    if (System.Windows.Forms.MessageBox.Show($"Voulez-vous rendre le chèque de caution ayant pour numéro { loaning.loaningChecks[0].number } ?", "Information", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                    {
                        checkBoxCautionCheck.IsChecked = true;
                    }
                    else
                    {
                        checkBoxCautionCheck.IsChecked = false;
                    }

                    // The cheque's returned flag follows the user's answer and is saved with the
                    // loan.
                    loaning.loaningChecks.First().returned = checkBoxCautionCheck.IsChecked == true;
                }

                // A reason whose Id is "-1" counts as no reason and leaves loaning.reasonDelay
                // unchanged.
                if (comboBoxLateReason.SelectedIndex != (-1) && ((ReasonDelay)comboBoxLateReason.SelectedItem).Id != "-1")
                {
                    loaning.reasonDelay = (ReasonDelay)comboBoxLateReason.SelectedItem;
                }

                try
                {
                    // The wallet transaction is opened first, so an unreachable wallet database leaves
                    // no local transaction open.
                    var mySqlTransaction = ConnectionSQL.getDbInstance("jallevia").getTransaction();
                    var sqLiteTransaction = ConnectionSQLite.getDbInstance().getTransaction();

                    // Both transactions are opened even when only SQLite is written.
                    if (amount != 0)
                    {
                        try
                        {
                            // A late return with a non-zero amount takes one of three paths. The
                            // first validation asks about the penalty. A refusal reshapes the form
                            // and stops. A later validation requires a reason and saves without
                            // any charge.
                            if (isLate)
                            {
                                if (!resWindowPenal)
                                {
                                    if (System.Windows.Forms.MessageBox.Show("Voulez-vous appliquer la pénalité ?", "Information", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                                    {
                                        // The penalty is credited with the tag "penalty", and its
                                        // accounting entry is linked to the id that CreditCE
                                        // returns.
                                        long id = JalleviaSynchronizer.CreditCE(selectedBeneficiairy, amount, "penalty", mySqlTransaction);
                                        JalleviaSynchronizer.CreditCEAccountingEntry(selectedBeneficiairy, amount, loaning, id, mySqlTransaction);
                                    }
                                    else
                                    {
                                        // A refusal shows the late reason and comment rows below
                                        // the current ones, then stops without saving; the user
                                        // must choose a reason and validate again.
                                        resWindowPenal = true;

                                        labelLateReason.Visibility = Visibility.Visible;
                                        labelCommentLate.Visibility = Visibility.Visible;
                                        comboBoxLateReason.Visibility = Visibility.Visible;
                                        textBoxCommentLate.Visibility = Visibility.Visible;

                                        // A label and its control share a row: the first SetRow
                                        // reads the counter, and the second reads it and then
                                        // increments it. Starting from 13, the reason goes on row
                                        // 13 and the comment on row 14, or on 14 and 15 if refresh
                                        // already placed the complement row on 13.
                                        Grid.SetRow(labelLateReason, firstRowNext);
                                        Grid.SetRow(comboBoxLateReason, firstRowNext++);

                                        Grid.SetRow(labelCommentLate, firstRowNext);
                                        Grid.SetRow(textBoxCommentLate, firstRowNext++);

                                        // Neither transaction was committed, so nothing from this
                                        // attempt is stored.
                                        mySqlTransaction.Dispose();
                                        sqLiteTransaction.Dispose();

                                        return;
                                    }
                                }
                                else if (comboBoxLateReason.SelectedIndex == -1)
                                {
                                    MessageBox.Show("Le motif de retard est obligatoire.", "Attention");
                                    // Returning inside the try still runs the finally, which
                                    // disposes both transactions.
                                    return;
                                }
                            }
                            else
                            {
                                // A non-zero amount on a return that is not late is an early or
                                // start-day refund. It goes out as a DebitCE tagged
                                // "cancellation", with its accounting entry linked by the returned
                                // id.
                                long id = JalleviaSynchronizer.DebitCE(selectedBeneficiairy, amount, "cancellation", mySqlTransaction);
                                JalleviaSynchronizer.DebitCEAccountingEntry(selectedBeneficiairy, amount, loaning, id, mySqlTransaction);
                            }


                            // The loan is written only after the wallet writes have succeeded, and
                            // the MySQL transaction is committed before the SQLite one.
                            loaning.Save(sqLiteTransaction);

                            mySqlTransaction.Commit();
                            sqLiteTransaction.Commit();

                            // Copy.reset runs only once both commits have gone through.
                            Copy.reset();

                            // In search mode the returned loan leaves the list and the form is
                            // cleared for the next return.
                            if (selectedEntity == null)
                            {
                                loanings.Remove(loaning);
                                reset();
                            }

                            // amount is never zero inside this branch, so the refund message
                            // appears exactly when the return was not late.
                            if (amount != 0 && !isLate)
                            {
                                MessageBox.Show("Le retour a été effectué.\nLe bénéficiaire a bien été remboursé.", "Information");
                            }
                        }
                        catch
                        {
                            // Any failure in the wallet calls, the save or a commit ends up here;
                            // the finally disposes both transactions.
                            MessageBox.Show("Une erreur est survenue lors du débit / crédit du porte-monnaie.\nLe retour n'a pas pu être pris en compte.", "Information");
                        }
                        finally
                        {
                            sqLiteTransaction.Dispose();
                            mySqlTransaction.Dispose();
                        }
                    }
                    else
                    {
                        // With a zero amount only the SQLite side is written; the MySQL
                        // transaction is disposed without being used.
                        loaning.Save(sqLiteTransaction);

                        MessageBox.Show("Le retour a été effectué.", "Information");

                        sqLiteTransaction.Commit();
                        Copy.reset();

                        if (selectedEntity == null)
                        {
                            loanings.Remove(loaning);
                            reset();
                        }

                        mySqlTransaction.Dispose();
                    }
                }
                catch
                {
                    // Reached when opening a transaction fails, or when the zero-amount save or
                    // commit fails.
                    MessageBox.Show("Une erreur est survenue.\nLe retour n'a pas pu être pris en compte.", "Information");
                }
            }
            else if (sale != null)
            {
                try
                {
                    // An empty quantity is rejected. A non-numeric or out-of-range value makes
                    // Int32.Parse throw, and the catch below reports it with the exception text.
                    if (textBoxQuantity.Text == "")
                    {
                        MessageBox.Show("Vous devez saisir une quantité", "Information");
                        return;
                    }

                    // A return of more than was sold is refused: with a quantity of 3, entering 4
                    // is rejected while 3 is accepted.
                    if (Int32.Parse(textBoxQuantity.Text) > sale.quantity)
                    {
                        MessageBox.Show($"Vous ne pouvez pas rendre plus de { sale.quantity } article{(sale.quantity > 1 ? "s" : "")}", "Information");
                        return;
                    }
                }
                catch (Exception message)
                {
                    MessageBox.Show("Champ quantité: " + message.Message);
                    return;
                }

                // Here the amount is only checked for emptiness; it is parsed inside the try
                // below.
                if (textBoxAmount.Text == "")
                {
                    MessageBox.Show("Vous devez saisir un montant", "Information");
                    return;
                }

                // The copy's site and status, and the lowered quantity, are only stored by
                // sale.Save.
                sale.copy.site = session.site;
                sale.copy.Status = Status.get(Status.available);
                sale.updatedAt = DateTime.Now;
                sale.updatedBy = session.userConnected.beneficiary;

                // New data; the quantity is put back when the return is not saved.
                sale.quantity -= Int32.Parse(textBoxQuantity.Text);

                try
                {
                    // The amount is read before the transaction opens, so an amount that is not a
                    // number leaves no transaction open.
                    double _amount = Double.Parse(textBoxAmount.Text);
                    var sqLiteTransaction = ConnectionSQLite.getDbInstance().getTransaction();

                    // A zero amount skips the wallet database entirely.
                    if (Double.Parse(textBoxAmount.Text) != 0)
                    {
                        // Declared null outside the try so that the finally disposes it only if it
                        // was opened.
                        MySql.Data.MySqlClient.MySqlTransaction mySqlTransaction = null;
                        try
                        {
                            mySqlTransaction = ConnectionSQL.getDbInstance("jallevia").getTransaction();
                            // The refund goes out as a DebitCE tagged "sale", linked to its
                            // accounting entry by the returned id.
                            long id = JalleviaSynchronizer.DebitCE(selectedBeneficiairy, _amount, "sale", mySqlTransaction);
                            JalleviaSynchronizer.DebitCEAccountingEntry(selectedBeneficiairy, _amount, sale, id, mySqlTransaction);

                            // The sale, with its lowered quantity, is saved only after both wallet
                            // writes succeed; MySQL commits first, then SQLite.
                            sale.Save(sqLiteTransaction);

                            mySqlTransaction.Commit();
                            sqLiteTransaction.Commit();
                            Copy.reset();

                            if (selectedEntity == null)
                            {
                                sales.Remove(sale);
                            }

                            // sale is cleared before reset, which also puts both item combos back
                            // on the loan list.
                            sale = null;
                            reset();

                            if (_amount != 0)
                            {
                                MessageBox.Show("Le retour a été effectué.\nLe bénéficiaire a bien été remboursé.", "Information");
                            }
                        }
                        catch
                        {
                            // Undoes the quantity subtraction made before the transactions opened.
                            sale.quantity += Int32.Parse(textBoxQuantity.Text);
                            MessageBox.Show("Une erreur est survenue lors du crédit du porte-monnaie.\nLe retour n'a pas pu être pris en compte.", "Information");
                        }
                        finally
                        {
                            // Disposing rolls back whichever transaction was not committed.
                            sqLiteTransaction.Dispose();
                            mySqlTransaction?.Dispose();
                        }
                    }
                    else
                    {
                        // With a zero amount only the SQLite transaction is used.
                        sale.Save(sqLiteTransaction);

                        MessageBox.Show("Le retour a été effectué.", "Information");

                        sqLiteTransaction.Commit();
                        Copy.reset();

                        if (selectedEntity == null)
                        {
                            sales.Remove(sale);
                        }

                        sale = null;
                        reset();
                    }
                }
                catch
                {
                    // Reached when the amount cannot be parsed or the zero-amount save fails; the
                    // quantity is restored here as well.
                    sale.quantity += Int32.Parse(textBoxQuantity.Text);
                    MessageBox.Show("Une erreur est survenue.\nLe retour n'a pas pu être pris en compte.", "Information");
                }
            }
            else
            {
                // Neither a loan nor a sale is selected.
                MessageBox.Show("Merci de sélectionner un article pour procéder à un retour.", "Information");
            }

            // A window opened on an entity closes here whenever no branch returned early,
            // including after a reported error; hasChanges is set to true in every such case.
            if (selectedEntity != null)
            {
                hasChanges = true;
                this.Close();
            }
        }

        /// <summary>
        /// Closes without setting hasChanges.
        /// </summary>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Row placement restarts at 13; without this, every refresh that adds the complement row
        /// would push it one row lower.
        /// </summary>
        private void buttonSearch_Click(object sender, RoutedEventArgs e)
        {
            firstRowNext = 13;
            refresh();
        }

        /// <summary>
        /// The selection is cleared first, so refresh then only hides the conditional fields.
        /// </summary>
        private void buttonReset_Click(object sender, RoutedEventArgs e)
        {
            firstRowNext = 13;
            reset();
            refresh();
        }

        /// <summary>
        /// Hides every conditional field, forgets a refused penalty, and then shows the fields for
        /// the current loan or sale.
        /// For a loan it recomputes the amount and the late text. Nothing is filled in when no
        /// beneficiary is selected.
        /// </summary>
        private void refresh()
        {
            labelQuantity.Visibility = Visibility.Hidden;
            textBoxQuantity.Visibility = Visibility.Hidden;
            labelAmount.Visibility = Visibility.Hidden;
            textBoxAmount.Visibility = Visibility.Hidden;
            labelComplement.Visibility = Visibility.Hidden;
            textBoxComplement.Visibility = Visibility.Hidden;
            labelCautionCheck.Visibility = Visibility.Hidden;
            textBoxCautionCheck.Visibility = Visibility.Hidden;
            StackPanelCaution.Visibility = Visibility.Hidden;
            labelLate.Visibility = Visibility.Hidden;
            textBoxLate.Visibility = Visibility.Hidden;
            textBoxCommentLate.Visibility = Visibility.Hidden;
            comboBoxLateReason.Visibility = Visibility.Hidden;
            labelLateReason.Visibility = Visibility.Hidden;
            labelCommentLate.Visibility = Visibility.Hidden;

            // comboBoxCopy is re-enabled on every refresh, even after a bar code choice disabled
            // it.
            comboBoxCopy.IsEnabled = true;
            textBoxCommentLate.Text = "";
            comboBoxLateReason.SelectedIndex = -1;
            resWindowPenal = false;

            // The sale inputs start empty each time, and the validation rejects empty values.
            textBoxAmount.Text = "";
            textBoxQuantity.Text = "";

            if (selectedBeneficiairy != null)
            {
                if (loaning != null)
                {
                    List<Loaning> lngs = this.loanings;
                    // Only the selected beneficiary's open loans.
                    lngs = lngs.Where(l => l.tenant.Equals(selectedBeneficiairy)).ToList();

                    // The bar code list is narrowed only when the beneficiary has several loans;
                    // with one loan it keeps its previous items.
                    if (lngs.Count > 1)
                    {
                        comboBoxBarCodeSearch.ItemsSource = lngs.OrderBy(c => c.copy.bareCode).ToList();
                    }

                    // Fills amount and the three display texts used just below.
                    CalculateMontantComplement();

                    // The beneficiary is realigned with the loan's tenant in case another
                    // beneficiary was picked in the combo.
                    selectedBeneficiairy = loaning.tenant;

                    comboBoxBeneficiarySearch.SelectedValue = selectedBeneficiairy;
                    comboBoxCopy.SelectedValue = loaning;
                    comboBoxBarCodeSearch.SelectedValue = loaning;
                    textBoxBeneficiary.Text = selectedBeneficiairy.ToString();
                    textBoxCategory.Text = loaning.CategoryCopyView;

                    // The complement row appears only for a non-zero amount, at the next free row.
                    if (amount != 0)
                    {
                        labelComplement.Visibility = Visibility.Visible;
                        textBoxComplement.Visibility = Visibility.Visible;

                        Grid.SetRow(labelComplement, firstRowNext);
                        Grid.SetRow(textBoxComplement, firstRowNext++);
                    }
                    else
                    {
                        labelComplement.Visibility = Visibility.Hidden;
                        textBoxComplement.Visibility = Visibility.Hidden ;
                    }

                    // When the loan is due today or later, the late reason and comment fields stay
                    // hidden and are cleared.
                    if (loaning.endDate >= DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd")))
                    {
                        textBoxCommentLate.Visibility = Visibility.Hidden;
                        comboBoxLateReason.Visibility = Visibility.Hidden;
                        labelLateReason.Visibility = Visibility.Hidden;
                        labelCommentLate.Visibility = Visibility.Hidden;
                        textBoxCommentLate.Text = "";
                        comboBoxLateReason.SelectedIndex = -1;
                    }

                    textBoxComment.Text = loaning.comment;
                    textBoxLabel.Text = loaning.NameCopy;
                    textBoxLate.Text = textLate;
                    textBoxComplement.Text = textComplement;
                    labelComplement.Content = textLabelComplement;

                    // The first deposit cheque's number is shown when the loan has any cheque;
                    // otherwise the box is empty.
                    if (session.depositCheck.value == "1")
                    {
                        textBoxCautionCheck.Text = loaning.loaningChecks.Count > 0 ? loaning.loaningChecks[0].number.ToString() : "";
                        labelCautionCheck.Visibility = Visibility.Visible;
                        textBoxCautionCheck.Visibility = Visibility.Visible;
                        StackPanelCaution.Visibility = Visibility.Visible;
                    }

                    labelLate.Visibility = Visibility.Visible;
                    textBoxLate.Visibility = Visibility.Visible;

                    labelQuantity.Visibility = Visibility.Hidden;
                    textBoxQuantity.Visibility = Visibility.Hidden;
                    labelAmount.Visibility = Visibility.Hidden;
                    textBoxAmount.Visibility = Visibility.Hidden;
                }
                else if (sale != null)
                {
                    List<Sale> beneficiairySales = this.sales;
                    // Only the beneficiary's sales that still have some quantity left to return.
                    beneficiairySales = beneficiairySales.Where(l => l.buyer.Equals(selectedBeneficiairy) && l.quantity > 0).ToList();

                    if (beneficiairySales.Count > 1)
                    {
                        comboBoxBarCodeSearch.ItemsSource = beneficiairySales.OrderBy(c => c.copy.bareCode).ToList();
                    }

                    selectedBeneficiairy = sale.buyer;

                    comboBoxBeneficiarySearch.SelectedValue = selectedBeneficiairy;
                    comboBoxCopy.SelectedValue = sale;
                    comboBoxBarCodeSearch.SelectedValue = sale;
                    textBoxBeneficiary.Text = selectedBeneficiairy.ToString();
                    textBoxCategory.Text = sale.CategoryCopyView;
                    textBoxComment.Text = sale.comment;
                    textBoxLabel.Text = sale.NameCopy;

                    // For a sale, the quantity and amount inputs are shown and every loan-only
                    // field is hidden.
                    labelQuantity.Visibility = Visibility.Visible;
                    textBoxQuantity.Visibility = Visibility.Visible;
                    labelAmount.Visibility = Visibility.Visible;
                    textBoxAmount.Visibility = Visibility.Visible;

                    labelLateReason.Visibility = Visibility.Hidden;
                    comboBoxLateReason.Visibility = Visibility.Hidden;
                    labelCommentLate.Visibility = Visibility.Hidden;
                    textBoxCommentLate.Visibility = Visibility.Hidden;
                    labelCautionCheck.Visibility = Visibility.Hidden;
                    textBoxCautionCheck.Visibility = Visibility.Hidden;
                    labelLate.Visibility = Visibility.Hidden;
                    textBoxLate.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Puts the window back into search mode. It removes the current item and beneficiary,
        /// clears all inputs, enables the search combos and makes both item combos list every loan
        /// in loanings.
        /// </summary>
        private void reset()
        {
            resWindowPenal = false;
            selectedBeneficiairy = null;
            loaning = null;
            sale = null;

            comboBoxBeneficiarySearch.IsEnabled = true;
            comboBoxBarCodeSearch.IsEnabled = true;
            checkBoxCautionCheck.IsEnabled = true;

            textBoxCategory.Text = "";
            textBoxBeneficiary.Text = "";
            textBoxCautionCheck.Text = "";
            textBoxComment.Text = "";
            textBoxCommentLate.Text = "";
            textBoxComplement.Text = "";
            textBoxEtat.Text = "";
            textBoxLabel.Text = "";
            textBoxLate.Text = "";
            textBoxQuantity.Text = "";
            textBoxAmount.Text = "";

            comboBoxBeneficiarySearch.SelectedIndex = -1;
            comboBoxBarCodeSearch.SelectedIndex = -1;
            comboBoxCopy.SelectedIndex = -1;
            comboBoxLateReason.SelectedIndex = -1;

            // The item combos go back to the full loan list; sales are not restored here.
            comboBoxBarCodeSearch.ItemsSource = loanings.OrderBy(c => c.copy.bareCode).ToList();
            comboBoxCopy.ItemsSource = loanings.OrderBy(c => c.copy.reference.name).ToList();

            // Items.Refresh makes the combos redraw after their contents changed.
            comboBoxBarCodeSearch.Items.Refresh();
            comboBoxBeneficiarySearch.Items.Refresh();
            comboBoxLateReason.Items.Refresh();
        }

        /// <summary>
        /// Narrows the item combos to the chosen beneficiary's loans or sales, depending on which
        /// kind of item is current, then calls refresh. Clearing the combo resets the whole form.
        /// </summary>
        private void comboBoxBeneficiarySearch_LostFocus(object sender, RoutedEventArgs e)
        {
            if (((ComboBox)sender).SelectedIndex != -1)
            {
                selectedBeneficiairy = (Beneficiairy)((ComboBox)sender).SelectedItem;
                // Nothing is narrowed when neither a loan nor a sale is current; refresh then only
                // hides fields.
                if (loaning != null)
                {
                    List<Loaning> lngs = this.loanings.Where(l => l.tenant.Equals(selectedBeneficiairy)).ToList();
                    comboBoxBarCodeSearch.ItemsSource = lngs.OrderBy(c => c.copy.bareCode).ToList();
                    comboBoxBarCodeSearch.Items.Refresh();

                    comboBoxCopy.ItemsSource = lngs.OrderBy(c => c.copy.reference.name).ToList();
                    comboBoxCopy.Items.Refresh();

                    // A beneficiary with exactly one loan gets that loan selected automatically;
                    // with several, the current loan is kept until another is picked.
                    if (lngs.Count == 1)
                        loaning = lngs[0];
                }
                else if (sale != null)
                {
                    // Unlike refresh, this list also keeps sales whose quantity is zero.
                    List<Sale> beneficiairySales = this.sales.Where(l => l.buyer.Equals(selectedBeneficiairy)).ToList();
                    comboBoxBarCodeSearch.ItemsSource = beneficiairySales.OrderBy(c => c.copy.bareCode).ToList();
                    comboBoxBarCodeSearch.Items.Refresh();

                    comboBoxCopy.ItemsSource = beneficiairySales.OrderBy(c => c.copy.reference.name).ToList();
                    comboBoxCopy.Items.Refresh();

                    if (beneficiairySales.Count == 1)
                        sale = beneficiairySales[0];
                }

                refresh();
            }
            else
            {
                reset();
            }
        }

        /// <summary>
        /// Makes the item picked by bar code the current loan or sale, shows it in the copy combo
        /// and locks the beneficiary and copy combos. No fields are filled until refresh runs from
        /// the search button or a scan.
        /// </summary>
        private void comboBoxBarCodeSearch_LostFocus(object sender, RoutedEventArgs e)
        {
            if (((ComboBox)sender).SelectedIndex != -1)
            {
                if (((ComboBox)sender).SelectedItem is Loaning)
                {
                    // A penalty refused for another loan does not carry over to this one.
                    resWindowPenal = resWindowPenal && ((ComboBox)sender).SelectedItem.Equals(loaning);
                    loaning = (Loaning)((ComboBox)sender).SelectedItem;
                    selectedBeneficiairy = loaning.tenant;

                    comboBoxCopy.SelectedItem = loaning;
                }
                else if (((ComboBox)sender).SelectedItem is Sale)
                {
                    sale = (Sale)((ComboBox)sender).SelectedItem;
                    selectedBeneficiairy = sale.buyer;

                    comboBoxCopy.SelectedItem = sale;
                }
                else
                {
                    // Any other item clears the current selection.
                    loaning = null;
                    sale = null;
                    selectedBeneficiairy = null;
                    comboBoxCopy.SelectedItem = null;
                }


                comboBoxBeneficiarySearch.IsEnabled = false;
                comboBoxCopy.IsEnabled = false;
                comboBoxBeneficiarySearch.SelectedItem = selectedBeneficiairy;

            }
            else
            {
                // An empty bar code clears the loan and unlocks the other two combos; sale is left
                // as it was.
                loaning = null;
                comboBoxCopy.IsEnabled = true;
                comboBoxBeneficiarySearch.IsEnabled = true;
            }
        }

        /// <summary>
        /// Works like the bar code handler, but it also clears the other kind of item and only
        /// locks the beneficiary combo.
        /// </summary>
        private void comboBoxCopy_LostFocus(object sender, RoutedEventArgs e)
        {
            if (((ComboBox)sender).SelectedIndex != -1)
            {
                if (((ComboBox)sender).SelectedItem is Loaning)
                {
                    // As in the bar code combo, a refused penalty is kept only when the same loan
                    // is picked again.
                    resWindowPenal = resWindowPenal && ((ComboBox)sender).SelectedItem.Equals(loaning);
                    loaning = (Loaning)((ComboBox)sender).SelectedItem;
                    sale = null;
                    selectedBeneficiairy = loaning.tenant;
                }
                else if (((ComboBox)sender).SelectedItem is Sale)
                {
                    loaning = null;
                    sale = (Sale)((ComboBox)sender).SelectedItem;
                    selectedBeneficiairy = sale.buyer;
                }
                else
                {
                    loaning = null;
                    sale = null;
                    selectedBeneficiairy = null;
                }

                comboBoxBeneficiarySearch.IsEnabled = false;

                comboBoxBeneficiarySearch.SelectedItem = selectedBeneficiairy;
            }
            else
            {
                loaning = null;
                sale = null;
                comboBoxBeneficiarySearch.IsEnabled = true;
            }
        }

        /// <summary>
        /// Prices the return of the current loan and builds textLate, textLabelComplement and
        /// textComplement. It counts whole days from the due date and from the start date to today,
        /// picks the unit whose texts read per day ("1"), week ("2"), month ("3") or cycle ("4"),
        /// and sets amount to a charge when late or a refund when early. loaning must be non-null.
        /// </summary>
        private void CalculateMontantComplement()
        {
            DateTime now = DateTime.Now;
            // Today's date without the time of day, so the subtractions below give whole days:
            // endDate on the 10th and now on the 12th at 15:00 give late = 2.
            DateTime dateNow = DateTime.Parse(now.ToString("yyyy-MM-dd"));
            var dateDiff = dateNow - loaning.endDate;

            // amount starts at zero, so a free loan, a return on the due date or an unmatched unit
            // leave it at zero.
            this.amount = 0;

            int late = dateDiff.Days;
            dateDiff = dateNow - loaning.startDate;
            // now_start is 0 when the loan is returned on its start day, which leads to a refund
            // of the whole paid duration.
            int now_start = dateDiff.Days;

            int nb = 0;
            int nbday = 0;

            // This local shadows the field of the same name; the field is only set by
            // buttonValid_Click.
            bool isLate = false;

            // A late return is charged in the penalty's unit; an early one is refunded in the
            // loan's own unit, the one its price was paid in.
            string durationTypeId = late > 0 ? loaning.copy.reference.medium.penaltyDurationType.Id : loaning.copy.reference.medium.durationType.Id;

            isLate = (late > 0 && loaning.endDate < dateNow);
            // nbday is the size of the gap in either direction: late = -4 and late = 4 both give
            // 4.
            nbday = System.Math.Abs(late);

            if (isLate)
            {
                this.textLate = "Oui\n";
            }
            else
            {
                this.textLate = "Non\n";
            }

            // A penalty amount of -1 falls back to the loan's duration price. A late loan with
            // penaltyAmount 0.5 uses 0.5; with -1 it uses durationPrice.
            double _price = (isLate && loaning.copy.reference.medium.penaltyAmount != -1) ? loaning.copy.reference.medium.penaltyAmount : loaning.durationPrice;

            this.textComplement = "";

            // A free loan returned on time or early gets no refund and amount stays 0; a late free
            // loan is still charged.
            if (!isLate && loaning.freeLoaningReason != null && loaning.freeLoaningReason.Id != "-1")
            {
                this.textLate += "Article prêté gratuitement\n";
                return;
            }

            this.textComplement = "";
            switch (durationTypeId)
            {
                case "4":
                    // An early return refunds each whole cycle not yet begun: one per cycle day
                    // (startDay or endDay) from today included to endDate excluded.
                    int unusedCycles = Enumerable.Range(0, System.Math.Max(0, -late)).Count(d => (int)dateNow.AddDays(d).DayOfWeek == loaning.copy.reference.medium.startDay || (int)dateNow.AddDays(d).DayOfWeek == loaning.copy.reference.medium.endDay);
                    // When startDay equals endDay, each cycle is counted as 7 days.
                    if (loaning.copy.reference.medium.startDay == loaning.copy.reference.medium.endDay)
                    {
                        nb = 7;
                        if (isLate)
                        {
                            // Late cycles round up. late = 8 gives 2 cycles and late = 7 gives 1,
                            // so at 1.5 € per cycle a loan 8 days late costs 3 €.
                            var lateCycles = (int)System.Math.Ceiling((double)late / (double)nb);
                            this.amount = System.Math.Abs(lateCycles * _price);
                            this.textLate += _price + " € par cycle\n" + lateCycles + " cycle" + (lateCycles > 1 ? "s" : "") + " de retard\n";
                            this.textLabelComplement = "Montant complémentaire";
                            this.textComplement = _price + " € x " + lateCycles + " cycle = " + this.amount + " €";
                        }
                        else if (now_start != 0)
                        {
                            // A loan returned on its due date after its start day (late = 0)
                            // leaves amount at 0.
                            if (late < 0)
                            {
                                // The test is only true when _price is above 0.
                                if (System.Math.Round(System.Math.Abs((double)late / (double)nb), 3) * _price > 0)
                                {
                                    // For example, with today a Monday, startDay and endDay both
                                    // Monday, and endDate 14 days ahead, the range covers two
                                    // Mondays, so 2 cycles are refunded.
                                    int autoremboursement = unusedCycles;
                                    this.amount = System.Math.Abs(autoremboursement * _price);
                                    this.textLate += _price + " € par cycle\n" + autoremboursement + " cycle" + (autoremboursement > 1 ? "s" : "") + " d'avance\n";
                                    this.textLabelComplement = "Montant à rendre ";
                                    this.textComplement = _price + " € x " + autoremboursement + " cycles = " + this.amount + " €";
                                }
                            }
                        }
                        else
                        {
                            // A loan returned on its start day gets the whole paid duration,
                            // durationNumber × price, refunded.
                            this.amount = System.Math.Abs(loaning.durationNumber * _price);
                            this.textLate += "Retour le jour même\n";
                            this.textLabelComplement = "Montant à rendre";
                            this.textComplement = System.Math.Abs(this.amount) + " €";
                        }
                    }
                    else
                    {
                        // When startDay and endDay differ, two cycles are counted for each full
                        // week of the gap. For example, late = 15 starts at 2 × 2 = 4, and because
                        // 15 % 7 = 1 one or two more cycles are added below. The number added
                        // depends on whether today falls inside the startDay to endDay window,
                        // counted forward across the weekend.
                        int dim_ven = (int)(2 * System.Math.Truncate((double)late / 7.0));
                        // sinceStart counts the days forward from startDay to today: startDay
                        // Friday (5) and today Saturday (6) give 1, and today Friday gives 0.
                        int sinceStart = ((int)System.DateTime.Now.DayOfWeek - (int)loaning.copy.reference.medium.startDay + 7) % 7;
                        // The window length is the forward distance from startDay to endDay.
                        // Friday to Sunday (0) gives (0 - 5 + 7) % 7 = 2, so Saturday and Sunday
                        // are inside and Friday is not.
                        bool todayInWindow = sinceStart > 0 && sinceStart <= ((int)loaning.copy.reference.medium.endDay - (int)loaning.copy.reference.medium.startDay + 7) % 7;
                        // nb is only used in the refund test below and may be negative, for
                        // example -5 for Friday to Sunday; that test uses the absolute value of
                        // the ratio.
                        nb = (int)loaning.copy.reference.medium.endDay - (int)loaning.copy.reference.medium.startDay;

                        // Worked case: startDay Friday, endDay Sunday, endDate a Friday and late =
                        // 15, so today is a Saturday inside the window. The due day equals
                        // startDay, so 1 is added and 5 cycles are charged.
                        if (late % 7 > 0)
                        {
                            if (loaning.copy.reference.medium.startDay == (int)loaning.endDate.DayOfWeek)
                            {
                                if (todayInWindow)
                                {
                                    dim_ven += 1;
                                }
                                else
                                {
                                    dim_ven += 2;
                                }
                            }
                            else if (todayInWindow)
                            {
                                dim_ven += 2;
                            }
                            else
                            {
                                dim_ven += 1;
                            }
                        }

                        // Only the late branch uses dim_ven; early refunds use unusedCycles
                        // instead.
                        int cycle;
                        if (isLate)
                        {
                            cycle = System.Math.Abs(dim_ven);

                            this.amount = System.Math.Abs(dim_ven * _price);
                            this.textLate += System.Math.Abs(_price) + " € par cycle\n" + cycle + " cycle" + (cycle > 1 ? "s" : "") + " de retard\n";
                            this.textLabelComplement = "Montant\ncomplémentaire ";
                            this.textComplement = _price + " € x " + cycle + " cycles = " + this.amount + " €";
                        }
                        else if (now_start != 0)
                        {
                            if (late < 0)
                            {
                                if (System.Math.Round(System.Math.Abs((double)late / (double)nb), 3) * _price > 0)
                                {
                                    this.amount = System.Math.Abs(unusedCycles * _price);
                                    this.textLate += System.Math.Abs(_price) + " € par cycle\n";
                                    cycle = unusedCycles;
                                    this.textLate += cycle + " cycle" + (cycle > 1 ? "s" : "") + " d'avance\n";
                                    this.textLabelComplement = "Montant à rendre ";
                                    this.textComplement = _price + " € x " + cycle + " cycles = " + this.amount + " €";
                                }
                            }
                        }
                        else
                        {
                            this.amount = System.Math.Abs(loaning.durationNumber * _price);
                            this.textLate += "Retour le jour même\n";
                            this.textLabelComplement = "Montant à rendre ";
                            this.textComplement = System.Math.Abs(this.amount) + " €";
                        }
                    }
                    break;

                case "3":
                    // The months are whole calendar months between endDate and today. For example,
                    // endDate 15 Jan and today 14 Mar give 2 - 1 = 1 month late; endDate 17 Mar
                    // and today 16 Feb give -1 month, which Abs turns into a positive refund.
                    int desired_late = (dateNow.Year - loaning.endDate.Year) * 12 + (dateNow.Month - loaning.endDate.Month) + (late < 0 ? (dateNow.Day > loaning.endDate.Day ? 1 : 0) : (dateNow.Day >= loaning.endDate.Day ? 0 : -1));

                    // A loan late by less than a whole month costs nothing: endDate 15 Jan and
                    // today 20 Jan give 0 months and amount 0.
                    if (isLate)
                    {
                        this.textLate += System.Math.Abs(_price) + " € par mois\n";
                        this.textLate += desired_late + " mois de retard\n";
                        this.textLabelComplement = "Montant\ncomplémentaire ";
                        this.amount = System.Math.Abs(_price * desired_late);
                        this.textComplement = System.Math.Abs(_price) + " € x " + System.Math.Abs(desired_late) + " mois = " + System.Math.Abs(this.amount) + " €";
                    }
                    else if (late < 0 && (now_start > 0))
                    {
                        this.textLate += System.Math.Abs(_price) + " € par mois\n";
                        this.textLate += System.Math.Abs(desired_late) + " mois d'avance\n";
                        this.textLabelComplement = "Montant à rendre ";
                        this.amount = System.Math.Abs(_price * desired_late);
                        this.textComplement = System.Math.Abs(_price) + " € x " + System.Math.Abs(desired_late) + " mois = " + System.Math.Abs(this.amount) + " €";
                    }
                    break;

                case "2":
                    // Only whole weeks count, rounded down: 10 days give 1 week and 6 days give 0,
                    // so a loan 6 days late is not charged.
                    int nweeks = nbday / 7;

                    if (isLate)
                    {
                        this.textLate += System.Math.Abs(_price) + " € par semaine\n";
                        this.textLate += nweeks + " semaine" + (nweeks > 1 ? "s" : "") + " de retard\n";
                        this.textLabelComplement = "Montant\ncomplémentaire ";
                        this.amount = System.Math.Abs(_price * nweeks);
                        this.textComplement = System.Math.Abs(_price) + " € x " + System.Math.Abs(nweeks) + " semaines = " + System.Math.Abs(this.amount) + " €";
                    }
                    else if (late < 0 && (now_start > 0))
                    {
                        this.textLate += System.Math.Abs(_price) + " € par semaine\n";
                        this.textLate += nweeks + " semaine" + (nweeks > 1 ? "s" : "") + " d'avance\n";
                        this.textLabelComplement = "Montant à rendre ";
                        this.amount = System.Math.Abs(_price * nweeks);
                        this.textComplement = System.Math.Abs(_price) + " € x " + System.Math.Abs(nweeks) + " semaines = " + System.Math.Abs(this.amount) + " €";
                    }
                    break;

                case "1":
                    // The daily price is multiplied by the day count: 3 days late at 0.2 € give
                    // 0.6 €.
                    if (isLate)
                    {
                        this.textLate += System.Math.Abs(_price) + " € par jour\n";
                        this.textLate += nbday + " jour" + (nbday > 1 ? "s" : "") + " de retard\n";
                        this.textLabelComplement = "Montant\ncomplémentaire ";
                        this.amount = System.Math.Abs(_price * nbday);
                        this.textComplement = System.Math.Abs(_price) + " € x " + System.Math.Abs(nbday) + " jours = " + System.Math.Abs(this.amount) + " €";
                    }
                    else if (late < 0 && (now_start > 0))
                    {
                        this.textLate += System.Math.Abs(_price) + " € par jour\n";
                        this.textLate += nbday + " jour" + (nbday > 1 ? "s" : "") + " d'avance\n";
                        this.textLabelComplement = "Montant à rendre ";
                        this.amount = System.Math.Abs(_price * nbday);
                        this.textComplement = System.Math.Abs(_price) + " € x " + System.Math.Abs(nbday) + " jours = " + System.Math.Abs(this.amount) + " €";
                    }
                    break;
            }

            // For units "1" to "3", a return on the start day replaces whatever the switch
            // produced with the full refund durationNumber × price; unit "4" handles this case
            // inside its own branches.
            if (now_start == 0)
            {
                if (durationTypeId == "3" || durationTypeId == "2" || durationTypeId == "1")
                {
                    this.amount = loaning.durationNumber * _price;
                    this.textLate += "Retour le jour même\n";
                    this.textLabelComplement = "Montant à rendre ";
                    this.textComplement = System.Math.Abs(this.amount) + " €";
                }
            }
        }
        #endregion

        #region actions
        /// <summary>
        /// When the scan reader reports a finished scan and the bar code combo has a selection,
        /// that item becomes the current loan or sale and the form is redrawn from row 13.
        /// </summary>
        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            scanReader.analyzerBarCode(sender, this.comboBoxBarCodeSearch, e.Key);
            if (scanReader.bareCodeScanEnd && comboBoxBarCodeSearch.SelectedItem != null)
            {
                scanReader.bareCodeScanEnd = false;

                if (comboBoxBarCodeSearch.SelectedItem is Loaning)
                {
                    loaning = (Loaning)comboBoxBarCodeSearch.SelectedItem;
                    sale = null;
                }
                else if (comboBoxBarCodeSearch.SelectedItem is Sale)
                {
                    loaning = null;
                    sale = (Sale)comboBoxBarCodeSearch.SelectedItem;
                }
                else
                {
                    loaning = null;
                    sale = null;
                }

                firstRowNext = 13;
                refresh();
            }
        }

        /// <summary>
        /// Feeds each key to the scan reader without acting on a finished scan; Window_PreviewKeyUp
        /// and the bar code combo's own handler do that.
        /// </summary>
        private void All_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            scanReader.analyzerBarCode(sender, this.comboBoxBarCodeSearch, e.Key);
        }

        /// <summary>
        /// Does the same as Window_PreviewKeyUp for key presses inside the bar code combo.
        /// </summary>
        private void comboBoxBarCodeSearch_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            scanReader.analyzerBarCode(sender, this.comboBoxBarCodeSearch, e.Key);
            if (scanReader.bareCodeScanEnd && comboBoxBarCodeSearch.SelectedItem != null)
            {
                // The end-of-scan flag is cleared here so the next key press does not trigger the
                // same selection again.
                scanReader.bareCodeScanEnd = false;

                if (comboBoxBarCodeSearch.SelectedItem is Loaning)
                {
                    loaning = (Loaning)comboBoxBarCodeSearch.SelectedItem;
                    sale = null;
                }
                else if (comboBoxBarCodeSearch.SelectedItem is Sale)
                {
                    loaning = null;
                    sale = (Sale)comboBoxBarCodeSearch.SelectedItem;
                }
                else
                {
                    loaning = null;
                    sale = null;
                }

                firstRowNext = 13;
                refresh();
            }
        }

        /// <summary>
        /// Caps the quantity at what the sale still holds: with a quantity of 2, typing 5 shows a
        /// message and puts 2 back. Non-numeric text is left for the validation to reject.
        /// </summary>
        private void textBoxQuantity_LostFocus(object sender, RoutedEventArgs e)
        {
            int number;
            if (this.sale is Sale && Int32.TryParse(this.textBoxQuantity.Text, out number) && number > sale.quantity)
            {
                MessageBox.Show("La quantité rendue ne peut excéder " + sale.quantity + " élément" + (sale.quantity > 1 ? "s" : "") + ".", "Erreur");
                this.textBoxQuantity.Text = sale.quantity.ToString();
            }
        }

        /// <summary>
        /// Caps the refund at price × quantity: price 4.5 and quantity 2 cap it at 9. The check
        /// uses the current quantity, before any return lowers it.
        /// </summary>
        private void textBoxAmount_LostFocus(object sender, RoutedEventArgs e)
        {
            double number;
            if (this.sale is Sale && Double.TryParse(this.textBoxAmount.Text, out number) && number > sale.price * sale.quantity)
            {
                MessageBox.Show("Le montant recrédité ne peut excéder " + sale.price * sale.quantity + " €.", "Erreur");
                this.textBoxAmount.Text = (sale.price * sale.quantity).ToString();
            }
        }
        #endregion
    }
}
