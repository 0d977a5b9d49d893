// STAND-IN for the game's server, which is not rebuilt here: a small HTTP proxy on this machine that the
// client uses as its upstream proxy (sets use_proxy, proxy_adress, proxy_port). A GET is served from the
// folder of pages by host and path; HTML goes without Content-Length, as the game's CGI pages come.
// A POST is answered with a page that shows the fields it received.
// Usage: mono game_server.exe PORT PAGES_FOLDER
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace game_server
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string pages = Path.GetFullPath(args[1]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://+:" + port + "/");
            listener.Start();
            Console.WriteLine("game server stand-in on port " + port + ", pages in " + pages);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Serve(context, pages);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                context.Response.Close();
            }
        }

        static void Serve(HttpListenerContext context, string pages)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            Console.WriteLine(request.HttpMethod + " " + request.RawUrl);
            if (request.HttpMethod == "POST")
            {
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                NameValueCollection fields = HttpUtility.ParseQueryString(body);
                StringBuilder page = new StringBuilder("<html><head><title>Received</title></head><body><ul>\n");
                foreach (string key in fields.AllKeys)
                    page.Append("<li>" + HttpUtility.HtmlEncode(key + " = " + fields[key]) + "</li>\n");
                page.Append("</ul></body></html>\n");
                Send(response, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(page.ToString()), false);
                return;
            }
            string path = Path.Combine(pages, request.Url.Host + request.Url.AbsolutePath);
            if (path.EndsWith("/"))
                path += "index.html";
            if (!Path.GetFullPath(path).StartsWith(pages) || !File.Exists(path))
            {
                response.StatusCode = 404;
                Send(response, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<html><head><title>Not found</title></head></html>"), true);
                return;
            }
            string extension = Path.GetExtension(path).ToLowerInvariant();
            bool html = extension == ".html" || extension == ".cgi";
            string type = html ? "text/html; charset=utf-8" : extension == ".css" ? "text/css" : extension == ".js" ? "text/javascript" : "image/" + extension.TrimStart('.');
            Send(response, type, File.ReadAllBytes(path), !html);
        }

        static void Send(HttpListenerResponse response, string type, byte[] body, bool withLength)
        {
            response.ContentType = type;
            if (withLength)
                response.ContentLength64 = body.Length;
            else
                response.SendChunked = true;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
