/*
 * Connects the HttpLinks download and upload framework to RapidShare over HTTP. GetMails checks a
 * stored link against the RapidShare API and returns headers whose strSubject carries the API's
 * status field. GetAttachment uses that field and the stored account to choose between premium,
 * direct and free download requests. UploadHTTP asks the API for an upload server, posts the file
 * and stores the returned codes on the task, while GetQuota reports premium traffic or collector
 * status. All methods share one HttpClient and one Account, so Login comes before the
 * account-dependent calls and Logout clears the client state.
 */
namespace ralrovan.MailClients {
    using System;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.IO;
    using System.Collections.Generic;
    using System.Threading;
    using global::RapidshareClient.Properties;

	internal class RapidshareClient : HttpLinks { 
        /// <summary>
        /// Shared by every request here; GetStringFromResponse takes no argument, so it reads state
        /// left by the preceding StreamResponse2 call.
        /// </summary>
        private HttpClient httpClient;
        /// <summary>
        /// Holds the credentials and the stored link; an empty login selects the anonymous paths in
        /// GetAttachment, UploadHTTP and GetQuota.
        /// </summary>
        private Account konto;

        public RapidshareClient() {
            Name = "RapidShare";
            Host = "rapidshare.com";
            Icon = Resources.rs_icon;
            CanDownload = true;
            CanUploadHTTP = true;
            CanUploadSMTP = false;
            CanRegister = false;
            CanForward = false;

            SMTPServer = "";
            SMTPSSL = false;
            SMTPPort = 0;

            IsHTTP = true;
            konto = new Account();

            httpClient = new HttpClient();
        }

        public override MailClient NewInstance() {
            return new RapidshareClient();
        }

        /// <summary>
        /// Only replaces the stored account and makes no request, so bad credentials show up later,
        /// in GetAttachment or GetQuota.
        /// </summary>
        public override void Login(string login, string haslo) {
            konto = new Account(Host, login, haslo);
        }

        public override void Login(Account acc) {
            konto = acc;
        }

        /// <summary>
        /// Percent-encodes every UTF-8 byte, letters included, as two lowercase hex digits: "a b"
        /// gives bytes 61, 20, 62 and so "%61%20%62".
        /// </summary>
        string FullUrlEncode(string text) {
            string url = "";
            Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
            foreach (Byte c in bytes)
                url = url + "%" + c.ToString("x2");
            return url;
        }

        public override HttpWebResponse GetAttachment(MailHeader mh, int start) {
            // With a login, the file is requested directly, with the account sent both in the
            // option string and as HTTP credentials.
            if (konto.login != "") {
                string optionset = "l=" + konto.login + "&p=" + FullUrlEncode(konto.haslo) + "&dl.start=Download " + Path.GetFileName(mh.strLink);
                httpClient.credentials = new System.Net.NetworkCredential(konto.login, konto.haslo);
                HttpWebResponse webRes = httpClient.StreamResponse2(mh.strLink, start, optionset);

                // An HTML reply is a page rather than the file. It either holds a form whose
                // action is the real download link, which is retried with mirror=1, or it reports
                // a missing premium account.
                if (webRes.ContentType.Contains("text/html")) {
                    string html = httpClient.GetStringFromResponse();
                    if (html.Contains("name=\"dlf\" action=\"")) {
                        string link = Regex.Match(html, @"name=""dlf"" action=""(.*?)""").Groups[1].Value;
                        webRes = httpClient.StreamResponse2(link, start, optionset + "&mirror=1");


                    } else if (html.Contains("Your Premium Account has not been found")) {
                        // Clearing the login makes the recursive call take the anonymous branch
                        // below, so it recurses at most once.
                        konto.login = "";
                        konto.haslo = "";
                        return GetAttachment(mh, start);


                    }
                }
                // Still getting HTML after the retry means no file stream was obtained, so
                // TokenText is set and EnterToken is called with 30000 before throwing.
                if (webRes.ContentType.Contains("text/html")) {
                    TokenText = "Error while trying to log into account " + konto.login + ".";
                    EnterToken(new TokenEventArgs(null, 30000, Parent));
                    throw new Exception("Error while trying to log into account " + konto.login + ".");
                }

                return webRes;
            }

            // strSubject holds the status field that GetMails copied from the API; "2" and "6"
            // stream straight from the link at the requested offset.
            if (mh.strSubject == "2" || mh.strSubject == "6") {
                return httpClient.StreamResponse2(mh.strLink, start);
            } else if (mh.strSubject == "1") {

                string html;
                // Status "1" goes through the free-download form, and an error heading on that
                // page aborts with a 120000 token.
                html = httpClient.POSTResponse(mh.strLink, "dl.start=Free");
                if (html.Contains("<h1>Error</h1>")) {
                    TokenText = "Currently a lot of users are downloading files.";
                    EnterToken(new TokenEventArgs(null, 120000, Parent));
                    throw new Exception("Currently a lot of users are downloading files.");
                }

                if (html.Contains("name=\"dlf\" action=\"")) {
                    string link = Regex.Match(html, @"name=""dlf"" action=""(.*?)""").Groups[1].Value;
                    // The countdown is multiplied by 1000, the same scale as the other EnterToken
                    // values here, which match the Thread.Sleep times in GetMails: var c=45; gives
                    // 45000.
                    int wait = int.Parse(Regex.Match(html, @"var c=(\d+);").Groups[1].Value);
                    EnterToken(new TokenEventArgs(null, wait * 1000, Parent));
                    // This stream is requested from offset 0, not from start.
                    return httpClient.StreamResponse2(link, 0);
                }
            }
            // Any other status, or a free page without the form, falls back to a plain stream from
            // start.
            return httpClient.StreamResponse2(mh.strLink, start);
        }

