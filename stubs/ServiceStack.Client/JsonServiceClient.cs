// Stand-in for the ServiceStack client (IReturn, Route, JsonServiceClient), which is not served:
// the members the agent calls. Get sends the request's non-null public properties as a query
// string to the request type's route on the base URL, and reads the JSON reply with
// ServiceStack.Text (served).
using System;
using System.Linq;
using System.Net;
using System.Reflection;

namespace ServiceStack
{
    public interface IReturn
    {
    }

    public interface IReturn<T> : IReturn
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RouteAttribute : Attribute
    {
        public RouteAttribute(string path) => Path = path;

        public string Path { get; }
    }

    public class JsonServiceClient : IDisposable
    {
        private readonly string baseUrl;

        public JsonServiceClient(string baseUrl) => this.baseUrl = baseUrl.TrimEnd('/');

        public T Get<T>(IReturn<T> request)
        {
            var route = request.GetType().GetCustomAttributes<RouteAttribute>().FirstOrDefault()?.Path
                        ?? throw new InvalidOperationException($"{request.GetType().Name} has no route.");
            var query = string.Join("&", request.GetType().GetProperties()
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && IsSimple(p.PropertyType))
                .Select(p => (p.Name, Value: p.GetValue(request)))
                .Where(p => p.Value != null)
                .Select(p => Uri.EscapeDataString(p.Name) + "=" + Uri.EscapeDataString(Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture))));

            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.Accept] = "application/json";
                var json = web.DownloadString(baseUrl + route + (query.Length > 0 ? "?" + query : ""));
                return ServiceStack.Text.JsonSerializer.DeserializeFromString<T>(json);
            }
        }

        public void Dispose()
        {
        }

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) || type == typeof(decimal) || type == typeof(DateTime);
        }
    }
}
