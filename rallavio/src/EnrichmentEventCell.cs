/*
 * Defines a list cell for one exhibitor-style row: a name line, an optional location line and an
 * image on the right, followed by a one-unit divider. The views take their values from bindings to
 * Name, Location and Image_url on the cell's binding context, and OnBindingContextChanged hides
 * the location line whenever its bound text is blank.
 */
using Microsoft.Maui.Controls;
using rallavio.Util;

namespace rallavio;

public class EnrichmentEventCell : ZALRARELCell
{
    private Label positionLabel;

    public EnrichmentEventCell()
    {
        Image  sponsorImage = new Image();
        // nameof(Exhibitor.Image_url) yields only the string "Image_url", so any context with that
        // property binds.
        sponsorImage.SetBinding(Image.SourceProperty, nameof(Exhibitor.Image_url));
        
        sponsorImage.HeightRequest = AppUtil.SPONSOR_IMAGE_HEIGHT;
        sponsorImage.WidthRequest = AppUtil.SPONSOR_IMAGE_WIDTH;
        sponsorImage.VerticalOptions = LayoutOptions.Start;
        sponsorImage.HorizontalOptions = LayoutOptions.End;
        

        var nameLabel = new Label();
        nameLabel.FontSize = AppUtil.FontSizeName;
        nameLabel.SetBinding(Label.TextProperty, "Name");
        nameLabel.TextColor = AppUtil.COLOR_TEXT;
        nameLabel.MinimumHeightRequest = 15;
        nameLabel.HorizontalOptions = LayoutOptions.FillAndExpand;


        
        // Kept as a field, unlike the other views, because OnBindingContextChanged reads its bound
        // text to decide visibility.
        positionLabel = new Label();
        positionLabel.FontSize = AppUtil.FontSizeDetails;
        positionLabel.SetBinding(Label.TextProperty, "Location");
        positionLabel.TextColor = AppUtil.COLOR_EXTRA_TEXT;
        positionLabel.MinimumHeightRequest = 12;
        positionLabel.HorizontalOptions = LayoutOptions.FillAndExpand;

        var nameStack = new StackLayout
        {
            Orientation = StackOrientation.Vertical,
            Padding = new Thickness(3, 3, 3, 3),
            Spacing = 0,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Start,
            Children =
            {
                nameLabel,
                positionLabel
            },
            WidthRequest = 2048

        };



        var labelsAndPhotoLayout = new StackLayout
        {
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 2, AppUtil.RIGHT_MARGIN_1, 2),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Orientation = StackOrientation.Horizontal,
            Children =
            {
                nameStack,
                new StackLayout(){
                    Orientation = StackOrientation.Vertical,
                    Children = { sponsorImage },
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    WidthRequest = AppUtil.SPONSOR_IMAGE_WIDTH
                }
            }

        };


        // An empty label with a page-coloured background and a height of 1 serves as the divider
        // under each row.
        var sepa = new Label() { Text = "", BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR, HeightRequest = 1, VerticalOptions = LayoutOptions.End };
        var stackCell = new StackLayout
        {
            Orientation = StackOrientation.Vertical,
            HorizontalOptions = LayoutOptions.FillAndExpand,

            Padding = 0,
            Spacing = 0,
            Children = { labelsAndPhotoLayout, sepa }
        };

        View = stackCell;
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        // The value is null when the context is not an Exhibitor.
        Exhibitor exhibitor = BindingContext as Exhibitor;

        // A null, empty or whitespace location hides the second line, so the row does not keep
        // room for an empty line. The base call comes first so the label's binding has already
        // picked up the new context when its Text is read.
        positionLabel.IsVisible = !string.IsNullOrWhiteSpace(positionLabel.Text);
    }
}
