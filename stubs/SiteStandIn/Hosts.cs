// Shared by the stand-in's file hosts and mail: their accounts (accounts.txt), the files
// uploaded to them (kept in memory) and the captcha codes they issue, drawn into pictures.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace SiteStandIn
{
    public class StoredFile
    {
        public string Id, Key, Name;
        public byte[] Data;
        public bool Killed;
    }

    public class HostAccount
    {
        public string Host, Login, Password, Kind;
        /// <summary>RapidShare: the traffic left, in KB; Volný: the free space, in bytes.</summary>
        public long Left;
    }

    public static class Hosts
    {
        static readonly List<HostAccount> accounts = new List<HostAccount>();
        static readonly Dictionary<string, StoredFile> files = new Dictionary<string, StoredFile>();
        static readonly Dictionary<string, string> captchas = new Dictionary<string, string>();
        static readonly Random random = new Random();
        static int lastId = 1000;

        /// <summary>The code of the last captcha issued.</summary>
        public static string LastCode;

        public static void Register(Dictionary<string, Action<Request>> sites)
        {
            foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt"), Encoding.UTF8))
            {
                string[] f = line.Split(' ');
                if (f[0] == "account")
                    accounts.Add(new HostAccount { Host = f[1], Login = f[2], Password = f[3], Kind = f[4], Left = f.Length > 5 ? long.Parse(f[5]) : 0 });
            }
            sites["hotfile.com"] = sites["*.hotfile.com"] = HotFile.Serve;
            sites["api.recaptcha.net"] = HotFile.ReCaptcha;
            sites["netload.in"] = sites["*.netload.in"] = NetLoad.Serve;
            sites["api.netload.in"] = NetLoad.Api;
            sites["rapidshare.com"] = sites["*.rapidshare.com"] = RapidShare.Serve;
            sites["api.rapidshare.com"] = RapidShare.Api;
            sites["sluzby.volny.cz"] = Volny.Register;
            sites["mail.volny.cz"] = Volny.Mail;
        }

        public static HostAccount Account(string host, string login, string password)
        {
            return accounts.Find(a => a.Host == host && a.Login == login && a.Password == password);
        }

        public static bool Exists(string host, string login)
        {
            return accounts.Exists(a => a.Host == host && a.Login == login);
        }

        public static void Add(HostAccount account)
        {
            accounts.Add(account);
        }

        public static StoredFile Store(string name, byte[] data)
        {
            StoredFile file = new StoredFile { Id = (++lastId).ToString(), Key = Server.Hex(8), Name = name, Data = data };
            files[file.Id] = file;
            return file;
        }

        /// <summary>A file that is held and not killed, by its id.</summary>
        public static StoredFile Held(string id)
        {
            StoredFile file;
            return id != null && files.TryGetValue(id, out file) && !file.Killed ? file : null;
        }

        /// <summary>Issues a captcha code; returns the id it is checked by.</summary>
        public static string NewCaptcha()
        {
            string id = Server.Hex(24);
            lock (random)
                captchas[id] = LastCode = random.Next(10000, 99999).ToString();
            return id;
        }

        /// <summary>Whether the answer is the code issued under id; each code is checked once.</summary>
        public static bool CheckCaptcha(string id, string answer)
        {
            string code;
            if (id == null || !captchas.TryGetValue(id, out code))
                return false;
            captchas.Remove(id);
            return code == answer.Trim();
        }

        /// <summary>The captcha's code drawn dark on a light, speckled picture.</summary>
        public static void CaptchaPicture(Request rq, string id, ImageFormat format)
        {
            string code;
            captchas.TryGetValue(id ?? "", out code);
            using (Bitmap picture = new Bitmap(150, 50))
            using (Graphics g = Graphics.FromImage(picture))
            using (Font font = new Font(FontFamily.GenericSansSerif, 22, FontStyle.Bold))
            using (MemoryStream data = new MemoryStream())
            {
                g.Clear(Color.FromArgb(230, 230, 220));
                lock (random)
                    for (int i = 0; i < 300; i++)
                        picture.SetPixel(random.Next(150), random.Next(50), Color.FromArgb(200, 200, 190));
                g.DrawString(code ?? "", font, Brushes.DarkBlue, 12, 8);
                picture.Save(data, format);
                rq.ContentType = format == ImageFormat.Jpeg ? "image/jpeg" : "image/png";
                rq.Body = data.ToArray();
            }
        }
    }
}
