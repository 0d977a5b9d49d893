/*
 * Hosts a Gecko browser in a tool window for pages that open new windows. Each new-window request
 * creates another popup_form with the same _parent, so popups can open further popups. The caption
 * follows the page title and the window stays topmost unless the title contains a fixed phrase;
 * with show_event_in_tray set, navigating to exchange.cgi or cm_prepare.cgi shows a balloon on the
 * parent's notify icon.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;
using Skybound.Gecko;
using gclient.Classes;

namespace gclient
{
    public class popup_form : Form
    {
        public _main _parent;
        private System.ComponentModel.IContainer components;
        public GeckoWebBrowser geckoWebBrowser1;

        public popup_form()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Adds room for the frame around the requested page size: 400x300 becomes 410x332. The
        /// form is set to Normal first so the bounds apply to an unmaximized window.
        /// </summary>
        private void geckoWebBrowser1_WindowSetBounds(object sender, GeckoWindowSetBoundsEventArgs e)
        {
            WindowState = FormWindowState.Normal;
            SetBounds(e.Bounds.X, e.Bounds.Y, e.Bounds.Width + 10, e.Bounds.Height + 32, e.BoundsSpecified);
        }
        /// <summary>
        /// The new form is shown before its browser is handed to Gecko, so the page loads into that
        /// control; on failure a message box appears and no browser is supplied.
        /// </summary>
        private void geckoWebBrowser1_CreateWindow(object sender, GeckoCreateWindowEventArgs e)
        {
            try
            {
        popup_form newform = new popup_form();
        newform._parent = _parent;
        newform.Show();
        e.WebBrowser = newform.geckoWebBrowser1;
        newform.TopMost = true;
            }
            catch
            {
                MessageBox.Show("Невозможно создать окно.","Ошибка");
            }
        }
        private void geckoWebBrowser1_DocumentTitleChanged(object sender, EventArgs e)
        {
            this.Text = geckoWebBrowser1.DocumentTitle;
            if (this.Text.Contains("Платные услуги"))
            {
                this.TopMost = false;
            }
            else
            {
                this.TopMost = true;
            }
        }
        private void toolStripDropDownButton1_Click(object sender, EventArgs e)
        {
            geckoWebBrowser1.Reload();
        }
        /// <summary>
        /// F5 inside the page reloads it.
        /// </summary>
        private void geckoWebBrowser1_DomKeyDown(object sender, GeckoDomKeyEventArgs e)
        {
            if (e.KeyCode == (uint)Keys.F5)
            {
                geckoWebBrowser1.Reload();
            }
        }
        /// <summary>
        /// Closes the form when the page closes its own window; errors on close are ignored.
        /// </summary>
        private void geckoWebBrowser1_WindowClosed(object sender, EventArgs e)
        {
            try
            {
                Close();
            }
            catch { }
        }
        private void geckoWebBrowser1_Navigated(object sender, GeckoNavigatedEventArgs e)
        {
            if (geckoWebBrowser1.DocumentTitle != "")
                this.Text = geckoWebBrowser1.DocumentTitle;
            else
                this.Text = geckoWebBrowser1.Url.ToString();

        }
        /// <summary>
        /// _parent must be set before navigation. The else binds to the inner if, so both balloon
        /// checks run only when show_event_in_tray is set; 30 is the timeout in milliseconds.
        /// </summary>
        private void geckoWebBrowser1_Navigating(object sender, GeckoNavigatingEventArgs e)
        {
            if(Properties.Settings.Default.show_event_in_tray)
            if (e.Uri.LocalPath.Contains("exchange.cgi"))
            {
                _parent.notifyIcon1.BalloonTipTitle = "Дозоры";
                _parent.notifyIcon1.BalloonTipText = "Вам предлагают торговлю!";
                _parent.notifyIcon1.ShowBalloonTip(30);
            }
            else
                if (e.Uri.LocalPath.Contains("cm_prepare.cgi"))
                {
                    _parent.notifyIcon1.BalloonTipTitle = "Дозоры";
                    _parent.notifyIcon1.BalloonTipText = "Вас вызвали на дуэль!";
                    _parent.notifyIcon1.ShowBalloonTip(30);
                }
        }

        private void popup_form_Shown(object sender, EventArgs e)
        {
            TopMost = true;
        }  

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the browser fills the form and all Gecko events are wired to the
        /// handlers above.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(popup_form));
            this.geckoWebBrowser1 = new GeckoWebBrowser();
            this.SuspendLayout();
            // 
            // geckoWebBrowser1
            // 
            this.geckoWebBrowser1.Dock = DockStyle.Fill;
            this.geckoWebBrowser1.Location = new Point(0, 0);
            this.geckoWebBrowser1.Name = "geckoWebBrowser1";
            this.geckoWebBrowser1.Size = new Size(475, 313);
            this.geckoWebBrowser1.TabIndex = 0;
            this.geckoWebBrowser1.CreateWindow += new GeckoCreateWindowEventHandler(this.geckoWebBrowser1_CreateWindow);
            this.geckoWebBrowser1.WindowSetBounds += new GeckoWindowSetBoundsEventHandler(this.geckoWebBrowser1_WindowSetBounds);
            this.geckoWebBrowser1.DocumentTitleChanged += new EventHandler(this.geckoWebBrowser1_DocumentTitleChanged);
            this.geckoWebBrowser1.Navigating += new GeckoNavigatingEventHandler(this.geckoWebBrowser1_Navigating);
            this.geckoWebBrowser1.Navigated += new GeckoNavigatedEventHandler(this.geckoWebBrowser1_Navigated);
            this.geckoWebBrowser1.WindowClosed += new EventHandler(this.geckoWebBrowser1_WindowClosed);
            this.geckoWebBrowser1.DomKeyDown += new GeckoDomKeyEventHandler(this.geckoWebBrowser1_DomKeyDown);
            // 
            // popup_form
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.ControlDark;
            this.ClientSize = new Size(475, 313);
            this.Controls.Add(this.geckoWebBrowser1);
            this.DoubleBuffered = true;
            this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "popup_form";
            this.Text = "Popup";
            this.Shown += new EventHandler(this.popup_form_Shown);
            this.ResumeLayout(false);
        }
    }
}
