/*
 * Lists the library's rental loans in a grid, filters them, and lets staff cancel a loan or a
 * return and export the grid to Excel. The window first loads only ongoing loans into an in-memory
 * cache. Ticking the ended or cancelled check box for the first time appends those loans from the
 * database. The filter controls only store their values in fields, and nothing changes on screen
 * until refreshData runs it over the cache, from Search, Reset, an edited reference or a
 * successful cancellation. Selecting a row enables the action buttons that the user's rights and
 * the loan's state allow.
 */
using FontAwesome.WPF;
using Microsoft.Win32;
using Mediatheque.Entity;
using Mediatheque.Entity.ConnectionSQL;
using Mediatheque.Tools;
using static Mediatheque.Tools.PdfGenerator;
using Mediatheque.Windows.Parameters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MySql.Data.MySqlClient;

namespace Mediatheque.Windows.LoaningSale
{
	/// <summary>
	/// Logique d'interaction pour LoaningsList.xaml
	/// </summary>
	public partial class LoaningsList : Window
	{
		/// <summary>
		/// Cache of every loan fetched so far; refreshData filters it, and the check box handlers
		/// and cancel handlers add to it or replace entries in it.
		/// </summary>
		private List<Loaning> loanings = new List<Loaning>();
		private List<Copy> copies = new List<Copy>();
		private List<Reference> references = new List<Reference>();

		/// <summary>
		/// Make each extra query for ended or cancelled loans run at most once, so re-ticking a box
		/// never appends the same rows twice.
		/// </summary>
		private bool firstLoadEndLoaning = false;
		private bool firstLoadCancelLoaning = false;


		/// <summary>
		/// Lateness filter set by RadioButton_Click: 0 keeps all loans, 1 keeps on-time loans and 2
		/// keeps late ones.
		/// </summary>
		private int allDelay = 0;
		/// <summary>
		/// Status check box states; refreshData combines the three flags to choose its status
		/// filter.
		/// </summary>
		private bool cancelLoaning = false;
		private bool endLoaning = false;
		private bool nowLoaning = true;

		/// <summary>
		/// Null means no filter; the LostFocus handlers set these fields, and Reset clears them.
		/// </summary>
		private Category categorySelect = null;
		private Medium mediumSelect = null;
		private Copy copySelected = null;
		private Reference refSelected = null;

		/// <summary>
		/// DateTime(1,1,1) marks an unset bound; the date handlers and Reset write it back whenever
		/// a picker is cleared.
		/// </summary>
		private DateTime startDate = new DateTime(1, 1, 1);
		private DateTime endDate = new DateTime(1, 1, 1);

		public LoaningsList()
		{
			this.InitializeComponent();

			Mediatheque.Tools.Background.setIcon(this);
			Mediatheque.Tools.Background.setTitle(this);
			InitializeInterface();
		}

		private void InitializeInterface()
		{
            loanings = Loaning.GetAll("return_date = '" + Loaning.defaultReturnDate.ToString("yyyy-MM-dd") + "'"); //retourne toutes les locations non terminées
			List<Beneficiairy> beneficiairies = Beneficiairy.GetAll().OrderBy(x => x.lastname).ToList();
			beneficiairies.Insert(0, new Beneficiairy() { lastname = "Aucun" });
			beneficiairiesAutoComplete.Provider = new Mediatheque.AutoComplete.BeneficiairiesSuggestionProvider();
			beneficiairiesAutoComplete.SelectedItem = "";

			copies = Copy.GetAll();
			// Only copies whose reference has type "Location" can be chosen; the "Aucun" item goes
			// first so it appears at the top after sorting.
			copies = copies.Where(c => c.reference.type == "Location").OrderBy(x => x.bareCode).ToList();

			copies.Insert(0, new Copy() { reference = new Reference() { name = "Aucun" }, bareCode = "Aucun" });
			comboBoxBarCode.ItemsSource = copies;

			references = Reference.GetAll("", "");
			// Same restriction and placeholder for references, sorted by name.
			references = references.Where(r => r.type == "Location").OrderBy(x => x.name).ToList();

			references.Insert(0, new Reference() { name = "Aucun" });
			comboBoxRef.ItemsSource = references;

			List<Category> categories = Category.GetAll().OrderBy(x => x.name).ToList();
			categories.Insert(0, new Category() { Name = "Aucune" });
			comboBoxCategory.ItemsSource = categories;

			List<Medium> mediums = Medium.GetAll().OrderBy(x => x.name).ToList();
			mediums.Insert(0, new Medium() { Name = "Aucun" });
			comboBoxMedium.ItemsSource = mediums;

			// This initial ordering is soon replaced, because refreshData below rebinds the grid
			// sorted by reference name.
			LoaningList.ItemsSource = loanings.OrderBy(x => x.ReferenceCopy).ToList();

            checkBoxLoaningNow.IsChecked = true;

			refreshData();
			refreshAnimation.Visibility = Visibility.Hidden;
			refreshAnimation.Spin = false;
		}

