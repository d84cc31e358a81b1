/*
 * FlexLayout preset to place children in rows that wrap onto new lines.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;

namespace rallavio.Util
{
    public class WrapLayout: FlexLayout
    {
        public WrapLayout()
            :base()
        {
            Direction = FlexDirection.Row;
            Wrap = FlexWrap.Wrap;
        }
    }
}
