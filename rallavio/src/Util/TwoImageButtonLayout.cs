/*
 * StackLayout exposing references to two labels and two images; setting them adds no children.
 */
using Microsoft.Maui.Controls;

namespace rallavio.Util;

public class TwoImageButtonLayout: StackLayout
{
    public Label Label{ get; set; }
    public Label SubLabel{ get; set; }
    public Image LeftImage{ get; set; }
    public Image RightImage{ get; set; }
    public TwoImageButtonLayout()
        :base()
    {
    }
}
