/*
 * Hosts the main browser window. On Load it reads sets.dll and appset.dll from the Engine folder
 * and shows the tray icon if asked. When caching is on, it starts a local Listener over the Cache
 * folder and points the browser's HTTP proxy at it, all before the main page opens. Pages that
 * open a window get a popup_form whose browser the engine fills. Closing the form stops the
 * listener.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Skybound.Gecko;
using gclient.Classes;
using gclient.HTTP;

namespace gclient
{
    public class _main : Form
    {
        public NotifyIcon notifyIcon1;
        public static debug_form mdebug;
        private System.ComponentModel.IContainer components;
        public GeckoWebBrowser geckoWebBrowser1;
        private Listener listener;
        StringCollection sets = new StringCollection();
        StringCollection appset = new StringCollection();

        public _main()
        {
            InitializeComponent();
        }
        private StringCollection readSets(string name)
        {
            try
            {
                // Any failure, such as a missing file or bad XML, is shown in a message box and
                // yields an empty collection, on which the index lookups in _main_Load then throw.
                using (FileStream file = new FileStream(Environment.CurrentDirectory + "\\Engine\\" + name, FileMode.Open))
                {
                    XmlSerializer ser = new XmlSerializer(typeof(StringCollection));
                    return (StringCollection)ser.Deserialize(file);
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
            return new StringCollection();
        }
        private void _main_Load(object sender, EventArgs e)
        {
            sets = readSets("sets.dll");
            appset = readSets("appset.dll");
            notifyIcon1.Visible = bool.Parse(sets[my_set.use_tray]);
            if (bool.Parse(sets[my_set.caching_enable]))
            {
                string cacheDir = Path.Combine(Environment.CurrentDirectory, "Cache");
                Directory.CreateDirectory(cacheDir);
                int port = int.Parse(appset[my_set.cache_port]);
                listener = new Listener("http://+", new PluginManager(), port, cacheDir);
                if (bool.Parse(sets[my_set.cach_cleaner]))
                    listener.ClearCache();
                if (bool.Parse(sets[my_set.resource_updater]))
                    listener.DeleteNotImage();
                listener.Start();
                // Polls every 10 ms on the UI thread until IsAlive reads false; the proxy
                // preferences and the navigation come only after.
                while (listener.IsAlive)
                    Thread.Sleep(10);
                GeckoPreferences.User["network.proxy.type"] = 1;
                GeckoPreferences.User["network.proxy.http"] = "127.0.0.1";
                GeckoPreferences.User["network.proxy.http_port"] = port;
            }
            if (bool.Parse(sets[my_set.debug]))
            {
                mdebug = new debug_form();
                mdebug.Show();
            }
            geckoWebBrowser1.Navigate(sets[my_set.mainpage]);
        }
        private void geckoWebBrowser1_CreateWindow(object sender, GeckoCreateWindowEventArgs e)
        {
            popup_form newform = new popup_form();
            newform._parent = this;
            newform.Show();
            // Handing back the popup's browser makes the engine load the new window into it.
            e.WebBrowser = newform.geckoWebBrowser1;
        }
        private void _main_FormClosed(object sender, FormClosedEventArgs e)
        {
            // listener is null when caching was off.
            if (listener != null)
                listener.Stop();
            notifyIcon1.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(popup_form));
            this.geckoWebBrowser1 = new GeckoWebBrowser();
            this.notifyIcon1 = new NotifyIcon(this.components);
            this.SuspendLayout();
            // 
            // geckoWebBrowser1
            // 
            this.geckoWebBrowser1.Dock = DockStyle.Fill;
            this.geckoWebBrowser1.Location = new Point(0, 0);
            this.geckoWebBrowser1.Name = "geckoWebBrowser1";
            this.geckoWebBrowser1.Size = new Size(1016, 734);
            this.geckoWebBrowser1.TabIndex = 0;
            this.geckoWebBrowser1.CreateWindow += new GeckoCreateWindowEventHandler(this.geckoWebBrowser1_CreateWindow);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.notifyIcon1.Text = "gclient";
            // 
            // _main
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1016, 734);
            this.Controls.Add(this.geckoWebBrowser1);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "_main";
            this.Text = "gclient";
            this.Load += new EventHandler(this._main_Load);
            this.FormClosed += new FormClosedEventHandler(this._main_FormClosed);
            this.ResumeLayout(false);
        }
    }
}
