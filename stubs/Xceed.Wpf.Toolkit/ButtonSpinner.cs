// Stand-in for the ButtonSpinner of the Extended WPF Toolkit (assembly Xceed.Wpf.Toolkit), which no
// package registry here serves: it shows its content beside an up and a down button, and each
// click raises Spin with the direction of the button.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit
{
    public enum SpinDirection
    {
        Increase,
        Decrease
    }

    public class SpinEventArgs : RoutedEventArgs
    {
        public SpinDirection Direction { get; private set; }

        public SpinEventArgs(SpinDirection direction)
        {
            Direction = direction;
        }
    }

    public abstract class Spinner : ContentControl
    {
        public event EventHandler<SpinEventArgs> Spin;

        protected void OnSpin(SpinEventArgs e)
        {
            if (Spin != null)
            {
                Spin(this, e);
            }
        }
    }

    public class ButtonSpinner : Spinner
    {
        public ButtonSpinner()
        {
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(DockPanel));
            FrameworkElementFactory buttons = new FrameworkElementFactory(typeof(StackPanel));
            buttons.SetValue(DockPanel.DockProperty, Dock.Right);
            buttons.AppendChild(SpinButton("▲", SpinDirection.Increase));
            buttons.AppendChild(SpinButton("▼", SpinDirection.Decrease));
            panel.AppendChild(buttons);
            panel.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            Template = new ControlTemplate(typeof(ButtonSpinner)) { VisualTree = panel };
        }

        private FrameworkElementFactory SpinButton(string text, SpinDirection direction)
        {
            FrameworkElementFactory button = new FrameworkElementFactory(typeof(Button));
            button.SetValue(ContentProperty, text);
            button.SetValue(FontSizeProperty, 7.0);
            button.AddHandler(Button.ClickEvent, new RoutedEventHandler((sender, e) => OnSpin(new SpinEventArgs(direction))));
            return button;
        }
    }
}
