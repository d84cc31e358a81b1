/*
 * Builds the shared frame of a filter view, styled and labelled through the given event's
 * PrimaryColor and GetLocalizedString. The public layouts and buttons are exposed so other code
 * can add filter controls and attach click handlers. The title row holds a Clear button. A hidden
 * recommended button sits above a scrollable filter area, and a footer with a divider and a
 * results button sits below it. The filter area starts out holding only a spinning
 * ActivityIndicator.
 */
using Microsoft.Maui.Controls;
using System;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using rallavio.Util;

namespace rallavio.Views;

public class BaseFilterScreen :  ContentView, IDisposable
{
	private Event zalrarelEvent;
	public StackLayout navigationLayout;
	public StackLayout contentFilterLayout;
    public Button btnResult;
    public Button btnRecommended;
    public Button btnClear;
    public ScrollView scrollPage;

    
    public BaseFilterScreen(Event _event) {
		

        // The event must be set before any control is built, because every label and colour below
        // is read from it.
        zalrarelEvent = _event;
		btnClear = new Button() { Text = zalrarelEvent.GetLocalizedString("button.clear"), TextColor = Colors.White};
		
		navigationLayout = new NavigationUtil().Navigate(true, zalrarelEvent.PrimaryColor, zalrarelEvent.GetLocalizedString("label.participants.filter"), btnClear,
			 null, null, null);
        
		var hr = new BoxView
		{
			HorizontalOptions =  LayoutOptions.Fill,
			VerticalOptions = LayoutOptions.Center, 
            BackgroundColor = Colors.LightGray,
			HeightRequest = 1,
		};

		
		btnResult = new ZALRARELButton
		{
			HorizontalOptions = LayoutOptions.Fill,
			VerticalOptions = LayoutOptions.Center, 
			BackgroundColor = zalrarelEvent.PrimaryColor,
			BorderColor = zalrarelEvent.PrimaryColor,
			Margin = new Thickness(16,4,16,0),
			Text = zalrarelEvent.GetLocalizedString("button.filter-results"),
			TextColor = Colors.White,
			CornerRadius = 8,
		};
		// The recommended button starts hidden, so it takes no space in the stack until IsVisible
		// is set to true.
		btnRecommended = new ZALRARELButton
		{
			HorizontalOptions = LayoutOptions.Fill,
			VerticalOptions = LayoutOptions.Center, 
			BackgroundColor = Colors.White,
			Margin = new Thickness(16,4,16,0),
			Text = zalrarelEvent.GetLocalizedString("button.filter-recommended"),
			TextColor = Colors.Black,
			BorderColor = Colors.LightGray,
			IsVisible = false,
        };
		// The footer is placed last in the root stack with End alignment, which keeps the results
		// button below the scrolling filter content.
		var footer = new StackLayout{
			Padding = new Thickness(0,0,0,9),
			Orientation =StackOrientation.Vertical,
			VerticalOptions = LayoutOptions.End,
			BackgroundColor = Colors.White,
			Spacing = 5,
			Children =
			{
				hr,
				btnResult	,

			}
		};

		


		// The ActivityIndicator placeholder stays in place until something else replaces
		// contentFilterLayout's children.
		contentFilterLayout = new StackLayout
		{
			Spacing = 0, 
			Padding = new Thickness(0), 
			Children =
			{
				new ActivityIndicator { Margin = 30, IsEnabled = true, IsRunning = true },
				
			}
		};
		
		// FillAndExpand lets the scroll area take the height left between the recommended button
		// and the footer.
		scrollPage =new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand, Content = contentFilterLayout };
		
		Content = new ParentStackLayout{
			Padding= new Thickness(0,AppUtil.TopPaddingMainContent,0,0), Spacing = AppUtil.SPACE_UNIT / 2,
			BackgroundColor = Colors.White,
			Children= 
			{
				navigationLayout,
				btnRecommended,
				scrollPage,
				footer
			}
		};
		
	}

	public void Dispose()
	{
	}
}
