/*
 * Shows a read-only summary of the Reference behind an existing Copy and lets the user change only
 * that copy's barcode. The constructor fills the controls from copy.reference and the copy, and
 * viewTags lays out one label and read-only text box pair per tag below row 12. Key releases are
 * passed to a ScanReader that fills the barcode box. On confirm, the barcode is written to the
 * shared copy object, validated, then stamped with the updater and time and saved, and statut is
 * set so the caller knows a change was stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Mediatheque.Entity;
using Mediatheque.Tools;

namespace Mediatheque.Windows.Parameters
{
    public partial class CopyModif : Window
    {
        private CurrentSession currentSession = CurrentSession.getInstance();
        private MemoryStream memoryStream = new MemoryStream();
        /// <summary>
        /// This is the caller's own object, so changes made to it here are visible outside the
        /// window.
        /// </summary>
        protected Copy copy;
        /// <summary>
        /// Set to true only after a successful save; the caller reads it after the window closes.
        /// </summary>
        public bool statut = false;

        Dictionary<Tag, TextBox> lTextBoxTags = new Dictionary<Tag, TextBox>();
        List<Label> lLabelTags = new List<Label>();
        ScanReader scanReader = new ScanReader();

        public CopyModif(Copy copy)
        {
            InitializeComponent();
            Mediatheque.Tools.Background.setIcon(this);
            Mediatheque.Tools.Background.setTitle(this);
            this.copy = copy;
            InitializeInterface();
        }

        private void InitializeInterface()
        {
            List<Tag> lTags = null;

            comboBoxLinkRef.ItemsSource = new List<Reference>();
            if (copy.reference.linkReference != null && copy.reference.linkReference.Id != "-1")
            {
                // WPF throws when Items is changed while an ItemsSource is set, so ItemsSource is
                // cleared first.
                comboBoxLinkRef.ItemsSource = null;
                comboBoxLinkRef.Items.Add(copy.reference.linkReference);
                comboBoxLinkRef.SelectedValue = copy.reference.linkReference.Id;
            }

            comboBoxCategory.ItemsSource = new List<Category> { copy.reference.category };
            comboBoxMedium.ItemsSource = new List<Medium> { copy.reference.medium };

            // With no category, "-1" is selected instead of the "0" used when adding a copy.
            comboBoxCategory.SelectedValue = copy.reference.category != null ? copy.reference.category.Id : "-1";
            comboBoxMedium.SelectedValue = copy.reference.medium.Id;
            comboBoxType.Text = copy.reference.type;
            if (copy.reference.linkReference != null)
            {
                // Items holds the linked reference itself, so it is selected.
                comboBoxLinkRef.SelectedItem = copy.reference.linkReference;
            }

            textBoxLabel.Text = copy.reference.name;
            textBoxCode.Text = copy.reference.reference;
            textBoxDescription.Text = copy.reference.description;
            textBoxPrice.Text = copy.reference.price.ToString("C");
            // The current barcode is shown so the user edits it rather than retyping it.
            textBoxBareCode.Text = copy.bareCode;

            if (copy.reference.image != null && copy.reference.image.Length > 0)
            {
                copy.reference.image.WriteTo(memoryStream); memoryStream.Seek(0, SeekOrigin.Begin);
                boxImage.Source = BitmapFrame.Create(memoryStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                boxImage.Width = boxImage.Source.Width; boxImage.Height = boxImage.Source.Height;
            }
            else
            {
                boxImage.Source = new BitmapImage(new Uri("/Icons/no-image.png", UriKind.Relative));
                boxImage.Width = boxImage.Source.Width; boxImage.Height = boxImage.Source.Height;
            }

            // If both modes are enabled, the "2" tag list replaces the "1" list.
            if (currentSession.media.enabled) { lTags = Mediatheque.Entity.Tag.GetAll("1", ""); }
            if (currentSession.brico.enabled) { lTags = Mediatheque.Entity.Tag.GetAll("2", ""); }

            foreach (Tag tag in lTags)
            {
                Label label = new Label();
                // Only letters, digits and '_' are allowed in a WPF Name; any other character, such
                // as '/' or a space, is swapped for '_'.
                label.Name = "labelTag" + Regex.Replace(tag.name, @"[^\p{L}\p{Nd}_]", "_");
                label.Content = tag.name;
                label.Height = 30;
                label.Width = 200;
                label.Margin = new Thickness(10, 1, 0, 0);

                TextBox textBox = new TextBox();
                textBox.Name = "textBoxTag" + Regex.Replace(tag.name, @"[^\p{L}\p{Nd}_]", "_");
                textBox.IsReadOnly = true;
                textBox.HorizontalAlignment = HorizontalAlignment.Left;
                textBox.Height = 30;
                textBox.Width = 200;
                textBox.IsEnabled = false;

                Reference referenceSet = this.copy.reference;
                // Tags that the reference has no value for keep an empty text box.
                if (referenceSet.tags.ContainsKey(tag))
                {
                    textBox.Text = referenceSet.tags[tag];
                }



                lLabelTags.Add(label);
                // The dictionary throws an ArgumentException if the same Tag appears twice.
                lTextBoxTags.Add(tag, textBox);
            }

            viewTags();

            // Targets the window's label control defined in XAML, not the per-tag labels.
            label.Content = currentSession.brico.enabled == true ? "Nom de l'article" : "Titre";
        }

        private void buttonValid_Click(object sender, RoutedEventArgs e)
        {
            Beneficiairy userUpdator = currentSession.userConnected.beneficiary;
            DateTime updatedDate = DateTime.Now;
            String oldBC = copy.bareCode;

            if (textBoxBareCode.Text == "") { MessageBox.Show("Le Code-barres est obligatoire.", "Erreur"); return; }
            // The new barcode is written to the object for validation and the old one is put back
            // if validation fails, so the shared copy object keeps only what is saved.
            this.copy.bareCode = textBoxBareCode.Text;
            String err = copy.IsValidated()[0];
            // A validation error stops the save only when the new barcode differs from the old
            // one; an error while the barcode is unchanged still lets the save go ahead.
            if (err != "" && oldBC != this.copy.bareCode) { this.copy.bareCode = oldBC; MessageBox.Show(err, "Erreur"); return; }

            // The updater and time are stamped only after validation, so a rejected edit does not
            // change them.
            copy.updatedAt = updatedDate;
            copy.updatedBy = userUpdator;
            this.copy.Save(null);
            // Copy.reset runs after every successful save, before statut is set.
            Copy.reset();

            statut = true;

            MessageBox.Show("L'exemplaire a été modifié.", "Information");

            this.Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Each pass clears and re-adds the controls, starting both columns at row 12; labels go in
        /// column 2 and text boxes in column 3, and each pair lines up only if both collections
        /// keep the same tag order.
        /// </summary>
        private void viewTags()
        {
            int colonne = 2;
            int ligne = 12;

            foreach (Label label in lLabelTags)
            {
                if (grid.Children.Contains(label)) { grid.Children.Remove(label); }
                Grid.SetColumn(label, colonne);
                Grid.SetRow(label, ligne);
                ligne++;
                grid.Children.Add(label);

            }

            ligne = 12;
            foreach (Tag tag in lTextBoxTags.Keys)
            {

                TextBox textBox = lTextBoxTags[tag];
                if (grid.Children.Contains(textBox)) { grid.Children.Remove(textBox); }
                Grid.SetColumn(textBox, colonne + 1);
                Grid.SetRow(textBox, ligne);
                ligne++;
                grid.Children.Add(textBox);
            }
        }

        private void Window_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Every key release is passed on, letting the scanner handling write into the barcode
            // box whichever control has focus.
            scanReader.analyzerBarCode(sender, this.textBoxBareCode, e.Key);
        }
    }
}
