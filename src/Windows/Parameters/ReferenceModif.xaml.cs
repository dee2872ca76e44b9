/*
 * Edits an existing Reference in a modal dialog. The constructor fills the combo boxes, text
 * fields, image and one text box per tag from the reference. buttonValid_Click writes them back,
 * saves, and sets statut so the caller can refresh its list. The image bytes live in memoryStream:
 * the load, delete and online-search handlers replace or fill it, and validation copies it into
 * reference.image, while oldImage keeps the previous bytes during a file choice. Tag boxes are
 * built at run time, kept by Tag in lTextBoxTags and placed into grid by viewTags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Mediatheque.Entity;
using Mediatheque.Tools;


using System.Net;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System.IO;
using System.Net.Http;
using System.Drawing;
using static System.Net.Mime.MediaTypeNames;
using System.Windows.Threading;




namespace Mediatheque.Windows.Parameters
{
    /// <summary>
    /// Logique d'interaction pour ReferenceModif.xaml
    /// </summary>
    public partial class ReferenceModif : Window
    {
        /// <summary>
        /// The media and brico flags of this session decide which tag set is shown and which
        /// wording the title field uses.
        /// </summary>
        private CurrentSession currentSession = CurrentSession.getInstance();
        /// <summary>
        /// The constructor receives this object and validation overwrites its fields directly
        /// before calling Save.
        /// </summary>
        public Reference reference;

        /// <summary>
        /// buttonSearch_Click looks up boxes with newly built Tag instances, so those lookups find
        /// a box only when Tag equality matches them to the keys added here.
        /// </summary>
        private Dictionary<Tag, TextBox> lTextBoxTags = new Dictionary<Tag, TextBox>();
        private List<Label> lLabelTags = new List<Label>();
        /// <summary>
        /// Holds the bytes that were current before a file dialog opens, so cancelling can put them
        /// back.
        /// </summary>
        private MemoryStream oldImage = new MemoryStream();

        /// <summary>
        /// ReferenceManager reads this after ShowDialog; it becomes true only after a successful
        /// save.
        /// </summary>
        public bool statut = false;

        /// <summary>
        /// The image bytes that validation copies into reference.image; an empty stream means no
        /// image.
        /// </summary>
        private MemoryStream memoryStream = new MemoryStream();

        public ReferenceModif(Reference reference)
        {
            InitializeComponent();
            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);
            this.reference = reference;
            this.InitializeInterface();
        }

        private void InitializeInterface()
        {
            List<Tag> lTag = null;

            List<Category> lCat = Entity.Category.GetAll("").OrderBy(c => c.name).ToList();
            lCat.Insert(0, new Category { Name = "Aucune" });
            comboBoxCategory.ItemsSource = lCat;
            comboBoxMedium.ItemsSource = Entity.Medium.GetAll("").Where(m => m.enabled == true).OrderBy(m => m.name);
            List<Reference> lR = Entity.Reference.GetAll("","").OrderBy(r => r.name).ToList();
            // Placeholder for no linked reference; validation treats a selected item whose Id is
            // "-1" as no link.
            lR.Insert(0,new Reference { name = "Aucun" });
            comboBoxLinkRef.ItemsSource = lR;
            if (reference.linkReference != null && reference.linkReference.Id != "-1")
            {
                comboBoxLinkRef.SelectedValue = reference.linkReference.Id;
            }
            else
            {
                comboBoxLinkRef.SelectedValue = -1;
            }
            comboBoxCategory.SelectedValue = (reference.category != null) ? reference.category.Id : "0";
            comboBoxMedium.SelectedValue = reference.medium.Id;
            comboBoxType.Text = reference.type;
            textBoxLabel.Text = reference.name;
            textBoxCode.Text = reference.reference;
            textBoxDescription.Text = reference.description;
            // The "F" format uses two decimals in the current culture, for example 12.5 becomes
            // "12,50" or "12.50".
            textBoxPrice.Text = reference.price.ToString("F");
            checkBoxCheck.IsChecked = reference.checkCaution;

            // The bytes are copied into both streams, so the displayed stream and the backup are
            // separate from reference.image.
            if (reference.image != null && reference.image.Length > 0)
            {
                reference.image.WriteTo(memoryStream);
                reference.image.WriteTo(oldImage);

                BitmapImage img = new BitmapImage();
                img.BeginInit();
                // WriteTo leaves the position at the end, and BitmapImage reads from the current
                // position, so the stream is rewound first.
                memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                img.StreamSource = memoryStream;
                img.EndInit();
                boxImage.Source = img;
                boxImage.Width = boxImage.Source.Width;
                boxImage.Height = boxImage.Source.Height;
            }
            else
            {
                boxImage.Source = new BitmapImage(new System.Uri(@"/Icons/no-image.png", UriKind.Relative));
                boxImage.Width = boxImage.Source.Width;
                boxImage.Height = boxImage.Source.Height;
            }

            // If both flags are set, the second assignment wins and the brico tags (category "2")
            // replace the media ones.
            if (currentSession.media.enabled)
            {
                lTag = Entity.Tag.GetAll("1");
            }
            if (currentSession.brico.enabled)
            {
                lTag = Entity.Tag.GetAll("2");
            }

            foreach (Tag tag in lTag)
            {
                Label label = new Label();
                label.Margin = new Thickness(10, 1, 0, 0);
                // Any character other than a letter, a digit or "_", such as "/" or a space, is
                // replaced because a WPF element Name must be a valid identifier, and setting a
                // name containing one throws.
                label.Name = "labelTag" + Regex.Replace(tag.name, @"[^\p{L}\p{Nd}_]", "_");
                label.Content = tag.name;
                label.Height = 30;
                label.Width = 200;

                TextBox textBox = new TextBox();
                textBox.Name = "textBoxTag" + Regex.Replace(tag.name, @"[^\p{L}\p{Nd}_]", "_");
                textBox.HorizontalAlignment = HorizontalAlignment.Left;
                textBox.Height = 30;
                textBox.Width = 200;
                // A box gets a value only when the reference already has an entry for that tag;
                // otherwise it starts blank.
                if (reference.tags.ContainsKey(tag))
                {
                    textBox.Text = reference.tags[tag];
                }

                lLabelTags.Add(label);

                lTextBoxTags.Add(tag, textBox);
            }
            this.viewTags();


            // The XAML caption above the title box follows the active section.
            label.Content = (currentSession.brico.enabled == true) ? "Nom de l'article" : "Titre";
        }

        private void buttonValid_Click(object sender, RoutedEventArgs e)
        {
            Beneficiairy agent = currentSession.userConnected.beneficiary;
            DateTime now = DateTime.Now;
            double price = 0;
            Dictionary<Tag, string> dictTags = new Dictionary<Tag, string>();

            // Only an empty title blocks saving; a title made only of spaces passes.
            if (textBoxLabel.Text == "")
            {
                System.Windows.MessageBox.Show("Le " + ((currentSession.brico.enabled == true) ? "nom de l'article" : "titre") + " est obligatoire.", "Erreur");
                return;
            }

            try
            {
                // Dots become commas and spaces are removed before parsing in the current culture,
                // and Abs turns a negative value positive. For example "1 234.50" becomes
                // "1234,50", which is 1234.5 under a comma-decimal culture. A failure returns
                // before the reference is changed.
                price = Math.Abs(Double.Parse(textBoxPrice.Text.Replace(".", ",").Replace(" ", "")));
            }
            catch
            {
                System.Windows.MessageBox.Show("Le prix n'est pas correct.", "Erreur");
                return;
            }

            // Every box is read, empty ones included, so validation replaces reference.tags as a
            // whole.
            foreach (Tag tag in lTextBoxTags.Keys)
            {
                dictTags.Add(tag, lTextBoxTags[tag].Text);
            }

            // From here the reference is overwritten; every error path above returned before any
            // field changed.
            reference.checkCaution = (bool)checkBoxCheck.IsChecked;
            reference.category = (Category)comboBoxCategory.SelectedItem;
            reference.medium = (Medium)comboBoxMedium.SelectedItem;
            reference.type = comboBoxType.Text.ToString();
            // The Aucun placeholder is recognised by its Id "-1" and stored as no link.
            if (((Reference)comboBoxLinkRef.SelectedItem).Id != "-1")
            {
                reference.linkReference = (Reference)comboBoxLinkRef.SelectedItem;
            }
            else
            {
                reference.linkReference = null;
            }
            reference.name = textBoxLabel.Text;
            reference.reference = textBoxCode.Text;
            reference.description = textBoxDescription.Text;
            reference.updatedAt = now;
            reference.updatedBy = agent;
            reference.tags = dictTags;
            reference.price = price;
            // A new stream gets a copy of the current bytes, so later edits to memoryStream don't
            // reach the saved reference; an empty memoryStream saves an empty image.
            reference.image = new MemoryStream();
            memoryStream.WriteTo(reference.image);
            reference.Save();

            Reference.reset();
            statut = true;
            System.Windows.MessageBox.Show("La référence a été modifiée.", "Information");
            this.Close();

        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void buttonLoad_Click(object sender, RoutedEventArgs e)
        {
            /* l'image courante est stocké dans le memoryStream oldImage
             * avant de charger la nouvelle image
             */
            oldImage = new MemoryStream();
            // The current bytes are copied into a new oldImage first, then memoryStream is
            // replaced by an empty stream.
            memoryStream.WriteTo(oldImage);
            memoryStream = new MemoryStream();

            /* Ouvrez la boite de dialogue d'import */
            OpenFileDialog op = new OpenFileDialog();
            op.Title = "Sélectionnez une image";
            op.Filter = "Image files (*.jpg, *.jpeg) | *.jpg; *.jpeg";
            // Cancelling the dialog copies the backup from oldImage into the new, empty
            // memoryStream, and the displayed image stays as it was.
            if (op.ShowDialog() == true)
            {
                /* Transformez le fichier en MemoryStream pour l'insérer Blob en BDD */
                FileStream fs = File.OpenRead(op.FileName);
                // The whole file is read into memory and becomes the bytes to save; a second open
                // below is used only for display.
                byte[] data = new byte[fs.Length];
                fs.Read(data, 0, (int)fs.Length);
                fs.Dispose();
                memoryStream = new MemoryStream(data);

                /* Chargez l'image dans le form */
                try
                {
                    fs = File.Open(op.FileName, FileMode.Open);
                    // OnLoad decodes the image at once, so the file can be closed in finally while
                    // the image stays shown.
                    boxImage.Source = BitmapFrame.Create(fs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
                finally
                {
                    fs.Dispose();
                }
                // The box takes the size of whatever Source now holds.
                boxImage.Width = boxImage.Source.Width;
                boxImage.Height = boxImage.Source.Height;
            }
            else
            {
                /* Si aucun chargement, je remet l'image actuelle */
                oldImage.WriteTo(memoryStream);
            }
        }


        private void buttonDelPicture_Click(object sender, RoutedEventArgs e)
        {
            // With an empty stream, validation saves no image, and an online search may fill it
            // again.
            memoryStream = new MemoryStream(); /* vide la memoryStream */
            /* met l'image no-image à la place de l'image actuelle */
            boxImage.Source = new BitmapImage(new System.Uri(@"/Icons/no-image.png", UriKind.Relative));
            boxImage.Width = boxImage.Source.Width;
            boxImage.Height = boxImage.Source.Height;
        }

        private async void buttonSearch_Click(object sender, RoutedEventArgs e)
        {
            /***    Récupération du JSON   ***/

            HttpClient client = new HttpClient();
            JObject json = null;

            // The code is trimmed before lookup. A non-success status leaves every field
            // unchanged; a failed request or a reply that is not a JSON object is reported and
            // leaves them unchanged too.
            try
            {
                // The code is appended to the query string as typed, apart from the trim.
                HttpResponseMessage response = await client.GetAsync("http://geocodes.example/search.php?code=" + textBoxCode.Text.Trim());

                if (response.IsSuccessStatusCode)
                {
                    String webContent = await response.Content.ReadAsStringAsync();

                    json = JObject.Parse(webContent);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            if (json != null)
            {
                /***   Alimentation des champs   ***/

                if (textBoxLabel.Text == "")
                {
                    // A missing key gives null, so ToString throws; the empty catch leaves the
                    // field blank.
                    try { textBoxLabel.Text = json["title"].ToString(); } catch { }
                }

                if (textBoxDescription.Text == "")
                {
                    try { textBoxDescription.Text = json["description"].ToString(); } catch { }
                }

                // With both sections enabled only the brico tag boxes exist (see InitializeInterface).
                if (currentSession.media.enabled && !currentSession.brico.enabled)
                {
                    /***   Alimentation des champs supplémentaires pour la média   ***/
                    Tag tPub = new Tag(Entity.Tag.publisherTagId);
                    if (lTextBoxTags[tPub].Text == "")
                    {
                        try { lTextBoxTags[tPub].Text = json["publisher"].ToString(); } catch { }
                    }

                    Tag tAuthor = new Tag(Entity.Tag.authorTagId);
                    if (lTextBoxTags[tAuthor].Text == "")
                    {
                        try { lTextBoxTags[tAuthor].Text = json["author"].ToString(); } catch { }
                    }
                }


                // An image is fetched only when there are no bytes, so an existing or newly loaded
                // image is never replaced.
                if (memoryStream.Length <= 0)
                {
                    try
                    {
                        Uri imageUri = new Uri(json["image"].ToString(), UriKind.Absolute);
                        // Only absolute http or https addresses are used; any other scheme is
                        // skipped, and a malformed address throws into the catch.
                        if (imageUri.Scheme == Uri.UriSchemeHttp || imageUri.Scheme == Uri.UriSchemeHttps)
                        {
                            // The box shows the image straight from its URL, and the bytes are
                            // downloaded separately into memoryStream so that validation saves
                            // them.
                            boxImage.Source = new BitmapImage(imageUri);
                            var picture = System.Net.WebRequest.Create(imageUri).GetResponse().GetResponseStream();
                            picture.CopyTo(memoryStream);
                        }
                    }
                    catch { memoryStream.WriteTo(new MemoryStream()); }
                }
            }
        }

        /// <summary>
        /// The search button is enabled only while the code box has any text.
        /// </summary>
        private void textBoxCode_Changed(object sender, RoutedEventArgs e)
        {
            if (textBoxCode.Text != "")
            {
                buttonSearch.IsEnabled = true;
            }
            else
            {
                buttonSearch.IsEnabled = false;
            }
        }

        /// <summary>
        /// Labels go in column 2 and text boxes in column 3, both from row 13, one row per tag.
        /// Each control is removed before being added, because adding an element that already has
        /// this parent throws.
        /// </summary>
        private void viewTags()
        {
            int columnCounter = 2;
            int rowCounter = 13;

            foreach (Label label in lLabelTags)
            {
                if (grid.Children.Contains(label))
                {
                    grid.Children.Remove(label);
                }

                Grid.SetColumn(label, columnCounter);
                Grid.SetRow(label, rowCounter);
                rowCounter++;
                grid.Children.Add(label);
            }

            // The row is reset so the first text box lines up with the first label.
            rowCounter = 13;

            foreach (Tag key in lTextBoxTags.Keys)
            {
                TextBox textBox = lTextBoxTags[key];
                if (grid.Children.Contains(textBox))
                {
                    grid.Children.Remove(textBox);
                }

                Grid.SetColumn(textBox, columnCounter+1);
                Grid.SetRow(textBox, rowCounter);
                rowCounter++;
                grid.Children.Add(textBox);
            }

        }

        private void comboBoxType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Choosing a type always clears the deposit check. The box stays editable only for
            // "Location".
            // Text still holds the previous choice while SelectionChanged runs, so the new item is read.
            if ((((ComboBox)sender).SelectedItem as ComboBoxItem)?.Content.ToString() == "Location")
            {
                checkBoxCheck.IsEnabled = true;                
                checkBoxCheck.IsChecked = false;
            }
            else if ((((ComboBox)sender).SelectedItem as ComboBoxItem)?.Content.ToString() == "Vente")
            {
                checkBoxCheck.IsEnabled = false;
                checkBoxCheck.IsChecked = false;
            }
        }
    }
}
