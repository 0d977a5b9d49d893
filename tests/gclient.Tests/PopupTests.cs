/*
 * Checks how pages in _main open, size, reload and close popup_form windows, and how popups raise
 * tray balloons on _main. Open is the shared setup: it serves a main page whose script calls
 * window.open for each address, shows _main, and waits until that many popups have a URL. Popup
 * then looks a window up by its URL path among Application.OpenForms, so each test registers page
 * bodies in env.Upstream before calling Open.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace gclient.Tests
{
    public class PopupTests
    {
        private const string Site = "http://www.dozory.ru";

        /// <summary>Shows _main on a page that calls window.open for each address, and waits for the popups' pages.</summary>
        private static _main Open(Env env, params string[] addresses)
        {
            env.Sets[my_set.mainpage] = Site + "/main.html";
            // For addresses "/a" and "/b" the script becomes window.open('/a');window.open('/b');,
            // so one popup is expected per address.
            env.Upstream.Pages[Site + "/main.html"] = "<html><head><title>Main</title><script>"
                + string.Concat(addresses.Select(a => "window.open('" + a + "');")) + "</script></head></html>";
            _main main = env.ShowMain();
            // Counting only popups that have a URL skips windows that are created but not yet
            // navigated, so Open returns only after every popup has started loading its page.
            Env.Wait(() => Popups().Count(p => p.geckoWebBrowser1.Url != null) == addresses.Length);
            return main;
        }

        private static popup_form[] Popups()
        {
            return Application.OpenForms.OfType<popup_form>().ToArray();
        }

        private static popup_form Popup(string path)
        {
            // Single expects exactly one open popup on that path, and throws if there are none or
            // several.
            return Popups().Single(p => p.geckoWebBrowser1.Url.AbsolutePath == path);
        }

        [Fact]
        public void WindowOpen_OpensPopupTitledByPage()
        {
            using (Env env = new Env())
            {
                env.Upstream.Pages[Site + "/popup.html"] = "<html><head><title>Popup</title></head></html>";
                env.Upstream.Pages[Site + "/untitled.html"] = "<html></html>";
                env.Upstream.Pages[Site + "/pay.html"] = "<html><head><title>Платные услуги</title></head></html>";
                Open(env, "/popup.html", "/untitled.html", "/pay.html");
                Assert.Equal("Popup", Popup("/popup.html").Text);
                Assert.True(Popup("/popup.html").TopMost);
                // A page without a title leaves the popup captioned with its full address.
                Assert.Equal(Site + "/untitled.html", Popup("/untitled.html").Text);
                Assert.False(Popup("/pay.html").TopMost);
            }
        }

        [Fact]
        public void F5_ReloadsPopupPage()
        {
            using (Env env = new Env())
            {
                env.Upstream.Pages[Site + "/popup.html"] = "<html><head><title>Popup</title></head></html>";
                Open(env, "/popup.html");
                // OnKeyDown is protected on Control, so reflection raises the F5 key event on the
                // browser control without needing window focus.
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(Popup("/popup.html").geckoWebBrowser1, new object[] { new KeyEventArgs(Keys.F5) });
                // The second GET comes from the reload; the first was made when Open showed the
                // popup.
                Env.Wait(() => env.Upstream.Count("GET " + Site + "/popup.html") == 2);
            }
        }

        [Fact]
        public void TradeAndDuel_ShowTrayBalloonUnlessSettingIsOff()
        {
            using (Env env = new Env())
            {
                env.Upstream.Pages[Site + "/popup.html"] = "<html><head><title>Popup</title></head></html>";
                _main main = Open(env, "/popup.html");
                popup_form popup = Popup("/popup.html");
                popup.geckoWebBrowser1.Navigate(Site + "/cgi-bin/exchange.cgi?id=1");
                // The balloon text is asserted right after Navigate, so it must be set while
                // Navigate runs, not later when the page loads.
                Assert.Equal("Вам предлагают торговлю!", main.notifyIcon1.BalloonTipText);
                popup.geckoWebBrowser1.Navigate(Site + "/cgi-bin/cm_prepare.cgi");
                Assert.Equal("Вас вызвали на дуэль!", main.notifyIcon1.BalloonTipText);
                // Clearing the text first lets the final assertion show that neither navigation
                // set it again.
                main.notifyIcon1.BalloonTipText = "";
                // The finally block restores the setting, so later tests see tray events enabled
                // even if a navigation throws.
                Properties.Settings.Default["show_event_in_tray"] = false;
                try
                {
                    popup.geckoWebBrowser1.Navigate(Site + "/cgi-bin/exchange.cgi");
                    popup.geckoWebBrowser1.Navigate(Site + "/cgi-bin/cm_prepare.cgi");
                }
                finally { Properties.Settings.Default["show_event_in_tray"] = true; }
                Assert.Equal("", main.notifyIcon1.BalloonTipText);
            }
        }

        [Fact]
        public void ResizeTo_ResizesPopup()
        {
            using (Env env = new Env())
            {
                env.Upstream.Pages[Site + "/popup.html"] = "<html><script>window.resizeTo(300, 200);</script></html>";
                Open(env, "/popup.html");
                popup_form popup = Popup("/popup.html");
                // resizeTo(300, 200) is expected to give a form 310 by 232, which is 10 wider and
                // 32 taller than the requested size.
                Env.Wait(() => popup.Width == 310 && popup.Height == 232);
            }
        }

        [Fact]
        public void WindowClose_ClosesPopup()
        {
            using (Env env = new Env())
            {
                env.Sets[my_set.mainpage] = Site + "/main.html";
                env.Upstream.Pages[Site + "/main.html"] = "<html><script>window.open('/popup.html');</script></html>";
                env.Upstream.Pages[Site + "/popup.html"] = "<html><script>window.close();</script></html>";
                env.ShowMain();
                // Requiring the single GET keeps the wait from passing before the popup exists,
                // when the popup count is also zero.
                Env.Wait(() => env.Upstream.Count("GET " + Site + "/popup.html") == 1 && Popups().Length == 0);
            }
        }

        [Fact]
        public void PopupOpenedByPopup_KnowsMainWindow()
        {
            using (Env env = new Env())
            {
                env.Upstream.Pages[Site + "/popup.html"] = "<html><script>window.open('/cgi-bin/exchange.cgi');</script></html>";
                env.Upstream.Pages[Site + "/cgi-bin/exchange.cgi"] = "<html><head><title>Trade</title></head></html>";
                _main main = Open(env, "/popup.html");
                Env.Wait(() => Popups().Length == 2);
                // The popup opened from /popup.html may have no URL yet, so it is picked as the
                // one not on that path. Its _parent must be main, not the popup that opened it.
                Assert.Same(main, Popups().Single(p => p.geckoWebBrowser1.Url == null || p.geckoWebBrowser1.Url.AbsolutePath != "/popup.html")._parent);
                Assert.Equal("Вам предлагают торговлю!", main.notifyIcon1.BalloonTipText);
            }
        }
    }
}
