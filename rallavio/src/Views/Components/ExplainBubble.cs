/*
 * Draws a shadowed, gradient-filled circle on a SkiaSharp canvas that fills the whole layout, with
 * an icon, a bold title, a body text and an optional button stacked over it. The bindable
 * properties push their values straight into those child views, so the text and icon getters read
 * from the children rather than from the property store. Each repaint of the canvas also
 * recomputes the children's proportional Y bounds from the circle's radius, converting canvas
 * pixels to layout units, so the overlays follow the circle as the view resizes.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using rallavio.Models;
using Colors = Microsoft.Maui.Graphics.Colors;
using Color = Microsoft.Maui.Graphics.Color;
using Microsoft.Maui.Controls.Shapes;
using rallavio.Extensions;
using rallavio.Util;
using Microsoft.Maui.Controls.Xaml;

namespace rallavio.Views.Components
{
    public class ExplainBubble : AbsoluteLayout
    {
        Label _tipLabel;
        Label _tipTitle;
        ColorizedImage _tipIcon;

        public ExplainBubble()
        {
            var canvas = new SKCanvasView { EnableTouchEvents = false };
            canvas.PaintSurface += Canvas_PaintSurface;
            // The All flags with bounds 0,0,1,1 stretch the canvas over the full layout. It is
            // added first, so every later child draws on top of it.
            base.SetLayoutFlags(canvas, AbsoluteLayoutFlags.All);
            base.SetLayoutBounds(canvas, new Rect(0, 0, 1, 1));
            Children.Add(canvas);

            var labelcolor = Color.FromArgb("#676566");

            // The icon takes the CircleColor default here, since no value has been set yet. The
            // CircleColor setter keeps it in step afterwards.
            _tipIcon = new ColorizedImage
            {
                Color = CircleColor
            };

            base.SetLayoutFlags(_tipIcon,
                AbsoluteLayoutFlags.PositionProportional);
            // These starting bounds hold only until the first paint overwrites them.
            base.SetLayoutBounds(_tipIcon,
                new Rect(.5, .25, 40, 40));

            Children.Add(_tipIcon);

            _tipLabel = new Label
            {
                FontSize = AppUtil.FontSize17,
                TextColor = labelcolor,
                Text = "No data...",
                HorizontalTextAlignment = TextAlignment.Center
            };
            base.SetLayoutFlags(_tipLabel,
                AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.WidthProportional);
            base.SetLayoutBounds(_tipLabel,
                new Rect(.5, .5, .75, AutoSize));
            Children.Add(_tipLabel);

            _tipTitle = new Label
            {
                FontSize = AppUtil.FontSize17,
                FontAttributes = FontAttributes.Bold,
                TextColor = labelcolor,
                Text = "No title",
                HorizontalTextAlignment = TextAlignment.Center
            };
            base.SetLayoutFlags(_tipTitle,
                AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.WidthProportional);
            base.SetLayoutBounds(_tipTitle,
                new Rect(.5, .33, .75, AutoSize));
            Children.Add(_tipTitle);
        }

        /// <summary>
        /// The change callback routes binding updates through the setter so that the child list is
        /// updated. The setter's own SetValue then sees an equal value and does not fire the
        /// callback again.
        /// </summary>
        public static readonly BindableProperty ButtonProperty =
            BindableProperty.Create(nameof(Button), typeof(Button), typeof(ExplainBubble), null, BindingMode.OneWay, null,
            (source, oldValue, newValue) => (source as ExplainBubble).Button = newValue as Button);

        public Button Button
        {
            get => GetValue(ButtonProperty) as Button;
            set
            {
                // After SetValue the getter already returns value, so this removes the new button
                // only if it is already a child. That keeps a single copy before it is added again
                // at 0.7 proportional Y.
                SetValue(ButtonProperty, value);
                if (Button != null && Children.Contains(Button))
                {
                    Children.Remove(Button);
                }
                base.SetLayoutFlags(value,
                    AbsoluteLayoutFlags.PositionProportional);
                base.SetLayoutBounds(value,
                    new Rect(.5, .7, AutoSize, AutoSize));
                Children.Add(value);
            }
        }

        public static readonly BindableProperty CircleColorProperty =
            BindableProperty.Create(nameof(CircleColor), typeof(Color), typeof(ExplainBubble), Color.FromArgb("#02aec6"), BindingMode.OneWay, null,
            (source, oldValue, newValue) => (source as ExplainBubble).CircleColor = (Color)newValue);

        public Color CircleColor
        {
            get => (Color)GetValue(CircleColorProperty);
            set
            {
                SetValue(CircleColorProperty, value);
                _tipIcon.Color = value;
            }
        }

        public static readonly BindableProperty CircleTitleProperty =
            BindableProperty.Create(nameof(CircleTitle), typeof(string), typeof(ExplainBubble), "", BindingMode.OneWay, null,
            (source, oldValue, newValue) => (source as ExplainBubble).CircleTitle = newValue as string);

        public string CircleTitle
        {
            // The title text lives in the child label, so reading this returns what the label
            // shows.
            get => _tipTitle?.Text;
            set
            {
                if (_tipLabel != null)
                {
                    _tipTitle.Text = value;
                }
            }
        }

        public static readonly BindableProperty CircleTextProperty =
            BindableProperty.Create(nameof(CircleText), typeof(string), typeof(ExplainBubble), "", BindingMode.OneWay, null,
            (source, oldValue, newValue) => (source as ExplainBubble).CircleText = newValue as string);

        public string CircleText
        {
            get => _tipLabel?.Text;
            set
            {
                if (_tipLabel != null)
                {
                    _tipLabel.Text = value;
                }
            }
        }

        public static readonly BindableProperty CircleIconProperty =
            BindableProperty.Create(nameof(CircleIcon), typeof(string), typeof(ExplainBubble), "", BindingMode.OneWay, null,
            (source, oldValue, newValue) => (source as ExplainBubble).CircleIcon = newValue as string);

        public string CircleIcon
        {
            // This returns the ToString text of the ImageSource that the assigned string was
            // converted to.
            get => _tipIcon?.Source?.ToString();
            set
            {
                if (_tipIcon != null)
                {
                    // The string converts implicitly to an ImageSource for the icon.
                    _tipIcon.Source = value;
                }
            }
        }

                private void Canvas_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            var info = e.Info;
            var canvas = e.Surface.Canvas;

            canvas.Clear(SKColors.Transparent);

            // Drop shadow properties
            var shadowColor = new SKColor(130, 130, 130, 255);
            // The shadow is offset 10 pixels left and 10 pixels down, with a blur of 4 in each
            // direction.
            var dropShadow = SKImageFilter.CreateDropShadow(
                -10,   // dx
                10,    // dy
                4,     // sigmaX
                4,     // sigmaY
                shadowColor);
            // The circle's diameter is 90% of the canvas's shorter side, measured in pixels.
            var circleRadius = Math.Min(info.Height, info.Width) * 0.45f;

            // tip circle
            if (_tipIcon != null)
            {
                // info sizes are in pixels while Height is in layout units, so multiplying by
                // Height / info.Height converts between them. For example, a 600x800-pixel canvas
                // at Height 400 gives a radius of 270. The circle's top is then 130 px, which is
                // 65 units; plus 35 gives 100, stored as 100/400 = 0.25.
                var tipiconTop = (info.Height / 2 - circleRadius) * Height / info.Height + 35;
                base.SetLayoutBounds(_tipIcon,
                    new Rect(.5, tipiconTop / Height, 40, 40));
            }

            if (_tipTitle != null)
            {
                // This uses the same top edge plus 80, putting the title 45 units below the icon's
                // reference point. In the example that gives 145/400 = 0.3625.
                var tipiconTop = (info.Height / 2 - circleRadius) * Height / info.Height + 35 + 45;
                base.SetLayoutBounds(_tipTitle,
                    new Rect(.5, tipiconTop / Height, .75, AutoSize));
            }

            if (_tipLabel != null)
            {
                // Shifts the text below the center by a quarter of its own measured height,
                // relative to the layout's height.
                base.SetLayoutBounds(_tipLabel,
                    new Rect(.5, .5 + (_tipLabel.Height * .25) / Height, .75, AutoSize));
            }

            if (Button != null)
            {
                // This is the circle's bottom edge in layout units, minus 35. In the example (400
                // + 270) * 0.5 = 335, so the button's Y proportion is 300/400 = 0.75.
                var buttonCenter =  (info.Height / 2 + circleRadius) * Height / info.Height;
                base.SetLayoutBounds(Button,
                    new Rect(.5, (buttonCenter-35) / Height, AutoSize, AutoSize));
            }

            // The gradient runs from the top-right corner of the circle's bounding square (white)
            // to the canvas's bottom-left corner (CircleColor passed through Light). It is clamped
            // beyond those points.
            using var paint = new SKPaint
            {
                BlendMode = SKBlendMode.SrcOver,
                IsAntialias = true,
                Color = CircleColor.ToSKColor(),
                Style = SKPaintStyle.Fill,
                IsStroke = false,
                Shader = SKShader.CreateLinearGradient(
                    new SKPoint(info.Width / 2 + circleRadius, info.Height / 2 - circleRadius),
                    new SKPoint(0, info.Height),
                    new[]{
                        SKColors.White,
                        CircleColor.Light(0.2f).ToSKColor()
                    },
                    new float[] { 0, 1 },
                    SKShaderTileMode.Clamp),
                ImageFilter = dropShadow
            };
            // circle
            canvas.DrawCircle(info.Width / 2 , info.Height / 2, circleRadius, paint);
            canvas.Flush();
            // The filter and shader are native Skia objects and are disposed here after drawing.
            // The paint itself is disposed by its using declaration when the handler returns.
            dropShadow.Dispose();
            paint.Shader.Dispose();
            paint.Shader = null;
        }
    }
}
