using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AutoMiner.Tests
{
    /// <summary>Dense placement from the batch window, and deposit navigation.</summary>
    public class DenseAndNavigationTests
    {

        [Fact]
        public void DenseButtonPacksMiningMachinesAtTheDepositNearestTheMecha()
        {
            var prints = Scenarios.Prints(Scenarios.Run("dense-nearest.txt"));
            // Escape left the search running; the button again cancelled it with nothing queued.
            Assert.Contains("tip: Search cancelled. Nothing was changed.", prints[0]);
            Assert.DoesNotContain("prebuild #", prints[0]);
            Assert.Contains("package: 2301x20", prints[0]);

            Assert.Contains("tip: Planning dense placement at the nearest deposit.", prints[1]);
            var miners = Regex.Matches(prints[1], @"prebuild #\d+ 2301 Mining_Machine .*");
            Assert.True(miners.Count > 1, prints[1]);
            // The iron deposit by the mecha, not the copper one under the cursor.
            Assert.All(miners, m => Assert.EndsWith("funded veins=1,2,3,4", m.Value.Trim()));
            Assert.Contains($"package: 2301x{20 - miners.Count}", prints[1]);
        }

        [Fact]
        public void DenseButtonRefusesOffTheSurfaceAndWhileABatchRuns()
        {
            var output = Scenarios.Run("dense-refusals.txt");
            Assert.Contains("[tip] Use dense placement on the surface of a local solid planet.", output);
            Assert.Contains("Dense-place miners (off)", output);
            Assert.DoesNotContain("dense panel search started", output);
            Assert.DoesNotContain("2301 Mining_Machine", output);
            Assert.Contains("2316 Advanced_Mining_Machine", output);
        }

        [Fact]
        public void LocateSetsMarkerAndOrderAndClearsThemAgain()
        {
            var prints = Scenarios.Prints(Scenarios.Run("navigation-locate.txt"));
            Assert.Contains("marker #1 signal=519 at 8.33,0.6 r=200", prints[0]);
            Assert.Contains("order: move at 8.33,0.6 r=200, 0 queued", prints[0]);
            Assert.Contains("*[Stop navigation]", prints[0]);
            // Locate again, then arriving, each end the route with its marker and order.
            foreach (var print in prints.Skip(1))
            {
                Assert.DoesNotContain("marker #", print);
                Assert.DoesNotContain("order:", print);
                Assert.DoesNotContain("Stop navigation", print);
            }
        }

        [Fact]
        public void LocateRefusesAndFollowsTheGamesOwnMarkerRemoval()
        {
            var output = Scenarios.Run("navigation-refusals.txt");
            var prints = Scenarios.Prints(output);
            Assert.Contains("[tip] You are already at this deposit.", output);
            // The game cleared the route's marker: the order goes on until Stop navigation aborts it,
            // which leaves the player's own marker set afterwards in place, and that marker refuses a new route.
            Assert.DoesNotContain("marker #", prints[0]);
            Assert.Contains("order: move at 8.33,0.6", prints[0]);
            Assert.Contains("marker #1 signal=519 at 20,0 r=200", prints[1]);
            Assert.DoesNotContain("order:", prints[1]);
            Assert.Contains("tip: Right-click the native blue destination indicator to clear it before navigating to a deposit.", prints[1]);
            Assert.Contains("tip: This deposit is no longer available.", prints[2]);
        }
    }
}
