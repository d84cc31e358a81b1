/*
 * Wraps a single child view and lets the user zoom it with a pinch while the zoomed content keeps
 * covering the container. Scale accumulates across pinch updates and never drops below 1. The
 * translation left by each finished pinch is stored, so the next pinch continues from it.
 */
using System;
using Microsoft.Maui.Controls;
using rallavio.Util;
using rallavio.Views.Components;

namespace rallavio.ViewModels
{
    public class PinchToZoomContainer : ContentView
    {
        /// <summary>
        /// startScale is Content.Scale captured when a pinch starts. xOffset and yOffset hold the
        /// translation left by the last finished pinch.
        /// </summary>
        double startScale = 1;
        double currentScale = 1;
        double xOffset = 0;
        double yOffset = 0;
        double _x = 0;
        double _y = 0;

        public EventHandler PanCompleted;

        public PinchToZoomContainer()
        {
            PinchGestureRecognizer pinchGesture = new PinchGestureRecognizer();
            pinchGesture.PinchUpdated += OnPinchUpdated;
            GestureRecognizers.Add(pinchGesture); 
        }

        PanGestureRecognizer GetPan()
        {
            var panGest = new PanGestureRecognizer();
            panGest.PanUpdated += (s, e) =>
            {
                switch (e.StatusType)
                {
                    case GestureStatus.Started:
                        Content.TranslationX = _x;
                        Content.TranslationY = _y;
                        break;
                    case GestureStatus.Running:
                        Content.TranslationX = _x + e.TotalX;
                        Content.TranslationY = _y + e.TotalY;
                        break;
                    case GestureStatus.Completed:
                        _x = Content.TranslationX;
                        _y = Content.TranslationY;
                        PanCompleted?.Invoke(s, EventArgs.Empty);
                        break;
                }
            };
            return panGest;
        }

        void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (e.Status == GestureStatus.Started)
            {
                // Store the current scale factor applied to the image 
                startScale = Content.Scale;
                // A top-left anchor makes scaling grow right and down, so the translation computed
                // below alone decides which point stays under the fingers.
                Content.AnchorX = 0;
                Content.AnchorY = 0;
            }

            if (e.Status == GestureStatus.Running)
            {
                // e.Scale is the change since the previous update, so each update adds its
                // fraction. For example, startScale 1 and e.Scale 1.1 move currentScale from 1 to
                // 1.1.
                currentScale += (e.Scale - 1) * startScale;
                currentScale = Math.Max(1, currentScale);

                // Converts the pinch origin, given as a fraction of the container, into a fraction
                // of the content's unscaled size, allowing for the offset already applied.
                var renderedX = Content.X + xOffset;
                var deltaX = renderedX / Width;
                var deltaWidth = Width / (Content.Width * startScale);
                var originX = (e.ScaleOrigin.X - deltaX) * deltaWidth;

                var renderedY = Content.Y + yOffset;
                var deltaY = renderedY / Height;
                var deltaHeight = Height / (Content.Height * startScale);
                var originY = (e.ScaleOrigin.Y - deltaY) * deltaHeight;

                var targetX = xOffset - (originX * Content.Width) * (currentScale - startScale);
                var targetY = yOffset - (originY * Content.Height) * (currentScale - startScale);

                // Keeps the scaled content covering the container: at width 200 and scale 2,
                // TranslationX stays between -200 and 0.
                Content.TranslationX = targetX.Clamp(-Content.Width * (currentScale - 1), 0);
                Content.TranslationY = targetY.Clamp(-Content.Height * (currentScale - 1), 0);

                Content.Scale = currentScale;
            }

            if (e.Status == GestureStatus.Completed)
            {
                // Store the translation delta's of the wrapped user interface element.
                xOffset = Content.TranslationX;
                yOffset = Content.TranslationY;
            }
        }
    }
}
