/*
 * Runs Program.Main in-process with console output captured, so tests can check both the exit code
 * and the printed text; a run with no arguments must list every expected host.
 */
using System;
using System.IO;
using Xunit;

namespace ralrovan.Tests
{
    public class StartTests
    {
        /// <summary>Runs the start with these arguments; returns its exit code and what it printed.</summary>
        public static Tuple<int, string> Start(params string[] args)
        {
            // Keeps the real writer so the finally block can restore it even if Main throws;
            // otherwise later tests would keep printing into this run's buffer.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return Tuple.Create(Program.Main(args), output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void ListsAllEnginesAndHosts()
        {
            Tuple<int, string> run = Start();
            Assert.Equal(0, run.Item1);
            // Each name must appear after two spaces, so a match inside other text without that
            // indent doesn't count.
            foreach (string name in new[] { "uploadteam.org", "ufs.pl", "p2m4u.pl", "moorteam.pl", "moor-p2m.pl", "mail2you.pl", "fuzja.com", "p2m.com.pl", "unlimitedfile.pl", "piramida.org.pl",
                "hotfile.com", "netload.in", "rapidshare.com", "volny.cz" })
                Assert.Contains("  " + name, run.Item2);
        }
    }
}
