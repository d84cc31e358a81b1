/*
 * A Button whose HasBottomShadow switches a soft black shadow, offset two units down, on or off.
 */
namespace rallavio.Util;

public class ZALRARELButton : Button
{
    public bool HasBottomShadow
    {
        get => Shadow != null;
        set => Shadow = value ? new Shadow { Brush = Colors.Black, Offset = new Point(0, 2), Radius = 2, Opacity = 0.3f } : null;
    }
}
