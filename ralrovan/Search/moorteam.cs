/*
 * Logs in to the moorteam.pl forum, runs a thread search for the query and walks every result
 * page. It opens each listed thread and reports each code it finds through SearchFoundEvent, along
 * with the thread link and a category path built from the page's navigation breadcrumb. Progress
 * goes out through SearchProgressEvent. One HttpClient is used for the login, the searches and the
 * thread fetches, in that order.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ralrovan;

namespace ralrovan.Search
{
    public class moorteam : SearchEngine
    {
        /// <summary>
        /// Percentages sent are 10 after login, 20 after the first search, then 20 to 100 while
        /// threads are read.
        /// </summary>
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

        private string m_name;
        public string Name { get { return this.m_name; } }

        public moorteam()
        {
            m_name = "moorteam.pl";
        }

        /// <summary>
        /// Runs synchronously. It throws if the first results page contains the no-results text.
        /// </summary>
        public void Search(string query, string login, string pass)
        {
            HttpClient client = new HttpClient();
            // A new dash-free GUID is sent as my_post_key on every call.
            string response = client.POSTResponse("http://www.moorteam.pl/member.php", "my_post_key=" + Guid.NewGuid().ToString().Replace("-", "") + "&action=do_login&url=%2Fsearch.php&username=" + Tools.UrlEncode(login) + "&password=" + Tools.UrlEncode(pass));

            this.OnSearchProgress(new SearchProgressEventArgs(10));

            response = client.POSTResponse("http://www.moorteam.pl/search.php", "action=do_search&keywords=" + Tools.UrlEncode(query) + "&postthread=1&author=&matchusername=1&forums%5B%5D=all&findthreadst=1&numreplies=&postdate=0&pddir=1&sortby=lastpost&sorder=desc&showresults=threads&submit=Szukaj");

            this.OnSearchProgress(new SearchProgressEventArgs(20));

            if (response.Contains("nie znaleziono"))
                throw new Exception(Lang.GetValue("Search", "NothingFound"));

            MatchCollection matches = Regex.Matches(response, @"showthread\.php\?tid=(\d+)", RegexOptions.IgnoreCase);
            // The searchid taken from the first results page is what requests pages two and
            // onward.
            string searchid = Regex.Match(response, @"searchid=(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            MatchCollection matches1 = Regex.Matches(response, @"Strona (\d+) z (\d+)", RegexOptions.IgnoreCase);

            // If the page-count text is missing, the index or conversion throws and the search
            // falls back to one page.
            int endPage = 0;
            try
            {
                endPage = Convert.ToInt32(matches1[0].Groups[2].Value);
            }
            catch
            {
                endPage = 1;
            }

            matches1 = Regex.Matches(response, @"wyniki (\d+) do (\d+) z (\d+)", RegexOptions.IgnoreCase);
            // The total comes from the third number of the results-range text, or else from the
            // number of thread links on the first page. It is the progress divisor.
            int all = 0;
            try
            {
                all = Convert.ToInt32(matches1[0].Groups[3].Value);
            }
            catch
            {
                all = matches.Count;
            }
            int parsed = 0;
            for (ushort o = 1; o <= endPage; o++)
            {
                // Page one reuses the links already parsed from the first search response.
                if (o > 1)
                {
                    client.Clean();
                    response = client.POSTResponse("http://moorteam.pl/search.php?page=" + o.ToString() + "&searchid=" + searchid, "searchid=" + searchid);
                    matches = Regex.Matches(response, @"showthread\.php\?tid=(\d+)", RegexOptions.IgnoreCase);
                }
                // lastId is reset on each page, so only adjacent repeats of the same tid are
                // skipped.
                string lastId = "";
                for (ushort i = 0; i < matches.Count; i++)
                {
                    // Maps progress onto 20 to 100, e.g. parsed 10 of all 40 gives 10*80/40+20 =
                    // 40.
                    int val = (int)((parsed * 80.0f) / all + 20.0f);
                    this.OnSearchProgress(new SearchProgressEventArgs(val));

                    if (matches[i].Groups[1].Value == lastId)
                        continue;

                    lastId = matches[i].Groups[1].Value;

                    response = client.GETResponse("http://moorteam.pl/showthread.php?tid=" + matches[i].Groups[1].Value);
                    // resp keeps the raw HTML for the breadcrumb. response is stripped of tags,
                    // has &lt; and &gt; decoded and loses tabs and line breaks, so a code broken
                    // across lines still matches.
                    string resp = response;
                    response = Regex.Replace(response, @"<(.|\n)*?>", string.Empty);
                    response = response.Replace("&lt;", "<");
                    response = response.Replace("&gt;", ">");
                    response = response.Replace("\t", "");
                    response = response.Replace("\r", "");
                    response = response.Replace("\n", "");

                    matches1 = Regex.Matches(response, @"(<<.*?>>)|(Ralrovan://\|.*?\|/)", RegexOptions.IgnoreCase);
                    for (ushort o1 = 0; o1 < matches1.Count; o1++)
                    {
                        string code = matches1[o1].Groups[0].Value;
                        string cat = resp.Substring(resp.IndexOf(@"<div class=""navigation"">"));
                        cat = cat.Remove(cat.IndexOf("</div>"));
                        // The breadcrumb is split on " / ", and element 0 and any piece containing
                        // "<span " are dropped. For example, pieces X / Y / Z give "Y > Z".
                        string[] cats = cat.Split(new string[] { " / " }, StringSplitOptions.RemoveEmptyEntries);
                        cat = "";
                        for (int i1 = 1; i1 < cats.Length; i1++)
                        {
                            if (!cats[i1].Contains("<span "))
                            {
                                cats[i1] = Regex.Replace(cats[i1], @"<(.|\n)*?>", string.Empty);
                                cats[i1] = cats[i1].Replace("\r", "");
                                cats[i1] = cats[i1].Replace("\n", "");
                                cats[i1] = cats[i1].Replace("\t", "");
                                if (cats[i1].StartsWith(" "))
                                    cats[i1] = cats[i1].Substring(1);
                                if (i1 > 1)
                                    cat += " > ";
                                cat += cats[i1];
                            }
                        }

                        this.OnSearchFound(new SearchFoundEventArgs(code, "http://moorteam.pl/showthread.php?tid=" + matches[i].Groups[1].Value, cat));
                    }
                    // Counts every opened thread, with or without codes. Skipped repeats are not
                    // counted.
                    parsed++;
                }
            }
            client.Clean();
        }
    }
}
