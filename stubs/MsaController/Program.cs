// Stand-in for the MSA controller service (another program): an HTTP server on 127.0.0.1 that
// answers /api/MSAinit with the RabbitMQ endpoints given on its command line and records each
// /api/MSAConnectionSuccess it receives, printing one line per request.
//   MsaController.exe <port> <rabbitmq endpoint> [more endpoints...]
using System;
using System.Linq;
using System.Net;
using System.Text;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: MsaController.exe <port> <rabbitmq endpoint> [more endpoints...]");
            return 2;
        }

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"MSA controller stand-in on http://127.0.0.1:{port}/");
        Console.Out.Flush();

        while (true)
        {
            var context = listener.GetContext();
            var request = context.Request;
            var query = string.Join(" ", request.QueryString.AllKeys.Select(k => $"{k}={request.QueryString[k]}"));
            string body;
            switch (request.Url.AbsolutePath.ToLowerInvariant())
            {
                case "/api/msainit":
                    body = "{\"RabbitMQUrls\":[" + string.Join(",", args.Skip(1).Select(e => "\"" + e + "\"")) + "]}";
                    break;
                case "/api/msaconnectionsuccess":
                    body = "{}";
                    break;
                default:
                    context.Response.StatusCode = 404;
                    body = "{}";
                    break;
            }

            Console.WriteLine($"{request.Url.AbsolutePath} {query} -> {context.Response.StatusCode}");
            Console.Out.Flush();
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
