/*
 * Checks the rules behind the jobs: clock text, min/max settings entered in reverse still bounding
 * rewards, collection counts and early-leave offers, and creatures or scrap listed twice in a
 * level having their rarities summed. Each test drives the inherited Lobby through Run and Buy,
 * then reads the pinned text back with regular expressions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BountyBoard;
using Xunit;

namespace Tests
{
    // The rules the jobs rest on.
    public class RuleTests : Lobby
    {
        [Fact]
        public void ClockText()
        {
            Assert.Equal("12:00 PM", Contracts.Clock(12 * 60));
            Assert.Equal("12:00 AM", Contracts.Clock(0));
            Assert.Equal("1:05 PM", Contracts.Clock(13 * 60 + 5));
            // Twenty-five hours wraps past midnight to 1:00 AM.
            Assert.Equal("1:00 AM", Contracts.Clock(25 * 60));
        }

        [Fact]
        public void BoundsEnteredInEitherOrderAreKept()
        {
            // Every min is set above its max, so the test passes only if both orders give the same
            // range.
            Run("menu Reward min ($) = 300", "menu Reward max ($) = 100", "menu Collect count min = 5", "menu Collect count max = 3",
                "menu Early leave hour min = 17", "menu Early leave hour max = 15", "menu Early leave value min ($) = 400",
                "menu Early leave value max ($) = 200");
            Buy();
            var log = "";
            // Eight seeds, each landing, waiting and leaving, build one log of the pinned text.
            for (int seed = 1; seed <= 8; seed++) log += Pinned(Run($"land experimentation {seed}", "wait 2", "leave")) + "\n";
            // Takes only dollar amounts that end right before a ';' or a line end.
            var rewards = Regex.Matches(log, "\\$(\\d+)(?=;|\\n)").Select(m => int.Parse(m.Groups[1].Value)).ToList();
            Assert.Equal(24, rewards.Count);
            Assert.All(rewards, r => Assert.True(r >= 100 && r <= 300 && r % 5 == 0, $"reward {r}"));
            var counts = Regex.Matches(log, "COLLECTION ORDER: Bring (\\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToList();
            Assert.NotEmpty(counts);
            Assert.All(counts, n => Assert.InRange(n, 3, 5));
            var early = Regex.Matches(log, "before (\\d+):00 PM with \\$(\\d+)").ToList();
            Assert.NotEmpty(early);
            // The hours 15 and 17 show on the twelve-hour clock, so 3 to 5.
            Assert.All(early, m => Assert.InRange(int.Parse(m.Groups[1].Value), 3, 5));
            Assert.All(early, m => Assert.True(int.Parse(m.Groups[2].Value) is >= 200 and <= 400 && int.Parse(m.Groups[2].Value) % 10 == 0));
        }

        [Fact]
        public void ACreatureOrScrapListedTwiceIsSummed()
        {
            var assurance = StartOfRound.Instance.levels[1];
            // Lists the first scrap again with rarity 12, so its weight should become 30 + 12.
            assurance.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = assurance.spawnableScrap[0].spawnableItem, rarity = 12 });
            // Reflection calls the private static Enemies or Scrap method with the level.
            List<KeyValuePair<string, int>> Weights(string list) => (List<KeyValuePair<string, int>>)typeof(Contracts)
                .GetMethod(list, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { assurance });
            Assert.Equal(30 + 15, Weights("Enemies").Single(p => p.Key == "Hoarding bug").Value);
            Assert.Equal(30 + 12, Weights("Scrap").Single(p => p.Key == "Bottles").Value);
        }
    }
}
