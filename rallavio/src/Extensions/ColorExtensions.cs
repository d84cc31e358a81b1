/*
 * Helpers that lighten or darken a MAUI Color while keeping its alpha.
 */
using System;
using Microsoft.Maui.Graphics;

namespace rallavio.Extensions
{
    public static class ColorExtensions
    {
        public static Color Light(this Color color, double correctionFactor = 0.2f)
        {
            // Moves each channel toward 1 by the factor: red 0.5 with factor 0.2 gives 0.5 + 0.5 ×
            // 0.2 = 0.6.
            double red = (1 - color.Red) * correctionFactor + color.Red;
            double green = (1 - color.Green) * correctionFactor + color.Green;
            double blue = (1 - color.Blue) * correctionFactor + color.Blue;
            return Color.FromRgba(red, green, blue, color.Alpha);
        }

        public static Color Dark(this Color color, double correctionFactor = 0.1)
        {
            // Scales each channel toward 0: red 0.5 with factor 0.1 gives 0.45.
            double red = color.Red * (1 - correctionFactor);
            double green = color.Green * (1 - correctionFactor);
            double blue = color.Blue * (1 - correctionFactor);
            return Color.FromRgba(red, green, blue, color.Alpha);
        }

        public static Color DarkLuminosity(this Color color)
        {
            // Lowers luminosity by 0.1, floored at 0 so black stays black.
            return color.WithLuminosity(System.Math.Max(0f, color.GetLuminosity() - 0.1f));
        }
    }
}
