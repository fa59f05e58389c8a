/*
 * Runs the AutoMiner plug-in through Scenarios.Run against a temporary config folder and checks
 * both the printed text and the .cfg left behind. The first test loads with no config, then with
 * former default keys to see them migrated, then after a bare Q is re-chosen to see the migration
 * is not repeated. The second reaches the internal NativeReach type by reflection, calls Prepare
 * first, and checks that Check refuses a click tool with no previews.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The host and the game stand-in keep static state, so scenarios run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoMiner.Tests
{
    public class PluginLoadTests
    {
        [Fact]
        public void LoadsWithDefaultsAndMigratesFormerDefaultsOnce()
        {
            var fresh = Scenarios.TempDir();
            var output = Scenarios.Run("load.txt", fresh);
            Assert.Contains("panel=Q + LeftControl, placement=Q + LeftAlt, extractor rotation=R + LeftAlt, small-miner minimum=4, placement validator=private-original", output);
            // The roll filter is patched in while the plug-in lives (Ctrl+Q zeroes left roll) and gone after OnDestroy.
            Assert.Contains("_rollLeft suppressed", output);
            Assert.Contains("window AutoMinerWindow", output);
            var rollLeft = AccessTools.PropertyGetter(typeof(VFInput), "_rollLeft");
            // GetPatchInfo gives null when the getter carries no patch at all, so the empty
            // sequence lets this check pass both then and when only other owners remain.
            Assert.DoesNotContain(AutoMinerPlugin.Guid, Harmony.GetPatchInfo(rollLeft)?.Owners ?? Enumerable.Empty<string>());
            var cfg = File.ReadAllText(Path.Combine(fresh, AutoMinerPlugin.Guid + ".cfg"));
            Assert.Contains("ShortcutSchemaMigrated = true", cfg);
            Assert.Contains("MaxDepositRows = 20", cfg);

            var former = Scenarios.TempDir();
            var file = Path.Combine(former, AutoMinerPlugin.Guid + ".cfg");
            // No ShortcutSchemaMigrated line is written here, so this load sees the bare keys as
            // former defaults and rewrites them.
            File.WriteAllText(file, "[Keys]\nPlace = Q\nRotateExtractor = R\nOpenPanel = S + LeftControl\n");
            Assert.Contains("panel=Q + LeftControl, placement=Q + LeftAlt, extractor rotation=R + LeftAlt", Scenarios.Run("load.txt", former));
            // Once migrated, a bare Q chosen afterwards is kept.
            File.WriteAllText(file, File.ReadAllText(file).Replace("Place = Q + LeftAlt", "Place = Q"));
            Assert.Contains("placement=Q, extractor rotation=R + LeftAlt", Scenarios.Run("load.txt", former));
        }

        [Fact]
        public void ValidatorCopyIsPreparedAndRefusesNoPreviews()
        {
            var reach = typeof(AutoMinerPlugin).Assembly.GetType("AutoMiner.NativeReach", true);
            reach.GetMethod("Prepare", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            Assert.True((bool)reach.GetProperty("Available", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
            // GetUninitializedObject runs no constructor, so the only state the tool has is the
            // empty buildPreviews list assigned next.
            var tool = (BuildTool_Click)RuntimeHelpers.GetUninitializedObject(typeof(BuildTool_Click));
            typeof(BuildTool).GetProperty("buildPreviews").SetValue(tool, new System.Collections.Generic.List<BuildPreview>());
            var check = reach.GetMethod("Check", BindingFlags.Static | BindingFlags.NonPublic);
            Assert.False((bool)check.Invoke(null, new object[] { tool, Vector3.zero, false }));
        }
    }
}
