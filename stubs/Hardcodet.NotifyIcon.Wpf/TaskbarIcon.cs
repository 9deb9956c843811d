// Stand-in for Hardcodet.NotifyIcon.Wpf (not served): its TaskbarIcon, handed on to the
// maintained fork H.NotifyIcon.Wpf, under the old namespace. XAML names it by its CLR namespace:
// H.NotifyIcon.Wpf maps the XAML namespace http://www.hardcodet.net/taskbar to its own type.
namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
    }
}
