using System;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace ralrovan.MailClients
{
    /// <summary>
    /// A mail box or file host the program sends file pieces through.
    /// </summary>
    public abstract class MailClient
    {
        public string Name, Host, SMTPServer, TokenText;
        public Image Icon;
        public bool CanDownload, CanUploadHTTP, CanUploadSMTP, CanRegister, CanForward, SMTPSSL, IsHTTP;
        public int SMTPPort;
        /// <summary>Owner window of the dialogs.</summary>
        public Form Parent;

        public abstract MailClient NewInstance();
        public abstract void Login(string login, string haslo);
        public abstract void Logout();
        public abstract string GetQuota();
        public abstract void UploadHTTP(Task zadanie, string[] to, string subject, string text, string file, string attName);

        public virtual void Login(Account acc)
        {
            Login(acc.login, acc.haslo);
        }

        public virtual Account Register(string login, string haslo)
        {
            throw new NotSupportedException(Name + ": Register");
        }

        public virtual MailHeader[] GetMails(byte[] crc32, int segments)
        {
            throw new NotSupportedException(Name + ": GetMails");
        }

        public virtual HttpWebResponse GetAttachment(MailHeader mh, int start)
        {
            throw new NotSupportedException(Name + ": GetAttachment");
        }

        /// <summary>
        /// With a picture, asks for the code it shows and keeps it in TokenText;
        /// without, waits the given time (TokenText says why).
        /// </summary>
        public void EnterToken(TokenEventArgs e)
        {
            if (e.Image != null)
                using (ralrovan.EnterToken dialog = new ralrovan.EnterToken(e.Image, "", "") { Owner = e.Parent })
                    TokenText = dialog.Ret()[0];
            else
                Thread.Sleep(e.Milliseconds);
        }
    }

    /// <summary>
    /// Base of the file hosts: a file is reached by its link instead of a mail.
    /// </summary>
    public abstract class HttpLinks : MailClient
    {
    }

    public struct MailHeader
    {
        public string strLink, strSubject;
        public byte[] byCRC32Segment;
    }
}
