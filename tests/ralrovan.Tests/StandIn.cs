using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Net.Sockets;
using Xunit;

// The tests share the console the start prints to and the stand-in's state: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ralrovan.Tests
{
    /// <summary>Starts the stand-in web server once, on a free port, and sends every request through it.</summary>
    public static class StandIn
    {
        static bool started;

        public static void Start()
        {
            if (started)
                return;
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            SiteStandIn.Server.Start(port);
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            started = true;
        }

        /// <summary>A new file of random bytes in the temp folder.</summary>
        public static string NewFile(string name, int size)
        {
            byte[] data = new byte[size];
            new Random().NextBytes(data);
            string path = Path.Combine(Path.GetTempPath(), "ralrovan-" + Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>Uploads the file through the start; returns its link and its delete link.</summary>
        public static string[] Upload(string host, string file, params string[] account)
        {
            Tuple<int, string> run = StartTests.Start(new[] { "upload", host, file }.Concat(account).ToArray());
            Assert.Equal(0, run.Item1);
            return run.Item2.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
