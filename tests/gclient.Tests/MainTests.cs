/*
 * Drives _main end to end against a fake upstream held by Env. Each test sets the start page in
 * env.Sets, registers page bodies in env.Upstream, shows the window, and then polls until the
 * browser title or the debug tree shows the page.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace gclient.Tests
{
    public class MainTests
    {
        [Fact]
        public void Start_ShowsMainPageThroughListener()
        {
            using (Env env = new Env())
            {
                env.Sets[my_set.mainpage] = "http://www.dozory.ru/index.html";
                env.Upstream.Pages["http://www.dozory.ru/index.html"] = "<html><head><title>Start</title></head></html>";
                _main main = env.ShowMain();
                Env.Wait(() => main.geckoWebBrowser1.DocumentTitle == "Start");
                // The start page is expected to be fetched from the upstream exactly once.
                Assert.Equal(1, env.Upstream.Count("GET http://www.dozory.ru/index.html"));
            }
        }

        [Fact]
        public void Debug_PutsEachRequestInTree()
        {
            using (Env env = new Env())
            {
                env.Sets[my_set.debug] = "True";
                env.Sets[my_set.mainpage] = "http://www.dozory.ru/index.html";
                env.Upstream.Pages["http://www.dozory.ru/index.html"] = "<html><head><title>Start</title></head></html>";
                env.ShowMain();
                // mdebug is static and may still be null while the window starts, so the wait
                // checks it before reading the tree.
                Env.Wait(() => _main.mdebug != null && _main.mdebug.treeView1.Nodes.Count == 1);
                TreeNode node = _main.mdebug.treeView1.Nodes[0];
                Assert.Equal("http://www.dozory.ru/index.html", node.Text);
                // The first child node of the request's node holds the response body.
                Assert.Contains("<title>Start</title>", node.Nodes[0].Text);
            }
        }
    }
}
