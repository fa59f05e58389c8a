using System;
using System.IO;
using System.Linq;
using Xunit;

namespace AutoMiner.Tests
{
    /// <summary>The batch window and its settings window, through the plug-in in GameHost.</summary>
    public class BatchWindowTests
    {
        /// <summary>The window lines of each print, in order ("" when no window is open).</summary>
        static string[] Prints(string output) => Scenarios.Prints(output)
            .Select(block => string.Join("\n", block.Split('\n').Where(l => l.StartsWith("window ")))).ToArray();

        static string Settings(string dir) => File.ReadAllText(Path.Combine(dir, AutoMinerPlugin.Guid + ".cfg"));

        [Fact]
        public void WindowOpensWithTheCensusOfThePlanet()
        {
            var prints = Prints(Scenarios.Run("batch-census.txt"));
            Assert.Contains("*[Advanced Mining Machine] | [Oil Extractor] (off) | [Orbital Collector] (off)", prints[0]);
            Assert.Contains("Iron Ore (2 deposits) | 4 | 2 | 2 | 60 | ▼ | #01 | Iron Ore | 3 | 2 | 2 | 60 | [Locate Deposit] | #02 | Iron Ore | 1 | 0 | 0 | 0", prints[0]);
            Assert.Contains("Copper Ore (1 deposits) | 1 | 0 | 0 | 0", prints[0]);
            Assert.Equal("", prints[1]);
        }

        [Fact]
        public void ShortcutIsRecordedIntoItsEntryOnRelease()
        {
            var dir = Scenarios.TempDir();
            var prints = Prints(Scenarios.Run("settings-shortcut.txt", dir));
            Assert.Contains("Toggle panel | Shift+K", prints[1]);
            Assert.Contains("OpenPanel = K + LeftShift", Settings(dir));
            // The recorded chord now toggles the window.
            Assert.Equal("", prints[2]);
        }

        [Fact]
        public void PanelIntentAndChords_OpenSettingsEscapePinAndCross()
        {
            var prints = Prints(Scenarios.Run("batch-keys.txt"));
            Assert.Equal("", prints[0]);                                   // Ctrl+Shift+Q is not Ctrl+Q
            Assert.Contains("AutoMinerWindow", prints[1]);                 // RightControl+Q opens; Escape closed settings only
            Assert.DoesNotContain("AutoMinerSettings", prints[1]);
            Assert.Equal("", prints[2]);                                   // Escape again closes the window
            Assert.Contains("*[Pin window]", prints[3]);                   // pinned: Ctrl+Q and Escape leave it open
            Assert.Equal("", prints[4]);                                   // the cross closes it even pinned
            Assert.Contains("| [Pin window]", prints[5]);                  // reopened unpinned
            Assert.Equal("", prints[6]);
        }

        [Fact]
        public void DepositListSortsFoldsScrolls_AndMineralFilterSelects()
        {
            var prints = Prints(Scenarios.Run("batch-list.txt"));
            string Order(string print) => string.Join(",", print.Split(" | ").Where(s => s.StartsWith("#")));
            Assert.Contains("*▲", prints[0]);
            Assert.Equal("#02,#03,#01", Order(prints[0]));                 // nodes ascending
            Assert.Equal("#01,#03,#02", Order(prints[1]));                 // again: descending
            Assert.Equal("#02,#03,#01", Order(prints[2]));                 // covered veins 0, 2, 3
            Assert.Equal("#02,#01,#03", Order(prints[3]));                 // effective veins 0, 3, 4
            Assert.Equal("#01,#03,#01,#02", Order(prints[4]));             // 7 rows in 4: scrolled by two
            Assert.Contains("Copper Ore (2 deposits) | 2 | 0 | 0 | 0 | ▶", prints[5]);
            Assert.Contains("Expand all", prints[6]);
            Assert.Equal("", Order(prints[6]));
            Assert.Contains("Mineral types selected: 1/2", prints[7]);
            Assert.DoesNotContain("Copper Ore (", prints[7]);
            Assert.Contains("| *ALL | *[Iron Ore] | *[Copper Ore] |", prints[8]);   // ALL selects all, then none
            Assert.Contains("| ALL | [Iron Ore] | [Copper Ore] |", prints[9]);
            Assert.Contains("Choose mineral types above", prints[9]);
            Assert.Contains("Place batch (off)", prints[9]);
        }

        [Fact]
        public void GasGiantListsItsGasesWithTheirFilter()
        {
            var print = Prints(Scenarios.Run("batch-gas.txt"))[0];
            Assert.Contains("[Advanced Mining Machine] (off) | [Oil Extractor] (off) | *[Orbital Collector] | Fill equator", print);
            Assert.Contains("Deuterium | 0.02 | 1 | 0 | 0 / 5,000 | 9.6", print);
            Assert.DoesNotContain("Hydrogen | 0.5", print);
            Assert.Contains("Resource types selected: 1/2 | [Hydrogen] | *[Deuterium]", print);
        }

        [Fact]
        public void SettingsRefuseClashesCancelResetToggleAndLockDuringBatch()
        {
            var dir = Scenarios.TempDir();
            var prints = Prints(Scenarios.Run("settings-rules.txt", dir)).Select(p => p.Split('\n').Last()).ToArray();
            // Escape before the release kept Ctrl+Q; Ctrl+Q for placement is refused and recording goes on.
            Assert.Contains("Toggle panel | Ctrl+Q | Reset | Automatic placement | Press a shortcut…", prints[0]);
            Assert.Contains("already used by another AutoMiner action", prints[0]);
            // A click elsewhere cancelled; Alt+T recorded, then Reset brings Alt+R back.
            Assert.Contains("Automatic placement | Alt+Q | Reset | Rotate extractor | Alt+T", prints[1]);
            Assert.Contains("Rotate extractor | Alt+R", prints[2]);
            Assert.Contains("[ ] Automatic foundation | [ ] Allow distant single-site placement | [x] Allow single-site replacement | [x] Allow batch replacement | [x] Denser small-miner coverage | [ ] Restore buried veins", prints[2]);
            Assert.Contains("[x] Diagnostic logging | Minimum veins per small miner | 1 | Deposit list rows | 32", prints[2]);
            // While the batch runs, clicks and drags change nothing.
            Assert.Contains("[ ] Automatic foundation (off)", prints[3]);
            Assert.Contains("Automatic placement | Alt+Q (off)", prints[3]);
            var cfg = Settings(dir);
            Assert.Contains("SmallMinerMinimumVeins = 1", cfg);
            Assert.Contains("MaxDepositRows = 32", cfg);
            Assert.Contains("LayFoundationForBuried = false", cfg);
            Assert.Contains("RotateExtractor = R + LeftAlt", cfg);
        }
    }
}