		/// <summary>
		/// Applies every stored filter in sequence to the cached loans, then rebinds the grid. Each
		/// step builds a new list with Where/ToList, so the cache is never changed here. The
		/// spinner is shown at the start and hidden at the end, but the filtering runs on the UI
		/// thread.
		/// </summary>
		public void refreshData()
		{
			refreshAnimation.Visibility = Visibility.Visible;
            refreshAnimation.Spin = true;

			List<Loaning> selectedLoanings = loanings;

			// Start bound is inclusive: a loan that starts on the chosen day D is kept, and a loan
			// that starts on D-1 is dropped.
			if (startDate != new DateTime(1,1,1))
            {
                selectedLoanings = selectedLoanings.Where(l => l.startDate >= startDate).ToList<Loaning>();
			}
			if (endDate != new DateTime(1, 1, 1))
			{
				// endDate comes from a DatePicker at midnight, and loan start dates have no time
				// part, so loans started on the chosen end day are kept.
				selectedLoanings = selectedLoanings.Where(l => l.startDate <= endDate).ToList<Loaning>();
			}
            // Narrows by whatever the beneficiary auto-complete box currently holds, using
            // Loaning's helper.
            selectedLoanings = Loaning.GetAutoCompleteRestrictions(beneficiairiesAutoComplete, selectedLoanings);

            if (categorySelect != null)
            {
                selectedLoanings = selectedLoanings.Where(l => categorySelect.Equals(l.copy.reference.category)).ToList<Loaning>();
            }
            if (mediumSelect != null)
            {
                selectedLoanings = selectedLoanings.Where(l => l.copy.reference.medium.Equals(mediumSelect)).ToList<Loaning>();
            }
            // 1 keeps loans returned on or before their end date, 2 keeps late ones. An ongoing
            // loan has the 0001-01-01 return date and is late once its end date is before today.
            if (allDelay == 1)
            {
                selectedLoanings = selectedLoanings.Where(l => l.endDate >= (l.returnDate == Loaning.defaultReturnDate ? DateTime.Today : l.returnDate)).ToList<Loaning>();
            }
            else if (allDelay == 2)
            {
                selectedLoanings = selectedLoanings.Where(l => l.endDate < (l.returnDate == Loaning.defaultReturnDate ? DateTime.Today : l.returnDate)).ToList<Loaning>();
            }
            if (copySelected != null)
            {
                selectedLoanings = selectedLoanings.Where(l => l.copy.Equals(copySelected)).ToList<Loaning>();
            }
            if (refSelected != null)
            {
                selectedLoanings = selectedLoanings.Where(l => l.copy.reference.Equals(refSelected)).ToList<Loaning>();
            }            

            // Status table: ongoing means the default return date, cancelled means start date
            // equals return date, and ended means returned with different dates. For example,
            // ticking only "cancelled" keeps loans whose start and return dates match. Ticking all
            // three applies no status filter, and ticking none empties the grid.
            if (nowLoaning && !cancelLoaning && !endLoaning)
            {
                selectedLoanings = selectedLoanings.Where(l => l.returnDate == Loaning.defaultReturnDate).ToList<Loaning>();
            }
            else if (nowLoaning && cancelLoaning && !endLoaning)
            {
                selectedLoanings = selectedLoanings.Where(l => l.returnDate == Loaning.defaultReturnDate || (l.startDate == l.returnDate)).ToList<Loaning>();
            }
            else if (nowLoaning && !cancelLoaning && endLoaning)
            {
                selectedLoanings = selectedLoanings.Where(l => l.startDate != l.returnDate && ((l.returnDate == Loaning.defaultReturnDate) || (l.returnDate != Loaning.defaultReturnDate))).ToList<Loaning>();
            }
            else if (!nowLoaning && cancelLoaning && !endLoaning)
            {
                selectedLoanings = selectedLoanings.Where(l => l.startDate == l.returnDate).ToList<Loaning>();
            }
            else if (!nowLoaning && cancelLoaning && endLoaning)
            {
                selectedLoanings = selectedLoanings.Where(l => (l.startDate == l.returnDate) || (l.returnDate != Loaning.defaultReturnDate)).ToList<Loaning>();
            }
            else if (!nowLoaning && !cancelLoaning && endLoaning)
            {
                selectedLoanings = selectedLoanings.Where(l => l.returnDate != Loaning.defaultReturnDate && l.startDate != l.returnDate).ToList<Loaning>();
            }
            else if(nowLoaning && cancelLoaning && endLoaning)
            {
                //rien
            }
            else
            {
                selectedLoanings = new List<Loaning>();                
            }

            if (selectedLoanings.Count >= 0)
            {
                // Sorted by reference name; the grid gets a fresh list, so Items.Refresh redraws
                // it from that list.
                LoaningList.ItemsSource = selectedLoanings.OrderBy(x => x.copy.reference.name).ToList();
            }
            LoaningList.Items.Refresh();
            // Clears the selection, since the previously selected loan may no longer be in the
            // list.
            LoaningList.SelectedIndex = -1;

			refreshAnimation.Visibility = Visibility.Hidden;
			refreshAnimation.Spin = false;
		}

