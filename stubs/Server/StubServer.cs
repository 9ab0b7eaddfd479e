// Stand-in for the game's servers (launcher version, activity, hot-update and download hosts):
// POST /a/b answers <dataDir>/a/b.json, GET /x serves <dataDir>/x with Range, on 127.0.0.1 only.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Rennevex.Stubs
{
    public class StubServer
    {
        private readonly string dataDir;
        private readonly object logLock = new object();
        private HttpListener listener;
        private Thread acceptThread;

        public StubServer(string dataDir)
        {
            this.dataDir = Path.GetFullPath(dataDir);
        }

        public string DataDir
        {
            get { return dataDir; }
        }

        /// <summary>
        /// The port listened on; set by Start.
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Listens on http://127.0.0.1:port/; port 0 takes a free one (see Port).
        /// </summary>
        public void Start(int port)
        {
            if (listener != null)
            {
                throw new InvalidOperationException("The stub server is already started.");
            }
            if (port == 0)
            {
                port = FindFreePort();
            }
            var started = new HttpListener();
            started.Prefixes.Add($"http://127.0.0.1:{port}/");
            started.Start();
            listener = started;
            Port = port;
            acceptThread = new Thread(() => AcceptLoop(started))
            {
                IsBackground = true,
                Name = "stub server",
            };
            acceptThread.Start();
        }

        public void Stop()
        {
            HttpListener stopping = listener;
            listener = null;
            if (stopping == null)
            {
                return;
            }
            stopping.Close();
            acceptThread?.Join(2000);
            acceptThread = null;
        }

        private static int FindFreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void AcceptLoop(HttpListener source)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = source.GetContext();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            try
            {
                string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
                switch (request.HttpMethod)
                {
                    case "POST":
                        AnswerPost(request, response, path);
                        break;
                    case "GET":
                        AnswerGet(request, response, path);
                        break;
                    default:
                        response.StatusCode = 405;
                        break;
                }
                response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                // The client went away, e.g. a paused download; there is no one to answer.
                try
                {
                    response.Abort();
                }
                catch (Exception)
                {
                }
            }
        }

        private void AnswerPost(HttpListenerRequest request, HttpListenerResponse response, string path)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            LogRequest(path, request.Headers["lang"], body);

            string file = MapPath(path, ".json");
            if (file == null || !File.Exists(file))
            {
                response.StatusCode = 404;
                return;
            }
            byte[] bytes = File.ReadAllBytes(file);
            response.StatusCode = 200;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// One line per POST in requests.log: the path, " lang=" and the lang header, a space, the
        /// body on one line.
        /// </summary>
        private void LogRequest(string path, string lang, string body)
        {
            string line = path + " lang=" + lang + " " + body.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine;
            lock (logLock)
            {
                File.AppendAllText(Path.Combine(dataDir, "requests.log"), line, new UTF8Encoding(false));
            }
        }

        private void AnswerGet(HttpListenerRequest request, HttpListenerResponse response, string path)
        {
            string file = MapPath(path, "");
            if (file == null || !File.Exists(file))
            {
                response.StatusCode = 404;
                return;
            }
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            long length = stream.Length;
            long start = 0;
            long end = length - 1;
            response.AddHeader("Accept-Ranges", "bytes");
            response.ContentType = ContentTypeOf(file);

            Match range = Regex.Match(request.Headers["Range"] ?? "", @"^\s*bytes=(\d+)-(\d*)\s*$");
            if (range.Success && (range.Groups[2].Value.Length == 0 || long.Parse(range.Groups[2].Value) >= long.Parse(range.Groups[1].Value)))
            {
                start = long.Parse(range.Groups[1].Value);
                if (start >= length)
                {
                    response.StatusCode = 416;
                    response.AddHeader("Content-Range", $"bytes */{length}");
                    response.ContentLength64 = 0;
                    return;
                }
                if (range.Groups[2].Value.Length > 0)
                {
                    end = Math.Min(end, long.Parse(range.Groups[2].Value));
                }
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {start}-{end}/{length}");
            }
            else
            {
                response.StatusCode = 200;
            }

            long remaining = end - start + 1;
            response.ContentLength64 = remaining;
            stream.Seek(start, SeekOrigin.Begin);
            var buffer = new byte[81920];
            while (remaining > 0)
            {
                int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                if (read <= 0)
                {
                    break;
                }
                response.OutputStream.Write(buffer, 0, read);
                remaining -= read;
            }
        }

        /// <summary>
        /// The file under dataDir for a URL path, or null when the path leaves dataDir.
        /// </summary>
        private string MapPath(string urlPath, string suffix)
        {
            string relative = urlPath.TrimStart('/');
            if (relative.Length == 0)
            {
                return null;
            }
            string full = Path.GetFullPath(Path.Combine(dataDir, relative.Replace('/', Path.DirectorySeparatorChar) + suffix));
            string root = dataDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.Ordinal) ? full : null;
        }

        private static string ContentTypeOf(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".json":
                    return "application/json";
                case ".html":
                    return "text/html; charset=utf-8";
                case ".txt":
                    return "text/plain; charset=utf-8";
                case ".png":
                    return "image/png";
                case ".mp4":
                    return "video/mp4";
                case ".7z":
                    return "application/x-7z-compressed";
                default:
                    return "application/octet-stream";
            }
        }
    }
}
