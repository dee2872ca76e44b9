using Mediatheque.Entity;
using Mediatheque.Windows.Parameters;
using Mediatheque.Tools;
using static Mediatheque.Tools.PdfGenerator;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Excel = Microsoft.Office.Interop.Excel;

namespace Mediatheque.Windows
{
    /// <summary>
    /// Logique d'interaction pour BeneficiairiesList.xaml
    /// </summary>
    public partial class BeneficiairiesList : Window
    {
        /// <summary>
        /// Full beneficiary list loaded once; filters in refresh work on this copy and never reload
        /// it.
        /// </summary>
        List<Beneficiairy> benef = new List<Beneficiairy>();

        /// <summary>
        /// The default DateTime means no bound; refresh skips a filter while its date equals it.
        /// </summary>
        DateTime startDate;
        DateTime endDate;

        public BeneficiairiesList()
        {
            InitializeComponent();
            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);
            InitializeInterface();
        }

        private void InitializeInterface()
        {
            // Vérifie si les informations bancaires sont disponibles.
            if (CurrentSession.getInstance().depositCheck.value != "1")
            {
                // Remove associated columns
                dataGrid.Columns.RemoveAt(7);
                // Removes from the highest index down, 7 then 6 then 5, so each index still points
                // at the cheque date, the cheque number, then the deposit cheque; going the other
                // way would shift the later columns and remove the wrong ones.
                dataGrid.Columns.RemoveAt(6);
                dataGrid.Columns.RemoveAt(5);

                // Add big size to free fisically spent space
                dataGrid.Columns[1].Width = dataGrid.Columns[1].MaxWidth;
                // Columns 1 to 3 are widened to their MaxWidth of 250 to use the space the cheque
                // columns freed.
                dataGrid.Columns[2].Width = dataGrid.Columns[2].MaxWidth;
                dataGrid.Columns[3].Width = dataGrid.Columns[3].MaxWidth;

                // Add a new kind of consultation button
                optionButtonSearch.Visibility = Visibility.Visible;
            }
            else // Affiches les informations bancaires
            {
                // With cheque details shown, the edit column is used; otherwise the consult column,
                // so exactly one action column is visible.
                optionButtonModif.Visibility = Visibility.Visible;
            }

            // Change spinner icon
            this.refreshAnimation.Visibility = Visibility.Hidden;
            this.refreshAnimation.Spin = false;

            this.beneficiairiesAutoComplete.Provider = new AutoComplete.BeneficiairiesSuggestionProvider();

            // Charge la totalité des bénéficiaires
            this.benef = Beneficiairy.GetAll("", "", false);

            // Affiche la totalité des bénéficiaires
            this.dataGrid.ItemsSource = this.benef.OrderBy(x => x.lastname).ToList();
            // Charge la totalité des types de contrats
            this.comboBoxContrat.ItemsSource = Beneficiairy.GetContractsType();
        }

        /// <summary>
        /// The button's DataContext is the row's Beneficiairy.
        /// </summary>
        private void ButtonModif_Click(object sender, RoutedEventArgs e)
        {
            if (((Button)sender).DataContext != null)
            {
                Beneficiairy beneficiairy = (Beneficiairy)((Button)sender).DataContext;
                BeneficiairyModif modification = new BeneficiairyModif(beneficiairy);
                modification.ShowDialog();

                if (modification.Statut)
                {
                    // The edited copy replaces the original in the cached list, then the active
                    // filters are reapplied.
                    this.benef.Remove(beneficiairy);
                    this.benef.Add(modification.beneficiairy);

                    this.refresh();
                }
            }
            else
            {
                MessageBox.Show("Aucun bénéficiaire n'est sélectionné.", "Erreur");
            }
        }

        private void ButtonConsult_Click(object sender, RoutedEventArgs e)
        {
            if (((Button)sender).DataContext != null)
            {
                Beneficiairy beneficiairy = (Beneficiairy)((Button)sender).DataContext;
                BeneficiairyConsult consultation = new BeneficiairyConsult(beneficiairy);
                consultation.ShowDialog();

                if (consultation.Statut)
                {
                    // Same swap as in ButtonModif_Click, using the copy returned by the
                    // consultation window.
                    this.benef.Remove(beneficiairy);
                    this.benef.Add(consultation.beneficiairy);

                    this.refresh();
                }
            }
            else
            {
                MessageBox.Show("Aucun bénéficiaire n'est sélectionné.", "Erreur");
            }
        }

