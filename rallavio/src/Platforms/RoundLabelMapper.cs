/*
 * Android handler mapping that draws a RoundLabel's background as a filled oval. For a
 * non-transparent background color, it converts the color to Android form and sets the control's
 * own background to transparent. It then puts a gradient drawable on the native view, in that
 * color, with an oval shape and a matching 5-pixel stroke.
 */
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using AndroidX.Core.Content;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Compatibility.Platform.Android;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;

namespace rallavio.Platforms
{
	public class RoundLabelMapper
	{
		public static void Map(IElementHandler handler, IElement view)
		{
			if (view is RoundLabel)
			{
				LabelHandler labelHandler = (LabelHandler)handler;
				RoundLabel roundLabel = (RoundLabel)view;

				if (roundLabel.BackgroundColor == null)
					return;

				//get the background color of the label
				var androidColor = roundLabel.BackgroundColor.ToAndroid();

				//change the default appearance of the label.
				if (roundLabel.BackgroundColor != Colors.Transparent)
				{
					// Once the color is transparent, a later run of this mapper fails the check
					// above and leaves the oval in place.
					roundLabel.BackgroundColor = Colors.Transparent;
					Android.Graphics.Drawables.GradientDrawable gradientDrawable = new();
					gradientDrawable.SetColor(androidColor);
					gradientDrawable.SetShape(ShapeType.Oval);
					gradientDrawable.SetStroke(5, androidColor);
					((Android.Views.View)labelHandler.PlatformView).Background = gradientDrawable;
				}
			}
		}
	}
}
