/*
 * Each test runs one diagnostic console command in the running host game and checks either what it
 * printed or the file it wrote to the mod folder. The constructor spawns the two objects around
 * Spot and moves the player there. It then has a connected peer send the deposit's pin and waits
 * until the host map shows it. Dispose undoes all of this in order: it closes the peer, destroys
 * the spawned objects, removes every stored pin near Spot from the store and the host map, and
 * returns the player to where it started. Run captures standard output only while the command and
 * its two frames run, and it fails any test whose command reported a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace OneMapToRuleThemAll.Tests
{
    // The diagnostic console commands, each run in the started game beside a raspberry bush and a
    // copper deposit with a discovery pin on it: what each prints or writes comes from that world.
    [Collection("game")]
    public class CommandsDiagnosticsTests : IDisposable
    {
        private static readonly Vector3 Spot = new Vector3(-700f, 0f, 700f);
        /// <summary>
        /// The bush sits sqrt(3²+3²) ≈ 4.2m from Spot and the deposit sqrt(4²+5²) ≈ 6.4m. The two
        /// objects are sqrt(7²+2²) ≈ 7.3m apart. The om_whynopin and om_spent tests expect exactly
        /// these distances.
        /// </summary>
        private static readonly Vector3 Bush = Spot + new Vector3(3f, 0f, 3f);
        private static readonly Vector3 Rock = Spot + new Vector3(-4f, 0f, 5f);

        private readonly GameFixture _game;
        private readonly Vector3 _playerStart;
        /// <summary>
        /// Holds what the constructor instantiated so Dispose can destroy it. The null check is
        /// there because a Unity object that was already destroyed compares equal to null.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();
        private readonly TestPeer _peer;

        public CommandsDiagnosticsTests(GameFixture game)
        {
            _game = game;
            // Read before the player is moved, so Dispose can return the player to this position.
            _playerStart = Player.m_localPlayer.transform.position;
            _spawned.Add(Object.Instantiate(ZNetScene.instance.GetPrefab("RaspberryBush"), Bush, Quaternion.identity));
            _spawned.Add(Object.Instantiate(ZNetScene.instance.GetPrefab("rock4_copper"), Rock, Quaternion.identity));
            HostActions.MovePlayer(Spot.x, Spot.z);
            // The deposit's discovery pin, sent to the server as a client sends it.
            _peer = game.Connect("CmdDiag");
            // OwnerId "auto" makes this a discovery pin rather than a player's pin. Count 1 is
            // what om_whynopin and om_spent later print for it.
            var pin = new SharedPin { Name = "Copper", Pos = Rock, Type = Minimap.PinType.Icon3, OwnerId = "auto", Keyword = "Copper", Count = 1 };
            _peer.Rpc.Invoke("OM_ClientAddPin", MapStateRepository.PackPin(pin));
            // Frames are pumped for the host and the peer until the pin appears on the host map,
            // so every test starts with the pin in place.
            Assert.True(game.FramesUntil(() => MapPin(Rock) != null, _peer));
        }

        public void Dispose()
        {
            _peer.Dispose();
            foreach (GameObject go in _spawned)
                if (go != null) ZNetScene.instance.Destroy(go);
            // ToList takes a snapshot because RemovePin changes the store being enumerated. The
            // 50m radius around Spot covers the deposit pin. OnServerRemovePin with no sender also
            // takes the pin off the host map.
            foreach (SharedPin pin in MapStateRepository.GetPins().Where(p => Utils.DistanceXZ(p.Pos, Spot) < 50f).ToList())
            {
                MapStateRepository.RemovePin(pin);
                MapPinSynchronizer.OnServerRemovePin(null, MapStateRepository.PackPin(pin));
            }
            HostActions.MovePlayer(_playerStart.x, _playerStart.z);
            // Gives the removals and the move a few frames to take effect before the next test
            // starts.
            _game.Frames(5);
            _game.Settle();
        }

        private static Minimap.PinData MapPin(Vector3 pos)
            => HostActions.Pins().FirstOrDefault(p => p.m_name != "" && Utils.DistanceXZ(p.m_pos, pos) < 0.01f);

        /// <summary>Runs a line in the host's console; what it printed. No command may fail.</summary>
        private string Run(string line)
        {
            // The previous writer is restored in finally, so output stays redirected even if the
            // command throws.
            TextWriter before = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                global::Console.instance.TryRunCommand(line);
                // Output printed during the two frames after the command is captured too.
                _game.Frames(2);
            }
            finally { System.Console.SetOut(before); }
            string text = output.ToString();
            // Only the first word of the line, the command name, appears in the failure message.
            Assert.DoesNotContain("Command " + line.Split(' ')[0] + " failed", text);
            return text;
        }

        /// <summary>Runs the command and reads the file it writes to the mod folder.</summary>
        private string RunForFile(string line, string file)
        {
            string path = Path.Combine(ModSettings.ModFolder, file);
            // Deleting first means a file left by an earlier run cannot pass the test. File.Delete
            // does not throw when the file is absent.
            File.Delete(path);
            // The command must print the path it wrote.
            Assert.Contains(path, Run(line));
            return File.ReadAllText(path);
        }

        [Fact]
        public void FogStatus_ReportsTheHostedMapsHandshake()
        {
            string report = Run("om_fogstatus");
            Assert.Contains("topology          : server/host/solo", report);
            Assert.Contains("minimapReady      : True", report);
            Assert.Contains("repoLoaded        : True", report);
        }

        [Fact]
        public void Perf_CountsTheLiveTrackersAndPins()
        {
            // Counted before the command, with no frame between.
            int watchers = Object.FindObjectsByType<ProximityWatcher>(FindObjectsSortMode.None).Length;
            int pins = MapStateRepository.ClientPins.Count;
            string report = Run("om_perf");
            // At least two watchers are expected: the bush and the deposit.
            Assert.True(watchers >= 2);
            Assert.Contains($"live trackers    ProximityWatcher={watchers} ", report);
            Assert.Contains($"pins             shared/client={pins} ", report);
            // The map redraws its pins every frame.
            Assert.Matches(@"UpdatePins passes=(?!0\.0/)\d", report);
        }

        [Fact]
        public void VerifyIdentity_ComparesTheLiveTableWithAFreshClassification()
        {
            string report = Run("om_verifyidentity");
            Assert.Contains($" live={ResolvedIdentity.Count} ", report);
            Assert.Contains("VERDICT:", report);
            // The fragment line is reported whatever the verdict.
            Assert.Contains("FRAGMENT  rock4_copper_frac: minable remains mapped to parent ore 'Copper'", report);
        }

        [Fact]
        public void RefreshIcons_PutsTheObjectIconBackOnDiscoveryPins()
        {
            // With the icon cleared, only the command can put CopperOre back.
            MapPin(Rock).m_icon = null;
            // "[1-9]\d*" requires a count of at least one with no leading zero.
            Assert.Matches(new Regex(@"refreshed icons on [1-9]\d* discovery pin\(s\)\."), Run("om_refreshicons"));
            Assert.Equal("CopperOre", MapPin(Rock).m_icon.name);
        }

        [Fact]
        public void Inspect_DescribesTheHoveredObject_OrEveryObjectWithinTheRadius()
        {
            // The player stands on the bush before the bare command, which must describe the bush
            // and nothing else.
            HostActions.MovePlayer(Bush.x, Bush.z);
            _game.Frames(2);
            string hovered = Run("om_inspect");
            Assert.Contains("=== om_inspect: 'RaspberryBush' (raw 'RaspberryBush(Clone)') ===", hovered);
            Assert.Contains("identify: tracked=True discovery='Raspberry' radar='Raspberry'", hovered);
            Assert.DoesNotContain("rock4_copper", hovered);

            // A 20m radius reaches both objects, the farther one being 7.3m from the bush.
            string around = Run("om_inspect 20");
            Assert.Contains("radius given; scanning 20m", around);
            Assert.Contains("=== om_inspect: 'RaspberryBush'", around);
            Assert.Contains("=== om_inspect: 'rock4_copper'", around);
            Assert.Contains("identify: tracked=True discovery='Copper' radar='Copper'", around);
        }

        [Fact]
        public void ExportCatalog_WritesTheScenesTrackablePrefabsAndLocations()
        {
            string index = RunForFile("om_exportcatalog", "prefab_index.txt");
            Assert.Contains("RaspberryBush | Pickable | Raspberries | Raspberry | ", index);
            Assert.Contains("rock4_copper | Destructible | Copper deposit | CopperOre | ", index);
            // Locations have an empty icon column, hence the double space.
            Assert.Contains("Eikthyrnir | Location | Eikthyrnir |  | biome=Meadows", index);
        }

        [Fact]
        public void AuditPins_WritesWhatEveryPrefabResolvesTo()
        {
            string audit = RunForFile("om_auditpins", "pin_audit.txt");
            Assert.Contains("RaspberryBush | Pickable | Pickable | Raspberry | Raspberry | Pickable | ", audit);
            Assert.Contains("rock4_copper | Destructible | Destructible | Copper | Copper | Ore | ", audit);
            Assert.Contains("Crypt2 | ZoneLocation | biome=BlackForest | Crypt | Crypt | Location | ", audit);
        }

        [Fact]
        public void GenCatalog_WritesRowsClassifiedFromTheGamesData()
        {
            string catalog = RunForFile("om_gencatalog", "catalog.generated.txt");
            Assert.Contains("| Pickable | Raspberry | Raspberries | Raspberries | Raspberry   # RaspberryBush", catalog);
            Assert.Contains("| Ore | Copper | Copper deposit | CopperDeposit | CopperOre   # rock4_copper", catalog);
        }

        [Fact]
        public void WearNTearScan_WritesEveryWearNTearPrefabWithItsVerdict()
        {
            string scan = RunForFile("om_wntscan", "wnt_scan.txt");
            Assert.Contains("goblin_totempole | wnt=True piece=True", scan);
            // At least one WearNTear prefab must be rejected.
            Assert.Contains("| REJECTED |", scan);
            Assert.Contains("Beehive | wnt=False piece=True bee=True", scan);
        }

        [Fact]
        public void WhyNoPin_ReportsEachWatcherNearby_AndWhatItDoes()
        {
            string report = Run("om_whynopin 10");
            Assert.Contains("=== om_whynopin: 'RaspberryBush' 4.2m away", report);
            Assert.Contains("=== om_whynopin: 'rock4_copper' 6.4m away", report);
            // The deposit's watcher sees the pin that the constructor stored.
            Assert.Contains("existingPin='Copper' count=1", report);
            Assert.Contains("reported 2 watcher(s) within 10m", report);
        }

        [Fact]
        public void Spent_ListsWhatTheDepletionCheckConsidersForEachPin()
        {
            string report = Run("om_spent 10");
            // The pin is 6.4m from the player at Spot. The deposit it stands on is counted, and
            // the bush 7.3m away is a different kind.
            Assert.Contains("=== om_spent: 'Copper' count=1 checked=False 6.4m away — serverSeesSpent=False deletableType=True", report);
            Assert.Contains("rock4_copper -> Copper at 0m: counted", report);
            Assert.Contains("RaspberryBush -> Raspberry at 7.3m: other kind", report);
        }
    }
}
