/*
 * Test fixtures that run the client's Listener and main form against a local server. Upstream
 * answers proxy requests from a dictionary of pages keyed by full URL and logs each request. Env
 * creates a temporary working folder with Engine and Cache and makes it the current directory. It
 * loads the shipped settings, aims them at Upstream and a free port, and Dispose undoes all of it.
 * Test parallelization is off because Env changes the process-wide current directory and the
 * static _main.mdebug.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using gclient.Classes;
using gclient.HTTP;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace gclient.Tests
{
    /// <summary>
    /// The upstream server on 127.0.0.1 that the settings point at as the client's upstream proxy:
    /// serves Pages by address (HTML and cgi without Content-Length, as the game's pages come; error pages
    /// with it, as the game server stand-in sends them) and records each request.
    /// </summary>
    public class Upstream : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly int Port = Env.FreePort();
        public readonly Dictionary<string, string> Pages = new Dictionary<string, string>();
        public readonly List<string> Requests = new List<string>();

        public Upstream()
        {
            listener.Prefixes.Add("http://+:" + Port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Count(string request)
        {
            // Counts by prefix, so "GET url" matches the logged "GET url " entry whatever body
            // followed it.
            lock (Requests) return Requests.Count(r => r.StartsWith(request));
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose closes the listener, which ends this thread.
                try { c = listener.GetContext(); }
                catch (Exception) { return; }
                string url = c.Request.RawUrl.Split('?')[0], page;
                // Each entry is method, URL and body joined by spaces; a GET has an empty body, so
                // its entry ends in a space.
                lock (Requests) Requests.Add(c.Request.HttpMethod + " " + url + " " + new StreamReader(c.Request.InputStream).ReadToEnd());
                if (!Pages.TryGetValue(url, out page))
                {
                    c.Response.StatusCode = 404;
                    page = "<html><head><title>Not found</title></head></html>";
                }
                byte[] data = Encoding.UTF8.GetBytes(page);
                c.Response.ContentType = "text/html; charset=utf-8";
                // A marker the tests look for to see that upstream headers reach the browser.
                c.Response.AddHeader("X-Upstream", "yes");
                if ((url.Contains("html") || url.Contains("cgi")) && c.Response.StatusCode == 200)
                    c.Response.SendChunked = true;
                else
                    c.Response.ContentLength64 = data.Length;
                c.Response.OutputStream.Write(data, 0, data.Length);
                c.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>
    /// A working folder with the shipped Engine files, pointed at an Upstream, as the current directory.
    /// </summary>
    public class Env : IDisposable
    {
        private readonly string home = Environment.CurrentDirectory;
        private readonly List<Listener> listeners = new List<Listener>();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public readonly Upstream Upstream = new Upstream();
        /// <summary>
        /// Port for the Listener under test, which Get uses as its proxy.
        /// </summary>
        public readonly int Port = FreePort();
        /// <summary>
        /// Read from the Engine folder beside the test binaries, so each test starts from the
        /// shipped settings; changes stay in memory until Save.
        /// </summary>
        public readonly StringCollection Sets = Read(AppDomain.CurrentDomain.BaseDirectory, "sets.dll");
        public readonly StringCollection Appset = Read(AppDomain.CurrentDomain.BaseDirectory, "appset.dll");

        static Env()
        {
            // An exception in a form's handler fails the test instead of opening a dialog that never closes.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
        }

        public Env()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "Engine"));
            Directory.CreateDirectory(Path.Combine(Dir, "Cache"));
            // The client's classes find Engine, Cache and Plugins through the current directory.
            Environment.CurrentDirectory = Dir;
            Sets[my_set.use_proxy] = "True";
            Sets[my_set.proxy_adress] = "127.0.0.1";
            Sets[my_set.proxy_port] = Upstream.Port.ToString();
            Appset[my_set.cache_port] = Port.ToString();
            Appset[my_set.first] = "True";
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused loopback port, which is read and then released
            // for the caller to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static StringCollection Read(string dir, string name)
        {
            using (FileStream file = File.OpenRead(Path.Combine(dir, "Engine", name)))
                return (StringCollection)new XmlSerializer(typeof(StringCollection)).Deserialize(file);
        }

        public void Save()
        {
            // Overwrites both files in Dir\Engine; StartListener and ShowMain call it so that
            // settings a test changed beforehand are on disk before the Listener or form is
            // created.
            foreach (var f in new[] { Tuple.Create("sets.dll", Sets), Tuple.Create("appset.dll", Appset) })
                using (FileStream file = File.Create(Path.Combine(Dir, "Engine", f.Item1)))
                    new XmlSerializer(typeof(StringCollection)).Serialize(file, f.Item2);
        }

        public Listener StartListener(int port)
        {
            Save();
            Listener listener = new Listener("http://+", new PluginManager(), port, Path.Combine(Dir, "Cache"));
            listener.Start();
            // Same wait as in _main_Load, until IsAlive reads false; the listener is kept so
            // Dispose can stop it.
            while (listener.IsAlive)
                Thread.Sleep(10);
            listeners.Add(listener);
            return listener;
        }

        public _main ShowMain()
        {
            Save();
            _main main = new _main();
            main.Show();
            return main;
        }

        /// <summary>Pumps the UI thread until done holds, for 20 seconds at most.</summary>
        public static void Wait(Func<bool> done)
        {
            // DoEvents lets form handlers and BeginInvoke callbacks run on this thread; the
            // closing Assert fails the test when done is still false after 20 seconds.
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 20000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        public HttpWebResponse Get(string url, string post = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Proxy = new WebProxy("127.0.0.1", Port);
            request.KeepAlive = false;
            request.Timeout = 10000;
            if (post != null)
            {
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                byte[] data = Encoding.ASCII.GetBytes(post);
                request.GetRequestStream().Write(data, 0, data.Length);
            }
            // An HTTP error status comes back as its response, so tests can read 404 or 500; a
            // timeout or refused connection has no response and still throws.
            try { return (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { return (HttpWebResponse)ex.Response; }
        }

        public static string Text(HttpWebResponse response)
        {
            using (response)
                return new StreamReader(response.GetResponseStream()).ReadToEnd();
        }

        public void Dispose()
        {
            // Copied to a list first, since closing a form removes it from OpenForms during the
            // loop.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                form.Close();
            // Static, so it would otherwise outlive this Env into the next test.
            _main.mdebug = null;
            foreach (Listener listener in listeners)
                listener.Stop();
            Upstream.Dispose();
            // The current directory is restored before Dir is deleted, since on Windows a folder
            // that is the current directory cannot be removed.
            Environment.CurrentDirectory = home;
            Directory.Delete(Dir, true);
        }
    }
}
