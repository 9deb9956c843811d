/*
 * Serves a fixed HTML page on a local HTTP port. Start asks the OS for a free loopback port,
 * reports it to the controller, and starts an HttpListener on it. A background thread then answers
 * every request with the same page. IsConnected and Port feed the tray status.
 */
using Ellavan.Core.ApiV1.MSA;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Ellavan.Core.MSA
{
    public class LocalhostListener
    {
        /// <summary>
        /// Stays null until Start succeeds; if startup fails it is never set, and the tray shows it
        /// as unknown.
        /// </summary>
        public bool? IsConnected;
        public int? Port;

        private HttpListener _localhostListener = new HttpListener();

        public LocalhostListener()
        {
        }


        public void Start()
        {
            try
            {
                Port = GetPort();

                // The controller learns the port before the listener opens, so the port is known
                // even if a later startup step throws.
                MsaClient.Instance.MsaController.SetPort(Port);

                _localhostListener.Prefixes.Add($"http://localhost:{Port}/");
                _localhostListener.Start();

                // A background thread, so the endless loop does not keep the process from exiting.
                Thread responseProcessor = new Thread(ResponseThread) { IsBackground = true };
                responseProcessor.Start();
                IsConnected = true;
                // Status is pushed only after the response thread is running.
                MsaClient.Instance.UpdateListenerStatus();
            }
            catch (Exception ex)
            {
                Logger.Log("Log_LocalHostStartup.txt", ex);
            }
        }

        private void ResponseThread()
        {
            while (true)
            {
                // GetContext blocks until a request arrives; each request is answered in turn on
                // this single thread.
                HttpListenerContext context = _localhostListener.GetContext();
                byte[] bufferToSend = Encoding.UTF8.GetBytes(GetResponsePage());
                context.Response.OutputStream.Write(bufferToSend, 0, bufferToSend.Length);
                // KeepAlive false closes the connection after each response, so every request gets
                // a new connection.
                context.Response.KeepAlive = false;
                context.Response.Close();
            }

        }

        private static string GetResponsePage()
        {
            return @"
<html>
<head>
    <title></title>
</head>
<body>Branetro Solutions - MSA Local Services</body>
</html>
";
        }


        public int GetPort()
        {
            // Binding port 0 lets the OS choose a free loopback port; the port is read, then
            // released for the HttpListener to take.
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            int port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Listener.Stop();
            return port;
        }
    }
}
