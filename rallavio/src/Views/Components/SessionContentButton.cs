/*
 * Draws a 44-unit tall rounded button for a schedule item whose background color, icon and label
 * follow the bound item's enableSessionContentButton and session_content_button_label values. A
 * tap reads the EventSchedule binding context and, only when the button is enabled, opens the
 * session content link through LinkManager using the event and color stored at construction. It
 * then sends a click tracking message in the background.
 */
using rallavio.Converters;
using rallavio.Helpers;
using rallavio.Util;
using System;
using System.Runtime.CompilerServices;

namespace rallavio.Views.Components;

public class SessionContentButton: Grid
{
    private Event zalrarelEvent;
    private Color color;

    public SessionContentButton(Event zalrarelEvent, Color color)
    {
        this.zalrarelEvent = zalrarelEvent;
        this.color = color;
        var backgroundColor = Color.FromArgb("d7d7d7");

        ColumnSpacing = 5;

        // One row, one column
        RowDefinitions = new RowDefinitionCollection
        {
            new RowDefinition { Height = new GridLength(44, GridUnitType.Absolute) }
        };

        ColumnDefinitions = new ColumnDefinitionCollection
        {
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
        };

        var lockIcon = ImageSource.FromFile("webinar_icon_tv_lock");
        var gripIcon = ImageSource.FromFile("webinar_icon_tv");

        var backgroundBox = new BoxView
        {
            BackgroundColor = backgroundColor,
            CornerRadius = 4
        };
        // The binding replaces the gray set above; the converter picks between light gray and the
        // event's primary color from the bound flag.
        backgroundBox.SetBinding(BoxView.BackgroundColorProperty, "enableSessionContentButton", converter: new BoolToValueConverter<Color>(Colors.LightGray, zalrarelEvent.PrimaryColor));
        this.Add(backgroundBox, 0, 0);

        var containHorizontal = new AbsoluteLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        var lockImage = new Image
        {
            HeightRequest = 25,
            WidthRequest = 25,
            VerticalOptions = LayoutOptions.Center,
            Source = gripIcon
        };
        // gripIcon is only the starting source; once bound, the flag chooses between the lock and
        // plain TV icons.
        lockImage.SetBinding(Image.SourceProperty, "enableSessionContentButton", converter: new BoolToValueConverter<ImageSource>(lockIcon, gripIcon));
        containHorizontal.Add(lockImage, new Point(5, 5));

        var Lbl_ContentButtonText = new Label
        {
            HeightRequest = 25,
            Text = zalrarelEvent.GetLocalizedString("label.waiting_room"),
            FontSize = AppUtil.FontSize14,
            TextColor = Colors.White,
            VerticalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center
        };
        // The localized waiting-room text shows only until the binding context supplies a value.
        Lbl_ContentButtonText.SetBinding(Label.TextProperty, "session_content_button_label");
        containHorizontal.Add(Lbl_ContentButtonText, new Point(35, 5));

        this.Add(containHorizontal, 0, 0);

        var tapGestureRecognizer = new TapGestureRecognizer();
        tapGestureRecognizer.Command = new Util.DebounceCommand(async () =>
        {
            var programItem = this.BindingContext as EventSchedule;
            if (programItem != null && programItem.enableSessionContentButton)
            {
                await LinkManager.Instance.NavigateToLink(this.zalrarelEvent, programItem.session_content_url, color, null, programItem.session_content_url_open, null, programItem.sidestream_url);
                var service = AppSessionUtil.getEvnezaService();
                // StartNew with an async lambda returns a task wrapping the inner one, so awaiting
                // it finishes once the lambda reaches its first await; the tap handler does not
                // wait for the tracking call to complete.
                await Task.Factory.StartNew(async () =>
                {
                    try
                    {
                        // Tracking errors are swallowed so a failed message never reaches the tap
                        // handler; the call goes through DoWithRetryAsync with a count of 3.
                        await AppUtil.DoWithRetryAsync(service.SendTrackingMessage(DateTime.UtcNow, zalrarelEvent.id, "program.session_content_url", "click", programItem.id, programItem.session_content_url), null, 3);
                    }
                    catch { }
                });
            }
        });
        GestureRecognizers.Add(tapGestureRecognizer);
    }
}
