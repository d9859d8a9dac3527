// Stand-in for the Volný web mail, mail.volny.cz, and its sign-up, sluzby.volny.cz: register an
// account (a captcha in a JPEG), log in, the mailbox page with its free space, compose a mail,
// attach a file to its draft, send it (a copy goes to the sender's folder) and log out.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;

namespace SiteStandIn
{
    static class Volny
    {
        const long Space = 50 * 1024 * 1024;
        /// <summary>The drafts being written, by their astore_uid: the size of their attachments.</summary>
        static readonly Dictionary<string, long> drafts = new Dictionary<string, long>();

        public static void Register(Request rq)
        {
            Session session = rq.Session("PHPSESSID");
            if (rq.Path == "/aktivace-pripojeni-email/" && rq.Method == "GET")
            {
                session.Values["captcha"] = Hosts.NewCaptcha();
                rq.Html("<html><body>\n<form method=\"post\" action=\"/aktivace-pripojeni-email/\">\n<img src=\"/getimage.php?name=" + session.Values["captcha"] + ".jpg\" alt=\"\" />\n"
                    + "<input type=\"text\" name=\"random_text\" />\n</form>\n</body></html>");
            }
            else if (rq.Path == "/getimage.php")
                Hosts.CaptchaPicture(rq, rq["name"].Replace(".jpg", ""), ImageFormat.Jpeg);
            else if (rq.Path == "/aktivace-pripojeni-email/")
            {
                string captcha;
                session.Values.TryGetValue("captcha", out captcha);
                session.Values.Remove("captcha");
                if (!Hosts.CheckCaptcha(captcha, rq["random_text"]))
                    rq.Html("<html><body><p class=\"error\">Zadaný text nesouhlasí s obrázkem.</p></body></html>");
                else if (rq["username"] == "" || Hosts.Exists("volny.cz", rq["username"]) || rq["password"] == "" || rq["password"] != rq["password_confirm"] || rq["agree"] != "1")
                    rq.Html("<html><body><p class=\"error\">Uživatelské jméno je obsazené nebo formulář není vyplněn správně.</p></body></html>");
                else
                {
                    Hosts.Add(new HostAccount { Host = "volny.cz", Login = rq["username"], Password = rq["password"], Kind = "mail", Left = Space });
                    rq.Html("<html><body><p>Děkujeme. Vaše uživatelské jméno bude aktivní do 15 minut.</p></body></html>");
                }
            }
            else
                rq.NotFound();
        }

        public static void Mail(Request rq)
        {
            Session session = rq.Session("VOLNY_SID");
            HostAccount account = session.User == null ? null : Hosts.Account("volny.cz", session.User, session.Values["password"]);
            if (rq.Path == "/")
                rq.Redirect("http://mail.volny.cz/login.php?lang=cs");
            else if (rq.Path == "/login.php" && rq.Method == "POST")
            {
                account = rq["domain"] == "volny.cz" ? Hosts.Account("volny.cz", rq["login"], rq["passwd"]) : null;
                if (account == null)
                    rq.Html("<html><body><p class=\"error\">Neplatné uživatelské jméno nebo heslo.</p></body></html>");
                else
                {
                    session.User = account.Login;
                    session.Values["password"] = account.Password;
                    rq.Redirect("http://mail.volny.cz/login.php?sid=" + session.Id + "&folder=INBOX");
                }
            }
            else if (rq.Path == "/login.php" && account != null)
                rq.Html("<html><body>\n<h1>" + account.Login + "@volny.cz</h1>\n<div>Volné místo: <span id=\"volne-misto\">" + account.Left + "&nbsp;B</span></div>\n"
                    + "<a href=\"compose.php?mode=new\">Napsat zprávu</a> <a href=\"logout.php\">Odhlásit</a>\n</body></html>");
            else if (rq.Path == "/login.php")
                rq.Html("<html><body><form method=\"post\" action=\"login.php\"><input name=\"login\" /><input name=\"passwd\" type=\"password\" /></form></body></html>");
            else if (rq.Path == "/compose.php" && account != null)
                Compose(rq, account);
            else if (rq.Path == "/logout.php")
            {
                session.User = null;
                rq.Html("<html><body>Byli jste odhlášeni.</body></html>");
            }
            else
                rq.Redirect("http://mail.volny.cz/login.php?lang=cs");
        }

        static void Compose(Request rq, HostAccount account)
        {
            string uid = rq["astore_uid"];
            if (rq.Query["mode"] == "new")
                drafts[uid = Server.Hex(32)] = 0;
            else if (!drafts.ContainsKey(uid))
            {
                rq.Html("<html><body><p class=\"error\">Koncept zprávy nebyl nalezen.</p></body></html>");
                return;
            }
            else if (rq["attach.x"] != "" && rq.Files.ContainsKey("file_1"))
                drafts[uid] += rq.Files["file_1"].Value.Length;
            else if (rq["send.x"] != "" && rq["to"].Trim() != "" && rq["copyfolder"] != "")
            {
                // Unlike a real web mail, nothing is delivered or stored. Sending only lowers the
                // account's free space by the draft's attachment bytes plus the body's UTF-8
                // bytes, so 1000 attached bytes and a 20-byte body take 1020 from Left.
                account.Left -= drafts[uid] + System.Text.Encoding.UTF8.GetByteCount(rq["msg"]);
                drafts.Remove(uid);
                rq.Html("<html><body><p>Zpráva byla odeslána.</p></body></html>");
                return;
            }
            else if (rq["send.x"] != "")
            {
                rq.Html("<html><body><p class=\"error\">Zprávu nelze odeslat: chybí adresát.</p></body></html>");
                return;
            }
            rq.Html("<html><body>\n<form method=\"post\" action=\"compose.php\" enctype=\"multipart/form-data\">\n<input type=\"hidden\" name=\"astore_uid\" value=\"" + uid + "\" />\n"
                + "<p>Přílohy: " + drafts[uid] + " B</p>\n</form>\n</body></html>");
        }
    }
}
