/*
 * Shows a favorite marker as two tinted images stacked in one grid cell. The back image holds the
 * active artwork in the selected color, and the front image sits on top of it in the unselected
 * color. Every public setter stores its field and then calls OnStateChanged, which re-applies both
 * colors and shows the back image only while selected, keeping state and visuals in step.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Controls.Shapes;
using rallavio.Extensions;
using Colors = Microsoft.Maui.Graphics.Colors;
using Color = Microsoft.Maui.Graphics.Color;

namespace rallavio.Views.Components
{
    public class FavoriteImage : Grid
    {
        #region Readonly controls

        readonly ColorizedImage _frontImage;
        readonly ColorizedImage _backImage;

        #endregion

        #region Private backing fields

        bool _selected;
        Color _selectedColor;
        Color _unselectedColor;

        #endregion

        public FavoriteImage()
        {
            // By default, the selected tint is the fixed hex color passed through the Light
            // extension with 0.4.
            _selectedColor = Color.FromArgb("#f0c700").Light(0.4);
            _unselectedColor = Colors.Gray;

            _backImage = new ColorizedImage
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Aspect = Aspect.AspectFit,
                Source = "favorite_active.png",
                WidthRequest= 25,
                Color = _selectedColor
            };

            _frontImage = new ColorizedImage
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Aspect = Aspect.AspectFit,
                Source = "favorite.png",
                WidthRequest = 25,
                Color = _unselectedColor
            };

            // The front image is added second, so it draws over the back image in the shared cell
            // 0,0.
            this.Add(_backImage, 0, 0);
            this.Add(_frontImage, 0, 0);
        
            // Applies the initial unselected state, which hides the back image.
            OnStateChanged();
        }

        #region Public API

        public bool Selected
        {
            get
            {
                return _selected;
            }
            set
            {
                // There is no equality check, so assigning the same value still re-applies the
                // visuals.
                _selected = value;
                OnStateChanged();
            }
        }

        public Color SelectedColor
        {
            get
            {
                return _selectedColor;
            }
            set
            {
                _selectedColor = value;
                OnStateChanged();
            }
        }

        public Color UnselectedColor
        {
            get
            {
                return _unselectedColor;
            }
            set
            {
                _unselectedColor = value;
                OnStateChanged();
            }
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// OnStateChanged to update our visuals.
        /// </summary>
        protected void OnStateChanged()
        {
            // Colors are re-applied on every call, so a change to SelectedColor or UnselectedColor
            // shows at once, even while the back image is hidden.
            _frontImage.Color = _unselectedColor;
            _backImage.Color = _selectedColor;
            _backImage.IsVisible = _selected;            
        }

        #endregion
    }
}
