// Stand-in web server for the dead sites the plug-ins talk to: one HttpListener that routes
// each request by its host name to the site that stands in for it. The plug-ins reach it
// through the proxy setting (http_proxy, or WebRequest.DefaultWebProxy in the tests).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace SiteStandIn
{
    public static class Server
    {
        /// <summary>Sites by host name; "*.domain" stands for every host under domain.</summary>
        static readonly Dictionary<string, Action<Request>> sites = new Dictionary<string, Action<Request>>();
        /// <summary>The sites' state is touched under this lock, one request at a time.</summary>
        static readonly object sync = new object();
        static readonly Random random = new Random();

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8085;
            Start(port);
            Console.WriteLine("Stand-in listening on http://*:" + port + "/ (point http_proxy at it)");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(int port)
        {
            Forums.Register(sites);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
            }) { IsBackground = true }.Start();
        }

        static void Serve(HttpListenerContext context)
        {
            Request request = new Request(context);
            try
            {
                lock (sync)
                {
                    Action<Request> site;
                    string host = request.Host;
                    if (sites.TryGetValue(host, out site) || sites.TryGetValue("*" + host.Substring(Math.Max(host.IndexOf('.'), 0)), out site))
                        site(request);
                    else
                        request.NotFound();
                }
            }
            catch (Exception e)
            {
                request.Status = 500;
                request.Html(e.ToString());
            }
            request.Send();
        }

        /// <summary>A random lower-case hex string of the given length.</summary>
        public static string Hex(int length)
        {
            StringBuilder hex = new StringBuilder();
            lock (random)
                for (int i = 0; i < length; i++)
                    hex.Append("0123456789abcdef"[random.Next(16)]);
            return hex.ToString();
        }

        public static string Md5(string text)
        {
            StringBuilder hex = new StringBuilder();
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(text)))
                    hex.Append(b.ToString("x2"));
            return hex.ToString();
        }
    }

    /// <summary>A session a site keeps by a cookie: who is logged in and what they did.</summary>
    public class Session
    {
        public string Id, User;
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
    }

    /// <summary>One request and the answer a site builds for it.</summary>
    public class Request
    {
        static readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();

        readonly HttpListenerContext context;
        public readonly string Host, Path, Method;
        public readonly NameValueCollection Query, Form = new NameValueCollection();
        /// <summary>Uploaded files by field: the file name and its bytes.</summary>
        public readonly Dictionary<string, KeyValuePair<string, byte[]>> Files = new Dictionary<string, KeyValuePair<string, byte[]>>();

        public int Status = 200;
        public string ContentType = "text/html; charset=utf-8";
        public byte[] Body = new byte[0];
        readonly NameValueCollection headers = new NameValueCollection();

        public Request(HttpListenerContext context)
        {
            this.context = context;
            HttpListenerRequest request = context.Request;
            Host = request.Url.Host;
            Path = request.Url.AbsolutePath;
            Method = request.HttpMethod;
            Query = HttpUtility.ParseQueryString(request.Url.Query, Encoding.UTF8);
            if (!request.HasEntityBody)
                return;
            MemoryStream body = new MemoryStream();
            request.InputStream.CopyTo(body);
            string type = request.ContentType ?? "";
            if (type.StartsWith("multipart/form-data"))
                Multipart(body.ToArray(), "--" + type.Substring(type.IndexOf("boundary=") + 9));
            else
                Form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body.ToArray()), Encoding.UTF8);
        }

        void Multipart(byte[] body, string boundary)
        {
            Encoding latin = Encoding.GetEncoding("ISO-8859-1");
            string text = latin.GetString(body);
            foreach (string part in text.Split(new string[] { boundary }, StringSplitOptions.None))
            {
                int end = part.IndexOf("\r\n\r\n");
                if (end < 0)
                    continue;
                string head = Encoding.UTF8.GetString(latin.GetBytes(part.Remove(end)));
                string value = part.Substring(end + 4, part.Length - end - 6);
                string name = Attribute(head, "name");
                if (head.Contains("filename="))
                    Files[name] = new KeyValuePair<string, byte[]>(Attribute(head, "filename"), latin.GetBytes(value));
                else
                    Form[name] = Encoding.UTF8.GetString(latin.GetBytes(value));
            }
        }

        static string Attribute(string head, string name)
        {
            int start = head.IndexOf(" " + name + "=\"") + name.Length + 3;
            return head.Substring(start, head.IndexOf('"', start) - start);
        }

        /// <summary>A field of the posted form, else of the query.</summary>
        public string this[string name]
        {
            get { return Form[name] ?? Query[name] ?? ""; }
        }

        public string Cookie(string name)
        {
            Cookie cookie = context.Request.Cookies[name];
            return cookie == null ? null : cookie.Value;
        }

        /// <summary>The session named by the cookie; a new one (and its cookie) where there is none.</summary>
        public Session Session(string cookie)
        {
            Session session;
            string id = Cookie(cookie);
            if (id == null || !sessions.TryGetValue(id, out session))
            {
                session = new Session { Id = Server.Hex(32) };
                sessions[session.Id] = session;
                SetCookie(cookie + "=" + session.Id + "; path=/");
            }
            return session;
        }

        public void SetCookie(string cookie)
        {
            headers.Add("Set-Cookie", cookie);
        }

        public void Html(string html)
        {
            Body = Encoding.UTF8.GetBytes(html);
        }

        public void Redirect(string url)
        {
            Status = 302;
            headers["Location"] = url;
        }

        public void NotFound()
        {
            Status = 404;
            Html("<html><body><h1>404 Not Found</h1></body></html>");
        }

        /// <summary>A file's bytes, from the byte the Range header asks for on.</summary>
        public void File(byte[] data)
        {
            ContentType = "application/octet-stream";
            string range = context.Request.Headers["Range"];
            // Only the first byte of a "bytes=N-" Range is read. An end byte or a list of ranges
            // is ignored and every byte from N on is sent, where an HTTP server would send only
            // the span asked for.
            int start = range == null ? 0 : int.Parse(range.Substring(6, range.IndexOf('-') - 6));
            if (start > 0)
            {
                Status = 206;
                headers["Content-Range"] = "bytes " + start + "-" + (data.Length - 1) + "/" + data.Length;
            }
            Body = new byte[data.Length - start];
            Array.Copy(data, start, Body, 0, Body.Length);
        }

        public void Send()
        {
            HttpListenerResponse response = context.Response;
            try
            {
                response.StatusCode = Status;
                response.ContentType = ContentType;
                foreach (string name in headers.AllKeys)
                    foreach (string value in headers.GetValues(name))
                        response.Headers.Add(name, value);
                response.ContentLength64 = Body.Length;
                response.OutputStream.Write(Body, 0, Body.Length);
                response.Close();
            }
            catch (HttpListenerException)
            {
            }
        }
    }
}
