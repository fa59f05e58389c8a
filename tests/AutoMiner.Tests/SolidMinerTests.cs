using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace AutoMiner.Tests
{
    /// <summary>Mining Machines and Advanced Mining Machines at the cursor.</summary>
    public class SolidMinerTests
    {
        static int Count(string output, string pattern) => Regex.Matches(output, pattern).Count;

        [Fact]
        public void MinersCoverTheDepositUnderTheCursor()
        {
            var output = Scenarios.Run("miners-place.txt");
            // 3 in stock for 4 sites: the fourth is unfunded; every miner binds the deposit's four veins.
            Assert.Equal(3, Count(output, @"2301 Mining_Machine at \S+ r=200 yaw=\d+ funded veins=1,2,3,4"));
            Assert.Equal(1, Count(output, @"2301 Mining_Machine at \S+ r=200 yaw=\d+ unfunded veins=1,2,3,4"));
            Assert.Contains("tip: Queued 4 mining machine(s): 16 total bindings, 4/4 distinct nodes.", output);
            // One Advanced Mining Machine covers the copper cluster.
            Assert.Equal(1, Count(output, @"2316 Advanced_Mining_Machine at \S+ r=200 yaw=\d+ funded veins=5,6,7,8"));
            Assert.Contains("tip: Queued 1 mining machine(s): 4 total bindings, 4/4 distinct nodes.", output);
            Assert.Contains("hand=2316x0 sand=0 package: \n", output.Replace("\r", ""));
        }

        [Fact]
        public void EscapeAndAnotherDepositCancelTheSearchButTheSameDepositKeepsIt()
        {
            var prints = Scenarios.Prints(Scenarios.Run("miners-cancel.txt"));
            Assert.Contains("tip: Search cancelled. Nothing was changed.", prints[0]);
            Assert.DoesNotContain("prebuild #", prints[0]);
            // The key again on another vein of the same deposit: one search, finished.
            Assert.Equal(1, Count(prints[1], "tip: Searching for miner sites"));
            Assert.DoesNotContain("tip: Search cancelled", prints[1]);
            Assert.Equal(4, Count(prints[1], "funded veins=1,2,3,4"));
            // A copper search, then the key on the iron deposit: cancelled, no copper miner.
            Assert.Contains("tip: Search cancelled. Nothing was changed.", prints[2]);
            Assert.DoesNotContain("veins=5", prints[2]);
            Assert.Contains("hand=2301x16", prints[2]);
        }

        [Fact]
        public void WithoutTheValidatorNothingIsQueued()
        {
            var reach = typeof(AutoMinerPlugin).Assembly.GetType("AutoMiner.NativeReach", true);
            var prepare = reach.GetMethod("Prepare", BindingFlags.Static | BindingFlags.NonPublic);
            var harmony = new Harmony("tests.no-validator");
            harmony.Patch(prepare, prefix: new HarmonyMethod(typeof(SolidMinerTests).GetMethod(nameof(Skip), BindingFlags.Static | BindingFlags.NonPublic)));
            reach.GetField("surveyCheck", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            try
            {
                var output = Scenarios.Run("miners-place.txt");
                Assert.Contains("placement validator=unavailable", output);
                Assert.Contains("[tip] The build validator did not initialize. No equipment was queued. See the BepInEx log.", output);
                Assert.DoesNotContain("prebuild #", output);
                Assert.DoesNotContain("Searching", output);
            }
            finally
            {
                harmony.UnpatchSelf();
                prepare.Invoke(null, null);
            }
        }

        static bool Skip() => false;

        [Fact]
        public void ReplacementRebuildsTheOldMinersAndOtherwiseTheyAreKept()
        {
            var replaced = Scenarios.Run("miners-replace.txt");
            // The old miner's body funds one site; the new miners are pending, so the key again is refused.
            Assert.Contains("dismantled #1 2301 Mining_Machine", replaced);
            Assert.DoesNotContain("entity #1", replaced);
            Assert.Equal(3, Count(replaced, " funded veins=1,2,3,4"));
            Assert.Equal(1, Count(replaced, "unfunded veins=1,2,3,4"));
            Assert.Contains("hand=2301x0", replaced);
            Assert.Contains("tip: A mining machine is already pending here. Build or cancel it first.", replaced);

            // Off, and from the globe view with no build tool: the old miner stays and four are added.
            var kept = Scenarios.Run("miners-append.txt");
            Assert.Contains("view=Globe", kept);
            Assert.Contains("entity #1 2301 Mining_Machine at -1.43,0.57 r=200 yaw=180 veins=1,2,3,4", kept);
            Assert.DoesNotContain("dismantled", kept);
            Assert.Equal(4, Count(kept, " funded veins=1,2,3,4"));
            Assert.Contains("Existing miners kept; 0 newly covered nodes.", kept);
        }

        [Fact]
        public void BuriedVeinsFoundationAndRemoteSitesFollowTheirSettings()
        {
            var on = Scenarios.Run("miners-rules-on.txt");
            // The buried veins are lifted and covered, the pit beside the copper deposit is paved under a miner, and the
            // stone deposit beyond reach gets funded prebuilds.
            Assert.Contains("vein #3 Iron at 1.1,0.6 r=199.9", on);
            Assert.Equal(4, Count(on, " funded veins=1,2,3,4"));
            Assert.Contains("2301 Mining_Machine at 0,10.92 r=200 yaw=270 funded veins=5,6,7,8", on);
            Assert.Contains("terrain: 4 cells reshaped, foundation on 9 cells", on);
            Assert.Contains("sand=880 package: 1131x41", on);
            Assert.Equal(4, Count(on, " funded veins=9,10,11,12"));
            Assert.Contains("4 funded prebuild(s) are beyond mecha range.", on);

            var off = Scenarios.Run("miners-rules-off.txt");
            Assert.Contains("vein #3 Iron at 1.1,0.6 r=150", off);
            Assert.Contains("tip: The deposit has fewer than 4 available nodes. No Mining Machine was placed.", off);
            Assert.Equal(4, Count(off, " funded veins=5,6,7,8"));
            Assert.DoesNotContain("at 0,10.92", off);
            Assert.DoesNotContain("terrain:", off);
            Assert.Contains("sand=1000 package: 1131x50", off);
            Assert.Contains("tip: The candidates are outside mecha build range, and remote single-site placement is disabled.", off);
            Assert.DoesNotContain("veins=9", off);
        }

        [Fact]
        public void DenseSearchAndMinimumVeinsShapeTheLayout()
        {
            var output = Scenarios.Run("miners-dense.txt");
            // Dense packing goes past one machine a vein (8 here); a minimum of 2 lets three-vein sites cover all 8 veins.
            Assert.Contains("tip: Queued 16 mining machine(s): 53 total bindings, 8/8 distinct nodes.", output);
            var veins = Regex.Matches(output, @"prebuild #\d+ 2301 .* funded veins=(\S+)").Select(m => m.Groups[1].Value.Split(',').Length).ToList();
            Assert.Equal(16, veins.Count);
            Assert.Contains(3, veins);
            Assert.All(veins, n => Assert.True(n >= 2));
        }
    }
}
