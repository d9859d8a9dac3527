/*
 * Searches a vBulletin-style forum on fuzja.com by logging in, running a quick search and then
 * visiting each thread it finds. For each thread it fetches the page, requests the thanks link
 * found on it, fetches the page again, strips the markup and reports every marker that matches the
 * pattern, together with a breadcrumb path. SearchProgressEvent reports 10 after the login, 20
 * after the search and 30 after the first result page, then rises toward 100 as threads are
 * processed. One HttpClient instance carries every request in the sequence.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ralrovan;

namespace ralrovan.Search
{
    public class fuzja : SearchEngine
    {
        public event SearchProgressHandler SearchProgressEvent;
        /// <summary>
        /// Raises the event only when a handler is attached, because invoking an event with no
        /// subscribers would throw.
        /// </summary>
        public void OnSearchProgress(SearchProgressEventArgs e)
        {
            if (SearchProgressEvent != null)
            {
                SearchProgressEvent(this, e);
            }
        }

        public event SearchFoundHandler SearchFoundEvent;
        public void OnSearchFound(SearchFoundEventArgs e)
        {
            if (SearchFoundEvent != null)
            {
                SearchFoundEvent(this, e);
            }
        }

        private string m_name;
        public string Name
        {
            get
            {
                return m_name;
            }
        }

        public fuzja()
            : base()
        {
            m_name = "fuzja.com";
        }

        public void Search(string query, string login, string pass)
        {
            HttpClient client = new HttpClient();

            // The plain password field is left empty, and the password is sent only as two MD5
            // hashes, one of it as given and one after StrToEnt.
            string response = client.POSTResponse("http://fuzja.com/forum/login.php?do=login", "vb_login_username=" + Tools.UrlEncode(login) + "&cookieuser=0&vb_login_password=&s=&do=login&vb_login_md5password=" + Tools.MD5(pass) + "&vb_login_md5password_utf=" + Tools.MD5(Tools.StrToEnt(pass)));
            OnSearchProgress(new SearchProgressEventArgs(10));

            // Login failure is detected only from the page text; any other response is treated as
            // a successful login.
            if (response.Contains("invalid username"))
            {
                throw new Exception(Lang.GetValue("Search", "BadUsernameOrPassword"));
            }

            // The dots in this pattern match any single character, so accented letters match
            // however they are encoded.
            if (Regex.IsMatch(response, "Z.a nazwa u.ytkownika lub has.o. Przekroczy.e. dopuszczaln. ilo.. z.ych logowa.! Prosimy odczeka. 15 min przed nast.pn. pr.b. Nie zapominaj o tym .e pole has.a rozpoznaje wielko.. liter") || (response.Contains("taj moje logowanie")))
            {
                throw new Exception(Lang.GetValue("Search", "MaxLoginTriesExceed"));
            }

            response = client.POSTResponse("http://fuzja.com/forum/search.php?do=process", @"do=process&quicksearch=1&childforums=1&exactname=1&s=&query=" + Tools.UrlEncode(query) + "&showposts=0");
            OnSearchProgress(new SearchProgressEventArgs(20));

            if (response.Contains("nie znaleziono"))
            {
                throw new Exception(Lang.GetValue("Search", "NothingFound"));
            }

            string searchId = "0";

            try
            {
                // Regex.Match does not throw when nothing matches, so a missing searchid gives an
                // empty string rather than reaching the catch.
                searchId = Regex.Match(response, @"searchid=(\d+)").Groups[1].Value;
            }
            catch(Exception e)
            {
                throw new Exception(Lang.GetValue("Main", "Error") + ": " + e.Message);
            }

            response = client.POSTResponse("http://fuzja.com/forum/search.php?searchid=" + searchId, @"searchid=" + searchId);
            OnSearchProgress(new SearchProgressEventArgs(30));            

            // Threads on the first result page are matched as .html links, while later pages are
            // matched with the showthread pattern.
            MatchCollection collection = Regex.Matches(response, @"href=""(.*?/\d+-.*?\.html)\?highlight=.*?""", RegexOptions.IgnoreCase);
            MatchCollection collection2 = Regex.Matches(response, @"Strona (\d+) z (\d+)", RegexOptions.IgnoreCase);

            int pages;
            try
            {
                // The second group holds the total page count; when there is no such text,
                // indexing the empty collection throws and a single page is assumed.
                pages = Convert.ToInt32(collection2[0].Groups[2].Value);                
            }
            catch
            {
                pages = 1;
            }

            collection2 = Regex.Matches(response, @"wyniki (\d+) do (\d+) z (\d+)", RegexOptions.IgnoreCase);

            int totalResults = 0;
            try
            {
                totalResults = Convert.ToInt32(collection2[0].Groups[3].Value);
            }
            catch
            {
                // When no total is shown, the link count of the first page stands in, so the
                // divisor used for progress is never zero while links exist.
                totalResults = collection.Count;
            }

            int processed = 0;

            // Page 1 reuses the response that was already fetched; only later pages are requested
            // here.
            for (ushort i = 1; i <= pages; i++)
            {
                if (i > 1)
                {
                    client.Clean();
                   
                    response = client.POSTResponse("http://fuzja.com/forum/search.php?page=" + i.ToString() + "&searchid=" + searchId, @"searchid=" + searchId);

                    collection = Regex.Matches(response, @"(showthread\.php\?t=\d+)", RegexOptions.IgnoreCase);
                }
                
                string id = "";

                for (ushort z = 0; z < collection.Count; z++)
                {
                    // Maps the processed threads onto the range 30–100; with 5 of 20 processed,
                    // 5*70/20+30 = 47.5, which truncates to 47.
                    int progress = (int)(processed * 70f / totalResults + 30f);
                    OnSearchProgress(new SearchProgressEventArgs(progress));

                    // Only repeats of the immediately preceding link are skipped; the same link
                    // appearing again later is fetched again.
                    if (collection[z].Groups[1].Value != id)
                    {
                        id = collection[z].Groups[1].Value;

                        response = client.GETResponse("http://fuzja.com/forum/" + collection[z].Groups[1].Value);

                        // Keeps the raw HTML, because the breadcrumb below needs the tags and the
                        // &gt; separators that are stripped later.
                        string content = response;

                        string tmpUrl = Regex.Match(response, @"href=""(.*?thx\.php\?thanks_mode=add&amp;postid=\d+)""").Groups[1].Value.Replace(@"&amp;", "&");

                        response = client.GETResponse(tmpUrl);

                        // The thread is fetched again after the thanks request, and only this
                        // second copy is searched for markers.
                        response = client.GETResponse("http://fuzja.com/forum/" + collection[z].Groups[1].Value);

                        response = Regex.Replace(response, @"<(.|\n)*?>", string.Empty);

                        // Unescaping after the tags are stripped turns markers written as
                        // &lt;&lt;…&gt;&gt; into <<…>> so that they match below.
                        response = response.Replace(@"&lt;", @"<");
                        response = response.Replace(@"&gt;", @">");
                        response = response.Replace("\t", "");
                        response = response.Replace("\r", "");
                        response = response.Replace("\n", "");

                        collection2 = Regex.Matches(response, @"(<<.*?>>)|(Ralrovan://\|.*?\|/)", RegexOptions.IgnoreCase);

                        for (ushort u = 0; u < collection2.Count; u++)
                        {
                            string found = collection2[u].Groups[0].Value;

                            // Takes the raw page from history.back(1) up to the first </tr> and
                            // splits it on &gt;; pieces from index 2 on are joined, so
                            // ["a","b","Forum","Sub"] becomes "Forum > Sub".
                            string path = content.Substring(content.IndexOf("history.back(1)"));

                            path = path.Remove(path.IndexOf("</tr>"));

                            string[] parts = path.Split(new string[] { @"&gt;" }, StringSplitOptions.RemoveEmptyEntries);

                            path = "";

                            for (int v = 2; v < parts.Length; v++)
                            {
                                parts[v] = Regex.Replace(parts[v], @"<(.|\n)*?>", string.Empty);
                                
                                parts[v] = parts[v].Replace("\r", "");
                                parts[v] = parts[v].Replace("\n", "");
                                parts[v] = parts[v].Replace("\t", "");
                                if (parts[v].StartsWith(" "))
                                {
                                    parts[v] = parts[v].Substring(1);
                                }
                                if (v > 2)
                                {
                                    path += " > ";
                                }

                                path += parts[v];
                            }

                            OnSearchFound(new SearchFoundEventArgs(found, "http://fuzja.com/forum/" + collection[z].Groups[1].Value, path));
                        }

                        // Counts threads rather than markers, matching the thread-based total used
                        // for progress.
                        processed++;
                    }
                }
            }

            client.Clean();            
        }
    }
}
