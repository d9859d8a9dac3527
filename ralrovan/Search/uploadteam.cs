/*
 * Logs into uploadteam.org with the given credentials on one HttpClient, runs a keyword search
 * across all forums, then walks every result page and opens each listed topic. Each topic page is
 * stripped of markup and scanned for link-like patterns. Every match is raised through
 * SearchFoundEvent together with the topic URL and a breadcrumb path built from the page's
 * navigation strip. Progress goes out through SearchProgressEvent as 10, 20 and 30 for login and
 * search, then rises over the remaining 70 points by fetched topic count. A refused login or an
 * empty result throws an Exception with a message taken from Lang.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using ralrovan;

namespace ralrovan.Search
{
    public class uploadteam: SearchEngine
    {
        private string m_name;

        public event SearchProgressHandler SearchProgressEvent;

        /// <summary>
        /// Raises progress only when a handler is attached, passing this engine as the sender.
        /// </summary>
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

        public string Name
        {
            get { return m_name; }
        }

        public uploadteam()
        {
            this.m_name = "uploadteam.org";
        }
         
        /// <summary>
        /// Runs synchronously until all pages and topics are fetched, so handlers must be attached
        /// before the call.
        /// </summary>
        public void Search(string query, string login, string pass)
        {
            HttpClient http = new HttpClient();

            // The search and topic requests below reuse this client, so the login response must
            // come first on the same instance.
            string response = http.POSTResponse("http://uploadteam.org/index.php?act=Login&CODE=01", "referer=http%3A%2F%2Fuploadteam.org%2Findex.php%3F&UserName=" + Tools.UrlEncode(login) + "&PassWord=" + Tools.UrlEncode(pass) + "&CookieDate=1");
            OnSearchProgress(new SearchProgressEventArgs(10));
            if (response.Contains("invalid username"))
                throw new Exception(Lang.GetValue("Search", "BadUsernameOrPassword"));
            // Each check looks for text the site shows when a login is refused, and either one
            // aborts before any search is sent.
            if (Regex.IsMatch(response, "Z.a nazwa u.ytkownika lub has.o. Przekroczy.e. dopuszczaln. ilo.. z.ych logowa.! Prosimy odczeka. 15 min przed nast.pn. pr.b. Nie zapominaj o tym .e pole has.a rozpoznaje wielko.. liter") || response.Contains("taj moje logowanie"))
                throw new Exception(Lang.GetValue("Search", "MaxLoginTriesExceed"));
              

            response = http.POSTResponse("http://uploadteam.org/search.html&CODE=01", "forums=all&keywords=" + Tools.UrlEncode(query) + "&x=0&y=0");
            OnSearchProgress(new SearchProgressEventArgs(20));

            if (response.Contains("nie znaleziono"))
                throw new Exception(Lang.GetValue("Search", "NothingFound"));
            
            OnSearchProgress(new SearchProgressEventArgs(30));
            MatchCollection result_matches = Regex.Matches(response, @"index\.php\?showtopic=(\d+)", RegexOptions.IgnoreCase);
            // The searchid token names this result set so later pages can be requested by GET; if
            // it is absent, the value is empty.
            string searchid = Regex.Match(response, @"searchid=(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            MatchCollection mc = Regex.Matches(response, @"Strona (\d+) z (\d+)", RegexOptions.IgnoreCase);
            // When the page-counter text is missing, mc[0] throws and the catch falls back to a
            // single page.
            int pages = 0;
            try
            {
                pages = Convert.ToInt32(mc[0].Groups[2].Value);
            }
            catch
            {
                pages = 1;
            }

            mc = Regex.Matches(response, @"wyniki (\d+) do (\d+) z (\d+)", RegexOptions.IgnoreCase);
            
            // Total result count from the summary text; on failure it falls back to the number of
            // topic links on the first page, which can include repeats.
            int number_of_topics = 0;
            try
            {
                number_of_topics = Convert.ToInt32(mc[0].Groups[3].Value);
            }
            catch
            {
                number_of_topics = result_matches.Count;
            }

            int fetched_topic = 0;

            for (ushort pageiterator = 1; pageiterator <= pages; pageiterator++)
            {
                if (pageiterator > 1)
                {
                    http.Clean();
                    // Later pages are loaded with the stored searchid, and their links replace
                    // result_matches for the inner loop.
                    response = http.GETResponse("http://uploadteam.org/search.php?page=" + pageiterator.ToString() + "&searchid=" + searchid);
                    result_matches = Regex.Matches(response, @"index\.php\?showtopic=(\d+)", RegexOptions.IgnoreCase);
                }

                string lastid = "";
                for (ushort i = 0; i < result_matches.Count; i++)
                {
                    // Example: with 10 topics and 4 already fetched, 4 * 70 / 10 + 30 gives 58.
                    int prc = (int)((float)fetched_topic * 70 / number_of_topics + 30);
                    OnSearchProgress(new SearchProgressEventArgs(prc));
                    // Consecutive links to the same topic id are skipped, so a topic listed twice
                    // in a row is fetched once; repeats that are not adjacent are fetched again.
                    if (result_matches[i].Groups[1].Value != lastid)
                    {
                        lastid = result_matches[i].Groups[1].Value;
                        response = http.GETResponse("http://uploadteam.org/index.php?showtopic=" + result_matches[i].Groups[1].Value);
                        // Keeps the raw HTML for the breadcrumb, which depends on the markup that
                        // the next steps remove.
                        string topicshtml = response;
                        // Strips tags non-greedily, decodes &lt; and &gt;, and drops tabs and line
                        // breaks so that patterns spanning lines match in one string.
                        response = Regex.Replace(response, @"<(.|\n)*?>", string.Empty);
                        response = response.Replace("&lt;", "<");
                        response = response.Replace("&gt;", ">");
                        response = response.Replace("\t", "");
                        response = response.Replace("\r", "");
                        response = response.Replace("\n", "");

                        MatchCollection mc2 = Regex.Matches(response, @"(<<(a|d).*?>>)|(Ralrovan://\|.*?\|/)", RegexOptions.IgnoreCase);

                        for (ushort j = 0; j < mc2.Count; j++)
                        {
                            string filename = mc2[j].Groups[0].Value;
                            // Starts at the navstrip div, skips past the first link plus its
                            // 20-character separator, cuts at the closing div, then splits the
                            // rest into levels on &gt;.
                            string forum_str = topicshtml.Substring(topicshtml.IndexOf("<div id=\"navstrip\">"));
                            forum_str=forum_str.Substring(forum_str.IndexOf("</a>&nbsp;&gt;&nbsp;")+20);
                            forum_str = forum_str.Remove(forum_str.IndexOf("</div>")).Replace("&nbsp;", " ");
                            string[] array=forum_str.Split(new string[] { "&gt;" }, StringSplitOptions.RemoveEmptyEntries);
                            forum_str = "";
                            for(int k=0;k<array.Length;k++)
                            {
                                array[k] = Regex.Replace(array[k], @"<(.|\n)*?>", string.Empty);
                                array[k] = array[k].Replace("\r", "");
                                array[k] = array[k].Replace("\n", "");
                                array[k] = array[k].Replace("\t", "");
                                // Trims only one space from each end, so "  A " becomes " A".
                                if (array[k].StartsWith(" "))
                                    array[k] = array[k].Substring(1);
                                if (array[k].EndsWith(" "))
                                    array[k] = array[k].Remove(array[k].Length-1);
                                // Example: the levels "A" and "B" join as "A > B".
                                if (k > 0)
                                    forum_str += " > ";
                                forum_str += array[k];
                            }
                            // Replaces two forum-name spellings, where the dot stands for any
                            // character, with forms that contain Polish letters.
                            forum_str = Regex.Replace(forum_str, "U.ytkowe", "Użytkowe");
                            forum_str = Regex.Replace(forum_str, "Szko.a", "Szkoła");
                            OnSearchFound(new SearchFoundEventArgs(filename, "http://uploadteam.org/index.php?showtopic=" + result_matches[i].Groups[1].Value, forum_str));
                        }
                        // Counts only topics that were actually fetched, which drives the progress
                        // value above.
                        fetched_topic++;
                    }
                }
            }
            http.Clean();

        }
    }
}
