// Stand-in for the forums that are not vBulletin: uploadteam.org and uf.hostsol.pl (Invision
// Board), moorteam.pl (MyBB), p2m4u.pl (Burning Board), mail2you.pl and piramida.org.pl (phpBB).
// Each answers the addresses its engine calls, in the shape the engine reads.
using System;
using System.Collections.Generic;
using System.Text;

namespace SiteStandIn
{
    public static partial class Forums
    {
        static void RegisterOthers(Dictionary<string, Action<Request>> sites)
        {
            sites["uploadteam.org"] = new Invision("uploadteam.org", "Uploadteam", 3).Serve;
            sites["uf.hostsol.pl"] = new Invision("uf.hostsol.pl", "Unlimited File", 25).Serve;
            sites["www.moorteam.pl"] = sites["moorteam.pl"] = MyBB;
            sites["p2m4u.pl"] = BurningBoard;
            sites["www.mail2you.pl"] = new PhpBB("www.mail2you.pl", "Mail2You", 3).Serve;
            sites["piramida.org.pl"] = new PhpBB("piramida.org.pl", "Piramida", 25).Serve;
        }

        internal const string NothingFound = "<html><body>Przepraszamy, nie znaleziono wyników dla podanych słów.</body></html>";
        /// <summary>p2m4u.pl, mail2you.pl and piramida.org.pl let only members search.</summary>
        internal const string LoginFirst = "<html><body>Musisz się zalogować, aby szukać.</body></html>";

        /// <summary>Checks a login posted in plain text and keeps it in the session.</summary>
        internal static bool Login(Request rq, Session session, string user, string password)
        {
            if (!LoginOk(rq[user], rq[password]))
            {
                rq.Html("<html><body>Podano invalid username lub hasło (błędna nazwa użytkownika lub hasło).</body></html>");
                return false;
            }
            session.User = rq[user];
            rq.Html("<html><body>Dziękujemy za zalogowanie, " + session.User + ".</body></html>");
            return true;
        }

        /// <summary>The path of a topic, each level as a link, joined by the separator.</summary>
        internal static string Path(Topic topic, string site, string separator)
        {
            StringBuilder html = new StringBuilder("<a href=\"index.php\">" + site + "</a>");
            foreach (string level in topic.Path)
                html.Append(separator + "<a href=\"forum.php\">" + level + "</a>");
            return html.ToString();
        }

        /// <summary>A results page: its header and one line per topic of the page.</summary>
        internal static string ResultsPage(List<Topic> found, int number, int size, string header, Func<Topic, string> line)
        {
            int[] range = Page(found.Count, number, size);
            StringBuilder html = new StringBuilder("<html><body>\n" + string.Format(header, number, range[0], range[1], range[2], found.Count) + "\n");
            for (int i = range[1] - 1; i < range[2]; i++)
                html.Append(line(found[i]) + "\n");
            return html.Append("</body></html>").ToString();
        }

        /// <summary>The link to a search's next page (search.php?page=&amp;searchid=), where it has one.</summary>
        internal static string Next(string id, int number, int size)
        {
            return number < Page(Results(id).Count, number, size)[0] ? "\n<a href=\"search.php?page=" + (number + 1) + "&amp;searchid=" + id + "\">Następna</a>" : "";
        }

        static void MyBB(Request rq)
        {
            Session session = rq.Session("mybbuser");
            if (rq.Path == "/member.php" && rq["action"] == "do_login")
                Login(rq, session, "username", "password");
            else if (rq.Path == "/search.php" && rq["action"] == "do_search")
            {
                int id = Search(rq["keywords"]);
                if (id == 0)
                    rq.Html(NothingFound);
                else
                    MyBBResults(rq, id.ToString(), 1);
            }
            else if (rq.Path == "/search.php")
                MyBBResults(rq, rq["searchid"], int.Parse(rq.Query["page"]));
            else if (rq.Path == "/showthread.php" && Find(rq["tid"]) != null)
            {
                Topic topic = Find(rq["tid"]);
                rq.Html("<html><body>\n<div class=\"navigation\">" + Path(topic, "Moorteam", " / ") + " / <span class=\"active\">" + topic.Title + "</span></div>\n<div class=\"post_body\">" + Escape(topic.Text) + "</div>\n</body></html>");
            }
            else
                rq.NotFound();
        }

