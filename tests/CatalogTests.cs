using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace OneMapToRuleThemAll.Tests
{
    /// <summary>A second plug-in of the run: the owner of the prefabs and locations the catalog tests add.</summary>
    [BepInPlugin(CatGlacierPlugin.Id, "Cat Glacier", "1.0.0")]
    public class CatGlacierPlugin : BaseUnityPlugin
    {
        public const string Id = "cattests.glacier";
        public const string Mod = "CatGlacier";
    }

    // The object catalog: the shipped default and its backfills, the catalog files' format, the
    // per-object toggles, other plug-ins' objects attributed to them and written to their own
    // catalog file, and the identity cache. Spawned objects and pins stay in the catalog region
    // (x between 500 and 900, z between -900 and -500).
    [Collection("game")]
    public class CatalogTests : IDisposable
    {
        private static readonly Vector3 Spot = new Vector3(700f, 0f, -700f);

        private readonly GameFixture _game;
        private readonly Vector3 _playerStart;
        private readonly List<GameObject> _spawned = new List<GameObject>();
        private readonly List<GameObject> _prefabs = new List<GameObject>();
        private readonly List<ZoneSystem.ZoneLocation> _locations = new List<ZoneSystem.ZoneLocation>();
        private readonly List<string> _files = new List<string>();
        private CatGlacierPlugin _mod;

        public CatalogTests(GameFixture game)
        {
            _game = game;
            _playerStart = Player.m_localPlayer.transform.position;
        }

        public void Dispose()
        {
            foreach (GameObject go in _spawned)
                if (go != null) ZNetScene.instance.Destroy(go);
            ZNetScene.instance.m_prefabs.RemoveAll(_prefabs.Contains);
            ZoneSystem.instance.m_locations.RemoveAll(_locations.Contains);
            if (_mod != null)
            {
                Chainloader.PluginInfos.Remove(CatGlacierPlugin.Id);
                Object.Destroy(_mod.gameObject);
            }
            foreach (string file in _files) File.Delete(file);
            HostActions.MovePlayer(_playerStart.x, _playerStart.z);
            _game.Frames(5);
            List<SharedPin> stored = MapStateRepository.GetPins().Where(p => InRegion(p.Pos)).ToList();
            MapStateRepository.GetPins().RemoveAll(p => InRegion(p.Pos));
            foreach (SharedPin pin in stored)
                MapPinSynchronizer.OnServerRemovePin(null, MapStateRepository.PackPin(pin));
            // The started plug-in gets its own catalog, keywords, identities and toggles back.
            if (_prefabs.Count > 0 || _files.Count > 0) WorldObjectConfig.ReloadCatalogFromDisk();
            _game.Settle();
        }

        private static bool InRegion(Vector3 p) => p.x >= 500f && p.x <= 900f && p.z >= -900f && p.z <= -500f;

        private static ConfigFile PluginConfig => Chainloader.PluginInfos[Plugin.PluginGuid].Instance.Config;

        private static string InModFolder(string name) => Path.Combine(ModSettings.ModFolder, name);

        private string Track(string file)
        {
            _files.Add(file);
            return file;
        }

        /// <summary>The second plug-in, as the loader registers it (its folder is this assembly's).</summary>
        private string RegisterMod()
        {
            _mod = new GameObject("CatGlacier").AddComponent<CatGlacierPlugin>();
            Chainloader.PluginInfos[CatGlacierPlugin.Id] = _mod.Info;
            ModPrefabIndex.IndexPluginLocations();
            return Path.GetDirectoryName(_mod.Info.Location);
        }

        /// <summary>An asset bundle file in the folder holding the given assets.</summary>
        private string WriteBundle(string folder, params string[] assets)
        {
            string name = "cattests-" + Guid.NewGuid().ToString("N");
            return Track(WriteFile(Path.Combine(folder, name + ".bundle"), AssetBundle.Build(name, assets)));
        }

        private static string WriteFile(string path, byte[] bytes)
        {
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private GameObject Spawn(GameObject prefab, float dx, float dz)
        {
            GameObject go = Object.Instantiate(prefab, Spot + new Vector3(dx, 0f, dz), Quaternion.identity);
            _spawned.Add(go);
            return go;
        }

        private static SharedPin AutoPin(string keyword)
            => MapStateRepository.GetPins().FirstOrDefault(p => p.OwnerId == "auto" && p.Keyword == keyword && InRegion(p.Pos));

        private static Minimap.PinData MapPin(string label)
            => HostActions.Pins().FirstOrDefault(p => p.m_name == label && InRegion(p.m_pos) && !RadarClusterManager.IsRadarPin(p));

        [Fact]
        public void AnotherPluginsPrefabsAndLocations_GetItsCatalogFile_TheirTogglesAndPins()
        {
            // The first start wrote the shipped catalog, and every row has its toggles.
            Assert.Contains("BlackForest | Ore | Copper | Copper deposit | Copper | CopperOre",
                File.ReadAllLines(InModFolder(ObjectCatalog.FileName)));
            foreach (string key in new[] { "Client.Ore/_Vanilla.Copper.AutoPin", "Server.Ore/_Vanilla.Copper.Radar", "Client.Creatures/_Vanilla.Boar.Radar", "Client.Ore/_ToggleAll.AutoPin" })
                Assert.Contains(new ConfigDefinition(key.Split('/')[0], key.Split('/')[1]), PluginConfig.Keys);

            // Another plug-in loads its bundle while the game starts and adds its objects to the game.
            string folder = RegisterMod();
            ModPrefabIndex.Capturing = true;
            AssetBundle bundle = AssetBundle.LoadFromFile(WriteBundle(folder, "assets/cat/Cat_GlacierBush.prefab",
                "assets/cat/Cat_GlacierBerries.prefab", "assets/cat/Cat_Shrine1.prefab", "assets/cat/Cat_Shrine2.prefab"));
            GameObject berries = bundle.LoadAsset<GameObject>("Cat_GlacierBerries");
            berries.AddComponent<ZNetView>();
            berries.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "Glacier berries";
            GameObject bush = bundle.LoadAsset<GameObject>("Cat_GlacierBush");
            bush.AddComponent<ZNetView>();
            bush.AddComponent<SphereCollider>();
            bush.AddComponent<Pickable>().m_itemPrefab = berries;
            _prefabs.AddRange(new[] { berries, bush });
            ZNetScene.instance.m_prefabs.AddRange(_prefabs);
            foreach (string shrine in new[] { "Cat_Shrine1", "Cat_Shrine2" })
            {
                GameObject prefab = bundle.LoadAsset<GameObject>(shrine);
                prefab.AddComponent<Location>();
                _locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = shrine, m_biome = Heightmap.Biome.Mountain, m_prefab = prefab });
            }
            ZoneSystem.instance.m_locations.AddRange(_locations);

            _game.Host.Execute("om_scanmods");

            // Its prefabs and its locations share its catalog file; the two shrines make one row.
            string file = Track(InModFolder(CatGlacierPlugin.Mod + ".catalog.txt"));
            string[] expected = { "Pickable|Glacierberries|GlacierBerries|", "Location|Shrine|Shrine|" };
            List<CatalogEntry> rows = ObjectCatalog.Parse(file);
            Assert.Equal(expected, rows.Select(r => $"{r.Type}|{r.Keyword}|{r.Abbr}|{r.Prefabs}"));
            Assert.All(rows, r => Assert.Equal(CatGlacierPlugin.Mod, r.Source));
            var toggle = (ConfigEntry<bool>)PluginConfig[new ConfigDefinition("Client.Pickables", "CatGlacier.Glacierberries.AutoPin")];
            Assert.Contains(new ConfigDefinition("Server.Locations", "CatGlacier.Shrine.Radar"), PluginConfig.Keys);

            // Its objects get pins labelled by their rows at once; the object's toggle takes them off the map.
            Spawn(bush, 0f, 0f);
            GameObject tower = Spawn(_locations[1].m_prefab, 8f, 0f);
            HostActions.MovePlayer(Spot.x, Spot.z);
            Assert.True(_game.FramesUntil(() => MapPin("GlacierBerries") != null && AutoPin("Shrine") != null));
            try
            {
                toggle.Value = false;
                Assert.True(_game.FramesUntil(() => MapPin("GlacierBerries") == null));
                Assert.NotNull(MapPin("Shrine"));
            }
            finally { toggle.Value = true; }
            Assert.True(_game.FramesUntil(() => MapPin("GlacierBerries") != null));

            // A keyword renamed in the file reaches the shrine already in the world with one reload.
            bool RadarPinOnShrine() => HostActions.Pins().Any(p => RadarClusterManager.IsRadarPin(p) && Utils.DistanceXZ(p.m_pos, tower.transform.position) < 0.01f);
            Assert.True(_game.FramesUntil(RadarPinOnShrine));
            rows = ObjectCatalog.Parse(file);
            rows[1].Keyword = "FrostShrine";
            rows[1].Prefabs = "Cat_Shrine1;Cat_Shrine2";
            File.WriteAllText(file, ObjectCatalog.Serialize(rows));
            _game.Host.Execute("om_reloadcatalog");
            Assert.True(_game.FramesUntil(() => tower.GetComponent<RadarPinComponent>()?.Keyword == "FrostShrine" && RadarPinOnShrine()));

            // The file removed, a re-scan writes it again.
            File.Delete(file);
            _game.Host.Execute("om_scanmods");
            Assert.Equal(expected, ObjectCatalog.Parse(file).Select(r => $"{r.Type}|{r.Keyword}|{r.Abbr}|{r.Prefabs}"));
        }

        [Fact]
        public void Parse_ReadsWhatSerializeWrites_AndHandEditedLinesByTheFormatsRules()
        {
            var written = new List<CatalogEntry>
            {
                new CatalogEntry { Biome = "Swamp", Type = "Ore", Keyword = "CatIron", Display = "Iron vein", Abbr = "Fe", Icon = "IronOre", Prefabs = "cat_iron1;cat_iron2" },
                new CatalogEntry { Biome = "", Type = "Location", Keyword = "CatHut", Display = "Hut", Abbr = "", Icon = "" },
                new CatalogEntry { Biome = "Plains", Type = "Tree", Keyword = "CatBush", Display = "Bush", Abbr = "Bu", Icon = "Wood", DefaultOff = true },
            };
            string dir = Path.Combine(Path.GetTempPath(), "cattests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string path = Path.Combine(dir, "Some Mod.catalog.txt");
                File.WriteAllText(path, ObjectCatalog.Serialize(written) + string.Join("\n",
                    "  Mountain|Critter|CatWolf   ",
                    "Meadows | Pickable | CatBerry | | Be # picked in spring",
                    "Meadows | Pickable",
                    "Meadows | Pickable |  | Nothing",
                    "#Meadows | Pickable | CatHidden",
                    "Meadows | Ore | CatGold | Gold | Au | GoldOre | cat_gold | extra column"));

                List<CatalogEntry> read = ObjectCatalog.Parse(path);
                Assert.Equal(new[]
                {
                    "Swamp|Ore|CatIron|Iron vein|Fe|IronOre|cat_iron1;cat_iron2",
                    "|Location|CatHut|Hut|||",
                    "Mountain|Creature|CatWolf|CatWolf|||",
                    "Meadows|Pickable|CatBerry|CatBerry|Be||",
                    "Meadows|Ore|CatGold|Gold|Au|GoldOre|cat_gold",
                }, read.Select(e => $"{e.Biome}|{e.Type}|{e.Keyword}|{e.Display}|{e.Abbr}|{e.Icon}|{e.Prefabs}"));
                Assert.All(read, e => Assert.Equal("Some Mod", e.Source));
                Assert.Empty(ObjectCatalog.Parse(Path.Combine(dir, "none.catalog.txt")));

                // Every catalog file of the mod folder is read, the default one first: its rows win a
                // keyword another file repeats, and only they are the game's own.
                string other = Track(InModFolder("AaCat.catalog.txt"));
                File.WriteAllText(other, "General | Location | Copper\nGeneral | Pickable | CatOnlyHere\n");
                ObjectCatalog.ClearCache();
                Assert.Equal("Ore", ObjectCatalog.TypeForKeyword("Copper"));
                Assert.Equal("Pickable", ObjectCatalog.TypeForKeyword("CatOnlyHere"));
                Assert.True(ObjectCatalog.IsVanillaKeyword("Copper"));
                Assert.False(ObjectCatalog.IsVanillaKeyword("CatOnlyHere"));
                Assert.Equal("AaCat", ObjectCatalog.Load().Single(e => e.Keyword == "CatOnlyHere").Source);
            }
            finally
            {
                Directory.Delete(dir, true);
                foreach (string file in _files) File.Delete(file);
                _files.Clear();
                ObjectCatalog.ClearCache();
            }
        }

        [Fact]
        public void TheShippedCatalogHoldsTheModel_AndAnOlderCatalogGetsOnlyTheRowsItNeverHad()
        {
            string path = InModFolder(ObjectCatalog.FileName);
            string before = File.ReadAllText(path);
            try
            {
                // A missing catalog is written from the shipped one: the model's rows, live.
                File.Delete(path);
                ObjectCatalog.EnsureCatalogFile();
                Assert.Equal(ObjectCatalog.GenerateFromCurrentModel().Select(e => e.Serialize().Trim()),
                    ObjectCatalog.Parse(path).Select(e => e.Serialize().Trim()));

                // An older catalog: Copper relabelled, Tin commented out by its user, Oak offered before.
                string older = string.Join("\n",
                    "# An older catalog",
                    "BlackForest | Ore | Copper | Copper deposit | Cu | CopperOre",
                    "# BlackForest | Ore | Tin | Tin deposit | Tin | TinOre",
                    "# Meadows | Tree | Oak | Oak | Oak | Wood");
                File.WriteAllText(path, older);
                ObjectCatalog.BackfillMissingRows();
                ObjectCatalog.BackfillCommentedRows();
                string[] lines = File.ReadAllLines(path);
                string[] added = lines.Skip(4).Where(l => l.Contains(" | ")).ToArray();

                Assert.Equal(older.Split('\n'), lines.Take(4));
                Assert.Contains("Swamp | Ore | Iron | Iron | Iron | IronOre", added);
                Assert.Contains("# DeepNorth | Creature | KallFimbulbringer | Kall Fimbulbringer | KallFimbulbringer |", added);
                Assert.DoesNotContain(added, l => l.Contains("| Copper |") || l.Contains("| Tin |") || l.Contains("| Oak |"));
                // Only the newly recognised ones come commented; every model row is there, once.
                Assert.All(added.Where(l => l.StartsWith("#")), l => Assert.DoesNotContain(l.Split('|')[2].Trim(), ObjectCatalog.GenerateFromCurrentModel().Select(e => e.Keyword)));
                Assert.Equal(ObjectCatalog.GenerateFromCurrentModel().Count - 2, added.Count(l => !l.StartsWith("#")));

                string once = File.ReadAllText(path);
                ObjectCatalog.BackfillMissingRows();
                ObjectCatalog.BackfillCommentedRows();
                Assert.Equal(once, File.ReadAllText(path));
            }
            finally
            {
                File.WriteAllText(path, before);
                ObjectCatalog.ClearCache();
            }
        }

        [Fact]
        public void ABundleBelongsToThePluginWhoseFolderHoldsIt_OnlyItsPrefabs_OnlyWhileLoadsAreCaptured()
        {
            string folder = RegisterMod();
            string elsewhere = Path.GetTempPath();
            // A folder beside the plug-in's whose name starts with the plug-in folder's name.
            string sibling = Directory.CreateDirectory(folder + "Sibling").FullName;
            ModPrefabIndex.Capturing = true;
            AssetBundle.LoadFromFile(WriteBundle(folder, "assets/a/Cat_AttrInside.prefab", "assets/a/Cat_AttrNotes.txt"));
            AssetBundle.LoadFromFileAsync(WriteBundle(folder, "assets/a/Cat_AttrAsync.prefab"));
            AssetBundle.LoadFromFile(WriteBundle(elsewhere, "assets/a/Cat_AttrOutside.prefab"));
            string siblingBundle = WriteBundle(sibling, "assets/a/Cat_AttrSibling.prefab");
            AssetBundle.LoadFromFile(siblingBundle);
            ModPrefabIndex.Build();
            Assert.False(ModPrefabIndex.Capturing);

            Assert.True(ModPrefabIndex.TryGetMod("Cat_AttrInside", out string mod));
            Assert.Equal(CatGlacierPlugin.Mod, mod);
            Assert.True(ModPrefabIndex.TryGetMod("cat_attrasync", out mod));
            Assert.Equal(CatGlacierPlugin.Mod, mod);
            Assert.False(ModPrefabIndex.TryGetMod("Cat_AttrOutside", out _));
            Assert.False(ModPrefabIndex.TryGetMod("Cat_AttrSibling", out _));
            Assert.False(ModPrefabIndex.TryGetMod("Cat_AttrNotes", out _));

            // Once the index is built, loads are no longer captured.
            AssetBundle.LoadFromFile(WriteBundle(folder, "assets/a/Cat_AttrLate.prefab"));
            ModPrefabIndex.Build();
            Assert.False(ModPrefabIndex.TryGetMod("Cat_AttrLate", out _));
            _files.Remove(siblingBundle);
            Directory.Delete(sibling, true);
        }

        [Fact]
        public void TheIdentityCacheIsReadWhenItMatchesTheGame_AndRebuiltWhenStaleOrCut()
        {
            string path = InModFolder("OneMapToRuleThemAll.identity.cache");
            ResolvedIdentity.Rebuild();
            ResolvedIdentity.Rebuild();
            Assert.Equal("cache", ResolvedIdentity.LastBuildSource);
            string[] good = File.ReadAllLines(path);
            Assert.Contains("MineRock_Tin|Tin|Ore", good);
            try
            {
                // A matching cache is trusted as it stands.
                File.WriteAllLines(path, good.Select(l => l == "MineRock_Tin|Tin|Ore" ? "MineRock_Tin|Copper|Ore" : l));
                ResolvedIdentity.Rebuild();
                Assert.Equal("cache", ResolvedIdentity.LastBuildSource);
                Assert.True(ResolvedIdentity.TryResolve("MineRock_Tin(Clone)", out string group, out string type));
                Assert.Equal("Copper|Ore", group + "|" + type);

                var spoilt = new (string, Func<string, string>)[]
                {
                    ("another game", l => l.StartsWith("# fingerprint: ") ? l + "x" : l),
                    ("cut short", l => l == "# end" ? "" : l),
                    ("a row lost", l => l == "MineRock_Tin|Copper|Ore" ? "" : l),
                    ("a row without its group", l => l == "MineRock_Tin|Copper|Ore" ? "MineRock_Tin||Ore" : l),
                };
                string[] trusted = File.ReadAllLines(path);
                foreach ((string why, Func<string, string> spoil) in spoilt)
                {
                    File.WriteAllLines(path, trusted.Select(spoil));
                    ResolvedIdentity.Rebuild();
                    Assert.True(ResolvedIdentity.LastBuildSource == "classified", why);
                    Assert.True(ResolvedIdentity.TryResolve("MineRock_Tin", out group, out _) && group == "Tin", why);
                    // The reclassified table was written back and is read on the next build.
                    ResolvedIdentity.Rebuild();
                    Assert.True(ResolvedIdentity.LastBuildSource == "cache", why);
                }
            }
            finally
            {
                File.Delete(path);
                ResolvedIdentity.Rebuild();
            }
        }
    }
}
