using System;
using System.Linq;
using System.Text.RegularExpressions;
using SiteStandIn;
using Xunit;

namespace ralrovan.Tests
{
    public class SearchTests
    {
        static readonly string[] engines = { "ufs.pl", "moor-p2m.pl", "fuzja.com", "p2m.com.pl" };

        public SearchTests()
        {
            StandIn.Start();
        }

        /// <summary>
        /// A broad query spans two result pages: every code of every matching topic is printed
        /// with the topic's address and its forum path, less the levels the engine skips.
        /// </summary>
        [Theory]
        [InlineData("ufs.pl", 1)]
        [InlineData("moor-p2m.pl", 0)]
        [InlineData("fuzja.com", 1)]
        [InlineData("p2m.com.pl", 0)]
        public void BroadQueryFindsEveryCode(string engine, int skippedLevels)
        {
            Tuple<int, string> run = StartTests.Start("search", engine, "film", "jan", "tajne123");
            Assert.Equal(0, run.Item1);
            string[] lines = run.Item2.Split('\n').Where(l => l.Contains("\t")).ToArray();
            int expected = 0;
            foreach (Topic topic in Forums.Topics.Where(t => (t.Title + t.Text).ToLower().Contains("film")))
                foreach (Match code in Regex.Matches(topic.Text, @"(<<.*?>>)|(Ralrovan://\|.*?\|/)"))
                {
                    string[] line = lines.Single(l => l.StartsWith(code.Value + "\t")).Split('\t');
                    Assert.Contains(topic.Id.ToString(), line[1]);
                    Assert.Equal(string.Join(" > ", topic.Path.Skip(skippedLevels)), line[2].TrimEnd('\r'));
                    expected++;
                }
            Assert.Equal(5, expected);
            Assert.Equal(expected, lines.Length);
        }

        [Fact]
        public void BadPasswordEndsInBadUsernameOrPassword()
        {
            foreach (string engine in engines)
            {
                Tuple<int, string> run = StartTests.Start("search", engine, "film", "jan", "zle-haslo");
                Assert.Equal(1, run.Item1);
                Assert.Contains(Lang.GetValue("Search", "BadUsernameOrPassword"), run.Item2);
            }
        }

        [Fact]
        public void NoHitsEndInNothingFound()
        {
            foreach (string engine in engines)
            {
                Tuple<int, string> run = StartTests.Start("search", engine, "xyzzy", "jan", "tajne123");
                Assert.Equal(1, run.Item1);
                Assert.Contains(Lang.GetValue("Search", "NothingFound"), run.Item2);
            }
        }
    }
}
