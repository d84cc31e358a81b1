/*
 * Shows meetings as a grouped list whose header holds a hint and an empty-state tip that both
 * depend on the view model's CurrentState, and whose taps open either an availability screen or a
 * meeting detail screen. Header labels bind to CurrentState, HasVisibleResults and DataRequester
 * on the binding context, and their text comes from the event's localized strings. Each time
 * ItemsSource changes, ScrollToNextUp waits briefly and then, on the main thread, scrolls to the
 * view model's NextMeeting.
 */
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Converters;
using rallavio.Util;
using rallavio.ViewModels;
using rallavio.Views;
using System;
using System.Threading.Tasks;
using static rallavio.ViewModels.MeetingsViewModel;
using ViewState = rallavio.ViewModels.MeetingsViewModel.ViewState;

namespace rallavio
{
    public class MeetingList : ListView
    {
        public MeetingList(int currentUserId, MeetingsScreen page, Event _event, Color primaryColor)
        {
            SeparatorVisibility = SeparatorVisibility.None;
            BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR;

            // Items must be groups exposing a Key property, which both the group display binding
            // and the header cells read.
            IsGroupingEnabled = true;
            this.GroupDisplayBinding = new Binding("Key");
            GroupHeaderTemplate = new DataTemplate(() => new MeetingHeaderCell());

            HeaderTemplate = new DataTemplate(() =>
            {
                StackLayout header = new StackLayout
                {
                    VerticalOptions = LayoutOptions.Start,
                    Spacing = 0d
                };

                Label titleLabel = new Label()
                {
                    FontSize = AppUtil.FontSizeName,
                    TextColor = AppUtil.COLOR_EXTRA_TEXT,
                    Margin = new Thickness(0, 10, 0, 0),
                    Text = "",
                };
                // UNINITIALIZED yields an empty title without a lookup; REQUESTS, SENT and
                // CONFIRMED pick their own key, and any other state falls back to the generic
                // meetings hint.
                titleLabel.SetBinding(Label.TextProperty, "CurrentState", converter: new TypeValueConverter<ViewState, string>(val =>
                {
                    if (val == ViewState.UNINITIALIZED) { return ""; }
                    string hint = "hint.tab.meetings";
                    if (val == ViewState.REQUESTS) { hint = "hint.tab.meetings-requests"; }
                    else if (val == ViewState.SENT) { hint = "hint.tab.meetings-sent"; }
                    else if (val == ViewState.CONFIRMED) { hint = "hint.tab.meetings-confirmed"; }

                    return _event.GetLocalizedString(hint);
                }));

                var titleGrid = new Grid
                {
                    Padding = new Thickness(AppUtil.SPACE_UNIT, 0, AppUtil.SPACE_UNIT, AppUtil.SPACE_UNIT),
                    ColumnSpacing = 0d,
                    BackgroundColor = Colors.White,
                };
                titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                titleGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                titleGrid.Add(titleLabel, 0, 0);

                header.Children.Add(titleGrid);

                Label empty_label = new Label
                {

                    FontSize = AppUtil.FontSize15,
                    LineHeight = 1.5,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Margin = 35d,
                    TextColor = primaryColor,
                    IsVisible = false
                };
                // Same mapping as the title but to "no meeting" tip keys, so the empty message
                // names the current tab.
                empty_label.SetBinding(Label.TextProperty, "CurrentState", converter: new TypeValueConverter<ViewState, string>(val =>
                {
                    if (val == ViewState.UNINITIALIZED) { return ""; }
                    string hint = "label.tip.no-meeting";
                    if (val == ViewState.REQUESTS) { hint = "label.tip.no-meeting-requests"; }
                    else if (val == ViewState.SENT) { hint = "label.tip.no-meeting-sent"; }
                    else if (val == ViewState.CONFIRMED) { hint = "label.tip.no-meeting-confirmed"; }

                    return _event.GetLocalizedString(hint);
                }));

                // Each binding is inverted and AllTrueValueConverter requires all three, so the
                // tip shows only when nothing is visible, no request is running and the requester
                // has no information; while loading, IsBusy is true, its inverse false, and the
                // tip stays hidden.
                empty_label.SetBinding(IsVisibleProperty,
                  new MultiBinding
                  {
                      Bindings = new System.Collections.ObjectModel.Collection<BindingBase>
                      {
                          new Binding("HasVisibleResults"
                              ,converter: new InverterConverter()
                          ),
                          new Binding("DataRequester.IsBusy"
                              ,converter: new InverterConverter()
                          ),
                          new Binding("DataRequester.HasInformation"
                              ,converter: new InverterConverter()
                          )
                      },
                      Converter = new AllTrueValueConverter()
                  });

                header.Children.Add(empty_label);

                return header;
            });

            ItemSelected += async (sender, e) =>
            {
                // Clearing SelectedItem below raises ItemSelected again with a null item; this
                // return ends that second call, and the clearing lets the same row be tapped
                // again.
                if (e.SelectedItem == null)
                    return;

                ((ListView)sender).SelectedItem = null;
                var meeting = e.SelectedItem as Meeting;
                if (meeting != null)
                {
                    // A blocked meeting opens the availability screen for its start date only if
                    // its UTC start is now or later; past blocked meetings do nothing when tapped.
                    if (meeting.blocked)
                    {
                        if ((meeting.start_utc >= DateTime.UtcNow))
                        {
                            await App.Navigation.PushAsync(new ManageMeetingAvailabilityScreen(_event, meeting.start.Date));
                        }
                    }
                    else
                    {
                        // Non-blocked meetings open their detail screen.
                        await App.Navigation.PushAsync(new MeetingDetailScreen(_event, meeting));
                    }
                }
            };
            HasUnevenRows = true;
            // Each cell gets the page and current user id along with the event.
            ItemTemplate = new DataTemplate(() => new MeetingViewCell(_event) { Page = page, CurrentUserId = currentUserId });

            this.PropertyChanged += async (sender, e) =>
            {
                // Only a change of ItemsSource triggers the scroll; other property changes are
                // ignored.
                if(e.PropertyName == nameof(ItemsSource))
                {
                    await ScrollToNextUp();
                }
            };
        }

        public async Task ScrollToNextUp()
        {
            // Yielding and a 20 ms delay let the ItemsSource change finish before scrolling is
            // attempted.
            await Task.Yield();
            await Task.Delay(20);
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    // If the binding context is not a MeetingsViewModel or has no NextMeeting, no
                    // scroll happens.
                    MeetingsViewModel viewModel = BindingContext as MeetingsViewModel;
                    if (viewModel != null && viewModel.NextMeeting != null)
                    {
                        // Scrolls without animation so the next meeting sits at the top.
                        ScrollTo(viewModel.NextMeeting, ScrollToPosition.Start, false);
                    }
                }
                catch (Exception e)
                {
                    // Exceptions are written to the console and swallowed, so a failed scroll does
                    // not escape the async PropertyChanged handler.
                    Console.Out.WriteLine(e.ToString());
                }
            });
        }
    }
}
