/*
 * A content page type whose constructor adds no content or state.
 */
using Microsoft.Maui.Controls;

namespace rallavio.Views;

public class ImageList : ZALRARELContentPage
{
    public ImageList()
    {
    }
}
