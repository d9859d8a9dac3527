/*
 * Console entry point: the first argument picks a command, and the search engine or mail client it
 * names is found among this assembly's concrete classes. That plug-in is then driven through
 * login, the operation and console output. Any exception ends with its message and exit code 1. An
 * unknown command or a wrong argument count throws the usage text, so it is printed the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using ralrovan.MailClients;
using ralrovan.Search;

namespace ralrovan
{
    /// <summary>
    /// The start: finds the search engines and mail clients the way the plug-in host does and runs one command.
    /// </summary>
    public static class Program
    {
        const string Usage = "ralrovan.exe search <engine> <query> <login> <password>\n"
            + "ralrovan.exe info <host> <link>\n"
            + "ralrovan.exe download <host> <link> <file> [<login> <password>]\n"
            + "ralrovan.exe upload <host> <file> [<login> <password>]\n"
            + "ralrovan.exe quota|register <host> <login> <password>\n"
            + "ralrovan.exe send <host> <login> <password> <to> <subject> <text> <file>";

        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                Run(args);
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>Every class of the plug-ins that is a T, one instance each.</summary>
        public static List<T> Plugins<T>()
        {
            // Scans this assembly's types and skips abstract classes and interfaces, so MailClient
            // and HttpLinks themselves are left out. Each match needs a public parameterless
            // constructor or Activator.CreateInstance throws, and every call makes fresh
            // instances.
            List<T> plugins = new List<T>();
            foreach (Type type in typeof(Program).Assembly.GetTypes())
                if (typeof(T).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface)
                    plugins.Add((T)Activator.CreateInstance(type));
            return plugins;
        }

        static SearchEngine Engine(string name)
        {
            // Takes the first plug-in whose Name matches exactly, case included; Find's null
            // becomes an exception.
            SearchEngine engine = Plugins<SearchEngine>().Find(e => e.Name == name);
            if (engine == null)
                throw new Exception("Unknown search engine: " + name);
            return engine;
        }

        static MailClient Client(string host)
        {
            MailClient client = Plugins<MailClient>().Find(c => c.Host == host);
            if (client == null)
                throw new Exception("Unknown host: " + host);
            return client;
        }

        static void Run(string[] args)
        {
            // With no arguments, the plug-ins and usage are listed and Main returns 0.
            string command = args.Length > 0 ? args[0] : "";
            if (command == "")
            {
                Console.WriteLine("Search engines:");
                foreach (SearchEngine engine in Plugins<SearchEngine>())
                    Console.WriteLine("  " + engine.Name);
                Console.WriteLine("Mail clients:");
                foreach (MailClient client in Plugins<MailClient>())
                    Console.WriteLine("  " + client.Host + " (" + client.Name + ")");
                Console.WriteLine(Usage);
            }
            else if (command == "search" && args.Length == 5)
            {
                SearchEngine engine = Engine(args[1]);
                // Progress and each find are printed as Search raises them.
                engine.SearchProgressEvent += (s, e) => Console.WriteLine(e.Percent + "%");
                engine.SearchFoundEvent += (s, e) => Console.WriteLine(e.Found + "\t" + e.Url + "\t" + e.Category);
                engine.Search(args[2], args[3], args[4]);
            }
            else if (command == "info" && args.Length == 3)
            {
                MailClient client = Client(args[1]);
                Account account = new Account();
                account.info = args[2];
                client.Login(account);
                // The link goes in through Account.info. GetMails is called with a zeroed
                // four-byte CRC and one segment, and the answer is read as header 0 holding the
                // link, and header 1 holding the name in strSubject and the size in strLink. Fewer
                // than two headers throws IndexOutOfRangeException, which Main reports.
                MailHeader[] headers = client.GetMails(new byte[4], 1);
                Console.WriteLine("link: " + headers[0].strLink);
                Console.WriteLine("name: " + headers[1].strSubject);
                Console.WriteLine("size: " + headers[1].strLink);
            }
            else if (command == "download" && (args.Length == 4 || args.Length == 6))
            {
                MailClient client = Client(args[1]);
                // With four arguments, Login gets an account with empty login and password.
                Account account = args.Length == 6 ? new Account(client.Host, args[4], args[5]) : new Account();
                account.info = args[2];
                client.Login(account);
                MailHeader[] headers = client.GetMails(new byte[4], 1);
                // Resume: an existing file's length becomes the start byte, so a 1000-byte partial
                // file asks for bytes from 1000 on.
                long start = File.Exists(args[3]) ? new FileInfo(args[3]).Length : 0;
                // A null response counts as failure, with Lang's Main/Error text as the message.
                HttpWebResponse response = client.GetAttachment(headers[0], (int)start);
                if (response == null)
                    throw new Exception(Lang.GetValue("Main", "Error"));
                // A server that ignores the range sends the whole file again.
                using (FileStream file = new FileStream(args[3], response.StatusCode == HttpStatusCode.PartialContent ? FileMode.Append : FileMode.Create))
                using (Stream stream = response.GetResponseStream())
                    stream.CopyTo(file);
                Console.WriteLine(args[3] + ": " + new FileInfo(args[3]).Length + " B");
            }
            else if (command == "upload" && (args.Length == 3 || args.Length == 5))
            {
                MailClient client = Client(args[1]);
                if (args.Length == 5)
                    client.Login(args[3], args[4]);
                Task task = new Task();
                // Uploads with no recipients, subject or text. The client fills task.hc with the
                // file's link and its delete link, which are printed next.
                client.UploadHTTP(task, new string[0], "", "", args[2], Path.GetFileName(args[2]));
                Console.WriteLine(task.hc.HashCodeClear);
                Console.WriteLine(task.hc.EditPassword);
            }
            else if (command == "quota" && args.Length == 4)
            {
                MailClient client = Client(args[1]);
                client.Login(args[2], args[3]);
                Console.WriteLine(client.GetQuota());
            }
            else if (command == "register" && args.Length == 4)
            {
                // Register is called without logging in first.
                Account account = Client(args[1]).Register(args[2], args[3]);
                Console.WriteLine(account.login + " " + account.haslo);
            }
            else if (command == "send" && args.Length == 8)
            {
                MailClient client = Client(args[1]);
                client.Login(args[2], args[3]);
                // Sends the file to the one recipient given, then logs out.
                client.UploadHTTP(new Task(), new string[] { args[4] }, args[5], args[6], args[7], Path.GetFileName(args[7]));
                client.Logout();
                Console.WriteLine("OK");
            }
            else
                throw new Exception(Usage);
        }
    }
}
