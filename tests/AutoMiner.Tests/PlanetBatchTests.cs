using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AutoMiner.Tests
{
    /// <summary>The planet-wide batch and orbital collectors, started from the batch window.</summary>
    public class PlanetBatchTests
    {
        static int Lines(string text, string pattern) => Regex.Matches(text, pattern, RegexOptions.Multiline).Count;

        [Fact]
        public void BatchQueuesSelectedDepositsThenEverySeep()
        {
            var prints = Scenarios.Prints(Scenarios.Run("batch-planet.txt"));
            // Iron only (copper deselected): the free deposit gets a large miner, the mined one counts as Existing.
            Assert.Contains("Advanced_Mining_Machine at 0.46,-2.26 r=200 yaw=270 funded veins=1,2,3", prints[0]);
            Assert.Equal(1, Lines(prints[0], "^prebuild .*Advanced_Mining_Machine"));
            Assert.Contains("Finished 2/2 · Queued 1 · Existing 1 · Blocked 0 · No stock 0", prints[0]);
            // Seeps: one free, one with an extractor, one under water with no foundation, one under a belt.
            Assert.Matches("prebuild #5 2307 Oil_Extractor .* funded veins=10\n", prints[1]);
            Assert.Equal(1, Lines(prints[1], "^prebuild .*Oil_Extractor"));
            Assert.Contains("Finished 4/4 · Queued 1 · Existing 1 · Blocked 1 · No stock 1", prints[1]);
            Assert.Contains("tip: Not enough foundation items", prints[1]);
        }

        [Fact]
        public void CollectorsFillTheEquatorToForty()
        {
            var output = Scenarios.Run("collectors-fill.txt");
            var longitudes = Regex.Matches(output, @"^(entity|prebuild) #\d+ 2105 Orbital_Collector at 0,(-?\d+) r=820\.2 .*?(unfunded)?$", RegexOptions.Multiline);
            Assert.Equal(40, longitudes.Select(m => int.Parse(m.Groups[2].Value)).Where(lon => lon % 9 == 0).Distinct().Count());
            Assert.Equal(4, longitudes.Count(m => m.Groups[3].Success));
            Assert.Contains("tip: Orbital collectors: 36 built, 0 dismantled, 40 on the equator. 4 unfunded prebuild(s).", output);
        }

        [Fact]
        public void TargetsClusterPerMineralAndAVanishedSelectionIsRefused()
        {
            var output = Scenarios.Run("batch-clusters.txt");
            // Titanium alone was selected and its vein is gone: refused, nothing queued then.
            Assert.Contains("tip: Select at least one solid deposit type first.", output);
            // Iron veins 14 apart chain into one deposit even though its ends are 28 apart; copper beside it stays apart.
            Assert.Contains("type=Iron, seeds=3", output);
            Assert.Contains("type=Iron, seeds=1", output);
            Assert.Contains("type=Copper, seeds=1", output);
            Assert.Contains("Finished 3/3 · Queued 3", output);
        }

        [Fact]
        public void ReplaceDialogCancelsOrRebuildsAndStopKeepsWhatWasQueued()
        {
            var prints = Scenarios.Prints(Scenarios.Run("batch-replace.txt"));
            Assert.DoesNotContain("prebuild #", prints[0]);
            Assert.Contains("entity #1 2316", prints[0]);
            Assert.Contains("dismantled #1 2316 Advanced_Mining_Machine", prints[1]);
            Assert.Contains("funded veins=4,5,6", prints[1]);
            Assert.Contains("funded veins=1,2,3", prints[1]);

            var output = Scenarios.Run("batch-stop.txt");
            var line = Regex.Match(output, @"window .*Stopped (\d)/3 · Queued (\d)");
            Assert.True(line.Success);
            int queued = int.Parse(line.Groups[2].Value);
            Assert.True(queued < 3);
            Assert.Equal(queued, Lines(Scenarios.Prints(output).Last(), "^prebuild "));
        }

        [Fact]
        public void CollectorStatusesAnswerAndOffGridOnesAreRealigned()
        {
            var output = Scenarios.Run("collectors-status.txt");
            var prints = Scenarios.Prints(output);
            Assert.Contains("tip: The gas giant cannot power a collector.", output);
            Assert.Contains("tip: The planet is too small for 40 collectors on the equator.", output);
            Assert.Contains("This gas giant has 2 collector(s); 1 are off-grid.", output);
            // Go back changes nothing; Rebuild dismantles the off-grid one (refunded: 45 + 1 - 39) and keeps the other.
            Assert.DoesNotContain("dismantled #", prints[0]);
            Assert.Contains("package: 2105x45", prints[0]);
            Assert.Contains("dismantled #2 2105 Orbital_Collector at 0,4.5", prints[1]);
            Assert.Contains("package: 2105x7", prints[1]);
            Assert.Contains("tip: Orbital collectors: 39 built, 1 dismantled, 40 on the equator.", prints[1]);
            Assert.Contains("tip: All 40 orbital collectors are already on the grid.", prints[2]);
            Assert.Contains("tip: This gas giant already has 41 collectors (more than 40); nothing changed.", prints[2]);
        }
    }
}
