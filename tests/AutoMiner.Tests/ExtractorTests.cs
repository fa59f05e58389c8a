using Xunit;

namespace AutoMiner.Tests
{
    /// <summary>An oil extractor at the cursor, and turning an extractor.</summary>
    public class ExtractorTests
    {
        [Fact]
        public void SeepGetsItsExtractor()
        {
            var output = Scenarios.Run("oil-place.txt");
            Assert.Contains("prebuild #1 2307 Oil_Extractor at -0.29,0 r=200 yaw=0 funded veins=1", output);
            // None left in stock: the next seep gets an unfunded prebuild.
            Assert.Contains("prebuild #2 2307 Oil_Extractor at -0.29,2.87 r=200 yaw=0 unfunded veins=2", output);
            Assert.Contains("hand=2307x0", output);
            Assert.Contains("tip: Oil Extractor queued for construction.", output);
        }

        [Fact]
        public void OccupiedBlockedDistantOrMissingSeepsAreRefused()
        {
            var output = Scenarios.Run("oil-refusals.txt");
            Assert.Contains("tip: This seep already has an extractor or a pending extractor.", output);
            Assert.Contains("tip: No valid extractor site was confirmed for this seep.", output);
            Assert.Contains("tip: This seep is outside mecha build range, and remote single-site placement is disabled.", output);
            Assert.Contains("tip: Point at an oil seep.", output);
            Assert.DoesNotContain("prebuild #", output);
            Assert.Contains("hand=2307x2", output);
        }

        [Fact]
        public void SeepWithoutGroundGetsFoundationFirstOrTheReason()
        {
            var laid = Scenarios.Run("oil-foundation.txt");
            // The first pit is paved (9 cells, 270 soil) under the extractor; the second finds too little soil left.
            Assert.Contains("prebuild #1 2307 Oil_Extractor at -0.29,0 r=200 yaw=0 funded veins=1", laid);
            Assert.Contains("terrain: 9 cells reshaped, foundation on 9 cells", laid);
            Assert.Contains("sand=30 package: 1131x91", laid);
            Assert.Contains("tip: Not enough soil: this seep needs 270, you have 30.", laid);
            Assert.DoesNotContain("prebuild #2", laid);

            var off = Scenarios.Run("oil-no-foundation.txt");
            Assert.Contains("tip: Could not place at this seep: Needs ground support", off);
            Assert.DoesNotContain("prebuild #", off);
            Assert.DoesNotContain("terrain:", off);
        }

        [Fact]
        public void ExtractorTurns()
        {
            var output = Scenarios.Run("oil-turn.txt");
            // The built extractor is rebuilt on its seep, turned; the prebuild turns in place.
            Assert.Contains("entity #2 2307 Oil_Extractor at -0.29,0 r=200 yaw=90 veins=1", output);
            Assert.Contains("prebuild #2 2307 Oil_Extractor at -0.29,4.01 r=200 yaw=90 funded veins=2", output);
            Assert.Contains("tip: Oil Extractor rotated 90°.", output);
            Assert.Contains("tip: Oil Extractor prebuild rotated 90°. Its funding state is unchanged.", output);
        }

        [Fact]
        public void ConnectedExtractorIsRefusedAndCameraInputIsZeroedOnlyWhileAChordActs()
        {
            var output = Scenarios.Run("oil-turn-refused.txt");
            Assert.Contains("tip: Disconnect the extractor's belt or sorter before rotating it.", output);
            Assert.Contains("entity #1 2307 Oil_Extractor at -0.29,8.03 r=200 yaw=0 veins=1 connected=2", output);
            // Only the two frames Alt+R is held over the extractor; not R alone, bare ground, Alt+Q or Ctrl+S.
            Assert.Equal(2, output.Split(": _rotate suppressed").Length - 1);
            Assert.Equal(2, output.Split(" suppressed").Length - 1);

            // A panel key kept at Ctrl+S zeroes backward movement for that chord, not for S alone.
            var panel = Scenarios.Run("oil-panel-s.txt");
            Assert.Equal(1, panel.Split(": _moveBackward suppressed").Length - 1);
            Assert.Equal(1, panel.Split(" suppressed").Length - 1);
        }
    }
}
