/*
 * Builds a 44-pixel-high rounded button for entering a meeting's virtual room, drawn as a
 * background box with an icon and a localized label layered on top. Its look follows the bound
 * enableSessionContentButton value: the grey background and lock icon when false, the event's
 * primary colour and open icon when true. A debounced tap sends the bound Meeting's virtual room
 * URL to LinkManager, with the event and colour given to the constructor.
 */
using System;

using rallavio.Converters;
using rallavio.Helpers;
using rallavio.Util;
using Colors = Microsoft.Maui.Graphics.Colors;
using Environment = System.Environment;
using GridUnitType = Microsoft.Maui.GridUnitType;

namespace rallavio.Views.Components;

public class VirtualRoomButton : Grid
{
    /// <summary>
    /// Read only when a tap fires, where they are passed to LinkManager.NavigateToLink.
    /// </summary>
    private Event zalrarelEvent;
    private Color color;

    /// <summary>
    /// zalrarelEvent must not be null, because its PrimaryColor and localized label text are read
    /// during construction.
    /// </summary>
    public VirtualRoomButton(Event zalrarelEvent, Color color)
    {
        ColumnSpacing = 5;
        // A single absolute row and a single star column give one cell, so every child added at
        // 0,0 overlaps.
        RowDefinitions = new RowDefinitionCollection()
        {
            new RowDefinition() { Height = new GridLength(44, GridUnitType.Absolute) }
        };

        ColumnDefinitions = new ColumnDefinitionCollection()
        {
            new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) }
        };

        var closeSessionIconSource = ImageSource.FromFile("room_icon_lock");
        var openSessionIconSource = ImageSource.FromFile("room_icon");

        var background = new BoxView
        {
            CornerRadius = 4,
            BackgroundColor = Colors.LightGray
        };
        // Grey when the bound enableSessionContentButton is false, the event's primary colour when
        // true.
        background.SetBinding(BoxView.BackgroundColorProperty, "enableSessionContentButton",
            converter: new BoolToValueConverter<Color>(Colors.LightGray, zalrarelEvent.PrimaryColor));
        this.Add(background, 0, 0);

        // The icon is placed at x 5 and is 25 wide, so the label at x 35 starts 5 pixels after the
        // icon's right edge (5 + 25 + 5 = 35).
        var stackLayout = new AbsoluteLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };

        var icon = new Image
        {
            HeightRequest = 25,
            WidthRequest = 25,
            VerticalOptions = LayoutOptions.Center,
            Source = openSessionIconSource
        };

        // Shows the lock icon while the session content button is disabled.
        icon.SetBinding(Image.SourceProperty, "enableSessionContentButton",
            converter: new BoolToValueConverter<ImageSource>(closeSessionIconSource, openSessionIconSource));
        stackLayout.Add(icon, new Microsoft.Maui.Graphics.Point(5, 5));

        var label = new Label
        {
            HeightRequest = 25,
            Text = zalrarelEvent.GetLocalizedString("button.enter_meeting"),
            FontSize = AppUtil.FontSize14,
            TextColor = Colors.White,
            VerticalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center
        };

        stackLayout.Add(label, new Microsoft.Maui.Graphics.Point(35, 5));

        // Added after the background to the same cell, so the icon and label draw over it.
        this.Add(stackLayout, 0, 0);

        var tapGR = new TapGestureRecognizer();
        // The tap only navigates when the bound Meeting has enableSessionContentButton set; any
        // other binding context is ignored.
        tapGR.Command = new DebounceCommand(async () =>
            {
                var meeting = BindingContext as Meeting;

                if (meeting is { enableSessionContentButton: true })
                {
                    await LinkManager.Instance.NavigateToLink(this.zalrarelEvent, meeting.virtualroom_url, color, null, "handler");
                }
            }
        );
        GestureRecognizers.Add(tapGR);

        // The fields are assigned at the end, but the command reads them only when tapped, after
        // construction.
        this.zalrarelEvent = zalrarelEvent;
        this.color = color;
    }
}
