/*
 * Edits the application's general settings in a window. The constructor copies the session's
 * current parameters and the stored remote-database parameters into the controls. The
 * remote-database parameters are Base64-decoded on the way in. The OK handler checks that every
 * required box is filled, writes each value back with Save, and then takes one of two paths. On
 * first start, it tests the database connection before clearing the firstStart flag. Otherwise, it
 * may open the multi-post synchronizer when multisite has just been switched on. The public end
 * and close flags let the caller tell how the window was left.
 */
using Mediatheque.Entity;
using Mediatheque.Entity.ConnectionSQL;
using Mediatheque.Tools;
using System;
using System.ComponentModel;
using System.Data.SQLite;
using System.Windows;

namespace Mediatheque.Windows.Parameters
{
    public partial class GeneralManager : Window
    {
        /// <summary>
        /// Set to true only at the end of a completed OK path, after the settings are saved and the
        /// first-start check, if any, has passed.
        /// </summary>
        public bool end = false;

        /// <summary>
        /// Holds the multisite state as it was when the window opened, so that the OK handler can
        /// spot an off-to-on change.
        /// </summary>
        private bool synchroMultiOld;

        CurrentSession session = CurrentSession.getInstance();
        /// <summary>
        /// Holds "1" until the first successful configuration. While it is "1", Cancel is refused
        /// and OK must pass a connection test.
        /// </summary>
        Parameter firstStart = new Parameter("firstStart", true);
        /// <summary>
        /// These five parameters are read and written as Base64 text. The boxes show decoded
        /// values, and encoded values are saved.
        /// </summary>
        Parameter paramJalleviaServeur = new Parameter("jalleviaServeur", true);
        Parameter paramJalleviaPort = new Parameter("jalleviaPort", true);
        Parameter paramJalleviaDatabase = new Parameter("jalleviaDatabase", true);
        Parameter paramJalleviaUID = new Parameter("jalleviaUID", true);
        Parameter paramJalleviaPassword = new Parameter("jalleviaPassword", true);

        public GeneralManager()
        {
            InitializeComponent();
            
            System.Collections.Generic.List<Site> sites = Site.GetAll(" enabled = 1 ");
            // A disabled current site is added back to the enabled list unless its Id is "-1", so
            // the session's site can still be selected below.
            if(!CurrentSession.getInstance().site.enabled && CurrentSession.getInstance().site.Id != "-1")
            {
                sites.Add(CurrentSession.getInstance().site);
            }
            comboBoxSite.ItemsSource = sites;
            
            comboBoxSite.SelectedValue = session.site.Id;

            // Flags are stored as the strings "1" and "0", so any other stored value leaves the
            // box unchecked.
            checkBoxActivated.IsChecked = (session.depositCheck.value == "1");

            checkBoxFreeLoaning.IsChecked = (session.freeLoaning.value == "1");

            textBoxMaxLoaning.Text = session.maxLoaning.value;

            textBoxMaxLate.Text = session.maxLate.value;

            checkBoxMultisite.IsChecked = (session.multiPost.value == "1");
            // Compared with the checkbox on OK: the synchronizer runs only when this was false and
            // the box is now checked.
            synchroMultiOld = (session.multiPost.value == "1");

            textBoxUrlWallet.Text = session.url.value;

            // The decoded values are shown as plain text, the password included. On OK they are
            // encoded again.
            textBoxJalleviaServer.Text = Encode.Base64Decode(paramJalleviaServeur.value);

            textBoxJalleviaPort.Text = Encode.Base64Decode(paramJalleviaPort.value);

            textBoxJalleviaDatabase.Text = Encode.Base64Decode(paramJalleviaDatabase.value);

            textBoxJalleviaUID.Text = Encode.Base64Decode(paramJalleviaUID.value);

            textBoxJalleviaPassword.Text = Encode.Base64Decode(paramJalleviaPassword.value);

            textBoxMultiEnvironment.Text = session.wsEnvironment.value;
        }

