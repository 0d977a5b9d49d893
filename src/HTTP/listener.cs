/*
 * Runs a local HTTP proxy on HttpListener that forwards each browser request to its absolute URL,
 * answers plugin scripts from memory, and keeps a disk cache of static files indexed by URL. Start
 * runs Listen on its own thread; Listen loads two settings lists from XML files and starts
 * accepting. ListenerCallback hands each accepted context to a new thread running workListen,
 * which filters, serves from cache or plugins, or relays the request upstream and writes cacheable
 * bodies to disk. LinkCache and Plugins are static and shared by all request threads, and the byte
 * counters are updated with Interlocked.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Threading;
using System.Collections;
using System.Xml.Serialization;
using System.Collections.Specialized;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using gclient.Classes;

namespace gclient.HTTP
{
    public class Listener
    {
        private Thread Thread;
        private PersonManager persons;
        
        public static Hashtable Cache;
        public static Hashtable LinkCache;
        /// <summary>
        /// Keyed by plugin URL; workListen casts each value to _plugin_info and writes its _source
        /// bytes as the response body.
        /// </summary>
        public static SortedList Plugins;

        public static Regex r_cacheable = new Regex(@".*(jpg|gif|png|js|css|xml|swf)");
        private WebProxy nproxy;
        private string _host;

        private HttpListener listener;
        private int work_port;

        /// <summary>
        /// Bytes relayed from upstream responses.
        /// </summary>
        private int _loaded;
        /// <summary>
        /// Sum of the lengths of forwarded request URLs, not of request bodies.
        /// </summary>
        private int _sended;
        /// <summary>
        /// Bytes served from cache files.
        /// </summary>
        private int _cached;
        private string _rootCacheDir;
        private PluginManager _pmanager;

        public int Loaded
        {
            get { return _loaded; }
        }
        public int Sended
        {
            get { return _sended; }
        }
        public int Cached
        {
            get { return _cached; }
        }


        private void getLinkCache(string directory, Hashtable _table)
        {
           try{
                    string[] direct = Directory.GetFiles(directory);
                    foreach (string val in direct)
                    {
                        _table.Add(val.Replace(_rootCacheDir, "http:/").Replace("\\", "/"), val);
                    }
                    string[] direcs = Directory.GetDirectories(directory);
                    foreach (string val in direcs)
                    {
                        getLinkCache(val, _table);
                    }
                }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
        private void delNotImage(string directory)
        {
            string[] direct = Directory.GetFiles(directory);
            foreach (string val in direct)
            {
                string file = Path.GetFileName(val);
                // Substring tests on the file name, so "a.json" matches ".js" and any name
                // containing "css" or "swf" is deleted too.
                if (file.Contains(".js") || file.Contains(".xml") || file.Contains(".xsl") || file.Contains("swf") || file.Contains("css"))
                {
                    File.Delete(val);
                }
            }
            string[] direcs = Directory.GetDirectories(directory);
            foreach (string val in direcs)
            {
                delNotImage(val);
            }
            // Runs at every recursion level, so the index is cleared and rebuilt from the root
            // after each subdirectory; the outermost call's rebuild is the one that leaves it
            // matching the disk.
            LinkCache.Clear();
            getLinkCache(_rootCacheDir, LinkCache);
        }
        public void DeleteNotImage()
        {
            delNotImage(_rootCacheDir);
        }
        /// <summary>
        /// Normalizes the root to end with one separator so "C:\cache2\x" is not taken as inside
        /// "C:\cache". GetFullPath resolves ".." segments, so a path built from "/../x" that
        /// resolves outside the root returns false; a path GetFullPath rejects also returns false.
        /// </summary>
        private bool isInCacheRoot(string path)
        {
            try
            {
                string root = Path.GetFullPath(_rootCacheDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Deletes and recreates the cache folder, then empties the index; it takes no lock on
        /// LinkCache.
        /// </summary>
        public void ClearCache()
        {
            Directory.Delete(_rootCacheDir, true);
            Directory.CreateDirectory(_rootCacheDir);
            LinkCache.Clear();
        }
        /// <summary>
        /// Settings lists indexed by my_set constants and read with bool.Parse and int.Parse; they
        /// stay empty until Listen loads them, so workListen would throw on indexing before then.
        /// </summary>
        StringCollection sets = new StringCollection();
        StringCollection appset = new StringCollection();
        /// <summary>
        /// Builds the URL index from disk and snapshots the plugin list; it does not start
        /// listening, Start must be called for that.
        /// </summary>
        public Listener(string host, PluginManager _plugins, int _work_port, string rootCacheDir)
        {
            _rootCacheDir = rootCacheDir;
            _host = host;

            LinkCache = new Hashtable();
            getLinkCache(_rootCacheDir, LinkCache);
            
            Plugins = _plugins.GetPluginList();

        work_port = _work_port;
            _pmanager = _plugins;
     }

        #region Thread
        /// <summary>
        /// Thread is assigned only by Start, so reading this earlier throws. The thread ends once
        /// Listen returns, which happens right after accepting is armed.
        /// </summary>
        public bool IsAlive
        {
            get
            {
                return Thread.IsAlive;
            }
        }
       
        public void Listen()
        {
            try
            {
                using (FileStream file = new FileStream(Environment.CurrentDirectory+"\\Engine\\sets.dll", FileMode.Open))
                {
                XmlSerializer ser = new XmlSerializer(typeof(StringCollection));
                sets =(StringCollection)ser.Deserialize(file);
                file.Close();
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
            try
            {
                using (FileStream file = new FileStream(Environment.CurrentDirectory+"\\Engine\\appset.dll", FileMode.Open))
                {
                XmlSerializer ser = new XmlSerializer(typeof(StringCollection));
                appset = (StringCollection)ser.Deserialize(file);
                file.Close();
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
            try
            {
                listener = new HttpListener();
                listener.Prefixes.Add(_host + ":" + work_port + "/");
                listener.Start();
                listener.BeginGetContext(new AsyncCallback(ListenerCallback), listener);
            }
            catch (PlatformNotSupportedException)
            {
                MessageBox.Show("Ваша операционная система не поддерживается. Кэширование будет работать только в пределах сессии.", "Ошибка");
                sets[my_set.caching_enable] = false.ToString();
                try
                {
                    FileStream file = new FileStream(Environment.CurrentDirectory + "\\Engine\\sets.dll", FileMode.Create);
                    XmlSerializer ser = new XmlSerializer(typeof(StringCollection));
                    ser.Serialize(file, sets);
                    file.Close();
                }
                catch (Exception ex) { MessageBox.Show(ex.Message); }
                Application.Restart();
            }
            catch (Exception )
            {
                return;
            }
        }
        /// <summary>
        /// Re-arms BeginGetContext before handling this result so the next request can be accepted
        /// while this one runs. If re-arming throws, as after Stop, this context is never ended or
        /// answered.
        /// </summary>
        protected void ListenerCallback(IAsyncResult result)
        {
            try
            {
                listener.BeginGetContext(new AsyncCallback(ListenerCallback), listener);
            }
            catch
            {
                return;
            }
            try
            {
                HttpListener listener = (HttpListener)result.AsyncState;
                HttpListenerContext context = listener.EndGetContext(result);
                
                // One new thread per request at AboveNormal priority; nothing limits how many run
                // at once.
                Thread thread = new Thread(new ParameterizedThreadStart(workListen));
                thread.Priority = ThreadPriority.AboveNormal;
                thread.Start(context);
            }
            catch (Exception)
            {
                return;
            }
        }
        /// <summary>
        /// Handles one request end to end and always returns after closing the response; exceptions
        /// that escape the inner handlers are swallowed by the outer catch.
        /// </summary>
        public void workListen(object context)
        {
            try
            {
                System.Net.HttpListenerContext httpcontext = (System.Net.HttpListenerContext)context;
                    bool cache = false;
                    string directory="";
                    string name ="";
                    string cacheKey ="";
                    HttpListenerResponse response = null;
                    string data = "";
                    byte[] buffer=null;
                    try
                    {
                        response = httpcontext.Response;
                    }
                    catch (Exception )
                    { return; }
                    #region Фильтрация
                    try
                    {
                Match match = r_cacheable.Match(httpcontext.Request.RawUrl);
                // With non_image set, any URL containing "png" or "jpg" but none of "map",
                // "login", "forgot" or "top" gets a 200 with a one-byte body instead of the image.
                if (bool.Parse(sets[my_set.non_image]))
                if (httpcontext.Request.RawUrl.Contains("png") || httpcontext.Request.RawUrl.Contains("jpg"))
                    if (!httpcontext.Request.RawUrl.Contains("map") && !httpcontext.Request.RawUrl.Contains("login") && !httpcontext.Request.RawUrl.Contains("forgot") && !httpcontext.Request.RawUrl.Contains("top"))
                    {
                        buffer = new byte[1];
                        response.StatusCode = 200;
                        response.OutputStream.Write(buffer, 0, buffer.Length);
                response.Close();
                        return;
                    }
        if (match.Value != "" &&!httpcontext.Request.RawUrl.Contains("cgi-bin"))
        {
                    cache = true;
                    string url = httpcontext.Request.RawUrl;
                    if (url.Contains("?"))
                    url=url.Substring(0, url.IndexOf("?"));
                    // The virtual host "plugins" is answered from memory: the two generated
                    // scripts first, then entries of Plugins, and anything else gets 404.
                    if (url.Contains("http://plugins"))
                    {
                        switch (url)
                    {
                            case "http://plugins/plugins.js":
                                buffer = _pmanager.generatePluginsJS().plugin_js;
                        response.StatusCode = 200;
                        response.OutputStream.Write(buffer, 0, buffer.Length);
                response.Close();
                                return;
                            case "http://plugins/global_params.js":
                                buffer = _pmanager.generatePluginsJS().script_params;
                                response.StatusCode = 200;
                                response.OutputStream.Write(buffer, 0, buffer.Length);
                                response.Close();
                                return;
                    }
                        if (Plugins.ContainsKey(url))
                        {
                            _plugin_info _info = (_plugin_info)Plugins[url];
                            response.StatusCode = 200;
                            response.OutputStream.Write(_info._source, 0, _info._source.Length);
                response.Close();
                            return;
                        }
                        else
                        {
                            response.StatusCode = 404;
                            response.Close();
                return;
            }
                    }
            // A hit needs the file to still exist; a stale entry falls through to a fetch that
            // rewrites the file.
            if (LinkCache.ContainsKey(url) && File.Exists((string)LinkCache[url]))
                    {
                        buffer = System.IO.File.ReadAllBytes((string)LinkCache[url]);
                Interlocked.Add(ref _cached, buffer.Length);
                        response.StatusCode = 200;
                        response.OutputStream.Write(buffer, 0, buffer.Length);
                response.Close();
                return;
            }
                   
            cacheKey = url;
            string hostDir = url.Substring(0, url.Length - httpcontext.Request.Url.AbsolutePath.Length);
            hostDir = hostDir.Replace(@"http://", _rootCacheDir + @"//");
            directory = hostDir + httpcontext.Request.Url.AbsolutePath;
                    int index = directory.LastIndexOf(@"/");
            name = directory.Substring(index + 1);
                    directory = directory.Substring(0, index)+@"/";
                    // A target that resolves outside the cache root is still fetched and relayed,
                    // just not stored.
                    if (isInCacheRoot(directory + name))
                        Directory.CreateDirectory(directory);
                    else
                        cache = false;
        }
                    }
                    catch (Exception )
                    {
                        // Any failure while filtering or serving from cache or plugins answers
                        // 500.
                        response.StatusCode = 500;
                        response.Close();
                        return;
                    }

                    #endregion Конец фильтра
                    #region Начало запросов

                    System.Net.HttpWebRequest request=null;
                    try
                    {
                        // When use_autologin is set, login URLs get the marker method "AUTOLOGIN",
                        // which the body-writing step below turns into a POST with stored
                        // credentials; for login.cgi the target comes from the login_point setting
                        // instead of RawUrl.
                        if (httpcontext.Request.RawUrl.EndsWith("/cgi-bin/login.cgi") && bool.Parse(sets[my_set.use_autologin]))
                        {
                            request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(sets[my_set.login_point]);
                            request.Method = "AUTOLOGIN";
                        }
                else if (httpcontext.Request.RawUrl.StartsWith("http://forum.dozory.ru/bbs/login.php") && bool.Parse(sets[my_set.use_autologin]))
                        {
                            request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(httpcontext.Request.RawUrl);
                            request.Method = "AUTOLOGIN";
                        }
                else
                        {
                            // WebRequest.Create needs an absolute URI, so a RawUrl without scheme
                            // and host throws here and the client gets 500.
                            request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(httpcontext.Request.RawUrl);
                            request.Method = httpcontext.Request.HttpMethod;
                        }
                Interlocked.Add(ref _sended, httpcontext.Request.RawUrl.Length);
                    }
                    catch { response.StatusCode = 500; response.Close(); return; }
                    // Redirects are passed back to the browser, and without decompression
                    // compressed bodies are relayed as received.
                    request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.None;
                    System.Net.HttpWebResponse prxy_resp=null;

                    #endregion конец запросов
            #region Header

                    System.Collections.Specialized.NameValueCollection col_header = httpcontext.Request.Headers;
                    // Copies request headers one by one; headers HttpWebRequest reserves make Add
                    // throw and are skipped, which is why user agent, content type and accept are
                    // set through properties next.
                    foreach (string col_val in col_header.AllKeys)
                    {
                        try
                        {
                            request.Headers.Add(col_val, col_header[col_val]);
                        }
                        catch { }
                    }

                    #endregion Header

                    try
                    {
                        request.UserAgent = httpcontext.Request.UserAgent;
                        request.ContentType = httpcontext.Request.Headers["Content-Type"];
                        request.Accept = httpcontext.Request.Headers["Accept"];
                        request.Headers.Add("Accept-Language", "ru,en-us;q=0.7,en;q=0.3");
                        request.Headers.Add("Accept-Charset", "windows-1251,utf-8;q=0.7,*;q=0.7");

                        // With the gzip setting, gzip bodies are decompressed here before being
                        // relayed or cached.
                        if (bool.Parse(sets[my_set.gzip]))
                        {
                            request.AutomaticDecompression = DecompressionMethods.GZip; 
                        }

                        if (bool.Parse(sets[my_set.use_proxy]))
                        {
                            nproxy = new WebProxy(sets[my_set.proxy_adress], int.Parse(sets[my_set.proxy_port]));
                            // Credentials are attached only when both login and password are
                            // non-empty.
                            if (sets[my_set.proxy_login].Length != 0 && sets[my_set.proxy_password].Length != 0)
                            nproxy.Credentials = new NetworkCredential(sets[my_set.proxy_login], sets[my_set.proxy_password]);
                            request.Proxy = nproxy;
                        }


                        // Disables Expect: 100-continue globally and for this service point so the
                        // body goes out with the headers. The whole client body is buffered first
                        // to set ContentLength; methods other than POST and AUTOLOGIN send no
                        // body.
                        if (request.Method == "POST")
                        {

                            System.Net.ServicePointManager.Expect100Continue = false;
                            request.ServicePoint.Expect100Continue = false;
                        System.IO.MemoryStream param = new System.IO.MemoryStream();
                        httpcontext.Request.InputStream.CopyTo(param);

                        byte[] requestBytes = param.ToArray();
                        request.ContentLength = requestBytes.Length;
                        Stream body = request.GetRequestStream();
                        body.Write(requestBytes, 0, requestBytes.Length);
                        body.Close();
                    }
                        //AutoLogin.Вход
                    else
                        if (request.Method == "AUTOLOGIN")
                        {
                            // Reads the stored account at the index given by mult_n and builds a
                            // form body from its Login and Password passed through Crypt.Decrypt
                            // with Crypt.GetSid(). If that fails, persons.dll is truncated to
                            // empty, a warning is shown unless the first setting is true, and the
                            // POST goes out with an empty body.
                            persons = new PersonManager();
                            request.Method = "POST";

                            System.Net.ServicePointManager.Expect100Continue = false;
                            request.ServicePoint.Expect100Continue = false;
                            string param = "";
                            try
                            {
                    param = "login=" + Crypt.Decrypt(persons.List[int.Parse(sets[my_set.mult_n])].Login, Crypt.GetSid()) + "&passwd=" + Crypt.Decrypt(persons.List[int.Parse(sets[my_set.mult_n])].Password, Crypt.GetSid()) + "&x=0&y=0&rm=login";
                            }
                            catch (Exception) {
                                FileStream file = new FileStream(Environment.CurrentDirectory + "\\Engine\\persons.dll", FileMode.Create);
                                file.Close();
                                if (!bool.Parse(appset[my_set.first]))
                    MessageBox.Show("Система безопасности обнаружила, что Клиент был скопирован. Во избежании потери доступа к персонажу информация авто-логина удалена.", "Внимание"); }

                            byte[] requestBytes = System.Text.Encoding.Default.GetBytes(param);
                            request.ContentLength = requestBytes.Length;
                            Stream body = request.GetRequestStream();
                            body.Write(requestBytes, 0, requestBytes.Length);
                            body.Close();
                        }
        prxy_resp = (HttpWebResponse)request.GetResponse();
                        Stream stream = prxy_resp.GetResponseStream();

                        // Falls back to KOI8-R when the server names no charset; the same encoding
                        // is used to decode, re-encode and label the response.
                        string cset = prxy_resp.CharacterSet;
                        if (cset == "" || cset == null)
                        {
                            cset = "KOI8-R";
                        }
                        // Only responses without a Content-Length, such as chunked ones, are
                        // decoded as text; in those, URLs containing "html" or "cgi" get a script
                        // tag for plugins.js before the closing head tag when use_plugin is set.
                        // Responses with a known length are copied as raw bytes with no injection,
                        // and data stays empty.
                        if (prxy_resp.ContentLength == -1)
                        {
                            data = new System.IO.StreamReader(stream, System.Text.Encoding.GetEncoding(cset)).ReadToEnd();
                            if ((httpcontext.Request.RawUrl.Contains("html") || httpcontext.Request.RawUrl.Contains("cgi")) && bool.Parse(appset[my_set.use_plugin]))
                            {
                                data = data.Replace("</HEAD>", "<SCRIPT src='http://plugins/plugins.js' type='text/javascript'></SCRIPT> \n </HEAD>");
                                data = data.Replace("</head>", "<SCRIPT src='http://plugins/plugins.js' type='text/javascript'></SCRIPT> \n </head>");
                            }
                            buffer = System.Text.Encoding.GetEncoding(cset).GetBytes(data);
                        }
                        else
                        {
                            // The declared length only sets the initial capacity; a length above
                            // Int32.MaxValue throws and the client gets 500.
                            System.IO.MemoryStream MemStream = new System.IO.MemoryStream(Convert.ToInt32(prxy_resp.ContentLength));
                            byte[] readbuffer = new byte[256];
                            int bytesRead;
                            while ((bytesRead = stream.Read(readbuffer, 0, readbuffer.Length)) > 0)
                            {
                                MemStream.Write(readbuffer, 0, bytesRead);
                            }
                            buffer = MemStream.ToArray();
                            MemStream.Close();
                        }
                        
                        #region Файл
                        // Writes the body and records the key under a lock on LinkCache, so two
                        // threads never write the index at the same time.
                        if (cache)
                        lock (LinkCache)
                        {
                            System.IO.FileStream file = new System.IO.FileStream(directory + name, System.IO.FileMode.Create);
                            file.Write(buffer, 0, buffer.Length);
                            file.Close();
                            LinkCache[cacheKey] = directory+name;
                        }
                        #endregion Конец записи в КЭШ
                        response.StatusCode = (int)prxy_resp.StatusCode;
                        response.StatusDescription = prxy_resp.StatusDescription;
                        response.ContentType = prxy_resp.ContentType;
                        response.ContentEncoding = System.Text.Encoding.GetEncoding(cset);
                        
                        // With debug set, the URL and decoded text go to the debug list; Invoke
                        // runs UpdateList on the UI thread and blocks this worker until it
                        // finishes.
                        TreeNode node = new TreeNode();
                        node.Text = httpcontext.Request.RawUrl;
                        node.Nodes.Add(data);
                        if (bool.Parse(sets[my_set.debug]))
                            _main.mdebug.Invoke(new UpdateList(_main.mdebug.UpdateList),node);
                        // Upstream headers are copied individually; ones HttpListenerResponse
                        // rejects are skipped.
                        for (int i1 = 0; i1 < prxy_resp.Headers.Count; i1++)
                        {
                            string key = prxy_resp.Headers.Keys[i1];
                            try
                            {
                                response.Headers.Add(key, prxy_resp.Headers[i1]);
                            }
                            catch { }
                        }
                        prxy_resp.Close();
                        if (buffer != null)
                        {
                            Interlocked.Add(ref _loaded, buffer.Length);
                            response.OutputStream.Write(buffer, 0, buffer.Length);
                            
                        }
                        response.Close();
                        return;
                    }
                    catch (System.Net.WebException wEx)
                    {
              // Error statuses arrive as WebException; their status and headers are relayed
              // without the body. With no response at all, as on a connection failure, the client
              // gets the default 200 with an empty body.
              prxy_resp = (System.Net.HttpWebResponse)wEx.Response;          
              if (prxy_resp != null)
                        {
                    for (int i = 0; i < prxy_resp.Headers.Count; i++)
                        {
                            string key = prxy_resp.Headers.Keys[i];
                            try
                            {
                                response.Headers.Add(key, prxy_resp.Headers[i]);
                            }
                            catch { }
                        }

                    response.StatusCode = (int)prxy_resp.StatusCode;
                    response.StatusDescription = prxy_resp.StatusDescription;
                            prxy_resp.Close(); 
                        }

                response.Close();
                return;
                    }

                    catch (Exception)
                    {
                        // Any other failure while forwarding answers 500.
                        if (prxy_resp != null)
                            prxy_resp.Close();
                        response.StatusCode = 500;
                        response.Close();
                        return;
                    }
            }
            catch
            {
                return; 
        }
        }
        /// <summary>
        /// Listen runs on its own thread; call after the constructor.
        /// </summary>
        public void Start()
        {
            Thread = new Thread(new ThreadStart(Listen));
            Thread.Priority = ThreadPriority.Normal;
            Thread.Start();
        }
        /// <summary>
        /// Aborts the listen thread and stops the listener; exceptions, e.g. when Start was never
        /// called, are ignored.
        /// </summary>
        public void Stop()
        {
            try
            {
                Thread.Abort();
                listener.Stop();
                
            }
            catch (Exception ) { }
        }
        #endregion
    }
}
