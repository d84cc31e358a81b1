/*
 * Contract for image views that take their source as a URL string.
 */
using System.Runtime.CompilerServices;

namespace rallavio.Views
{
    public interface IFastImageProvider
    {
        public void SetImageUrl(string imageUrl);
    }
}