        private void buttonValid_Click(object sender, RoutedEventArgs e)
        {
            //Check if all inputs are filled
            if (textBoxUrlWallet.Text.Replace(" ", "") == "")
            {
                MessageBox.Show("L'URL du porte-monnaie est obligatoire.", "Information");
                return;
            }
            if (textBoxJalleviaServer.Text.Replace(" ", "") == "")
            {
                MessageBox.Show("Le serveur de GEST'it est obligatoire.", "Information");
                return;
            }
            if (textBoxJalleviaPort.Text.Replace(" ", "") == "")
            {
                MessageBox.Show("Le port de GEST'it est obligatoire.", "Information");
                return;
            }
            if (textBoxJalleviaDatabase.Text.Replace(" ", "") == "")
            {
                MessageBox.Show("Le nom de la base de données de GEST'it est obligatoire.", "Information");
                return;
            }
            if (textBoxJalleviaUID.Text.Replace(" ", "") == "")
            {
                MessageBox.Show("L'UID de connexion de GEST'it est obligatoire.", "Information");
                return;
            }
            if (textBoxJalleviaPassword.Text.Replace(" ", "") == "")
            {
                MessageBox.Show("Le mot de passe de GEST'it est obligatoire.", "Information");
                return;
            }
            if (textBoxMaxLoaning.Text.Replace(" ", "") == "")
            {
                MessageBox.Show("Le nombre d'emprunts maximum est obligatoire.", "Information");
                return;
            }
            if (textBoxMaxLate.Text.Replace(" ", "") == "")
            {
                MessageBox.Show("Le nombre maximum de retards est obligatoire.", "Information");
                return;
            }
            // The environment box is required only when multisite is checked.
            if (checkBoxMultisite.IsChecked.Value && textBoxMultiEnvironment.Text.Replace(" ", "") == "")
            {
                MessageBox.Show("L'environnement pour le multiposte est obligatoire.", "Information");
                return;
            }

            //Save the site settings
            CurrentSession.getInstance().site = (Site) comboBoxSite.SelectedItem;

            // Reads the site that was just assigned through getInstance(). This relies on the
            // session field holding that same instance.
            Parameter paramSite = new Parameter("site", true);
            paramSite.value = session.site.Id;
            paramSite.Save();

            //Save the deposit check
            session.depositCheck.value = (checkBoxActivated.IsChecked.Value ? "1" : "0");
            // Each checkbox is written as "1" or "0", the same values the constructor tests for.
            session.depositCheck.Save();

            //Save the free loaning option
            session.freeLoaning.value = (checkBoxFreeLoaning.IsChecked.Value ? "1" : "0");
            session.freeLoaning.Save();

            //Save the maximum of loanings
            session.maxLoaning.value = textBoxMaxLoaning.Text;
            // Both maximums are saved as raw text. They are only checked to be non-empty, not to
            // be numbers.
            session.maxLoaning.Save();

            //Save the maximum of lates
            session.maxLate.value = textBoxMaxLate.Text;
            session.maxLate.Save();

            //Save the multisite config
            session.multiPost.value = (checkBoxMultisite.IsChecked.Value ? "1" : "0");
            session.multiPost.Save();

            //Save the wallet URL config
            session.url.value = textBoxUrlWallet.Text;
            session.url.Save();

            // Save the GEST'it config
            paramJalleviaServeur.value = Encode.Base64Encode(textBoxJalleviaServer.Text);
            // All values are assigned first and saved afterwards. The encoding mirrors the
            // decoding done in the constructor.
            paramJalleviaPort.value = Encode.Base64Encode(textBoxJalleviaPort.Text);
            paramJalleviaDatabase.value = Encode.Base64Encode(textBoxJalleviaDatabase.Text);
            paramJalleviaUID.value =  Encode.Base64Encode(textBoxJalleviaUID.Text);
            paramJalleviaPassword.value = Encode.Base64Encode(textBoxJalleviaPassword.Text);
            session.wsEnvironment.value = textBoxMultiEnvironment.Text;
            paramJalleviaServeur.Save();
            paramJalleviaPort.Save();
            paramJalleviaDatabase.Save();
            paramJalleviaUID.Save();
            paramJalleviaPassword.Save();
            session.wsEnvironment.Save();

            //Is this the first start ?
            if (firstStart.value == "1")
            {
                // The connection strings are refreshed so that the values just saved are used.
                // Opening the "jallevia" instance then acts as the connection test. If it fails,
                // the parameters stay saved but firstStart stays "1", and the window stays open
                // for correction.
                try
                {
                    //Refresh the connection strings
                    ConnectionSQL.refreshConfig();

                    //Check if connection possible to the beneficiairy database
                    ConnectionSQL.getDbInstance("jallevia");
                }
                catch
                {
                    MessageBox.Show("Il y a une erreur dans les informations liées aux bases de données.", "Erreur");
                    return;
                }

                //Now, it's no the first start
                firstStart.value = "0";
                // The first-start flag is cleared only after the connection test succeeds, so a
                // failed install asks for setup again.
                firstStart.Save();

                MessageBox.Show("L'installation est terminée.", "Information");
            }
            //No of course, the software is not a new one
            else
            {
                //Update the working state of the software
                MainWindow.working = checkBoxMultisite.IsChecked.Value;
                // The synchronizer dialog runs only on an off-to-on multisite change. Any
                // exception it throws is ignored, and MainWindow.synchro() is then called either
                // way.
                if (!synchroMultiOld && MainWindow.working)
                {
                    SynchronizerMulti synchroMulti = new SynchronizerMulti();
                    try
                    {
                        synchroMulti.ShowDialog();
                    }
                    catch { }
                    MainWindow.synchro();
                }

                //Inform to the user the database connection must be refreshed
                MessageBox.Show("Les informations ont été modifiées.\nSi les informations liées aux bases de données ont été modifiées. Merci de redémarrer l'application.", "Information");
            }
           
            // Reached only by the paths that did not return early. The Closing handler reads this
            // value.
            end = true;

            //Close this window
            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            //If it's the first start, there's no choice the configuration must has been done
            if (firstStart.value == "1")
            {
                // During first start this button refuses to close the window, so that the
                // configuration gets done.
                MessageBox.Show("Vous procédez à l'installation. Impossible de fermer cette fenêtre.", "Information");
                return;
            }

            //Close this window, but saving is cancelled
            Close();
        }

        /// <summary>
        /// Set by the Closing handler when the window closes before end was set, for example
        /// through Cancel.
        /// </summary>
        public bool close = false;
        new private void DataWindow_Closing(object sender, CancelEventArgs e)
        {
            if(!end) close = true; 
        }
    }
}
