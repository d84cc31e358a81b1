/*
 * Finds the nearest ancestor of a MAUI element that is of type T.
 */
namespace rallavio.Extensions
{
    public static class VisualElementExtensions
    {
        public static T GetParent<T>(this Microsoft.Maui.Controls.Element element) where T : class
        {
            Microsoft.Maui.Controls.Element parent = element;

            // The element itself is tested first, so it is returned when it is already a T, and
            // null means no ancestor matches.
            while (parent is not T)
            {
                if (parent.Parent is not null)
                {
                    parent = parent.Parent;
                }
                else
                {
                    return null;
                }
            }

            return parent as T;
        }
    }
}
