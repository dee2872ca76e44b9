// Stand-in for the AutoCompleteBox of the WPF Toolkit input assembly, which no package registry
// here serves: a text box that, once MinimumPrefixLength characters are typed, lists under it the
// items of ItemsSource that ItemFilter keeps (FilterMode Custom); the item picked with the mouse or
// with the arrow keys and Enter becomes SelectedItem, and its text fills the box.
using System.Collections;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace System.Windows.Controls
{
    public delegate bool AutoCompleteFilterPredicate<T>(string search, T item);

    public enum AutoCompleteFilterMode
    {
        None,
        Custom
    }

    public class AutoCompleteBox : UserControl
    {
        private readonly TextBox textBox = new TextBox();
        private readonly ListBox suggestions = new ListBox { MaxHeight = 200 };
        private readonly Popup popup = new Popup { StaysOpen = false };
        private object selectedItem;
        private bool picking;

        /// <summary>
        /// These are plain properties here, unlike the toolkit, where they are dependency
        /// properties that XAML bindings can target.
        /// </summary>
        public IEnumerable ItemsSource { get; set; }
        public AutoCompleteFilterPredicate<object> ItemFilter { get; set; }
        /// <summary>
        /// Defaults to None here, which lists every item once the prefix is long enough; the
        /// toolkit defaults to StartsWith.
        /// </summary>
        public AutoCompleteFilterMode FilterMode { get; set; }
        public int MinimumPrefixLength { get; set; } = 1;

        public object SelectedItem
        {
            get { return selectedItem; }
            set
            {
                selectedItem = value;
                Text = value == null ? "" : value.ToString();
            }
        }

        public string Text
        {
            get { return textBox.Text; }
            set
            {
                picking = true;
                textBox.Text = value;
                textBox.CaretIndex = textBox.Text.Length;
                picking = false;
            }
        }

        public AutoCompleteBox()
        {
            popup.PlacementTarget = textBox;
            popup.Child = suggestions;
            Grid grid = new Grid();
            grid.Children.Add(textBox);
            grid.Children.Add(popup);
            Content = grid;
            textBox.TextChanged += (sender, e) => Suggest();
            textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
            suggestions.PreviewMouseLeftButtonDown += (sender, e) =>
            {
                ListBoxItem item = ItemsControl.ContainerFromElement(suggestions, e.OriginalSource as DependencyObject) as ListBoxItem;
                if (item != null)
                {
                    Pick(item.Content);
                    e.Handled = true;
                }
            };
        }

        private void Suggest()
        {
            if (picking)
            {
                return;
            }
            // Typing over a picked item drops it, as the text no longer names it.
            selectedItem = null;
            string search = textBox.Text;
            List<object> found = new List<object>();
            if (ItemsSource != null && search.Length >= MinimumPrefixLength)
            {
                foreach (object item in ItemsSource)
                {
                    if (FilterMode != AutoCompleteFilterMode.Custom || ItemFilter == null || ItemFilter(search, item))
                    {
                        found.Add(item);
                    }
                }
            }
            suggestions.ItemsSource = found;
            popup.IsOpen = found.Count > 0;
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!popup.IsOpen)
            {
                return;
            }
            if (e.Key == Key.Down && suggestions.SelectedIndex < suggestions.Items.Count - 1)
            {
                suggestions.SelectedIndex++;
                e.Handled = true;
            }
            else if (e.Key == Key.Up && suggestions.SelectedIndex > 0)
            {
                suggestions.SelectedIndex--;
                e.Handled = true;
            }
            else if (e.Key == Key.Return && suggestions.SelectedItem != null)
            {
                Pick(suggestions.SelectedItem);
            }
            else if (e.Key == Key.Escape)
            {
                popup.IsOpen = false;
            }
        }

        /// <summary>
        /// Picking raises no SelectionChanged event here, unlike the toolkit's box.
        /// </summary>
        private void Pick(object item)
        {
            popup.IsOpen = false;
            SelectedItem = item;
        }
    }
}
