/*
 * Wraps HttpWebRequest so that GET, POST and multipart calls share one cookie container, referer
 * and credentials, like a single browser session. Every request is built by Create, and every
 * answer passes through Response, which stores it in myResponse. The text readers then read that
 * stored response, so they must follow the request they belong to. Error statuses come back as
 * ordinary responses, not exceptions, so callers check the content or StatusCode themselves.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace ralrovan
{
    /// <summary>
    /// One browser session: keeps its cookies between calls.
    /// </summary>
    public class HttpClient
    {
        /// <summary>
        /// Clean replaces this container rather than clearing it, so requests created earlier keep
        /// the old cookies.
        /// </summary>
        public CookieContainer cookies = new CookieContainer();
        public HttpWebResponse myResponse;
        /// <summary>
        /// Copied into each new request; GetCookies overrides it for its own request only.
        /// </summary>
        public bool AllowRedir = true;
        public string referer;
        public ICredentials credentials;

        HttpWebRequest Create(string url, string method)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.CookieContainer = cookies;
            request.AllowAutoRedirect = AllowRedir;
            request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.1)";
            if (referer != null)
                request.Referer = referer;
            if (credentials != null)
                request.Credentials = credentials;
            return request;
        }

        HttpWebRequest Post(string url, string postData)
        {
            HttpWebRequest request = Create(url, "POST");
            SendForm(request, postData);
            return request;
        }

        /// <summary>Sends postData as the request's form-urlencoded body.</summary>
        static void SendForm(HttpWebRequest request, string postData)
        {
            request.ContentType = "application/x-www-form-urlencoded";
            Send(request, Encoding.UTF8.GetBytes(postData));
        }

        static void Send(HttpWebRequest request, byte[] body)
        {
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
        }

        /// <summary>The response, also when the server answers with an error page.</summary>
        HttpWebResponse Response(HttpWebRequest request)
        {
            try
            {
                // GetResponse throws WebException for 4xx and 5xx statuses, but those still carry
                // a response, which is kept like a success. Failures with no response at all, such
                // as name lookup, timeout or refused connection, are rethrown.
                myResponse = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                if (e.Response == null)
                    throw;
                myResponse = (HttpWebResponse)e.Response;
            }
            return myResponse;
        }

        public string GETResponse(string url)
        {
            Response(Create(url, "GET"));
            return GetStringFromResponse();
        }

        public string POSTResponse(string url, string postData)
        {
            Response(Post(url, postData));
            return GetStringFromResponse();
        }

        /// <summary>Reads the last response as text, in the charset it names.</summary>
        public string GetStringFromResponse()
        {
            Encoding encoding = Encoding.UTF8;
            // Takes the charset named in Content-Type, quoted or not: "text/html;
            // charset=ISO-8859-2" selects ISO-8859-2. Without one the text is decoded as UTF-8,
            // and a name .NET does not know makes GetEncoding throw.
            Match charset = Regex.Match(myResponse.ContentType ?? "", "charset=\"?([\\w-]+)");
            if (charset.Success)
                encoding = Encoding.GetEncoding(charset.Groups[1].Value);
            // Reading consumes the response stream, so each response can be read as text only
            // once.
            using (StreamReader reader = new StreamReader(myResponse.GetResponseStream(), encoding))
                return reader.ReadToEnd();
        }

        /// <summary>Forgets the session.</summary>
        public void Clean()
        {
            cookies = new CookieContainer();
            referer = null;
            credentials = null;
        }

        /// <summary>Posts and returns the response's Set-Cookie values, one string per cookie, in order.</summary>
        public string[] GetCookies(string url, string postData, string refererUrl, bool redirect)
        {
            HttpWebRequest request = Create(url, "POST");
            // With redirect false, a redirecting answer is returned itself, so the Set-Cookie
            // headers it carries are read instead of those of the page it points to.
            request.AllowAutoRedirect = redirect;
            if (refererUrl != "")
                request.Referer = refererUrl;
            SendForm(request, postData);
            // The body is never read; only the headers are used, and they stay available after
            // Close.
            Response(request).Close();
            // GetValues gives null when no Set-Cookie header came; that becomes an empty array.
            return myResponse.Headers.GetValues("Set-Cookie") ?? new string[0];
        }

        /// <summary>Opens the response from byte start on and hands it back unread.</summary>
        public HttpWebResponse StreamResponse2(string url, int start)
        {
            HttpWebRequest request = Create(url, "GET");
            // A positive start adds "Range: bytes=start-". A server that honours it answers 206
            // Partial Content, which the download command checks before appending.
            if (start > 0)
                request.AddRange(start);
            // The response is returned open; the caller reads it and closes it.
            return Response(request);
        }

        public HttpWebResponse StreamResponse2(string url, int start, string postData)
        {
            HttpWebRequest request = Create(url, "POST");
            if (start > 0)
                request.AddRange(start);
            SendForm(request, postData);
            return Response(request);
        }

        public Bitmap ImageResponse(string url)
        {
            // Image.FromStream needs its stream for the image's whole life, so the body is
            // buffered in memory and then copied into a new Bitmap that no longer depends on it.
            MemoryStream memory = new MemoryStream();
            using (Stream stream = Response(Create(url, "GET")).GetResponseStream())
                stream.CopyTo(memory);
            using (Image image = Image.FromStream(memory))
                return new Bitmap(image);
        }

        /// <summary>
        /// Posts multipart/form-data: the fields of postData (a=b&amp;c=d) and the file under fieldName, named attName.
        /// </summary>
        public string SendFile2(Task task, string url, string postData, string fieldName, string contentType, string file, string attName)
        {
            // Built from the clock's ticks in hex, so calls made at different ticks use different
            // boundaries.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            StringBuilder head = new StringBuilder();
            foreach (string field in postData.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Each field is split at its first '=' only, and values are URL-decoded while
                // names are not: "a=b%20c&d" gives field a with "b c" and field d empty.
                string[] pair = field.Split(new char[] { '=' }, 2);
                head.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + pair[0] + "\"\r\n\r\n" + (pair.Length > 1 ? HttpUtility.UrlDecode(pair[1]) : "") + "\r\n");
            }
            // An empty contentType falls back to application/octet-stream.
            head.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + fieldName + "\"; filename=\"" + attName + "\"\r\nContent-Type: " + (contentType == "" ? "application/octet-stream" : contentType) + "\r\n\r\n");

            MemoryStream body = new MemoryStream();
            byte[] bytes = Encoding.UTF8.GetBytes(head.ToString());
            body.Write(bytes, 0, bytes.Length);
            // The head, the whole file and the closing boundary are assembled in memory, and their
            // total becomes the ContentLength in Send.
            bytes = File.ReadAllBytes(file);
            body.Write(bytes, 0, bytes.Length);
            bytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            body.Write(bytes, 0, bytes.Length);

            HttpWebRequest request = Create(url, "POST");
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            Send(request, body.ToArray());
            Response(request);
            return GetStringFromResponse();
        }
    }
}
