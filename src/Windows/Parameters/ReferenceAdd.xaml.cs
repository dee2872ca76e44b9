/*
 * Collects a new catalogue reference and saves it together with its copies. The reference has a
 * medium, a category, an optional linked reference, a type, a price, an image, one value per tag
 * and a list of copy barcodes. InitializeInterface fills the combo boxes and builds one label and
 * text box per tag, and viewTags places them in grid rows. The image bytes live in the
 * memoryStream field, which the load, delete and search handlers replace or fill, and validation
 * copies them into the reference. Each copy row is a horizontal StackPanel holding a TextBox and a
 * delete Button that share one Copy in their Tag; validation, lost-focus and search all walk
 * stackPanelBareCode's rows to reach them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Mediatheque.Entity;
using Mediatheque.Tools;
using System.Drawing.Imaging;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace Mediatheque.Windows.Parameters
{
    public partial class ReferenceAdd : Window
    {
        /// <summary>
        /// Session from CurrentSession.getInstance; it supplies the connected user, the site and
        /// the media/brico mode flags that choose the tag set and the label wording.
        /// </summary>
        CurrentSession currentSession = CurrentSession.getInstance();
        /// <summary>
        /// Set only by a successful save in buttonValid_Click, just before the window closes, so a
        /// caller can read them afterwards; on cancel status stays false and reference stays null.
        /// </summary>
        public Boolean status = false;
        public Reference reference = null;
        /// <summary>
        /// Bytes of the chosen image; an empty stream means no image. Load and delete replace the
        /// instance, while search writes into it only while it is empty.
        /// </summary>
        MemoryStream memoryStream = new MemoryStream();
        /// <summary>
        /// One input box per tag. The search handler looks boxes up with newly built Tag instances,
        /// so those lookups depend on how Tag defines equality.
        /// </summary>
        Dictionary<Tag,  TextBox> lTextBoxTags = new Dictionary<Tag, TextBox>();
        /// <summary>
        /// Labels are added in the same loop as the tag boxes, so viewTags can pair the nth label
        /// with the nth box.
        /// </summary>
        List<Label> lLabelTags = new List<Label>();

        /// <summary>
        /// InitializeComponent must run first, because InitializeInterface uses the named controls
        /// it creates.
        /// </summary>
        public ReferenceAdd()
        {
            InitializeComponent();
            Mediatheque.Tools.Background.setIcon(this);
            Mediatheque.Tools.Background.setTitle(this);
            this.InitializeInterface();
        }

        private void InitializeInterface()
        {
            // A placeholder "Aucune" category is put first and selected, so the combo box never
            // starts without a selection.
            List<Category> lCategory = Category.GetAll("").OrderBy(c => c.name).ToList();
            lCategory.Insert(0, new Category(){ Name = "Aucune"});
            comboBoxCategory.ItemsSource = lCategory;
            comboBoxCategory.SelectedIndex = 0;
            // Only enabled media are offered, sorted by name. Index 0 selects the first one, and
            // an empty list is caught later by the Items.Count check in buttonValid_Click.
            comboBoxMedium.ItemsSource = Medium.GetAll("").Where(m => m.enabled == true).OrderBy(m => m.name);
            comboBoxMedium.SelectedIndex = 0;
            List<Reference> lReference = Reference.GetAll("" ,"").OrderBy(r => r.name).ToList();
            // Placeholder "Aucun" entry; buttonValid_Click treats a selected reference whose Id is
            // "-1" as no link.
            lReference.Insert(0, new Reference(){ name = "Aucun"});
            comboBoxLinkRef.ItemsSource = lReference;
            comboBoxLinkRef.SelectedValue = -1;
            comboBoxType.SelectedIndex = 0;
            List<Tag> lTag = null;
            // Media mode loads tag set "1" and brico mode loads set "2"; when both flags are true
            // the second assignment wins.
            if (this.currentSession.media.enabled == true)
                lTag = Mediatheque.Entity.Tag.GetAll("1", "");
            if (this.currentSession.brico.enabled == true)
                lTag = Mediatheque.Entity.Tag.GetAll("2", "");
            foreach (Tag tag in lTag)
            {
                Label label = new Label();
                // Every character that is not a letter, digit or underscore becomes "_", for
                // example "Date de sortie" gives "labelTagDate_de_sortie".
                label.Name = "labelTag" + Regex.Replace(tag.name, @"[^\p{L}\p{Nd}_]", "_");
                label.Content = tag.name;
                label.Height = 30;
                label.Width = 200;
                label.Margin = new Thickness(10,1,0,0);
                TextBox textBox = new TextBox();
                textBox.Name = "textBoxTag" + Regex.Replace(tag.name, @"[^\p{L}\p{Nd}_]", "_");
                textBox.HorizontalAlignment = HorizontalAlignment.Left;
                textBox.Height = 30;
                textBox.Width = 200;
                this.lLabelTags.Add(label);
                // Dictionary.Add throws on a key that is already present, so each loaded tag must
                // be distinct under Tag's equality.
                this.lTextBoxTags.Add(tag, textBox);
            }
            this.viewTags();
            // Search stays disabled until textBoxCode has text; textBoxCode_Changed toggles it
            // afterwards.
            buttonSearch.IsEnabled = false;
            // The main label reads "Titre" in media mode and "Nom de l'article" in brico mode; the
            // missing-label error uses the same wording.
            this.label.Content = (currentSession.brico.enabled == false) ? ("Titre") : ("Nom de l'article");
        }

        /// <summary>
        /// Checks run in this order: a medium is selected, each barcode passes Copy.IsValidated and
        /// occurs only once, the label is filled, and the price parses. The first failure shows a
        /// message and returns before anything is saved; otherwise the reference is saved, then
        /// each copy.
        /// </summary>
        private void buttonValid_Click(object sender, RoutedEventArgs e)
        {
            Beneficiairy beneficiaryCreated = this.currentSession.userConnected.beneficiary;
            Beneficiairy beneficiaryUpdated = null;
            DateTime createdAt = DateTime.Now;
            // New records get the connected user's beneficiary as creator, a null updater and this
            // year-1 timestamp as their updated date, matching what newCopy uses.
            DateTime updatedAt = new DateTime(1, 1, 1, 1, 1, 1);
            Reference referenceLink = null;
            // The Items.Count test comes first, so the cast of SelectedItem is never tried when
            // the list is empty.
            if (comboBoxMedium.Items.Count == 0 || ((Medium)comboBoxMedium.SelectedItem).Id == "-1")
            {
                MessageBox.Show("Merci de sélectionner un support.", "Erreur");
                return;
            }
            Medium medium = (Medium) comboBoxMedium.SelectedItem;
            Category category = (Category) comboBoxCategory.SelectedItem;
            // The link is set only when the chosen entry is not the "-1" placeholder; otherwise
            // referenceLink stays null.
            if (((Reference) comboBoxLinkRef.SelectedItem).Id != "-1")
                referenceLink = (Reference) comboBoxLinkRef.SelectedItem;
            Double price = 0;
            String type = comboBoxType.Text.ToString();
            Dictionary<Tag, String> tags = new Dictionary<Tag, String>();
            MemoryStream stream = new MemoryStream();
            // Every copy is created as available at the session's site.
            Status status = Status.get(Status.available);
            Site site = this.currentSession.site;
            foreach (StackPanel stackPanel in this.stackPanelBareCode.Children)
            {
                foreach (Object o in stackPanel.Children)
                {
                    if (o is TextBox)
                    {
                        // This Copy exists only to run IsValidated; the copies that get saved are
                        // rebuilt later, once the reference exists.
                        Copy copy = new Copy()
                        {
                            bareCode = ((TextBox)o).Text,
                            createdBy = beneficiaryCreated,
                            createdAt = createdAt,
                            updatedBy = beneficiaryUpdated,
                            updatedAt = updatedAt,
                            Status = status,
                            site = site
                        };
                        List<String> lErrors = copy.IsValidated();
                        // IsValidated returns an empty string as its first element when the copy
                        // is valid, otherwise the message to show.
                        if (lErrors[0] != "")
                        {
                            MessageBox.Show(lErrors[0], "Erreur");
                            return;
                        }
                        // The scan compares against the Copy in each row's Tag, which
                        // textBoxCopyBareCode_ListFocus syncs on lost focus. A row always matches
                        // itself once, so a second match is a duplicate: with rows "A", "B", "A",
                        // checking "A" hits row 1 and then row 3 and stops.
                        Boolean copyExist = false;
                        foreach (StackPanel stackPanelChild in this.stackPanelBareCode.Children)
                        {
                            foreach (Object obj in stackPanelChild.Children)
                            {
                                if (obj is TextBox)
                                {
                                    Copy copyUnderValidate = ((TextBox)obj).Tag as Copy;
                                    if (copyUnderValidate.bareCode == copy.bareCode)
                                    {
                                        if (copyExist == true)
                                        {
                                            MessageBox.Show(copyUnderValidate.bareCode + " est déjà utilisé.", "Erreur");
                                            return;
                                        }
                                        copyExist = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (this.textBoxLabel.Text == "")
            {
                MessageBox.Show("Le " + ((currentSession.brico.enabled == false) ? ("titre") : ("nom de l'article")) + " est obligatoire.", "Erreur");
                return;
            }
            try
            {
                // Dots become commas and spaces are dropped before parsing with the current
                // culture, so "1 234.50" becomes "1234,50". Math.Abs turns "-3" into 3, and an
                // empty box fails to parse and is reported.
                price = Math.Abs(Double.Parse(textBoxPrice.Text.Replace(".", ",").Replace(" ", "")));
            }
            catch
            {
                MessageBox.Show("Le prix n'est pas correct.", "Erreur");
                return;
            }
            // Every tag gets an entry, including tags whose box is empty.
            foreach (Tag tag in lTextBoxTags.Keys)
                tags.Add(tag, lTextBoxTags[tag].Text);
            // The image bytes are copied into a new stream, so the reference does not share the
            // field that load and delete replace.
            memoryStream.WriteTo(stream);
            Reference reference = new Reference()
            {
                name = this.textBoxLabel.Text,
                description = this.textBoxDescription.Text,
                checkCaution = (Boolean)checkBoxCheck.IsChecked,
                reference = this.textBoxCode.Text,
                image = stream,
                createdBy = beneficiaryCreated,
                createdAt = createdAt,
                updatedBy = beneficiaryUpdated,
                updatedAt = updatedAt,
                price = price,
                medium = medium,
                linkReference = referenceLink,
                category = category,
                tags = tags,
                type = type
            };
            // The reference is saved before its copies, because each copy built below points to
            // it.
            reference.Save(null);
            List<Copy> lCopy = new List<Copy>();
            foreach (StackPanel stackPanel in this.stackPanelBareCode.Children)
            {
                foreach (Object o in stackPanel.Children)
                {
                    if (o is TextBox)
                    {
                        Copy copy = new Copy()
                        {
                            reference = reference,
                            bareCode = ((TextBox)o).Text,
                            createdBy = beneficiaryCreated,
                            createdAt = createdAt,
                            updatedBy = beneficiaryUpdated,
                            updatedAt = updatedAt,
                            Status = status,
                            site = site
                        };
                        copy.Save(null);
                        lCopy.Add(copy);
                    }
                }
            }
            MessageBox.Show("La référence a été ajoutée.", "Information");
            this.status = true;
            this.reference = reference;
            // The saved copies are attached to the returned reference so the caller gets both.
            this.reference.copies = lCopy;
            this.Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The current image is copied to memoryCapture and the field is reset before the dialog
        /// opens; if the dialog is cancelled the capture is written back, so the previous image is
        /// kept.
        /// </summary>
        private void buttonLoad_Click(object sender, RoutedEventArgs e)
        {
            MemoryStream memoryCapture = new MemoryStream();
            memoryStream.WriteTo(memoryCapture);
            memoryStream = new MemoryStream();
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "Sélectionnez une image";
            openFileDialog.Filter = "Image files (*.jpg, *.jpeg) | *.jpg; *.jpeg";
            if (openFileDialog.ShowDialog() == true)
            {
                FileStream fileStream = File.OpenRead(openFileDialog.FileName);
                byte[] data = new Byte[fileStream.Length];
                // The whole file is read into a byte array, and that array becomes the new
                // memoryStream holding the image bytes.
                fileStream.Read(data, 0, (Int32)fileStream.Length);
                fileStream.Dispose();
                memoryStream = new MemoryStream(data);
                try
                {
                    // The file is opened a second time for the preview; with the OnLoad cache
                    // option the bitmap is fully decoded before the finally block disposes the
                    // stream.
                    fileStream = File.Open(openFileDialog.FileName, FileMode.Open);
                    boxImage.Source = System.Windows.Media.Imaging.BitmapFrame.Create(fileStream, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                }
                catch (Exception exeption)
                {
                    MessageBox.Show(exeption.Message);
                }
                finally
                {
                    fileStream.Dispose();
                }
                // The image box takes the size of the loaded bitmap.
                this.boxImage.Width = boxImage.Source.Width;
                this.boxImage.Height = boxImage.Source.Height;
            }
            else
            {
                memoryCapture.WriteTo(memoryStream);
            }
        }

        private void buttonDelPicture_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the bytes means no image is saved; the preview falls back to the no-image
            // icon.
            memoryStream = new MemoryStream(); 
            this.boxImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Icons/no-image.png", UriKind.Relative));
            this.boxImage.Width = boxImage.Source.Width;
            this.boxImage.Height = boxImage.Source.Height;
        }

        /// <summary>
        /// Labels go in column 2 and boxes in column 3, both starting at row 13, so the nth label
        /// and the nth box share a row. Removing a control before adding it again lets this run
        /// repeatedly without duplicate grid children.
        /// </summary>
        private void viewTags()
        {
            Int32 gridViewColumn = 2;
            Int32 gridViewRow = 13;
            foreach (Label label in lLabelTags)
            {
                if (this.grid.Children.Contains(label) == true)
                    this.grid.Children.Remove(label);
                Grid.SetColumn(label, gridViewColumn);
                Grid.SetRow(label, gridViewRow);
                gridViewRow++;
                this.grid.Children.Add(label);
            }
            gridViewRow = 13;
            foreach (Tag tag in lTextBoxTags.Keys)
            {
                TextBox textBox = lTextBoxTags[tag];
                if (this.grid.Children.Contains(textBox) == true)
                    this.grid.Children.Remove(textBox);
                Grid.SetColumn(textBox, gridViewColumn + 1);
                Grid.SetRow(textBox, gridViewRow);
                gridViewRow++;
                this.grid.Children.Add(textBox);
            }
        }

        /// <summary>
        /// Adds one barcode row whose TextBox and delete Button both carry the same new Copy,
        /// prefilled with bareCode when one is given.
        /// </summary>
        private void newCopy(String bareCode = "")
        {
            DateTime createdAtCopy = DateTime.Now;
            DateTime updatedAtCopy = new DateTime(1, 1, 1, 1, 1, 1);
            Beneficiairy beneficiaryCreatedCopy = currentSession.userConnected.beneficiary;
            Beneficiairy beneficiaryUpdatedCopy = null;
            Status statusCopy = Status.get(Status.available);
            Site siteCopy = currentSession.site;
            // The temporary Id is minus the current Unix time in seconds, for example 1700000000 s
            // gives "-1700000000". The lost-focus check compares Ids to tell a row's own copy from
            // the others.
            Int64 seconds = (Int64)((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds);
            Copy copy = new Copy()
            {
                bareCode = bareCode,
                createdBy = beneficiaryCreatedCopy,
                createdAt = createdAtCopy,
                updatedBy = beneficiaryUpdatedCopy,
                updatedAt = updatedAtCopy,
                Status = statusCopy,
                site = siteCopy,
                Id = (-seconds).ToString()
            };
            TextBox newTextBox = new TextBox();
            newTextBox.Width = 150;
            // On lost focus the typed barcode is written into the Copy held in Tag, which the
            // duplicate checks read.
            newTextBox.LostFocus += textBoxCopyBareCode_ListFocus;
            newTextBox.Tag = copy;
            newTextBox.Text = copy.bareCode;
            Button newButton = new Button();
            newButton.Click += this.buttonDelCopy_Click;
            // The delete button's style and content are looked up by key in dictionaryResource.
            newButton.Style = (Style)dictionaryResource["StyleButtonDelImg"];
            newButton.Content = (StackPanel)dictionaryResource["panelButtonDelImg"];
            newButton.Tag = copy;
            StackPanel stackPanel = new StackPanel();
            stackPanel.Orientation = Orientation.Horizontal;
            stackPanel.Children.Add(newTextBox);
            stackPanel.Children.Add(newButton);
            stackPanel.Margin = new Thickness(0,2,0,2);
            this.stackPanelBareCode.Children.Add(stackPanel);
        }

        private void buttonAddCopy_Click(object sender, RoutedEventArgs e)
        {
            this.newCopy();
        }

        private void buttonDelCopy_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            // The button's Parent is its row StackPanel, so removing that row drops both the text
            // box and its Copy.
            this.stackPanelBareCode.Children.Remove((StackPanel)button.Parent);
        }

        /// <summary>
        /// Queries a lookup service with the trimmed code and fills in fields only where they are
        /// still empty. The label and description are filled in every mode, publisher and author
        /// only in media-only mode, and the image only if none is loaded; then a copy row with the
        /// code is added.
        /// </summary>
        private async void buttonSearch_Click(object sender, RoutedEventArgs e)
        {
            HttpClient client = new HttpClient();
            JObject json = null;
            // A failed request or a reply that is not a JSON object is reported and counts as a
            // lookup that did not succeed.
            try
            {
                // A reply with a non-success status leaves json null, just like a failure does.
                var response = await client.GetAsync("http://lookup.example/search.php?code=" + this.textBoxCode.Text.Trim());
                if (response.IsSuccessStatusCode)
                {
                    string responseString = await response.Content.ReadAsStringAsync();
                    json = JObject.Parse(responseString);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            if (json != null)
            {
                // Fields the user already filled are left alone. A missing key makes the indexer
                // return null, so ToString throws, the empty catch swallows it and the field stays
                // unchanged.
                if (this.textBoxLabel.Text == "")
                {
                    try
                    {
                        this.textBoxLabel.Text = json["title"].ToString();
                    }
                    catch { }
                }
                if (this.textBoxDescription.Text == "")
                {
                    try
                    {
                        this.textBoxDescription.Text = json["description"].ToString();
                    }
                    catch { }
                }
                // With both modes enabled only the tag boxes of set "2" exist.
                if (this.currentSession.media.enabled == true && this.currentSession.brico.enabled == false)
                {
                    Tag tagEditor = new Tag(Mediatheque.Entity.Tag.publisherTagId);
                    if (this.lTextBoxTags[tagEditor].Text == "")
                    {
                        try
                        {
                            this.lTextBoxTags[tagEditor].Text = json["publisher"].ToString();
                        }
                        catch { }
                    }
                    Tag tagAuthor = new Tag(Mediatheque.Entity.Tag.authorTagId);
                    if (this.lTextBoxTags[tagAuthor].Text == "")
                    {
                        try
                        {
                            this.lTextBoxTags[tagAuthor].Text = json["author"].ToString();
                        }
                        catch { }
                    }
                }
                // The preview is bound to the image URL and its bytes are downloaded into
                // memoryStream so they can be saved with the reference.
                if (this.memoryStream.Length <= 0)
                {
                    try
                    {
                        this.boxImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(json["image"].ToString()));
                        System.Net.WebRequest.Create(json["image"].ToString()).GetResponse().GetResponseStream().CopyTo(this.memoryStream);
                    }
                    catch
                    {
                        this.memoryStream.WriteTo(new MemoryStream());
                    }
                }
                // After any parsed reply this adds a row, so the fallback below cannot run in that
                // case.
                this.newCopy(this.textBoxCode.Text.Trim());
            }
            // This runs only when no usable reply came back and there are no rows yet. RaiseEvent
            // runs buttonAddCopy_Click synchronously, and then the new box receives the code; its
            // Copy picks up the text only when the box loses focus.
            if (this.textBoxCode.Text.Trim() != "" && this.stackPanelBareCode.Children.Count == 0)
            {
                this.buttonAddCopy.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                foreach (StackPanel stackPanel in this.stackPanelBareCode.Children)
                {
                    foreach (Object o in stackPanel.Children)
                    {
                        if (o is TextBox)
                            ((TextBox)o).Text = this.textBoxCode.Text.Trim();
                    }
                }
            }
        }

        private void textBoxCode_Changed(object sender, RoutedEventArgs e)
        {
            // Any non-empty text enables search, including text made only of spaces, since it is
            // not trimmed here.
            if (this.textBoxCode.Text != "")
                this.buttonSearch.IsEnabled = true;
            else
                this.buttonSearch.IsEnabled = false;
        }

        /// <summary>
        /// Syncs the box's text into its Copy, then shows the first validation error. If the
        /// barcode is valid, it shows a duplicate message when another row with a different Id
        /// holds the same barcode; otherwise labelError ends up empty.
        /// </summary>
        private void textBoxCopyBareCode_ListFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            Copy copy = textBox.Tag as Copy;
            if (copy != null)
            {
                copy.bareCode = textBox.Text;
                this.labelError.Content = copy.IsValidated()[0];
                if ((String)this.labelError.Content == "")
                {
                    foreach (StackPanel stackPanel in this.stackPanelBareCode.Children)
                    {
                        foreach (Object o in stackPanel.Children)
                        {
                            if (o is TextBox)
                            {
                                Copy copyText = ((TextBox)o).Tag as Copy;
                                if (copyText.Id != copy.Id && copyText.bareCode == copy.bareCode)
                                {
                                    this.labelError.Content = copyText.bareCode + " est déjà utilisé.";
                                }
                            }
                        }
                    }
                }
            }
        }

        private void comboBoxType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Rental enables the deposit option and sale disables it; both reset it to unchecked.
            // Text still holds the previous choice while SelectionChanged runs, so the new item is read.
            if ((((ComboBox)sender).SelectedItem as ComboBoxItem)?.Content.ToString() == "Location")
            {
                // A rental lets the user tick the deposit check, starting unchecked.
                this.checkBoxCheck.IsEnabled = true;
                this.checkBoxCheck.IsChecked =  false;
            }
            else if ((((ComboBox)sender).SelectedItem as ComboBoxItem)?.Content.ToString() == "Vente")
            {
                this.checkBoxCheck.IsEnabled = false;
                this.checkBoxCheck.IsChecked = false;
            }
        }
    }
}
