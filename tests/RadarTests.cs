/*
 * Exercises the local player's radar pins in the running game. Each test spawns prefabs around a
 * fixed spot, moves the host player through HostActions and waits frames until RadarPins reaches a
 * count or has a pin at an offset. RadarPins only counts radar pins within 200 m of the spot. The
 * constructor turns discovery off and moves the player to the spot. Dispose destroys what was
 * spawned, resets the radar settings, restores discovery and the player's position, and waits for
 * the spot's pins to go.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace OneMapToRuleThemAll.Tests
{
    // Radar pins of the local player: objects and creatures within their radar radius show as
    // clustered pins with icons and labels, follow, leave and go; prevention pins hide them and the
    // pin sync leaves them alone. Every test works around its own spot in the radar region.
    [Collection("game")]
    public class RadarTests : IDisposable
    {
        /// <summary>
        /// x 1250, z -1250: outside the pins region of the pins tests, whose z starts at 1000.
        /// </summary>
        private static readonly Vector3 Spot = new Vector3(1250f, 0f, -1250f);

        private readonly GameFixture _game;
        private readonly List<GameObject> _spawned = new List<GameObject>();
        private readonly Vector3 _playerStart;
        private readonly bool _discovery;

        public RadarTests(GameFixture game)
        {
            _game = game;
            // Saved so Dispose can put the player back where the previous test left them.
            _playerStart = Player.m_localPlayer.transform.position;
            // Discovery pins stay out of the way; the pin sync test makes its own.
            _discovery = ModSettings.ClientDiscoveryEnabled.Value;
            ModSettings.ClientDiscoveryEnabled.Value = false;
            MovePlayer(Spot);
        }

        public void Dispose()
        {
            foreach (GameObject go in _spawned)
                if (go != null) ZNetScene.instance.Destroy(go);
            // The settings go back to fixed values, the ones every test assumes at start, not to
            // values read in the constructor.
            RadarConfig.PinText.Value = true;
            RadarConfig.HideTextIfIcon.Value = true;
            RadarConfig.HideCountIfIcon.Value = true;
            RadarConfig.ClusterRadius.Value = 24f;
            ModSettings.ClientRadarEnabled.Value = true;
            ModSettings.ClientDiscoveryEnabled.Value = _discovery;
            MovePlayer(_playerStart);
            // Waits for the spot's pins to leave after the move, so the next test starts with
            // none.
            _game.FramesUntil(() => RadarPins().Count == 0);
            _game.Settle();
        }

        private GameObject Spawn(string prefab, float dx, float dz)
        {
            // Placed at the spot plus the offset at y 0 and recorded for Dispose.
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Spot + new Vector3(dx, 0f, dz), Quaternion.identity);
            _spawned.Add(go);
            return go;
        }

        private static void MovePlayer(Vector3 pos) => HostActions.MovePlayer(pos.x, pos.z);

        private static void MovePlayer(float dx, float dz) => MovePlayer(Spot + new Vector3(dx, 0f, dz));

        /// <summary>The radar pins the map shows around the spot.</summary>
        private static List<Minimap.PinData> RadarPins()
            => HostActions.Pins().Where(p => RadarClusterManager.IsRadarPin(p) && Utils.DistanceXZ(p.m_pos, Spot) < 200f).ToList();

        private static Minimap.PinData PinAt(float dx, float dz)
            => RadarPins().FirstOrDefault(p => Utils.DistanceXZ(p.m_pos, Spot + new Vector3(dx, 0f, dz)) < 0.01f);

        // Long enough for every radar object to tick a few times.
        private void Ticks() => _game.Frames(30);

        [Fact]
        public void NearbyObjectsAndCreaturesShowClusteredPinsWithIcons_ThatFollowLeaveAndGo()
        {
            // The two bushes 4 m apart merge into one pin at their midpoint (12, 0); the tin rock
            // and the boar get one each, three in all.
            Spawn("RaspberryBush", 10f, 0f);
            Spawn("RaspberryBush", 14f, 0f);
            Spawn("MineRock_Tin", -20f, 0f);
            GameObject boar = Spawn("Boar", 0f, 20f);

            Assert.True(_game.FramesUntil(() => RadarPins().Count == 3 && PinAt(12f, 0f) != null));
            Assert.Equal("Raspberry", PinAt(12f, 0f).m_icon.name);
            Assert.Equal("TinOre", PinAt(-20f, 0f).m_icon.name);
            Assert.Equal("TrophyBoar", PinAt(0f, 20f).m_icon.name);

            // A moved creature's pin follows it.
            boar.transform.position = Spot + new Vector3(5f, 0f, 30f);
            Assert.True(_game.FramesUntil(() => PinAt(5f, 30f) != null));

            // A destroyed creature's pin goes.
            ZNetScene.instance.Destroy(boar);
            Assert.True(_game.FramesUntil(() => RadarPins().Count == 2));

            // 300 m away everything is out of range; coming back brings the two remaining pins
            // back.
            MovePlayer(300f, 0f);
            Assert.True(_game.FramesUntil(() => RadarPins().Count == 0));
            MovePlayer(0f, 0f);
            Assert.True(_game.FramesUntil(() => RadarPins().Count == 2));
        }

        [Fact]
        public void SameKeywordMergesWithinTheClusterRadiusAtTheCentroid_ZeroRadiusGivesOnePinEach()
        {
            Spawn("RaspberryBush", 10f, 0f);
            Spawn("RaspberryBush", 20f, 0f);
            Spawn("RaspberryBush", 60f, 0f);   // 40 m from the others: a cluster of its own
            Spawn("BlueberryBush", 15f, 0f);   // another keyword never joins

            // The 10 m and 20 m bushes merge at centroid 15, the blueberry also sits at x 15, and
            // the 60 m bush stands alone: three pins, two with the Raspberry icon.
            Assert.True(_game.FramesUntil(() => RadarPins().Count == 3 && PinAt(15f, 0f) != null && PinAt(60f, 0f) != null));
            Assert.Equal(2, RadarPins().Count(p => p.m_icon.name == "Raspberry"));

            // With radius 0 nothing merges: four pins, each at its own object.
            RadarConfig.ClusterRadius.Value = 0f;
            Assert.True(_game.FramesUntil(() => RadarPins().Count == 4 && PinAt(10f, 0f) != null && PinAt(20f, 0f) != null));
        }

        [Fact]
        public void PinStaysUntilTwoMetresBeyondTheRadius_AndComesBackOnlyWithinIt()
        {
            Spawn("RaspberryBush", 0f, 0f);
            float radius = ServerGlobalConfig.ActivePickableRadar;

            // A pin appears inside the radius and is kept up to two metres beyond it: at radius +
            // 1 it stays, at radius + 3 it goes, and once gone it returns only back inside the
            // radius.
            MovePlayer(radius - 1f, 0f);
            Assert.True(_game.FramesUntil(() => RadarPins().Count == 1));
            MovePlayer(radius + 1f, 0f);
            // Ticks rather than FramesUntil, because the expected outcome is that nothing changes.
            Ticks();
            Assert.Single(RadarPins());
            MovePlayer(radius + 3f, 0f);
            Assert.True(_game.FramesUntil(() => RadarPins().Count == 0));
            MovePlayer(radius + 1f, 0f);
            Ticks();
            Assert.Empty(RadarPins());
            MovePlayer(radius - 1f, 0f);
            Assert.True(_game.FramesUntil(() => RadarPins().Count == 1));
        }

        [Fact]
        public void LabelsFollowTheTextOptionsLive_HideIfIconOnlyForPinsWithAnIcon()
        {
            Spawn("RaspberryBush", 10f, 0f);
            Spawn("RaspberryBush", 14f, 0f);
            Spawn("YggdrasilRoot", -30f, 0f);   // no item icon
            Spawn("YggdrasilRoot", -34f, 0f);
            Assert.True(_game.FramesUntil(() => PinAt(12f, 0f) != null && PinAt(-32f, 0f) != null));
            string Berry() => PinAt(12f, 0f).m_name;
            string Root() => PinAt(-32f, 0f).m_name;

            // The berries have an item icon, so with both hide options on the label is empty; the
            // root has none and shows keyword and count.
            Assert.Equal("", Berry());
            Assert.Equal("YggdrasilRoot 2", Root());

            // Each setting applies at once, without waiting frames.
            RadarConfig.HideCountIfIcon.Value = false;
            Assert.Equal("2", Berry());
            RadarConfig.HideTextIfIcon.Value = false;
            Assert.Equal("Raspberry 2", Berry());
            RadarConfig.HideCountIfIcon.Value = true;
            Assert.Equal("Raspberry", Berry());

            // PinText off empties every label but keeps both pins.
            RadarConfig.PinText.Value = false;
            Assert.Equal("", Berry());
            Assert.Equal("", Root());
            Assert.Equal(2, RadarPins().Count);
        }

        [Fact]
        public void PreventionPinWithinItsRadiusHidesRadarPins_UntilRemoved()
        {
            Spawn("RaspberryBush", 10f, 0f);
            Spawn("RaspberryBush", 10f, 80f);   // beyond the prevention radius of the pin
            MovePlayer(10f, 40f);
            Assert.True(_game.FramesUntil(() => RadarPins().Count == 2));

            // One metre inside the prevention radius south of the first bush, while the second
            // bush at z 80 lies well outside it.
            Vector3 camp = Spot + new Vector3(10f, 0f, -ServerGlobalConfig.ActiveRadarPreventionRadius + 1f);
            HostActions.PlacePin(camp.x, camp.z, "@camp");
            Assert.True(_game.FramesUntil(() => RadarPins().Count == 1 && PinAt(10f, 80f) != null));

            // Removing the camp pin brings the hidden radar pin back.
            HostActions.ClickMap(camp.x, camp.z, true);
            Assert.True(_game.FramesUntil(() => RadarPins().Count == 2));
        }

        [Fact]
        public void PinSyncLeavesRadarPinsAlone_EvenWhereADiscoveryPinLooksTheSame()
        {
            // An object without an item icon: its radar pin and its discovery pin share name, type and place.
            Spawn("YggdrasilRoot", 30f, 30f);
            Assert.True(_game.FramesUntil(() => PinAt(30f, 30f) != null));
            Minimap.PinData radar = PinAt(30f, 30f);
            // A discovery pin copying the radar pin's name, type and position exactly.
            var discovery = new SharedPin
            {
                Name = radar.m_name, Type = radar.m_type, Pos = radar.m_pos, OwnerId = "auto", Keyword = "YggdrasilRoot", Count = 1
            };
            // Counts host pins at that place other than the radar pin, compared by reference.
            int DiscoveryPins() => HostActions.Pins().Count(p => p != radar && Utils.DistanceXZ(p.m_pos, discovery.Pos) < 1f);

            using (TestPeer peer = _game.Connect("RadarPeer"))
            {
                peer.Rpc.Invoke("OM_ClientAddPin", MapStateRepository.PackPin(discovery));
                Assert.True(_game.FramesUntil(() => DiscoveryPins() == 1, peer));
            }
            // Appending the pins again neither adds a second copy of the discovery pin nor takes
            // the radar pin for one.
            MapPinSynchronizer.AppendPins();
            Assert.Equal(1, DiscoveryPins());

            // Removing the discovery pin takes off only that one; after the ticks the same radar
            // pin object is still on the map.
            MapPinSynchronizer.OnClientRemovePin(null, MapStateRepository.PackPin(discovery));
            Assert.Equal(0, DiscoveryPins());
            Ticks();
            Assert.Contains(radar, HostActions.Pins());
        }

        [Fact]
        public void ClientRadarSwitchTakesThePinsOffAndBack()
        {
            Spawn("RaspberryBush", 10f, 0f);
            Assert.True(_game.FramesUntil(() => RadarPins().Count == 1));
            ModSettings.ClientRadarEnabled.Value = false;
            Assert.True(_game.FramesUntil(() => RadarPins().Count == 0));
            // A creature that comes near while the switch is off gets its pin once it is back on.
            Spawn("Boar", -10f, 0f);
            // Gives the radar time to tick while the switch is off.
            Ticks();
            ModSettings.ClientRadarEnabled.Value = true;
            Assert.True(_game.FramesUntil(() => RadarPins().Count == 2));
        }
    }
}
