/*
 * Runs in-game xUnit checks of the client's map options, the setting and file migrations, the
 * stutter monitor and the per-frame tracker budget. Tests change live config entries and read back
 * the minimap's RectTransform, pin sizes, pin label fonts, config files and the BepInEx log. The
 * constructor moves the player into this region and records the log's length. NewLog then returns
 * only the text written during the test. Dispose writes back every option the tests touch and
 * returns the player, so a test must not rely on values another left behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace OneMapToRuleThemAll.Tests
{
    // The client's map options (corner map scale and pin size, pin label font), the setting
    // migrations and the stutter monitor with its per-frame tracker budget. The player waits in the
    // options region while a test runs.
    [Collection("game")]
    public class OptionsTests : IDisposable
    {
        /// <summary>
        /// The player waits here, away from the other test regions.
        /// </summary>
        private static readonly Vector3 Spot = new Vector3(1750f, 0f, 150f);

        private readonly GameFixture _game;
        private readonly Vector3 _playerStart;
        /// <summary>
        /// BepInEx's shared log file, read back to check what the mod wrote.
        /// </summary>
        private readonly string _logPath;
        /// <summary>
        /// Length at test start; NewLog seeks past it, so earlier tests' output is never counted.
        /// </summary>
        private readonly long _logStart;

        public OptionsTests(GameFixture game)
        {
            _game = game;
            _playerStart = Player.m_localPlayer.transform.position;
            // Two frames let the move take effect before the test runs.
            HostActions.MovePlayer(Spot.x, Spot.z);
            _game.Frames(2);
            _logPath = Path.Combine(_game.Root, "BepInEx", "LogOutput.log");
            _logStart = new FileInfo(_logPath).Length;
        }

        public void Dispose()
        {
            // These are the values the tests start from; each option a test changes is reset here.
            MinimapScale.Scale.Value = 1f;
            MinimapScale.PinSize.Value = 1f;
            MinimapPinTextCase.PreserveCase.Value = true;
            StutterMonitor.Enabled.Value = false;
            StutterMonitor.ThresholdMs.Value = 75f;
            TickBudget.MaxPerFrameEntry.Value = 32;
            HostActions.MovePlayer(_playerStart.x, _playerStart.z);
            _game.Frames(2);
            _game.Settle();
        }

        /// <summary>What the log received since the test began.</summary>
        private string NewLog()
        {
            // ReadWrite sharing is needed because the logger keeps the file open for writing.
            using var stream = new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Seek(_logStart, SeekOrigin.Begin);
            return new StreamReader(stream).ReadToEnd();
        }

        private static int Count(string text, string part)
        {
            int n = 0;
            // Each search resumes one character after the last match, so overlapping matches
            // count; "aa" in "aaa" gives 2.
            for (int i = text.IndexOf(part, StringComparison.Ordinal); i >= 0; i = text.IndexOf(part, i + 1, StringComparison.Ordinal)) n++;
            return n;
        }

        /// <summary>
        /// The corner map's panel, whose sizeDelta the scale option multiplies.
        /// </summary>
        private static RectTransform SmallRoot => (RectTransform)Minimap.instance.m_smallRoot.transform;

        // ── Corner map scale and pin size ───────────────────────────────

        [Fact]
        public void MapOptionsScaleTheCornerMapAndItsPinsLive_AndMinimapInfoReportsThem()
        {
            Vector2 baseSize = SmallRoot.sizeDelta;
            float basePin = Minimap.instance.m_pinSizeSmall;

            MinimapScale.Scale.Value = 2f;
            MinimapScale.PinSize.Value = 1.5f;
            // Setting the entries applies at once, with no map mode change: sizeDelta doubles and
            // the small pin size goes to 1.5 times.
            Assert.Equal(baseSize * 2f, SmallRoot.sizeDelta);
            Assert.Equal(basePin * 1.5f, Minimap.instance.m_pinSizeSmall);

            Console.instance.TryRunCommand("om_minimapinfo");
            string log = NewLog();
            Assert.Contains("MinimapScale=2 MinimapPinSize=1.5 applied=True", log);
            // The expected text uses Vector2's own string form of the doubled size.
            Assert.Contains("small root  : anchor (1.00, 1.00)-(1.00, 1.00) pivot (1.00, 1.00) sizeDelta " + (baseSize * 2f), log);

            MinimapScale.Scale.Value = 1f;
            MinimapScale.PinSize.Value = 1f;
            // Back at 1, both values return exactly to what was read before.
            Assert.Equal(baseSize, SmallRoot.sizeDelta);
            Assert.Equal(basePin, Minimap.instance.m_pinSizeSmall);
        }

        [Fact]
        public void AnUnexpectedPanelLayoutGetsTheBaselineBack_AndUntouchedSettingsLeaveTheGamesValues()
        {
            Minimap mm = Minimap.instance;
            Vector2 baseSize = SmallRoot.sizeDelta;
            float basePin = mm.m_pinSizeSmall;
            MinimapScale.Scale.Value = 2f;
            MinimapScale.PinSize.Value = 2f;

            // Stretched anchors: the scale is refused on the next map mode change, and the panel is
            // put back to the game's size.
            SmallRoot.anchorMin = Vector2.zero;
            try
            {
                // The next mode change puts the panel and pin size back to the game's values
                // despite scale 2.
                mm.SetMapMode(Minimap.MapMode.Small);
                Assert.Equal(baseSize, SmallRoot.sizeDelta);
                Assert.Equal(basePin, mm.m_pinSizeSmall);
                mm.SetMapMode(Minimap.MapMode.Small);
                // Two mode changes produce only one warning, so the message is not repeated on
                // every change.
                Assert.Equal(1, Count(NewLog(), "[MinimapScale] minimap panel is anchored differently"));
            }
            finally { SmallRoot.anchorMin = Vector2.one; }

            mm.SetMapMode(Minimap.MapMode.Small);
            // With the usual anchors again, the next mode change reapplies the doubled size.
            Assert.Equal(baseSize * 2f, SmallRoot.sizeDelta);

            // Back at 1 and 1 the game's own later values are left alone.
            MinimapScale.Scale.Value = 1f;
            MinimapScale.PinSize.Value = 1f;
            // A value the game itself set later, which scale 1 and pin size 1 must leave
            // untouched.
            mm.m_pinSizeSmall = basePin + 8f;
            try
            {
                mm.SetMapMode(Minimap.MapMode.Small);
                Assert.Equal(basePin + 8f, mm.m_pinSizeSmall);
            }
            finally { mm.m_pinSizeSmall = basePin; }
        }

        // ── Pin label font ──────────────────────────────────────────────

        private static void ForgetFontLookup()
        {
            // Clears the mod's cached font lookup, so the next label resolves the font afresh and
            // an earlier test's result does not carry over.
            typeof(MinimapPinTextCase).GetField("_fontResolved", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            typeof(MinimapPinTextCase).GetField("_mixedFont", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        [Fact]
        public void PreserveCaseDrawsPinLabelsInTheMixedCaseFont_OnlyWhileItIsOn()
        {
            // The game's font asset, under the name the mod looks for.
            string fontName = (string)typeof(MinimapPinTextCase)
                .GetField("MixedCaseFontName", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
            // Single fails unless exactly one loaded font asset has that name.
            TMP_FontAsset font = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().Single(f => f.name == fontName);
            ForgetFontLookup();
            Minimap mm = Minimap.instance;
            // A mixed-case pin name shows whether the label keeps its case.
            Minimap.PinData pin = mm.AddPin(Spot + new Vector3(20f, 0f, 0f), Minimap.PinType.Icon0, "CopperVein", false, false);
            try
            {
                // Labels are created over frames, so the test waits for the text object.
                Assert.True(_game.FramesUntil(() => pin.m_NamePinData?.PinNameText != null));
                Assert.Same(font, pin.m_NamePinData.PinNameText.font);
                Assert.Equal("CopperVein", pin.m_NamePinData.PinNameText.text);

                MinimapPinTextCase.PreserveCase.Value = false;
                mm.SetMapMode(Minimap.MapMode.Small);
                Assert.True(_game.FramesUntil(() => pin.m_NamePinData?.PinNameText != null));
                Assert.NotNull(pin.m_NamePinData.PinNameText.font);
                // With the option off, a mode change leaves the label a font other than the
                // mixed-case one.
                Assert.NotSame(font, pin.m_NamePinData.PinNameText.font);
            }
            finally
            {
                mm.RemovePin(pin);
                // The pin and the cached lookup are cleared so later tests start without them.
                ForgetFontLookup();
            }
        }

        // ── Setting migrations ──────────────────────────────────────────

        private static ConfigFile PluginConfig => Chainloader.PluginInfos[Plugin.PluginGuid].Instance.Config;

        [Fact]
        public void TheOlderStandaloneSettingsFileIsMergedIntoTheRunningPluginsSettings_AndKeptAsBak()
        {
            // The older standalone settings file in BepInEx's config root; its single row sets the
            // stutter threshold to 140.
            string legacy = Path.Combine(Paths.ConfigPath, "One_Map_To_Rule_Them_All_Settings.cfg");
            File.WriteAllText(legacy, "[_Diagnostics]\n2. StutterThresholdMs = 140\n");
            try
            {
                ConfigMigration.MigrateIfNeeded(PluginConfig);
                Assert.Equal(140f, StutterMonitor.ThresholdMs.Value);
                // Merging consumes the file: it is gone and only a .bak copy remains.
                Assert.False(File.Exists(legacy));
                Assert.True(File.Exists(legacy + ".bak"));
            }
            finally { File.Delete(legacy + ".bak"); }
        }

        [Fact]
        public void OlderClientSectionsArePrefixedOnce_AndLegacyValuesLandInServerSections()
        {
            // A private folder and config file, so the running plug-in's settings are not touched.
            string dir = Path.Combine(_game.Root, "options-migration");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "unified.cfg");
            string legacy = Path.Combine(Paths.ConfigPath, "One_Map_To_Rule_Them_All_Settings.cfg");
            // Two sections need the Client prefix; the plain [Client] section must stay as it is.
            File.WriteAllText(path, "[MapPin.Pickables]\r\nRaspberry.AutoPin = false\r\n[Radar.Creatures]\r\nBoar.Radar = false\r\n[Client]\r\nMinimapScale = 2\r\n");
            // The legacy text holds a row before any section, a comment and a row without "=", all
            // of which are dropped. "a=b" checks that the value keeps everything after the first
            // "=".
            File.WriteAllText(legacy, "early = dropped\n[_Global]\n# a comment\n2. SharedMap = false\nno value here\n[_Radius]\n5. OreRadar = a=b\n");
            try
            {
                var config = new ConfigFile(path, false);
                ConfigMigration.MigrateIfNeeded(config);
                string text = File.ReadAllText(path);
                Assert.Contains("[Client.MapPin.Pickables]", text);
                Assert.Contains("[Client.Radar.Creatures]", text);
                Assert.Contains("[Client]\r\nMinimapScale = 2", text);
                // Merged rows are written with Environment.NewLine under a Server prefix.
                Assert.Contains("[Server._Global]" + Environment.NewLine + "2. SharedMap = false" + Environment.NewLine, text);
                Assert.Contains("[Server._Radius]" + Environment.NewLine + "5. OreRadar = a=b", text);
                Assert.DoesNotContain("early", text);
                Assert.DoesNotContain("no value", text);
                // The config took the merged values in.
                Assert.False(config.Bind("Server._Global", "2. SharedMap", true).Value);
                Assert.False(config.Bind("Client.MapPin.Pickables", "Raspberry.AutoPin", true).Value);

                // A second start finds nothing left to do.
                string once = File.ReadAllText(path);
                // Running again leaves the file byte for byte the same.
                ConfigMigration.MigrateIfNeeded(config);
                Assert.Equal(once, File.ReadAllText(path));
            }
            finally
            {
                File.Delete(legacy + ".bak");
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void FilesInTheConfigRootMoveIntoTheModFolder_UnlessAlreadyThere()
        {
            string root = Paths.ConfigPath;
            string mod = ModSettings.ModFolder;
            // The third name is placed in both folders to check that an existing mod-folder copy
            // wins.
            string[] names = { "OneMapToRuleThemAll.creatures.txt", "OptMove.customprefabs.txt", "OptKeep.customprefabs.txt" };
            File.WriteAllText(Path.Combine(root, names[0]), "creatures");
            File.WriteAllText(Path.Combine(root, names[1]), "move");
            File.WriteAllText(Path.Combine(root, names[2]), "root copy");
            File.WriteAllText(Path.Combine(mod, names[2]), "mod copy");
            try
            {
                ConfigMigration.MigrateFilesToSubfolder();
                Assert.Equal("creatures", File.ReadAllText(Path.Combine(mod, names[0])));
                Assert.Equal("move", File.ReadAllText(Path.Combine(mod, names[1])));
                Assert.False(File.Exists(Path.Combine(root, names[0])));
                Assert.False(File.Exists(Path.Combine(root, names[1])));
                // Both copies of the third file stay unchanged: the root copy is not moved over
                // the existing one.
                Assert.Equal("root copy", File.ReadAllText(Path.Combine(root, names[2])));
                Assert.Equal("mod copy", File.ReadAllText(Path.Combine(mod, names[2])));
            }
            finally
            {
                foreach (string name in names)
                {
                    File.Delete(Path.Combine(root, name));
                    File.Delete(Path.Combine(mod, name));
                }
            }
        }

        [Fact]
        public void LegacyCustomPrefabFilesBecomeCatalogFilesOfTheirTag()
        {
            // The three legacy files exercise conversion, a file with nothing left to convert, and
            // one whose catalog already exists.
            string mod = ModSettings.ModFolder;
            string conv = Path.Combine(mod, "OptConv.customprefabs.txt");
            string none = Path.Combine(mod, "OptNone.customprefabs.txt");
            string kept = Path.Combine(mod, "OptKept.customprefabs.txt");
            File.WriteAllLines(conv, new[]
            {
                "# legacy rows",
                "Pickable:Modded:OptBerry:Opt Berry:true:berryicon",
                "Pickable:Meadows:OptOff:Opt Off:false",
                "Ore:OptOre:Opt Ore # trailing comment",
                "Location:OptRuin:",
                "Critter:BlackForest:Opt Wolf:OptWolf:false",
                "Critter:Plains:Opt Bird:OptBird:birdicon:true",
                "Weird:Row:Here",
                "Pickable:Short:Row",
            });
            File.WriteAllText(none, "Pickable:Meadows:OptOff:Opt Off:false\n");
            File.WriteAllText(kept, "Ore:OptOre:Opt Ore\n");
            File.WriteAllText(Path.Combine(mod, "OptKept.catalog.txt"), "hand made\n");
            try
            {
                ConfigMigration.MigrateCustomPrefabsToCatalog();

                // Blank and comment lines are skipped so only data rows are compared.
                string[] rows = Array.FindAll(File.ReadAllLines(Path.Combine(mod, "OptConv.catalog.txt")), l => l.Length > 0 && l[0] != '#');
                // Converted rows take the file's tag as their group, except the creature row,
                // which keeps its biome and gets a derived keyword.
                Assert.Equal(new[]
                {
                    "OptConv | Pickable | OptBerry | Opt Berry | " + CatalogGenerator.PascalAbbr("Opt Berry") + " | berryicon",
                    "OptConv | Ore | OptOre | Opt Ore | " + CatalogGenerator.PascalAbbr("Opt Ore") + " | ",
                    "OptConv | Location | OptRuin | OptRuin | " + CatalogGenerator.PascalAbbr("OptRuin") + " | ",
                    "Plains | Creature | " + WorldObjectConfig.DeriveMatchKeyword("OptBird") + " | Opt Bird | " + CatalogGenerator.PascalAbbr("Opt Bird") + " | birdicon",
                }, rows);
                // A file whose rows were all disabled produces no catalog.
                Assert.False(File.Exists(Path.Combine(mod, "OptNone.catalog.txt")));
                // An existing catalog is left exactly as it was.
                Assert.Equal("hand made\n", File.ReadAllText(Path.Combine(mod, "OptKept.catalog.txt")));
                foreach (string legacy in new[] { conv, none, kept })
                {
                    Assert.False(File.Exists(legacy));
                    // Every legacy file is renamed with .migrated.bak, whether or not it produced
                    // a catalog.
                    Assert.True(File.Exists(legacy + ".migrated.bak"));
                }
            }
            finally
            {
                foreach (string tag in new[] { "OptConv", "OptNone", "OptKept" })
                {
                    File.Delete(Path.Combine(mod, tag + ".catalog.txt"));
                    File.Delete(Path.Combine(mod, tag + ".customprefabs.txt.migrated.bak"));
                }
            }
        }

        [Fact]
        public void TheOlderCritterRadarValueCarriesOverToCreatureRadar()
        {
            ConfigFile config = PluginConfig;
            float before = ServerGlobalConfig.CreatureRadar.Value;
            // The migration method is not public, so it is invoked by reflection.
            MethodInfo migrate = typeof(ServerGlobalConfig).GetMethod("MigrateLegacyCreatureRadar", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                // The old key is written twice, an unparsable value first, without reloading the
                // config.
                File.AppendAllText(config.ConfigFilePath, "\n[Server._Radius]\n1. CritterRadar = not a number\n1. CritterRadar = 111\n");
                migrate.Invoke(null, new object[] { config });
                // With that input the migration leaves the creature radar at its earlier value.
                Assert.Equal(before, ServerGlobalConfig.CreatureRadar.Value);

                config.Save();
                File.AppendAllText(config.ConfigFilePath, "\n[Server._Radius]\n1. CritterRadar = 111\n");
                // After saving, appending only a numeric old key and reloading, the migration
                // carries 111 over.
                config.Reload();
                migrate.Invoke(null, new object[] { config });
                Assert.Equal(111f, ServerGlobalConfig.CreatureRadar.Value);

                // The value the user sets afterwards stands at the next start.
                ServerGlobalConfig.CreatureRadar.Value = 90f;
                config.Reload();
                migrate.Invoke(null, new object[] { config });
                // A value set after migration survives a reload and another migration run.
                Assert.Equal(90f, ServerGlobalConfig.CreatureRadar.Value);
            }
            finally
            {
                // The original radar value is restored and saved so later tests see the real
                // setting.
                ServerGlobalConfig.CreatureRadar.Value = before;
                config.Save();
            }
        }

        // ── Stutter monitor and tracker budget ──────────────────────────

        /// <summary>The stutter lines the log received since the test began.</summary>
        private string[] StutterLines() =>
            Array.FindAll(NewLog().Split('\n'), l => l.Contains("[StutterMonitor] Stutter"));

        [Fact]
        public void TheStutterMonitorLogsSlowFramesWithTheModsWork_OnlyWhileOn()
        {
            // 200 ms threshold against 300 ms sleeps: each slept frame is slow, while ordinary
            // frames stay under it.
            StutterMonitor.ThresholdMs.Value = 200f;
            StutterMonitor.Enabled.Value = true;
            _game.Frames(1);
            int before = StutterLines().Length;

            // Mod work counted during the frame is named in the stutter line that frame produces.
            StutterMonitor.AddOwnerTests(3);
            Thread.Sleep(300);
            _game.Host.Frame();
            string[] lines = StutterLines();
            Assert.Equal(before + 1, lines.Length);
            Assert.Contains("mod work this frame:", lines[before]);
            Assert.Contains(" OwnerTests=3 ", lines[before]);

            // Fast frames are not logged, and the next slow one counts from zero again.
            _game.Frames(3);
            Thread.Sleep(300);
            _game.Host.Frame();
            lines = StutterLines();
            Assert.Equal(before + 2, lines.Length);
            // The counter restarts each frame, so the next slow frame shows no work or a zero
            // count.
            Assert.True(lines[before + 1].Contains("mod IDLE this frame") || lines[before + 1].Contains(" OwnerTests=0 "), lines[before + 1]);

            // Switched off: nothing is counted or logged.
            StutterMonitor.Enabled.Value = false;
            StutterMonitor.AddOwnerTests(3);
            // While off, counts are not even recorded.
            Assert.Equal(0, StutterMonitor.OwnerTests);
            Thread.Sleep(300);
            _game.Host.Frame();
            Assert.Equal(before + 2, StutterLines().Length);
        }

        [Fact]
        public void TheTrackerBudgetIsClampedAndGrantsItsCapOncePerFrame()
        {
            TickBudget.MaxPerFrameEntry.Value = 1000;
            // Entries are clamped to between 4 and 512 per frame; 1000 gives 512 and 1 gives 4.
            Assert.Equal(512, TickBudget.MaxPerFrame);
            TickBudget.MaxPerFrameEntry.Value = 1;
            Assert.Equal(4, TickBudget.MaxPerFrame);

            // Nothing near the player takes from the budget, so a new frame gives all four.
            _game.Frames(1);
            long denials = PerfGauges.BudgetDenials;
            for (int i = 0; i < 4; i++) Assert.True(TickBudget.TryConsume());
            Assert.False(TickBudget.TryConsume());
            // The fifth request in the frame is refused and counted as a denial.
            Assert.Equal(denials + 1, PerfGauges.BudgetDenials);
            _game.Frames(1);
            // The next frame grants its budget again.
            Assert.True(TickBudget.TryConsume());
        }
    }
}
