/*
 * StackLayout exposing a settable ImageSlider reference that is not added as a child.
 */
using Microsoft.Maui.Controls;

namespace rallavio.Util;

public class SponsorSliderLayout: StackLayout
{
    public ImageSlider Slider { get; set; }

    public SponsorSliderLayout()
        :base()
    {
    }
}
