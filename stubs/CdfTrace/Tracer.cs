// Stand-in for CdfTrace, another product's tracing library that is not to be had: the members the
// launch progress notifier calls, writing to System.Diagnostics.Trace.
using System.Diagnostics;

namespace CdfTrace
{
    public enum Category
    {
        Information,
        Warning,
        Error
    }

    public static class Tracer
    {
        public static void WriteLine(Category category, string message) => Trace.WriteLine(message, category.ToString());
    }
}
