/*
 * Image fixed at 41 by 46 showing the favorite_ribbon file, pinned to its container's top-end
 * corner.
 */
namespace rallavio.Views.Components.Program
{
    public class FavoriteRibbon : Image
    {
        public FavoriteRibbon()
        {
            Source = ImageSource.FromFile("favorite_ribbon");
            HorizontalOptions = LayoutOptions.End;
            VerticalOptions = LayoutOptions.Start;
            WidthRequest = 41;
            HeightRequest = 46;
        }
    }
}
