/*
 * Converts a Windows UI colour either to a #RRGGBB hex string, dropping alpha, or to an OxyPlot
 * colour that keeps alpha.
 */
using OxyPlot;

namespace GlobalProtectAutonomousDEMSelfServe.Core
{
    public static class ColorExtensions
    {
        public static string ToRgbHex(this Windows.UI.Color color)
        {
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        public static OxyColor ToOxyColor(this Windows.UI.Color color)
        {
            return OxyColor.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
