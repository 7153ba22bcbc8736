/*
 * Runs in-game xUnit checks of how a pin gets its icon, sharing the game fixture with the other
 * "game" collection tests. Each test builds prefabs, either flat boxes or creatures loaded from a
 * freshly built asset bundle under a stand-up second plug-in. It registers them into ZNetScene's
 * prefab list and name-hash table, then drives RadarIconLoader, IconRenderQueue, PrefabRenderer
 * and the console commands. Spawned instances, registered prefabs and the plug-in are recorded in
 * fields so that Dispose can undo them, delete the generated catalog, cache and picture files, and
 * return the player. A creature's catalog row exists only after AddModCreatures has run its scan
 * and reload, so tests call it before resolving keywords.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

namespace OneMapToRuleThemAll.Tests
{
    /// <summary>A second plug-in of the run: the owner of the creatures the icon tests add.</summary>
    [BepInPlugin(Guid, "Icons Tests", "1.0.0")]
    public class IconsTestsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Key of the plug-in's entry in Chainloader.PluginInfos; AddModCreatures writes that entry
        /// and Dispose removes it, so both must use this constant.
        /// </summary>
        public const string Guid = "iconstests.shades";
        /// <summary>
        /// Tag that names the plug-in folder, the game object, the dll path and the catalog and
        /// icon cache files; Dispose finds the files it deletes by this same tag.
        /// </summary>
        public const string Mod = "IconsTests";
    }

    // Pin icons: the item icon that stands for an object (catalog, else its drops), the picture
    // PrefabRenderer takes of an object without one and its checks, the render queue's pre-warm
    // budget, and om_rendericons. Spawned objects stay in the icons region (x and z between -900
    // and -500).
    [Collection("game")]
    public class IconsTests : IDisposable
    {
        /// <summary>
        /// Centre of the icons region; pins are matched by XZ distance under 0.01 from this point
        /// or a fixed offset of it.
        /// </summary>
        private static readonly Vector3 Spot = new Vector3(-700f, 0f, -700f);
        /// <summary>
        /// Compared through Color32, so only its byte values after conversion have to match the
        /// rendered pixel.
        /// </summary>
        private static readonly Color Blue = new Color(0.2f, 0.3f, 0.9f);

        private readonly GameFixture _game;
        private readonly Vector3 _playerStart;
        /// <summary>
        /// Instances the tests spawned; Dispose destroys those still alive through ZNetScene.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();
        /// <summary>
        /// Prefabs added by Register; Dispose takes each out of both m_prefabs and the name-hash
        /// table.
        /// </summary>
        private readonly List<GameObject> _prefabs = new List<GameObject>();
        /// <summary>
        /// The plug-in's own folder under BepInEx/plugins, where the bundles are written.
        /// </summary>
        private readonly string _folder;
        /// <summary>
        /// Null until the first AddModCreatures call; Dispose uses it to tell whether plug-in info
        /// and a catalog file need removing.
        /// </summary>
        private IconsTestsPlugin _mod;

        public IconsTests(GameFixture game)
        {
            _game = game;
            // Captured before any test moves the player, so Dispose can return there.
            _playerStart = Player.m_localPlayer.transform.position;
            _folder = Path.Combine(_game.Root, "BepInEx", "plugins", IconsTestsPlugin.Mod);
        }

        public void Dispose()
        {
            // The first test sets a Null device to imitate a headless host, so every test ends by
            // putting a graphics device back.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            foreach (GameObject go in _spawned)
                if (go != null) ZNetScene.instance.Destroy(go);
            // m_namedPrefabs is not public, so it is read through Traverse, as Register does.
            var named = Traverse.Create(ZNetScene.instance).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            foreach (GameObject prefab in _prefabs)
            {
                ZNetScene.instance.m_prefabs.Remove(prefab);
                // Same key Register wrote: the stable hash of the prefab's name.
                named.Remove(prefab.name.GetStableHashCode());
            }
            if (_mod != null)
            {
                // The entry is removed before the plug-in object is destroyed, so nothing can
                // still resolve the plug-in through it afterwards.
                Chainloader.PluginInfos.Remove(IconsTestsPlugin.Guid);
                Object.Destroy(_mod.gameObject);
                // Deleting the plug-in's catalog and then reloading from disk drops the test
                // creatures' rows before the next test.
                File.Delete(Path.Combine(ModSettings.ModFolder, IconsTestsPlugin.Mod + ".catalog.txt"));
                WorldObjectConfig.ReloadCatalogFromDisk();
            }
            foreach (string dir in new[] { _folder, Path.Combine(ModSettings.ModFolder, "icon_cache", IconsTestsPlugin.Mod) })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            string rendered = Path.Combine(ModSettings.ModFolder, "rendered_icons");
            if (Directory.Exists(rendered))
                foreach (string file in Directory.GetFiles(rendered, "IconsT_*"))
                    File.Delete(file);
            HostActions.MovePlayer(_playerStart.x, _playerStart.z);
            // A few frames, then Settle, let the move and the removals take effect before the next
            // test starts.
            _game.Frames(5);
            _game.Settle();
        }

        /// <summary>A prefab of flat boxes of the given size at the given offsets; no colour draws magenta.</summary>
        private static GameObject Drawable(string name, Color? colour, float size, params Vector3[] parts)
        {
            // Each part is a child named "part" holding a new mesh that is only given bounds, with
            // a renderer beside it.
            GameObject prefab = HostLoop.CreatePrefab(name);
            // With no offsets given, a single part sits at the origin.
            foreach (Vector3 at in parts.Length > 0 ? parts : new[] { Vector3.zero })
            {
                var part = new GameObject("part");
                part.transform.SetParent(prefab.transform);
                part.transform.localPosition = at;
                // Bounds form a cube of edge size centred on the part; 1 gives a unit box, 0.1 a
                // speck.
                part.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one * size) };
                MeshRenderer renderer = part.AddComponent<MeshRenderer>();
                // Without a colour the renderer gets no material at all.
                if (colour.HasValue) renderer.sharedMaterial = new Material(Shader.Find("Standard")) { color = colour.Value };
            }
            return prefab;
        }

        /// <summary>
        /// Adds the prefab to the scene's list and to its name-hash table so lookups by name find
        /// it; an entry with the same name hash is overwritten. It also records the prefab for
        /// Dispose.
        /// </summary>
        private void Register(GameObject prefab)
        {
            _prefabs.Add(prefab);
            ZNetScene.instance.m_prefabs.Add(prefab);
            Traverse.Create(ZNetScene.instance).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>()
                [prefab.name.GetStableHashCode()] = prefab;
        }

        /// <summary>
        /// Another plug-in, as the loader registers it from its own folder, that loads its bundle while the
        /// game starts and adds its creatures (drawn in the colour, dropping meat and the trophy if one is
        /// given) to the game; then the scan that gives them their catalog rows. Returns the prefabs.
        /// </summary>
        private List<GameObject> AddModCreatures(Color colour, string trophy, params string[] names)
        {
            // The folder must exist before the bundle file is written into it.
            Directory.CreateDirectory(_folder);
            // The plug-in is made once per test instance, and later calls reuse it.
            if (_mod == null)
            {
                _mod = new GameObject(IconsTestsPlugin.Mod).AddComponent<IconsTestsPlugin>();
                // Location points at a dll inside _folder, the folder the bundle is written to,
                // before IndexPluginLocations runs.
                Traverse.Create(_mod.Info).Property("Location").SetValue(Path.Combine(_folder, IconsTestsPlugin.Mod + ".dll"));
                Chainloader.PluginInfos[IconsTestsPlugin.Guid] = _mod.Info;
                ModPrefabIndex.IndexPluginLocations();
            }
            // A fresh name per call keeps a second bundle in the same test from clashing with one
            // already loaded.
            string bundleName = "iconstests-" + System.Guid.NewGuid().ToString("N");
            string file = Path.Combine(_folder, bundleName + ".bundle");
            // Each creature becomes an asset at assets/icons/<name>.prefab in the built bundle.
            File.WriteAllBytes(file, AssetBundle.Build(bundleName, names.Select(n => "assets/icons/" + n + ".prefab").ToArray()));
            // Capturing is switched on before the bundle is loaded.
            ModPrefabIndex.Capturing = true;
            AssetBundle bundle = AssetBundle.LoadFromFile(file);

            var prefabs = new List<GameObject>();
            foreach (string name in names)
            {
                GameObject prefab = bundle.LoadAsset<GameObject>(name);
                prefab.AddComponent<ZNetView>();
                prefab.AddComponent<SphereCollider>();
                // The display name replaces the IconsT_ prefix, so IconsT_Shade becomes "Icons
                // Shade".
                prefab.AddComponent<Character>().m_name = name.Replace("IconsT_", "Icons ");
                CharacterDrop drops = prefab.AddComponent<CharacterDrop>();
                // RawMeat is always the first drop; the trophy follows only when one is given,
                // because null entries are filtered out.
                foreach (string drop in new[] { "RawMeat", trophy }.Where(d => d != null))
                    drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab(drop) });
                // A throwaway "body" prefab is built only to move its single coloured part under
                // the creature; the emptied body is never registered.
                Drawable("body", colour, 1f).transform.GetChild(0).SetParent(prefab.transform);
                Register(prefab);
                prefabs.Add(prefab);
            }
            // The scan runs before the reload so that the reload reads the rows the scan produced.
            _game.Host.Execute("om_scanmods");
            _game.Host.Execute("om_reloadcatalog");
            foreach (string name in names)
            {
                // Each creature must now resolve to a non-null group with type Creature, or the
                // test fails here, naming it.
                Assert.True(ResolvedIdentity.TryResolve(name, out string group, out string type) && group != null, name);
                Assert.Equal("Creature", type);
            }
            return prefabs;
        }

        /// <summary>
        /// Reads the pixel at row height/2 and column width/2 of the row-major array; for 128×128
        /// that is index 64*128+64 = 8256.
        /// </summary>
        private static Color32 Centre(Texture2D texture) => texture.GetPixels32()[texture.height / 2 * texture.width + texture.width / 2];

        private static void AssertColour(Color expected, Color32 actual)
        {
            // The expected Color is converted to bytes, and alpha must be 255, so a transparent
            // centre fails.
            Color32 e = expected;
            Assert.Equal((e.r, e.g, e.b, (byte)255), (actual.r, actual.g, actual.b, actual.a));
        }

        private static Texture2D ReadPng(string path)
        {
            // The 2×2 size is only a placeholder; LoadImage resizes the texture to the PNG's size.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            Assert.True(texture.LoadImage(File.ReadAllBytes(path)), path);
            return texture;
        }

        /// <summary>
        /// Captures what the game's console command writes to System.Console; the writer is
        /// restored in finally even if the command throws.
        /// </summary>
        private static string Run(string line)
        {
            TextWriter before = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            // global:: selects the game's Console class instead of System.Console.
            try { global::Console.instance.TryRunCommand(line); }
            finally { System.Console.SetOut(before); }
            return output.ToString();
        }

        [Fact]
        public void AModsCreatureWithoutAnItemIcon_IsDrawnForItsRadarPin_AndByOmRenderIcons_UnlessTheHostHasNoGraphics()
        {
            GameObject shade = AddModCreatures(Blue, null, "IconsT_Shade")[0];
            HostActions.MovePlayer(Spot.x, Spot.z);
            // The instance stands 5 m east of Spot, and the pin is looked for at that same point.
            _spawned.Add(Object.Instantiate(shade, Spot + new Vector3(5f, 0f, 0f), Quaternion.identity));

            Minimap.PinData Pin() => HostActions.Pins().FirstOrDefault(p => RadarClusterManager.IsRadarPin(p)
                && Utils.DistanceXZ(p.m_pos, Spot + new Vector3(5f, 0f, 0f)) < 0.01f);
            // A width of PrefabRenderer.IconSize marks a drawing, because the creature has no item
            // icon to use.
            Assert.True(_game.FramesUntil(() => Pin()?.m_icon?.texture?.width == PrefabRenderer.IconSize));
            AssertColour(Blue, Centre(Pin().m_icon.texture));

            string dir = Path.Combine(ModSettings.ModFolder, "rendered_icons");
            string report = Path.Combine(dir, "report.txt");
            Assert.Contains("rendering", Run("om_rendericons"));
            // Report rows read keyword-name | mod tag | type | OK; the test waits until the
            // creature's row appears.
            Assert.True(_game.FramesUntil(() => File.Exists(report)
                && File.ReadAllText(report).Contains("IconsT_Shade | IconsTests | Creature | OK")));
            Texture2D full = ReadPng(Path.Combine(dir, "IconsT_Shade.png"));
            Texture2D small = ReadPng(Path.Combine(dir, "IconsT_Shade@24.png"));
            // The full picture is 128 square and the @24 file is 24 square; both must show the
            // creature's colour at their centre.
            Assert.Equal((128, 128, 24, 24), (full.width, full.height, small.width, small.height));
            AssertColour(Blue, Centre(full));
            AssertColour(Blue, Centre(small));
            // The frame's corners stay background.
            Assert.Equal(0, full.GetPixels32()[0].a);

            // With a Null device the command reports itself unavailable, and a render request
            // leaves the enqueue gauge unchanged.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            Assert.Contains("OneMapToRuleThemAll: headless process — rendering unavailable.", Run("om_rendericons"));
            long enqueued = PerfGauges.IconRenderEnqueued;
            IconRenderQueue.Request("IconsKwHeadless", "IconsT_Shade");
            Assert.Equal(enqueued, PerfGauges.IconRenderEnqueued);
        }

        [Fact]
        public void ADiscoveryPinOnTheMapBeforeItsObjectIsDrawn_TakesTheDrawingOnceItIsMade()
        {
            GameObject murk = AddModCreatures(Blue, null, "IconsT_Murk")[0];
            // The keyword the catalog gave the creature; the pin below is built for it.
            ResolvedIdentity.TryResolve(murk.name, out string keyword, out _);
            // A pin of the object, as a saved map or another player hands it in.
            using TestPeer peer = _game.Connect("IconsPeer");
            // The pin sits exactly on Spot with the automatic owner and count 1, labelled as
            // automatic pins are.
            var pin = new SharedPin { Name = AutoPinConfig.BuildLabel(keyword, 1), Pos = Spot, Type = Minimap.PinType.Icon3, OwnerId = "auto", Keyword = keyword, Count = 1 };
            // Sent as a client's add-pin RPC through the connected peer.
            peer.Rpc.Invoke("OM_ClientAddPin", MapStateRepository.PackPin(pin));
            // Radar pins are excluded, so only the shared discovery pin matches.
            Minimap.PinData OnMap() => HostActions.Pins().FirstOrDefault(p => !RadarClusterManager.IsRadarPin(p) && Utils.DistanceXZ(p.m_pos, Spot) < 0.01f);
            try
            {
                Assert.True(_game.FramesUntil(() => OnMap() != null, peer));
                _game.Settle();
                // After settling, the pin's icon is still not a drawing, because nothing has asked
                // for one yet.
                Assert.NotEqual(PrefabRenderer.IconSize, OnMap().m_icon?.texture?.width);

                IconRenderQueue.Request(keyword, murk.name);
                // Once the requested picture exists, the pin already on the map switches to it.
                Assert.True(_game.FramesUntil(() => OnMap()?.m_icon?.texture?.width == PrefabRenderer.IconSize, peer));
            }
            finally
            {
                // Removing the pin from the repository and announcing its removal clears it even
                // when an assertion above failed.
                MapStateRepository.GetPins().RemoveAll(p => p.Keyword == keyword);
                MapPinSynchronizer.OnServerRemovePin(null, MapStateRepository.PackPin(pin));
            }
        }

        [Fact]
        public void TheIconIsTheCatalogsItem_ElseTheDropFollowedTwoSteps_ElseARender_WhichALaterDropIconReplaces()
        {
            GameObject Item(string name) => ObjectDB.instance.GetItemPrefab(name);
            // A rock whose MineRock drops exactly one item.
            GameObject Rock(string name, GameObject drop)
            {
                GameObject rock = HostLoop.CreatePrefab(name);
                rock.AddComponent<MineRock>().m_dropItems.m_drops.Add(new DropTable.DropData { m_item = drop });
                return rock;
            }
            // A green box whose Destructible leaves the given remains; deposit, then remains, then
            // the remains' drop is two steps.
            GameObject Deposit(string name, GameObject remains)
            {
                GameObject deposit = Drawable(name, Color.green, 1f);
                deposit.AddComponent<Destructible>().m_spawnWhenDestroyed = remains;
                return deposit;
            }
            // Gives the name of the keyword's sprite, such as "Flint" for that item's icon, or
            // null when there is none.
            string Icon(string keyword) => RadarIconLoader.TryGetIcon(keyword, out Sprite sprite) ? sprite.name : null;

            // The item the catalog names stands for a mod's creature; cleared, its trophy (not its first drop) is back.
            GameObject quill = AddModCreatures(Color.green, "TrophyGreydwarf", "IconsT_Quill")[0];
            _spawned.Add(Object.Instantiate(quill, Spot, Quaternion.identity));
            ResolvedIdentity.TryResolve("IconsT_Quill", out string keyword, out _);
            // The trophy is chosen over RawMeat even though RawMeat is the first drop.
            Assert.Equal("TrophyGreydwarf", Icon(keyword));
            Assert.Contains("set icon", Run($"om_seticon {keyword} Flint"));
            Assert.Equal("Flint", Icon(keyword));
            // A live object of the keyword does not override the icon the catalog names.
            RadarIconLoader.EnsureLiveIcon(keyword, quill);
            Assert.Equal("Flint", Icon(keyword));
            // The catalog work these commands ask for has run.
            var quiet = System.Diagnostics.Stopwatch.StartNew();
            // The result is not asserted; the loop only passes frames until at least 600 ms have
            // gone by.
            _game.FramesUntil(() => quiet.ElapsedMilliseconds > 600);
            Assert.Contains("set icon", Run($"om_seticon {keyword} none"));
            // Clearing the catalog icon with "none" brings the trophy back, after the work the
            // change queues has run.
            Assert.True(_game.FramesUntil(() => Icon(keyword) == "TrophyGreydwarf"));

            // A deposit's icon is its remains' drop.
            RadarIconLoader.EnsureLiveIcon("IconsKwDeposit", Deposit("icons_deposit", Rock("icons_remains", Item("Flint"))));
            Assert.Equal("Flint", Icon("IconsKwDeposit"));

            // An item ObjectDB does not hold gives no icon and asks for no picture.
            GameObject unknown = HostLoop.CreatePrefab("icons_unknownitem");
            unknown.AddComponent<ItemDrop>();
            long enqueued = PerfGauges.IconRenderEnqueued;
            RadarIconLoader.EnsureLiveIcon("IconsKwUnknown", Rock("icons_unknownrock", unknown));
            Assert.Null(Icon("IconsKwUnknown"));
            // No icon is given, and no picture is queued either.
            Assert.Equal(enqueued, PerfGauges.IconRenderEnqueued);

            // A third step is not followed: the object is drawn instead.
            GameObject far = Deposit("icons_fardeposit", Deposit("icons_middeposit", Rock("icons_farremains", Item("Flint"))));
            // Registered so the render queue can find the prefab by name.
            Register(far);
            RadarIconLoader.EnsureLiveIcon("IconsKwFar", far);
            // The object is queued for exactly one picture.
            Assert.Equal(enqueued + 1, PerfGauges.IconRenderEnqueued);
            Assert.True(_game.FramesUntil(() => RadarIconLoader.TryGetIcon("IconsKwFar", out _)));
            RadarIconLoader.TryGetIcon("IconsKwFar", out Sprite drawn);
            // The picture shows the outer deposit's green box.
            AssertColour(Color.green, Centre(drawn.texture));

            // The first picture stays; an object of the keyword with a drop icon replaces it, never the reverse.
            RadarIconLoader.PublishRenderedIcon("IconsKwFar", Sprite.Blank("icons_other", 8));
            // Publishing another picture for the keyword leaves the first sprite in place.
            Assert.Same(drawn, RadarIconLoader.TryGetIcon("IconsKwFar", out Sprite kept) ? kept : null);
            RadarIconLoader.EnsureLiveIcon("IconsKwFar", Deposit("icons_neardeposit", Rock("icons_nearremains", Item("Stone"))));
            // A two-step drop icon (Stone) replaces the drawing.
            Assert.Equal("Stone", Icon("IconsKwFar"));
            RadarIconLoader.PublishRenderedIcon("IconsKwFar", drawn);
            Assert.Equal("Stone", Icon("IconsKwFar"));
        }

        [Fact]
        public void ARenderWithNothingDrawn_TooLittleDrawn_OrDrawnMagenta_GivesNoIcon_OnlyMagentaAsRetryable()
        {
            // A plain green box renders, and no failure reason is left set.
            Sprite good = PrefabRenderer.Render(Drawable("icons_good", Color.green, 1f));
            Assert.NotNull(good);
            Assert.Null(PrefabRenderer.LastFailureReason);
            AssertColour(Color.green, Centre(good.texture));

            GameObject hidden = Drawable("icons_hidden", Color.green, 1f);
            hidden.GetComponentInChildren<MeshRenderer>().enabled = false;
            // A disabled renderer draws nothing; the failure is intrinsic, so a retry would not
            // help.
            Assert.Null(PrefabRenderer.Render(hidden));
            Assert.Equal(("rendered empty", true), (PrefabRenderer.LastFailureReason, PrefabRenderer.LastFailureIsIntrinsic));

            // Two specks far apart: the frame holds both, and they cover almost none of it.
            Vector3[] specks = { new Vector3(-5f, 0f, 0f), new Vector3(5f, 0f, 0f) };
            // The specks lie 10 m apart and are 0.1 across, so each covers about a hundredth of
            // the frame's width.
            Assert.Null(PrefabRenderer.Render(Drawable("icons_sparse", Color.green, 0.1f, specks)));
            Assert.StartsWith("too sparse to read", PrefabRenderer.LastFailureReason);
            Assert.True(PrefabRenderer.LastFailureIsIntrinsic);

            // Magenta is told before sparseness: missing materials can still load.
            Assert.Null(PrefabRenderer.Render(Drawable("icons_sparsemagenta", null, 0.1f, specks)));
            Assert.StartsWith("materials not ready", PrefabRenderer.LastFailureReason);
            Assert.False(PrefabRenderer.LastFailureIsIntrinsic);

            // A speck of magenta beside a drawn body stays under the ceiling.
            GameObject speck = Drawable("icons_speck", null, 0.1f, new Vector3(1.5f, 0f, 0f));
            GameObject body = Drawable("icons_body", Color.green, 1f);
            // worldPositionStays false keeps the 1.5 offset local to the body, so the magenta
            // speck sits just beside the green box.
            speck.transform.GetChild(0).SetParent(body.transform, false);
            Assert.NotNull(PrefabRenderer.Render(body));
        }
    }
}
