/*
 * Downloads and uploads files through a file host's web pages over HTTP, and fits into the
 * mail-client framework through its HttpLinks base. Login only records the account. When a login
 * is set, GetAttachment and UploadHTTP first call InternalLogin, which posts the credentials and
 * puts the returned auth cookie into the shared HttpClient. GetMails scrapes the file name and
 * size from the page stored in the account's info field. GetAttachment either streams the file
 * with the account or goes through the free path of waits and a reCAPTCHA challenge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using HotFileClient.Properties;
using ralrovan;

namespace ralrovan.MailClients
{
    class HotFileClient : HttpLinks
    {
        /// <summary>
        /// Shared by every request this instance makes, so the auth cookie added by InternalLogin
        /// goes with later downloads and uploads.
        /// </summary>
        ralrovan.HttpClient httpClient;
        /// <summary>
        /// An empty login selects the anonymous paths in GetAttachment and UploadHTTP.
        /// </summary>
        ralrovan.Account konto;

        public HotFileClient()
        {
            Name = "HotFile";
            Host = "hotfile.com";
            Icon = global::HotFileClient.Properties.Resources.hf_icon;
            
            CanDownload = true;
            CanUploadHTTP = true;

            CanUploadSMTP = false;
            CanRegister = false;
            CanForward = false;
            SMTPServer = "";
            SMTPSSL = false;
            SMTPPort = 0;

			IsHTTP = true;

            konto = new ralrovan.Account();
            httpClient = new ralrovan.HttpClient();
        }

		/// <summary>
		/// Each new instance gets its own HttpClient and an empty account, so instances do not
		/// share cookies.
		/// </summary>
		public override MailClient NewInstance()
		{
			return new HotFileClient();
		}

		public override void Login(string login, string haslo)
        {
            // Only records the credentials; no request is sent until InternalLogin runs.
            konto = new ralrovan.Account(Host, login, haslo);
		}

		public override void Login(ralrovan.Account acc)
		{
			konto = acc;
		}

        public void InternalLogin()
        {
            string[] cookies = httpClient.GetCookies("http://hotfile.com/login.php", "returnto=%2F&user=" + HttpUtility.UrlEncode(konto.login) + "&pass=" + HttpUtility.UrlEncode(konto.haslo), "", false);
            // The auth value is read from the third entry that GetCookies returns; if it is empty,
            // the login counts as failed.
            string auth = Regex.Match(cookies[2], "auth=(.*?);").Groups[1].Value;    // set-cookie
            if (auth == "")
                throw new Exception("Error while trying to log into account " + konto.login + ".");
            // Adding the cookie for the site root makes later requests through httpClient carry
            // it.
            httpClient.cookies.Add(new Uri("http://hotfile.com"), new Cookie("auth", auth));
        }

        public override HttpWebResponse GetAttachment(MailHeader mh, int start)
		{
            if (konto.login != "")
            {
                InternalLogin();
                // Requests the file from byte offset start, which allows resuming.
                HttpWebResponse response = httpClient.StreamResponse2(mh.strLink + "?checkcookie=1", start);

                // jesli wraca html, to znaczy ze chyba bledne autencjacja i probuje bez konta
                if (response.ContentType.Contains("text/html"))
                {
                    string htmlcode = httpClient.GetStringFromResponse();
                    // An HTML reply is searched for the download anchor, and that link is
                    // requested once with the same offset.
                    string link = Regex.Match(htmlcode, "<a href=\"(.*?)\">Click here to download</a>").Groups[1].Value;
                    response = httpClient.StreamResponse2(link, start);
                }

                // jesli html, to znaczy ze blad
                if (response.ContentType.Contains("text/html"))
                {
                    // If the reply is still HTML after the retry, the message is shown through the
                    // token event with a 30000 ms value, and then the download fails.
                    TokenText = "Error while trying to log into account " + konto.login + ".";
                    EnterToken(new TokenEventArgs(null, 30000, Parent));
                    throw new Exception("Error while trying to log into account " + konto.login + ".");
                }

                return response;
            }

            // Anonymous path: the action, tm, tmhash, wait and waithash form fields are scraped so
            // they can be posted back.
            string strResponse = httpClient.GETResponse(mh.strLink);
            string action = Regex.Match(strResponse, "name=action value=(.*?)>").Groups[1].Value;
            string tm = Regex.Match(strResponse, "name=tm value=(\\d+)>").Groups[1].Value;
            string tmhash = Regex.Match(strResponse, "name=tmhash value=(.*?)>").Groups[1].Value;
            string wait = Regex.Match(strResponse, "name=wait value=(\\d+)>").Groups[1].Value;
            string waithash = Regex.Match(strResponse, "name=waithash value=(.*?)>").Groups[1].Value;

            // timer
            if (strResponse.Contains("starthtimer()</script>"))
            {
                // Cutting the page at the timer function makes the regex read timerend from that
                // function; its millisecond figure becomes the token wait, and int.Parse throws if
                // no number is found.
                strResponse = strResponse.Substring(strResponse.IndexOf("function starthtimer()"));
                int ms = int.Parse(Regex.Match(strResponse, "timerend=d.getTime\\(\\)\\+(\\d+);").Groups[1].Value);

                TokenText = "Hourly limit reached.";
                EnterToken(new TokenEventArgs(null, ms, Parent));
                throw new Exception("Hourly limit reached.");
            }

            if (tmhash == "")
			{
                // A missing tmhash is treated as a busy server, and a wait of 120000 ms is
                // signalled.
                TokenText = "Currently a lot of users are downloading files.";
                EnterToken(new TokenEventArgs(null, 120000, Parent));
                throw new Exception("Currently a lot of users are downloading files.");
			}

            if (strResponse.Contains("REGULAR DOWNLOAD"))
            {
                // wait is in seconds, so a value of 30 becomes 30000 ms before the form is posted.
                EnterToken(new TokenEventArgs(null, int.Parse(wait) * 1000, Parent));

                string htmlCaptcha = httpClient.POSTResponse(mh.strLink,
                    "action=" + action + "&tm=" + tm + "&tmhash=" + tmhash + "&wait=" + wait + "&waithash=" + waithash);
                // If a challenge script is present, its id is read, the image is shown so the user
                // can type the code, and the answer is posted with action=checkcaptcha.
                string challenge = Regex.Match(htmlCaptcha, @"""(http://api.recaptcha.net/challenge\?k=.*)""").Groups[1].Value;
                if (challenge != "")
                {
                    string strImageReCAPTCHA = httpClient.GETResponse(challenge);
                    string websiteCAPTCHA = Regex.Match(strImageReCAPTCHA, "challenge : '(.*?)',").Groups[1].Value;
                    string captcha = new EnterToken(httpClient.ImageResponse("http://api.recaptcha.net/image?c=" + websiteCAPTCHA), "", "").Ret()[0];

                    htmlCaptcha = httpClient.POSTResponse(mh.strLink,
                        "action=checkcaptcha&recaptcha_challenge_field=" + websiteCAPTCHA + "&recaptcha_response_field=" + HttpUtility.UrlEncode(captcha));
                    // A reply that has the wrong-code text or lacks the download anchor raises the
                    // localized incorrect-code error.
                    if (htmlCaptcha.Contains("Wrong Code. Please try again.") || !htmlCaptcha.Contains(@"Click here to download"))
                        throw new Exception(Lang.GetValue("MailClients", "IncorrectCode"));
                }

                // The download anchor in the last reply gives the file link, which is streamed
                // from offset 0, so start is not used on this path.
                string link = Regex.Match(htmlCaptcha, "<a href=\"(.*?)\">Click here to download</a>").Groups[1].Value;

                return httpClient.StreamResponse2(link, 0);
            }

            // A page without the regular-download marker yields null.
            return null;
        }

        public override MailHeader[] GetMails(byte[] crc32, int segments)
        {
            List<MailHeader> lista = new List<MailHeader>();

            MailHeader mh = new MailHeader();
            // The account's info field holds the link to the file page.
            mh.strLink = konto.info;
            mh.byCRC32Segment = new byte[4];
            lista.Add(mh);

            string strResponse = httpClient.GETResponse(mh.strLink);
            // Captures the name, the numeric part of the size and its unit, Mb or Kb.
            Match mt = Regex.Match(strResponse, @"Downloading <b>(.*?)</b>\s+?<span class=""size"">.*?(\d+\.?\d+?)([MK])b</span>");
            string nazwa = mt.Groups[1].Value;

            string strSize = mt.Groups[2].Value;
            // A page without the name-and-size pattern is reported as a removed file.
            if (nazwa == "" || strSize == "")
                throw new Exception("This file has been removed");

            // Any unit other than K is counted as megabytes.
            int mul = mt.Groups[3].Value == "K" ? 1024 : 1024 * 1024;
            // Size is scaled by its unit and stored as text in strLink: "1.5" Mb gives
            // 1572864, "300" Kb gives 307200.
            mh.strLink = ((int)(float.Parse(strSize, CultureInfo.InvariantCulture) * mul)).ToString();

            mh.strSubject = nazwa;

            lista.Add(mh);


            return lista.ToArray();
        }

        public override void Logout()
        {
            // Only the HttpClient is cleaned; the stored account is kept.
            httpClient.Clean();
        }

		public override void UploadHTTP(Task zadanie, string[] to, string subject, string text, string file, string attName)
        {
            if (konto.login != "")
                InternalLogin();

            string strHTML = httpClient.GETResponse("http://hotfile.com");
            // The upload target is the action URL of the home page's upload form.
            string _url = Regex.Match(strHTML, "action=\"(.*?)\"[^><]*?name=upForm").Groups[1].Value;

			// The file is sent as the uploads[] form field under attName.
			string response = httpClient.SendFile2(zadanie, _url, "", "uploads[]", "", file, attName);

            // The download URL and the kill link are scraped from the result page into the task;
            // either one stays empty if its pattern does not match.
            zadanie.hc.HashCodeClear = Regex.Match(response, @"<td>URL</td><td><input[^><]*?value=""(.*?)""").Groups[1].Value;
            zadanie.hc.EditPassword = Regex.Match(response, "value=\"(http://hotfile.com/kill/.*)\"").Groups[1].Value;
        }
        public override string GetQuota()
        {
            // Always empty; no quota is requested.
            return "";
        }
    }
}
