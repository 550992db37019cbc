using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorlaRex.Tests
{
    /// <summary>A patch server on 127.0.0.1: serves Files by path, honours "Range: bytes=N-", logs each request.</summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Requests = new List<string>();
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
        /// <summary>When set, the first request for this path sends half the file and then hangs.</summary>
        public string StallPath;
        public readonly ManualResetEventSlim Release = new ManualResetEventSlim();

        public TestServer()
        {
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch { return; }
                    var serving = Task.Run(() => Serve(context));
                }
            });
        }

        public void Add(string path, byte[] body) { Files[path] = body; }

        public void AddGzip(byte[] body)
        {
            Files["gz/" + Sha(body).ToLowerInvariant() + ".gz"] = Gzip(body);
        }

        public string[] Log { get { lock (Requests) return Requests.ToArray(); } }

        private void Serve(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.TrimStart('/');
            string range = context.Request.Headers["Range"];
            lock (Requests) Requests.Add(range == null ? path : path + " " + range);
            byte[] body;
            HttpListenerResponse response = context.Response;
            try
            {
                if (!Files.TryGetValue(path, out body)) { response.StatusCode = 404; response.Close(); return; }
                int offset = range == null ? 0 : int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                if (offset > 0)
                {
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + offset + "-" + (body.Length - 1) + "/" + body.Length);
                }
                response.ContentLength64 = body.Length - offset;
                if (path == StallPath)
                {
                    StallPath = null;
                    response.OutputStream.Write(body, 0, body.Length / 2);
                    response.OutputStream.Flush();
                    Release.Wait(TimeSpan.FromSeconds(30));
                    response.Abort();
                    return;
                }
                response.OutputStream.Write(body, offset, body.Length - offset);
                response.Close();
            }
            catch (Exception) { }
        }

        public void Dispose() { Release.Set(); _listener.Close(); }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string Sha(byte[] data)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty);
        }

        public static byte[] Gzip(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress)) gzip.Write(data, 0, data.Length);
                return output.ToArray();
            }
        }

        /// <summary>A manifest entry for body; with gzip, the entry also names the compressed copy.</summary>
        public static PatchFile Entry(string path, byte[] body, bool gzip)
        {
            byte[] compressed = Gzip(body);
            return new PatchFile
            {
                Path = path, Size = body.Length, Sha256 = Sha(body),
                GzSize = gzip ? compressed.Length : 0, GzSha256 = gzip ? Sha(compressed) : null
            };
        }

        /// <summary>Serves a manifest at manifest.json with BaseUrl at the server's root.</summary>
        public void AddManifest(string version, params PatchFile[] files)
        {
            string json = new JavaScriptSerializer().Serialize(new PatchManifest { Version = version, BaseUrl = Url, Files = files.ToList() });
            Add("manifest.json", System.Text.Encoding.UTF8.GetBytes(json));
        }
    }

    internal static class TestSupport
    {
        public static string TempFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "renriza-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>
        /// The message loop's queue for awaits and progress reports, run on this thread in the order they were
        /// posted, as Application.Run does. Mono's DoEvents can run WindowsFormsSynchronizationContext posts out of
        /// order, and xunit's own context hands them to the thread pool.
        /// </summary>
        private sealed class PostedQueue : SynchronizationContext
        {
            private readonly ConcurrentQueue<Tuple<SendOrPostCallback, object>> _posted = new ConcurrentQueue<Tuple<SendOrPostCallback, object>>();

            public override void Post(SendOrPostCallback callback, object state) { _posted.Enqueue(Tuple.Create(callback, state)); }

            public bool RunOne()
            {
                Tuple<SendOrPostCallback, object> item;
                if (!_posted.TryDequeue(out item)) return false;
                item.Item1(item.Item2);
                return true;
            }
        }

        private static readonly PostedQueue Posted = new PostedQueue();

        private static void UseMessageQueue()
        {
            SynchronizationContext.SetSynchronizationContext(Posted);
        }

        public static object Call(object target, string name, params object[] args)
        {
            UseMessageQueue();
            return target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(target, args);
        }

        /// <summary>Runs the UI's message loop until the task ends, as the running program would.</summary>
        public static void Pump(Task task)
        {
            Until(() => task.IsCompleted);
            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Runs the message loop until the condition holds, checking it after each posted callback: when an update
        /// ends without yielding, a progress report it queued earlier is still waiting and would overwrite its result.
        /// </summary>
        public static void Until(Func<bool> condition, int seconds = 30)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), "timed out");
                if (Posted.RunOne()) continue;
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static void Click(Control control)
        {
            UseMessageQueue();
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T && child.Text == text) return (T)child;
                T found = Find<T>(child, text);
                if (found != null) return found;
            }
            return null;
        }

        public static string Status(LauncherForm form) { return Field<Label>(form, "_statusLabel").Text; }
    }
}
