using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ralrovan.Search
{
    public class UfsForumSearchEngine : SearchEngine
    {
        /// <summary>
        /// Set only by the constructor and exposed through Name.
        /// </summary>
        private string m_name;

        public event SearchProgressHandler SearchProgressEvent;
        /// <summary>
        /// With no subscriber the event is simply not raised.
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

        public UfsForumSearchEngine()
        {
            this.m_name = "ufs.pl";
        }

        /// <summary>
        /// Runs synchronously: progress goes 10, 20 and 30, then climbs toward 100 as threads are
        /// processed.
        /// </summary>
        public void Search(string query, string login, string pass)
        {
            HttpClient http = new HttpClient();
            string result, searchId;
            int i;

            // The password field is sent empty; the password goes only as MD5 hashes, once raw and
            // once after Tools.StrToEnt.
            result = http.POSTResponse("http://ufs.pl/forum/login.php?do=login", "vb_login_username=" + Tools.UrlEncode(login) + "&cookieuser=0&vb_login_password=&s=&do=login&vb_login_md5password=" + Tools.MD5(pass) + "&vb_login_md5password_utf=" + Tools.MD5(Tools.StrToEnt(pass)));

            OnSearchProgress(new SearchProgressEventArgs(10));

            if (result.Contains("invalid username"))
                throw new Exception(Lang.GetValue("Search", "BadUsernameOrPassword"));

            // The dots in this pattern match any character, so the message matches whatever
            // encoding its accented letters arrive in; any of the three texts throws
            // MaxLoginTriesExceed.
            if (Regex.IsMatch(result, "Z.a nazwa u.ytkownika lub has.o. Przekroczy.e. dopuszczaln. ilo.. z.ych logowa.! Prosimy odczeka. 15 min przed nast.pn. pr.b. Nie zapominaj o tym .e pole has.a rozpoznaje wielko.. liter")
                || result.Contains("taj moje logowanie") || result.Contains("taj Logowanie"))
                throw new Exception(Lang.GetValue("Search", "MaxLoginTriesExceed"));

            /// Saving cookies
            for (i = 0; i < http.myResponse.Cookies.Count; i++)
                http.cookies.Add(new Uri("http://ufs.pl/"), new System.Net.Cookie(http.myResponse.Cookies[i].Name, http.myResponse.Cookies[i].Value));

            ///Searching
            result = http.GETResponse(Regex.Match(result, "href=\"(http://ufs\\.pl/forum/index\\.php\\?s=.*?)\"").Groups[1].Value);

            // The search POST below needs this token from the index page.
            string securitytoken = Regex.Match(result, "SECURITYTOKEN = \"(.*?)\"").Groups[1].Value;

            result = http.POSTResponse("http://ufs.pl/forum/search.php?do=process", "do=process&quicksearch=1&childforums=1&exactname=1&s=&securitytoken=" + securitytoken + "&query=" + Tools.UrlEncode(query) + "&showposts=0");
            OnSearchProgress(new SearchProgressEventArgs(20));

            if (result.Contains("nie znaleziono"))
                throw new Exception(Lang.GetValue("Search", "NothingFound"));

            // The search id lets pages 2 and up be requested from the same result set.
            searchId = "0";
            try { searchId = Regex.Match(result, "searchid=(\\d+)&").Groups[1].Value; }
            catch { }

            OnSearchProgress(new SearchProgressEventArgs(30));

            MatchCollection itemMCol_t = Regex.Matches(result, "showthread\\.php\\?t=(\\d+)", RegexOptions.IgnoreCase);
            MatchCollection pagesMCol = Regex.Matches(result, "Strona (\\d+) z (\\d+)", RegexOptions.IgnoreCase);

            int available_pages;

            // The page count is Y in "Strona X z Y"; with no match the index throws and one page
            // is assumed.
            try { available_pages = Convert.ToInt32(pagesMCol[0].Groups[2].Value); }
            catch { available_pages = 1; }

            pagesMCol = Regex.Matches(result, "wyniki (\\d+) do (\\d+) z (\\d+)", RegexOptions.IgnoreCase);

            // For "wyniki 1 do 25 z 60", perPage is "25" and resultsCount is 60; pp is posted on
            // later pages so their size matches.
            string perPage = pagesMCol.Count > 0 ? pagesMCol[0].Groups[2].Value : "";

            int resultsCount = 0;

            // With no match the count falls back to the thread links on the first page; it only
            // scales progress.
            try { resultsCount = Convert.ToInt32(pagesMCol[0].Groups[3].Value); }
            catch { resultsCount = itemMCol_t.Count; }

            int actual = 0;

            for (ushort ii = 1; ii <= available_pages; ii++)
            {
                if (ii > 1)
                {
                    http.Clean();

                    // Later pages are requested by page number and search id rather than by
                    // repeating the query.
                    result = http.POSTResponse("http://ufs.pl/forum/search.php?page=" + ii + "&searchid=" + searchId,
                                "pp=" + perPage);
                    itemMCol_t = Regex.Matches(result, "showthread.php\\?t=(\\d+)", RegexOptions.IgnoreCase);
                }


                // Reset on each page, so only back-to-back repeats of one thread id on a page are
                // skipped.
                string prev_id = "";
                for (ushort i2 = 0; i2 < itemMCol_t.Count; i2++)
                {
                    // Maps processed threads onto 30 to 100: with resultsCount 60 and actual 15,
                    // 15 * 70 / 60 + 30 = 47.5, cast to 47.
                    int progress = (int)((actual) * 70.0f / resultsCount + 30);
                    OnSearchProgress(new SearchProgressEventArgs(progress));

                    // Skipped threads, like those without markers, do not advance actual.
                    if (itemMCol_t[i2].Groups[1].Value == prev_id) continue;
                    prev_id = itemMCol_t[i2].Groups[1].Value;
                    result = http.GETResponse("http://ufs.pl/forum/showthread.php?t=" + itemMCol_t[i2].Groups[1].Value);
                    
                    // The raw thread HTML is kept for the category path, since result is replaced
                    // or stripped below.
                    string result_org = result;
                    
                    // Maybe user didn't thanks
                    if (result.Contains("You will have to click 'thank you' to see hidden content"))
                    {
                        // The thanks link's &amp; is decoded before the request, and the markers
                        // are then read from that response.
                        string post_id = Regex.Match(result, "href=\"(post_thanks\\.php\\?do=post_thanks_add&amp;p=\\d+)\"").Groups[1].Value.Replace("&amp;", "&");
                        result = http.GETResponse("http://ufs.pl/forum/" + post_id);
                    }
                    else
                        if (!result.Contains("<<") && !result.Contains(">>") && !result.ToLower().Contains("ralrovan://") && !result.Contains("&lt;&lt;") && !result.Contains("&gt;&gt;"))
                            continue;

                    

                    // Tags are removed, angle-bracket entities decoded and line breaks and tabs
                    // dropped, so a marker spread over lines matches as one string.
                    result = Regex.Replace(result, "<(.|\\n)*?>", string.Empty);
                    result = result.Replace("&lt;", "<");
                    result = result.Replace("&gt;", ">");
                    result = result.Replace("\t", "");
                    result = result.Replace("\r", "");
                    result = result.Replace("\n", "");
                    pagesMCol = Regex.Matches(result, "(<<.*?>>)|(Ralrovan://\\|.*?\\|/)", RegexOptions.IgnoreCase);
                    for (ushort i3 = 0; i3 < pagesMCol.Count; i3++)
                    {
                        string link = pagesMCol[i3].Groups[0].Value;
                        string lnk;
                        string[] tmp;
                        int i4;

                        /// Categories
                        lnk = result_org.Substring(result_org.IndexOf("history.back(1); return false;"));
                        // The path is the text after "history.back(1); return false;" up to the
                        // next "</tr>", split on "&gt;"; it is rebuilt for every marker of the
                        // thread.
                        lnk = lnk.Remove(lnk.IndexOf("</tr>"));
                        tmp = lnk.Split(new string[] { "&gt;" }, StringSplitOptions.RemoveEmptyEntries);

                        lnk = "";

                        // The first two pieces are skipped, so pieces [a, b, "C", "D"] give "C >
                        // D".
                        for (i4 = 2; i4 < tmp.Length; i4++)
                        {
                            tmp[i4] = Regex.Replace(tmp[i4], "<(.|\\n)*?>", string.Empty);
                            tmp[i4] = tmp[i4].Replace("\r", "");
                            tmp[i4] = tmp[i4].Replace("\n", "");
                            tmp[i4] = tmp[i4].Replace("\t", "");
                            // These patterns' dots accept any character, so category names come
                            // out with their Polish letters whatever encoding the page used.
                            tmp[i4] = Regex.Replace(tmp[i4], "Jako..", "Jakość");
                            tmp[i4] = Regex.Replace(tmp[i4], "Pe.ne", "Pełne");
                            tmp[i4] = Regex.Replace(tmp[i4], "Kr.tkometra.owe", "Krótkometrażowe");
                            tmp[i4] = Regex.Replace(tmp[i4], "Pe.nometra.owe", "Pełnometrażowe");
                            tmp[i4] = Regex.Replace(tmp[i4], "Pojedy.cze", "Pojedyńcze");
                            tmp[i4] = Regex.Replace(tmp[i4], "U.ytkowe", "Użytkowe");
                            tmp[i4] = Regex.Replace(tmp[i4], "Pe.ne", "Pełne");
                            tmp[i4] = tmp[i4].Replace("&amp;", "&");
                            if (tmp[i4].StartsWith(" ")) tmp[i4] = tmp[i4].Substring(1);
                            if (i4 > 2) lnk += " > ";
                            lnk += tmp[i4];
                        }
                        // One event per marker: marker text, thread URL and category path.
                        OnSearchFound(new SearchFoundEventArgs(link, "http://ufs.pl/forum/showthread.php?t=" + itemMCol_t[i2].Groups[1].Value, lnk));
                    }

                    actual++;
                }
            }

            http.Clean();
        }
    }
}
