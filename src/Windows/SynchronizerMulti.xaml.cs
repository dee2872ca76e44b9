/*
 * Runs the multi-site data synchronisation on a background thread, shows its progress and closes
 * itself when it ends. The worker walks SiteSynchronizer.wsControllers in order, calls syncData
 * for each and rewrites the progress text. After the last step it saves the start time as the
 * last_date_update parameter. A one-second DispatcherTimer on the UI thread copies that text to
 * the label and closes the window once synchroActive is false, so text and synchroActive are
 * shared between the two threads.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Mediatheque.Entity;
using System.Windows.Controls;
using System.Windows.Threading;
using Mediatheque.Tools;
using System.Threading;

namespace Mediatheque.Windows
{
    /// <summary>
    /// Logique d'interaction pour SynchronizerMulti.xaml
    /// </summary>

    public partial class SynchronizerMulti : Window
    {
        DispatcherTimer timer;
        public bool synchroActive = false;
        public DateTime syncBeginDate;
        /// <summary>
        /// This instance initializer can read nbTotalStep because static fields are set before any
        /// instance is built; with three controllers the label starts at "Étape 0 / 3".
        /// </summary>
        string text = "Synchronisation des données multi-poste. Étape 0 / " + nbTotalStep + ". ";
        public SynchronizerMulti()
        {
            InitializeComponent();
            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);

            try {
                progress.IsIndeterminate = true;
                timer = new DispatcherTimer();
                timer.Tick += Each_Tick;
                timer.Interval = new TimeSpan(0, 0, 0, 1);
                timer.Start();
                Synchro();
            }
            catch {
                MessageBox.Show("Vous n'êtes pas connecté à internet.\nLa synchronisation multi-poste ne peut pas se faire.", "Information");
                this.Close();
            }
        }

        private void Each_Tick(object sender, EventArgs e)
        {
            labelProgressTitre.Content = text;
            if (!synchroActive){
                this.Close();
            }
        }

        private static int nbTotalStep = SiteSynchronizer.wsControllers.Count;

        public void Synchro()
        {
            new Thread(new ThreadStart(() => {
                synchroActive = true;
                MySql.Data.MySqlClient.MySqlTransaction remoteTransaction = null;
                System.Data.SQLite.SQLiteTransaction localTransaction = null;
                try
                {
                    syncBeginDate = DateTime.Now;
                    SiteSynchronizer ssync = new SiteSynchronizer();
                    int step = 1;
                    foreach (KeyValuePair<string, List<Dictionary<Type, Dictionary<string, string[]>>>> wsController in SiteSynchronizer.wsControllers)
                    {
                        ssync.syncData(wsController, remoteTransaction, localTransaction);
                        // Post-increment shows the number of steps already finished: with three
                        // controllers the label goes 1 / 3, 2 / 3, 3 / 3.
                        text = "Synchronisation des données multi-poste. Étape " + step++ + " / " + nbTotalStep + ". ";
                    }
                    // Reached only when every controller synced without an exception; the saved
                    // time is the one taken before the first step, formatted as yyyy-MM-dd
                    // HH:mm:ss.
                    Parameter lastDateUpdate = new Parameter("last_date_update", true);
                    lastDateUpdate.value = (syncBeginDate).ToString("yyyy-MM-dd HH:mm:ss");
                    lastDateUpdate.Save(null);
                }
                catch
                {
                    synchroActive = false;
                    MessageBox.Show("Une erreur s'est produite lors de la synchronisation multi-poste");
                    if (localTransaction != null) localTransaction.Rollback();
                    if (remoteTransaction != null) remoteTransaction.Rollback();
                }
                // Set on both the success and the failure path, so the next timer tick closes the
                // window.
                synchroActive = false;
            })).Start();
        }
    }
}
