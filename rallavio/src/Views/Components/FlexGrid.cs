/*
 * A Grid whose measure and arrange work is handed to a FlexGridLayoutManager bound to this
 * instance.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;

namespace rallavio.Views.Components
{
    public class FlexGrid : Grid
    {
        protected override ILayoutManager CreateLayoutManager() => new FlexGridLayoutManager(this);

        public FlexGrid()
        {
        }
    }
}
