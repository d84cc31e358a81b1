/*
 * Grid exposing a settable Label reference that is not added as a child.
 */
using Microsoft.Maui.Controls;

namespace rallavio.Util;

public class ButtonLayout: Grid
{
    public Label Label{ get; set; }
    public ButtonLayout()
        :base()
    {
    }
}
