/*
 * A bold, centered label with white text in a square of platform-dependent size, holding a short
 * number string on a given background color.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Util;

namespace rallavio;

public class RoundLabel : Label
{
    /// <summary>
    /// Platform-specific side length; Radius is half of it.
    /// </summary>
    public static readonly double Dimensions = PlatformHelper.OnPlatform<double>(15, 17, 20);
    public static readonly double Radius = Dimensions / 2;

    private string number;

	/// <summary>
	/// Writing Number also writes Text, but writing Text directly leaves Number unchanged.
	/// </summary>
	public string Number
	{
		get { return number; }
		set
		{
			number = value;
			Text = value;
		}
	}

	public RoundLabel(string number, Color backgroundColor)
	{
		FontSize = AppUtil.FontSizeSmall;
		FontAttributes = FontAttributes.Bold;
		VerticalTextAlignment = TextAlignment.Center;
		HorizontalTextAlignment = TextAlignment.Center;
		TextColor = Colors.White;
		WidthRequest = Dimensions;
		HeightRequest = Dimensions;
		Number = number;
		BackgroundColor = backgroundColor;
	}
}
