/*
 * Drives the Volný webmail site by fetching and posting its HTML pages through one shared
 * httpClient. Login posts the credentials and keeps the returned page, which GetQuota later reads
 * for free space. UploadHTTP and Logout build their URLs from the last response URI, so Login or
 * Register must run first. Register fetches a verification image, lightens it and raises
 * EnterToken so TokenText is filled before the form is posted. Failures are found by matching
 * Czech page text and are thrown as exceptions with localized messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using ralrovan;

namespace ralrovan.MailClients
{
	class Volny : MailClient
	{
		ralrovan.HttpClient httpClient;
		string strPage;
		string login;

		public Volny()
		{
			base.Name = "Volný";
			base.Host = "volny.cz";
			base.Icon = VolnyClient.Properties.Resources.volny;

			base.CanDownload = false;
			base.CanUploadHTTP = true;
			base.CanUploadSMTP = true;
			base.CanRegister = true;
			base.CanForward = false;

			base.SMTPServer = "smtp.volny.cz";
			base.SMTPPort = 25;
			base.SMTPSSL = false;
		}

		public override MailClient NewInstance()
		{
			return new Volny();
		}

		public override void Login(string strLogin, string strPassword)
		{
			httpClient = new HttpClient();
			var rnd = new Random();

			login = strLogin;
			httpClient.GETResponse("http://mail.volny.cz/");

			// Cuts the query string off the redirected address; if that address has no '?',
			// IndexOf gives -1 and Remove throws.
			String url = httpClient.myResponse.ResponseUri.OriginalString.Remove(httpClient.myResponse.ResponseUri.OriginalString.IndexOf("?"));
			// The random x and y values (0–70 and 0–20) stand in for a click on the image submit
			// button.
			strPage = httpClient.POSTResponse(url, "__USER_CLASS=&login=" + WebUtility.UrlEncode(strLogin) + "&domain=volny.cz&passwd=" + WebUtility.UrlEncode(strPassword) + "&action_login.x=" + rnd.Next(71) + "&action_login.y=" + rnd.Next(21));
			// Each ".?.?" lets an accented letter match one or two characters of the page text.
			if (Regex.IsMatch(strPage, "Neplatn.?.? u.?.?ivatelsk.?.? jm.?.?no nebo heslo"))
				throw new Exception(Lang.GetValue("MailClients", "BadUsernameOrPassword"));
		}

		public override void Logout()
		{
			try
			{
				// Swaps the script name in the current URL for logout.php; errors are ignored, but
				// Clean always runs.
				string strLogout = Regex.Replace(httpClient.myResponse.ResponseUri.OriginalString, "/[^/]*\\.php", "/logout.php");
				httpClient.GETResponse(strLogout);
			}
			catch { }
			finally { httpClient.Clean(); }
		}

		public override string GetQuota()
		{
			// Returns an empty string when the page has no free-space element.
			return Regex.Match(strPage, "id=\"volne-misto\">(.*?)<").Groups[1].Value.Replace("&nbsp;", "");
		}

		public override ralrovan.Account Register(string login, string haslo)
		{
			httpClient = new HttpClient();
			// Login is cut to 20 characters and the password to 15.
			if (login.Length > 20) login = login.Remove(20);
			if (haslo.Length > 15) haslo = haslo.Remove(15);

			strPage = httpClient.GETResponse("http://sluzby.volny.cz/aktivace-pripojeni-email/?from=mail");
			string strImageUrl = "http://sluzby.volny.cz" + Regex.Match(strPage, "\"(/getimage\\.php\\?name=[0-9a-f]*\\.jpg)\"").Groups[1].Value;
			Bitmap btm = httpClient.ImageResponse(strImageUrl);
			for (int i = 0; i < btm.Width; i++)
				for (int j = 0; j < btm.Height; j++)
				{
					Color c = btm.GetPixel(i, j);
					// Pixels whose red, green and blue values are all above 165 become pure white,
					// so only the darker strokes remain.
					if (c.R > 165 && c.G > 165 && c.B > 165) btm.SetPixel(i, j, Color.White);
				}

			// TokenText must be set by the time EnterToken returns, because the form post below
			// reads it.
			EnterToken(new TokenEventArgs(btm));
			btm.Dispose();

			string encLogin = WebUtility.UrlEncode(login);
			string encHaslo = WebUtility.UrlEncode(haslo);
			// The email field is the login followed by "@volny.cz", URL-encoded as %40.
			strPage = httpClient.POSTResponse("http://sluzby.volny.cz/aktivace-pripojeni-email/", "username=" + encLogin + "&password=" + encHaslo + "&password_confirm=" + encHaslo + "&email=" + encLogin + "%40volny.cz&alias=&aliasdomain=&year_of_birth=&sex=&region=-1&random_text=" + WebUtility.UrlEncode(TokenText) + "&agree=1&media=&acquisitor=MAIL_MAIL&godfather=&dealer_id=");
			if (Regex.IsMatch(strPage, "Zadan.? text nesouhlas.? s obr.?zkem"))
				throw new Exception(Lang.GetValue("MailClients", "IncorrectCode"));
			if (!Regex.IsMatch(strPage, "Va.?e u.?ivatelsk.? jm.?no bude aktivn.?"))
				throw new Exception(Lang.GetValue("MailClients", "CannotCreateAccount"));

			return new ralrovan.Account(Host, login, haslo);
		}

		public override void UploadHTTP(Task zadanie, string[] to, string subject, string text, string file, string attName)
		{
			string To = "";
			foreach (string s in to)
				To += s + ", ";
			// Drops the trailing ", ", so an empty recipient array makes Remove(-2) throw.
			To = To.Remove(To.Length - 2);

			string url = httpClient.myResponse.ResponseUri.OriginalString;
			// Without a query string the current URL is used unchanged.
			if (url.Contains("?")) url = url.Remove(httpClient.myResponse.ResponseUri.OriginalString.IndexOf("?")).Replace("login.php", "compose.php");
			string page = httpClient.GETResponse(url + "?mode=new");

			string astoreUid = Regex.Match(page, "name=\"astore_uid\" value=\"([a-f0-9]*)\"").Groups[1].Value;
			var rnd = new Random();
			string t = "astore_uid=" + WebUtility.UrlEncode(astoreUid) + "&re_message_id=&re_references=&folder=&sort=&html_mode=&from=0&to=" + WebUtility.UrlEncode(To) + "&addrbook_to=&cc=&addrbook_cc=&bcc=&addrbook_bcc=&subject=" + WebUtility.UrlEncode(subject) + "&priority=0&msg=" + WebUtility.UrlEncode(text) + "&copyfolder=Sent&spellcheck_lang=&spellcheck=0&attach.x=" + rnd.Next(119) + "&attach.y=" + rnd.Next(21);
			// The first post sends the attach button's coordinates and the file; the same form
			// with "send" in place of "attach" then sends the message.
			page = httpClient.SendFile2(zadanie, url, t, "file_1", "", file, attName);
			t = t.Replace("attach", "send");
			page = httpClient.POSTResponse(url, t);

			// The page text is appended to the error only when it is shorter than 400 characters.
			if (!Regex.IsMatch(page, "Zpr.?.?va byla odesl.?.?na"))
				throw new Exception(Lang.GetValue("MailClients", "SendingError") + (page.Length < 400 ? " - " + page : ""));
		}
	}
}