        /// <summary>
        /// crc32 and segments are not used. The result has two entries when the API reply has more
        /// than five comma-separated fields, and none otherwise.
        /// </summary>
        public override MailHeader[] GetMails(byte[] crc32, int segments) {
            List<MailHeader> lst = new List<MailHeader>();

            MailHeader mh = new MailHeader();
            mh.strLink = konto.info;
            mh.byCRC32Segment = new byte[4];

            // The last two path segments of konto.info are sent as the file id and file name:
            // .../files/123/a.zip gives 123 and a.zip.
            string[] st = mh.strLink.Split('/');
            string html = httpClient.GETResponse("http://api.rapidshare.com/cgi-bin/rsapi.cgi?sub=checkfiles_v1&files=" + st[st.Length - 2] + "&filenames=" + st[st.Length - 1] + "&incmd5=0");
            string[] inf = html.Split(',');
            if (inf.Length > 5) {
                // Field 4 is the status. Going by the messages, 0 and 4 mean removed, 3 means
                // servers down and 5 means locked, and each of these blocks the thread for the
                // same time it passes to EnterToken before throwing.
                switch (inf[4]) {
                    case "0":
                    case "4": TokenText = "This file has been removed";
                        EnterToken(new TokenEventArgs(null, 3600000, Parent));
                        System.Threading.Thread.Sleep(3600000);
                        throw new Exception("This file has been removed");
                    case "3": TokenText = "We're sorry, but currently our servers are down";
                        EnterToken(new TokenEventArgs(null, 600000, Parent));
                        System.Threading.Thread.Sleep(600000);
                        throw new Exception("We're sorry, but currently our servers are down");
                    case "5": TokenText = "This file is locked, because it has more than 10 downloads already";
                        EnterToken(new TokenEventArgs(null, 3600000, Parent));
                        System.Threading.Thread.Sleep(3600000);
                        throw new Exception("This file is locked, because it has more than 10 downloads already");
                }
                // The download host joins fields 3 and 5 after "rs", and the path uses fields 0
                // and 1.
                mh.strLink = "http://rs" + inf[3] + inf[5] + ".rapidshare.com/files/" + inf[0] + "/" + inf[1];
                mh.strSubject = inf[4];
                lst.Add(mh);
                // The second entry takes field 2 as its link, with an empty subject.
                mh.strLink = inf[2];
                mh.strSubject = "";
                lst.Add(mh);

            }
            return lst.ToArray();
        }

        public override void Logout() {
            httpClient.Clean();
        }

        public override void UploadHTTP(Task zadanie, string[] to, string subject, string text,
            string file, string attName) {
            string rs_server = "http://rs" + int.Parse(httpClient.GETResponse("http://api.rapidshare.com/cgi-bin/rsapi.cgi?sub=nextuploadserver_v1")) + ".rapidshare.com/cgi-bin/upload.cgi";
            string userfield = "";
            if (konto.login != "") {
                // GetQuota makes its own requests and throws on invalid credentials, which stops
                // the upload before any file is sent; collector accounts send freeaccountid in
                // place of login.
                if (GetQuota().Contains("Collector"))
                    userfield += "freeaccountid=" + konto.login + "&password=" + Uri.EscapeDataString(konto.haslo) + "&";
                else
                    userfield += "login=" + konto.login + "&password=" + Uri.EscapeDataString(konto.haslo) + "&";
            }
            // Appended in every case; when credentials were added, userfield already ends with
            // '&'.
            userfield += "toolmode2=1";

            httpClient.referer = "http://rapidshare.com/";
            string html = httpClient.SendFile2(zadanie, rs_server, userfield, "filecontent", "", file, attName);
            string[] lines = html.Split('\n');
            if (lines.Length < 3)
                throw new Exception("Upload Failed - " + html);
            zadanie.hc.HashCodeClear = lines[1];

            zadanie.hc.EditPassword = lines[2];

            // Drops a trailing .html, so abc.html becomes abc.
            if (zadanie.hc.HashCodeClear.EndsWith(".html")) {
                zadanie.hc.HashCodeClear = zadanie.hc.HashCodeClear.Remove(zadanie.hc.HashCodeClear.Length - 5);
            }
        }

        public override string GetQuota() {
            // Without a login, no request is made.
            if (konto.login == "")
                return "Free account";
            string html = httpClient.POSTResponse("http://api.rapidshare.com/cgi-bin/rsapi.cgi", "sub=getaccountdetails_v1&type=prem&login=" + Uri.EscapeDataString(konto.login) + "&password=" + Uri.EscapeDataString(konto.haslo ?? ""));
            string tr = Regex.Match(html, @"premkbleft=(\d+)").Groups[1].Value;
            if ( tr != "") {
                // The premkbleft value is multiplied by 1024 before formatting, so 2048 becomes
                // 2097152.
                long tmp = long.Parse(tr) * 1024;
                return "Traffic left: " + Tools.ReadableSize(tmp);
            }
            // When the premium traffic field is missing, the same credentials are tried as a
            // collector account, and failing both throws.
            html = httpClient.POSTResponse("http://api.rapidshare.com/cgi-bin/rsapi.cgi", "sub=getaccountdetails_v1&type=col&login=" + Uri.EscapeDataString(konto.login) + "&password=" + Uri.EscapeDataString(konto.haslo ?? ""));
            if (html.Contains("type=col"))
                return "Collector's account";
            throw new Exception("Account invalid!");
        }
	}
}
