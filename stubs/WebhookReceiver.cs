// Stand-in for the Microsoft Teams webhook server, which can't be reached here: an HTTP listener on
// 127.0.0.1 at a free port that keeps each request's content type and body and answers 200.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Draberel.Common.Tests.Stubs
{
    public sealed class WebhookReceiver : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<(string ContentType, string Body)> requests = new List<(string ContentType, string Body)>();

        public string Url { get; }

        public WebhookReceiver()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Url = $"http://127.0.0.1:{port}/webhook/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        public IReadOnlyList<(string ContentType, string Body)> Requests
        {
            get
            {
                lock (requests)
                {
                    return requests.ToList();
                }
            }
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }

                using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                {
                    string body = await reader.ReadToEndAsync();
                    lock (requests)
                    {
                        requests.Add((context.Request.ContentType, body));
                    }
                }
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
        }
    }
}
