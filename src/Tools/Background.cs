using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Mediatheque.Tools
{
    /// <summary>
    /// The program's icon and title, shared by every window.
    /// </summary>
    static class Background
    {
        private const string programName = "Médiathèque";

        public static void setIcon(Window window)
        {
            window.Icon = new BitmapImage(new Uri("pack://application:,,,/Icons/icon.png"));
        }

        /// <summary>
        /// Puts the program's name before the window's own title, where it has one.
        /// </summary>
        public static void setTitle(Window window)
        {
            window.Title = string.IsNullOrEmpty(window.Title) ? programName : programName + " - " + window.Title;
        }
    }
}
