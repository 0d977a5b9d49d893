/*
 * End-to-end tests of the Listener as an HTTP proxy. Each test builds an Env, puts pages on its
 * Upstream and settings in Sets, and starts a Listener through Env. It then sends requests through
 * the Listener with Env.Get and checks the answers, the Upstream request log and the files under
 * Cache. Each test disposes its Env, so no listener, form or temporary folder outlives it.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using gclient.Classes;
using gclient.HTTP;
using Xunit;

namespace gclient.Tests
{
    public class ListenerTests
    {
        [Fact]
        public void Page_ComesBackWithStatusHeadersAndPluginScript()
        {
            using (Env env = new Env())
            {
                env.Upstream.Pages["http://www.dozory.ru/cgi-bin/main.cgi"] = "<html><head><title>Main</title></head></html>";
                env.StartListener(env.Port);
                HttpWebResponse page = env.Get("http://www.dozory.ru/cgi-bin/main.cgi");
                Assert.Equal(HttpStatusCode.OK, page.StatusCode);
                // Upstream's marker header must come through the Listener unchanged.
                Assert.Equal("yes", page.Headers["X-Upstream"]);
                // Expects the plugin loader tag inserted after the title and right before </head>,
                // in exactly this spacing and case.
                Assert.Contains("<title>Main</title><SCRIPT src='http://plugins/plugins.js' type='text/javascript'></SCRIPT> \n </head>", Env.Text(page));
                Assert.Equal(HttpStatusCode.NotFound, env.Get("http://www.dozory.ru/cgi-bin/none.cgi").StatusCode);
                Env.Text(env.Get("http://www.dozory.ru/cgi-bin/main.cgi", "a=1&b=2"));
                // The POST body must reach Upstream once and unchanged.
                Assert.Equal(1, env.Upstream.Count("POST http://www.dozory.ru/cgi-bin/main.cgi a=1&b=2"));
                // A request that names no whole address is refused, not left waiting.
                HttpWebRequest direct = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + env.Port + "/");
                direct.Timeout = 10000;
                WebException refused = Assert.Throws<WebException>(() => direct.GetResponse());
                Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)refused.Response).StatusCode);
            }
        }

        [Fact]
        public void Cache_ServesStaticFilesFromFolderAndIsCleaned()
        {
            using (Env env = new Env())
            {
                // cgi ends in .js but lies under cgi-bin; png and js are plain static files.
                string png = "http://www.dozory.ru/img/a.png", js = "http://www.dozory.ru/js/a.js", cgi = "http://www.dozory.ru/cgi-bin/a.js";
                env.Upstream.Pages[png] = "PNG";
                env.Upstream.Pages[js] = "JS";
                env.Upstream.Pages[cgi] = "CGI";
                Listener listener = env.StartListener(env.Port);
                foreach (string url in new[] { png, png, js, cgi, cgi })
                    Env.Text(env.Get(url));
                Assert.Equal("PNG", Env.Text(env.Get(png)));
                // png was requested three times but fetched upstream once, the rest came from
                // Cache; cgi, fetched each time, is not cached despite its extension.
                Assert.Equal(1, env.Upstream.Count("GET " + png));
                Assert.Equal(2, env.Upstream.Count("GET " + cgi));
                Assert.Equal(6, listener.Cached);
                // Cache layout: host, then the URL path, under Dir\Cache.
                string file = Path.Combine(env.Dir, "Cache", "www.dozory.ru", "img", "a.png");
                Assert.Equal("PNG", File.ReadAllText(file));
                // Where the cache folder can't be made, or the file can't be written, the browser is refused, not left waiting.
                env.Upstream.Pages["http://www.dozory.ru/img/b.png/c.png"] = "C";
                env.Upstream.Pages["http://www.dozory.ru/img/b.png"] = "B";
                Assert.Equal("C", Env.Text(env.Get("http://www.dozory.ru/img/b.png/c.png")));
                // Worked case: fetching b.png/c.png made img\b.png a folder, so b.png can't be
                // written as a file, and a.png/c.png needs img\a.png as a folder where a file
                // already is.
                foreach (string url in new[] { png + "/c.png", "http://www.dozory.ru/img/b.png" })
                    Assert.Equal(HttpStatusCode.InternalServerError, env.Get(url).StatusCode);

                int port = Env.FreePort();
                // A second Listener on a fresh port over the same Cache folder serves png from
                // disk, so the upstream count stays at 1.
                Listener again = env.StartListener(port);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(png);
                request.Proxy = new WebProxy("127.0.0.1", port);
                Assert.Equal("PNG", Env.Text((HttpWebResponse)request.GetResponse()));
                Assert.Equal(1, env.Upstream.Count("GET " + png));

                // DeleteNotImage keeps the png and removes the js file; ClearCache then empties
                // Cache of files and folders alike.
                again.DeleteNotImage();
                Assert.True(File.Exists(file));
                Assert.False(File.Exists(Path.Combine(env.Dir, "Cache", "www.dozory.ru", "js", "a.js")));
                again.ClearCache();
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(env.Dir, "Cache")));
            }
        }

        [Fact]
        public void NonImage_AnswersImagesWithOneByteButLoginOnes()
        {
            using (Env env = new Env())
            {
                // With non_image on, an image request gets a one-byte body and never reaches
                // Upstream, even a.jpg, which Upstream has no page for; login.png still passes
                // through.
                env.Sets[my_set.non_image] = "True";
                env.Upstream.Pages["http://www.dozory.ru/img/login.png"] = "LOGIN";
                env.StartListener(env.Port);
                Assert.Equal(1, Env.Text(env.Get("http://www.dozory.ru/img/a.jpg")).Length);
                Assert.Equal(0, env.Upstream.Count("GET http://www.dozory.ru/img/a.jpg"));
                Assert.Equal("LOGIN", Env.Text(env.Get("http://www.dozory.ru/img/login.png")));
            }
        }

        [Fact]
        public void Plugins_AreServedFromPluginsFolder()
        {
            using (Env env = new Env())
            {
                Directory.CreateDirectory(Path.Combine(env.Dir, "Plugins"));
                File.WriteAllText(Path.Combine(env.Dir, "Plugins", "map.js"), "var map = 1;");
                env.StartListener(env.Port);
                string loader = Env.Text(env.Get("http://plugins/plugins.js"));
                // The loader must load global_params.js before any plugin, and global_params.js
                // must carry the names array, matching what PluginManager.generatePluginsJS
                // builds.
                Assert.True(loader.IndexOf("http://plugins/global_params.js") < loader.IndexOf("http://plugins/map.js"));
                Assert.Contains("['map']", Env.Text(env.Get("http://plugins/global_params.js")));
                Assert.Equal("var map = 1;", Env.Text(env.Get("http://plugins/map.js")));
                // A plugin file that does not exist gives 404.
                Assert.Equal(HttpStatusCode.NotFound, env.Get("http://plugins/none.js").StatusCode);
            }
        }

        [Fact]
        public void Autologin_PostsStoredPersonOrEmptiesPersonsWrittenElsewhere()
        {
            using (Env env = new Env())
            {
                string persons = Path.Combine(env.Dir, "Engine", "persons.dll");
                env.Sets[my_set.use_autologin] = "True";
                env.Sets[my_set.login_point] = "http://www.dozory.ru/cgi-bin/enter.cgi";
                // mult_n "1" is expected to pick the second stored person, counting from zero.
                env.Sets[my_set.mult_n] = "1";
                env.Upstream.Pages["http://www.dozory.ru/cgi-bin/enter.cgi"] = "<html><head><title>Game</title></head></html>";
                env.StartListener(env.Port);
                // The first pass encrypts the persons under this user's key from GetSid, the
                // second under a key that Decrypt with GetSid rejects.
                foreach (string key in new[] { Crypt.GetSid(), "another machine" })
                {
                    List<Person> list = new List<Person>();
                    foreach (string name in new[] { "first", "second" })
                        list.Add(new Person { Login = Crypt.Encrypt(name, key), Password = Crypt.Encrypt(name + "-pass", key) });
                    using (FileStream file = File.Create(persons))
                        new XmlSerializer(typeof(List<Person>)).Serialize(file, list);
                    // Each pass requests login.cgi, which the Listener is expected to answer
                    // itself without fetching it from Upstream.
                    Env.Text(env.Get("http://www.dozory.ru/cgi-bin/login.cgi"));
                }
                // Only the first pass may post: the decrypted second person, plus the fixed fields
                // x, y and rm, goes to login_point.
                Assert.Equal(1, env.Upstream.Count("POST http://www.dozory.ru/cgi-bin/enter.cgi login=second&passwd=second-pass&x=0&y=0&rm=login"));
                // After the second pass fails to decrypt, persons.dll is expected to be emptied to
                // zero bytes.
                Assert.Equal(0, new FileInfo(persons).Length);
                Assert.Equal(0, env.Upstream.Count("GET http://www.dozory.ru/cgi-bin/login.cgi"));
            }
        }
    }
}
