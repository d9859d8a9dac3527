/*
 * Drives the volny.cz register, quota and send commands through StartTests.Start, with the
 * constructor calling StandIn.Start before each test; Quota reads the free space from the quota
 * command's output.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using SiteStandIn;
using Xunit;

namespace ralrovan.Tests
{
    public class VolnyTests
    {
        public VolnyTests()
        {
            StandIn.Start();
        }

        static long Quota(string login, string password)
        {
            Tuple<int, string> run = StartTests.Start("quota", "volny.cz", login, password);
            Assert.Equal(0, run.Item1);
            // Only the first run of digits is taken, so any earlier number in the output would be
            // read instead.
            return long.Parse(Regex.Match(run.Item2, @"\d+").Value);
        }

        /// <summary>Register (the captcha answered), log in, send a mail with a file, log out: the free space shrinks by the mail.</summary>
        [Fact]
        public void RegisterThenSendShrinksQuota()
        {
            // A random eight-hex-digit suffix gives a fresh login on every run.
            string login = "tester" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The window answers the captcha with Hosts.LastCode; Shown must be 1, so registration
            // prompts exactly once.
            using (CaptchaWindow window = new CaptchaWindow(() => Hosts.LastCode))
            {
                Assert.Equal(0, StartTests.Start("register", "volny.cz", login, "haslo123").Item1);
                Assert.Equal(1, window.Shown);
            }
            long before = Quota(login, "haslo123");
            string file = StandIn.NewFile("zalacznik.bin", 40000);
            Tuple<int, string> sent = StartTests.Start("send", "volny.cz", login, "haslo123", "ktos@example.com", "Plik", "Treść", file);
            Assert.Equal(0, sent.Item1);
            // The drop is the 40000-byte file plus the body's UTF-8 size: "Treść" is 7 bytes (ś
            // and ć take two each), so 40007.
            Assert.Equal(before - 40000 - Encoding.UTF8.GetByteCount("Treść"), Quota(login, "haslo123"));
        }

        [Fact]
        public void WrongCaptchaOrPasswordFail()
        {
            // With the answer "000", registration must exit with 1 and print the IncorrectCode
            // text.
            using (new CaptchaWindow(() => "000"))
            {
                Tuple<int, string> run = StartTests.Start("register", "volny.cz", "nowy" + Guid.NewGuid().ToString("N").Substring(0, 8), "haslo123");
                Assert.Equal(1, run.Item1);
                Assert.Contains(Lang.GetValue("MailClients", "IncorrectCode"), run.Item2);
            }
            Tuple<int, string> login = StartTests.Start("quota", "volny.cz", "obsazeny", "zle-haslo");
            Assert.Equal(1, login.Item1);
            Assert.Contains(Lang.GetValue("MailClients", "BadUsernameOrPassword"), login.Item2);
        }
    }
}
