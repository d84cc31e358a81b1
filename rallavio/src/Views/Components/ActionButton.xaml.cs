/*
 * Makes a button filled and outlined in the event's primary color, with white text, a bottom
 * shadow and a height chosen per platform from 35, 35 or 70.
 */
using rallavio.Util;

namespace rallavio.Views.Components;

public class ActionButton : ZALRARELButton
{
    public ActionButton(Event zalrarelEvent) : base()
    {
        HeightRequest = ((int)PlatformHelper.OnPlatform(35, 35, 70));
        VerticalOptions = LayoutOptions.Center;
        BorderColor = zalrarelEvent.PrimaryColor;
        BorderWidth = 1;
        FontSize = AppUtil.PARTICIPANT_HEADER_SIZE;
        BackgroundColor = zalrarelEvent.PrimaryColor;
        TextColor = Colors.White;
        HasBottomShadow = true;
    }
}
