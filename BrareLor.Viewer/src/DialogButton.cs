/*
 * Builds the flat buttons the dialogs use. Create sets the button's text, fill, border and text
 * brushes according to primary, then gives it a control template whose triggers recolour the
 * chrome on hover and press. Every button shares the same frozen brushes. Each call parses a fresh
 * template, with that variant's hover and pressed colours written into the XAML text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace BrareLor.Viewer
{
    /// <summary>
    /// The flat dialog button: accent-filled when primary, soft grey otherwise, each with its own
    /// hover and pressed shades.
    /// </summary>
    internal static class DialogButton
    {
        /// <summary>
        /// Shared by every button this class creates. Brush freezes each one, so none of them can
        /// be changed after load.
        /// </summary>
        private static readonly Brush AccentBrush = Brush("#266C87");
        private static readonly Brush AccentHoverBrush = Brush("#1F5C73");
        private static readonly Brush AccentPressedBrush = Brush("#174759");
        private static readonly Brush SoftBrush = Brush("#F0F2F5");
        private static readonly Brush SoftHoverBrush = Brush("#E8EBEF");
        private static readonly Brush SoftPressedBrush = Brush("#E4E7EC");
        private static readonly Brush LineBrush = Brush("#C9D3DF");
        private static readonly Brush InkBrush = Brush("#1F2933");

        public static Button Create(string text, bool primary, double width)
        {
            // Passing double.NaN as width leaves the width automatic, so the button sizes to its
            // caption. The height stays fixed at 28.
            Button button = new Button
            {
                Content = text,
                Width = width,
                Height = 28,
                Padding = new Thickness(10, 0, 10, 0),
                Foreground = primary ? Brushes.White : InkBrush,
                Background = primary ? AccentBrush : SoftBrush,
                BorderBrush = primary ? AccentBrush : LineBrush,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            // The hover and pressed brushes go into the XAML as text. A SolidColorBrush's ToString
            // gives its colour as a hex string that the parser reads back.
            button.Template = Template(primary ? AccentHoverBrush : SoftHoverBrush, primary ? AccentPressedBrush : SoftPressedBrush);
            return button;
        }

        // The chrome follows the button's own Background, so only hover and pressed need triggers;
        // a disabled button fades instead of changing colour.
        private static ControlTemplate Template(Brush hover, Brush pressed)
        {
            // The string stands alone, so it must declare the presentation namespace itself.
            // TargetType Button is what lets the IsPressed trigger resolve. The setters target the
            // Chrome border, so the button's own Background property is never overwritten.
            // IsPressed is listed after IsMouseOver, so while the button is held under the
            // pointer, the pressed shade wins.
            return (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
                "TargetType=\"Button\">" +
                "  <Border Name=\"Chrome\" CornerRadius=\"3\" " +
                "Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" " +
                "BorderThickness=\"{TemplateBinding BorderThickness}\" Padding=\"{TemplateBinding Padding}\">" +
                "    <ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/>" +
                "  </Border>" +
                "  <ControlTemplate.Triggers>" +
                "    <Trigger Property=\"IsMouseOver\" Value=\"True\">" +
                "      <Setter TargetName=\"Chrome\" Property=\"Background\" Value=\"" + hover + "\"/>" +
                "    </Trigger>" +
                "    <Trigger Property=\"IsPressed\" Value=\"True\">" +
                "      <Setter TargetName=\"Chrome\" Property=\"Background\" Value=\"" + pressed + "\"/>" +
                "    </Trigger>" +
                "    <Trigger Property=\"IsEnabled\" Value=\"False\">" +
                "      <Setter TargetName=\"Chrome\" Property=\"Opacity\" Value=\"0.5\"/>" +
                "    </Trigger>" +
                "  </ControlTemplate.Triggers>" +
                "</ControlTemplate>");
        }

        /// <summary>
        /// ConvertFromString throws on a string it cannot read as a colour. Because these brushes
        /// are static fields, that throw happens when the class is first used.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
        {
            SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
