/*
 * Shows a read-only summary of a Reference (its linked reference, category, medium, type, text
 * fields, price, image and tag values) and lets the user enter a barcode to create a new Copy of
 * it. The constructor fills every control from the reference, and viewTags then places one
 * generated label and text box pair per tag in the grid. Key releases anywhere in the window are
 * passed to a ScanReader that targets the barcode box. On confirm, a Copy is built, validated,
 * saved and added to the reference's copies, and the public copy and status fields tell the caller
 * what happened once the window closes.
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
    public partial class CopyAdd : Window
    {
        private CurrentSession currentSession = CurrentSession.getInstance();
        /// <summary>
        /// Holds the reference's image bytes for decoding; BitmapCacheOption.OnLoad makes WPF read
        /// the whole image when the frame is created.
        /// </summary>
        private MemoryStream memoryStream = new MemoryStream();
        /// <summary>
        /// Stays false unless the copy was saved, so a caller can test it after the window closes.
        /// </summary>
        public bool status = false;
        public Copy copy = null;
        private Reference reference;

        /// <summary>
        /// Maps each tag to its generated text box, while lLabelTags keeps the matching labels in
        /// the same insertion order.
        /// </summary>
        Dictionary<Tag, TextBox> lTextBoxTags = new Dictionary<Tag, TextBox>();
        List<Label> lLabelTags = new List<Label>();
        ScanReader scanReader = new ScanReader();

        public CopyAdd(Reference reference)
        {
            InitializeComponent();
            Mediatheque.Tools.Background.setIcon(this);
            Mediatheque.Tools.Background.setTitle(this);
            this.reference = reference;
            InitializeInterface();
        }

        private void InitializeInterface()
        {
            List<Tag> lTags = null;

            comboBoxLinkRef.ItemsSource = new List<Reference>();

            // ItemsSource is cleared first because WPF throws when Items is changed while an
            // ItemsSource is set.
            if (reference.linkReference != null && reference.linkReference.Id != "-1")
            {
                comboBoxLinkRef.ItemsSource = null;
                comboBoxLinkRef.Items.Add(reference.linkReference);
                comboBoxLinkRef.SelectedValue = reference.linkReference.Id;
            }

            comboBoxCategory.ItemsSource = new List<Category> { reference.category };
            comboBoxMedium.ItemsSource = new List<Medium> { reference.medium };

            // Replaces any selection made above, falling back to "0" when there is no linked
            // reference.
            comboBoxLinkRef.SelectedValue = reference.linkReference != null ? reference.linkReference.Id : "0";
            comboBoxCategory.SelectedValue = reference.category != null ? reference.category.Id : "0";
            comboBoxMedium.SelectedValue = reference.medium.Id;
            comboBoxType.Text = reference.type;

            textBoxLabel.Text = reference.name;
            textBoxCode.Text = reference.reference;
            textBoxDescription.Text = reference.description;
            // "C" formats the price as currency in the current culture.
            textBoxPrice.Text = reference.price.ToString("C");
            if (reference.image != null && reference.image.Length > 0)
            {
                // The bytes are copied into the local stream and rewound to position 0 so the
                // decoder reads from the start.
                reference.image.WriteTo(memoryStream); memoryStream.Seek(0, SeekOrigin.Begin);
                boxImage.Source = BitmapFrame.Create(memoryStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                boxImage.Width = boxImage.Source.Width; boxImage.Height = boxImage.Source.Height;
            }
            else
            {
                boxImage.Source = new BitmapImage(new Uri("/Icons/no-image.png", UriKind.Relative));
                boxImage.Width = boxImage.Source.Width; boxImage.Height = boxImage.Source.Height;
            }

            // When both modes are enabled, the second assignment wins and the "2" tag list is
            // used.
            if (currentSession.media.enabled) { lTags = Mediatheque.Entity.Tag.GetAll("1", ""); }
            if (currentSession.brico.enabled) { lTags = Mediatheque.Entity.Tag.GetAll("2", ""); }

            foreach (Tag tag in lTags)
            {
                Label label = new Label();
                // Any character other than a letter, a digit or '_', such as '/' or a space, is
                // swapped for '_' because WPF rejects it in an element Name.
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

                // The text box stays empty when the reference has no value for this tag.
                if (reference.tags.ContainsKey(tag))
                {
                    textBox.Text = reference.tags[tag];
                }



                lLabelTags.Add(label);
                // Adding the same Tag twice would throw an ArgumentException from the dictionary.
                lTextBoxTags.Add(tag, textBox);
            }

            viewTags();

            // Refers to the window's own label control, not the loop variable above.
            label.Content = currentSession.brico.enabled == true ? "Nom de l'article" : "Titre";
        }

        private void buttonValid_Click(object sender, RoutedEventArgs e)
        {
            Beneficiairy userCreator = currentSession.userConnected.beneficiary;
            Beneficiairy userUpdator = null;

            DateTime createdDate = DateTime.Now;
            // updatedAt gets a fixed constant timestamp rather than the current time, and
            // updatedBy stays null.
            DateTime updatedDate = new DateTime(1, 1, 1, 1, 1, 1);

            // Only an empty string is rejected, so a barcode made of spaces passes this check.
            if (textBoxBareCode.Text == "") { MessageBox.Show("Le Code-barres est obligatoire.", "Erreur"); return; }
            Copy copy = new Copy()
            {
                bareCode = textBoxBareCode.Text,
                createdAt = createdDate,
                createdBy = userCreator,
                updatedAt = updatedDate,
                updatedBy = userUpdator,
                reference = this.reference,
                site = currentSession.site,
                Status = Status.get(Status.available)
            };
            // The first entry of the validation result holds the message, and an empty string
            // means the copy is valid.
            String err = copy.IsValidated()[0];
            if (err != "") { MessageBox.Show(err, "Erreur"); return; }
            copy.Save(null);
            // Adding the saved copy to the reference lets the caller's reference show it without
            // reloading.
            this.reference.copies.Add(copy);

            MessageBox.Show("L'exemplaire a été ajouté.", "Information");

            this.copy = copy;
            status = true;
            this.Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Rows start at 12, with labels in column 2 and text boxes in column 3, one row per tag;
        /// the nth label and the nth text box share a row only if both collections list the tags in
        /// the same order.
        /// </summary>
        private void viewTags()
        {
            int colonne = 2;
            int ligne = 12;

            foreach (Label label in lLabelTags)
            {
                // Removing the element first lets viewTags run again, since an element already in
                // a panel cannot be added a second time.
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
            // PreviewKeyUp tunnels from the window down, so each key release reaches the scanner
            // handling no matter which control has focus.
            scanReader.analyzerBarCode(sender, this.textBoxBareCode, e.Key);
        }
    }
}
