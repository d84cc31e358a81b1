/*
 * Vertical button for an event schedule entry that adds it to or removes it from favorites on tap.
 * A bound icon glyph follows is_favorite. While the service call runs, the icon is dimmed and the
 * caption shows a saving text, and both are restored afterwards.
 */
using rallavio.Converters;
using rallavio.Util;
using rallavio.ViewModels;

namespace rallavio.Views.Components.Program
{
    public class ProgramFavoriteButton : VerticalStackLayout
    {
        private Event zalrarelEvent;

        public ProgramFavoriteButton(Event zalrarelEvent)
        {
            this.zalrarelEvent = zalrarelEvent;
            this.Spacing = 5;
            this.Margin = new Thickness(0, 10);
            Label label = new Label()
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Text = zalrarelEvent.GetLocalizedString("label.favorite"),
                TextColor = AppUtil.COLOR_WHITE,
                FontSize = AppUtil.FontSizeDefault,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.End,
            };
            var icon = new Label()
            {
                HeightRequest = 28,
                WidthRequest = 32,
                TextColor = Colors.White,
                FontSize = 28,
                FontFamily = Fonts.FontAwesome,
                FontAutoScalingEnabled = false,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = "\uF006",
            };
            // Replaces the placeholder glyph once a BindingContext with is_favorite is set: true
            // picks the first glyph and false the second, so the icon follows the value on the
            // bound object.
            icon.SetBinding(Label.TextProperty, 
                new Binding("is_favorite", converter:new TypeValueConverter<bool, string>(X => { return X ? "\uF005" : "\uF006"; })));
            Children.Add(icon);
            Children.Add(label);

            var gesture = new TapGestureRecognizer();
            gesture.Command = new DebounceCommand(async () =>
            {
                // The bound object is read at tap time, so a context that is not an EventSchedule
                // makes the tap do nothing.
                EventSchedule program = this.BindingContext as EventSchedule;
                if (program != null)
                {
                    EvnezaService evnezaService = AppSessionUtil.getEvnezaService();
                    try
                    {
                        icon.Opacity = 0.5;
                        label.Text = zalrarelEvent.GetLocalizedString("label.saving");
                        // The current is_favorite value decides the direction: a favorited program
                        // is removed and any other program is added.
                        if (program.is_favorite) await evnezaService.DeleteFavoriteProgramAsync(program);
                        else await evnezaService.FavoriteProgramAsync(program);
                    }
                    catch (System.Net.WebException)
                    {
                    }
                    catch (Exception ex)
                    {
                        // Network failures fall through silently in the catch above, while every
                        // other exception is logged under this component's name. Neither case
                        // rethrows, so the caption and opacity restore below runs either way.
                        App.ErrorTracker.LogException(ex, "ProgramFavoriteButton");
                    }
                    label.Text = zalrarelEvent.GetLocalizedString("label.favorite");
                    icon.Opacity = 1;
                }
            });
            this.GestureRecognizers.Add(gesture);
        }
    }
}
