/*
 * Drives the shared-exploration sync with raw RPC packages. TestPeers act as clients, sending
 * OM_ClientExploreBatch and the initial-map handshake, while the host's own Minimap and player
 * cover the host side. Cells are addressed as (x, y) and stored row-major at y * Size + x, both in
 * MapStateRepository.Explored and in the host minimap's private m_explored bits, which are reached
 * through Harmony's Traverse. Dispose clears every region cell from both arrays and turns
 * SharedMap back on, so each test starts from an unexplored region.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace OneMapToRuleThemAll.Tests
{
    // Shared exploration: a client's newly explored cells go to the server in batches and on to the
    // other players; a joining player merges maps with the server both ways in 64 chunks; the server
    // keeps the explored cells in the map file beside the world and migrates the older file; with
    // SharedMap off nothing is shared. Every cell lies in the fog region (x and z between -1500 and
    // -1000, map cells 899 to 941).
    [Collection("game")]
    public class FogTests : IDisposable
    {
        /// <summary>
        /// Cells per side of the explored grid; every flat index is y * Size + x.
        /// </summary>
        private const int Size = 2048;
        /// <summary>
        /// Inclusive cell bounds of the region: WorldOf(899, y) gives x = (899 - 1024) * 12 =
        /// -1500.
        /// </summary>
        private const int Lo = 899, Hi = 941;
        private static readonly string[] Rpcs = { "OM_ServerMapData", "OM_ServerMapInitial" };

        private readonly GameFixture _game;
        private readonly List<TestPeer> _peers = new List<TestPeer>();
        private readonly Vector3 _playerBefore;

        public FogTests(GameFixture game)
        {
            _game = game;
            _playerBefore = Player.m_localPlayer.transform.position;
        }

        public void Dispose()
        {
            foreach (TestPeer peer in _peers) peer.Dispose();
            Player.m_localPlayer.TeleportTo(_playerBefore);
            ServerGlobalConfig.ActiveSharedMap = true;
            _game.Frames(5);
            BitArray hostMap = HostExplored();
            // Clears only the region's cells, in both the server store (if loaded) and the host
            // minimap, so cells explored elsewhere are kept.
            for (int y = Lo; y <= Hi; y++)
            {
                for (int x = Lo; x <= Hi; x++)
                {
                    if (MapStateRepository.Explored != null) MapStateRepository.Explored[y * Size + x] = false;
                    hostMap[y * Size + x] = false;
                }
            }
        }

        private TestPeer Connect(string name)
        {
            TestPeer peer = _game.Connect(name, "2.8.3", Rpcs);
            Assert.True(peer.Ready);
            _peers.Add(peer);
            return peer;
        }

        /// <summary>
        /// m_explored is a private Minimap field; the BitArray returned is the map's own object, so
        /// Dispose's writes to it change the host map.
        /// </summary>
        private static BitArray HostExplored() => Traverse.Create(Minimap.instance).Field("m_explored").GetValue<BitArray>();

        /// <summary>
        /// Converts a cell to a world position: (905, 910) gives x = (905 - 1024) * 12 = -1428 and
        /// z = (910 - 1024) * 12 = -1368.
        /// </summary>
        private static Vector3 WorldOf(int x, int y) => new Vector3((x - Size / 2) * 12f, 0f, (y - Size / 2) * 12f);

        private static bool Stored(int x, int y) => MapStateRepository.Explored[y * Size + x];

        /// <summary>
        /// Builds an explore batch as the server reads it: a claimed cell count, then x and y ints
        /// in pairs. The count is written as given, so a test can claim more or fewer cells than
        /// follow.
        /// </summary>
        private static ZPackage Batch(int count, params int[] xy)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(count);
            foreach (int v in xy) pkg.Write(v);
            return pkg;
        }

        // The fog-region cells a peer got relayed one by one.
        private static List<(int x, int y)> Relayed(TestPeer peer)
            => peer.Received["OM_ServerMapData"].Select(pkg => { pkg.SetPos(0); return (pkg.ReadInt(), pkg.ReadInt()); })
                .Where(c => c.Item1 >= Lo && c.Item1 <= Hi && c.Item2 >= Lo && c.Item2 <= Hi).ToList();

        /// <summary>
        /// ZNet.LoadWorld is private, so it is invoked by reflection to reload the world's saved
        /// map as a restart would.
        /// </summary>
        private static void LoadWorld() => AccessTools.Method(typeof(ZNet), "LoadWorld").Invoke(ZNet.instance, null);

        [Fact]
        public void AClientsExploringReachesTheServersStoreAndMapAndTheOtherPlayers_AndTheHostsToo()
        {
            TestPeer alice = Connect("FogAlice");
            TestPeer bob = Connect("FogBob");

            // Alice reports two cells. Bob must get them relayed in order and Alice none back, and
            // both the store and the host minimap mark them.
            alice.Rpc.Invoke("OM_ClientExploreBatch", Batch(2, 905, 910, 906, 910));

            Assert.True(_game.FramesUntil(() => Relayed(bob).Count >= 2, alice, bob));
            Assert.Equal(new[] { (905, 910), (906, 910) }, Relayed(bob));
            Assert.Empty(Relayed(alice));
            Assert.True(Stored(905, 910) && Stored(906, 910));
            Assert.True(Minimap.instance.IsExplored(WorldOf(905, 910)));

            // The host's own player walks there: the cells it explores go to the store and to everyone.
            Player.m_localPlayer.TeleportTo(WorldOf(930, 930));
            // Teleporting the host to cell (930, 930), world (-1128, -1128), explores it, and the
            // cell reaches both peers and the store.
            Assert.True(_game.FramesUntil(() => Relayed(alice).Contains((930, 930)) && Relayed(bob).Contains((930, 930)), alice, bob));
            Assert.True(Stored(930, 930));
        }

        [Fact]
        public void ABatchClaimingMoreCellsThanItCarriesIsDropped_AndCellsOffTheMapAreSkipped()
        {
            TestPeer alice = Connect("FogAlice");
            TestPeer bob = Connect("FogBob");

            // The first batch claims 3 cells but carries 2, and the second claims -1, so both are
            // dropped whole. The third carries four cells, three of them off the 0 to 2047 grid,
            // which leaves only (910, 914) to store and relay.
            alice.Rpc.Invoke("OM_ClientExploreBatch", Batch(3, 908, 912, 909, 912));
            alice.Rpc.Invoke("OM_ClientExploreBatch", Batch(-1, 908, 913));
            alice.Rpc.Invoke("OM_ClientExploreBatch", Batch(4, -1, 914, 2048, 914, 914, 2048, 910, 914));

            Assert.True(_game.FramesUntil(() => Relayed(bob).Contains((910, 914)), alice, bob));
            Assert.Equal(new[] { (910, 914) }, Relayed(bob));
            Assert.False(Stored(908, 912) || Stored(909, 912) || Stored(908, 913));
        }

        [Fact]
        public void AJoiningPlayerAndTheServerMergeTheirMapsBothWaysChunkByChunk()
        {
            TestPeer carl = Connect("FogCarl");
            // The server knows (910, 920) and Carl knows (915, 925); each side should end up with
            // the other's cell.
            MapStateRepository.SetExplored(910, 920);
            bool[] own = new bool[Size * Size];
            own[925 * Size + 915] = true;
            var chunks = new List<int>();
            bool[] got = new bool[Size * Size];
            // A modded client paints each chunk the server sends and answers with its own cells of that chunk.
            carl.Rpc.Register<ZPackage>("OM_ServerMapInitial", (rpc, pkg) =>
            {
                int chunk = pkg.ReadInt();
                chunks.Add(chunk);
                // A chunk is 65536 cells, which is 32 rows of 2048, so 64 chunks cover the grid;
                // cell (910, 920) has index 920 * 2048 + 910 = 1885070, which falls in chunk 28.
                MapStateRepository.UnpackBoolArray(pkg, 65536).CopyTo(got, chunk * 65536);
                // The reply packs Carl's own cells at the same offset, tagged with the chunk
                // index.
                rpc.Invoke("OM_ClientInitialMap", MapStateRepository.PackBoolArray(own, chunk, chunk * 65536, 65536));
            });

            carl.Rpc.Invoke("OM_ClientRequestInitialMap", new ZPackage());

            Assert.True(_game.FramesUntil(() => chunks.Count == 64 && Stored(915, 925), carl));
            // Ten more frames pass after the last chunk, so any extra chunk would break the order
            // check.
            _game.Frames(10, carl);
            Assert.Equal(Enumerable.Range(0, 64), chunks);
            // The server's cell arrives, and the cell one row above it stays unset.
            Assert.True(got[920 * Size + 910]);
            Assert.False(got[921 * Size + 910]);
        }

        [Fact]
        public void TheMapFileKeepsTheCellsAcrossARestart_AndTheOlderFileIsMigrated()
        {
            // The cell is saved, cleared in memory, then reloaded, so only the file can bring it
            // back.
            MapStateRepository.SetExplored(930, 935);
            ZNet.instance.Save(true);
            MapStateRepository.Explored[935 * Size + 930] = false;
            LoadWorld();
            Assert.True(Stored(930, 935));

            // Another world with only the older add-on's file: version, size, one bool per cell, then
            // pins of name, position, icon and checked.
            World testWorld = Traverse.Create(ZNet.instance).Field("m_world").GetValue<World>();
            World old = new World("FogOldWorld", 7L);
            // The file path is the world's database path with its extension dropped and the older
            // add-on's suffix appended.
            string basePath = Path.ChangeExtension(old.GetDBPath(), null);
            ZPackage file = new ZPackage();
            file.Write(1);
            file.Write(Size);
            // Only index 915 * Size + 920 is true, which Stored reads back as cell (920, 915).
            for (int i = 0; i < Size * Size; i++) file.Write(i == 915 * Size + 920);
            // One pin follows: name, position, icon 3 and checked true.
            file.Write(1);
            file.Write("OldCamp");
            file.Write(new Vector3(-1200f, 0f, -1100f));
            file.Write(3);
            file.Write(true);
            File.WriteAllBytes(basePath + ".mod.serversidemap.explored", file.GetArray());
            // Saving with MapDirty set writes the test world's current cells before m_world is
            // swapped to the old world.
            MapFilePersistence.MapDirty = true;
            ZNet.instance.Save(true);
            Traverse.Create(ZNet.instance).Field("m_world").SetValue(old);
            try
            {
                LoadWorld();
                // After loading, the store holds the old file's single cell and its pin, with type
                // Icon3 and the host's UID as owner, and a file with the new suffix exists beside
                // it.
                Assert.True(Stored(920, 915));
                Assert.Equal(1, MapStateRepository.Explored.Count(c => c));
                SharedPin pin = Assert.Single(MapStateRepository.GetPins());
                Assert.Equal(("OldCamp", -1200f, -1100f, Minimap.PinType.Icon3, true, ZNet.GetUID().ToString()),
                    (pin.Name, pin.Pos.x, pin.Pos.z, pin.Type, pin.Checked, pin.OwnerId));
                Assert.True(File.Exists(basePath + ".one_map_to_rule_them_all.explored"));
            }
            finally
            {
                // Restoring the test world and reloading brings back its cell and drops the old
                // world's cell.
                Traverse.Create(ZNet.instance).Field("m_world").SetValue(testWorld);
                LoadWorld();
            }
            Assert.True(Stored(930, 935));
            Assert.False(Stored(920, 915));
        }

        [Fact]
        public void WithSharedMapOffNothingIsStoredRelayedOrStreamed_NotEvenTheHostsExploreAll()
        {
            TestPeer alice = Connect("FogAlice");
            TestPeer bob = Connect("FogBob");
            // A copy of the host's bits, because ExploreAll below marks the whole host map and
            // finally puts the copy back.
            BitArray hostBefore = new BitArray(HostExplored());
            ServerGlobalConfig.ActiveSharedMap = false;
            // MapDirty is cleared first, so the assertion below shows that nothing set it during
            // the test.
            MapFilePersistence.MapDirty = false;
            try
            {
                alice.Rpc.Invoke("OM_ClientExploreBatch", Batch(1, 912, 913));
                alice.Rpc.Invoke("OM_ClientRequestInitialMap", new ZPackage());
                Minimap.instance.ExploreAll();
                _game.Frames(30, alice, bob);

                Assert.False(Stored(912, 913));
                Assert.False(MapFilePersistence.MapDirty);
                Assert.Empty(Relayed(bob));
                Assert.Empty(alice.Received["OM_ServerMapInitial"]);
                Assert.Empty(bob.Received["OM_ServerMapInitial"]);
            }
            finally
            {
                Traverse.Create(Minimap.instance).Field("m_explored").SetValue(hostBefore);
            }
        }
    }
}
