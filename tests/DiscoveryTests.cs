/*
 * Drives the discovery-pin feature through a live game session. Each test spawns prefabs near
 * Spot, teleports the host player beside them, then polls with FramesUntil until the expected pin
 * shows up in the server store, on the host minimap and in any connected TestPeer's received
 * messages. Every object spawned and peer connected is recorded so Dispose can destroy it. Dispose
 * also strips every pin inside the region from the server store and the client pins, so the tests
 * can run in any order. Switches a test changes are set back in finally blocks for the same
 * reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace OneMapToRuleThemAll.Tests
{
    // Discovery pins: objects of a tracked kind that the local player comes near get one counted
    // pin per cluster, stored on the server and sent to every peer; counts follow new objects,
    // picking checks a pin and a respawn unchecks it, a mined-out deposit loses its pin, an '@' pin
    // keeps new ones away, and the switches turn it off. Every test works around its own spot in
    // the discovery region (x between -1500 and -1000, z between 1000 and 1500).
    [Collection("game")]
    public class DiscoveryTests : IDisposable
    {
        /// <summary>
        /// Centre of the discovery region; At offsets from it, so any dx or dz smaller than 250 in
        /// size stays inside InRegion.
        /// </summary>
        private static readonly Vector3 Spot = new Vector3(-1250f, 0f, 1250f);
        /// <summary>
        /// The server-to-client RPCs each TestPeer records, read back through Received by Got and
        /// GotChecks.
        /// </summary>
        private static readonly string[] Rpcs = { "OM_ServerAddPin", "OM_ServerRelabelPin", "OM_ServerCheckPin", "OM_ServerRemovePin" };

        private readonly GameFixture _game;
        /// <summary>
        /// Every GameObject the test creates, destroyed in Dispose; objects a test finds rather
        /// than spawns, such as mine remains, are added here too.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();
        private readonly List<TestPeer> _peers = new List<TestPeer>();
        /// <summary>
        /// Where the host player stood before the test; Dispose moves the player back there.
        /// </summary>
        private readonly Vector3 _playerStart;

        public DiscoveryTests(GameFixture game)
        {
            _game = game;
            _playerStart = Player.m_localPlayer.transform.position;
        }

        public void Dispose()
        {
            // Peers go first, then spawned objects; the null check skips anything the game already
            // destroyed, such as a deposit mined out during the test.
            foreach (TestPeer peer in _peers) peer.Dispose();
            foreach (GameObject go in _spawned)
                if (go != null) ZNetScene.instance.Destroy(go);
            // The player is moved back and frames run before the region's pins are collected, so
            // anything placed in those frames is swept up as well.
            HostActions.MovePlayer(_playerStart.x, _playerStart.z);
            _game.Frames(5);
            _game.Settle();
            // Pins are copied out before RemoveAll empties them from the store, so each can still
            // be packed and passed to OnServerRemovePin; the client-side list is also snapshotted
            // with ToList before the loop.
            List<SharedPin> stored = MapStateRepository.GetPins().Where(p => InRegion(p.Pos)).ToList();
            MapStateRepository.GetPins().RemoveAll(p => InRegion(p.Pos));
            foreach (SharedPin pin in stored.Concat(MapStateRepository.ClientPins.Where(p => InRegion(p.Pos)).ToList()))
                MapPinSynchronizer.OnServerRemovePin(null, MapStateRepository.PackPin(pin));
        }

        /// <summary>
        /// Every pin lookup and the cleanup filter by these bounds, so pins elsewhere in the world
        /// are left alone.
        /// </summary>
        private static bool InRegion(Vector3 p) => p.x >= -1500f && p.x <= -1000f && p.z >= 1000f && p.z <= 1500f;

        private static Vector3 At(float dx, float dz) => Spot + new Vector3(dx, 0f, dz);

        /// <summary>
        /// Instantiates the named prefab at the offset from Spot and records it for Dispose.
        /// </summary>
        private GameObject Spawn(string prefab, float dx, float dz)
        {
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), At(dx, dz), Quaternion.identity);
            _spawned.Add(go);
            return go;
        }

        private static void MovePlayer(float dx, float dz) => HostActions.MovePlayer(At(dx, dz).x, At(dx, dz).z);

        /// <summary>
        /// Peers are named by their index in _peers, so two in one test get distinct names
        /// (DiscPeer0, DiscPeer1); Ready is asserted so a failed handshake fails here rather than
        /// in a later wait.
        /// </summary>
        private TestPeer Connect()
        {
            TestPeer peer = _game.Connect("DiscPeer" + _peers.Count, "2.8.3", Rpcs);
            Assert.True(peer.Ready);
            _peers.Add(peer);
            return peer;
        }

        /// <summary>The discovery pins of the server's store in the region.</summary>
        private static List<SharedPin> AutoPins() => MapStateRepository.GetPins().Where(p => p.OwnerId == "auto" && InRegion(p.Pos)).ToList();

        /// <summary>
        /// Returns the first discovery pin of the keyword whose XZ distance from the offset is
        /// under that keyword's cluster radius, or null when none is that close.
        /// </summary>
        private static SharedPin AutoPinNear(string keyword, float dx, float dz)
            => AutoPins().FirstOrDefault(p => p.Keyword == keyword && Utils.DistanceXZ(p.Pos, At(dx, dz)) < AutoPinConfig.ClusterRadiusFor(keyword));

        /// <summary>The host map's discovery pins in the region (radar pins left out).</summary>
        private static List<Minimap.PinData> MapPins()
            => HostActions.Pins().Where(p => p.m_type == Minimap.PinType.Icon3 && InRegion(p.m_pos) && !RadarClusterManager.IsRadarPin(p)).ToList();

        /// <summary>
        /// SetPos(0) rewinds each recorded package before unpacking, so calling Got again inside a
        /// polling loop reads every package from its start instead of from where the previous read
        /// stopped.
        /// </summary>
        private static List<SharedPin> Got(TestPeer peer, string rpc)
            => peer.Received[rpc].Select(pkg => { pkg.SetPos(0); return MapStateRepository.UnpackPin(pkg); }).ToList();

        /// <summary>
        /// A check package is a packed pin followed by the checked flag: the pin is unpacked only
        /// to read past it, and the bool after it is returned, one per package in arrival order.
        /// </summary>
        private static List<bool> GotChecks(TestPeer peer)
            => peer.Received["OM_ServerCheckPin"].Select(pkg => { pkg.SetPos(0); MapStateRepository.UnpackPin(pkg); return pkg.ReadBool(); }).ToList();

        private static string Label(string keyword, int count) => AutoPinConfig.BuildLabel(keyword, count);

        // Long enough for every watcher near the player to tick a few times.
        private void Ticks() => _game.Frames(40);

        /// <summary>
        /// The watcher has taken its turn in the player's range (it counts and pins once per visit).
        /// An object mined out before its watcher's turn is gone only at the end of the next frame,
        /// and a watcher taking its turn in that frame would pin it anew.
        /// </summary>
        private static bool HadItsTurn(GameObject go) => go.GetComponent<ProximityWatcher>().DescribeDecisionState().Contains("inRange=True");

        /// <summary>
        /// Finds the plugin's own ConfigFile through the BepInEx chainloader and returns the first
        /// entry in the section whose key ends with the suffix; First throws if none matches, and
        /// the cast throws if that entry is not a bool.
        /// </summary>
        private static ConfigEntry<bool> Toggle(string section, string keySuffix)
        {
            ConfigFile config = BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.PluginGuid].Instance.Config;
            return (ConfigEntry<bool>)config[config.Keys.First(d => d.Section == section && d.Key.EndsWith(keySuffix))];
        }

        [Fact]
        public void NearbyObjectsOfAKindGetOneCountedPin_OnTheServerAndThePeers_RelabelledWhenOneIsAdded()
        {
            // The host's first run of this world has no saved map, yet its own pins were delivered.
            Assert.True(MapStateRepository.InitialPinsReceived);
            TestPeer peer = Connect();
            // The bushes lie 3 and 4 units from the first and 5 from each other, so all three form
            // one cluster and the store gets exactly one pin with count 3.
            Spawn("RaspberryBush", 0f, 0f);
            Spawn("RaspberryBush", 3f, 0f);
            Spawn("RaspberryBush", 0f, 4f);
            MovePlayer(0f, 0f);

            Assert.True(_game.FramesUntil(() => AutoPins().Count == 1, peer));
            SharedPin pin = AutoPins()[0];
            Assert.Equal(Label("Raspberry", 3), pin.Name);
            Assert.Equal("Raspberry", pin.Keyword);
            Assert.Equal(3, pin.Count);
            // The host map shows the same label on a single Icon3 pin.
            Assert.Equal(Label("Raspberry", 3), Assert.Single(MapPins()).m_name);
            Assert.True(_game.FramesUntil(() => Got(peer, "OM_ServerAddPin").Any(p => p.Name == Label("Raspberry", 3) && p.Count == 3), peer));

            // A fourth bush at (3, 4) joins the cluster after its pin exists: the count rises to 4
            // in place, no second pin appears, and peers get a relabel rather than a new add.
            Spawn("RaspberryBush", 3f, 4f);
            // pin is the object read from the store earlier, so waiting on its Count shows that
            // the stored pin itself is updated, not replaced.
            Assert.True(_game.FramesUntil(() => pin.Count == 4, peer));
            Assert.Equal(Label("Raspberry", 4), pin.Name);
            Assert.Single(AutoPins());
            Assert.Equal(Label("Raspberry", 4), Assert.Single(MapPins()).m_name);
            Assert.True(_game.FramesUntil(() => Got(peer, "OM_ServerRelabelPin").Any(p => p.Name == Label("Raspberry", 4)), peer));
        }

        [Fact]
        public void OtherKeywordsAndFindsBeyondTheClusterRadiusGetTheirOwnPins_OnlyOnceThePlayerComesNear()
        {
            Spawn("RaspberryBush", 0f, 0f);
            Spawn("RaspberryBush", 5f, 0f);
            // The blueberry bush, about 2.8 units from the first raspberry, still gets a pin of
            // its own because clusters are kept per keyword.
            Spawn("BlueberryBush", 2f, 2f);
            // Puts the fourth bush 5 units past the cluster radius, measured from the nearest
            // raspberry at x = 5, so it cannot join that cluster; for example, a radius of 20 puts
            // it at x = 30.
            float beyond = 5f + AutoPinConfig.ClusterRadiusFor("Raspberry") + 5f;
            Spawn("RaspberryBush", beyond, 0f);   // far from the player too
            MovePlayer(0f, 0f);

            Assert.True(_game.FramesUntil(() => AutoPins().Count == 2));
            // The extra ticks after the count reaches 2 show that the far bush is not pinned while
            // the player is away from it.
            Ticks();
            Assert.Equal(2, AutoPins().Count);
            Assert.Equal(Label("Raspberry", 2), AutoPinNear("Raspberry", 0f, 0f).Name);
            Assert.Contains(AutoPins(), p => p.Keyword == "Blueberry" && p.Count == 1);

            // Walking over adds a third pin of count 1 at the far bush, while the near cluster
            // keeps its count of 2.
            MovePlayer(beyond, 0f);
            Assert.True(_game.FramesUntil(() => AutoPins().Count == 3));
            SharedPin far = AutoPins().Single(p => Utils.DistanceXZ(p.Pos, At(beyond, 0f)) < 1f);
            Assert.Equal(Label("Raspberry", 1), far.Name);
            Assert.Equal(Label("Raspberry", 2), AutoPinNear("Raspberry", 0f, 0f).Name);
        }

        [Fact]
        public void PickingChecksThePinEverywhere_AndARespawnUnchecksIt()
        {
            TestPeer peer = Connect();
            Spawn("RaspberryBush", 0f, 0f);
            Pickable bush = Spawn("RaspberryBush", 3f, 0f).GetComponent<Pickable>();
            MovePlayer(0f, 0f);
            Assert.True(_game.FramesUntil(() => AutoPins().Count == 1, peer));
            SharedPin pin = AutoPins()[0];

            // Checked is asserted right after Pick, with no frames in between, so the store and
            // the host map are updated during the pick itself.
            Assert.NotNull(HostActions.Pick(At(3f, 0f).x, At(3f, 0f).z));
            Assert.True(pin.Checked);
            Assert.True(MapPins().Single().m_checked);
            Assert.True(_game.FramesUntil(() => GotChecks(peer).Contains(true), peer));

            // A respawn time of 0.001 minutes, about 0.06 seconds, lets the bush regrow within the
            // polling window.
            bush.m_respawnTimeMinutes = 0.001f;
            Assert.True(_game.FramesUntil(() => !pin.Checked, peer));
            Assert.False(MapPins().Single().m_checked);
            // Exactly two check messages arrive: true from the pick, then false from the respawn.
            Assert.True(_game.FramesUntil(() => GotChecks(peer).LastOrDefault() == false && GotChecks(peer).Count == 2, peer));
        }

        [Fact]
        public void MinedOutDepositsLowerTheCountThenLoseThePin_RemainsWaitTheirTurn_AndTheSwitchKeepsIt()
        {
            TestPeer peer = Connect();
            GameObject[] tins = { Spawn("MineRock_Tin", 0f, 0f), Spawn("MineRock_Tin", 5f, 0f) };
            MovePlayer(0f, 0f);
            // Both watchers must have counted their deposit before any mining starts.
            Assert.True(_game.FramesUntil(() => AutoPins().Count == 1 && tins.All(HadItsTurn), peer));
            SharedPin tin = AutoPins()[0];
            Assert.Equal(Label("Tin", 2), tin.Name);

            // Mining out the first deposit lowers the count to 1 and sends peers a relabel.
            HostActions.Hit(At(0f, 0f).x, At(0f, 0f).z);
            Assert.True(_game.FramesUntil(() => tin.Count == 1 && Got(peer, "OM_ServerRelabelPin").Any(p => p.Name == Label("Tin", 1)), peer));
            HostActions.Hit(At(5f, 0f).x, At(5f, 0f).z);
            // Once the last deposit goes, the pin is asserted gone at once from both the store and
            // the host map; only the peer's remove message is waited for.
            Assert.Empty(AutoPins());
            Assert.Empty(MapPins());
            Assert.True(_game.FramesUntil(() => Got(peer, "OM_ServerRemovePin").Any(p => p.Name == Label("Tin", 1)), peer));

            // A deposit that leaves remains keeps its pin until the remains are mined out.
            Spawn("rock4_copper", 60f, 0f);
            // Placed 60 units along x so it forms a cluster of its own, away from the tin spot.
            MovePlayer(60f, 0f);
            Assert.True(_game.FramesUntil(() => AutoPins().Count == 1));
            HostActions.Hit(At(60f, 0f).x, At(60f, 0f).z);
            // The remains are the one MineRock5 in the region; they are tracked for Dispose
            // because the test did not spawn them.
            GameObject remains = Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None).Single(r => InRegion(r.transform.position)).gameObject;
            _spawned.Add(remains);
            // Two frames let the hit finish before the test waits for the remains' watcher, which
            // must take its turn without adding a second pin.
            _game.Frames(2);
            Assert.True(_game.FramesUntil(() => HadItsTurn(remains)));
            Assert.Single(AutoPins());
            // Hits on either side of the centre mine out the remains, which removes the pin.
            HostActions.Hit(At(59f, 0f).x, At(59f, 0f).z);
            HostActions.Hit(At(61f, 0f).x, At(61f, 0f).z);
            Assert.True(_game.FramesUntil(() => AutoPins().Count == 0));

            // With RemoveMinedOutPins off, a mined-out deposit keeps its pin at its last label;
            // finally turns the switch back on for later tests.
            ServerGlobalConfig.RemoveMinedOutPins.Value = false;
            try
            {
                Spawn("MineRock_Tin", 120f, 0f);
                MovePlayer(120f, 0f);
                Assert.True(_game.FramesUntil(() => AutoPins().Count == 1));
                HostActions.Hit(At(120f, 0f).x, At(120f, 0f).z);
                _game.Frames(2);
                Assert.Equal(Label("Tin", 1), Assert.Single(AutoPins()).Name);
            }
            finally
            {
                ServerGlobalConfig.RemoveMinedOutPins.Value = true;
            }
        }

        [Fact]
        public void APreventionPinKeepsNewPinsOutOfItsRadius_UnlessPreventionIsOff()
        {
            // Distances are measured from the '@camp' pin at Spot: one bush 5 units inside its
            // prevention radius and one 40 units outside it.
            float radius = ServerGlobalConfig.ActiveAutoPinPreventionRadius;
            HostActions.PlacePin(At(0f, 0f).x, At(0f, 0f).z, "@camp");
            ProximityWatcher inside = Spawn("RaspberryBush", radius - 5f, 0f).GetComponent<ProximityWatcher>();
            Spawn("RaspberryBush", radius + 40f, 0f);

            MovePlayer(radius - 5f, 0f);
            // Waiting until the inside watcher is in range, then ticking, shows it had its chance
            // to pin and placed nothing.
            Assert.True(_game.FramesUntil(() => inside.DescribeDecisionState().Contains("inRange=True")));
            Ticks();
            Assert.Empty(AutoPins());

            MovePlayer(radius + 40f, 0f);
            Assert.True(_game.FramesUntil(() => AutoPins().Count == 1));

            // With prevention off, returning to the inside bush pins it, giving two pins; finally
            // turns prevention back on.
            ServerGlobalConfig.AutoPinPrevention.Value = false;
            try
            {
                MovePlayer(radius - 5f, 0f);
                Assert.True(_game.FramesUntil(() => AutoPins().Count == 2));
            }
            finally
            {
                ServerGlobalConfig.AutoPinPrevention.Value = true;
            }
        }

        [Fact]
        public void TheServerSwitch_TheClientSwitch_AndTheServersObjectToggleEachStopNewPins()
        {
            // The server's per-object entry for raspberry auto-pinning.
            ConfigEntry<bool> serverRaspberry = Toggle("Server.Pickables", ".Raspberry.AutoPin");
            // Each entry pairs a name, used in the assertion message, with a setter for that
            // switch.
            var switches = new (string, Action<bool>)[]
            {
                ("server", on => ServerGlobalConfig.AutoPin.Value = on),
                ("client", on => ModSettings.ClientDiscoveryEnabled.Value = on),
                ("object", on => serverRaspberry.Value = on),
            };
            float dx = 0f;
            try
            {
                // Each switch gets its own bush 60 units further along x. The switch is turned
                // off, the player stands beside the bush, and no pin may appear anywhere in the
                // region. The switch is then turned back on and the player steps 200 units away in
                // z before the next round, whose check covers the whole region.
                foreach ((string name, Action<bool> set) in switches)
                {
                    set(false);
                    Spawn("RaspberryBush", dx, 0f);
                    MovePlayer(dx, 0f);
                    Ticks();
                    Assert.True(AutoPins().Count == 0, name + " switch off, yet a pin was placed");
                    set(true);
                    MovePlayer(dx, 200f);
                    Ticks();
                    dx += 60f;
                }
            }
            finally
            {
                // Every switch is turned back on, even if an assertion failed partway through.
                foreach ((string _, Action<bool> set) in switches) set(true);
            }

            // What the player stands beside while the client switch is off is pinned once it is back on.
            _game.Settle();
            // Unlike the rounds above, the player stays beside this bush while discovery is turned
            // back on, and the pin is expected to appear then.
            ModSettings.ClientDiscoveryEnabled.Value = false;
            Spawn("RaspberryBush", dx, 0f);
            MovePlayer(dx, 0f);
            Ticks();
            ModSettings.ClientDiscoveryEnabled.Value = true;
            Assert.True(_game.FramesUntil(() => AutoPinNear("Raspberry", dx, 0f) != null));
        }

        [Fact]
        public void ABossAltarGetsADiscoveryPin_ThoughItsBossIsACreatureOfTheSameKeyword()
        {
            TestPeer peer = Connect();
            // The location's prefab is instantiated directly at Spot and tracked for Dispose.
            _spawned.Add(Object.Instantiate(ZoneSystem.instance.GetLocation("Eikthyrnir").m_prefab, At(0f, 0f), Quaternion.identity));
            MovePlayer(0f, 0f);
            Assert.True(_game.FramesUntil(() => AutoPins().Any(p => p.Keyword == "Eikthyr"), peer));
            // The altar's pin must also reach the peer as an add.
            Assert.True(_game.FramesUntil(() => Got(peer, "OM_ServerAddPin").Any(p => p.Keyword == "Eikthyr"), peer));
        }

        [Fact]
        public void HideLabelTogglesOfTheTypeHideTheTextOrTheCountOnTheMap()
        {
            // Both are client-side display toggles for the Pickables type.
            ConfigEntry<bool> hideText = Toggle("Client.Pickables", "_HideLabel.AutoPinText");
            ConfigEntry<bool> hideCount = Toggle("Client.Pickables", "_HideLabel.AutoPinCount");
            Spawn("RaspberryBush", 0f, 0f);
            Spawn("RaspberryBush", 3f, 0f);
            MovePlayer(0f, 0f);
            Assert.True(_game.FramesUntil(() => MapPins().Count == 1));
            // The text of the single discovery pin on the host map.
            string Shown() => MapPins().Single().m_name;
            try
            {
                // Hiding the text leaves only the count "2", hiding both leaves an empty name, and
                // hiding only the count leaves the keyword's abbreviation.
                hideText.Value = true;
                Assert.True(_game.FramesUntil(() => Shown() == "2"));
                hideCount.Value = true;
                Assert.True(_game.FramesUntil(() => Shown() == ""));
                hideText.Value = false;
                Assert.True(_game.FramesUntil(() => Shown() == AutoPinConfig.GetAbbreviation("Raspberry")));
            }
            finally
            {
                hideText.Value = false;
                hideCount.Value = false;
            }
            // With both toggles off the full label returns, and the server's stored name stays the
            // full label throughout.
            Assert.True(_game.FramesUntil(() => Shown() == Label("Raspberry", 2)));
            Assert.Equal(Label("Raspberry", 2), AutoPins().Single().Name);
        }

        [Fact]
        public void WithoutTheSharedMapAPinStaysLocal_ShownUnchecked()
        {
            // With the shared map off, the pin is kept only in ClientPins: it shows on the host
            // map unchecked and never reaches the server store. finally turns the shared map back
            // on.
            ServerGlobalConfig.ActiveSharedMap = false;
            try
            {
                Spawn("RaspberryBush", 0f, 0f);
                MovePlayer(0f, 0f);
                Assert.True(_game.FramesUntil(() => MapPins().Count == 1));
                Assert.False(MapPins().Single().m_checked);
                SharedPin local = MapStateRepository.ClientPins.Single(p => p.OwnerId == "auto" && InRegion(p.Pos));
                Assert.False(local.Checked);
                Assert.Empty(AutoPins());
            }
            finally
            {
                ServerGlobalConfig.ActiveSharedMap = true;
            }
        }
    }
}
