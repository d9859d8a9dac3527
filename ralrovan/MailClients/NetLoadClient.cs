/*
 * Works with the netload.in file host: it downloads files as a logged-in user or through the free
 * captcha-and-countdown path, reads file details from the host's info API, and uploads files over
 * HTTP. One Account and one HttpClient are shared by every method. Login only stores credentials;
 * the actual sign-in happens inside GetAttachment, and an empty login selects the free path.
 * GetMails reads the link from the stored account's info field, so an account must be set before
 * it is called.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web;
using System.Text.RegularExpressions;
using System.Threading;
using ralrovan;

namespace ralrovan.MailClients
{
    class NetLoadClient : HttpLinks
    {
        /// <summary>
        /// Sent as the auth parameter in both the info API request and the upload request.
        /// </summary>
        const string AUTH = "YOUR_NETLOAD_AUTH_KEY";

        ralrovan.HttpClient httpClient;
        ralrovan.Account konto;

        /// <summary>
        /// Only HTTP download and HTTP upload are enabled, so the SMTP settings are left empty and
        /// zero.
        /// </summary>
        public NetLoadClient()
        {
            this.Name = "NetLoad";
            this.Host = "netload.in";
            this.Icon = global::NetLoadClient.Properties.Resources.nl_icon;

            this.CanDownload = true;
            this.CanUploadHTTP = true;
            this.CanUploadSMTP = false;
            this.CanRegister = false;
            this.CanForward = false;

            this.SMTPServer = "";
            this.SMTPSSL = false;
            this.SMTPPort = 0;

            this.IsHTTP = true;
            konto = new Account();
            httpClient = new ralrovan.HttpClient();
        }

        public override MailClient NewInstance()
        {
            return new NetLoadClient();
        }

        /// <summary>
        /// Nothing goes over the network here; the credentials are used later in GetAttachment and
        /// UploadHTTP.
        /// </summary>
        public override void Login(string login, string haslo)
        {
            konto = new Account(Host, login, haslo);
        }

        public override void Login(Account acc)
        {
            konto = acc;
        }

        /// <summary>
        /// Pobranie odnośnika z determinowanej poczty
        /// </summary>
        public override HttpWebResponse GetAttachment(MailHeader mh, int start)
        {
            // An empty login selects the free download path in the else branch.
            if (konto.login != "")
            {
                httpClient.referer = mh.strLink;
                string[] headers = httpClient.GetCookies("http://netload.in/index.php", "txtuser=" + HttpUtility.UrlEncode(konto.login) + "&txtpass=" + HttpUtility.UrlEncode(konto.haslo) + "&txtcheck=login&txtlogin=", "", false);
                // Only the third returned header is used. Its "; " separators become commas
                // because CookieContainer.SetCookies takes comma-separated cookies.
                httpClient.cookies.SetCookies(new Uri("http://netload.in/"), headers[2].Replace("; ", ","));
                // start is passed through so a download can resume from that byte offset.
                HttpWebResponse response = httpClient.StreamResponse2(mh.strLink, start);

                // An HTML reply instead of file data means a page that links to the file, so that
                // link is followed once after a one-second pause.
                if (response.ContentType.Contains("text/html"))
                {
                    string strCode = httpClient.GetStringFromResponse();
                    string AccLink = Regex.Match(strCode, "href=\"(.*?)\"\\s+?>Click here for the download</a>").Groups[1].Value;
                    //wait before
                    System.Threading.Thread.Sleep(1000);
                    response = httpClient.StreamResponse2(AccLink, start);
                }

                // Still getting HTML after following the link is treated as a failed login: a
                // 30000 wait is requested, then the method throws.
                if (response.ContentType.Contains("text/html"))
                {
                    EnterToken(new TokenEventArgs(null, 30000, Parent));
                    throw new Exception("Error while trying to log into account " + konto.login + ".");
                }
                else
                {
                    return response;
                }
            }
            else
            {
                // The search starts at the first "Free_dl" marker, so the first href after it is
                // the free-download link, with "&amp;" turned back into "&".
                string site = httpClient.GETResponse(mh.strLink);
                site = site.Substring(site.IndexOf("Free_dl"));
                site = "http://netload.in/" + Regex.Match(site, "href=\"(.*?)\"").Groups[1].Value.Replace("&amp;", "&");

                site = httpClient.GETResponse(site);

                // The countdown value is scaled by 10 into milliseconds, so countdown(2000, ...)
                // gives 20000.
                int timeout = int.Parse(Regex.Match(site, @"countdown\((\d+),").Groups[1].Value) * 10;
                DateTime timer = DateTime.Now;

                // If no captcha image is found, the match is empty and the URL is just the host,
                // so the captcha step is skipped.
                string captcha = "http://netload.in/" + Regex.Match(site, "src=\"([^\"><]*?captcha[^\"><]*?)\"").Groups[1].Value;

                if (captcha != "http://netload.in/")
                {
                    string code = new ralrovan.EnterToken(httpClient.ImageResponse(captcha), "", "").Ret()[0];
                    string file_id = Tools.GetHTMLVar(site, "file_id");
                    // Time spent solving the captcha counts toward the countdown: with a timeout
                    // of 20000 and 8000 ms elapsed, diff is 12000 and the wait is 12100.
                    int diff = (int)(timeout - DateTime.Now.Subtract(timer).TotalMilliseconds);
                    if (diff > 0)
                    {
                        EnterToken(new TokenEventArgs(null, diff + 100, Parent));
                    }

                    site = httpClient.POSTResponse("http://netload.in/index.php?id=10", "captcha_check=" + HttpUtility.UrlEncode(code) + "&file_id=" + file_id);

                    if (site.Contains("security code or it might be wrong") || !site.Contains("Click here for the download"))
                    {
                        throw new Exception(Lang.GetValue("MailClients", "IncorrectCode"));
                    }

                    timeout = int.Parse(Regex.Match(site, @"countdown\((\d+),").Groups[1].Value) * 10;
                    EnterToken(new TokenEventArgs(null, timeout, Parent));
                }
                string link = Regex.Match(site, "href=\"(.*?)\"\\s+?>Click here for the download</a>").Groups[1].Value;
                return httpClient.StreamResponse2(link, 0);
            }
        }

        /// <summary>
        /// Pobranie nagłówków determinowanej poczty
        /// </summary>
        public override MailHeader[] GetMails(byte[] crc32, int segments)
        {
            // The first entry is always the stored link with a zeroed four-byte CRC. If the API
            // answers, the same header object gets the real link and subject and is added a second
            // time.
            List<MailHeader> mhl = new List<MailHeader>();
            MailHeader mh = new MailHeader();
            mh.strLink = konto.info;
            mh.byCRC32Segment = new byte[4];
            mhl.Add(mh);

            // The lazy match stops at the first "/" or "." after "/datei", so ".../datei1234.htm"
            // gives "1234".
            string id = Regex.Match(mh.strLink, "/datei(.*?)[/\\.]").Groups[1].Value;

            string file_data = httpClient.GETResponse("http://api.netload.in/info.php?auth=" + AUTH + "&file_id=" + id + "&bz=1");
            string[] file_data_array = file_data.Split(';');

            if (file_data_array.Length > 1)
            {
                // The fields are split on ";": field 1 is the subject, field 2 the link and field
                // 3 the status.
                if (file_data_array[3].Contains("offline"))
                    throw new Exception("This file has been removed");

                mh.strLink = file_data_array[2];
                mh.strSubject = file_data_array[1];
                mhl.Add(mh);
            }
            return mhl.ToArray();
        }

        public override void Logout()
        {
            httpClient.Clean();
        }

        /// <summary>
        /// Wysłanie plików
        /// </summary>
        public override void UploadHTTP(Task zadanie, string[] to, string subject, string text, string file, string attName)
        {
            // The reply from getserver.php is used directly as the upload URL.
            string site = httpClient.GETResponse("http://api.netload.in/getserver.php");
            string postdata = "auth=" + AUTH + "&modus=file_upload&file=file_link&";

            if (konto.login != "")
                postdata += "user_id=" + HttpUtility.UrlEncode(konto.login) + "&user_password=" + HttpUtility.UrlEncode(konto.haslo) + "&";

            string result = httpClient.SendFile2(zadanie, site, postdata, "file_link", "", file, attName);
            if (result.Contains("upload_failed") || result.Contains("prepare_failed"))
                throw new Exception("Upload Failed - " + result);

            // On success, field 3 of the reply becomes the path-encoded link code and field 4 the
            // edit password.
            if (result.Contains("UPLOAD_OK"))
            {
                string[] temp = result.Split(';');

                zadanie.hc.HashCodeClear = HttpUtility.UrlPathEncode(temp[3]);
                zadanie.hc.EditPassword = temp[4];
            }
        }

        /// <summary>
        /// Pobranie informacji o ilości wysłanych bajtów
        /// </summary>
        public override string GetQuota()
        {
            // Always returns an empty string.
            return "";
        }
    }
}
