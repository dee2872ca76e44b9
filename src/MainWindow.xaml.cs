using Mediatheque.Entity;
using System.Windows;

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

        public MainWindow()
        {
            InitializeComponent();
            Tools.Background.setIcon(this);
            Tools.Background.setTitle(this);
            textBoxLogin.Focus();
        }

        /// <summary>
        /// Starts the recurring multi-site synchronisation.
        /// </summary>
        public static void synchro()
        {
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
