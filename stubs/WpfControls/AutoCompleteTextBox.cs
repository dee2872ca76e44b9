// Stand-in for the WpfControls auto-complete text box, which no package registry here serves:
// a text box that asks its Provider for suggestions as the user types and lists them under it;
// the suggestion picked becomes SelectedItem.
using System.Collections;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace WpfControls
{
    public interface ISuggestionProvider
    {
        IEnumerable GetSuggestions(string filter);
    }

    public class AutoCompleteTextBox : UserControl
    {
        private readonly TextBox textBox = new TextBox();
        private readonly Editors.SuggestionPopup popup = new Editors.SuggestionPopup();
        private object selectedItem;
        private bool picking;

        public ISuggestionProvider Provider { get; set; }

        public object SelectedItem
        {
            get { return selectedItem; }
            set
            {
                selectedItem = value;
                picking = true;
                textBox.Text = value == null ? "" : value.ToString();
                picking = false;
            }
        }

        public AutoCompleteTextBox()
        {
            popup.PlacementTarget = textBox;
            Grid grid = new Grid();
            grid.Children.Add(textBox);
            grid.Children.Add(popup);
            Content = grid;
            textBox.TextChanged += (sender, e) => Suggest();
            popup.Picked += item => SelectedItem = item;
        }

        private void Suggest()
        {
            if (picking)
            {
                return;
            }
            selectedItem = null;
            popup.Show(Provider == null ? null : Provider.GetSuggestions(textBox.Text));
        }
    }
}

namespace WpfControls.Editors
{
    /// <summary>
    /// The drop-down list of suggestions under the text box.
    /// </summary>
    internal class SuggestionPopup : Popup
    {
        private readonly ListBox suggestions = new ListBox { MaxHeight = 200 };

        public event System.Action<object> Picked;

        public SuggestionPopup()
        {
            Child = suggestions;
            StaysOpen = false;
            suggestions.SelectionChanged += (sender, e) =>
            {
                if (suggestions.SelectedItem != null)
                {
                    IsOpen = false;
                    Picked(suggestions.SelectedItem);
                }
            };
        }

        public void Show(IEnumerable found)
        {
            suggestions.ItemsSource = found;
            IsOpen = found != null && suggestions.HasItems;
        }
    }
}
