// Stand-in for hotfile.com, its upload hosts (u1.hotfile.com, ...) and api.recaptcha.net:
// upload, the download page with its size, the free route (a timed form, then a reCAPTCHA),
// the account route (login.php's auth cookie) and the kill link.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;

namespace SiteStandIn
{
    static class HotFile
    {
        static readonly string secret = Server.Hex(16);
        /// <summary>Accounts logged in, by their auth cookie; files a solved captcha opened, by their token.</summary>
        static readonly Dictionary<string, HostAccount> auths = new Dictionary<string, HostAccount>();
        static readonly Dictionary<string, StoredFile> opened = new Dictionary<string, StoredFile>();

        public static void Serve(Request rq)
        {
            string[] path = rq.Path.Split('/');
            if (rq.Host != "hotfile.com" && rq.Path == "/upload.cgi" && rq.Files.ContainsKey("uploads[]"))
            {
                StoredFile file = Hosts.Store(rq.Files["uploads[]"].Key, rq.Files["uploads[]"].Value);
                rq.Html("<html><body><table>\n<tr><td>URL</td><td><input type=\"text\" readonly value=\"http://hotfile.com/dl/" + file.Id + "/" + file.Key + "/" + file.Name + ".html\"></td></tr>\n"
                    + "<tr><td>Delete link</td><td><input type=\"text\" readonly value=\"http://hotfile.com/kill/" + file.Id + "/" + Server.Md5(file.Key) + "\"></td></tr>\n</table></body></html>");
            }
            else if (rq.Host != "hotfile.com")
                rq.NotFound();
            else if (rq.Path == "/")
                rq.Html("<html><body>\n<form action=\"http://u" + new Random().Next(1, 10) + ".hotfile.com/upload.cgi\" enctype=\"multipart/form-data\" method=\"post\" name=upForm>\n"
                    + "<input type=\"file\" name=\"uploads[]\"></form>\n</body></html>");
            else if (rq.Path == "/login.php")
            {
                HostAccount account = Hosts.Account("hotfile.com", rq["user"], rq["pass"]);
                string auth = account == null ? "" : Server.Hex(32);
                if (account != null)
                    auths[auth] = account;
                rq.SetCookie("lang=pl; path=/");
                rq.SetCookie("hfsid=" + Server.Hex(16) + "; path=/");
                rq.SetCookie("auth=" + auth + "; path=/");
                rq.Redirect("http://hotfile.com" + Uri.UnescapeDataString(rq["returnto"]));
            }
            else if (path.Length == 4 && path[1] == "kill" && Hosts.Held(path[2]) != null && Server.Md5(Hosts.Held(path[2]).Key) == path[3])
            {
                Hosts.Held(path[2]).Killed = true;
                rq.Html("<html><body>The file has been deleted.</body></html>");
            }
            else if (path.Length == 5 && path[1] == "get" && opened.ContainsKey(path[3]) && !opened[path[3]].Killed)
                rq.File(opened[path[3]].Data);
            else if (path.Length == 5 && path[1] == "dl" && Hosts.Held(path[2]) != null && Hosts.Held(path[2]).Key == path[3])
                Download(rq, Hosts.Held(path[2]));
            else
                rq.Html("<html><body><h2>This file is either removed due to copyright claim or is deleted by the uploader.</h2></body></html>");
        }

        static void Download(Request rq, StoredFile file)
        {
            string auth = rq.Cookie("auth");
            if (rq.Query["checkcookie"] == "1" && auth != null && auths.ContainsKey(auth))
            {
                rq.File(file.Data);
                return;
            }
            if (rq["action"] == "capt" && rq["tmhash"] == Server.Md5(secret + rq["tm"]) && rq["waithash"] == Server.Md5(secret + rq["wait"])
                && DateTime.UtcNow.Ticks / 10000 - long.Parse(rq["tm"]) >= int.Parse(rq["wait"]) * 1000)
            {
                rq.Html(ReCaptchaPage(""));
                return;
            }
            if (rq["action"] == "checkcaptcha")
            {
                if (!Hosts.CheckCaptcha(rq["recaptcha_challenge_field"], rq["recaptcha_response_field"]))
                    rq.Html(ReCaptchaPage("<p>Wrong Code. Please try again.</p>"));
                else
                {
                    string token = Server.Hex(20);
                    opened[token] = file;
                    rq.Html("<html><body><table><tr><td>\n<a href=\"http://hotfile.com/get/" + file.Id + "/" + token + "/" + file.Name + "\">Click here to download</a>\n</td></tr></table></body></html>");
                }
                return;
            }
            double size = file.Data.Length / 1024.0;
            string shown = size < 1024 ? size.ToString("0.0#", CultureInfo.InvariantCulture) + "Kb" : (size / 1024).ToString("0.0#", CultureInfo.InvariantCulture) + "Mb";
            string tm = (DateTime.UtcNow.Ticks / 10000).ToString();
            const string wait = "1";
            rq.Html("<html><body>\n<h2>Downloading <b>" + file.Name + "</b> <span class=\"size\">| " + shown + "</span></h2>\n"
                + "<form style=\"margin:0;padding:0;\" action=\"" + rq.Path + "\" method=post name=f>\n<input type=hidden name=action value=capt>\n"
                + "<input type=hidden name=tm value=" + tm + ">\n<input type=hidden name=tmhash value=" + Server.Md5(secret + tm) + ">\n"
                + "<input type=hidden name=wait value=" + wait + ">\n<input type=hidden name=waithash value=" + Server.Md5(secret + wait) + ">\n"
                + "<input type=submit value=\"REGULAR DOWNLOAD\">\n</form>\n</body></html>");
        }

        static string ReCaptchaPage(string message)
        {
            return "<html><body>" + message + "\n<form method=\"post\"><input type=hidden name=action value=checkcaptcha>\n"
                + "<script type=\"text/javascript\" src=\"http://api.recaptcha.net/challenge?k=6LfRJwkAAAAAAGmA3mAiAcAsRsWvfkBijaZWEvkD\"></script>\n</form></body></html>";
        }

        public static void ReCaptcha(Request rq)
        {
            if (rq.Path == "/challenge")
            {
                rq.ContentType = "text/javascript";
                rq.Html("var RecaptchaState = {\n    site : '" + rq["k"] + "',\n    challenge : '" + Hosts.NewCaptcha() + "',\n    is_incorrect : false,\n    server : 'http://api.recaptcha.net/'\n};\n");
            }
            else if (rq.Path == "/image")
                Hosts.CaptchaPicture(rq, rq["c"], ImageFormat.Jpeg);
            else
                rq.NotFound();
        }
    }
}
