/*
 * Drives shared map pins end to end through the running game. Each test connects loopback peers
 * through GameFixture, sends them OM_Client RPCs or acts on the host's own map through
 * HostActions. It then waits frames until the pin shows in MapStateRepository, on the host map or
 * among the packages a peer received. The constructor appends an admin name to adminlist.txt and
 * records the AdminDeletePlayerPins switch. Dispose puts both back and removes every region pin
 * from the store and host map, so tests sharing the game collection never see each other's pins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace OneMapToRuleThemAll.Tests
{
    // Shared player pins: a pin placed, checked or removed on one map goes through the server's store
    // to every other map; only the owner (or an admin when AdminDeletePlayerPins is on) removes
    // another's pin; a joining player gets the store in chunks; the store is saved with the map file.
    // Every pin lives in the pins region (x and z between 1000 and 1500).
    [Collection("game")]
    public class PinsTests : IDisposable
    {
        /// <summary>
        /// Appended to adminlist.txt by the constructor, so a peer connecting under this name
        /// counts as an admin in the ownership test.
        /// </summary>
        private const string AdminName = "PinsAdm";
        /// <summary>
        /// The server RPCs each test peer connects with; the tests read what arrived on them from
        /// peer.Received by these names.
        /// </summary>
        private static readonly string[] Rpcs = { "OM_ServerAddPin", "OM_ServerRemovePin", "OM_ServerCheckPin", "OM_ServerInitialPinsChunk" };

        private readonly GameFixture _game;
        private readonly string _adminList;
        private readonly string _adminListBefore;
        private readonly bool _adminDeleteBefore;
        private readonly List<TestPeer> _peers = new List<TestPeer>();

        public PinsTests(GameFixture game)
        {
            _game = game;
            _adminList = Path.Combine(game.Root, "adminlist.txt");
            // Kept as read so Dispose writes the file back exactly, dropping the admin line
            // appended next.
            _adminListBefore = File.ReadAllText(_adminList);
            File.WriteAllText(_adminList, _adminListBefore + AdminName + "\n");
            // A static shared by every test in the collection; the ownership test flips it, so
            // Dispose restores it.
            _adminDeleteBefore = ServerGlobalConfig.ActiveAdminDeletePlayerPins;
        }

        public void Dispose()
        {
            // Peers are disposed and five frames run before the rest of the clean-up, letting the
            // game handle the disconnects first.
            foreach (TestPeer peer in _peers) peer.Dispose();
            _game.Frames(5);
            File.WriteAllText(_adminList, _adminListBefore);
            ServerGlobalConfig.ActiveAdminDeletePlayerPins = _adminDeleteBefore;
            // The region's pins are copied before RemoveAll drops them from the store, so each can
            // still be packed and replayed through OnServerRemovePin to take it off the host map
            // too.
            List<SharedPin> mine = MapStateRepository.GetPins().Where(InRegion).ToList();
            MapStateRepository.GetPins().RemoveAll(InRegion);
            foreach (SharedPin pin in mine)
                MapPinSynchronizer.OnServerRemovePin(null, MapStateRepository.PackPin(pin));
        }

        /// <summary>
        /// Bounds are inclusive on both axes and y is ignored; a pin a test adds outside this
        /// square is never cleaned up.
        /// </summary>
        private static bool InRegion(SharedPin p) => p.Pos.x >= 1000f && p.Pos.x <= 1500f && p.Pos.z >= 1000f && p.Pos.z <= 1500f;

        private TestPeer Connect(string name)
        {
            TestPeer peer = _game.Connect(name, "2.8.3", Rpcs);
            // The peer must have finished connecting; it is then tracked so Dispose closes it.
            Assert.True(peer.Ready);
            _peers.Add(peer);
            return peer;
        }

        // The uid the server knows the peer by: what a client writes as the owner of its pins.
        private static string Uid(string name) => ZNet.instance.GetPeers().First(p => p.m_playerName == name).m_uid.ToString();

        /// <summary>
        /// Builds a store pin at y 0 with type Icon1; the tests use a peer uid as owner for a
        /// player's pin, "auto" for a discovery pin and an empty string for an unowned one.
        /// </summary>
        private static SharedPin Pin(string name, float x, float z, string owner)
            => new SharedPin { Name = name, Pos = new Vector3(x, 0f, z), Type = Minimap.PinType.Icon1, OwnerId = owner };

        /// <summary>
        /// Null when no pin of that name is stored inside the region; the name match is exact and
        /// case-sensitive.
        /// </summary>
        private static SharedPin Stored(string name) => MapStateRepository.GetPins().FirstOrDefault(p => p.Name == name && InRegion(p));

        private static Minimap.PinData OnHostMap(string name) => HostActions.Pins().FirstOrDefault(p => p.m_name == name);

        /// <summary>
        /// Each recorded package is rewound to position 0 before unpacking, because a package read
        /// earlier would otherwise be read from its end; that lets Got be called again and again
        /// inside FramesUntil.
        /// </summary>
        private static List<SharedPin> Got(TestPeer peer, string rpc)
            => peer.Received[rpc].Select(pkg => { pkg.SetPos(0); return MapStateRepository.UnpackPin(pkg); }).ToList();

        private static ZPackage Check(SharedPin pin, bool state)
        {
            // A check message is the pin packed with PackPin's second argument true, followed by
            // the checked state as a bool; the client-check test reads a forwarded one back in the
            // same order.
            ZPackage pkg = MapStateRepository.PackPin(pin, true);
            pkg.Write(state);
            return pkg;
        }

        [Fact]
        public void PinsPlacedCheckedAndRemovedOnOneMapReachTheOthers_AndTheStoreIsSaved()
        {
            TestPeer alice = Connect("PinsAlice");

            HostActions.PlacePin(1010f, 1010f, "PinsHost");
            Assert.True(_game.FramesUntil(() => Got(alice, "OM_ServerAddPin").Any(p => p.Name == "PinsHost"), alice));
            // A pin placed on the host map is stored with the host's own uid as owner.
            Assert.Equal(ZNet.GetUID().ToString(), Stored("PinsHost").OwnerId);

            // The client names its own uid as owner, the uid the server knows it by.
            alice.Rpc.Invoke("OM_ClientAddPin", MapStateRepository.PackPin(Pin("PinsAlice", 1040f, 1010f, Uid("PinsAlice"))));
            Assert.True(_game.FramesUntil(() => OnHostMap("PinsAlice") != null, alice));

            // A plain click on the pin toggles its check; the later click with the flag true
            // removes it instead.
            HostActions.ClickMap(1010f, 1010f, false);
            Assert.True(_game.FramesUntil(() => alice.Received["OM_ServerCheckPin"].Count > 0, alice));
            Assert.True(Stored("PinsHost").Checked);

            // Saving writes the whole map data, pins included, to the world's explored file, so
            // the bytes on disk equal GetMapData.
            ZNet.instance.Save(true);
            byte[] saved = File.ReadAllBytes(Path.Combine(_game.Root, "worlds_local", "TestWorld.one_map_to_rule_them_all.explored"));
            Assert.Equal(MapStateRepository.GetMapData().GetArray(), saved);

            HostActions.ClickMap(1010f, 1010f, true);
            Assert.True(_game.FramesUntil(() => Got(alice, "OM_ServerRemovePin").Any(p => p.Name == "PinsHost"), alice));
            Assert.Null(Stored("PinsHost"));
            Assert.Null(OnHostMap("PinsHost"));
            // Removing the host's pin leaves Alice's pin, 30 m away, in the store.
            Assert.NotNull(Stored("PinsAlice"));
        }

        [Fact]
        public void ShowOtherPlayerPinsTakesTheirPinsOffTheMap_AndBackWithThoseThatArrivedMeanwhile()
        {
            TestPeer alice = Connect("PinsAlice");
            alice.Rpc.Invoke("OM_ClientAddPin", MapStateRepository.PackPin(Pin("PinsAlice", 1040f, 1040f, Uid("PinsAlice"))));
            Assert.True(_game.FramesUntil(() => OnHostMap("PinsAlice") != null, alice));
            try
            {
                // Switched off, the setting takes other players' pins off the host map but not out
                // of the store: a pin arriving meanwhile is still stored.
                ModSettings.ShowOtherPlayerPins.Value = false;
                Assert.True(_game.FramesUntil(() => OnHostMap("PinsAlice") == null, alice));
                alice.Rpc.Invoke("OM_ClientAddPin", MapStateRepository.PackPin(Pin("PinsAlice2", 1070f, 1040f, Uid("PinsAlice"))));
                Assert.True(_game.FramesUntil(() => Stored("PinsAlice2") != null, alice));
            }
            finally { ModSettings.ShowOtherPlayerPins.Value = true; }
            // Back on, both the hidden pin and the one that arrived while hidden appear; the
            // finally above restores the setting even if an assert fails.
            Assert.True(_game.FramesUntil(() => OnHostMap("PinsAlice") != null && OnHostMap("PinsAlice2") != null, alice));
        }

        [Fact]
        public void OnlyTheOwner_OrAnAdminWhenAdminDeletePlayerPinsIsOn_RemovesAPlayersPin_AndNoClientAnAutoPin()
        {
            TestPeer owner = Connect("PinsOwner");
            TestPeer other = Connect("PinsOther");
            TestPeer admin = Connect(AdminName);
            SharedPin pin = Pin("PinsOwned", 1100f, 1100f, Uid("PinsOwner"));
            SharedPin auto = Pin("PinsAuto", 1120f, 1100f, "auto");
            SharedPin unowned = Pin("PinsUnowned", 1140f, 1100f, "");
            // Seeded straight through the server handler, with no peer behind it.
            MapPinSynchronizer.OnClientAddPin(null, MapStateRepository.PackPin(pin));
            MapPinSynchronizer.OnClientAddPin(null, MapStateRepository.PackPin(auto));
            MapPinSynchronizer.OnClientAddPin(null, MapStateRepository.PackPin(unowned));

            void Remove(TestPeer from, SharedPin p)
            {
                from.Rpc.Invoke("OM_ClientRemovePin", MapStateRepository.PackPin(p));
                // Twenty frames let a refused removal take effect if it were going to; FramesUntil
                // cannot wait for something that never happens.
                _game.Frames(20, _peers.ToArray());
            }

            // Neither a non-owner nor, with the switch off, an admin removes the pin, and the
            // owner never hears of a removal.
            Remove(other, pin);
            ServerGlobalConfig.ActiveAdminDeletePlayerPins = false;
            Remove(admin, pin);
            Assert.NotNull(Stored("PinsOwned"));
            Assert.DoesNotContain(Got(owner, "OM_ServerRemovePin"), p => p.Name == "PinsOwned");

            ServerGlobalConfig.ActiveAdminDeletePlayerPins = true;
            // Even an admin with the switch on does not remove an auto pin sent from a client.
            Remove(admin, auto);
            Assert.NotNull(Stored("PinsAuto"));
            // A removal that is granted is waited for: the request and the news of it travel over loopback.
            Remove(admin, pin);
            Assert.True(_game.FramesUntil(() => Stored("PinsOwned") == null, _peers.ToArray()));
            Assert.True(_game.FramesUntil(() => Got(owner, "OM_ServerRemovePin").Any(p => p.Name == "PinsOwned"), _peers.ToArray()));
            // The owner is told of the removal, but the admin who asked for it is not sent it
            // back.
            Assert.DoesNotContain(Got(admin, "OM_ServerRemovePin"), p => p.Name == "PinsOwned");

            // A pin with an empty owner is removed at any player's request.
            Remove(other, unowned);
            Assert.True(_game.FramesUntil(() => Stored("PinsUnowned") == null, _peers.ToArray()));

            // Added again so the owner's own removal can be checked.
            MapPinSynchronizer.OnClientAddPin(null, MapStateRepository.PackPin(pin));
            Remove(owner, pin);
            Assert.True(_game.FramesUntil(() => Stored("PinsOwned") == null, _peers.ToArray()));
        }

        [Fact]
        public void AJoiningPlayerGetsTheStoreIn256PinChunks_WhichAssembleInAnyOrder()
        {
            // 300 pins on top of whatever the store already held, so there are always at least two
            // chunks.
            for (int i = 0; i < 300; i++)
                MapStateRepository.AddPin(Pin("PinsBulk" + i, 1200f + i, 1200f, ""));
            int total = MapStateRepository.GetPins().Count;

            TestPeer late = Connect("PinsLate");
            // Ceiling division: with exactly 300 pins, (300 + 255) / 256 = 2 chunks, starting at 0
            // and 256, the second holding 44.
            int chunks = (total + 255) / 256;
            Assert.True(_game.FramesUntil(() => late.Received["OM_ServerInitialPinsChunk"].Count == chunks, late));

            var received = late.Received["OM_ServerInitialPinsChunk"].Select(pkg =>
            {
                pkg.SetPos(0);
                // Besides its pins, each chunk carries the store's total count and the index of
                // its first pin.
                List<SharedPin> pins = MapStateRepository.UnpackPinsChunk(pkg, out int count, out int start);
                Assert.Equal(total, count);
                return (start, pins);
            }).ToList();
            Assert.Equal(Enumerable.Range(0, chunks).Select(c => c * 256), received.Select(r => r.start));
            // Every chunk but the last is full; the last holds the remainder.
            Assert.All(received.Take(chunks - 1), r => Assert.Equal(256, r.pins.Count));

            // The receiving side: chunks in reverse order, and the pins are in place only after the last.
            MapStateRepository.ClientPins = new List<SharedPin>();
            foreach (ZPackage pkg in Enumerable.Reverse(late.Received["OM_ServerInitialPinsChunk"]))
            {
                // Nothing lands in ClientPins before the final chunk, even though here the chunk
                // starting at 0 is the one that comes last.
                Assert.Empty(MapStateRepository.ClientPins);
                MapPinSynchronizer.OnServerInitialPinsChunk(null, pkg);
            }
            // Assembled by start index, the client list keeps the store's order whatever order the
            // chunks came in.
            Assert.Equal(MapStateRepository.GetPins().Select(p => p.Name), MapStateRepository.ClientPins.Select(p => p.Name));
            Assert.NotNull(OnHostMap("PinsBulk299"));
        }

        [Fact]
        public void ACheckFromAClientReachesTheStoreTheHostAndTheOtherPlayers_NotItsSender()
        {
            TestPeer checker = Connect("PinsChecker");
            TestPeer watcher = Connect("PinsWatcher");
            SharedPin pin = Pin("PinsChecked", 1300f, 1300f, "");
            MapPinSynchronizer.OnClientAddPin(null, MapStateRepository.PackPin(pin));
            // The pin goes into the store and onto the host map, so the check has both to update.
            MapPinSynchronizer.OnServerAddPin(null, MapStateRepository.PackPin(pin));

            checker.Rpc.Invoke("OM_ClientCheckPin", Check(pin, true));
            // The check is forwarded to the other player; the sender gets nothing back.
            Assert.True(_game.FramesUntil(() => watcher.Received["OM_ServerCheckPin"].Count > 0, checker, watcher));
            ZPackage forwarded = watcher.Received["OM_ServerCheckPin"][0];
            forwarded.SetPos(0);
            Assert.Equal("PinsChecked", MapStateRepository.UnpackPin(forwarded).Name);
            // The bool after the pin is the checked state.
            Assert.True(forwarded.ReadBool());
            Assert.True(Stored("PinsChecked").Checked);
            Assert.True(OnHostMap("PinsChecked").m_checked);
            Assert.Empty(checker.Received["OM_ServerCheckPin"]);

            checker.Rpc.Invoke("OM_ClientCheckPin", Check(pin, false));
            // Count > 1 waits for the second forward, the uncheck.
            Assert.True(_game.FramesUntil(() => watcher.Received["OM_ServerCheckPin"].Count > 1, checker, watcher));
            Assert.False(Stored("PinsChecked").Checked);
            Assert.False(OnHostMap("PinsChecked").m_checked);
        }

        [Fact]
        public void ADiscoveryPinNearAStoredOneOfTheSameBaseNameIsDropped_APlayersPinOrAFarOneIsNot()
        {
            TestPeer finder = Connect("PinsFinder");
            TestPeer watcher = Connect("PinsWatcher2");
            // The distance within which discovery pins of one base name count as duplicates.
            float radius = AutoPinConfig.ActiveQuantitySearchRadius;

            void Send(SharedPin p) => finder.Rpc.Invoke("OM_ClientAddPin", MapStateRepository.PackPin(p));
            // Pin 1 is kept; pin 2 shares its base name in other case and lies radius/2 away, so
            // it is dropped; pin 3 is a player's pin and pin 4 lies 1.5 radii away, so both stay.
            Send(Pin("PinsDup 1", 1400f, 1400f, "auto"));
            Send(Pin("pinsdup 2", 1400f + radius / 2f, 1400f, "auto"));
            Send(Pin("PinsDup 3", 1400f, 1400f + radius / 2f, Uid("PinsFinder")));
            Send(Pin("PinsDup 4", 1400f + radius * 1.5f, 1400f, "auto"));
            Assert.True(_game.FramesUntil(() => watcher.Received["OM_ServerAddPin"].Count >= 3, finder, watcher));
            // Ten more frames after the three expected forwards, to catch a fourth that must not
            // come.
            _game.Frames(10, finder, watcher);

            Assert.Equal(new[] { "PinsDup 1", "PinsDup 3", "PinsDup 4" }, Got(watcher, "OM_ServerAddPin").Select(p => p.Name));
            Assert.Equal(new[] { "PinsDup 1", "PinsDup 3", "PinsDup 4" },
                MapStateRepository.GetPins().Where(InRegion).Select(p => p.Name));
        }
    }
}
