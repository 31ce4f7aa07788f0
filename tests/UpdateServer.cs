/*
 * Hosts an in-process HTTP server for the updater tests. The constructor picks a free loopback
 * port, starts an HttpListener on it and leaves a background loop answering each request from the
 * Files map. Tests fill Files before running the updater and read Requests afterwards to see which
 * paths were fetched. List and Zip build the response bodies: an update list and a zip of text
 * entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Tests
{
    /// <summary>The tests' own update server on 127.0.0.1: serves Files by path, 404 otherwise, and records each path asked for.</summary>
    sealed class UpdateServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly int Port;
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

        public UpdateServer()
        {
            // Binding to port 0 lets the OS choose a free port; the probe is then stopped so the
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Task.Run(Serve);
        }

        public string Url { get { return "http://127.0.0.1:" + Port; } }

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and returning here is
                // what ends the loop.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }

                string path = context.Request.Url.AbsolutePath;
                Requests.Enqueue(path);
                // Keys are absolute paths such as /updateCheck, and AbsolutePath leaves out any
                // query string. An unknown path gets an empty 404 response.
                if (Files.TryGetValue(path, out byte[] body)) context.Response.OutputStream.Write(body);
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        /// <summary>An update list holding the given update elements.</summary>
        public static byte[] List(params string[] updates)
        {
            return Encoding.UTF8.GetBytes("<updates>" + string.Concat(updates) + "</updates>");
        }

        /// <summary>A zip package holding text files: name, text, name, text, ...</summary>
        public static byte[] Zip(params string[] namesAndTexts)
        {
            MemoryStream zip = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create))
            {
                for (int i = 0; i < namesAndTexts.Length; i += 2)
                {
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(namesAndTexts[i]).Open()))
                        writer.Write(namesAndTexts[i + 1]);
                }
            }
            // ToArray runs after the archive is disposed, because ZipArchive writes the zip's
            // central directory only on dispose.
            return zip.ToArray();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
