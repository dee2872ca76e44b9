using Mediatheque.Entity;
using Mediatheque.Windows;
using System;
using System.Windows;
using System.Windows.Threading;

namespace Mediatheque
{
    /// <summary>
    /// Sign-in window, the first the program shows once the local database is ready.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Whether the recurring multi-site synchronisation runs.
        /// </summary>
        public static bool working;

        /// <summary>
        /// Minutes between two runs of the recurring multi-site synchronisation.
        /// </summary>
        private const int synchroMinutes = 10;
        private static DispatcherTimer synchroTimer;

        public MainWindow()
        {
            InitializeComponent();
            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);
            textBoxLogin.Focus();
        }

        /// <summary>
        /// Starts the recurring multi-site synchronisation: every synchroMinutes minutes, while
        /// working is true, a SynchronizerMulti runs one full pass (all controllers, then
        /// last_date_update); the first tick after working turns false stops it. Callers run the
        /// first pass themselves. Must be called on the UI thread.
        /// </summary>
        public static void synchro()
        {
            if (synchroTimer == null)
            {
                synchroTimer = new DispatcherTimer();
                synchroTimer.Interval = TimeSpan.FromMinutes(synchroMinutes);
                synchroTimer.Tick += (sender, e) =>
                {
                    // Stopped while a pass runs, so ticks never pile up behind the dialog.
                    synchroTimer.Stop();
                    if (!working)
                    {
                        return;
                    }
                    // As in GeneralManager: the window closes itself in its constructor when the
                    // synchronisation can't start, and ShowDialog then throws.
                    try
                    {
                        new SynchronizerMulti().ShowDialog();
                    }
                    catch { }
                    synchroTimer.Start();
                };
            }
            synchroTimer.Start();
        }

        private void buttonValid_Click(object sender, RoutedEventArgs e)
        {
            User user = User.SignIn(textBoxLogin.Text, passwordBox.Password);
            if (user == null)
            {
                MessageBox.Show("Identifiant ou mot de passe incorrect.", "Erreur");
                return;
            }
            CurrentSession.getInstance().userConnected = user;
            DialogResult = true;
        }
    }
}