        static void MyBBResults(Request rq, string id, int number)
        {
            rq.Html(ResultsPage(Results(id), number, 3, "<div class=\"pagination\">Strona {0} z {1}</div><div>Pokazano wyniki {2} do {3} z {4}</div>" + Next(id, number, 3),
                t => "<a href=\"showthread.php?tid=" + t.Id + "\">" + t.Title + "</a>"));
        }

        static void BurningBoard(Request rq)
        {
            Session session = rq.Session("wcf_cookieHash");
            if (rq.Query["form"] == "UserLogin")
                Login(rq, session, "loginUsername", "loginPassword");
            else if (rq.Query["form"] == "search" && session.User == null)
                rq.Html(LoginFirst);
            else if (rq.Query["form"] == "search")
            {
                int id = Search(rq["q"]);
                if (id == 0)
                    rq.Html(NothingFound);
                else
                    rq.Html(ResultsPage(Results(id.ToString()), 1, 20, "<div>Strona {0} z {1}</div><div>Wyświetlanie rezultatów {2}-{3} z {4}</div>",
                        t => "<a href=\"index.php?page=Thread&amp;postID=" + t.Id + "#post" + t.Id + "\">" + t.Title + "</a>"));
            }
            else if (rq.Query["page"] == "Thread" && Find(rq["postID"]) != null)
            {
                Topic topic = Find(rq["postID"]);
                StringBuilder html = new StringBuilder("<html><body>\n<ul class=\"breadCrumbs\"><li><a href=\"index.php\">P2M4U</a> &raquo;</li>");
                foreach (string level in topic.Path)
                    html.Append("<li><a href=\"index.php?page=Board\">" + level + "</a> &raquo;</li>");
                rq.Html(html.Append("</ul>\n<h2>" + topic.Title + "</h2>\n<div class=\"messageBody\">" + topic.Text.Replace("<", "&#60;").Replace(">", "&#62;") + "</div>\n</body></html>").ToString());
            }
            else
                rq.NotFound();
        }
    }

    /// <summary>
    /// Stand-in for the Invision Board forums uploadteam.org and uf.hostsol.pl: login by act=Login,
    /// search (uf.hostsol.pl answers it with a refresh to the results), later pages by search.php?page=&amp;searchid=,
    /// showtopic with its navstrip.
    /// </summary>
    class Invision
    {
        readonly string host, name;
        readonly int size;

        public Invision(string host, string name, int size)
        {
            this.host = host;
            this.name = name;
            this.size = size;
        }

        public void Serve(Request rq)
        {
            Session session = rq.Session("session_id");
            if (rq.Query["act"] == "Login")
                Forums.Login(rq, session, "UserName", "PassWord");
            else if (rq.Path.StartsWith("/search.html") || rq.Query["act"] == "Search" && rq.Query["CODE"] == "01")
            {
                int id = Forums.Search(rq["keywords"]);
                if (id == 0)
                    rq.Html(Forums.NothingFound);
                else if (host == "uf.hostsol.pl")
                    rq.Html("<html><head><meta http-equiv=\"refresh\" content=\"1; url=http://" + host + "/index.php?act=Search&amp;CODE=show&amp;searchid=" + id + "&amp;result_type=topics\"></head><body>Trwa wyszukiwanie...</body></html>");
                else
                    Results(rq, id.ToString(), 1);
            }
            else if (rq.Query["act"] == "Search")
                Results(rq, rq["searchid"], 1);
            else if (rq.Path == "/search.php")
                Results(rq, rq["searchid"], int.Parse(rq["page"]));
            else if (Forums.Find(rq.Query["showtopic"]) != null)
            {
                Topic topic = Forums.Find(rq.Query["showtopic"]);
                rq.Html("<html><body>\n<div id=\"navstrip\">" + Forums.Path(topic, name, "&nbsp;&gt;&nbsp;") + "</div>\n<div class=\"maintitle\">" + topic.Title
                    + "</div>\n<div class=\"postcolor\">" + Forums.Escape(topic.Text) + "</div>\n</body></html>");
            }
            else
                rq.NotFound();
        }

        void Results(Request rq, string id, int number)
        {
            rq.Html(Forums.ResultsPage(Forums.Results(id), number, size, "<div>Strona {0} z {1}</div><div>Pokazano wyniki {2} do {3} z {4}</div>" + Forums.Next(id, number, size),
                t => "<a href=\"index.php?showtopic=" + t.Id + "\">" + t.Title + "</a>"));
        }
    }

