/*
 * Logs in to the forum, runs a quick search, then walks each results page and each thread it
 * lists, raising SearchFoundEvent for every code in the thread's text with the thread URL and
 * breadcrumb path. One HttpClient carries all requests in order, so login must come first.
 * Progress reports 10, 20 and 30 after the setup requests, then scales from 30 toward 100 over the
 * threads.
 */
using System;
using System.Text.RegularExpressions;

namespace ralrovan.Search
{
	/// <summary>
	/// Поисковый модуль для сайта P2M
	/// </summary>
	public class p2m_com_pl : SearchEngine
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
		public string Name { get { return m_name; } }

		public p2m_com_pl()
		{
			m_name = "p2m.com.pl";
		}

		/// <summary>
		/// Поиск
		/// </summary>
        /// <param name="query">Запрос</param>
        /// <param name="login">Логин пользователя</param>
        /// <param name="pass">Пароль пользователя</param>
        public void Search(string query, string login, string pass)
		{
			ralrovan.HttpClient http = new ralrovan.HttpClient();
			string s;

			// The password is sent only as two MD5 hashes, one of the raw text and one of its
			// StrToEnt form; the plain password field stays empty.
			s = http.POSTResponse("http://p2m.com.pl/login.php?do=login",
								"vb_login_username=" + Tools.UrlEncode(login) +
								"&cookieuser=0&vb_login_password=&s=&do=login&vb_login_md5password=" +
								Tools.MD5(pass) + "&vb_login_md5password_utf=" + Tools.MD5(ralrovan.Tools.StrToEnt(pass))
							  );
			OnSearchProgress(new SearchProgressEventArgs(10));

			// The login reply is checked by text, and each failure marker becomes an exception
			// with a localized message.
			if (s.Contains("invalid username")) throw new Exception(Lang.GetValue("Search", "BadUsernameOrPassword"));
			if (Regex.IsMatch(s, "Z.a nazwa u.ytkownika lub has.o. Przekroczy.e. dopuszczaln. ilo.. z.ych logowa.! Prosimy odczeka. 15 min przed nast.pn. pr.b. Nie zapominaj o tym .e pole has.a rozpoznaje wielko.. liter") || s.Contains("taj moje logowanie")) throw new Exception(Lang.GetValue("Search", "MaxLoginTriesExceed"));

			s = http.POSTResponse("http://p2m.com.pl/search.php?do=process", "do=process&quicksearch=1&childforums=1&exactname=1&s=&query=" + ralrovan.Tools.UrlEncode(query) + "&showposts=0");
			OnSearchProgress(new SearchProgressEventArgs(20));

			if (s.Contains("nie znaleziono")) throw new Exception(Lang.GetValue("Search", "NothingFound"));

			String SearchId = "0";
			try
			{
				// This search id ties every later results request to this search.
				SearchId = Regex.Match(s, "searchid=(\\d+)").Groups[1].Value;
			}
			catch (Exception e)
			{
				throw new Exception(Lang.GetValue("Main", "Error") + ": " + e.Message);
			}

			s = http.POSTResponse("http://p2m.com.pl/search.php?searchid=" + SearchId, "searchid=" + SearchId);
            OnSearchProgress(new SearchProgressEventArgs(30));

			// First-page thread ids come from highlight links; later pages use showthread links
			// instead.
			MatchCollection mcTopics = Regex.Matches(s, "-(\\d+)\\.html\\?highlight=", RegexOptions.IgnoreCase);

			MatchCollection mcPages = Regex.Matches(s, "Strona (\\d+) z (\\d+)", RegexOptions.IgnoreCase);

			Int32 PagesCount;
			try
			{
				// This is the second number of the page label; if the label is missing or not
				// numeric, one page is assumed.
				PagesCount = Convert.ToInt32(mcPages[0].Groups[2].Value);
			}
			catch
			{
				PagesCount = 1;
			}

			mcPages = Regex.Matches(s, "wyniki (\\d+) do (\\d+) z (\\d+)", RegexOptions.IgnoreCase);
			Int32 allResCount = 0;
			try
			{
				// The total result count scales progress; without its label, the number of
				// first-page links is used.
				allResCount = Convert.ToInt32(mcPages[0].Groups[3].Value);
			}
			catch
			{
				allResCount = mcTopics.Count;
			}

            Int32 PercentCounter = 0;
            for (UInt16 i = 1; i <= PagesCount; i++)
            {
                if (i > 1)
                {
                    http.Clean();
                    s = http.POSTResponse("http://p2m.com.pl/search.php?page=" + i.ToString() + "&searchid=" + SearchId, "searchid="+SearchId);

                    mcTopics = Regex.Matches(s, "showthread.php\\?t=(\\d+)", RegexOptions.IgnoreCase);
                }
                // Reset per page, prevs skips only back-to-back repeats, e.g. ids 5, 5, 7 fetch
                // thread 5 once; skipped repeats don't advance PercentCounter.
                string prevs = "";

                for (UInt16 x = 0; x < mcTopics.Count; x++)
                {
                    // Example: with 20 results and 10 threads done, 10 * 70 / 20 + 30 = 65.
                    OnSearchProgress(new SearchProgressEventArgs((int)(PercentCounter * 70f / allResCount + 30f)));
					if (mcTopics[x].Groups[1].Value == prevs) continue;

					prevs = mcTopics[x].Groups[1].Value;

					s = http.GETResponse("http://p2m.com.pl/showthread.php?t=" + mcTopics[x].Groups[1].Value);

					// The raw HTML is kept because the breadcrumb needs the tags that are stripped
					// next.
					string page = s;

					// Tags are stripped before &lt; and &gt; are decoded, so decoded code brackets
					// survive; removing line breaks lets a code match across former lines.
					s = Regex.Replace(s, "<(.|\\n)*?>", string.Empty);
					s = s.Replace("&lt;", "<");
					s = s.Replace("&gt;", ">");
					s = s.Replace("\t", "");
					s = s.Replace("\r", "");
					s = s.Replace("\n", "");

					MatchCollection mcCodes = Regex.Matches(s, "(<<.*?>>)|(Ralrovan://\\|.*?\\|/)", RegexOptions.IgnoreCase);
					for (UInt16 c = 0; c < mcCodes.Count; c++)
					{
						string code = mcCodes[c].Groups[0].Value;

                        // The raw page from the back-link marker to its row end is split on &gt;,
                        // and piece 0 is dropped. Example: [x, ' Forum', ' Sub'] gives 'Forum >
                        // Sub'. The marker must be present.
                        string breadcrumb = page.Substring(page.IndexOf("history.back(1); return false;"));
                        breadcrumb = breadcrumb.Remove(breadcrumb.IndexOf("</tr>"));
                        string[] BC = breadcrumb.Split(new string[] {"&gt;"}, StringSplitOptions.RemoveEmptyEntries);
                        breadcrumb = "";
                        for (Int32 z = 1; z < BC.Length; z++)
                        {
                            BC[z] = Regex.Replace(BC[z], "<(.|\\n)*?>", string.Empty);
                            BC[z] = BC[z].Replace("\r", "");
                            BC[z] = BC[z].Replace("\n", "");
                            BC[z] = BC[z].Replace("\t", "");
                            if (BC[z].StartsWith(" ")) BC[z] = BC[z].Substring(1);
                            if (z > 1) breadcrumb += " > ";
                            breadcrumb += BC[z];
                        }

						OnSearchFound(new SearchFoundEventArgs(code, "http://p2m.com.pl/showthread.php?t=" + mcTopics[x].Groups[1].Value, breadcrumb));
					}
					PercentCounter++;
				}
			}
			
			http.Clean();
		}
    }
}
