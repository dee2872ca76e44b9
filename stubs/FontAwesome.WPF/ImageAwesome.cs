// Stand-in for the FontAwesome.WPF icon image, which no package registry here serves: it draws
// the icons the program names as symbols of a system font, and turns the image while Spin is set.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    public enum FontAwesomeIcon
    {
        Refresh = 0x27F3,
        Trash = 0x2716,
        Pencil = 0x270E,
        Eye = 0x25C9
    }

    public class ImageAwesome : Image
    {
        private readonly RotateTransform rotation = new RotateTransform();
        private FontAwesomeIcon icon;
        private bool spin;

        public ImageAwesome()
        {
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = rotation;
            Icon = FontAwesomeIcon.Refresh;
        }

        public FontAwesomeIcon Icon
        {
            get { return icon; }
            set
            {
                icon = value;
                // Draws the character in black from the Segoe UI Symbol font; FontAwesome.WPF
                // draws Font Awesome glyphs in its Foreground brush.
                FormattedText glyph = new FormattedText(((char)value).ToString(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI Symbol"), 100, Brushes.Black, 1.0);
                Source = new DrawingImage(new GeometryDrawing(Brushes.Black, null, glyph.BuildGeometry(new Point(0, 0))));
            }
        }

        public bool Spin
        {
            get { return spin; }
            set
            {
                spin = value;
                rotation.BeginAnimation(RotateTransform.AngleProperty,
                    value ? new DoubleAnimation(0, 360, new Duration(System.TimeSpan.FromSeconds(1))) { RepeatBehavior = RepeatBehavior.Forever } : null);
            }
        }
    }
}
