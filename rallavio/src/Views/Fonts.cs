/*
 * Provides the FontAwesome family name for the current platform, a map from image file names to
 * single-character strings, and a SkiaSharp typeface. The typeface is created on first access and
 * cached in a static field for later reads.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;

namespace rallavio.Views
{
    public static class Fonts
    {
        /// <summary>
        /// Android gets the file-and-family form of the name, and other platforms get the bare
        /// family name.
        /// </summary>
        public static string FontAwesome => Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android
            ? "FontAwesome.ttf#FontAwesome"
            : "FontAwesome";

        private static readonly Dictionary<string, string> _iconFont = new Dictionary<string, string>
        {
            { "list.png", "\uF0CA" },
            { "id_card.png", "\uF2BB" },
            { "phone.png", "\uF095" },
            { "group.png", "\uF0C0" },
        };

        public static Dictionary<string, string> IconFont => _iconFont;

        static SKTypeface _fontAwesomeSKTypeface;
        public static SKTypeface FontAwesomeSKTypeface
        {
            get
            {
                // On first access, a FontAwesome.ttf file in the application data folder is
                // preferred. Otherwise the typeface is looked up by the platform family name
                // above.
                if (_fontAwesomeSKTypeface == null)
                {
                    var GetDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    var fontPath = Path.Combine(GetDirectoryPath, "FontAwesome.ttf");
                    if (File.Exists(fontPath))
                    {
                        _fontAwesomeSKTypeface = SKTypeface.FromFile(fontPath);
                    }
                    else
                    {
                        _fontAwesomeSKTypeface = SKTypeface.FromFamilyName(FontAwesome);
                    }
                }

                return _fontAwesomeSKTypeface;
            }
        }
    }
}
