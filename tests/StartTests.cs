/*
 * Start and settings migration: the plug-in as the Chainloader stand-in loaded it, with the
 * old-style config that Host wrote before the load as the migration's input.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace SecondServer.Tests
{
    public class StartTests : HostTest
    {
        /// <summary>
        /// Reads the file on disk, so the asserts check what was saved rather than what sits in
        /// memory.
        /// </summary>
        private static string SavedConfig() => File.ReadAllText(Path.Combine(Paths.ConfigPath, "prilelin.2ndServer.cfg"));

        [Fact]
        public void LoadBindsEverySettingIntoTheConfigFileAndPatches()
        {
            string[] order = Chainloader.PluginInfos.Keys.ToArray();
            // Jotunn appears before 2ndServer in the Chainloader's load order.
            Assert.True(order.ToList().IndexOf("com.jotunn.jotunn") < order.ToList().IndexOf("prilelin.2ndServer"));
            string saved = SavedConfig();
            foreach (string section in new[] { "[Beacons]", "[Combat]", "[Death]", "[Food and rest]", "[Gear and rewards]", "[Signs]" })
                Assert.Contains(section, saved);
            // A bound setting is saved with its value, showing that binding wrote the file.
            Assert.Contains("World-level fists = true", saved);
            var getDamage = AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage));
            // The plug-in's Harmony id owns a patch on ItemData.GetDamage.
            Assert.Contains("prilelin.2ndServer", Harmony.GetPatchInfo(getDamage).Owners);
        }

        [Fact]
        public void MigrationMovesOldValuesAndDropsRetiredOnes()
        {
            // The old "[Rested] Duration modifier = 3" lands in its new section and key as the
            // float 3.
            Assert.Equal(3f, Host.Entry("Food and rest", "Rested duration modifier").BoxedValue);
            string saved = SavedConfig();
            Assert.DoesNotContain("[Rested]", saved);
            // The block bonus and the starting gear setting from the old file are gone from the
            // saved config.
            Assert.DoesNotContain("World-level block bonus =", saved);
            Assert.DoesNotContain("Starting gear at world level", saved);
        }
    }
}
