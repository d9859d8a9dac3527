/*
 * Logs in to a forum over HTTP, runs a keyword search, follows the results page and scans each
 * linked topic for marker strings, raising a found event per match. One HttpClient instance
 * carries every request from login to the last topic, and Clean is called at the end. Progress is
 * reported at 10 after login and 20 after the search, then climbs toward 100 across the topics.
 * Each hit carries the matched text, the topic URL and a breadcrumb path built from the topic
 * page's navigation strip.
 */
using System;
using ralrovan;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ralrovan.Search
{
    public class unlimitedfile : SearchEngine
    {
        public event SearchProgressHandler SearchProgressEvent;
        public void OnSearchProgress(SearchProgressEventArgs e)
        {
            // Raising is skipped when nobody has subscribed, so progress reports without listeners
            // are a no-op.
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
        public string Name
        {
            get { return this.m_name; }
        }

        public unlimitedfile()
        {
            m_name = "unlimitedfile.pl";
        }

        public void Search(string query, string login, string pass)
        {
            HttpClient http = new HttpClient();
            string html;
            string sUrl;
            MatchCollection mTopics;
            MatchCollection mCol;

            // LOGOWANIE
            Guid guid = Guid.NewGuid();
            // The session parameter is a fresh GUID with dashes removed (32 hex characters); the
            // login response body is not inspected.
            html = http.POSTResponse("http://uf.hostsol.pl/index.php?s=" + guid.ToString().Replace("-", "") + "&act=Login&CODE=01&CookieDate=1", "UserName=" + Tools.UrlEncode(login) + "&PassWord=" + Tools.UrlEncode(pass) + "&x=13&y=16");

            OnSearchProgress(new SearchProgressEventArgs(10));

            // Wysylamy zapytanie (szukamy)
            html = http.POSTResponse("http://uf.hostsol.pl/index.php?act=Search&CODE=01", "keywords=" + Tools.UrlEncode(query) + "&forums=all&x=0&y=0");
            // A fixed phrase in the response ends the search with a localized exception instead of
            // parsing further.
            if (html.Contains("nie znaleziono"))
                throw new Exception(Lang.GetValue("Search", "NothingFound"));

            // The results address is taken from a refresh-style "; url=..." attribute; with no
            // match the value is an empty string.
            sUrl = Regex.Match(html, "; url=(.*?)\"").Groups[1].Value;
            sUrl = sUrl.Replace("&amp;", "&");

            OnSearchProgress(new SearchProgressEventArgs(20));

            // Pobieramy strone zawierajaca wyniki
            html = http.GETResponse(sUrl);

            mTopics = Regex.Matches(html, @"index\.php\?showtopic=(\d+)", RegexOptions.IgnoreCase);

            // Sprawdzamy ile stron, ile wszystkich wynikow
            mCol = Regex.Matches(html, @"Strona (\d+) z (\d+)", RegexOptions.IgnoreCase);
            int nPages = 1;

            mCol = Regex.Matches(html, @"wyniki (\d+) do (\d+) z (\d+)", RegexOptions.IgnoreCase);
            int nCount;
            try
            {
                // Falls back to the number of topic links when the total is absent or not numeric,
                // since mCol[0] then throws.
                nCount = Convert.ToInt32(mCol[0].Groups[3].Value);
            }
            catch
            {
                nCount = mTopics.Count;
            }

            int nii = 0;
            for (ushort i = 1; i <= nPages; ++i)
            {
                string prevUrl = "";
                for (ushort ii = 0; ii < mTopics.Count; ++ii)
                {
                    // Maps processed topics onto 20 to 100; e.g. nCount 10 and nii 5 gives 5 * 80
                    // / 10 + 20 = 60.
                    int prog = (int)(nii * 80f / nCount + 20f);
                    OnSearchProgress(new SearchProgressEventArgs(prog));
                    // Only a link equal to the immediately preceding one is skipped, and skipped
                    // links do not advance nii.
                    if (mTopics[ii].Groups[1].Value == prevUrl)
                        continue;
                    prevUrl = mTopics[ii].Groups[1].Value;
                    html = http.GETResponse("http://uf.hostsol.pl/index.php?showtopic=" + mTopics[ii].Groups[1].Value);
                    string tHtml = html;
                    // Tags are stripped before &lt; and &gt; are decoded, so decoded angle
                    // brackets in post text survive the tag removal.
                    html = Regex.Replace(html, @"<(.|\n)*?>", string.Empty);
                    html = html.Replace("&lt;", "<");
                    html = html.Replace("&gt;", ">");
                    html = html.Replace("\t", "");
                    html = html.Replace("\r", "");
                    html = html.Replace("\n", "");
                    html = html.Replace("&#60;", "<");
                    html = html.Replace("&#62;", ">");

                    // Collects both marker forms from the flattened text; Groups[0] is the whole
                    // match whichever alternative hit.
                    mCol = Regex.Matches(html, @"(<<.*?>>)|(Ralrovan://\|.*?\|/)", RegexOptions.IgnoreCase);
                    for (ushort iii = 0; iii < mCol.Count; ++iii)
                    {
                        string result = mCol[iii].Groups[0].Value;

                        // Substring throws ArgumentOutOfRangeException if the page has no navstrip
                        // div, aborting the whole search.
                        string sFolders = tHtml.Substring(tHtml.IndexOf("<div id=\"navstrip\">"));
                        sFolders = sFolders.Remove(sFolders.IndexOf("</div>"));
                        string[] sfSplit = sFolders.Split(new string[] { "&nbsp;&gt;&nbsp;" }, StringSplitOptions.RemoveEmptyEntries);
                        sFolders = "";
                        // The first two breadcrumb entries are dropped, and entries holding a span
                        // element are left out.
                        for (int x = 2; x < sfSplit.Length; ++x)
                        {
                            if (!sfSplit[x].Contains("<span "))
                            {
                                sfSplit[x] = Regex.Replace(sfSplit[x], @"<(.|\n)*?>", string.Empty);
                                sfSplit[x] = sfSplit[x].Replace("\r", "");
                                sfSplit[x] = sfSplit[x].Replace("\n", "");
                                sfSplit[x] = sfSplit[x].Replace("\t", "");
                                sfSplit[x] = sfSplit[x].Replace("&#347;", "ś");
                                sfSplit[x] = sfSplit[x].Replace("&#263;", "ć");
                                // The dot in each pattern stands for one character of any kind, so
                                // a misencoded letter in these folder names is replaced with the
                                // correct spelling.
                                sfSplit[x] = Regex.Replace(sfSplit[x], @"Pe.ne", "Pełne");
                                sfSplit[x] = Regex.Replace(sfSplit[x], @"Kr.tkometra.owe", "Krótkometrażowe");
                                sfSplit[x] = Regex.Replace(sfSplit[x], @"Pe.nometra.owe", "Pełnometrażowe");
                                sfSplit[x] = Regex.Replace(sfSplit[x], @"Pojedy.cze", "Pojedyńcze");
                                sfSplit[x] = Regex.Replace(sfSplit[x], @"U.ytkowe", "Użytkowe");
                                sfSplit[x] = Regex.Replace(sfSplit[x], @"Pe.ne", "Pełne");
                                if (sfSplit[x].StartsWith(" "))
                                    sfSplit[x] = sfSplit[x].Substring(1);
                                // Joins the kept entries with " > "; an entry at index 2 never
                                // gets a leading separator.
                                if (x > 2)
                                    sFolders += " > ";
                                sFolders += sfSplit[x];
                            }
                        }
                        // Every match in the same topic carries that topic's URL and the same
                        // recomputed breadcrumb.
                        OnSearchFound(new SearchFoundEventArgs(result, "http://uf.hostsol.pl/index.php?showtopic=" + mTopics[ii].Groups[1].Value, sFolders));
                    }
                    ++nii;
                }
            }
            http.Clean();
        }
    }
}