		private void checkBoxLoaningNow_Checked(object sender, RoutedEventArgs e)
		{
			nowLoaning = true;
		}

		private void checkBoxLoaningNow_Unchecked(object sender, RoutedEventArgs e)
		{
			nowLoaning = false;
		}

		private void checkBoxLoaningEnd_Checked(object sender, RoutedEventArgs e)
		{
			if (!firstLoadEndLoaning)
			{
				// First tick: adds returned loans that were not cancelled, because a cancelled
				// loan has equal start and return dates. Unticking leaves them cached, and
				// refreshData hides them.
				loanings.AddRange(Loaning.GetAll("return_date <> '" + Loaning.defaultReturnDate.ToString("yyyy-MM-dd") + "' AND start_date != return_date"));
				firstLoadEndLoaning = true;
			}
			endLoaning = true;
		}

		private void checkBoxLoaningEnd_Unchecked(object sender, RoutedEventArgs e)
		{
			endLoaning = false;
		}

		private void checkBoxLoaningCancel_Checked(object sender, RoutedEventArgs e)
		{
			if (!firstLoadCancelLoaning)
			{
				// Cancelled loans are identified by equal start and return dates, the same rule
				// refreshData uses.
				loanings.AddRange(Loaning.GetAll("start_date = return_date"));
				firstLoadCancelLoaning = true;
			}
			cancelLoaning = true;
		}

		private void checkBoxLoaningCancel_Unchecked(object sender, RoutedEventArgs e)
		{
			cancelLoaning = false;
		}

		private void RadioButton_Click(object sender, RoutedEventArgs e)
		{
            // The radio buttons are told apart by their Tag; any other tag leaves allDelay
            // unchanged.
            if(((RadioButton)sender).Tag.ToString() == "All")
            {
                allDelay = 0;
            }
            else if (((RadioButton)sender).Tag.ToString() == "NoDelay")
            {
                allDelay = 1;
            }
            else if (((RadioButton)sender).Tag.ToString() == "Delay")
            {
                allDelay = 2;
            }
		}

		private void buttonSearch_Click(object sender, RoutedEventArgs e)
		{
			refreshData();
		}

