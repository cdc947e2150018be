/*
 * Checks, against the plug-in loaded by the shared fixture, three things: the Deadeye item is
 * registered as tier 3 with its four tokens, the mod's Harmony id owns a prefix on
 * HealthComponent.TakeDamageProcess, and the config file is written.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using RoR2;
using Xunit;

namespace Headshot.Tests
{
    [Collection("Plugin")]
    public class LoadTests
    {
        private readonly PluginFixture _plugin;

        public LoadTests(PluginFixture plugin)
        {
            _plugin = plugin;
        }

        [Fact]
        public void LoadingRegistersTheItemInstallsThePatchAndWritesTheConfig()
        {
            ItemDef item = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("Deadeye"));
            Assert.Equal(ItemTier.Tier3, item.tier);
            Assert.Equal(
                new[] { "ITEM_DEADEYE_NAME", "ITEM_DEADEYE_DESC", "ITEM_DEADEYE_LORE", "ITEM_DEADEYE_PICKUP" },
                new[] { item.nameToken, item.descriptionToken, item.loreToken, item.pickupToken });

            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess"));
            // Assert.Single fails if the method has no prefix or more than one.
            Assert.Equal("examplemodder.headshot", Assert.Single(patches.Prefixes).owner);

            // Only "key = value" lines are kept. The fixture wrote five settings with "true" in
            // lower case, so nine lines and "True" show that the plug-in rewrote the file.
            string[] settings = File.ReadAllLines(Path.Combine(_plugin.Folder, "BepInEx", "config", "examplemodder.headshot.cfg"))
                .Where(line => !line.StartsWith("#") && line.Contains(" = ")).ToArray();
            Assert.Equal(9, settings.Length);
            Assert.Contains("NormalMapRedFix = True", settings);
            Assert.Contains("DetectionMode = StrictOrWeakPoint", settings);
        }
    }
}
