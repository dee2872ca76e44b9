using Mediatheque.Entity;
using Mediatheque.Windows;
using Mediatheque.Windows.Menus;
using Mediatheque.Windows.Parameters;
using System;
using System.Windows;
using System.Windows.Threading;

namespace Mediatheque
{
    /// <summary>
    /// Logique d'interaction pour App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Builds the local database before anything reads a setting, then opens the session.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            int current = 0, maximum = 0;
            Migration.CreateMigrationTableIfNotExists();
            Migration.SqlMigration(ref current, ref maximum);
            CurrentSession.getInstance();

            // Queued behind the shutdown that the session asks for when a setting is missing, so
            // the start goes no further then.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Start));
        }

        /// <summary>
        /// The installer while the program is not set up yet, the central database
        /// synchronisation, the sign-in, the multi-site synchronisation when several posts share
        /// the data, then the main menu.
        /// </summary>
        private void Start()
        {
            if (new Parameter("firstStart", true).value == "1")
            {
                GeneralManager installer = new GeneralManager();
                installer.ShowDialog();
                if (installer.close)
                {
                    Shutdown();
                    return;
                }
            }

            new Synchronizer().ShowDialog();

            MainWindow signIn = new MainWindow();
            if (signIn.ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            // As GeneralManager does when multi-post is switched on: one full pass, then the
            // recurring one.
            if (CurrentSession.getInstance().multiPost.value == "1")
            {
                Mediatheque.MainWindow.working = true;
                try
                {
                    new SynchronizerMulti().ShowDialog();
                }
                catch { }
                Mediatheque.MainWindow.synchro();
            }

            // Home is the main menu: closing it ends the program.
            Home home = new Home();
            MainWindow = home;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            home.Show();
        }
    }
}
