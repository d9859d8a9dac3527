using System;
using System.IO;
using System.Linq;
using System.Net;
using SiteStandIn;
using Xunit;

namespace ralrovan.Tests
{
    public class FileHostTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one. StandIn.Start
        /// starts the server and sets the proxy only on its first call.
        /// </summary>
        public FileHostTests()
        {
            StandIn.Start();
        }

        /// <summary>
        /// Upload, info (HotFile shows one size in Kb, one in Mb), and the free route: its wait,
        /// the captchas it asks, the same bytes back.
        /// </summary>
        [Theory]
        [InlineData("hotfile.com", 1)]
        [InlineData("netload.in", 1)]
        [InlineData("rapidshare.com", 0)]
        public void UploadInfoAndFreeDownload(string host, int captchas)
        {
            // 300 * 1024 is 307200 bytes and 1536 * 1024 is 1572864 bytes. Info must print the
            // exact byte count for both sizes, but only 307200 is not above 1048576, so only that
            // size goes on to the free download.
            foreach (int size in new[] { 300 * 1024, 1536 * 1024 })
            {
                string file = StandIn.NewFile("plik.bin", size);
                string link = StandIn.Upload(host, file)[0];
                Tuple<int, string> info = StartTests.Start("info", host, link);
                Assert.Contains("plik.bin", info.Item2);
                Assert.Contains("size: " + size, info.Item2);
                if (size > 1024 * 1024)
                    continue;
                string copy = file + ".copy";
                using (CaptchaWindow window = new CaptchaWindow(() => Hosts.LastCode))
                {
                    Assert.Equal(0, StartTests.Start("download", host, link, copy).Item1);
                    Assert.Equal(captchas, window.Shown);
                }
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(copy));
            }
        }

        /// <summary>netload.in's premium2 has a password with a form's reserved characters.</summary>
        [Theory]
        [InlineData("hotfile.com", "premium1", "sekret")]
        [InlineData("netload.in", "premium2", "se&kret+1")]
        [InlineData("rapidshare.com", "premium1", "sekret")]
        public void AccountDownloadResumesPartialFile(string host, string login, string password)
        {
            string file = StandIn.NewFile("konto.bin", 200000);
            string link = StandIn.Upload(host, file)[0];
            string copy = file + ".part";
            File.WriteAllBytes(copy, File.ReadAllBytes(file).Take(70000).ToArray());
            Assert.Equal(0, StartTests.Start("download", host, link, copy, login, password).Item1);
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(copy));
        }

        [Theory]
        [InlineData("hotfile.com")]
        [InlineData("netload.in")]
        public void WrongCaptchaEndsInIncorrectCode(string host)
        {
            string file = StandIn.NewFile("zly.bin", 5000);
            string link = StandIn.Upload(host, file)[0];
            using (new CaptchaWindow(() => "zły kod"))
            {
                Tuple<int, string> run = StartTests.Start("download", host, link, file + ".copy");
                Assert.Equal(1, run.Item1);
                Assert.Contains(Lang.GetValue("MailClients", "IncorrectCode"), run.Item2);
            }
        }

        [Theory]
        [InlineData("hotfile.com")]
        [InlineData("netload.in")]
        public void DeletedFileIsRemoved(string host)
        {
            string[] links = StandIn.Upload(host, StandIn.NewFile("usun.bin", 5000));
            new WebClient().DownloadString(links[1]);
            Tuple<int, string> run = StartTests.Start("info", host, links[0]);
            Assert.Equal(1, run.Item1);
            Assert.Contains("This file has been removed", run.Item2);
        }

        [Fact]
        public void NetLoadUploadCarriesTheAccount()
        {
            string file = StandIn.NewFile("konto.bin", 5000);
            Tuple<int, string> run = StartTests.Start("upload", "netload.in", file, "premium1", "zle");
            Assert.Equal(1, run.Item1);
            Assert.Contains("Upload Failed - prepare_failed", run.Item2);
            Assert.StartsWith("http://netload.in/datei", StandIn.Upload("netload.in", file, "premium2", "se&kret+1")[0]);
        }

        [Fact]
        public void RapidShareQuotaByAccountKind()
        {
            Assert.Contains("Traffic left: 4.77 GB", StartTests.Start("quota", "rapidshare.com", "premium1", "sekret").Item2);
            Assert.Contains("Collector's account", StartTests.Start("quota", "rapidshare.com", "kolekcja", "sekret").Item2);
            Tuple<int, string> run = StartTests.Start("quota", "rapidshare.com", "premium1", "zle");
            Assert.Equal(1, run.Item1);
            Assert.Contains("Account invalid!", run.Item2);
        }
    }
}
