/*
 * A label shown with underlined text, built from the given text, font size and color.
 */
namespace rallavio
{
    using Microsoft.Maui.Graphics;
    using Microsoft.Maui.Controls;

    public class UnderLineLabel : Label
    {
        public UnderLineLabel(string text, double fontSize, Color fontColor)
            : base()
        {
            Text = text;
            FontSize = fontSize;
            TextColor = fontColor;
            TextDecorations = TextDecorations.Underline;
        }
    }
}
