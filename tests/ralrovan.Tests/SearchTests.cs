using System;
using System.Linq;
using System.Text.RegularExpressions;
using SiteStandIn;
using Xunit;

namespace ralrovan.Tests
{
    public class SearchTests
    {
        static readonly string[] checkLogin = { "ufs.pl", "moor-p2m.pl", "fuzja.com", "p2m.com.pl", "uploadteam.org", "piramida.org.pl" };
        static readonly string[] checkHits = { "ufs.pl", "moor-p2m.pl", "fuzja.com", "p2m.com.pl", "uploadteam.org", "piramida.org.pl", "unlimitedfile.pl", "moorteam.pl", "p2m4u.pl" };

        public SearchTests()
        {
            StandIn.Start();
        }

        /// <summary>
        /// A broad query spans two result pages (piramida's "film" and every "drugi" fit on one): every code of every matching topic is printed
        /// with the topic's address and its forum path, less the levels the engine skips
        /// (below 0: only that many last levels are kept). zosia's password holds a form's reserved characters.
        /// </summary>
        [Theory]
        [InlineData("ufs.pl", "film", 1)]
        [InlineData("moor-p2m.pl", "film", 0)]
        [InlineData("fuzja.com", "film", 1)]
        [InlineData("fuzja.com", "drugi", 1)]
        [InlineData("p2m.com.pl", "film", 0)]
        [InlineData("p2m.com.pl", "drugi", 0)]
        [InlineData("uploadteam.org", "film", 0)]
        [InlineData("unlimitedfile.pl", "film", 1)]
        [InlineData("moorteam.pl", "film", 0)]
        [InlineData("p2m4u.pl", "film", 1, "zosia")]
        [InlineData("mail2you.pl", "film", -1, "zosia")]
        [InlineData("piramida.org.pl", "film", 1)]
        [InlineData("piramida.org.pl", "zestaw", 1)]
        public void BroadQueryFindsEveryCode(string engine, string query, int skippedLevels, string user = "jan")
        {
            Tuple<int, string> run = StartTests.Start("search", engine, query, user, Forums.Users[user]);
            Assert.Equal(0, run.Item1);
            string[] lines = run.Item2.Split('\n').Where(l => l.Contains("\t")).ToArray();
            int expected = 0;
            foreach (Topic topic in Forums.Topics.Where(t => (t.Title + " " + t.Text).ToLower().Contains(query)))
                foreach (Match code in Regex.Matches(topic.Text, @"(<<.*?>>)|(Ralrovan://\|.*?\|/)"))
                {
                    string[] line = lines.Single(l => l.StartsWith(code.Value + "\t")).Split('\t');
                    Assert.Contains(topic.Id.ToString(), line[1]);
                    Assert.Equal(string.Join(" > ", topic.Path.Skip(skippedLevels < 0 ? topic.Path.Length + skippedLevels : skippedLevels)), line[2].TrimEnd('\r'));
                    expected++;
                }
            Assert.NotEqual(0, expected);
            Assert.Equal(expected, lines.Length);
        }

        /// <summary>On every engine that checks for it, a bad password ends in BadUsernameOrPassword and no hits in NothingFound.</summary>
        [Theory]
        [InlineData("zle-haslo", "film", "BadUsernameOrPassword")]
        [InlineData("tajne123", "xyzzy", "NothingFound")]
        public void FailureEndsInLanguageText(string password, string query, string key)
        {
            foreach (string engine in key == "NothingFound" ? checkHits : checkLogin)
            {
                Tuple<int, string> run = StartTests.Start("search", engine, query, "jan", password);
                Assert.Equal(1, run.Item1);
                Assert.Contains(Lang.GetValue("Search", key), run.Item2);
            }
        }
    }
}
