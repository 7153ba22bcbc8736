using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace OneMapToRuleThemAll.Tests
{
    // The classifier's rules on prefabs built from the stand-in components, PascalAbbr, and the icon
    // render queue's frame budget, hand-off and failure rules.
    public class CatalogGeneratorTests
    {
        public CatalogGeneratorTests()
        {
            if (BepInEx.Paths.ConfigPath == null)
                BepInEx.Paths.SetRoot(Path.Combine(Path.GetTempPath(), "catgen-tests-" + System.Guid.NewGuid().ToString("N")));
            UnityEngine.SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
        }

        private static GameObject Prefab(string name) => HostLoop.CreatePrefab(name);

        private static GameObject Item(string name, string display)
        {
            GameObject item = Prefab(name);
            item.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = display;
            return item;
        }

        private static GameObject MineRock(string name, string drop)
        {
            GameObject rock = Prefab(name);
            rock.AddComponent<MineRock>().m_dropItems.m_drops.Add(new DropTable.DropData { m_item = Item(drop, drop) });
            return rock;
        }

        private static void AssertGroup(GameObject prefab, string type, string group)
        {
            CatalogGenerator.Classified c = CatalogGenerator.Classify(prefab);
            Assert.True(c.Tracked, prefab.name);
            Assert.Equal(type, c.Type);
            Assert.Equal(group, c.GroupId);
        }

        [Fact]
        public void ComponentsGiveTheType_AndTheModelKeywordTheGroup_YieldBeforeNameThenTheLongest()
        {
            // Its name says Mushroom, its yield says MushroomYellow.
            GameObject yellow = Prefab("Pickable_Mushroom_cave");
            yellow.AddComponent<Pickable>().m_itemPrefab = Item("MushroomYellow", "Yellow mushroom");
            AssertGroup(yellow, "Pickable", "MushroomYellow");

            GameObject remains = Prefab("rock9_copper_frac");
            remains.AddComponent<MineRock5>().m_dropItems.m_drops.Add(new DropTable.DropData { m_item = Item("CopperOre", "Copper ore") });
            GameObject deposit = Prefab("rock9_copper");
            deposit.AddComponent<Destructible>().m_spawnWhenDestroyed = remains;
            AssertGroup(deposit, "Ore", "Copper");

            AssertGroup(MineRock("MineRock_Tin2", "TinOre"), "Ore", "Tin");

            GameObject shaman = Prefab("Greydwarf_Shaman");
            shaman.AddComponent<Character>().m_name = "Greydwarf shaman";
            AssertGroup(shaman, "Creature", "Greydwarf_Shaman");

            // A nest is destructible, but a spawner is never a deposit.
            GameObject nest = Prefab("Spawner_GreydwarfNest");
            nest.AddComponent<Destructible>().m_spawnWhenDestroyed = MineRock("nest_rubble", "Stone");
            nest.AddComponent<SpawnArea>();
            Assert.Equal("Spawner", CatalogGenerator.Classify(nest).Type);

            // A prop filed as a landmark takes the location keyword its name carries.
            GameObject mud = Prefab("mudpile_old");
            mud.AddComponent<Destructible>();
            mud.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = Item("IronScrap", "Scrap iron") });
            AssertGroup(mud, "Location", "MudPile");

            GameObject hive = Prefab("Beehive");
            hive.AddComponent<Beehive>();
            hive.AddComponent<WearNTear>();
            AssertGroup(hive, "Location", "Beehive");
        }

        [Fact]
        public void ContentNoKeywordAnswers_IsGroupedByItsNameThenItsYieldThenItsPrefabName()
        {
            GameObject berry = Prefab("Ab_GlowBerryBush");
            berry.AddComponent<Pickable>().m_itemPrefab = Item("Ab_GlowBerry", "Glow berry");
            CatalogGenerator.Classified named = CatalogGenerator.Classify(berry);
            Assert.Equal("Glowberry", named.GroupId);
            Assert.Equal("Glow berry", named.Display);
            Assert.Equal("Ab_GlowBerry", named.Icon);
            Assert.True(named.Named);

            // Size variants of one rock share their yield.
            AssertGroup(MineRock("Ab_mythril_rock1", "MythrilOre"), "Ore", "MythrilOre");
            AssertGroup(MineRock("Ab_mythril_rock2", "MythrilOre"), "Ore", "MythrilOre");

            GameObject tree = Prefab("Beech3");
            tree.AddComponent<TreeBase>();
            CatalogGenerator.Classified unnamed = CatalogGenerator.Classify(tree);
            Assert.Equal("Tree", unnamed.Type);
            Assert.Equal("Beech", unnamed.GroupId);
            Assert.False(unnamed.Named);
        }

        [Fact]
        public void WhatIsNeverPinnedIsUntracked_WithNoType()
        {
            GameObject player = Prefab("Player_catgen");
            player.AddComponent<Player>();
            GameObject piece = Prefab("goblin_totempole_catgen");
            piece.AddComponent<WearNTear>();
            piece.AddComponent<Piece>();
            GameObject branch = Prefab("Pickable_Branch");
            branch.AddComponent<Pickable>().m_itemPrefab = Item("Wood", "Wood");
            GameObject bush = Prefab("Bush01");
            bush.AddComponent<Destructible>();
            GameObject remains = Prefab("rock8_copper_frac");
            remains.AddComponent<MineRock5>().m_dropItems.m_drops.Add(new DropTable.DropData { m_item = Item("CopperOre", "Copper ore") });

            foreach (GameObject go in new[] { player, piece, branch, bush, remains, null })
            {
                CatalogGenerator.Classified c = CatalogGenerator.Classify(go);
                Assert.False(c.Tracked, go?.name);
                Assert.Null(c.Type);
            }
        }

        [Fact]
        public void RemainsMapToTheOreTheyYield_OnlyAsAFragment()
        {
            GameObject remains = Prefab("rock7_copper_frac");
            remains.AddComponent<MineRock5>().m_dropItems.m_drops.Add(new DropTable.DropData { m_item = Item("CopperOre", "Copper ore") });

            Assert.Equal("Copper", CatalogGenerator.FragmentGroupId(remains));
            Assert.Null(CatalogGenerator.FragmentGroupId(MineRock("MineRock_Tin3", "TinOre")));
        }

        [Fact]
        public void LocationsTakeTheLongestModelKeyword_ElseTheirOwnName()
        {
            Assert.Equal("SunkenCrypt", CatalogGenerator.ClassifyLocation("SunkenCrypt4").GroupId);
            Assert.Equal("Crypt", CatalogGenerator.ClassifyLocation("Crypt2").GroupId);
            CatalogGenerator.Classified hut = CatalogGenerator.ClassifyLocation("DN_hut01");
            Assert.True(hut.Tracked);
            Assert.Equal("Location", hut.Type);
            Assert.Equal("DNhut01", hut.GroupId);
        }

        [Fact]
        public void PascalAbbrCapitalisesEveryWordAndDropsSeparators()
        {
            Assert.Equal("CopperVein", CatalogGenerator.PascalAbbr("Copper vein"));
            Assert.Equal("PileOfRubble", CatalogGenerator.PascalAbbr("pile of_rubble!"));
            Assert.Equal("Raspberry", CatalogGenerator.PascalAbbr("Raspberry"));
            Assert.Equal("", CatalogGenerator.PascalAbbr(null));
        }

        // ---- IconRenderQueue ----------------------------------------------------

        private static void Register(GameObject prefab)
        {
            if (ZNetScene.instance == null)
                new GameObject("catgen scene").AddComponent<ZNetScene>();
            ZNetScene.instance.m_prefabs.Add(prefab);
            Traverse.Create(ZNetScene.instance).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>()
                [prefab.name.GetStableHashCode()] = prefab;
        }

        // A prefab of flat boxes; without a material the stand-in camera draws it magenta.
        private static GameObject Drawable(string name, bool material = true, int parts = 1)
        {
            GameObject prefab = Prefab(name);
            for (int i = 0; i < parts; i++)
            {
                GameObject part = new GameObject("part" + i);
                part.transform.SetParent(prefab.transform);
                part.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };
                MeshRenderer renderer = part.AddComponent<MeshRenderer>();
                if (material) renderer.sharedMaterial = new Material(Shader.Find("Standard")) { color = Color.green };
            }
            Register(prefab);
            return prefab;
        }

        private static string CacheFile(string prefab)
            => Path.Combine(ModSettings.ModFolder, "icon_cache", "game", prefab + ".png");

        [Fact]
        public void RenderedIconIsHandedToTheRadar_CachedOnDisk_AndServedFromMemoryAfter()
        {
            Drawable("catgen_drawn");
            long enqueued = PerfGauges.IconRenderEnqueued, completed = PerfGauges.IconRenderCompleted;

            IconRenderQueue.Request("CatgenDrawn", "catgen_drawn(Clone)");
            Assert.Equal(1, IconRenderQueue.PendingCount);
            HostLoop.Frame(0.02f);

            Assert.Equal(0, IconRenderQueue.PendingCount);
            Assert.True(RadarIconLoader.TryGetIcon("CatgenDrawn", out Sprite sprite));
            Assert.Equal(PrefabRenderer.IconSize, sprite.texture.width);
            Assert.Equal(completed + 1, PerfGauges.IconRenderCompleted);
            Assert.True(File.Exists(CacheFile("catgen_drawn")));

            IconRenderQueue.Request("CatgenDrawnToo", "catgen_drawn");
            Assert.True(RadarIconLoader.TryGetIcon("CatgenDrawnToo", out Sprite again));
            Assert.Same(sprite, again);
            Assert.Equal(enqueued + 1, PerfGauges.IconRenderEnqueued);
        }

        [Fact]
        public void ACachedIconIsLoadedInsteadOfRendered()
        {
            Register(Prefab("catgen_cached")); // nothing to draw: only the cache can serve it
            var texture = new Texture2D(8, 6, TextureFormat.RGBA32, false);
            for (int x = 0; x < 8; x++)
                for (int y = 0; y < 6; y++)
                    texture.SetPixel(x, y, Color.red);
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile("catgen_cached")));
            File.WriteAllBytes(CacheFile("catgen_cached"), texture.EncodeToPNG());
            long fromDisk = PerfGauges.IconRenderFromDisk, failed = PerfGauges.IconRenderFailed;

            IconRenderQueue.Request("CatgenCached", "catgen_cached");
            HostLoop.Frame(0.02f);

            Assert.True(RadarIconLoader.TryGetIcon("CatgenCached", out Sprite sprite));
            Assert.Equal(8, sprite.texture.width);
            Assert.Equal(6, sprite.texture.height);
            Color32 pixel = sprite.texture.GetPixels32()[2 * 8 + 3];
            Assert.Equal((255, 0, 0, 255), (pixel.r, pixel.g, pixel.b, pixel.a));
            Assert.Equal(fromDisk + 1, PerfGauges.IconRenderFromDisk);
            Assert.Equal(failed, PerfGauges.IconRenderFailed);
        }

        [Fact]
        public void AFrameStopsAtItsBudget_TheRestFollowInLaterFrames()
        {
            for (int i = 0; i < 4; i++)
            {
                Drawable("catgen_heavy" + i, parts: 300);
                IconRenderQueue.Request("CatgenHeavy" + i, "catgen_heavy" + i);
            }

            HostLoop.Frame(0.02f);
            Assert.InRange(IconRenderQueue.PendingCount, 1, 3);
            for (int frame = 0; frame < 4 && IconRenderQueue.PendingCount > 0; frame++)
                HostLoop.Frame(0.02f);

            Assert.Equal(0, IconRenderQueue.PendingCount);
            for (int i = 0; i < 4; i++)
                Assert.True(RadarIconLoader.TryGetIcon("CatgenHeavy" + i, out _));
        }

        [Fact]
        public void AnUnrenderablePrefabIsDroppedForGood_AMaterialMissIsRetriedThenGivenUp()
        {
            Register(Prefab("catgen_nomesh"));
            Drawable("catgen_magenta", material: false);
            long enqueued = PerfGauges.IconRenderEnqueued, failed = PerfGauges.IconRenderFailed;

            IconRenderQueue.Request("CatgenNoMesh", "catgen_nomesh");
            HostLoop.Frame(0.02f);
            Assert.Equal(failed + 1, PerfGauges.IconRenderFailed);
            IconRenderQueue.Request("CatgenNoMeshAgain", "catgen_nomesh");
            Assert.Equal(enqueued + 1, PerfGauges.IconRenderEnqueued);
            Assert.Equal(0, IconRenderQueue.PendingCount);

            IconRenderQueue.Request("CatgenMagenta", "catgen_magenta");
            HostLoop.Frame(0.02f);
            Assert.Equal(1, IconRenderQueue.PendingCount);
            Assert.Equal(failed + 1, PerfGauges.IconRenderFailed);

            for (int frame = 0; frame < 30; frame++)
                HostLoop.Frame(0.5f);
            Assert.Equal(0, IconRenderQueue.PendingCount);
            Assert.Equal(failed + 2, PerfGauges.IconRenderFailed);
            Assert.False(RadarIconLoader.TryGetIcon("CatgenMagenta", out _));
        }
    }
}
