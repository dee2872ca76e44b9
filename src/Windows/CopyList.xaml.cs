/*
 * Shows the library's references in a data grid and narrows the list with a row of filter combo
 * boxes. InitializeInterface fills the combo boxes and loads the working list. Each combo box's
 * LostFocus handler stores its choice in a field, and refresh applies every stored filter in turn
 * to the working list before rebinding the grid. The button handlers check session permissions,
 * open modal dialogs and, when a dialog reports success, update the working list and rebuild the
 * window. The session mode decides whether the brand filter or the author and publisher filters
 * are shown and applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Mediatheque.Entity;
using Mediatheque.Tools;
using static Mediatheque.Tools.PdfGenerator;
using MessageBox = System.Windows.Forms.MessageBox;

namespace Mediatheque.Windows {
    /// <summary>
    /// Interaction logic for CopyList.xaml
    /// </summary>
    public partial class CopyList : Window {
        /// <summary>
        /// Unfiltered working list that refresh narrows. The handlers edit it in place to add or
        /// remove references, and it is reloaded from Reference.GetAll in InitializeInterface and
        /// after a saved import.
        /// </summary>
        private List<Reference> references = new List<Reference>();
        /// <summary>
        /// Filter state: a null field means that filter is off. Each field is set or cleared by its
        /// combo box's LostFocus handler and cleared all together by buttonReset_Click.
        /// </summary>
        private Reference referenceSelected;
        private Copy bareCodeSelected;
        private Medium mediumSelected;
        private Category categorySelected;
        private Status statusSelected;
        private string typeSelected;
        private string referenceCodeSelected;
        private string authorSelected;
        private string publisherSelected;
        private string brandSelected;
        /// <summary>
        /// Shared session object that supplies the permission checks and the brico and media mode
        /// flags read below.
        /// </summary>
        private CurrentSession currentSession = CurrentSession.getInstance();
        public CopyList() {
            InitializeComponent();
            Mediatheque.Tools.Background.setIcon(this);
            Mediatheque.Tools.Background.setTitle(this);

            // Also called again after a dialog succeeds, so it must stay safe to run more than
            // once on the same window.
            InitializeInterface();
        }

        private void InitializeInterface() {
            refreshAnimation.Visibility = Visibility.Hidden;
            refreshAnimation.Spin = false;
            // Buttons are disabled when the permission code is not granted; the delete and modify
            // handlers check their own codes when clicked.
            buttonNew.IsEnabled = currentSession.isAuthorized("COPY_CREATECOPY");
            buttonNewRef.IsEnabled = currentSession.isAuthorized("COPY_CREATEREF");
            labelReference.Content = Reference.getReferenceLabel();
            // Replaces the working list with a fresh load, dropping any edits the caller made just
            // before. Filter fields are kept, so the refresh at the end reapplies any that are
            // still set.
            references = Reference.GetAll();
            comboBoxReference.ItemsSource = Reference.GetAll().OrderBy(reference => reference.name);
            comboBoxBarCode.ItemsSource = Copy.GetAll().OrderBy(c => c.bareCode);
            comboBoxMedium.ItemsSource = Medium.GetAll().OrderBy(m => m.name);
            comboBoxCategory.ItemsSource = Category.GetAll().OrderBy(c => c.name);
            // Statuses whose Id is "3" are left out of the choices, so that status cannot be
            // picked as a filter.
            comboBoxStatus.ItemsSource = Status.GetAll().Where(status => status.Id != "3");
            // Empty reference codes are dropped from the choices. This list is not sorted, unlike
            // the others.
            comboBoxReferenceCode.ItemsSource =
                Reference.GetAll().Select(reference => reference.reference).Where(reference => reference != "")
                    .ToList();
            // Brico mode is checked first, so if both modes are enabled only the brand filter is
            // shown. If neither is enabled, the tag combo boxes keep their visibility and get no
            // items.
            if (currentSession.brico.enabled) {
                labelBrand.Visibility = Visibility.Visible;
                comboBoxBrand.Visibility = Visibility.Visible;
                labelAuthor.Visibility = Visibility.Hidden;
                comboBoxAuthor.Visibility = Visibility.Hidden;
                labelPublisher.Visibility = Visibility.Hidden;
                comboBoxPublisher.Visibility = Visibility.Hidden;
                // The brand tag id is the literal "4" here and again in refresh, so both places
                // must change together.
                var tagName = new Tag("4");
                comboBoxBrand.ItemsSource = tagName.getValuesAllTags();
            } else if (currentSession.media.enabled) {
                labelBrand.Visibility = Visibility.Hidden;
                comboBoxBrand.Visibility = Visibility.Hidden;
                labelAuthor.Visibility = Visibility.Visible;
                comboBoxAuthor.Visibility = Visibility.Visible;
                labelPublisher.Visibility = Visibility.Visible;
                comboBoxPublisher.Visibility = Visibility.Visible;
                var tagName = new Tag(Entity.Tag.authorTagId);
                comboBoxAuthor.ItemsSource = tagName.getValuesAllTags();
                tagName = new Tag(Entity.Tag.publisherTagId);
                comboBoxPublisher.ItemsSource = tagName.getValuesAllTags();
            }

            refresh();
        }

        /// <summary>
        /// Deletes the reference bound to the clicked row's button. Without the permission nothing
        /// happens and no message is shown. If LogicalDelete returns false, the list is left
        /// unchanged and no message is shown.
        /// </summary>
        private void buttonDel_Click(object sender, RoutedEventArgs e) {
            if (currentSession.isAuthorized("COPY_DELETE")) {
                if (((Button) sender).DataContext != null) {
                    if (MessageBox.Show(@"Êtes-vous sûr de vouloir supprimer la référence ?", @"Confirmation",
                            System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes) {
                        if (((Reference) ((Button) sender).DataContext).LogicalDelete()) {
                            System.Windows.MessageBox.Show(@"La référence a été supprimée.", @"Information");
                            // Removes the entry from the working list instead of reloading it, so
                            // the deleted reference leaves the grid at once. The removal matches
                            // entries through Reference's Equals.
                            references.Remove((Reference) ((Button) sender).DataContext);
                            refresh();
                        }
                    }
                } else {
                    System.Windows.MessageBox.Show(@"Aucune référence n'est sélectionnée.", @"Erreur");
                }
            }
        }

        private void buttonSeeCopies_Click(object sender, RoutedEventArgs e) {
            if (((Button) sender).DataContext != null) {
                // Opens the copies dialog modally for the row's reference, with no permission
                // check.
                var seeCopies = new ReferenceCopiesList((Reference) ((Button) sender).DataContext);
                seeCopies.ShowDialog();
            }
        }

        private void buttonModif_Click(object sender, RoutedEventArgs e) {
            if (currentSession.isAuthorized("COPY_MODIFY")) {
                if (((Button) sender).DataContext != null) {
                    var modif = new Parameters.ReferenceModif((Reference) ((Button) sender).DataContext);
                    modif.ShowDialog();
                    // The window is rebuilt only when the dialog reports success through statut.
                    if (modif.statut) {
                        InitializeInterface();
                    }
                } else {
                    System.Windows.MessageBox.Show(@"Aucune référence n'est sélectionnée.", @"Erreur");
                }
            }
        }

        private void buttonNewCopy_Click(object sender, RoutedEventArgs e) {
            // The target reference is the grid's selected row, not a row button's DataContext.
            if (referencesDataGrid.SelectedItem != null) {
                var newCopy = new Parameters.CopyAdd((Reference) referencesDataGrid.SelectedItem);
                newCopy.ShowDialog();

                if (newCopy.status) {
                    // Swaps the reference's entry for the one Reference.get returns by the same
                    // Id. That call is made after both reset calls, and InitializeInterface then
                    // reloads the whole list anyway.
                    references.Remove(newCopy.copy.reference);
                    Copy.reset();
                    Reference.reset();
                    references.Add(Reference.get(newCopy.copy.reference.Id));
                    InitializeInterface();
                }
            } else {
                System.Windows.MessageBox.Show(@"Vous devez sélectionner une référence pour ajouter un article.",
                    @"Erreur");
            }
        }

        private void buttonNewRef_Click(object sender, RoutedEventArgs e) {
            var newRef = new Parameters.ReferenceAdd();
            newRef.ShowDialog();
            if (newRef.status) {
                // The new reference is appended before InitializeInterface replaces the list with
                // a full reload.
                references.Add(newRef.reference);
                InitializeInterface();
            }
        }

        private void refresh() {
            refreshAnimation.Visibility = Visibility.Visible;
            refreshAnimation.Spin = true;
            // The local copy shadows the field, so filtering never shrinks the stored working
            // list. Each active filter narrows the previous result, so the filters combine as AND:
            // with medium M and status S set, only references of medium M that have a copy with
            // status S remain.
            var references = this.references;

            if (referenceSelected != null) {
                // The match is by name, ignoring case, not by identity. Picking "Dune" keeps every
                // reference named "Dune" or "dune", even if there are several.
                references = references.Where(reference => reference.name.ToLower().Equals(referenceSelected.name.ToLower())).ToList();
            }

            if (bareCodeSelected != null) {
                // A barcode filter keeps the selected copy's own reference, matched by Id.
                references = references.Where(reference => reference.Id == bareCodeSelected.reference.Id).ToList();
            }

            if (mediumSelected != null) {
                // When this filter is on, references with no medium are dropped. The match uses
                // Medium's Equals.
                references = references.Where(reference => reference.medium != null && reference.medium.Equals(mediumSelected)).ToList();
            }

            if (categorySelected != null) {
                references = references.Where(reference => reference.category != null && reference.category.Equals(categorySelected)).ToList();
            }

            if (statusSelected != null) {
                // Keeps a reference if at least one of its copies has the chosen status.
                // References with no copies are always dropped while this filter is on.
                references = references.Where(reference => reference.copies.Count > 0 && 
                    reference.copies.Where(copy => copy.status != null && copy.status.Equals(statusSelected)).ToList().Count > 0).ToList();
            }

            if (typeSelected != null) {
                // typeSelected holds the combo box's Text, so the comparison is exact and
                // case-sensitive.
                references = references.Where(reference => reference.type.Equals(typeSelected)).ToList();
            }

            if (referenceCodeSelected != null) {
                references = references.Where(reference => reference.reference.Equals(referenceCodeSelected)).ToList();
            }

            // Only the tag filters of the active mode are applied. A stale brandSelected has no
            // effect in media mode.
            if (currentSession.brico.enabled) {
                if (brandSelected != null) {
                    // A new Tag is built for each lookup, so finding the entry relies on Tag's
                    // Equals and GetHashCode rather than on instance identity. The same holds for
                    // the author and publisher lookups below.
                    references = references.Where(reference => reference.tags.ContainsKey(new Tag("4")) && reference.tags[new Tag("4")].Contains(brandSelected)).ToList();
                }
            } else if (currentSession.media.enabled) {
                if (authorSelected != null) {
                    references = references.Where(reference => reference.tags.ContainsKey(new Tag(Entity.Tag.authorTagId)) &&
                        reference.tags[new Tag(Entity.Tag.authorTagId)].Contains(authorSelected)).ToList();
                }

                if (publisherSelected != null) {
                    references = references.Where(reference => reference.tags.ContainsKey(new Tag(Entity.Tag.publisherTagId)) &&
                        reference.tags[new Tag(Entity.Tag.publisherTagId)].Contains(publisherSelected)).ToList();
                }
            }

            // Results are shown sorted by name. Items.Refresh makes the grid redraw rows even when
            // the same objects are rebound.
            referencesDataGrid.ItemsSource = references.OrderBy(reference => reference.name);
            referencesDataGrid.Items.Refresh();
            refreshAnimation.Visibility = Visibility.Hidden;
            refreshAnimation.Spin = false;
        }

        private void comboBoxRef_LostFocus(object sender, RoutedEventArgs e) {
            // Because && binds tighter than ||, any selected index sets the filter and the Id
            // check runs only when the index is -1. For example, at index 2 an item with Id "-1"
            // is still stored. Typed text that matches no item leaves the index at -1 and the item
            // null, which clears the filter.
            if (((ComboBox) sender).SelectedIndex != -1 || ((ComboBox) sender).SelectedItem != null && ((Reference) ((ComboBox) sender).SelectedItem).Id != "-1") {
                referenceSelected = (Reference) ((ComboBox) sender).SelectedItem;
            } else {
                referenceSelected = null;
            }
        }

        private void comboBoxBarCode_LostFocus(object sender, RoutedEventArgs e) {
            // Same selection rule as the reference combo box, applied to copies by barcode.
            if (((ComboBox) sender).SelectedIndex != -1 || ((ComboBox) sender).SelectedItem != null && ((Copy) ((ComboBox) sender).SelectedItem).Id != "-1") {
                bareCodeSelected = (Copy) ((ComboBox) sender).SelectedItem;
            } else {
                bareCodeSelected = null;
            }
        }

        private void comboBoxCategory_LostFocus(object sender, RoutedEventArgs e) {
            // Same selection rule, applied to categories.
            if (((ComboBox) sender).SelectedIndex != -1 || ((ComboBox) sender).SelectedItem != null && ((Category) ((ComboBox) sender).SelectedItem).Id != "-1") {
                categorySelected = (Category) ((ComboBox) sender).SelectedItem;
            } else {
                categorySelected = null;
            }
        }

        private void comboBoxMedium_LostFocus(object sender, RoutedEventArgs e) {
            // Same selection rule, applied to media.
            if (((ComboBox) sender).SelectedIndex != -1 || ((ComboBox) sender).SelectedItem != null && ((Medium) ((ComboBox) sender).SelectedItem).Id != "-1") {
                mediumSelected = (Medium) ((ComboBox) sender).SelectedItem;
            } else {
                mediumSelected = null;
            }
        }

        private void comboBoxType_LostFocus(object sender, RoutedEventArgs e) {
            // Text-based filters store the combo box's displayed Text, not the item. When an item
            // is selected, the Text is the string refresh will compare against.
            if (((ComboBox) sender).SelectedIndex != -1 || ((ComboBox) sender).SelectedItem != null) {
                typeSelected = ((ComboBox) sender).Text;
            } else {
                typeSelected = null;
            }
        }

        private void comboBoxStatus_LostFocus(object sender, RoutedEventArgs e) {
            // Same selection rule, applied to statuses.
            if (((ComboBox) sender).SelectedIndex != -1 || ((ComboBox) sender).SelectedItem != null && ((Status) ((ComboBox) sender).SelectedItem).Id != "-1") {
                statusSelected = (Status)((ComboBox)sender).SelectedItem;
            } else {
                statusSelected = null;
            }
        }

        private void comboBoxReferenceCode_LostFocus(object sender, RoutedEventArgs e) {
            // Stores the displayed code string, which refresh compares exactly.
            if (((ComboBox) sender).SelectedIndex != -1 || ((ComboBox) sender).SelectedItem != null) {
                referenceCodeSelected = ((ComboBox) sender).Text;
            } else {
                referenceCodeSelected = null;
            }
        }

        private void comboBoxAuthor_LostFocus(object sender, RoutedEventArgs e) {
            // Stores the displayed author text, which refresh looks for among the reference's
            // author tag values.
            if (((ComboBox) sender).SelectedIndex != -1 || ((ComboBox) sender).SelectedItem != null) {
                authorSelected = ((ComboBox) sender).Text;
            } else {
                authorSelected = null;
            }
        }

        private void comboBoxPublisher_LostFocus(object sender, RoutedEventArgs e) {
            // Stores the displayed publisher text, matched the same way against the publisher tag
            // values.
            if (((ComboBox) sender).SelectedIndex != -1 || ((ComboBox) sender).SelectedItem != null) {
                publisherSelected = ((ComboBox) sender).Text;
            } else {
                publisherSelected = null;
            }
        }

        private void comboBoxBrand_LostFocus(object sender, RoutedEventArgs e) {
            // Stores the displayed brand text, matched against the values under the literal tag
            // "4".
            if (((ComboBox) sender).SelectedIndex != -1 || ((ComboBox) sender).SelectedItem != null) {
                brandSelected = ((ComboBox) sender).Text;
            } else {
                brandSelected = null;
            }
        }

        /// <summary>
        /// Applies the filters as last captured by the LostFocus handlers. The search itself reads
        /// nothing from the combo boxes.
        /// </summary>
        private void buttonSearch_Click(object sender, RoutedEventArgs e) {
            refreshAnimation.Visibility = Visibility.Visible;
            refreshAnimation.Spin = true;
            refresh();
        }

        private void buttonReset_Click(object sender, RoutedEventArgs e) {
            refreshAnimation.Visibility = Visibility.Visible;
            refreshAnimation.Spin = true;
            // The fields and the combo boxes are both cleared. Index -1 with empty Text makes a
            // later LostFocus read the box as having no choice, so the filter stays off.
            referenceSelected = null;
            bareCodeSelected = null;
            mediumSelected = null;
            categorySelected = null;
            statusSelected = null;
            typeSelected = null;
            referenceCodeSelected = null;
            authorSelected = null;
            publisherSelected = null;
            brandSelected = null;
            comboBoxReference.SelectedIndex = -1;
            comboBoxReference.Text = "";
            comboBoxBarCode.SelectedIndex = -1;
            comboBoxBarCode.Text = "";
            comboBoxMedium.SelectedIndex = -1;
            comboBoxMedium.Text = "";
            comboBoxCategory.SelectedIndex = -1;
            comboBoxCategory.Text = "";
            comboBoxStatus.SelectedIndex = -1;
            comboBoxStatus.Text = "";
            comboBoxType.SelectedIndex = -1;
            comboBoxType.Text = "";
            comboBoxReferenceCode.SelectedIndex = -1;
            comboBoxReferenceCode.Text = "";
            comboBoxAuthor.SelectedIndex = -1;
            comboBoxAuthor.Text = "";
            comboBoxPublisher.SelectedIndex = -1;
            comboBoxPublisher.Text = "";
            comboBoxBrand.SelectedIndex = -1;
            comboBoxBrand.Text = "";

            refresh();
        }

        /// <summary>
        /// Runs the import flow. The import manager opens only when the import data can be
        /// completed. After a saved import, the working list is fully reloaded and the current
        /// filters are reapplied; a cancelled or unsaved import changes nothing.
        /// </summary>
        private void PrepareImport(object sender, RoutedEventArgs e) {
            refreshAnimation.Visibility = Visibility.Visible;
            refreshAnimation.Spin = true;
            var import = new ImportCopies();
            if (import.canCompleteImportDataGrid) {
                import.CompleteImportDataGrid();
                var importManager = new ImportManager(Import.importColumnsHeadingName, Import.importColumnsHeading,
                    import.importDataRows);
                importManager.ShowDialog();
                if (importManager.saved) {
                    references = Reference.GetAll();
                    refresh();
                }
            }
            refreshAnimation.Visibility = Visibility.Hidden;
            refreshAnimation.Spin = false;
        }

        async void ExportXLS(object sender, RoutedEventArgs e) {
            refreshAnimation.Visibility = Visibility.Visible;
            refreshAnimation.Spin = true;
            // Takes the grid's current items, so the export follows the active filters and name
            // order; they are copied here, on the UI thread that owns the grid.
            var items = referencesDataGrid.Items.Cast<object>().ToList();
            // ToExcel runs on a thread-pool thread. The await resumes on the UI thread, where the
            // spinner controls below may be touched.
            await Task.Run(() => ToExcel(items));   
            refreshAnimation.Visibility = Visibility.Hidden;
            refreshAnimation.Spin = false;
        }

        /// <summary>
        /// Releases a COM object's runtime wrapper. Assigning null changes only this parameter, not
        /// the caller's variable. Any exception is reported to the user in a message box instead of
        /// being thrown.
        /// </summary>
        private void releaseObject(object obj) {
            try {
                Marshal.ReleaseComObject(obj);
                obj = null;
            } catch (Exception ex) {
                obj = null;
                System.Windows.MessageBox.Show("Exception Occurred while releasing object." + ex);
            } finally {
                // A full garbage collection is forced after every release, whether or not the
                // release threw.
                GC.Collect();
            }
        }
    }
}
