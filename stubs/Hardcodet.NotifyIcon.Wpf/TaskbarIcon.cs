// Stand-in for Hardcodet.NotifyIcon.Wpf (not served): its TaskbarIcon, handed on to the
// maintained fork H.NotifyIcon.Wpf, under the old namespace and XAML namespace.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
    }
}
