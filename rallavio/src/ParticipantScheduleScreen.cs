/*
 * Shows an event schedule for a given participant by reusing the base schedule screen and
 * replacing its layout. The constructor stores the participant and a title and hands the
 * participant to the view model. BuildLayout stacks a navigation bar, a title label and a grid
 * that holds the filter bar, the content area and a loading indicator. Tapping the filter summary
 * opens the filter screen over the same view model, and the clear button resets the filter through
 * that view model.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Util;
using rallavio.ViewModels;
using Microsoft.Maui.Controls.Shapes;
using LayoutOptions = Microsoft.Maui.Controls.LayoutOptions;

namespace rallavio
{
    public class ParticipantScheduleScreen : ScheduleScreen
    {
        private Label labelProgram;
        private readonly EventParticipant OnBehalf;
        private string title = "";

        public ParticipantScheduleScreen(Event Event,string title,EventParticipant onBehalf) : base(Event)
        {
            OnBehalf = onBehalf;
            this.title = title;
            // labelProgram is assigned only in BuildLayout, so the title reaches the label here
            // only if the layout already exists at this point; otherwise the field is still null
            // and the check skips it.
            if (labelProgram != null)
            {
                labelProgram.Text = title;
            }
            // This runs after the base constructor has finished, so anything the base constructor
            // did with ViewModel happened before the participant was set.
            ViewModel.OnBehalf = onBehalf;
        }
        protected override void BuildLayout()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            _indicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            ViewUtil.ShowIndicator(_indicator);

            contentContainer = new Grid
            {
                BackgroundColor = Colors.White,
                Padding = new Thickness(0, 1, 0, 0),
                VerticalOptions = LayoutOptions.Fill
            };
            // The two star rows split the leftover height equally, and the auto row takes only the
            // height its content needs.
            contentContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            contentContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            contentContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

            StackLayout navigationLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.Fill,
                Spacing = 5,
                HeightRequest = EventTab.MainNavigationBarSize
            };
            // The color is parsed before the navigation bar and the label are built, because both
            // use it.
            _primaryColor = ViewUtil.parseColor(zalrarelEvent.settings.primary_color);
            var navigationBar = new NavigationUtil().Navigate(true, _primaryColor, zalrarelEvent.GetLocalizedString("label.schedule"));
            IconImageSource = (FileImageSource)ImageSource.FromFile("Event_PROGRAMMA_icon.png");

            labelProgram = new Label()
            {
                Text = "",
                TextColor = _primaryColor,
                Padding = new Thickness(10, 5, 10, 5),
                HorizontalTextAlignment = TextAlignment.Center,
                 BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR

            };

            wrapper = new ParentStackLayout
            {
                Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
                Spacing = 0,
                VerticalOptions = LayoutOptions.Fill
            };

            _selectedFilterLayout = new FilterLayout();
            _selectedFilterLayout.IsVisible = false;
            // The casts by index assume FilterLayout places its wrap layout first and the clear
            // button second; if that order changes, these casts throw.
            _selectedFilterBtnWrapLayout = (WrapLayout)_selectedFilterLayout.Children[0];
            ((View)_selectedFilterBtnWrapLayout).GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    // The filter screen gets the same view model, so filters chosen there apply to
                    // this schedule.
                    await Navigation.PushAsync(new ScheduleFilterScreen(ViewModel, zalrarelEvent));
                }),
            });
            var clearBtn = (ContentView)_selectedFilterLayout.Children[1];
            _selectedFilterLayout.Margin = new Thickness(10, 5, 13, 0);
            ((View)clearBtn).GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new DebounceCommand(async () =>
                {
                    await ViewModel.ClearFilter();
                }),
            });

            wrapper.Children.Add(navigationLayout);
            wrapper.Children.Add(labelProgram);
            innerWrapperLayout = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            // Row 0 holds the filter bar, row 1 keeps a fixed 44-unit gap, and row 2 holds the
            // content, with the indicator laid over it in the same cell.
            innerWrapperLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            innerWrapperLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44, GridUnitType.Absolute) });
            innerWrapperLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

            innerWrapperLayout.Add(_selectedFilterLayout, 0, 0); //top
            innerWrapperLayout.Add(contentContainer, 0, 2);
            innerWrapperLayout.Add(_indicator, 0, 2);

            wrapper.Children.Add(innerWrapperLayout);
            // The bar is added after navigationLayout is already first in wrapper, so it still
            // appears at the top of the page.
            navigationLayout.Children.Add(navigationBar);
            Content = wrapper;
        }
    }
}
