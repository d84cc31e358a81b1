/*
 * Declares an empty page view model class with no members.
 */
using Newtonsoft.Json;

namespace rallavio
{
    public class PageViewModel
    {


    }

    
}
