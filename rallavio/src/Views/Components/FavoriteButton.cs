/*
 * Extends FavoriteImage with a tap gesture that raises Clicked, passing the view's BindingContext
 * as the event parameter. It also adds a bindable Selected that mirrors into the base class's
 * visual state.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Controls.Shapes;
using Colors = Microsoft.Maui.Graphics.Colors;
using Color = Microsoft.Maui.Graphics.Color;
using Microsoft.Maui.Controls.Internals;

namespace rallavio.Views.Components
{
    public class FavoriteButton : FavoriteImage
    {
        public FavoriteButton()
        {
            var tapGestureRecognizer = new TapGestureRecognizer
            {
                Command = new Command<object>((o) =>
                {
                    Clicked?.Invoke(this, new TappedEventArgs(o));
                    return;

                })
            };
            // The "." path binds the command parameter to the BindingContext itself, so
            // subscribers receive the bound item.
            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            GestureRecognizers.Add(tapGestureRecognizer);
        }

        public event EventHandler<TappedEventArgs> Clicked;

        #region Bindable properties

        /// <summary>
        /// Two-way so the bound model can drive the state. Selected writes this property, and the
        /// base class field follows it, so the value flows back to the source.
        /// </summary>
        public static BindableProperty SelectedProperty = BindableProperty.Create(
            nameof(Selected),
            typeof(bool),
            typeof(FavoriteButton),
            false,
            BindingMode.TwoWay,
            propertyChanged: (bindable, oldValue, newValue) => ((FavoriteImage)bindable).Selected = (bool)newValue);

        /// <summary>
        /// Hides the base Selected. The change callback casts to FavoriteImage so that it calls the
        /// base setter, which updates the visuals without re-entering this property.
        /// </summary>
        public new bool Selected
        {
            get => (bool)GetValue(SelectedProperty);
            set => SetValue(SelectedProperty, value);
        }

        #endregion        
    }
}
