using System;
using System.IO;
using System.Linq;
using System.Net;
using SiteStandIn;
using Xunit;

namespace ralrovan.Tests
{
    public class HotFileTests
    {
        public HotFileTests()
        {
            StandIn.Start();
        }

        /// <summary>Upload, info (a size shown in Kb and one in Mb), and the free route: wait, captcha, the same bytes.</summary>
        [Fact]
        public void UploadInfoAndFreeDownload()
        {
            foreach (int size in new[] { 300 * 1024, 1536 * 1024 })
            {
                string file = StandIn.NewFile("plik.bin", size);
                string link = StandIn.Upload("hotfile.com", file)[0];
                Tuple<int, string> info = StartTests.Start("info", "hotfile.com", link);
                Assert.Contains("name: plik.bin", info.Item2);
                Assert.Contains("size: " + size, info.Item2);
                if (size > 1024 * 1024)
                    continue;
                string copy = file + ".copy";
                using (CaptchaWindow window = new CaptchaWindow(() => Hosts.LastCode))
                {
                    Assert.Equal(0, StartTests.Start("download", "hotfile.com", link, copy).Item1);
                    Assert.Equal(1, window.Shown);
                }
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(copy));
            }
        }

        [Fact]
        public void AccountDownloadResumesPartialFile()
        {
            string file = StandIn.NewFile("konto.bin", 200000);
            string link = StandIn.Upload("hotfile.com", file)[0];
            string copy = file + ".part";
            File.WriteAllBytes(copy, File.ReadAllBytes(file).Take(70000).ToArray());
            Assert.Equal(0, StartTests.Start("download", "hotfile.com", link, copy, "premium1", "sekret").Item1);
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(copy));
        }

        [Fact]
        public void WrongCaptchaEndsInIncorrectCode()
        {
            string file = StandIn.NewFile("zly.bin", 5000);
            string link = StandIn.Upload("hotfile.com", file)[0];
            using (new CaptchaWindow(() => "zły kod"))
            {
                Tuple<int, string> run = StartTests.Start("download", "hotfile.com", link, file + ".copy");
                Assert.Equal(1, run.Item1);
                Assert.Contains(Lang.GetValue("MailClients", "IncorrectCode"), run.Item2);
            }
        }

        [Fact]
        public void KilledFileIsRemoved()
        {
            string[] links = StandIn.Upload("hotfile.com", StandIn.NewFile("usun.bin", 5000));
            new WebClient().DownloadString(links[1]);
            Tuple<int, string> run = StartTests.Start("info", "hotfile.com", links[0]);
            Assert.Equal(1, run.Item1);
            Assert.Contains("This file has been removed", run.Item2);
        }
    }
}