		/// <summary>
		/// Clears every filter field and control, puts the check boxes back to "ongoing only" and
		/// disables the action buttons until a row is selected. Loans already added to the cache
		/// stay there and are simply filtered out.
		/// </summary>
		private void buttonReset_Click(object sender, RoutedEventArgs e)
		{
			copySelected = null;
			categorySelect = null;
			mediumSelect = null;
			refSelected = null;
			startDate = new DateTime(1, 1, 1);
			endDate = new DateTime(1, 1, 1);

			textBoxStartDate.SelectedDate = null;
			textBoxEndDate.SelectedDate = null;
			beneficiairiesAutoComplete.SelectedItem = "";
			// The reference box goes back to its "Aucun" item; the other freshly built objects
			// match their placeholder items by id.
			comboBoxRef.SelectedIndex = 0;
			comboBoxBarCode.SelectedValue = new Copy() { reference = new Reference() { name = "Aucun" }, bareCode = "Aucun" };
			// Restores the full copy list, which a reference choice may have narrowed to that
			// reference's copies.
			comboBoxBarCode.ItemsSource = copies;
			comboBoxCategory.IsEnabled = true;
            comboBoxCategory.SelectedValue = new Category() { Name = "Aucun" };
            comboBoxMedium.IsEnabled = true;
            comboBoxMedium.SelectedValue = new Medium() { Name = "Aucun" };
            checkBoxLoaningCancel.IsChecked = false;
            checkBoxLoaningEnd.IsChecked = false;
            checkBoxLoaningNow.IsChecked = true;
            radioLoaning1.IsChecked = true;
            buttonCancelLoaning.IsEnabled = false;
            buttonCancelReturn.IsEnabled = false;
            buttonModifRef.IsEnabled = false;

			refreshData();
		}

		private void textBoxStartDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
		{
			// Clearing the picker sets SelectedDate to null, which puts back the unset sentinel.
			if (((DatePicker)sender).SelectedDate != null)
			{
				startDate = ((DatePicker)sender).SelectedDate.Value;
			}
			else
				startDate = new DateTime(1, 1, 1);
		}

		private void textBoxEndDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
		{
			if (((DatePicker)sender).SelectedDate != null)
			{
				endDate = ((DatePicker)sender).SelectedDate.Value;
			}
			else
				endDate = new DateTime(1, 1, 1);
		}

		private void comboBoxBarCode_LostFocus(object sender, RoutedEventArgs e)
		{
			// Runs when the box loses focus, not on every selection change. Nothing selected, or
			// an item whose Id is "-1", means no copy filter.
			if (((ComboBox)sender).SelectedIndex != -1 && ((Copy)((ComboBox)sender).SelectedItem).Id != "-1")
				copySelected = (Copy)((ComboBox)sender).SelectedItem;
			else
				copySelected = null;
		}

		private void comboBoxRef_LostFocus(object sender, RoutedEventArgs e)
		{
			if (((ComboBox)sender).SelectedIndex != -1 && ((Reference)((ComboBox)sender).SelectedItem).Id != "-1")
			{
				// A reference fixes its own category and medium, so choosing one narrows the
				// barcode list to its copies. The category and medium boxes are locked to the
				// reference's values, and the chained assignments update both the field and the
				// box.
				refSelected = (Reference)((ComboBox)sender).SelectedItem;
				comboBoxBarCode.ItemsSource = refSelected.copies.OrderBy(x=>x.bareCode).ToList();
				comboBoxCategory.IsEnabled = false;
				comboBoxCategory.SelectedValue = categorySelect = refSelected.category;
				comboBoxMedium.IsEnabled = false;
				comboBoxMedium.SelectedValue = mediumSelect = refSelected.medium;
			}
			else
			{
				// With no reference chosen, the category and medium filters it set are cleared as
				// well, and their boxes are unlocked again.
				refSelected = null;
				categorySelect = null;
				mediumSelect = null;
				comboBoxBarCode.ItemsSource = copies;
				comboBoxBarCode.SelectedValue = new Copy() { reference = new Reference() { name = "Aucun" }, bareCode = "Aucun" };
				comboBoxCategory.IsEnabled = true;
	            comboBoxCategory.SelectedValue = new Category() { Name = "Aucun" };
	            comboBoxMedium.IsEnabled = true;
	            comboBoxMedium.SelectedValue = new Medium() { Name = "Aucun" };
			}
		}

		private void comboBoxCategory_LostFocus(object sender, RoutedEventArgs e)
		{
			if (((ComboBox)sender).SelectedIndex != -1 && ((Category)((ComboBox)sender).SelectedItem).Id != "-1")
				categorySelect = (Category)((ComboBox)sender).SelectedItem;
			else
				categorySelect = null;
		}

