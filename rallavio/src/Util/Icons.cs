/*
 * Icon enums whose values are character codes; AsString casts a member to char and returns that
 * one-character string for a font to render.
 */
namespace rallavio.Util;

public enum IconsFontIcon { User = 0xf007, Plus = 0xf067, AppStore = 0xf36f }

public enum FontAwesomeIcon { Circle = 0xf111 }

public static class IconExtensions
{
    public static string AsString(this IconsFontIcon icon) => ((char)icon).ToString();

    public static string AsString(this FontAwesomeIcon icon) => ((char)icon).ToString();
}
