// Stand-in for rapidshare.com, api.rapidshare.com and its file servers (rs123.rapidshare.com,
// rs123l3.rapidshare.com, ...): the API (upload server, file check, account details), upload,
// the free route (a wait before the dlf form's address gives the file) and the account route.
using System;
using System.Collections.Generic;

namespace SiteStandIn
{
    static class RapidShare
    {
        const int Wait = 1;
        /// <summary>Downloads the free route started, by their token: the file and when it may begin.</summary>
        static readonly Dictionary<string, KeyValuePair<StoredFile, DateTime>> started = new Dictionary<string, KeyValuePair<StoredFile, DateTime>>();

        public static void Api(Request rq)
        {
            rq.ContentType = "text/plain; charset=utf-8";
            string sub = rq["sub"];
            if (sub == "nextuploadserver_v1")
                rq.Html(new Random().Next(100, 999).ToString());
            else if (sub == "checkfiles_v1")
            {
                StoredFile file = Hosts.Held(rq["files"]);
                rq.Html(file == null || file.Name != rq["filenames"] ? rq["files"] + "," + rq["filenames"] + ",0,0,0,0,0"
                    : file.Id + "," + file.Name + "," + file.Data.Length + ",42,1,l3," + Server.Md5(file.Key).ToUpper());
            }
            else if (sub == "getaccountdetails_v1")
            {
                // The account is read from the posted form only: an address with a password in it ends up in logs.
                HostAccount account = Hosts.Account("rapidshare.com", rq.Form["login"], rq.Form["password"]);
                if (account != null && account.Kind == "premium" && rq["type"] == "prem")
                    rq.Html("accountid=" + account.Login + "\ntype=prem\npremkbleft=" + account.Left + "\n");
                else if (account != null && account.Kind == "collector" && rq["type"] == "col")
                    rq.Html("accountid=" + account.Login + "\ntype=col\npoints=0\n");
                else
                    rq.Html("ERROR: Login failed. Password incorrect or account not found.");
            }
            else
                rq.NotFound();
        }

        public static void Serve(Request rq)
        {
            string[] path = rq.Path.Split('/');
            StoredFile file = path.Length == 4 && path[1] == "files" ? Hosts.Held(path[2]) : null;
            if (rq.Path == "/cgi-bin/upload.cgi" && rq.Files.ContainsKey("filecontent"))
                Upload(rq);
            else if (file != null && file.Name == path[3] && rq.Host == "rapidshare.com" && rq["killcode"] == Server.Md5(file.Key))
            {
                file.Killed = true;
                rq.Html("<html><body>The file has been deleted.</body></html>");
            }
            else if (file != null && file.Name == path[3] && rq["l"] != "")
            {
                HostAccount account = Hosts.Account("rapidshare.com", rq["l"], rq["p"]);
                if (account != null && account.Kind == "premium")
                    rq.File(file.Data);
                else
                    rq.Html("<html><body><h1>Error</h1>Your Premium Account has not been found.</body></html>");
            }
            else if (file != null && file.Name == path[3] && rq["dl.start"] == "Free")
            {
                string token = Server.Hex(16);
                started[token] = new KeyValuePair<StoredFile, DateTime>(file, DateTime.UtcNow.AddSeconds(Wait));
                rq.Html("<html><body>\n<script type=\"text/javascript\">var c=" + Wait + ";</script>\n<form name=\"dlf\" action=\"http://" + rq.Host + "/files/" + token + "/" + file.Name + "\" method=\"post\">\n"
                    + "<input type=\"submit\" value=\"Download\" />\n</form>\n</body></html>");
            }
            else if (path.Length == 4 && started.ContainsKey(path[2]) && DateTime.UtcNow >= started[path[2]].Value)
                rq.File(started[path[2]].Key.Data);
            else if (path.Length == 4 && started.ContainsKey(path[2]))
                rq.Html("<html><body><h1>Error</h1>You have to wait before the download.</body></html>");
            else if (file != null && file.Name == path[3])
                rq.Html("<html><body>\n<form action=\"http://" + rq.Host + rq.Path + "\" method=\"post\"><input type=\"submit\" name=\"dl.start\" value=\"Free\" /></form>\n</body></html>");
            else
                rq.Html("<html><body><h1>Error</h1>The file could not be found.</body></html>");
        }

        static void Upload(Request rq)
        {
            HostAccount account = null;
            if (rq["login"] != "")
                account = Hosts.Account("rapidshare.com", rq["login"], rq["password"]);
            else if (rq["freeaccountid"] != "")
                account = Hosts.Account("rapidshare.com", rq["freeaccountid"], rq["password"]);
            rq.ContentType = "text/plain; charset=utf-8";
            if ((rq["login"] != "" || rq["freeaccountid"] != "") && account == null)
            {
                rq.Html("ERROR: Login failed.\n");
                return;
            }
            StoredFile file = Hosts.Store(rq.Files["filecontent"].Key, rq.Files["filecontent"].Value);
            string link = "http://rapidshare.com/files/" + file.Id + "/" + file.Name;
            rq.Html("COMPLETE\n" + link + ".html\n" + link + "?killcode=" + Server.Md5(file.Key) + "\n" + file.Data.Length + "\n");
        }
    }
}
