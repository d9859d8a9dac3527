// Stand-in for the forums the search engines log in to: their users and topics come from
// forums.txt; a search matches the topics and is kept under a search id, paged by each forum's
// page size.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SiteStandIn
{
    public class Topic
    {
        public int Id;
        public string[] Path;
        public string Title, Text;
    }

    public static partial class Forums
    {
        public static readonly Dictionary<string, string> Users = new Dictionary<string, string>();
        public static readonly List<Topic> Topics = new List<Topic>();
        /// <summary>Each search made: its topics; its search id is its place here plus one.</summary>
        static readonly List<List<Topic>> searches = new List<List<Topic>>();

        public static void Register(Dictionary<string, Action<Request>> sites)
        {
            foreach (string line in File.ReadAllLines(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "forums.txt"), Encoding.UTF8))
            {
                string[] cut = line.Split(new char[] { ' ' }, 2);
                if (cut[0] == "user")
                    Users[cut[1].Remove(cut[1].IndexOf(' '))] = cut[1].Substring(cut[1].IndexOf(' ') + 1);
                else if (cut[0] == "topic")
                {
                    string[] fields = cut[1].Split(new string[] { " | " }, 4, StringSplitOptions.None);
                    Topics.Add(new Topic { Id = int.Parse(fields[0]), Path = fields[1].Split(new string[] { " > " }, StringSplitOptions.None), Title = fields[2], Text = fields[3] });
                }
            }
            sites["ufs.pl"] = new VBulletin("ufs.pl", "/forum/", "UFS").Serve;
            sites["moor-p2m.pl"] = new VBulletin("moor-p2m.pl", "/", "Moor P2M").Serve;
            sites["fuzja.com"] = new VBulletin("fuzja.com", "/forum/", "Fuzja").Serve;
            sites["p2m.com.pl"] = new VBulletin("p2m.com.pl", "/", "P2M").Serve;
            RegisterOthers(sites);
            Hosts.Register(sites);
        }

        /// <summary>Keeps the topics whose title or post holds every word of the query; 0 when none does.</summary>
        public static int Search(string query)
        {
            string[] words = query.ToLowerInvariant().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            List<Topic> found = Topics.Where(t => words.Length > 0 && words.All(w => (t.Title + " " + t.Text).ToLowerInvariant().Contains(w))).ToList();
            if (found.Count == 0)
                return 0;
            searches.Add(found);
            return searches.Count;
        }

        /// <summary>The topics of a search, by its id.</summary>
        public static List<Topic> Results(string searchId)
        {
            int id;
            if (!int.TryParse(searchId, out id))
                return new List<Topic>();
            return id > 0 && id <= searches.Count ? searches[id - 1] : new List<Topic>();
        }

        public static Topic Find(string id)
        {
            return Topics.FirstOrDefault(t => t.Id.ToString() == id);
        }

        public static bool LoginOk(string user, string password)
        {
            string known;
            return user != null && Users.TryGetValue(user, out known) && known == password;
        }

        /// <summary>Text as HTML: the codes' angle brackets become entities.</summary>
        public static string Escape(string text)
        {
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>The page count and the page's first and last result (from 1), for a page of the given size.</summary>
        public static int[] Page(int count, int page, int size)
        {
            int pages = (count + size - 1) / size;
            int first = (page - 1) * size + 1;
            return new int[] { pages, first, Math.Min(count, page * size) };
        }

        public static string Slug(string title)
        {
            return new string(title.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) && c < 128 ? c : '-').ToArray());
        }
    }

    /// <summary>
    /// Stand-in for the vBulletin forums ufs.pl, moor-p2m.pl, fuzja.com/forum and p2m.com.pl:
    /// login with the password's MD5, search by do=process and searchid, topics with their navbar.
    /// ufs.pl shows a topic's content after post_thanks.php, fuzja.com after thx.php;
    /// fuzja.com and p2m.com.pl link a search's first page by their topics' titles.
    /// </summary>
    class VBulletin
    {
        const int PageSize = 3;
        readonly string host, root, name;

        public VBulletin(string host, string root, string name)
        {
            this.host = host;
            this.root = root;
            this.name = name;
        }

        string Url
        {
            get { return "http://" + host + root; }
        }

        public void Serve(Request rq)
        {
            Session session = rq.Session("bbsessionhash");
            string token = session.User == null ? "guest" : Server.Md5(session.Id);
            string page = rq.Path.Substring(Math.Min(root.Length, rq.Path.Length));
            if (page == "login.php")
            {
                if (!Forums.Users.ContainsKey(rq["vb_login_username"]) || Server.Md5(Forums.Users[rq["vb_login_username"]]) != rq["vb_login_md5password"])
                    rq.Html("<html><body><div class=\"standard_error\">Wpisałeś niepoprawne dane: invalid username or password. Spróbuj ponownie.</div></body></html>");
                else
                {
                    session.User = rq["vb_login_username"];
                    rq.SetCookie("bbuserid=" + Forums.Users.Keys.ToList().IndexOf(session.User) + "; path=/");
                    rq.Html("<html><body>Dziękujemy za zalogowanie, " + session.User + ".\n<a href=\"" + Url + "index.php?s=" + session.Id + "\">Kliknij tutaj, jeśli przeglądarka nie przekieruje cię automatycznie.</a>\n</body></html>");
                }
            }
            else if (page == "" || page == "index.php")
                rq.Html("<html><head><script type=\"text/javascript\">var SECURITYTOKEN = \"" + token + "\";</script></head><body>" + name
                    + (session.User == null ? "" : ", witaj " + session.User) + "\n<form action=\"search.php?do=process\" method=\"post\"><input type=\"hidden\" name=\"securitytoken\" value=\"" + token + "\" /></form></body></html>");
            else if (page == "search.php" && rq.Query["do"] == "process")
            {
                int id = rq.Form["securitytoken"] != null && rq.Form["securitytoken"] != token ? -1 : Forums.Search(rq["query"]);
                if (id < 0)
                    rq.Html("<html><body>Twój token bezpieczeństwa jest nieprawidłowy.</body></html>");
                else if (id == 0)
                    rq.Html("<html><body><div class=\"standard_error\">Przepraszamy - nie znaleziono wyników. Spróbuj innych słów.</div></body></html>");
                else
                    rq.Redirect(Url + "search.php?searchid=" + id);
            }
            else if (page == "search.php")
                Results(rq);
            else if (page == "post_thanks.php" && host == "ufs.pl")
                Topic(rq, Forums.Find(rq["p"]), true);
            else if (page == "thx.php" && host == "fuzja.com")
            {
                session.Values["thanked " + rq["postid"]] = "";
                rq.Html("<html><body>Dziękujemy za podziękowanie.</body></html>");
            }
            else if (page == "showthread.php")
                Topic(rq, Forums.Find(rq["t"]), session.Values.ContainsKey("thanked " + rq["t"]));
            else if (Regex.IsMatch(page, @"^(f\d+/\d+-.*|.*-\d+\.html)$"))
            {
                // The topics' addresses by title: f2/101-title.html (fuzja.com) or title-101.html (p2m.com.pl).
                Match m = Regex.Match(page, @"^(?:f\d+/(\d+)-.*|.*-(\d+)\.html)$");
                string id = m.Groups[1].Value + m.Groups[2].Value;
                Topic(rq, Forums.Find(id), session.Values.ContainsKey("thanked " + id));
            }
            else
                rq.NotFound();
        }

        void Results(Request rq)
        {
            List<Topic> found = Forums.Results(rq["searchid"]);
            int number = rq["page"] == "" ? 1 : int.Parse(rq["page"]);
            int size = rq["pp"] == "" ? PageSize : int.Parse(rq["pp"]);
            bool titles = number == 1 && (host == "fuzja.com" || host == "p2m.com.pl");
            string next = number < Forums.Page(found.Count, number, size)[0] ? "\n<a href=\"search.php?searchid=" + rq["searchid"] + "&amp;pp=" + size + "&amp;page=" + (number + 1) + "\">Następna</a>" : "";
            string navbar = "<span class=\"navbar\"><a href=\"search.php?searchid=" + rq["searchid"] + "\">Wyniki wyszukiwania</a></span>\n";
            rq.Html(Forums.ResultsPage(found, number, size, navbar + "<div class=\"pagenav\">Strona {0} z {1}</div>\n<div>Pokazano wyniki {2} do {3} z {4}</div>" + next,
                t => "<a href=\"" + (titles ? (host == "fuzja.com" ? "f" + t.Path.Length + "/" + t.Id + "-" + Forums.Slug(t.Title) : Forums.Slug(t.Title) + "-" + t.Id) + ".html?highlight=" : "showthread.php?t=" + t.Id) + "\">" + t.Title + "</a>"));
        }

        void Topic(Request rq, Topic topic, bool thanked)
        {
            if (topic == null)
            {
                rq.Html("<html><body><div class=\"standard_error\">Nie podano tematu. Jeśli kliknąłeś w prawidłowy link, skontaktuj się z administratorem.</div></body></html>");
                return;
            }
            StringBuilder html = new StringBuilder("<html><head><title>" + topic.Title + " - " + name + "</title></head><body>\n<table class=\"tborder\"><tr>\n");
            html.Append("<td><a href=\"#\" onclick=\"history.back(1); return false;\"><img src=\"images/navbits_start.gif\" alt=\"Wróć\" /></a></td>\n");
            html.Append("<td><span class=\"navbar\"><a href=\"index.php\">" + name + "</a></span>");
            // These links go to forumdisplay.php, which Serve here answers with NotFound, unlike
            // vBulletin, where that page lists the forum's topics.
            foreach (string level in topic.Path)
                html.Append("<span class=\"navbar\">&gt; <a href=\"forumdisplay.php\">" + level + "</a></span>");
            html.Append("</td>\n</tr><tr><td><strong>" + topic.Title + "</strong></td></tr></table>\n<div class=\"post\">");
            if (host == "ufs.pl" && !thanked)
                html.Append("You will have to click 'thank you' to see hidden content.\n<a href=\"post_thanks.php?do=post_thanks_add&amp;p=" + topic.Id + "\">Dziękuję</a>");
            else if (host == "fuzja.com" && !thanked)
                html.Append("Podziękuj, aby zobaczyć ukrytą treść.\n<a href=\"" + Url + "thx.php?thanks_mode=add&amp;postid=" + topic.Id + "\">Dziękuję</a>\n");
            else
                html.Append(Forums.Escape(topic.Text));
            rq.Html(html.Append("</div>\n</body></html>").ToString());
        }
    }
}
