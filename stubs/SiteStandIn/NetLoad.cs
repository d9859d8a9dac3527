// Stand-in for netload.in, its upload hosts (s1.netload.in, ...) and api.netload.in: upload
// through the API, file info, the free route (a countdown, then a captcha) and the account
// route (the login's cookie_user).
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;

namespace SiteStandIn
{
    static class NetLoad
    {
        const int Countdown = 100;
        /// <summary>Accounts logged in, by their cookie_user; files a solved captcha opened, by their token.</summary>
        static readonly Dictionary<string, HostAccount> users = new Dictionary<string, HostAccount>();
        static readonly Dictionary<string, StoredFile> opened = new Dictionary<string, StoredFile>();

        public static void Api(Request rq)
        {
            rq.ContentType = "text/plain; charset=utf-8";
            if (rq.Path == "/getserver.php")
                rq.Html("http://s" + new Random().Next(1, 10) + ".netload.in/upload.php");
            else if (rq.Path == "/info.php" && rq["auth"] != "")
            {
                StoredFile file = Hosts.Held(rq["file_id"]);
                rq.Html(file == null ? rq["file_id"] + ";;;offline" : file.Id + ";" + file.Name + ";" + file.Data.Length + ";online");
            }
            else
                rq.NotFound();
        }

        public static void Serve(Request rq)
        {
            string[] path = rq.Path.Split('/');
            if (rq.Host != "netload.in" && rq.Path == "/upload.php")
            {
                rq.ContentType = "text/plain; charset=utf-8";
                if (rq["auth"] == "" || rq["modus"] != "file_upload" || (rq["user_id"] != "" && Hosts.Account("netload.in", rq["user_id"], rq["user_password"]) == null))
                    rq.Html("prepare_failed");
                else if (!rq.Files.ContainsKey("file_link"))
                    rq.Html("upload_failed");
                else
                {
                    StoredFile file = Hosts.Store(rq.Files["file_link"].Key, rq.Files["file_link"].Value);
                    rq.Html("UPLOAD_OK;" + file.Name + ";" + file.Data.Length + ";http://netload.in/datei" + file.Id + "/" + file.Name + ".htm;http://netload.in/index.php?id=18&file_id=" + file.Id + "&kill=" + Server.Md5(file.Key));
                }
            }
            else if (rq.Host != "netload.in")
                rq.NotFound();
            else if (rq.Path == "/index.php" && rq["txtcheck"] == "login")
            {
                HostAccount account = Hosts.Account("netload.in", rq["txtuser"], rq["txtpass"]);
                string token = account == null ? "" : Server.Hex(32);
                if (account != null)
                    users[token] = account;
                rq.SetCookie("lang=pl; path=/");
                rq.SetCookie("netload_user=" + rq["txtuser"] + "; path=/");
                rq.SetCookie("cookie_user=" + token + "; path=/");
                rq.Redirect("http://netload.in/index.php");
            }
            else if (path.Length == 3 && path[1].StartsWith("datei") && Hosts.Held(path[1].Substring(5)) != null)
            {
                StoredFile file = Hosts.Held(path[1].Substring(5));
                string user = rq.Cookie("cookie_user");
                if (user != null && users.ContainsKey(user))
                    rq.File(file.Data);
                else
                    rq.Html("<html><body>\n<h1>" + file.Name + "</h1>\n<div class=\"Free_dl\"><a href=\"index.php?id=10&amp;file_id=" + file.Id + "&amp;lang=pl\">Free download</a></div>\n</body></html>");
            }
            else if (rq.Path == "/index.php" && rq.Query["id"] == "10" && rq.Method == "GET" && Hosts.Held(rq["file_id"]) != null)
            {
                Session session = rq.Session("PHPSESSID");
                session.Values["captcha"] = Hosts.NewCaptcha();
                session.Values["file"] = rq["file_id"];
                session.Values["time"] = DateTime.UtcNow.Ticks.ToString();
                rq.Html("<html><body>\n<script type=\"text/javascript\">countdown(" + Countdown + ", 'change()');</script>\n<form method=\"post\" action=\"index.php?id=10\">\n"
                    + "<img src=\"share/includes/captcha.php?t=" + session.Values["captcha"] + "\" alt=\"Sicherheitscode\" />\n"
                    + "<input name=\"file_id\" type=\"hidden\" value=\"" + rq["file_id"] + "\" />\n<input name=\"captcha_check\" type=\"text\" />\n</form>\n</body></html>");
            }
            else if (rq.Path == "/index.php" && rq.Query["id"] == "18" && Hosts.Held(rq["file_id"]) != null && Server.Md5(Hosts.Held(rq["file_id"]).Key) == rq["kill"])
            {
                Hosts.Held(rq["file_id"]).Killed = true;
                rq.Html("<html><body>Die Datei wurde gelöscht.</body></html>");
            }
            else if (rq.Path == "/share/includes/captcha.php")
                Hosts.CaptchaPicture(rq, rq["t"], ImageFormat.Png);
            else if (rq.Path == "/index.php" && rq.Query["id"] == "10")
                Check(rq, rq.Session("PHPSESSID"));
            else if (path.Length == 4 && path[1] == "get" && opened.ContainsKey(path[2]) && !opened[path[2]].Killed)
                rq.File(opened[path[2]].Data);
            else
                rq.NotFound();
        }

        /// <summary>The captcha's answer, after the countdown of the page that showed it.</summary>
        static void Check(Request rq, Session session)
        {
            string captcha, file, time;
            session.Values.TryGetValue("captcha", out captcha);
            session.Values.TryGetValue("file", out file);
            session.Values.TryGetValue("time", out time);
            session.Values.Remove("captcha");
            if (file != rq["file_id"] || Hosts.Held(file) == null || (DateTime.UtcNow.Ticks - long.Parse(time)) / 100000 < Countdown
                || !Hosts.CheckCaptcha(captcha, rq["captcha_check"]))
            {
                rq.Html("<html><body><p>You may forgot the security code or it might be wrong. Please try again.</p></body></html>");
                return;
            }
            string token = Server.Hex(20);
            opened[token] = Hosts.Held(file);
            rq.Html("<html><body>\n<script type=\"text/javascript\">countdown(" + Countdown + ", 'change()');</script>\n<div>\n"
                + "<a class=\"Orange_Link\" href=\"http://netload.in/get/" + token + "/" + opened[token].Name + "\" >Click here for the download</a>\n</div>\n</body></html>");
        }
    }
}
