/*
 * Casts a bindable property's stored value to T for the caller; a mismatched T throws at the cast.
 */
using Microsoft.Maui.Controls;

namespace rallavio.camera.services
{
    public static class BindableObjectExtensions
    {
        public static T GetValue<T>(this BindableObject bindableObject, BindableProperty property)
        {
            return (T)bindableObject.GetValue(property);
        }
    }
}
