// Compile-only stand-in for the WinUIEx package (not served here), used when the self-serve
// window (part 005) is compiled off Windows; on Windows the project takes the real package.
// It places the window through the Windows App SDK's AppWindow; nothing of it runs here.
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace WinUIEx
{
    public static class WindowExtensions
    {
        /// <summary>Sizes the window (in device-independent pixels at 96 DPI) and centres it on its display.</summary>
        public static void CenterOnScreen(this Window window, double? width = null, double? height = null)
        {
            var appWindow = window.AppWindow;
            var area = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
            var w = (int)(width ?? appWindow.Size.Width);
            var h = (int)(height ?? appWindow.Size.Height);
            appWindow.MoveAndResize(new Windows.Graphics.RectInt32(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h));
        }
    }
}
