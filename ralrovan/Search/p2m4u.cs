/*
 * Logs into the p2m4u.pl forum with the given login and password, runs a post search on the same
 * HttpClient instance, then downloads each matched thread and reports every link token found in
 * its text. Each hit goes to SearchFoundEvent listeners with the thread URL and a category path
 * built from the page's breadcrumb list. SearchProgressEvent reports 10 after login, 20 after the
 * search, then a value scaled from 20 to 100 by the number of threads fetched. Search runs
 * synchronously and raises both events on the caller's thread.
 */
using System;
using System.Text.RegularExpressions;

namespace ralrovan.Search
{
    public class p2m4u : SearchEngine
    {
        public event SearchProgressHandler SearchProgressEvent;

        public void OnSearchProgress(SearchProgressEventArgs e)
        {
            if (SearchProgressEvent != null) SearchProgressEvent(this, e);
        }

        public event SearchFoundHandler SearchFoundEvent;

        public void OnSearchFound(SearchFoundEventArgs e)
        {
            if (SearchFoundEvent != null) SearchFoundEvent(this, e);
        }

        private string m_name;

        public string Name
        {
            get { return m_name; }
        }

        public p2m4u()
        {
            m_name = "p2m4u.pl";
        }

        public void Search(string query, string login, string pass)
        {
            HttpClient cl = new HttpClient();
            // The response is not inspected; the client instance is reused for every later
            // request.
            string r = cl.POSTResponse("http://p2m4u.pl/index.php?form=UserLogin", "loginUsername=" + Tools.UrlEncode(login) + "&loginPassword=" + Tools.UrlEncode(pass) + "&url=%2Findex.php&s=" + Guid.NewGuid().ToString().Replace("-", "") + "&x=14&y=12&useCookies=1");

            OnSearchProgress(new SearchProgressEventArgs(10));

            r = cl.POSTResponse("http://p2m4u.pl/index.php?form=search", "q=" + Tools.UrlEncode(query) + "&x=5&y=7&types%5B%5D=post");
            // A reply containing this marker means no results, so the method ends with a localized
            // NothingFound exception.
            if (r.Contains("nie znaleziono")) throw new Exception(Lang.GetValue("Search", "NothingFound"));

            OnSearchProgress(new SearchProgressEventArgs(20));

            // Post IDs are collected in page order and may repeat when several links point to the
            // same post.
            MatchCollection m = Regex.Matches(r, @"index\.php\?page=Thread&amp;postID=(\d+)", RegexOptions.IgnoreCase);
            MatchCollection p = Regex.Matches(r, @"Strona (\d+) z (\d+)", RegexOptions.IgnoreCase);

            int pages = 1;

            p = Regex.Matches(r, @"rezultatów (\d+)-(\d+) z (\d+)", RegexOptions.IgnoreCase);
            int count = 0;
            try
            {
                // The total comes from the third group of the result range text; if that text is
                // absent, p[0] throws and the catch uses the number of post links instead.
                count = Convert.ToInt32(p[0].Groups[3].Value);
            }
            catch
            {
                count = m.Count;
            }

            int fetched = 0;

            for (ushort i = 1; i <= pages; i++)
            {
                string lastID = "";
                // Progress example: count 40 and fetched 10 give 10 / 0.5 + 20 = 40. A post ID
                // equal to the previous one is skipped, so only adjacent repeats are filtered.
                for (ushort j = 0; j < m.Count; j++) { int val = (int)(fetched / ((float)count / 80) + 20); OnSearchProgress(new SearchProgressEventArgs(val)); if (m[j].Groups[1].Value != lastID)
                {
                    lastID = m[j].Groups[1].Value;
                    r = cl.GETResponse("http://p2m4u.pl/index.php?page=Thread&postID="+m[j].Groups[1].Value);
                    string page = r;

                    // Tags are stripped before the entities are decoded, so escaped angle brackets
                    // in the post text survive as literal text.
                    r = Regex.Replace(r, @"<(.|\n)*?>", string.Empty);

                    r = r.Replace("&lt;", "<");
                    r = r.Replace("&gt;", ">");
                    r = r.Replace("\t", "");
                    r = r.Replace("\r", "");
                    r = r.Replace("\n", "");
                    r = r.Replace("&#60;", "<");
                    r = r.Replace("&#62;", ">");
                    
                    p = Regex.Matches(r, @"(<<.*?>>)|(Ralrovan://\|.*?\|/)", RegexOptions.IgnoreCase);

                    for (ushort x = 0; x < p.Count; x++)
                    {
                        string fileTag = p[x].Groups[0].Value;
                        // The breadcrumb is read from the raw HTML kept in page, since r has lost
                        // its tags.
                        string categories = page.Substring(page.IndexOf(@"<ul class=""breadCrumbs"">"));
                        categories = categories.Remove(categories.IndexOf(@"</ul>"));

                        string[] cats = categories.Split(new string[] { @"&raquo;" }, StringSplitOptions.RemoveEmptyEntries);
                        categories = "";
                        // Starting at index 2 drops the first two breadcrumb entries; entries
                        // containing a span element are also left out.
                        for (int z = 2; z < cats.Length; z++)
                        {
                            if (!cats[z].Contains(@"<span "))
                            {
                                cats[z] = Regex.Replace(cats[z], @"<(.|\n)*?>", string.Empty);
                                cats[z] = cats[z].Replace("\r", "");
                                cats[z] = cats[z].Replace("\n", "");
                                cats[z] = cats[z].Replace("\t", "");
                                cats[z] = cats[z].Replace("&#347;", "ś");
                                cats[z] = cats[z].Replace("&#263;", "ć");
                                // The dot matches whatever single character stands in for the
                                // accented letter, so "Pe?ne" becomes "Pełne".
                                cats[z] = Regex.Replace(cats[z], "Pe.ne", "Pełne");
                                cats[z] = Regex.Replace(cats[z], "Kr.tkometra.owe", "Krótkometrażowe");
                                cats[z] = Regex.Replace(cats[z], "Pe.nometra.owe", "Pełnometrażowe");
                                cats[z] = Regex.Replace(cats[z], "Pojedy.cze", "Pojedyńcze");
                                cats[z] = Regex.Replace(cats[z], "U.ytkowe", "Użytkowe");
                                cats[z] = Regex.Replace(cats[z], "Pe.ne", "Pełne");
                                
                                if (cats[z].StartsWith(" ")) cats[z] = cats[z].Substring(1);
                                if (cats[z].EndsWith(" ")) cats[z] = cats[z].Remove(cats[z].Length - 1);
                                
                                // Separators are added only after the first kept entry and only
                                // before non-empty names, giving for example "Filmy >
                                // Pełnometrażowe".
                                if (z>2 && cats[z]!="") categories += " > ";
                                categories += cats[z];
                            }
                        }
                        OnSearchFound(new SearchFoundEventArgs(fileTag, "http://p2m4u.pl/index.php?page=Thread&postID=" + m[j].Groups[1].Value, categories));
                    }
                    fetched++;
                } }
            }
            // Clean is only reached when no exception was thrown earlier.
            cl.Clean();
        }
    }
}
