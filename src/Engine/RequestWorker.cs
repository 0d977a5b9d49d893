/*
 * Runs a local HTTP server whose OnResponse forwards each browser request to a remote site and
 * writes the reply into the response struct. Requests are sorted by host prefix: one script path
 * is answered from a preloaded entry in the shared Hashtable, plugin URLs from the plugin list,
 * and the rest are rebuilt with their query arguments and fetched with HttpWebRequest. Static
 * files whose URL matches a set of extensions can be served from, or saved into, both the
 * Hashtable and a Cache folder, keyed by local file path. The same Hashtable holds the int
 * counters "_cached", "_sended" and "_loaded", which must exist before use, or the cast throws and
 * the request fails through the catch block. Replies take one of three paths: redirects, bodies of
 * unknown length handled as text with script injection, and bodies of known length copied as raw
 * bytes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
using gclient.Management;
using gclient.Properties;
using gclient.Serialization;
namespace gclient.Engine
{
    /// <summary>
    /// Overrides OnResponse of HTTP.Server to fill rp for each parsed request rq.
    /// </summary>
    class RequestWorker : HTTP.Server
    {
        public string Folder;
        /// <summary>
        /// Shared table mixing cached file bytes keyed by full local path, the preloaded plugin
        /// script under "_plugins_js", and int byte counters under underscore keys.
        /// </summary>
        private Hashtable _cache;
        /// <summary>
        /// Keyed by the full plugin request URL; values are cast to _main._plugin_info and their
        /// _source is returned as the body.
        /// </summary>
        private SortedList _plugins;

        /// <summary>
        /// Leaves _cache and _plugins unset; only the three-argument constructor supplies them.
        /// </summary>
        public RequestWorker()
        {
            this.Folder = Application.StartupPath;
        }

        /// <summary>
        /// The same Hashtable instance goes to the base class and to _cache, so both work on one
        /// table.
        /// </summary>
        public RequestWorker(int thePort, Hashtable cache, SortedList plugins)
            : base(thePort, cache)
        {
            _cache = cache;
            _plugins = plugins;
            this.Folder = Application.StartupPath;
        }

        /// <summary>
        /// Returns true once rp is filled, and false after any exception, optionally showing a
        /// message box.
        /// </summary>
        public override bool OnResponse(ref HTTP.RequestStruct rq, ref HTTP.ResponseStruct rp)
        {
            string request = rq.URL;
            bool nCaching;

            try
            {
                // This path is relative to the current working directory, whereas the cache paths
                // built below are rooted at Application.StartupPath.
                if (!Directory.Exists("Cache")) Directory.CreateDirectory("Cache");
                nCaching = false;
                // s starts as the URL, then becomes the host prefix, and on a cacheable request
                // the local file path; host names the subfolder under Cache.
                string s = request;
                string host = "";
                // Contains is used, not StartsWith, so the prefix may appear anywhere in the URL.
                if (request.Contains("http://st.ralvifen.ru"))
                {
                    if (request == "http://st.ralvifen.ru/js/plugins.js")
                    {
                        // With plugins on and the script preloaded, its bytes are returned;
                        // otherwise the browser gets 200 with a null body, so the script tag added
                        // to pages below still resolves.
                        if (Settings.Default.use_plugins && _cache.ContainsKey("_plugins_js"))
                        {
                            rp.status = 200;
                            rp.BodyData = (byte[])_cache["_plugins_js"];
                            return true;
                        }
                        else
                        {
                            rp.status = 200;
                            rp.BodyData = null;
                            return true;
                        }
                    }
                    s = "http://st.ralvifen.ru";
                    host = "st.ralvifen.ru";
                }
                else if (request.Contains("http://game.ralvifen.ru"))
                {
                    s = "http://game.ralvifen.ru";
                    host = "game.ralvifen.ru";
                }
                else if (request.Contains("http://plugins.ralvifen.ru"))
                {
                    // A URL missing from _plugins yields null, so reading _source throws and the
                    // request ends in the catch block; rp.status is not set on this path.
                    var plugin = (_main._plugin_info)_plugins[request];
                    rp.BodyData = plugin._source;
                    return true;
                }
                else if (request.Contains("http://ralvifen.ru"))
                {
                    s = "http://ralvifen.ru";
                    host = "ralvifen.ru";
                }
                else
                {
                    // Unknown hosts are mapped to the static host's cache folder, though the
                    // request itself still goes to its own URL.
                    s = "http://st.ralvifen.ru";
                    host = "st.ralvifen.ru";
                }

                // s is not regex-escaped, so its dots match any character, and the greedy .* makes
                // the match end at the last occurrence of an extension word, which need not follow
                // a dot: for prefix + "/css/style" the match is prefix + "/css".
                Regex r = new Regex(s + ".*(jpg|gif|js|css|xsl|xml|swf)");
                Match m = r.Match(request);
                if (m.Value != "" && Settings.Default.use_cache)
                {
                    if (!request.Contains("cgi-bin"))
                    {
                        // Example: prefix + "/img/a.gif" becomes
                        // StartupPath\Cache\<host>\img\a.gif once the slashes are turned into
                        // backslashes.
                        string tmp = m.Value.Replace(s, Application.StartupPath + "\\Cache\\" + host);
                        tmp = tmp.Replace("/", "\\");
                        // Cache hit: the stored bytes are served and counted in "_cached". With
                        // update_cache on, the request still goes out, with s as the local path,
                        // so the download below can replace the entry.
                        if (_cache.ContainsKey(tmp))
                        {
                            rp.status = 200;
                            rp.BodyData = (byte[])_cache[tmp];
                            _cache["_cached"] = (int)_cache["_cached"] + rp.BodyData.Length;
                            if (!Settings.Default.update_cache)
                            {
                                return true;
                            }
                            s = tmp;
                            nCaching = true;
                        }
                        else
                        {
                            s = tmp;
                            // tmp becomes the path relative to the startup folder, e.g.
                            // "\Cache\<host>\img\a.gif"; the Substring drops the leading backslash
                            // and the file name, leaving "Cache\<host>\img".
                            tmp = tmp.Replace(Application.StartupPath, "");
                            try
                            {
                                string path = tmp.Substring(1, tmp.LastIndexOf("\\") - 1);
                                string[] list = path.Split('\\');
                                string buf = "";
                                // Creates each cumulative folder in turn: "Cache/", then
                                // "Cache/<host>/", then "Cache/<host>/img/", so the file can be
                                // written later.
                                foreach (string item in list)
                                {
                                    buf = buf + item + "/";
                                    if (!Directory.Exists(Application.StartupPath + "/" + buf)) Directory.CreateDirectory(Application.StartupPath + "/" + buf);
                                }
                            }
                            catch
                            {
                                tmp = tmp.Substring(1);
                            }
                            nCaching = true;
                        }
                    }
                }

                // Rebuilds the query string from rq.Args. Comma-separated "blocks" and "act"
                // values become repeated parameters with spaces removed; e.g. with "?x=1" already
                // present, act="go, stop" appends "&act=go&act=stop".
                if (rq.Args != null)
                {
                    request += "?";
                    bool first = true;
                    foreach (DictionaryEntry entry in rq.Args)
                    {
                        if (!first)
                        {
                            if ((string)entry.Key == "blocks")
                            {
                                string[] list = ((string)entry.Value).Split(',');
                                foreach (string item in list)
                                    request = request + "&blocks=" + item.Replace(" ", "");
                            }
                            else if ((string)entry.Key == "act")
                            {
                                string[] list = ((string)entry.Value).Split(',');
                                foreach (string item in list)
                                    request = request + "&act=" + item.Replace(" ", "");
                            }
                            else
                            {
                                request = request + "&" + (string)entry.Key + "=" + (string)entry.Value;
                            }
                        }
                        else
                        {
                            // For the first entry, split values get a trailing "&" instead of a
                            // leading one, so a plain entry after them adds a second "&":
                            // blocks="a, b" then k=v gives "?blocks=a&blocks=b&&k=v".
                            if ((string)entry.Key == "blocks")
                            {
                                string[] list = ((string)entry.Value).Split(',');
                                foreach (string item in list)
                                    request = request + "blocks=" + item.Replace(" ", "") + "&";
                            }
                            else if ((string)entry.Key == "act")
                            {
                                string[] list = ((string)entry.Value).Split(',');
                                foreach (string item in list)
                                    request = request + "act=" + item.Replace(" ", "") + "&";
                            }
                            else
                            {
                                request = request + (string)entry.Key + "=" + (string)entry.Value;
                            }
                            first = false;
                        }
                    }

                    /* Encode */
                    request = request.Replace("%3D", "%253D");
                    // Escaped "=" and "&" inside values get their "%" escaped again, "=path" and
                    // "=date" become escaped, and the put/get/buy/sell sequences get one more
                    // level. The order matters: "put%3D5" becomes "put%253D5" after the first
                    // replace and then "put%25253D5".
                    request = request.Replace("%26", "%2526");
                    request = request.Replace("=path", "%3Dpath");
                    request = request.Replace("=date", "%3Ddate");
                    request = request.Replace("put%253D", "put%25253D");
                    request = request.Replace("%2526get%253D", "%252526get%25253D");
                    request = request.Replace("%2526buy%253D", "%252526buy%25253D");
                    request = request.Replace("%2526sell%253D", "%252526sell%25253D");

                }
                // Drops the "?" left when Args was non-null but added nothing.
                if (request.Substring(request.Length - 1, 1) == "?") request = request.Substring(0, request.Length - 1);

                // The remote request uses the rebuilt URL, never the local cache path held in s.
                HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(request);

                if (Settings.Default.use_proxy)
                    wr.Proxy = new WebProxy(gclient.Properties.Settings.Default.proxy_host, gclient.Properties.Settings.Default.proxy_port);

                wr.UserAgent = (string)rq.Headers["User-Agent"];
                wr.Accept = (string)rq.Headers["Accept"];
                wr.Headers.Add("Accept-Language", (string)rq.Headers["Accept-Language"]);
                wr.Headers.Add("Accept-Charset", (string)rq.Headers["Accept-Charset"]);
                wr.ContentType = (string)rq.Headers["Content-Type"];
                // Gzip decompression is requested only when use_gzip is on and the URL has no
                // ".xsl" or ".xml".
                if (!request.Contains(".xsl") && !request.Contains(".xml") && gclient.Properties.Settings.Default.use_gzip)
                    wr.AutomaticDecompression = DecompressionMethods.GZip;
                wr.Referer = (string)rq.Headers["Referer"];
                // Redirects are not followed here, so 3xx replies reach the redirect branch below
                // and their Location goes back to the browser.
                wr.AllowAutoRedirect = false;

                // Turning off Expect100Continue, both globally and on this service point, makes a
                // POST send its body without waiting for a 100 Continue reply.
                ServicePointManager.Expect100Continue = false;
                wr.ServicePoint.Expect100Continue = false;
                wr.Method = rq.Method;
                if (rq.Headers.ContainsKey("Cookie")) wr.Headers.Add("Cookie", (string)rq.Headers["Cookie"]);
                ServicePointManager.Expect100Continue = false;
                wr.ServicePoint.Expect100Continue = false;
                if (rq.Method == "POST")
                {
                    // ContentLength is taken from BodyData.Length, while the write sends BodySize
                    // bytes of it.
                    wr.ContentLength = rq.BodyData.Length;
                    Stream body = wr.GetRequestStream();
                    body.Write(rq.BodyData, 0, rq.BodySize);
                    body.Close();
                }

                // "_sended" counts characters of the URL, not bytes of any request body.
                _cache["_sended"] = (int)_cache["_sended"] + request.Length;
                // HttpWebRequest throws WebException for 4xx and 5xx replies, so those end in the
                // catch block and return false.
                HttpWebResponse wp = (HttpWebResponse)wr.GetResponse();
                Stream resp = wp.GetResponseStream();

                // HttpStatusCode.Moved and MovedPermanently are both 301, so this branch takes 301
                // and 302 only; other 3xx codes fall to the branches below.
                if (wp.StatusCode == HttpStatusCode.Found || wp.StatusCode == HttpStatusCode.Moved || wp.StatusCode == HttpStatusCode.MovedPermanently)
                {
                    Hashtable cookies = new Hashtable();
                    // Only the listed header names are copied, and the switch is case-sensitive,
                    // so for example "Cache-Control" from the server would not match
                    // "Cache-control".
                    for (int j = 0; j < wp.Headers.Count; j++)
                    {
                        switch (wp.Headers.Keys[j])
                        {
                            case "Set-Cookie":
                                {

                                    // Several Set-Cookie headers arrive joined by commas;
                                    // splitting only at commas not followed by a space keeps the
                                    // ", " inside cookie dates. Example: "a=1; path=/,b=2" gives
                                    // "a=1; path=/" and "b=2".
                                    string buf = wp.Headers[j];
                                    int prev = 0, pos = 0;

                                    while (pos < buf.Length)
                                    {
                                        string tmp = buf.Substring(pos, 1);
                                        if (tmp == "," && !(buf.Substring(pos + 1, 1) == " "))
                                        {
                                            // Each cookie is its own key and value; a repeated
                                            // piece before the last makes Add throw, while the
                                            // last piece uses the indexer and overwrites.
                                            cookies.Add(buf.Substring(prev, pos - prev), buf.Substring(prev, pos - prev));
                                            prev = pos + 1;
                                        }
                                        pos++;
                                    }
                                    cookies[buf.Substring(prev)] = buf.Substring(prev);
                                }
                                break;
                            case "Content-Type":
                                {
                                    rp.Headers.Add("Content-Type", wp.Headers[j]);
                                }
                                break;
                            case "Cache-control":
                                {
                                    rp.Headers.Add("Cache-control", wp.Headers[j]);
                                }
                                break;
                            case "Expires":
                                {
                                    rp.Headers.Add("Expires", wp.Headers[j]);
                                }
                                break;
                            case "Pragma":
                                {
                                    rp.Headers.Add("Pragma", wp.Headers[j]);
                                }
                                break;
                            /* поиск редиректов */
                            case "Location":
                                {
                                    rp.Headers.Add("Location", wp.Headers[j]);
                                }
                                break;
                        }
                    }

                    if (cookies.Count > 0)
                        rp.Headers.Add("Set-Cookie", cookies);
                    rp.status = (int)wp.StatusCode;
                    if (wp.CharacterSet != null)
                    {
                        // The body is decoded and re-encoded with the reply's charset; an unknown
                        // charset name throws and ends in the catch block. Redirect bodies are
                        // neither cached nor given the script tag.
                        rp.BodyData = Encoding.GetEncoding(wp.CharacterSet).GetBytes(new StreamReader(resp, Encoding.GetEncoding(wp.CharacterSet)).ReadToEnd());
                    }
                    else
                    {
                        // With no charset reported, koi8-r is used for both decoding and encoding.
                        rp.BodyData = Encoding.GetEncoding("koi8-r").GetBytes(new StreamReader(resp, Encoding.GetEncoding("koi8-r")).ReadToEnd());
                    }

                    _cache["_loaded"] = (int)_cache["_loaded"] + rp.BodyData.Length;

                    wp.Close();
                    return true;
                }
                else if (wp.ContentLength == -1)
                {
                    // image length is -1, can't allocate MemoryStream 
                    StreamReader body;
                    // Headers and cookies are copied the same way as in the redirect branch.
                    Hashtable cookies = new Hashtable();
                    for (int j = 0; j < wp.Headers.Count; j++)
                    {
                        switch (wp.Headers.Keys[j])
                        {
                            case "Set-Cookie":
                                {

                                    string buf = wp.Headers[j];
                                    int prev = 0, pos = 0;

                                    while (pos < buf.Length)
                                    {
                                        string tmp = buf.Substring(pos, 1);
                                        if (tmp == "," && !(buf.Substring(pos + 1, 1) == " "))
                                        {
                                            cookies.Add(buf.Substring(prev, pos - prev), buf.Substring(prev, pos - prev));
                                            prev = pos + 1;
                                        }
                                        pos++;
                                    }
                                    cookies[buf.Substring(prev)] = buf.Substring(prev);
                                }
                                break;
                            case "Content-Type":
                                {
                                    rp.Headers.Add("Content-Type", wp.Headers[j]);
                                }
                                break;
                            case "Cache-control":
                                {
                                    rp.Headers.Add("Cache-control", wp.Headers[j]);
                                }
                                break;
                            case "Expires":
                                {
                                    rp.Headers.Add("Expires", wp.Headers[j]);
                                }
                                break;
                            case "Pragma":
                                {
                                    rp.Headers.Add("Pragma", wp.Headers[j]);
                                }
                                break;
                            /* поиск редиректов */
                            case "Location":
                                {
                                    rp.Headers.Add("Location", wp.Headers[j]);
                                }
                                break;
                        }
                    }

                    if (cookies.Count > 0)
                        rp.Headers.Add("Set-Cookie", cookies);
                    rp.status = (int)wp.StatusCode;
                    try
                    {
                        // Any exception in this try, including a null or unknown charset, moves to
                        // the koi8-r fallback, which reads resp from wherever this attempt left
                        // it.
                        body = new StreamReader(resp, Encoding.GetEncoding(wp.CharacterSet));
                        string response = body.ReadToEnd();
                        if (nCaching)
                        {
                            // The text is saved and read back from disk; the MemoryStream capacity
                            // equals the file length, so GetBuffer returns exactly the file bytes.
                            // The cache keeps the body before script injection, so cache hits
                            // serve it unmodified.
                            File.WriteAllBytes(s, Encoding.GetEncoding(wp.CharacterSet).GetBytes(response));
                            FileStream fs = new FileStream(s, FileMode.Open);
                            MemoryStream ms = new MemoryStream(Convert.ToInt32(fs.Length));
                            byte[] buffer = new byte[256];
                            int readcount;
                            while ((readcount = fs.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                ms.Write(buffer, 0, readcount);
                            }
                            if (_cache.ContainsKey(s))
                                _cache.Remove(s);
                            _cache.Add(s, ms.GetBuffer());
                            ms.Close();
                            fs.Close();
                        }

                        // Both conditions lead to the same replacement, so the plugin script tag
                        // is added whenever use_plugins is on and the URL lacks "exchange.cgi".
                        if (request.Contains("html") && !request.Contains("exchange.cgi") && gclient.Properties.Settings.Default.use_plugins)
                        {
                            // Only all-caps or all-lowercase closing head tags are matched; mixed
                            // case gets no script tag.
                            response = response.Replace("</HEAD>", "<SCRIPT src='http://st.ralvifen.ru/js/plugins.js' type='text/javascript'></SCRIPT> \n </HEAD>");
                            response = response.Replace("</head>", "<SCRIPT src='http://st.ralvifen.ru/js/plugins.js' type='text/javascript'></SCRIPT> \n </head>");
                        }
                        else if (!request.Contains("exchange.cgi") && gclient.Properties.Settings.Default.use_plugins)
                        {
                            response = response.Replace("</HEAD>", "<SCRIPT src='http://st.ralvifen.ru/js/plugins.js' type='text/javascript'></SCRIPT> \n </HEAD>");
                            response = response.Replace("</head>", "<SCRIPT src='http://st.ralvifen.ru/js/plugins.js' type='text/javascript'></SCRIPT> \n </head>");
                        }

                        rp.BodyData = Encoding.GetEncoding(wp.CharacterSet).GetBytes(response);
                        _cache["_loaded"] = (int)_cache["_loaded"] + rp.BodyData.Length;
                        wp.Close();

                    }
                    catch
                    {
                        body = new StreamReader(resp, Encoding.GetEncoding("koi8-r"));
                        string response = body.ReadToEnd();
                        if (nCaching)
                        {
                            File.WriteAllBytes(s, Encoding.GetEncoding("koi8-r").GetBytes(response));
                            FileStream fs = new FileStream(s, FileMode.Open);
                            MemoryStream ms = new MemoryStream(Convert.ToInt32(fs.Length));
                            byte[] buffer = new byte[256];
                            int readcount;
                            while ((readcount = fs.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                ms.Write(buffer, 0, readcount);
                            }
                            if (_cache.ContainsKey(s))
                                _cache.Remove(s);
                            _cache.Add(s, ms.GetBuffer());
                            ms.Close();
                            fs.Close();
                        }

                        // Here the tag is added when use_plugins is on and the URL contains "html"
                        // or lacks "rm"; unlike the first attempt, "exchange.cgi" is not excluded.
                        if (request.Contains("html") && gclient.Properties.Settings.Default.use_plugins)
                        {
                            response = response.Replace("</HEAD>", "<SCRIPT src='http://st.ralvifen.ru/js/plugins.js' type='text/javascript'></SCRIPT> \n </HEAD>");
                            response = response.Replace("</head>", "<SCRIPT src='http://st.ralvifen.ru/js/plugins.js' type='text/javascript'></SCRIPT> \n </head>");
                        }
                        else if (!request.Contains("rm") && gclient.Properties.Settings.Default.use_plugins)
                        {
                            response = response.Replace("</HEAD>", "<SCRIPT src='http://st.ralvifen.ru/js/plugins.js' type='text/javascript'></SCRIPT> \n </HEAD>");
                            response = response.Replace("</head>", "<SCRIPT src='http://st.ralvifen.ru/js/plugins.js' type='text/javascript'></SCRIPT> \n </head>");
                        }

                        rp.BodyData = Encoding.GetEncoding("koi8-r").GetBytes(response);
                        _cache["_loaded"] = (int)_cache["_loaded"] + rp.BodyData.Length;
                        wp.Close();
                    }

                    return true;
                }
                else
                {
                    // Capacity is preset to ContentLength, which Convert.ToInt32 rejects above
                    // int.MaxValue; GetBuffer below returns the whole internal array, so its
                    // length matches ContentLength when the body matches the header.
                    MemoryStream ms = new MemoryStream(Convert.ToInt32(wp.ContentLength));

                    // Headers and cookies are copied the same way as in the other branches.
                    Hashtable cookies = new Hashtable();
                    for (int j = 0; j < wp.Headers.Count; j++)
                    {
                        switch (wp.Headers.Keys[j])
                        {
                            case "Set-Cookie":
                                {

                                    string buf = wp.Headers[j];
                                    int prev = 0, pos = 0;

                                    while (pos < buf.Length)
                                    {
                                        string tmp = buf.Substring(pos, 1);
                                        if (tmp == "," && !(buf.Substring(pos + 1, 1) == " "))
                                        {
                                            cookies.Add(buf.Substring(prev, pos - prev), buf.Substring(prev, pos - prev));
                                            prev = pos + 1;
                                        }
                                        pos++;
                                    }
                                    cookies[buf.Substring(prev)] = buf.Substring(prev);
                                }
                                break;
                            case "Content-Type":
                                {
                                    rp.Headers.Add("Content-Type", wp.Headers[j]);
                                }
                                break;
                            case "Cache-control":
                                {
                                    rp.Headers.Add("Cache-control", wp.Headers[j]);
                                }
                                break;
                            case "Expires":
                                {
                                    rp.Headers.Add("Expires", wp.Headers[j]);
                                }
                                break;
                            case "Pragma":
                                {
                                    rp.Headers.Add("Pragma", wp.Headers[j]);
                                }
                                break;
                            /* поиск редиректов */
                            case "Location":
                                {
                                    rp.Headers.Add("Location", wp.Headers[j]);
                                }
                                break;
                        }
                    }

                    if (cookies.Count > 0)
                        rp.Headers.Add("Set-Cookie", cookies);
                    // With update_cache on, the cached entry is used when its length equals
                    // ContentLength; length is the only check, so a changed file of the same size
                    // (e.g. 2048 bytes both times) is still served from cache.
                    if (gclient.Properties.Settings.Default.update_cache)
                    {
                        // проверка на актуальность кеша
                        if (_cache.ContainsKey(s) && wp.ContentLength == ((byte[])_cache[s]).Length)
                        {
                            // The download is skipped: the response is closed unread and the
                            // cached bytes are counted in "_cached".
                            wp.Close();
                            resp.Close();
                            rp.status = 200;
                            rp.BodyData = (byte[])_cache[s];
                            _cache["_cached"] = (int)_cache["_cached"] + rp.BodyData.Length;
                            return true;
                        }

                        byte[] buffer = new byte[512];
                        int readcount;

                        while ((readcount = resp.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            ms.Write(buffer, 0, readcount);
                        }

                        rp.status = (int)wp.StatusCode;
                        rp.BodyData = ms.GetBuffer();
                        if (nCaching)
                        {
                            File.WriteAllBytes(s, rp.BodyData);
                            if (_cache.ContainsKey(s))
                                _cache.Remove(s);
                            _cache.Add(s, rp.BodyData);
                        }
                        _cache["_loaded"] = (int)_cache["_loaded"] + rp.BodyData.Length;

                        wp.Close();
                    }
                    else
                    {
                        // Same copy and store as above, without the length check against the
                        // cache.
                        byte[] buffer = new byte[512];
                        int readcount;

                        while ((readcount = resp.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            ms.Write(buffer, 0, readcount);
                        }

                        rp.status = (int)wp.StatusCode;
                        rp.BodyData = ms.GetBuffer();
                        if (nCaching)
                        {
                            File.WriteAllBytes(s, rp.BodyData);
                            if (_cache.ContainsKey(s))
                                _cache.Remove(s);
                            _cache.Add(s, rp.BodyData);
                        }
                        _cache["_loaded"] = (int)_cache["_loaded"] + rp.BodyData.Length;

                        wp.Close();
                    }

                    return true;
                }
            }
            catch (Exception)
            {
                // Any failure ends here; with show_connection_errors on, a message box shows the
                // URL as built so far, query included, and false is returned to the server.
                if (gclient.Properties.Settings.Default.show_connection_errors)
                {
                    if (request == null)
                        MessageBox.Show("Не задан адрес.", "Ошибка соединения");
                    else
                        MessageBox.Show("Адрес: " + request, "Ошибка соединения");
                }
                return false;
            }
        }
    }
}
