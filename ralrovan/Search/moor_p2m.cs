/*
 * Logs into a forum with the given credentials, runs a quick search for the query, then walks each
 * result page and each listed thread. For every text in a thread that matches a link pattern, it
 * raises a found event carrying the matched text, the thread address and the thread's breadcrumb
 * path. One HttpClient instance carries the login, token fetch, search and thread requests in that
 * order. Progress is reported as 10, 20 and 30 during setup, then rises toward 100 as threads are
 * scanned. Login failures and empty results are thrown as exceptions with localized messages.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ralrovan.Search
{
    public class moor_p2m:SearchEngine
    {
        public event SearchProgressHandler SearchProgressEvent;
        /// <summary>
        /// Raises SearchProgressEvent with this instance as sender, and does nothing when no
        /// handler is attached.
        /// </summary>
        public void OnSearchProgress(SearchProgressEventArgs e)
        {
            if (SearchProgressEvent != null)
                SearchProgressEvent(this,e);
        }
        public event SearchFoundHandler SearchFoundEvent;
        /// <summary>
        /// Raises SearchFoundEvent the same way, once for each matched link.
        /// </summary>
        public void OnSearchFound(SearchFoundEventArgs e)
        {
            if (SearchFoundEvent != null)
                SearchFoundEvent(this, e);
        }

        string m_name;
        public string Name
        {
            get { return m_name; }
        }
        public moor_p2m()
        {
            m_name = "moor-p2m.pl";
        }

        public void Search(string query, string login, string pass)
        {
            //logowanie się na forum
            HttpClient http = new HttpClient();
            string response;

            // The password is sent only as two MD5 hashes: one of the raw password and one of its
            // Tools.StrToEnt form. The plain password field is left empty.
            response = http.POSTResponse("http://moor-p2m.pl/login.php?do=login", "vb_login_username=" + Tools.UrlEncode(login) + "&cookieuser=0&vb_login_password=&s=&do=login&vb_login_md5password=" + Tools.MD5(pass) + "&vb_login_md5password_utf=" + Tools.MD5(Tools.StrToEnt(pass)));
            OnSearchProgress(new SearchProgressEventArgs(10));
            // Either error text on the login page stops the search before any other request is
            // made.
            if (response.Contains("invalid username"))
                throw new Exception(Lang.GetValue("Search", "BadUsernameOrPassword"));
            else if (Regex.IsMatch(response, "Z.a nazwa u.ytkownika lub has.o. Przekroczy.e. dopuszczaln. ilo.. z.ych logowa.! Prosimy odczeka. 15 min przed nast.pn. pr.b. Nie zapominaj o tym .e pole has.a rozpoznaje wielko.. liter") || response.Contains("taj moje logowanie"))
                throw new Exception(Lang.GetValue("Search", "MaxLoginTriesExceed"));

            response = http.GETResponse("http://moor-p2m.pl");
            // The security token read from the start page is required by the search POST below. If
            // no token is found, an empty value is sent.
            string securitytoken = Regex.Match(response, "name=\"securitytoken\" value=\"(.*?)\"").Groups[1].Value;

            response = http.POSTResponse("http://moor-p2m.pl/search.php?do=process", "do=process&quicksearch=1&childforums=1&exactname=1&s=&securitytoken=" + securitytoken + "&query=" + Tools.UrlEncode(query) + "&showposts=0");
            OnSearchProgress(new SearchProgressEventArgs(20));
            if (response.Contains("nie znaleziono"))
                throw new Exception(Lang.GetValue("Search", "NothingFound"));

            //find results by query
            string SearchId = "0";

            try
            {
                //Get Search Id
                SearchId = Regex.Match(response, "searchid=(\\d+)").Groups[1].Value;
            }
            catch (Exception ex)
            {
                throw new Exception(Lang.GetValue("Main", "Error") + ": " + ex.Message);
            }

            OnSearchProgress(new SearchProgressEventArgs(30));

            //Check how many topics and pages found
            MatchCollection MC_Topics;
            MatchCollection MC_Pages;
            MatchCollection MC_Foundall;

            MC_Topics = Regex.Matches(response, "showthread\\.php\\?t=(\\d+)", RegexOptions.IgnoreCase);
            MC_Pages = Regex.Matches(response, "Strona (\\d+) z (\\d+)", RegexOptions.IgnoreCase);

            int PagesCount;
            // Group 2 of the "Strona X z Y" text is the page total. With no match, indexing
            // MC_Pages[0] throws and the count falls back to one page.
            try { PagesCount = Convert.ToInt32(MC_Pages[0].Groups[2].Value); }
            catch { PagesCount = 1; }

            MC_Foundall = Regex.Matches(response, "wyniki (\\d+) do (\\d+) z (\\d+)", RegexOptions.IgnoreCase);
            int All = 0;
            // All is the divisor for progress. It comes from the total in the "wyniki a do b z c"
            // text, or else from the thread links counted on the first page.
            try { All = Convert.ToInt32(MC_Foundall[0].Groups[3].Value); }
            catch { All = MC_Topics.Count; }

            //Scan each page for links
            ushort i;
            int LinksScanned = 0;
            for (i = 1; i <= PagesCount; i++)
            {
                // Page 1 reuses the search response already in hand, so only later pages are
                // requested.
                if (i > 1)
                {
                    //Get next page
                    http.Clean();
                    response = http.GETResponse("http://moor-p2m.pl/search.php?page=" + i.ToString() + "&searchid=" + SearchId);
                    MC_Topics = Regex.Matches(response, "showthread\\.php\\?t=(\\d+)", RegexOptions.IgnoreCase);
                }

                //Scan topics
                string _prev_topicid = "";
                for (ushort i2 = 0; i2 < MC_Topics.Count; i2++)
                {
                    // Maps scanned threads onto the 30–100 range. For example, with All = 50 and
                    // 25 threads scanned, 25 * 70 / 50 + 30 = 65.
                    int percent = (int)(LinksScanned * 70f / All + 30f);
                    OnSearchProgress(new SearchProgressEventArgs(percent));
                    // A thread link repeated right after itself is skipped without counting toward
                    // LinksScanned. The tracker resets on each page, so only adjacent repeats are
                    // caught.
                    if (MC_Topics[i2].Groups[1].Value == _prev_topicid)
                        continue;
                    _prev_topicid = MC_Topics[i2].Groups[1].Value;

                    response = http.GETResponse("http://moor-p2m.pl/showthread.php?t=" + MC_Topics[i2].Groups[1].Value);
                    string response_orgi = response;

                    //Get topic content        
                    response = Regex.Replace(response, "<(.|\\n)*?>", string.Empty);
                    response = response.Replace("&lt;", "<");
                    response = response.Replace("&gt;", ">");
                    response = response.Replace("\t", "");
                    response = response.Replace("\r", "");
                    // Line breaks are removed so the lazy .*? patterns below can match text that
                    // originally spanned lines.
                    response = response.Replace("\n", "");

                    MC_Foundall = Regex.Matches(response, "(<<(a|d).*?>>)|(Ralrovan://\\|.*?\\|/)", RegexOptions.IgnoreCase);

                    ushort i3;
                    for (i3 = 0; i3 < MC_Foundall.Count; i3++)
                    {
                        //Returned data
                        string res = MC_Foundall[i3].Groups[0].Value;

                        //Get forum links path

                        string tmp = response_orgi.Substring(response_orgi.IndexOf("history.back(1); return false;"));
                        tmp = tmp.Remove(tmp.IndexOf("</tr>"));
                        string[] tmp2 = tmp.Split(new string[] { "&gt;" }, StringSplitOptions.RemoveEmptyEntries);
                        tmp = "";
                        for (int i4 = 1; i4 < tmp2.Length; i4++)
                        {
                            tmp2[i4] = Regex.Replace(tmp2[i4], "<(.|\\n)*?>", string.Empty);
                            tmp2[i4] = tmp2[i4].Replace("\r", "");
                            tmp2[i4] = tmp2[i4].Replace("\n", "");
                            tmp2[i4] = tmp2[i4].Replace("\t", "");
                            if (tmp2[i4].StartsWith(" "))
                                tmp2[i4] = tmp2[i4].Substring(1);

                            if (i4 > 1)
                                tmp += " > ";

                            tmp += tmp2[i4];
                        }
                        // Any character in the fifth position of this segment is rewritten to the
                        // accented form.
                        tmp = Regex.Replace(tmp, "NARZ.DZIA", "NARZĘDZIA");

                        //Raise SearchFoundEvent
                        OnSearchFound(new SearchFoundEventArgs(res, "http://moor-p2m.pl/showthread.php?t=" + MC_Topics[i2].Groups[1].Value, tmp));
                    }
                    LinksScanned++;
                }
            }
            http.Clean();
        }
    }
}
