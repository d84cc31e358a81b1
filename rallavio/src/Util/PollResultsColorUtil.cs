/*
 * Holds two poll-result palettes of eleven colors each, one as OxyPlot colors and one as .NET MAUI
 * colors, initialized from the same hex strings in the same order so an index picks matching
 * colors in both.
 */
using OxyPlot;
using Color = Microsoft.Maui.Graphics.Color;

namespace rallavio.Util
{
    /// <summary>
    /// Each palette is a settable static property, so replacing one array leaves the other
    /// unchanged.
    /// </summary>
    public static class PollResultsColorUtil
    {
        //Oxyplot colors
        public static OxyColor[] OxyPollColors { get; set; } = [
        OxyColor.Parse("#f34d2f"),
        OxyColor.Parse("#3096a5"),
        OxyColor.Parse("#ffa21b"),
        OxyColor.Parse("#226974"),
        OxyColor.Parse("#3aaa35"),
        OxyColor.Parse("#af60a2"),
        OxyColor.Parse("#95c11f"),
        OxyColor.Parse("#ab8cc0"),
        OxyColor.Parse("#7e6b5d"),
        OxyColor.Parse("#cba675"),
        OxyColor.Parse("#89ccca")];

        //Color Poll Chart
        public static Color[] PollColors { get; set; } = [
        Color.FromArgb("#f34d2f"),
        Color.FromArgb("#3096a5"),
        Color.FromArgb("#ffa21b"),
        Color.FromArgb("#226974"),
        Color.FromArgb("#3aaa35"),
        Color.FromArgb("#af60a2"),
        Color.FromArgb("#95c11f"),
        Color.FromArgb("#ab8cc0"),
        Color.FromArgb("#7e6b5d"),
        Color.FromArgb("#cba675"),
        Color.FromArgb("#89ccca")];
    }
}
