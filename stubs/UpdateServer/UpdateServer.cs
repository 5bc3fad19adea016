// Stands in for the vendor's update server (caldebex.com), which the viewer's update check asks
// for the latest version. It serves, on 127.0.0.1 and at any path, the plain-text document the
// check reads: "version=<latest>" and "download=<address>" lines.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace UpdateServerStandIn
{
    public sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly byte[] _document;

        private UpdateServer(string version, string downloadUrl, int port)
        {
            Address = "http://127.0.0.1:" + port + "/brarelor/latest-version.txt";
            _document = Encoding.UTF8.GetBytes("version=" + version + "\ndownload=" + downloadUrl + "\n");
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>The address of the latest-version document.</summary>
        public string Address { get; private set; }

        /// <summary>Port 0 takes a free port.</summary>
        public static UpdateServer Start(string version, string downloadUrl, int port = 0)
        {
            if (port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            return new UpdateServer(version, downloadUrl, port);
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.RawUrl);
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.ContentLength64 = _document.Length;
                context.Response.OutputStream.Write(_document, 0, _document.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
