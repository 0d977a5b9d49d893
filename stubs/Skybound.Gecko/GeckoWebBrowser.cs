// STAND-IN for the browser engine Skybound.Gecko (a renderer, not rebuilt here): only the members that
// the client calls. It loads pages over HTTP through the proxy set in GeckoPreferences.User, paints the
// address and title, and acts on the script calls window.open('url'), window.resizeTo(w, h) and
// window.close() that it finds in a page. It runs no script and renders no HTML.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Skybound.Gecko
{
    public static class GeckoPreferences
    {
        /// <summary>
        /// A plain dictionary that only this stub's Load reads for its proxy; in the real library
        /// User is a preferences object whose values are passed to the engine.
        /// </summary>
        public static readonly Dictionary<string, object> User = new Dictionary<string, object>();
    }

    public class GeckoCreateWindowEventArgs : EventArgs
    {
        public GeckoWebBrowser WebBrowser;
    }

    public class GeckoWindowSetBoundsEventArgs : EventArgs
    {
        public Rectangle Bounds;
        public BoundsSpecified BoundsSpecified;
    }

    public class GeckoNavigatingEventArgs : EventArgs
    {
        public Uri Uri;
    }

    public class GeckoNavigatedEventArgs : EventArgs
    {
        public Uri Uri;
    }

    public class GeckoDomKeyEventArgs : EventArgs
    {
        public uint KeyCode;
    }

    public delegate void GeckoCreateWindowEventHandler(object sender, GeckoCreateWindowEventArgs e);
    public delegate void GeckoWindowSetBoundsEventHandler(object sender, GeckoWindowSetBoundsEventArgs e);
    public delegate void GeckoNavigatingEventHandler(object sender, GeckoNavigatingEventArgs e);
    public delegate void GeckoNavigatedEventHandler(object sender, GeckoNavigatedEventArgs e);
    public delegate void GeckoDomKeyEventHandler(object sender, GeckoDomKeyEventArgs e);

    public class GeckoWebBrowser : Control
    {
        private static readonly Regex Title = new Regex(@"<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Calls = new Regex(@"window\.(open\(\s*['""]([^'""]*)['""]|resizeTo\(\s*(\d+)\s*,\s*(\d+)\s*\)|close\(\s*\))");

        public Uri Url;
        public string DocumentTitle = "";

        public event GeckoCreateWindowEventHandler CreateWindow;
        public event GeckoWindowSetBoundsEventHandler WindowSetBounds;
        public event EventHandler DocumentTitleChanged;
        public event GeckoNavigatingEventHandler Navigating;
        public event GeckoNavigatedEventHandler Navigated;
        public event EventHandler WindowClosed;
        public event GeckoDomKeyEventHandler DomKeyDown;

        public void Navigate(string url)
        {
            Uri uri = new Uri(url);
            if (Navigating != null)
                Navigating(this, new GeckoNavigatingEventArgs { Uri = uri });
            if (!IsHandleCreated)
                CreateHandle();
            Thread thread = new Thread(delegate () { Load(uri); });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Reload()
        {
            if (Url != null)
                Navigate(Url.ToString());
        }

        private void Load(Uri uri)
        {
            string page;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                object type;
                if (GeckoPreferences.User.TryGetValue("network.proxy.type", out type) && (int)type == 1)
                    request.Proxy = new WebProxy((string)GeckoPreferences.User["network.proxy.http"], (int)GeckoPreferences.User["network.proxy.http_port"]);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    Match charset = Regex.Match(response.ContentType ?? "", @"charset=([\w-]+)");
                    Encoding encoding = charset.Success ? Encoding.GetEncoding(charset.Groups[1].Value) : Encoding.UTF8;
                    page = new StreamReader(response.GetResponseStream(), encoding).ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                // Every failure, HTTP error statuses included since GetResponse throws on them,
                // shows only the exception message as the title; the real engine renders the error
                // page the server sent, with its own title.
                page = "<title>" + ex.Message + "</title>";
            }
            try
            {
                BeginInvoke(new MethodInvoker(delegate () { Loaded(uri, page); }));
            }
            catch (InvalidOperationException) { } // the control was closed meanwhile
        }

        private void Loaded(Uri uri, string page)
        {
            Url = uri;
            Match title = Title.Match(page);
            DocumentTitle = title.Success ? title.Groups[1].Value.Trim() : "";
            Invalidate();
            if (DocumentTitleChanged != null)
                DocumentTitleChanged(this, EventArgs.Empty);
            if (Navigated != null)
                Navigated(this, new GeckoNavigatedEventArgs { Uri = uri });
            foreach (Match call in Calls.Matches(page))
            {
                if (call.Groups[2].Success && CreateWindow != null)
                {
                    GeckoCreateWindowEventArgs e = new GeckoCreateWindowEventArgs();
                    CreateWindow(this, e);
                    if (e.WebBrowser != null)
                        e.WebBrowser.Navigate(new Uri(uri, call.Groups[2].Value).ToString());
                }
                else if (call.Groups[3].Success && WindowSetBounds != null)
                {
                    Rectangle bounds = new Rectangle(0, 0, int.Parse(call.Groups[3].Value), int.Parse(call.Groups[4].Value));
                    WindowSetBounds(this, new GeckoWindowSetBoundsEventArgs { Bounds = bounds, BoundsSpecified = BoundsSpecified.Size });
                }
                else if (call.Value.StartsWith("window.close") && WindowClosed != null)
                    WindowClosed(this, EventArgs.Empty);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (DomKeyDown != null)
                DomKeyDown(this, new GeckoDomKeyEventArgs { KeyCode = (uint)e.KeyCode });
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawString(Url + "\n" + DocumentTitle, Font, Brushes.Black, 4, 4);
        }
    }
}