		private void comboBoxMedium_LostFocus(object sender, RoutedEventArgs e)
		{
			if (((ComboBox)sender).SelectedIndex != -1 && ((Medium)((ComboBox)sender).SelectedItem).Id != "-1")
				mediumSelect = (Medium)((ComboBox)sender).SelectedItem;
			else
				mediumSelect = null;
		}

		private void buttonModifRef_Click(object sender, RoutedEventArgs e)
		{
			Loaning loaning = LoaningList.SelectedItem as Loaning;
			if (loaning != null)
			{
				// Modal edit of the selected loan's reference; the grid is refreshed only when the
				// dialog reports success through statut.
				ReferenceModif refModif = new ReferenceModif(loaning.copy.reference);				
				refModif.ShowDialog();
				if (refModif.statut)
					refreshData();
			}
			else
			{
				MessageBox.Show("Merci de sélectionner une ligne.", "Information");
			}
		}

		private void buttonCancelReturn_Click(object sender, RoutedEventArgs e)
		{
			Loaning loaning = LoaningList.SelectedItem as Loaning;
			if (loaning != null)
			{
				// Only a loan that has been returned, and so no longer carries the default return
				// date, can have its return undone.
				if (loaning.returnDate != Loaning.defaultReturnDate)
				{
					// Other cached loans for the same copy, found with Copy.Equals and excluding
					// this loan by Id, are collected before the change so they can be given the
					// loan's Copy object afterwards.
					List<Loaning> loaningsCopyToUpdate = loanings.Where(l => loaning.copy.Equals(l.copy) && loaning.Id != l.Id).ToList();
					// Blocked when the copy's status equals Status.get("2"); the message shown
					// says the item is already rented.
					if (!loaning.copy.status.Equals(Status.get("2")))
					{
						if (System.Windows.Forms.MessageBox.Show("Êtes-vous sûr de vouloir annuler le retour?", "Confirmation",
						System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
						{
							// The loan is taken out of the cache, updated and saved, then added
							// back before the grid is refreshed.
							loanings.Remove(loaning);
							loaning.CancelReturn();
							loaning.Save();
							Copy.reset();
							loanings.Add(loaning);
							refreshData();
							// Points every other cached loan for this copy at the same Copy object
							// as the loan just changed.
							foreach (Loaning l in loaningsCopyToUpdate)
							{
								l.copy = loaning.copy;
							}
						}
					}
					else
					{
						MessageBox.Show("Impossible d'annuler le retour, car l'article est déjà loué.", "Information");
					}
				}
				else
				{
					MessageBox.Show("Cette location n'a pas encore été retournée.", "Information");
				}
			}
			else
			{
				MessageBox.Show("Merci de sélectionner une ligne.", "Information");
			}
		}

		private void buttonCancelLoaning_Click(object sender, RoutedEventArgs e)
		{
			Loaning loaning = LoaningList.SelectedItem as Loaning;
			if (loaning != null)
			{
				// Only an ongoing loan can be cancelled, and only while its copy is not available.
				if (loaning.returnDate == Loaning.defaultReturnDate)
				{
					if (!loaning.copy.status.Equals(Status.get(Status.available)))
					{
						if (System.Windows.Forms.MessageBox.Show("Êtes-vous sûr de vouloir annuler la location?", "Confirmation",
						System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
						{
							ConnectionSQLite.getDbInstance();
							// Passed to CancelLoaning; Commit runs only after Save returns, and
							// any exception in the block rolls the transaction back and shows an
							// error instead of the refund message.
							MySqlTransaction transaction = ConnectionSQL.getDbInstance("jallevia").getTransaction();
							try
							{
								List<Loaning> loaningsCopyToUpdate = loanings.Where(l => loaning.copy.Equals(l.copy) && loaning.Id != l.Id).ToList();
								// Only the first deposit check is offered; the user's answer
								// becomes CancelLoaning's flag, and a loan with no checks passes
								// true.
								if (loaning.loaningChecks.Count > 0)
								{
									if (System.Windows.Forms.MessageBox.Show("Voulez-vous rendre le chèque de caution ayant pour numéro " + loaning.loaningChecks[0].number.ToString() + " ?", "Confirmation",
										System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
									{
										loaning.CancelLoaning(true, transaction);
									}
									else
									{
										loaning.CancelLoaning(false, transaction);
									}
								}
								else
								{
									loaning.CancelLoaning(true, transaction);
								}

								loaning.Save();
								transaction.Commit();

								Copy.reset();
								// Same re-pointing of other cached loans for this copy as in the
								// cancel-return handler.
								foreach (Loaning l in loaningsCopyToUpdate)
								{
									l.copy = loaning.copy;
								}
								MessageBox.Show("Le bénéficiaire a bien été remboursé.", "Information");
                                refreshData();
							}							
							catch
							{
								transaction.Rollback();
								MessageBox.Show("Une erreur est survenue lors du débit / crédit du porte-monnaie.\n" +
									"L'annulation de la location n'a pas pu être prise en compte", "Information");
							}							
						}
					}
					else
					{
						MessageBox.Show("Impossible d'annuler la location, car celle-ci est terminée.", "Information");
					}
				}
				else
				{
					MessageBox.Show("Cette location a déjà été retournée.", "Information");
				}
			}
			else
			{
				MessageBox.Show("Merci de sélectionner une ligne.", "Information");
			}
		}
		

		/// <summary>
		/// Keeps the action buttons in step with the selected row. Every button needs
		/// LOANING_RETURN, and the reference edit also needs COPY_MODIFY.
		/// </summary>
		private void LoaningList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			Loaning loaning = LoaningList.SelectedItem as Loaning;
			if (loaning != null && CurrentSession.getInstance().isAuthorized("LOANING_RETURN"))
			{
				if (CurrentSession.getInstance().isAuthorized("COPY_MODIFY"))
				{
					buttonModifRef.IsEnabled = true;
				}
                
				// Undoing a return requires a returned loan whose copy is available again.
				if (loaning.returnDate != Loaning.defaultReturnDate && loaning.copy.status.Equals(Status.get(Status.available)))
				{
					buttonCancelReturn.IsEnabled = true;
				}
				else if (loaning.returnDate == Loaning.defaultReturnDate && loaning.copy.status.Equals(Status.get("2"))
                    && loaning.startDate == DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd")))
				{
					buttonCancelLoaning.IsEnabled = true;
				}
				else
				{
					buttonCancelLoaning.IsEnabled = false;
					buttonCancelReturn.IsEnabled = false;
				}
			}
			else
			{
				buttonCancelLoaning.IsEnabled = false;
				buttonCancelReturn.IsEnabled = false;
				buttonModifRef.IsEnabled = false;
			}
		}

        /// <summary>
        /// Exports the grid's column headers and current rows through PdfGenerator.ToExcel, which
        /// is imported statically.
        /// </summary>
        private async void ExportXLS(object sender, RoutedEventArgs e)
        {
            refreshAnimation.Visibility = Visibility.Visible;
            refreshAnimation.Spin = true;

			List<string> header = new List<string>();
			// Headers are turned into strings in column order, so each header lines up with the
			// row values ToExcel writes.
			for (int i = 0; i < LoaningList.Columns.Count; i++)
			{
				header.Add(Convert.ToString(LoaningList.Columns[i].Header));
			}
			// The export runs on a worker task so the spinner keeps turning; the grid's items are
			// copied here first, on the UI thread that owns the grid.
			List<object> items = LoaningList.Items.Cast<object>().ToList();
			// A Task built with new Task and started with Start runs on the thread pool. After
			// await, execution resumes on the UI thread, so hiding the spinner afterwards is
			// allowed.
			Task t = new Task(() =>
			{
				ToExcel(header, items);
			});
			t.Start();
			await t;			

            refreshAnimation.Visibility = Visibility.Hidden;
            refreshAnimation.Spin = false;
        }

		/// <summary>
		/// Releases a COM object through Marshal.ReleaseComObject and shows any failure in a
		/// message box. The finally block forces a garbage collection whether the release succeeds
		/// or fails.
		/// </summary>
		private void releaseObject(object obj)
		{
			try
			{
				Marshal.ReleaseComObject(obj);
				obj = null;
			}
			catch (Exception ex)
			{
				obj = null;
				MessageBox.Show("Exception Occurred while releasing object." + ex.ToString());
			}
			finally
			{
				GC.Collect();
			}
		}
    }
}
