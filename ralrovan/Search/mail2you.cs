/*
 * Logs into the mail2you.pl forum with the given login and password, runs a keyword search, and
 * walks the result pages one by one. A single HttpClient carries cookies through the whole
 * sequence, so the first GET, the login POST and the search POST must run in that order. Progress
 * goes out through SearchProgressEvent, rising from 10 to 100. Each marker found in a result block
 * is raised through SearchFoundEvent with its topic link and forum category.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ralrovan.Search
{
    public class mail2you : SearchEngine
    {
        #region Zmienne prywatne
        private string m_name;
        #endregion

        #region Wydarzenia
        public event SearchProgressHandler SearchProgressEvent;
        public void OnSearchProgress(SearchProgressEventArgs e)
        {
            if (SearchProgressEvent != null)
                SearchProgressEvent(this, e);
        }

        public event SearchFoundHandler SearchFoundEvent;
        public void OnSearchFound(SearchFoundEventArgs e)
        {
            if (SearchFoundEvent != null)
                SearchFoundEvent(this, e);
        }
        #endregion

        public string Name
        {
            get
            {
                return m_name;
            }
        }

        public mail2you()
        {
            m_name = "mail2you.pl";
        }

        public void Search(string query, string login, string pass)
        {
            HttpClient http = new HttpClient();

            string html = http.GETResponse("http://www.mail2you.pl/");

            // Copies the cookies from the first response into the client's cookie container, so
            // the login POST carries that session.
            for (int i = 0; i < http.myResponse.Cookies.Count; i++)
            {
                http.cookies.Add(new Uri("http://www.mail2you.pl/"), new Cookie(http.myResponse.Cookies[i].Name, http.myResponse.Cookies[i].Value));
            }

            html = http.POSTResponse("http://www.mail2you.pl/login.php", "username=" + Tools.UrlEncode(login) + "&password=" + Tools.UrlEncode(pass) + "&login=");
            OnSearchProgress(new SearchProgressEventArgs(10));
            html = http.POSTResponse("http://www.mail2you.pl/search.php?stype=f", "search_keywords=" + Tools.UrlEncode(query));
            MatchCollection matches;
            matches = Regex.Matches(html, @"Strona <b>(\d+)</b> z <b>(\d+)", RegexOptions.IgnoreCase);

            int stronmax;
            try
            {
                // The second capture is the total page count; if the pattern is absent, matches[0]
                // throws and the search falls back to one page.
                stronmax = Convert.ToInt32(matches[0].Groups[2].Value);
            }
            catch
            {
                stronmax = 1;
            }
            matches = Regex.Matches(html, @"Znalezionych wynik.w: (\d+)</span>", RegexOptions.IgnoreCase);
            int max_results;
            try
            {
                max_results = Convert.ToInt32(matches[0].Groups[1].Value);
            }
            catch
            {
                max_results = 0;
            }

            OnSearchProgress(new SearchProgressEventArgs(20));
            for (int strona = 1; strona <= stronmax; strona++)
            {
                // Page 1 is the search response already in html; each later page is fetched from
                // the next-page link found in the previous page's html.
                if (strona > 1)
                {

                    string next = Regex.Match(html, @"href=""(.*?)"" title=""Dalej""").Groups[1].Value;
                    // The lazy capture can begin at an earlier href, so only the text after the
                    // last href=" (6 characters) is kept.
                    next = next.Substring(next.LastIndexOf("href=\"") + 6);
                    //nowy link
                    html = http.GETResponse("http://www.mail2you.pl/" + next.Replace("&amp;", "&"));
                }
                // With stronmax 4, page 1 reports 1*80/4+20 = 40 and page 4 reports 100.
                OnSearchProgress(new SearchProgressEventArgs((int)(strona * 80.0f / stronmax + 20f)));
                // Results are split on the folder icon, so index 0 is the page header and the loop
                // starts at 1.
                string[] lines = html.Split(new string[] { "folder.gif" }, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 1; i < lines.Length; i++)
                {
                    // Keeps the raw HTML for the category and link, while lines[i] is reduced to
                    // plain text.
                    string line = lines[i];
                    lines[i] = Regex.Replace(lines[i], @"<(.|\n)*?>", string.Empty);
                    lines[i] = lines[i].Replace("&lt;", "<");
                    lines[i] = lines[i].Replace("&gt;", ">");
                    lines[i] = lines[i].Replace("\t", "");
                    lines[i] = lines[i].Replace("\r", "");
                    lines[i] = lines[i].Replace("\n", "");
                    // Entities are decoded first, so escaped angle brackets in a post still match
                    // the <<...>> form.
                    matches = Regex.Matches(lines[i], @"(<<.*?>>)|(Ralrovan://\|.*?\|/)", RegexOptions.IgnoreCase);
                    for (ushort j = 0; j < matches.Count; j++)
                    {
                        string find = matches[j].Groups[0].Value;
                        // 12 is the length of "Forum:&nbsp;"; the category is the tag-stripped
                        // text from there to the first </a>.
                        string category = line.Substring(line.IndexOf("Forum:&nbsp;") + 12);
                        category = category.Remove(category.IndexOf("</a>"));
                        category = Regex.Replace(category, @"<(.|\n)*?>", string.Empty);
                        category = category.Replace("\r", "");
                        category = category.Replace("\n", "");
                        category = category.Replace("\t", "");
                        // Uses the first viewtopic.php?p=N followed by &; if none is found, the
                        // link is the bare site root.
                        OnSearchFound(new SearchFoundEventArgs(find, "http://www.mail2you.pl/" + Regex.Match(line, @"(viewtopic\.php\?p=\d+)&").Groups[1].Value, category));
                    }
                }
            }
            http.Clean();
        }

    }
}
