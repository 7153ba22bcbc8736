using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace OneMapToRuleThemAll.Tests
{
    // Discovery pin labels and abbreviations, the detection distance levels, and which catalog
    // keywords are tracked, for what, and shown. Each test runs on its own small catalog.
    [Collection("game")]
    public class AutoPinConfigTests : IDisposable
    {
        public AutoPinConfigTests()
        {
            ObjectCatalog.SetCache(new List<CatalogEntry>
            {
                Row("Ore", "ApcCopper", "Copper deposit", "Cu"),
                Row("Ore", "ApcCopperRich", "Rich copper", "Cu"),
                Row("Pickable", "ApcBerry", "Red berry bush", ""),
                Row("Location", "ApcTower", "Old tower", "Old tower"),
                Row("Creature", "ApcBoar", "Boar", "Boar"),
                Row("Tree", "ApcOak", "Oak", "Oak"),
                Row("Ore", "Stone", "Stone", "St"),
            });
            WorldObjectConfig.ApplyCatalogKeywords();
            AutoPinConfig.LoadAbbreviationsFromCatalog();
        }

        public void Dispose()
        {
            ObjectCatalog.ClearCache();
            ConfigApplyScheduler.Cancel();
            // The started plug-in gets the keywords, abbreviations and toggles of its own catalog back.
            WorldObjectConfig.ApplyCatalogKeywords();
            AutoPinConfig.LoadAbbreviationsFromCatalog();
            CatalogConfig.Bind(BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.PluginGuid].Instance.Config);
        }

        private static CatalogEntry Row(string type, string keyword, string display, string abbr)
            => new CatalogEntry { Biome = "Meadows", Type = type, Keyword = keyword, Display = display, Abbr = abbr, Icon = "" };

        [Fact]
        public void LabelIsTheAbbreviation_WithTheCountOnlyAboveOne()
        {
            Assert.Equal("Cu", AutoPinConfig.BuildLabel("ApcCopper", 1));
            Assert.Equal("Cu", AutoPinConfig.BuildLabel("ApcCopper", 0));
            Assert.Equal("Cu 3", AutoPinConfig.BuildLabel("ApcCopper", 3));
        }

        [Fact]
        public void Abbreviation_IsTheCatalogAbbr_ElseSixLettersOfTheDisplay_ElseTheKeyword()
        {
            Assert.Equal("Cu", AutoPinConfig.GetAbbreviation("apccopper"));
            Assert.Equal("Redber", AutoPinConfig.GetAbbreviation("ApcBerry"));
            Assert.Equal("Unlisted", AutoPinConfig.GetAbbreviation("Unlisted"));

            Assert.Equal("Cu", AutoPinConfig.TryResolveTypeAbbreviation("Copper deposit"));
            Assert.Equal("Redber", AutoPinConfig.TryResolveTypeAbbreviation("ApcBerry"));
            Assert.Null(AutoPinConfig.TryResolveTypeAbbreviation("Nothing such"));
        }

        [Fact]
        public void Label_ResolvesBackToTheFirstKeywordOfItsAbbreviation_WithOrWithoutCount()
        {
            Assert.Equal("ApcCopper", AutoPinConfig.GetKeywordForLabel("Cu"));
            Assert.Equal("ApcCopper", AutoPinConfig.GetKeywordForLabel("Cu 12"));
            Assert.Equal("ApcBerry", AutoPinConfig.GetKeywordForLabel(AutoPinConfig.BuildLabel("ApcBerry", 2)));
            Assert.Equal("ApcTower", AutoPinConfig.GetKeywordForLabel("Old tower"));
            Assert.Equal("ApcTower", AutoPinConfig.GetKeywordForLabel("Old tower 4"));

            Assert.Null(AutoPinConfig.GetKeywordForLabel("Cu x"));
            Assert.Null(AutoPinConfig.GetKeywordForLabel("Zz 2"));
            Assert.Null(AutoPinConfig.GetKeywordForLabel(""));
        }

        [Fact]
        public void DistanceLevels_MapToTheirMetres_AndMetresSnapToTheNearestLevel()
        {
            Assert.Equal(new[] { 6f, 12f, 20f, 40f, 64f },
                new[] { AutoPinDistance.Closest, AutoPinDistance.Closer, AutoPinDistance.Midrange, AutoPinDistance.Farther, AutoPinDistance.Farthest }
                    .Select(AutoPinConfig.MetresFor));
            foreach (AutoPinDistance level in Enum.GetValues(typeof(AutoPinDistance)))
                Assert.Equal(level, AutoPinConfig.NearestDistance(AutoPinConfig.MetresFor(level)));

            Assert.Equal(AutoPinDistance.Closest, AutoPinConfig.NearestDistance(9f));     // a tie goes to the nearer level
            Assert.Equal(AutoPinDistance.Closer, AutoPinConfig.NearestDistance(10f));
            Assert.Equal(AutoPinDistance.Farthest, AutoPinConfig.NearestDistance(500f));
            Assert.Equal(AutoPinDistance.Closest, AutoPinConfig.NearestDistance(-1f));
        }

        [Fact]
        public void CatalogKeywords_CreaturesAndRadarOnlyAreNotPinned_TreesCountAsOres()
        {
            foreach (string k in new[] { "ApcCopper", "ApcBerry", "ApcTower", "ApcOak" })
                Assert.Contains(k, WorldObjectConfig.DiscoveryKeywordSet);
            Assert.DoesNotContain("ApcBoar", WorldObjectConfig.DiscoveryKeywordSet);
            Assert.DoesNotContain("Stone", WorldObjectConfig.DiscoveryKeywordSet);
            foreach (string k in new[] { "ApcCopper", "ApcBerry", "ApcTower", "ApcOak", "ApcBoar", "Stone" })
                Assert.Contains(k, WorldObjectConfig.RadarKeywordSet);

            Assert.Equal(new[] { "ApcCopper", "ApcCopperRich", "ApcOak" }, WorldObjectConfig.OresDiscovery);
            Assert.Equal(new[] { "ApcCopper", "ApcCopperRich", "ApcOak", "Stone" }, WorldObjectConfig.OresRadar);
            Assert.Equal(new[] { "ApcBerry" }, WorldObjectConfig.PickablesDiscovery);
            Assert.Equal(new[] { "ApcTower" }, WorldObjectConfig.LocationsRadar);

            Assert.Equal(WorldObjectConfig.RadarCategory.Ore, WorldObjectConfig.RadarCategoryFor("ApcOak"));
            Assert.Equal(WorldObjectConfig.RadarCategory.Creature, WorldObjectConfig.RadarCategoryFor("ApcBoar"));
            Assert.Equal(WorldObjectConfig.RadarCategory.Other, WorldObjectConfig.RadarCategoryFor("Unlisted"));
            Assert.Equal(AutoPinConfig.AutoPinType.Ore, AutoPinConfig.AutoPinTypeFor("ApcOak"));
            Assert.Equal(AutoPinConfig.AutoPinType.Location, AutoPinConfig.AutoPinTypeFor("ApcTower"));
            Assert.Equal(AutoPinConfig.AutoPinType.Pickable, AutoPinConfig.AutoPinTypeFor("ApcBerry"));
        }

        [Fact]
        public void Visibility_NeedsServerAndClient_WhileServerPermissionIgnoresTheClient()
        {
            string path = Path.Combine(Path.GetTempPath(), "apc-" + Guid.NewGuid().ToString("N") + ".cfg");
            try
            {
                var config = new ConfigFile(path, true);
                CatalogConfig.Bind(config);

                config.Bind("Client.Ore", "_Vanilla.ApcCopper.AutoPin", true).Value = false;
                Assert.False(WorldObjectConfig.IsKeywordDiscoveryVisible("ApcCopper"));
                Assert.True(WorldObjectConfig.ServerAllowsDiscovery("ApcCopper"));

                config.Bind("Server.Ore", "_Vanilla.ApcCopperRich.AutoPin", true).Value = false;
                Assert.False(WorldObjectConfig.IsKeywordDiscoveryVisible("ApcCopperRich"));
                Assert.False(WorldObjectConfig.ServerAllowsDiscovery("ApcCopperRich"));
                Assert.True(WorldObjectConfig.IsKeywordDiscoveryVisible("ApcBerry"));

                // Creature toggles are kept apart from object toggles.
                config.Bind("Client.Creatures", "_Vanilla.ApcBoar.Radar", true).Value = false;
                Assert.False(WorldObjectConfig.IsKeywordRadarVisible("ApcBoar", true));
                Assert.True(WorldObjectConfig.IsKeywordRadarVisible("ApcTower"));
            }
            finally { File.Delete(path); }
        }
    }
}
