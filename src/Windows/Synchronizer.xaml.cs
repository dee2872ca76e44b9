/*
 * Runs the data synchronisation on a worker thread while a one-second timer on the UI thread shows
 * its progress. The worker fills current, maximum and text, and each tick copies them into the
 * progress bar and label, so the worker never touches a control. Steps run in a fixed order, with
 * SQL migrations first. The window closes itself on the first tick after the worker has ended with
 * its flag clear, so a caller that uses ShowDialog waits until the work is done.
 */
using MySql.Data.MySqlClient;
using Mediatheque.Tools;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Mediatheque.Windows
{
    /// <summary>
    /// Logique d'interaction pour Synchronizer.xaml
    /// </summary>
    public partial class Synchronizer : Window
    {
        private Entity.ConnectionSQL.ConnectionSQL connection = null;
        private Entity.ConnectionSQL.ConnectionSQLite m_dbConnection = null;

        private int current;
        private int maximum;
        /// <summary>
        /// Matches the five step methods that Synchro calls, so the labels end at 5 / 5.
        /// </summary>
        private static int nbTotalStep = 5;
        private int currentStep = 1;
        /// <summary>
        /// Shown until the first step replaces it, so the label starts at step 0.
        /// </summary>
        private String text = "Synchronisation des données. Étape 0 / " + nbTotalStep + ". ";

        private DispatcherTimer timer;
        private Thread thread;
        public bool synchroActive;

        /// <summary>
        /// Constructeur de la classe
        /// </summary>
        public Synchronizer()
        {
            this.InitializeComponent();

            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);

            this.progress.Minimum = 0;

            this.timer = new DispatcherTimer();
            this.timer.Tick += new EventHandler(Each_Tick);
            this.timer.Interval = new TimeSpan(0, 0, 0, 1); // 1 secondes

            // The timer starts before Synchro, but its first tick cannot run until the constructor
            // returns, because ticks run on this same UI thread. By then the thread field that
            // Each_Tick reads is assigned.
            this.timer.Start();

            Synchro();
        }

        private void Each_Tick(object sender, EventArgs e)
        {
            progress.Value = current;
            progress.Maximum = maximum;
            labelProgressTitre.Content = text;

            // synchroActive starts false, so the window also waits for the worker thread to end:
            // a tick that fires before the worker sets the flag (a slow connection) does not close
            // it, and ShowDialog returns only once the synchronisation is over.
            if (this.synchroActive == false && !this.thread.IsAlive)
            {
                this.Close();
            }
        }

        public void Synchro()
        {
            thread = new Thread(delegate ()
            {
                try
                {
                    connection = Entity.ConnectionSQL.ConnectionSQL.getDbInstance("jallevia");
                    m_dbConnection = Entity.ConnectionSQL.ConnectionSQLite.getDbInstance();
                   
                    // Set only after both connections are obtained; if getting them throws, the
                    // flag stays false and the first tick after the thread ends closes the window.
                    this.synchroActive = true;

                    getSqlMigration();
                    getAccountingCodes();
                    getBeneficiaire();
                    getProfiles();
                    getUsers();

                    // Reached only when all five steps finish without an exception, so a failed
                    // run keeps the previous update date.
                    updateDateUpdate();
                    this.synchroActive = false;
                  
                }
                catch (MySql.Data.MySqlClient.MySqlException ex)
                {
                    MessageBox.Show("MYSQL " + ex.Message);
                }
                catch (System.Data.SQLite.SQLiteException ex)
                {
                    MessageBox.Show("SQLITE " + ex.Message);
                }
            });

            thread.Start();
        }

        private void getSqlMigration()
        {
            this.current = 0;
            // currentStep++ yields the value before incrementing, so the five steps read 1 / 5
            // through 5 / 5. Resetting current to 0 makes each step's bar start empty.
            this.text = "Mise à jour des données. Étape " + (currentStep++) + " / " + nbTotalStep + ". ";
            Entity.Migration.CreateMigrationTableIfNotExists();

            Entity.Migration.SqlMigration(ref this.current, ref this.maximum);

        }

        private void getAccountingCodes()
        {
            this.current = 0;
            this.text = "Synchronisation des données. Étape " + (currentStep++) + " / " + nbTotalStep + ". ";
            // Fixed at 2 to match the two SyncAccountingCode calls below.
            this.maximum = 2;

            JalleviaSynchronizer.SyncAccountingCode(ref this.current, "wallet");
            JalleviaSynchronizer.SyncAccountingCode(ref this.current, "beneficiairy");
        }

        private void getBeneficiaire()
        {
            this.current = 0;
            this.text = "Synchronisation des données. Étape " + (currentStep++) + " / " + nbTotalStep + ". ";

            JalleviaSynchronizer.SyncBeneficiairies(ref this.current, ref this.maximum);

        }

        private void getUsers()
        {
            this.current = 0;
            this.text = "Synchronisation des données. Étape " + (currentStep++) + " / " + nbTotalStep + ". ";

            JalleviaSynchronizer.SyncUsers(ref this.current, ref this.maximum);
        }

        private void getProfiles()
        {
            this.current = 0;
            this.text = "Synchronisation des données. Étape " + (currentStep++) + " / " + nbTotalStep + ". ";

            JalleviaSynchronizer.SyncProfiles(ref this.current, ref this.maximum);
        }

        private void updateDateUpdate()
        {
            Entity.Parameter dateUpdate = Entity.CurrentSession.getInstance().dateUpdate;
            // Stored as text in year-month-day, 24-hour form.
            dateUpdate.value = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            dateUpdate.Save();
        }
    }
}
