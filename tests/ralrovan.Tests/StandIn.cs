using System.Net;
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
    }
}
