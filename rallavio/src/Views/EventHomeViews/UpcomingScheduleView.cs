/*
 * Shows a single upcoming session of an event as a grid bound to an EventSchedule, and hides
 * itself when the binding context is null. Row 0 shows a "next session" label, the time until
 * start and a separator line, and is visible only before the session starts. Row 1 has the start
 * time and name, row 2 an optional location, and row 3 a pair of buttons for the waiting room and
 * session content. The event given to the constructor sets the colors, the language used for
 * formatting and whether times are shown in the user's time zone. The withButtons flag decides
 * whether the button row is always visible or only within a time window before the start.
 */
using FFImageLoading.Maui;
using rallavio.Converters;
using rallavio.Models;
using rallavio.Util;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Views.Components;
using System;
using Device = Microsoft.Maui.Controls.Device;
using Command = Microsoft.Maui.Controls.Command;

namespace rallavio.Views.EventHomeViews
{
    public class UpcomingScheduleView : Grid
    {
        private Event zalrarelEvent;

        public UpcomingScheduleView(Event zalrarelEvent, bool withButtons = true)
        {
            this.zalrarelEvent = zalrarelEvent;

            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50, GridUnitType.Auto) });
            // The name and location span both star columns, so the 2:4 split matters only to
            // children placed in a single column.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });

            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });


            this.Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 0, AppUtil.RIGHT_MARGIN_1, 6);
            HorizontalOptions = LayoutOptions.FillAndExpand;
            VerticalOptions = LayoutOptions.Start;
            RowSpacing = 3;

            // The "." path binds to the whole binding context, so the grid shows only when an
            // EventSchedule object is set.
            this.SetBinding(IsVisibleProperty, ".", converter: new TypeValueConverter<EventSchedule, bool>(X => X != null));

            var time = new Label
            {
                FontSize = AppUtil.FontSizeName,
                MinimumWidthRequest = AppUtil.USER_ICON_SIZE + 8,
                Text = "",
                VerticalTextAlignment = TextAlignment.Start,
                VerticalOptions = LayoutOptions.StartAndExpand,
                TextColor = AppUtil.COLOR_TEXT,
                LineBreakMode = LineBreakMode.NoWrap
            };

            // With show_in_user_timezone the UTC start is converted to local time in the event's
            // language. Otherwise the stored start is formatted as is, so a 14:05 start shows as
            // "14:05".
            if (zalrarelEvent.show_in_user_timezone)
            {
                time.SetBinding(Label.TextProperty, "start_utc", converter: new UtcDateTimeOffsetToLocalTimeStringConverter("{0:HH:mm}", zalrarelEvent.language));
            }
            else
            {
                time.SetBinding(Label.TextProperty, "start", stringFormat: "{0:HH:mm}");
            }


            var name = new Label
            {
                FontSize = AppUtil.FontSizeName,
                Text = "",
                VerticalTextAlignment = TextAlignment.Start,
                VerticalOptions = LayoutOptions.StartAndExpand,
                TextColor = AppUtil.COLOR_TEXT
            };
            name.SetBinding(Label.TextProperty, "name");

            var location = new Label
            {
                FontSize = AppUtil.FontSizeSmall,
                TextColor = AppUtil.COLOR_EXTRA_TEXT,
                IsVisible = false
            };
            location.SetBinding(Label.TextProperty, "location");
            // The location row stays hidden when location is null, empty or only whitespace, so no
            // blank line is left under the name.
            location.SetBinding(Label.IsVisibleProperty, "location", converter: new TypeValueConverter<string, bool>(X => !String.IsNullOrWhiteSpace(X)));

            this.Add(time, 0, 1);
            this.Add(name, 1, 1);
            this.SetColumnSpan(name, 2);
            this.Add(location, 1, 2);
            this.SetColumnSpan(location, 2);

            Label labelStart = new Label
            {
                FontSize = AppUtil.FontSizeSmall,
                TextColor = zalrarelEvent.PrimaryColor,
            };
            // Shows the time until the start as text from AppUtil.FormatTimeSpan in the event's
            // language, in upper case so it matches the "next session" label.
            labelStart.SetBinding(
                Label.TextProperty,
                "start_utc", converter: new TypeValueConverter<DateTimeOffset, string>(X => AppUtil.FormatTimeSpan(X, zalrarelEvent.language).ToUpper()));

            StackLayout until_next = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(0, 0, 0, 5),
                Spacing = 4,
                Children =
            {
                new Label
                {
                    Text = LocalizationController.Localize("label.next-session","",zalrarelEvent.language).ToUpper(),
                    FontSize = AppUtil.FontSizeSmall,
                    TextColor = AppUtil.COLOR_EXTRA_TEXT,
                },
                labelStart,
                new BoxView
                {
                    HeightRequest = 1,
                    BackgroundColor = AppUtil.COLOR_LIST_SEPARATOR,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                }
            }
            };

            // Shown only while timeToStart is zero or more. For example, a session that began 30
            // seconds ago has -30 seconds and the header is hidden.
            until_next.SetBinding(
                StackLayout.IsVisibleProperty,
                "timeToStart", converter: new TypeValueConverter<TimeSpan, bool>(X => X.TotalSeconds >= 0)
            );
            // Row 0 spans all three columns, so the header line runs across the full width.
            this.Add(until_next, 0, 0);
            this.SetColumnSpan(until_next, 3);
            // buttons:
            SessionContentButton buttonSessionContent = new SessionContentButton(zalrarelEvent, zalrarelEvent.PrimaryColor)
            {
                Margin = new Thickness(0, 4, 0, 0),
            };
            // The session content button shows only when the session has a session_content_url, as
            // judged by NotEmptyConverter.
            buttonSessionContent.SetBinding(
               IsVisibleProperty,
               "session_content_url", converter: new NotEmptyConverter()
           );
            WaitingRoomButton buttonWaitingRoom = new WaitingRoomButton(zalrarelEvent)
            {
                Margin = new Thickness(0, 4, 0, 0),
            };
            // Bound straight to show_waiting_room, so that value controls this button's visibility
            // without a converter.
            buttonWaitingRoom.SetBinding(
               IsVisibleProperty,
               "show_waiting_room"
           );
            // The star weights 120 and 180 split the width 2:3, so the waiting room button gets 40
            // percent and the content button 60 percent, minus the 5 spacing.
            var s =  new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 5,
                Margin = new Thickness(0),
                IsVisible = withButtons,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(120, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(180, GridUnitType.Star) }
                }
            };
            s.Add(buttonWaitingRoom, 0, 0);
            s.Add(buttonSessionContent, 1, 0);

            // Once a context is bound, this binding takes over from the initial IsVisible. With
            // withButtons true the row is always shown. With it false, the row shows only when
            // timeToStart in minutes is below AppUtil.MEETING_ROOM_OPEN_MINUTES; for example, a
            // 90-minute wait shows the row only if that limit is above 90.
            s.SetBinding(
                IsVisibleProperty,
                "timeToStart", converter: new TypeValueConverter<TimeSpan, bool>(X => withButtons || X.TotalMinutes < AppUtil.MEETING_ROOM_OPEN_MINUTES)
            );

            // The buttons go in row 3 and span all columns, below the location row.
            this.Add(s, 0, 3);
            this.SetColumnSpan(s, 3);
        }
    }
}