    /// <summary>
    /// Stand-in for the phpBB forums mail2you.pl (results as posts, paged by a "Dalej" link) and
    /// piramida.org.pl (login answered without a redirect-following client in mind, results as
    /// topics paged by start=, a topic's content shown after beermod.php).
    /// </summary>
    class PhpBB
    {
        readonly string host, name;
        readonly int size;

        public PhpBB(string host, string name, int size)
        {
            this.host = host;
            this.name = name;
            this.size = size;
        }

        public void Serve(Request rq)
        {
            Session session = rq.Session("phpbb2_sid");
            if (rq.Path == "/")
                rq.Html("<html><body>" + name + "</body></html>");
            else if (rq.Path == "/login.php")
            {
                if (Forums.Login(rq, session, "username", "password") && host == "piramida.org.pl")
                {
                    rq.SetCookie("phpbb2_data=" + session.User + "; path=/");
                    rq.Redirect("http://" + host + "/index.php?sid=" + session.Id);
                }
            }
            else if (rq.Path == "/search.php" && rq["search_keywords"] != "" && session.User == null)
                rq.Html(Forums.LoginFirst);
            else if (rq.Path == "/search.php" && rq["search_keywords"] != "")
            {
                int id = Forums.Search(rq["search_keywords"]);
                if (id == 0)
                    rq.Html(Forums.NothingFound);
                else
                    Results(rq, session, id.ToString(), 0);
            }
            else if (rq.Path == "/search.php")
                Results(rq, session, rq["search_id"], int.Parse(rq["start"]));
            else if (rq.Path == "/viewtopic.php" && Forums.Find(rq["t"]) != null)
                Topic(rq, Forums.Find(rq["t"]), false);
            else if (rq.Path == "/beermod.php" && rq["mode"] == "post_beer" && Forums.Find(rq["p"]) != null)
                Topic(rq, Forums.Find(rq["p"]), true);
            else
                rq.NotFound();
        }

        void Results(Request rq, Session session, string id, int start)
        {
            List<Topic> found = Forums.Results(id);
            int number = start / size + 1;
            int[] range = Forums.Page(found.Count, number, size);
            string header = "<span class=\"maintitle\">Znalezionych wyników: {4}</span>\n<span class=\"nav\">Strona <b>{0}</b> z <b>{1}</b></span>";
            string link = "<a href=\"search.php?search_id=" + id + "&amp;sid=" + session.Id + "&amp;start=";
            header += "\nIdź do strony ";
            // piramida links every page of its list, the current one too, so even one page carries search_id and sid
            for (int page = 1; page <= range[0]; page++)
                header += (page > 1 ? ", " : "") + (page == number && host != "piramida.org.pl" ? "<b>" + page + "</b>" : link + (page - 1) * size + "\">" + page + "</a>");
            if (number < range[0])
                header += "&nbsp;&nbsp;" + link + number * size + "\" title=\"Dalej\">Dalej</a>";
            if (host == "piramida.org.pl")
                rq.Html(Forums.ResultsPage(found, number, size, header, t => "<a href=\"viewtopic.php?t=" + t.Id + "&amp;highlight=\" class=\"topictitle\">" + t.Title + "</a>"));
            else
                rq.Html(Forums.ResultsPage(found, number, size, header, t => "<tr><td><img src=\"templates/subSilver/images/folder.gif\" /></td><td><span class=\"postdetails\">Forum:&nbsp;<b><a href=\"viewforum.php?f=1\" class=\"postdetails\">"
                    + t.Path[t.Path.Length - 1] + "</a></b>&nbsp;&nbsp;&nbsp;Temat:&nbsp;<a href=\"viewtopic.php?p=" + t.Id + "&amp;highlight=#" + t.Id + "\">" + t.Title
                    + "</a></span></td></tr><tr><td><span class=\"postbody\">" + Forums.Escape(t.Text) + "</span></td></tr>"));
        }

        void Topic(Request rq, Topic topic, bool beer)
        {
            rq.Html("<html><body>\n<span class=\"nav\">" + Forums.Path(topic, name, " &raquo; ").Replace("<a href=\"index.php\">", "<a href=\"index.php\" class=\"nav\">") + " &raquo; <a href=\"viewtopic.php?t=" + topic.Id + "\" class=\"nav\">" + topic.Title + "</a></span>\n"
                + "<span class=\"postbody\">" + (beer ? Forums.Escape(topic.Text) : "Postaw piwo, aby zobaczyć ukrytą treść.\n<a href=\"beermod.php?mode=post_beer&amp;p=" + topic.Id + "\">Postaw piwo</a>") + "</span>\n</body></html>");
        }
    }
}
