/*
 * Provides a handler mapping method with the same signature as RoundLabelMapper's, but its body
 * does nothing for any element.
 */
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using AndroidX.Core.Content;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;

namespace rallavio.Platforms
{
	public class SwipeContextMenuMapper
	{
		public SwipeContextMenuMapper()
		{
		}
		public static void Map(IElementHandler handler, IElement view)
		{
		}
	}
}
