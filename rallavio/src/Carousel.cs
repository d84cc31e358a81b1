/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
using Xamarin.Forms;

namespace rallavio
{
    public class Carousel {

        public Carousel()
        {

        }
    }
}
