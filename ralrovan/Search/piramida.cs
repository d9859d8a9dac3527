/*
 * Logs into the forum with the given credentials, runs a keyword search, then walks every result
 * page and, for each new topic id, fetches the topic and then the page behind its first beermod
 * link, reporting text fragments found there. One HttpClient carries the session cookies through
 * all requests, so login must come before the search. Progress is raised at 10 after login and 30
 * after the first results page, then scales from 30 toward 100 as topics are processed. Each
 * fragment fires a found event with the fragment, the topic URL and a forum path.
 */
using System;
using ralrovan;
using ralrovan.Search;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace ralrovan.Search
{
	public class piramida : SearchEngine
	{
		public event SearchProgressHandler SearchProgressEvent;
		public void OnSearchProgress(SearchProgressEventArgs e)
		{
			if(SearchProgressEvent != null)
				SearchProgressEvent(this, e);
		}
		
		public event SearchFoundHandler	SearchFoundEvent;
		public void OnSearchFound(SearchFoundEventArgs e)
		{
			if(SearchFoundEvent != null)
				SearchFoundEvent(this, e);
		}
		
		private string m_name;
		public string Name
		{
			get { return this.m_name; }
		}
		
		public piramida()
		{
			this.m_name ="piramida.org.pl";
		}
		
		public void Search(string query, string login, string pass)
		{
			ralrovan.HttpClient webClient = new ralrovan.HttpClient();
			// Redirects stay off for the login POST and are turned back on only after the cookies
			// from that response are copied into the cookie container.
			webClient.AllowRedir = false;
			string html = webClient.POSTResponse("http://piramida.org.pl/login.php", "username=" + ralrovan.Tools.UrlEncode(login) + "&password="+ ralrovan.Tools.UrlEncode(pass) +"&redirect=&login=Zaloguj");
			
			// CookieContainer.SetCookies expects comma-separated cookies, so the "; " separators
			// are turned into ", ".
			webClient.cookies.SetCookies(new Uri("http://piramida.org.pl"), ralrovan.Tools.GetCookieStringFromCollection(webClient.myResponse.Cookies).Replace("; ",", "));
			webClient.AllowRedir = true;
			
			OnSearchProgress(new SearchProgressEventArgs(10));
			
			
			// A failed login is detected only by this text in the reply and surfaces as a
			// localized exception.
			if(html.Contains("invalid username"))
				throw new Exception(ralrovan.Lang.GetValue("Search", "BadUsernameOrPassword"));
			
			html = webClient.POSTResponse("http://piramida.org.pl/search.php?mode=results","search_keywords="+ralrovan.Tools.UrlEncode(query)+"&submit=Id%26%23378%3B&show_results=topics&search_terms=any&search_fields=all");
			int search_id = 0;
			
			if(html.Contains("nie znaleziono"))
				throw new Exception(ralrovan.Lang.GetValue("Search", "NothingFound"));
			
			OnSearchProgress(new SearchProgressEventArgs(30));
			
			// search_id and sid are scraped from the first results page and reused to request
			// later pages; int.Parse throws if no search_id link is present.
			search_id = int.Parse(Regex.Match(html, "search_id=(\\d+)").Groups[1].Value);
			string sid = Regex.Match(html, "sid=([a-f0-9]+)&").Groups[1].Value;
			
			MatchCollection viewtopics = Regex.Matches(html,@"viewtopic\.php\?t=(\d+)&amp;high", RegexOptions.IgnoreCase);
			MatchCollection results;
			
			List<int> currentUrls = new List<int>();
			
			int pages_count = 0;
			
			try{
				// The page count is the second number of "Strona X z Y" once bold tags are
				// removed; if that text is missing, the exception falls back to one page.
				pages_count = int.Parse(Regex.Matches(html.Replace("<b>","").Replace("</b>",""), @"Strona (\d+) z (\d+)")[0].Groups[2].Value);
			}
			catch{ pages_count = 1; }
			
			results = Regex.Matches(html, @"Znalezionych wynik.w: (\d+)");
			
			int all_results=0;
			
			// The total from the results counter is the progress denominator; without it, the
			// topic links on the first page are counted instead.
			try{ all_results = int.Parse(results[0].Groups[1].Value); }
			catch { all_results = viewtopics.Count;}
			
			int progres=0;
			
			for(int page=1; page<= pages_count; page++)
			{
				if(page>1)
				{
					webClient.Clean();
					// Pages hold 25 results each, so page 3 asks for start=50.
					html = webClient.GETResponse("http://piramida.org.pl/search.php?search_id="+search_id+"&sid="+sid+"&start="+(page-1)*25);
					viewtopics = Regex.Matches(html,@"viewtopic\.php\?t=(\d+)&amp;high", RegexOptions.IgnoreCase);
				}
				
				string lastMatch="";
				
				for(ushort i=0; i< viewtopics.Count; i++)
				{
					
					// currentUrls keeps each topic from being processed twice when it is linked
					// more than once or on several pages.
					if(!currentUrls.Contains(int.Parse(viewtopics[i].Groups[1].Value)))
					{
						currentUrls.Add(int.Parse(viewtopics[i].Groups[1].Value));
						
						// For example, with 5 topics done out of 20, 5*70/20+30 = 47.5, cast down
						// to 47.
						int proc = (int)(progres*70.0f/all_results + 30);
						OnSearchProgress(new SearchProgressEventArgs(proc));
						
						if(viewtopics[i].Groups[1].Value != lastMatch)
						{
							lastMatch = viewtopics[i].Groups[1].Value;
							html = webClient.GETResponse("http://piramida.org.pl/viewtopic.php?t=" + viewtopics[i].Groups[1].Value);
							string text = html;
							
							// If the topic has no beermod link, match is empty and the next
							// request goes to the site root.
							string match = Regex.Match(text, @"(beermod\.php\?mode=post_beer&amp;p=(\d+))").Groups[1].Value.Replace("&amp;","&");
							
							html = webClient.GETResponse("http://piramida.org.pl/"+match);
							text=html;
							

							// Tags are stripped and line breaks removed so each fragment can be
							// matched on a single line.
							html=Regex.Replace(html, @"<(.|\n)*?>", string.Empty);
							
							html=html.Replace("&lt;","<");
							html=html.Replace("&gt;",">");
							html=html.Replace("\t","");
							html=html.Replace("\r","");
							html=html.Replace("\n","");
							
							
							MatchCollection result_matches =  Regex.Matches(html,@"(<<(a|d).*?>>)|(Ralrovan://\|.*?\|/)",RegexOptions.IgnoreCase);
							
							for(ushort j=0; j< result_matches.Count; j++)
							{
								string textToAdd = result_matches[j].Groups[0].Value;
								
								// The path comes from the topic page's breadcrumb, from the index
								// link to the next </span>, split on the » entity; the first two
								// elements and the last are dropped.
								string textPath = text.Substring(text.IndexOf("<a href=\"index.php\" class=\"nav\">"));
								textPath = textPath.Remove(textPath.IndexOf("</span>")).Replace("&nbsp;"," ");
								string[] path_elements = textPath.Split(new string[]{"&raquo;"}, StringSplitOptions.RemoveEmptyEntries);
								
								textPath="";
								for(int it=2; it< path_elements.Length-1; it++)
								{
									path_elements[it]=Regex.Replace(path_elements[it], @"<(.|\n)*?>", string.Empty);
									path_elements[it]=path_elements[it].Replace("\r","");
									path_elements[it]=path_elements[it].Replace("\n","");
									path_elements[it]=path_elements[it].Replace("\t","");
									
									if(path_elements[it].StartsWith(" "))
										path_elements[it]=path_elements[it].Substring(1);
									if(path_elements[it].EndsWith(" "))
										path_elements[it]=path_elements[it].Remove(path_elements[it].Length-1);
									
									if(it > 0)
										textPath+=" > ";
									textPath+= path_elements[it];
								}
								
								// Every kept element is preceded by " > ", so the leading one is
								// cut here: " > Gry > PC" becomes "Gry > PC".
								if(textPath.StartsWith(" > "))
									textPath = textPath.Substring(3);
								
								// Each dot matches any single character, so a Polish letter that
								// arrives as some other character is replaced with the proper
								// spelling.
								textPath = Regex.Replace(textPath, "Narz.dzia","Narzędzia");
								textPath = Regex.Replace(textPath, "Krymina.","Kryminał");
								textPath = Regex.Replace(textPath, "jako..","jakość");
								textPath = Regex.Replace(textPath, "Wy.cigi","Wyścigi");
								textPath = Regex.Replace(textPath, "Zr.czno.ciowe","Zręcznościowe");
								textPath = Regex.Replace(textPath, "Bezpiecze.stwo", "Bezpieczeństwo");
								
								OnSearchFound(new SearchFoundEventArgs(textToAdd, "http://piramida.org.pl/viewtopic.php?t="+viewtopics[i].Groups[1].Value, textPath));
							}
							// progres counts topics fetched, not fragments, matching the unit of
							// all_results.
							progres++;
						}
						
					}
				}
			}
			webClient.Clean();
		}
		
	}
}