        /// <summary>
        /// Filters are applied in order: autocomplete text, exit date from, exit date to, contract
        /// type; each works on the result of the one before.
        /// </summary>
        private void refresh()
        {
            this.refreshAnimation.Visibility = Visibility.Visible;
            this.refreshAnimation.Spin = true;

            List<Beneficiairy> beneficiairyList = this.benef;

            // Charge la totalité des Prénoms correspondant au texte saisi
            beneficiairyList = Beneficiairy.GetAutoCompleteRestrictions(this.beneficiairiesAutoComplete, beneficiairyList);

            // Vérifie si une restriction sur la date de départ est applicable.
            if (startDate != new DateTime())
            {
                // Both date bounds are inclusive.
                beneficiairyList = beneficiairyList.Where(b => b.exitDate >= startDate).OrderBy(b => b.lastname).ToList();
            }
            // Vérifie si une restriction sur la date de fin est applicable.
            if (endDate != new DateTime())
            {
                beneficiairyList = beneficiairyList.Where(b => b.exitDate <= endDate).OrderBy(b => b.lastname).ToList();
            }
            // Charge la totalité des contrats type choisi
            if (this.comboBoxContrat.SelectedIndex != -1 && this.comboBoxContrat.SelectedItem != null)
            {
                // Only exact contract names match the selected item.
                beneficiairyList = beneficiairyList.Where(b => b.contractType == (string)this.comboBoxContrat.SelectedItem).OrderBy(b => b.lastname).ToList();
            }

            // Sorting by last name again keeps the order when no filter ran.
            this.dataGrid.ItemsSource = beneficiairyList.OrderBy(x => x.lastname).ToList();

            this.dataGrid.Items.Refresh();

            this.refreshAnimation.Visibility = Visibility.Hidden;
            this.refreshAnimation.Spin = false;
        }

        private async void ExportXLS(object sender, RoutedEventArgs e)
        {
            this.refreshAnimation.Visibility = Visibility.Visible;
            this.refreshAnimation.Spin = true;

            List<string> header = new List<string>();

            // The last column is never exported, and hidden columns are skipped, so the header
            // only lists the columns that are shown.
            for (int c = 0; c < this.dataGrid.Columns.Count - 1; c++)
            {
                if (this.dataGrid.Columns[c].Visibility == Visibility.Visible)
                    header.Add(Convert.ToString(this.dataGrid.Columns[c].Header));
            }

            // ToExcel runs off the UI thread with the header gathered beforehand; the spinner
            // stays until the task ends.
            // The grid's rows are copied here, on the UI thread that owns the grid.
            List<object> items = this.dataGrid.Items.Cast<object>().ToList();
            System.Threading.Tasks.Task export = new System.Threading.Tasks.Task(() => { ToExcel(header, items); });
            export.Start();
            await export;

            this.refreshAnimation.Visibility = Visibility.Hidden;
            this.refreshAnimation.Spin = false;
        }

        private void releaseObject(Object obj)
        {
            try
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
                obj = null;
            }
            catch (Exception ex)
            {
                obj = null;
                MessageBox.Show("Exception Occurred while releasing object." + ex.ToString());
            }
            finally
            {
                // Forces a collection so released COM wrappers are finalized.
                GC.Collect();
            }
        }

        /// <summary>
        /// Applique les restrictions selectionnées
        /// </summary>
        /// <param name="sender">Le bouton source du clique</param>
        /// <param name="e">Evenement créé par le clique</param>
        private void buttonSearch_Click(object sender, RoutedEventArgs e)
        {
            this.refresh();
        }

        /// <summary>
        /// Supprime toutes les restrictions selectionnées
        /// </summary>
        /// <param name="sender">Le bouton source du clique</param>
        /// <param name="e">Evenement créé par le clique</param>
        private void buttonReset_Click(object sender, RoutedEventArgs e)
        {
            // Remet les dates de depart et de fin à zéro
            startDate = new DateTime();
            // Setting the pickers to null also fires their change handlers, which store the same
            // default dates.
            endDate = new DateTime();
            this.textBoxStartDate.SelectedDate = null;
            this.textBoxEndDate.SelectedDate = null;

            // Supprime le contenu de la barre de recherche
            this.beneficiairiesAutoComplete.SelectedItem = "";

            // Supprime le choix du type de contrat
            this.comboBoxContrat.SelectedIndex = -1;
            // Active la modification du contrat
            this.comboBoxContrat.IsEnabled = true;

            // Reapplies the now empty filters, showing the whole cached list.
            this.refresh();
        }

        /// <summary>
        /// Modifie la date de depart selon la date saisie par l'utilisateur
        /// </summary>
        /// <param name="sender">Le bouton source du clique</param>
        /// <param name="e">Evenement créé par le clique</param>
        private void textBoxStartDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Vérifie que la date saisie est valide
            if (((DatePicker)sender).SelectedDate != null)
            {
                // Stock la date saisie
                startDate = ((DatePicker)sender).SelectedDate.Value;
            }
            else
            {
                // Stock une date à 0
                startDate = new DateTime();
            }
        }

        /// <summary>
        /// Modifie la date de fin selon la date saisie par l'utilisateur
        /// </summary>
        /// <param name="sender">Le bouton source du clique</param>
        /// <param name="e">Evenement créé par le clique</param>
        private void textBoxEndDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Vérifie que la date saisie est valide
            if (((DatePicker)sender).SelectedDate != null)
            {
                // Stock la date saisie
                endDate = ((DatePicker)sender).SelectedDate.Value;
            }
            else
            {
                // Stock une date à 0
                endDate = new DateTime();
            }
        }
    }
}
