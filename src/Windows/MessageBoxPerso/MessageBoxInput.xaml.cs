/*
 * Modal prompt that reads a whole number. The caller supplies the window title, heading, field
 * label and both button captions, then reads valueReturn after the window closes. OK keeps the
 * window open until the text parses as a long; cancel stores 0.
 */
using Mediatheque.Tools;
using System;
using System.Windows;

namespace Mediatheque.Windows.MessageBoxPerso
{
    /// <summary>
    /// Logique d'interaction pour MessageBoxInput.xaml
    /// </summary>
    public partial class MessageBoxInput : Window
    {
        /// <summary>
        /// Stays at its default of 0 if the window is closed without pressing OK.
        /// </summary>
        public long valueReturn;
        
        public MessageBoxInput(String titleWindow, String textWindow, String messageLabel, String buttonValidate, String buttonCancel)
        {
            InitializeComponent();
            Mediatheque.Tools.Background.setTitle(this);
            Mediatheque.Tools.Background.setIcon(this); 

            //Mise en place du contenu des éléments graphiques
            this.Title = titleWindow;
            this.labelTitle.Content = textWindow;
            this.label.Content = messageLabel;
            this.okButton.Content = buttonValidate;
            this.NoButton.Content = buttonCancel;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Int64.Parse throws on empty, non-numeric or out-of-range text such as
                // 9223372036854775808; the catch then leaves the window open.
                valueReturn = Int64.Parse(textBoxLabel.Text);
                this.Close();
            } catch
            {
                MessageBox.Show("Le numéro de chèque n'est pas valide.", "Erreur");
            }
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            valueReturn = 0;
            this.Close();
        }
    }
}
