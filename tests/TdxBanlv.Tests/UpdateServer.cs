/*
 * Serves the update XML over HTTP on a free loopback port, on a background thread, until disposed.
 * Building one also points the static SoftUpdate.tdupdateurl at it, so SoftUpdate instances
 * created afterwards talk to this server.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TdxBanlv.Tests
{
    /// <summary>
    /// The update server on 127.0.0.1: answers /updates/tdxupdate.xml with Xml; SoftUpdate is pointed at it.
    /// </summary>
    sealed class UpdateServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// The field is read again for each request, so a test can change the answer while the
        /// server runs.
        /// </summary>
        public string Xml = "<item><version>1.0.0.0</version></item>";

        public UpdateServer()
        {
            // Port 0 makes the system choose a free port; the probe is stopped so that
            // HttpListener can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            SoftUpdate.tdupdateurl = url;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    // GetContext blocks until a request comes; Dispose closes the listener, which
                    // makes it throw and ends the loop through the catch.
                    HttpListenerContext context = listener.GetContext();
                    if (context.Request.Url.AbsolutePath == "/updates/tdxupdate.xml")
                    {
                        byte[] body = Encoding.UTF8.GetBytes(Xml);
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // closed
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
