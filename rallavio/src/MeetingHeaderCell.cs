/*
 * Defines a list cell for a group header: a bold date label bound to "Key", above a one-unit
 * underline, with a fixed height of 40.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using rallavio.Util;
using Color = Microsoft.Maui.Graphics.Color;

namespace rallavio
{
	public class MeetingHeaderCell : ViewCell
	{
		public MeetingHeaderCell()
		{
			// 40 matches the stack below: a 39-high header plus the 1-high underline BoxView.
			this.Height = 40;

			var labelHeadOfDate = new Label
			{
				FontSize = AppUtil.FontSize15,
				FontAttributes = FontAttributes.Bold,
				TextColor = Colors.Black,
				VerticalOptions = LayoutOptions.Center,
				LineBreakMode = LineBreakMode.TailTruncation
			};
			// Text comes from the Key property of the cell's binding context, and long values are
			// cut off at the tail.
			labelHeadOfDate.SetBinding(Label.TextProperty, "Key");

			var dateLayout = new ContentView
			{
				VerticalOptions = LayoutOptions.Start,
				BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
				Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 5, AppUtil.RIGHT_MARGIN_1, 5),
				Content = labelHeadOfDate,
				HeightRequest = 39,

			};

			this.View = new StackLayout
			{
				HeightRequest = 40,
				Padding = new Thickness(0, 0, 0, 0),
				Spacing = 0,
				HorizontalOptions = LayoutOptions.Fill,
				VerticalOptions = LayoutOptions.Start,
				Children = {
                    dateLayout,
                    new BoxView { HeightRequest = 1, Color = Configuration.LIST_HEAD_UNDERLINE_COLOR}

				}
			};
		}
	}
}
