// Stand-ins for the servers the driver talks to, on 127.0.0.1: a Roku player's External Control
// Protocol and a licensing server. Each prints every request it serves.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Servers
{
    /// <summary>
    ///     An HTTP server on 127.0.0.1 that answers one request at a time.
    /// </summary>
    public abstract class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<string> requests = new List<string>();

        protected Server(int port)
        {
            Port = port;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(serve);
        }

        public int Port { get; }

        /// <summary>
        ///     Requests served so far, such as "POST /launch/12".
        /// </summary>
        public List<string> Requests
        {
            get
            {
                lock (requests)
                {
                    return new List<string>(requests);
                }
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        ///     Status and body for a request; path is unescaped.
        /// </summary>
        protected abstract (int status, string body) answer(string method, string path);

        private async Task serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try
                {
                    c = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // closed
                }

                var request = $"{c.Request.HttpMethod} {c.Request.Url.PathAndQuery}";
                (int status, string body) a;
                lock (requests)
                {
                    a = answer(c.Request.HttpMethod, Uri.UnescapeDataString(c.Request.Url.AbsolutePath));
                    requests.Add(request);
                }

                Console.WriteLine($"{GetType().Name} {Port}: {request} -> {a.status}");

                var bytes = Encoding.UTF8.GetBytes(a.body ?? String.Empty);
                try
                {
                    c.Response.StatusCode = a.status;
                    c.Response.ContentType = "text/xml; charset=utf-8";
                    c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    c.Response.Close();
                }
                catch (Exception e)
                {
                    Console.WriteLine($"{GetType().Name} {Port}: {e.Message}");
                }
            }
        }
    }

    public static class Ports
    {
        /// <summary>
        ///     A port of 127.0.0.1 that nothing listens on now.
        /// </summary>
        public static int Free()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint) l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
