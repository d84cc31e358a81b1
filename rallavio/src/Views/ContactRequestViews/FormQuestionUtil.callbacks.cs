/*
 * Static factories that give form questions and footer buttons a shared look: rounded,
 * grey-bordered inputs with a common placeholder color, and small outlined buttons. Callers add
 * bindings and override properties afterward, as the footer does with the background color.
 */
using Microsoft.Maui.Graphics;
using rallavio.Util;

namespace rallavio.Views.ContactRequestViews;

public static class FormQuestionUtil
{
    public static CustomEditor EditorControl(string placeholder, string text)
    {
        return new CustomEditor()
        {
            HeightRequest = 160.0,
            Placeholder = placeholder,
            PlaceholderColor = AppUtil.COLOR_CONTACTREQUEST_TEXT,
            CornerRadius = 11,
            BorderColor = Color.FromArgb("#CECECE"),
            TextColor = Colors.Black,
            FontSize = 16.0,
            HasBorder = true,
            Text = text,
            HasLeftPadding = true
        };
    }

    /// <summary>
    /// Keyboard picks the on-screen keyboard type for the question, and the return key shows Go.
    /// </summary>
    public static ZALRARELEntry EntryControl(string placeholder, string text, Keyboard keyboard)
    {
        return new() {
			Placeholder = placeholder,
			PlaceholderColor = AppUtil.COLOR_CONTACTREQUEST_TEXT,
			FontSize = 16,
			BorderColor = Color.FromArgb("#CECECE"),
			BorderWidth = 1,
			CornerRadius = 11,
			HeightRequest = 56,
			ReturnButtonType = ReturnButtonType.Go,
			CenterTextVertical = true,
			Keyboard = keyboard,
			Text = text
		};
    }

    /// <summary>
    /// Color sets only the text and the background is always white here, so a filled button must
    /// override BackgroundColor after creation.
    /// </summary>
    public static ZALRARELButton ButtonControl(string text, Color color)
    {
        return new ZALRARELButton()
        {
            WidthRequest = 91,
            HeightRequest = 36,
            Text = text,
            TextColor = color,
            FontSize = 15,
            CornerRadius = 5,
            BorderWidth = 1,
            BackgroundColor = Colors.White,
            BorderColor = Color.FromArgb("#939393")
        };
    }
}
