/*
 * The tests drive the admin pin commands in two ways: as console lines on the host, and as raw
 * "OM_Admin*" RPCs from connected test peers. Assertions look at the server store, the host map,
 * the catalog, and the packages each peer recorded. The constructor adds AdminName to the admin
 * list file, installs a four-row catalog in the cache, and applies it to keywords, abbreviations
 * and icons. Dispose restores the admin list and removes every pin in the region. It then clears
 * the cache and reapplies the catalog from the file, so later tests see the normal catalog. Peers
 * are tracked in _peers so that frames pump all of them and Dispose closes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace OneMapToRuleThemAll.Tests
{
    // The seven admin console commands acting on the server's pin store: on the host they run at
    // once, from a client they go to the server as "OM_Admin*", which checks the sender against the
    // admin list, acts, tells every client and answers the sender. Each test runs on a small catalog
    // of its own and keeps its pins in the commands region.
    [Collection("game")]
    public class CommandsTests : IDisposable
    {
        /// <summary>
        /// Only this name is appended to the admin list. Peers with any other name, such as
        /// "CmdJoe", are not admins.
        /// </summary>
        private const string AdminName = "CmdAdm";
        private static readonly Vector3 P1 = new Vector3(-850f, 0f, 550f);
        private static readonly Vector3 P2 = new Vector3(-750f, 0f, 550f);
        private static readonly Vector3 P3 = new Vector3(-650f, 0f, 550f);
        private static readonly Vector3 L1 = new Vector3(-850f, 0f, 850f);
        private static readonly Vector3 L2 = new Vector3(-650f, 0f, 850f);
        private static readonly Vector3 Mine = new Vector3(-750f, 0f, 850f);

        private readonly GameFixture _game;
        private readonly string _adminList;
        private readonly string _adminListBefore;
        private readonly Vector3 _playerStart;
        private readonly List<TestPeer> _peers = new List<TestPeer>();

        public CommandsTests(GameFixture game)
        {
            _game = game;
            _playerStart = Player.m_localPlayer.transform.position;
            _adminList = Path.Combine(game.Root, "adminlist.txt");
            // The original text is kept so Dispose can write the file back exactly as it was.
            _adminListBefore = File.ReadAllText(_adminList);
            File.WriteAllText(_adminList, _adminListBefore + AdminName + "\n");
            // Two rows share the abbreviation "Cq", so abbr mode and om_setabbr can find more than
            // one object. Om_reloadcatalog later replaces the "Tin" row's abbreviation "TnCmd"
            // with the file's.
            ObjectCatalog.SetCache(new List<CatalogEntry>
            {
                Row("CmdCopper", "Copper deposit", "Cq", "CopperOre"),
                Row("CmdCopperRich", "Rich copper", "Cq", "CopperOre"),
                Row("CmdTin", "Tin deposit", "Tn", "TinOre"),
                Row("Tin", "Tin", "TnCmd", "TinOre"),
            });
            // Without this the cached rows would reach neither abbreviation lookup nor the icons.
            ApplyCatalog();
        }

        public void Dispose()
        {
            // Peers close first, and the five frames let the server handle their disconnects
            // before the store is cleaned.
            foreach (TestPeer peer in _peers) peer.Dispose();
            _game.Frames(5);
            File.WriteAllText(_adminList, _adminListBefore);
            // ToList takes a snapshot because RemovePin changes the store being enumerated.
            foreach (SharedPin pin in MapStateRepository.GetPins().Where(InRegion).ToList())
            {
                MapStateRepository.RemovePin(pin);
                MapPinSynchronizer.OnServerRemovePin(null, MapStateRepository.PackPin(pin));
            }
            HostActions.MovePlayer(_playerStart.x, _playerStart.z);
            // Dropping the cache and any pending config apply, then applying again, makes the
            // catalog file live once more.
            ObjectCatalog.ClearCache();
            ConfigApplyScheduler.Cancel();
            ApplyCatalog();
            CatalogConfig.Bind(BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.PluginGuid].Instance.Config);
        }

        private static void ApplyCatalog()
        {
            WorldObjectConfig.ApplyCatalogKeywords();
            AutoPinConfig.LoadAbbreviationsFromCatalog();
            RadarIconLoader.RegisterCatalogIcons();
            RadarIconLoader.LoadAll(ObjectDB.instance);
        }

        // The Biome keeps these rows from ever matching a row of the catalog file when it is saved.
        private static CatalogEntry Row(string keyword, string display, string abbr, string icon)
            => new CatalogEntry { Biome = "CmdTests", Type = "Ore", Keyword = keyword, Display = display, Abbr = abbr, Icon = icon };

        private static bool InRegion(SharedPin p) => p.Pos.x >= -900f && p.Pos.x <= -500f && p.Pos.z >= 500f && p.Pos.z <= 900f;

        private TestPeer Connect(string name)
        {
            // The four RPC names are the server messages this peer records, and they are the keys
            // of its Received dictionary.
            TestPeer peer = _game.Connect(name, "2.8.3", "OM_ServerAdminReply", "OM_ServerRemovePin", "OM_ServerRelabelPin", "OM_ServerSetIcon");
            Assert.True(peer.Ready);
            _peers.Add(peer);
            return peer;
        }

        /// <summary>A pin sent to the server as a client sends it; the host's map shows it too.</summary>
        private SharedPin Add(TestPeer from, Vector3 pos, string label, string keyword = "", int count = 1, string owner = "auto")
        {
            var pin = new SharedPin { Name = label, Pos = pos, Type = Minimap.PinType.Icon3, OwnerId = owner, Keyword = keyword, Count = count };
            from.Rpc.Invoke("OM_ClientAddPin", MapStateRepository.PackPin(pin));
            // The pin goes through the server, so frames are pumped for every peer until the store
            // holds it.
            Assert.True(_game.FramesUntil(() => Stored(pos) != null, _peers.ToArray()));
            return Stored(pos);
        }

        private static SharedPin Stored(Vector3 pos) => MapStateRepository.GetPins().FirstOrDefault(p => Utils.DistanceXZ(p.Pos, pos) < 0.01f);

        private static Minimap.PinData OnHostMap(Vector3 pos) => HostActions.Pins().FirstOrDefault(p => Utils.DistanceXZ(p.m_pos, pos) < 0.01f);

        /// <summary>
        /// Each reply package holds a count followed by that many strings. SetPos(0) matters
        /// because FramesUntil reads the same packages on every poll.
        /// </summary>
        private static List<string> Replies(TestPeer peer)
            => peer.Received["OM_ServerAdminReply"].SelectMany(pkg =>
            {
                pkg.SetPos(0);
                int n = pkg.ReadInt();
                return Enumerable.Range(0, n).Select(_ => pkg.ReadString()).ToList();
            }).ToList();

        private static List<string> Names(TestPeer peer, string rpc)
            => peer.Received[rpc].Select(pkg => { pkg.SetPos(0); return MapStateRepository.UnpackPin(pkg).Name; }).ToList();

        /// <summary>
        /// The field order must match what the server reads: mode, argument, origin, radius.
        /// </summary>
        private static ZPackage ClearPackage(int mode, string argument, Vector3 origin, float radius)
        {
            var pkg = new ZPackage();
            pkg.Write(mode);
            pkg.Write(argument);
            pkg.Write(origin);
            pkg.Write(radius);
            return pkg;
        }

        private static ZPackage Strings(params string[] values)
        {
            var pkg = new ZPackage();
            foreach (string v in values) pkg.Write(v);
            return pkg;
        }

        /// <summary>Runs a line in the host's console; what it printed.</summary>
        private string Run(string line)
        {
            TextWriter before = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                global::Console.instance.TryRunCommand(line);
                // Peers are pumped too, so broadcasts triggered by the command reach them.
                _game.Frames(2, _peers.ToArray());
            }
            finally { System.Console.SetOut(before); }
            return output.ToString();
        }

        [Fact]
        public void AdminClient_ClearPins_RemovesAutoPinsForEveryone_AndIsAnswered()
        {
            TestPeer admin = Connect(AdminName);
            TestPeer other = Connect("CmdJoe");
            Add(admin, P1, "Cq", "CmdCopper");
            Add(admin, P3, "Tn", "CmdTin");
            Add(other, Mine, "base", owner: "4242");
            Assert.NotNull(OnHostMap(P1));
            // Reset here, so the final assertion shows that the clear marked the map dirty.
            MapFilePersistence.MapDirty = false;

            // Around P2 with a 150m radius, P1 and P3 are each 100m away and removed. Mine is 300m
            // away and is a player's pin anyway, which is why the reply says 2.
            admin.Rpc.Invoke("OM_AdminClearPins", ClearPackage(0, "", P2, 150f));

            Assert.True(_game.FramesUntil(() => Replies(admin).Count > 0 && other.Received["OM_ServerRemovePin"].Count == 2, admin, other));
            Assert.Equal("OneMapToRuleThemAll: removed 2 auto pin(s) within 150m of your position.", Replies(admin).Single());
            // The removals may arrive in any order, so the names are sorted before comparing.
            Assert.Equal(new[] { "Cq", "Tn" }, Names(other, "OM_ServerRemovePin").OrderBy(n => n));
            Assert.Null(Stored(P1));
            Assert.Null(Stored(P3));
            Assert.NotNull(Stored(Mine));
            Assert.Null(OnHostMap(P1));
            Assert.Null(OnHostMap(P3));
            Assert.True(MapFilePersistence.MapDirty);
        }

        [Fact]
        public void AdminClient_SetAbbr_RelabelsTheObjectsPinsForEveryone_CountKept()
        {
            TestPeer admin = Connect(AdminName);
            TestPeer other = Connect("CmdJoe");
            Add(admin, P1, "Cq 3", "CmdCopper", 3);
            Add(admin, P2, "Cq", "CmdCopperRich");

            admin.Rpc.Invoke("OM_AdminSetAbbr", Strings("Copper deposit", "Kq"));

            Assert.True(_game.FramesUntil(() => Replies(admin).Count > 0 && other.Received["OM_ServerRelabelPin"].Count > 0, admin, other));
            Assert.Equal("OneMapToRuleThemAll: set abbreviation for 'Copper deposit' to 'Kq'.", Replies(admin).Single());
            // Only CmdCopper's pin is relabelled, and its count of 3 is kept. CmdCopperRich also
            // carries "Cq" but is another object, so P2 keeps its label.
            Assert.Equal(new[] { "Kq 3" }, Names(other, "OM_ServerRelabelPin"));
            Assert.Equal("Kq 3", Stored(P1).Name);
            Assert.Equal("Cq", Stored(P2).Name);
            Assert.Equal("Kq 3", OnHostMap(P1).m_name);
            Assert.Equal("Kq", ObjectCatalog.Load().Single(e => e.Keyword == "CmdCopper").Abbr);
        }

        [Fact]
        public void SetAbbr_TellsWhoElseCarriesTheAbbreviation_AndRefusesUnknownObjectsAndBadText()
        {
            Add(Connect(AdminName), P3, "Tn", "CmdTin");

            // The display name has two words; the last word of the line is taken as the
            // abbreviation. P3's CmdTin pin is relabelled from "Tn" to "Cq".
            string shared = Run("om_setabbr Tin deposit Cq");
            Assert.Contains("set abbreviation for 'Tin deposit' to 'Cq'.", shared);
            Assert.Contains("note — 'Cq' is also the abbreviation of CmdCopper, CmdCopperRich", shared);
            Assert.Equal("Cq", Stored(P3).Name);

            Assert.Contains("OneMapToRuleThemAll: unknown catalog object 'Nothing such'.", Run("om_setabbr Nothing such Xx"));
            // Both refusals leave P3's label and CmdTin's abbreviation at "Cq".
            Assert.Contains("OneMapToRuleThemAll: an abbreviation cannot contain '|' or '#': 'C|q'.", Run("om_setabbr CmdTin C|q"));
            Assert.Equal("Cq", Stored(P3).Name);
            Assert.Equal("Cq", AutoPinConfig.GetAbbreviation("CmdTin"));
        }

        [Fact]
        public void Host_SetIcon_ChangesTheIconOfTheObjectsPins_NoneClearsIt_UnknownItemsAreRefused()
        {
            Add(Connect(AdminName), P1, "Cq", "CmdCopper");
            Assert.Equal("CopperOre", OnHostMap(P1).m_icon.name);

            Assert.Contains("OneMapToRuleThemAll: set icon for 'Copper deposit' to 'TinOre'.", Run("om_seticon Copper deposit TinOre"));
            // The new icon reaches the host map only after some frames, so the test waits.
            Assert.True(_game.FramesUntil(() => OnHostMap(P1)?.m_icon?.name == "TinOre"));

            Assert.Contains("OneMapToRuleThemAll: unknown item 'NoSuchItem'.", Run("om_seticon CmdCopper NoSuchItem"));
            // The refused item leaves the stored icon as it was.
            Assert.Equal("TinOre", ObjectCatalog.Load().Single(e => e.Keyword == "CmdCopper").Icon);

            Assert.Contains("set icon for 'CmdCopper' to 'none'.", Run("om_seticon CmdCopper none"));
            Assert.Equal("", ObjectCatalog.Load().Single(e => e.Keyword == "CmdCopper").Icon);
            // "none" stores an empty icon, and the host map then stops showing TinOre.
            Assert.True(_game.FramesUntil(() => OnHostMap(P1) != null && OnHostMap(P1).m_icon?.name != "TinOre"));
        }

        [Fact]
        public void AdminClient_SetIcon_ReachesEveryClientsCatalog()
        {
            TestPeer admin = Connect(AdminName);
            TestPeer other = Connect("CmdJoe");
            admin.Rpc.Invoke("OM_AdminSetIcon", Strings("Tin deposit", "CopperOre"));

            // Each package carries the object name followed by the item id.
            List<string> Changes(TestPeer peer) => peer.Received["OM_ServerSetIcon"].Select(pkg => { pkg.SetPos(0); return pkg.ReadString() + "|" + pkg.ReadString(); }).ToList();
            Assert.True(_game.FramesUntil(() => Changes(admin).Count > 0 && Changes(other).Count > 0, admin, other));
            Assert.Equal(new[] { "Tin deposit|CopperOre" }, Changes(other));
            // The requesting admin receives the same broadcast as every other client.
            Assert.Equal(new[] { "Tin deposit|CopperOre" }, Changes(admin));
            Assert.Equal("CopperOre", ObjectCatalog.Load().Single(e => e.Keyword == "CmdTin").Icon);
        }

        [Fact]
        public void ClearPins_ModesMatchByObject_ByAbbreviation_AndLegacyPinsByLabel_WithinTheRadius()
        {
            TestPeer admin = Connect(AdminName);
            Add(admin, P1, "Cq", "CmdCopper");
            Add(admin, P2, "Cq 2", "CmdCopperRich", 2);
            Add(admin, P3, "Tn", "CmdTin");
            Add(admin, L1, "Cq 4", "", 4);
            Add(admin, L2, "Tn", "");
            Add(admin, Mine, "Cq", owner: "4242");

            // abbr: every object carrying it, and pins without a keyword by their label; never a player's pin.
            Assert.Contains("removed 3 auto pin(s) with abbreviation 'Cq' [CmdCopper, CmdCopperRich] on the map.", Run("om_clearpins abbr Cq"));
            Assert.Null(Stored(P1));
            Assert.Null(Stored(P2));
            Assert.Null(Stored(L1));
            Assert.NotNull(Stored(P3));
            Assert.NotNull(Stored(Mine));
            Assert.Null(OnHostMap(P2));

            // type: exactly one object, not another sharing its abbreviation.
            Add(admin, P1, "Cq", "CmdCopper");
            Add(admin, P2, "Cq", "CmdCopperRich");
            Assert.Contains("removed 1 'Copper deposit' [CmdCopper] auto pin(s) on the map.", Run("om_clearpins type Copper deposit"));
            Assert.Null(Stored(P1));
            Assert.NotNull(Stored(P2));
            Assert.Contains("unknown catalog type 'Nothing such'. No pins removed.", Run("om_clearpins type Nothing such"));

            // The radius is measured around the player, ignoring height.
            HostActions.MovePlayer(P2.x, P2.z);
            Assert.Contains("removed 2 auto pin(s) within 100.5m of your position.", Run("om_clearpins all 100.5"));
            Assert.Null(Stored(P2));
            Assert.Null(Stored(P3));
            Assert.NotNull(Stored(L2));
        }

        [Fact]
        public void AdminCommandsWithoutTheirArgument_PrintTheirUsage()
        {
            Assert.Contains("Usage: om_clearpins all|type|abbr [value] [radius]", Run("om_clearpins"));
            Assert.Contains("Usage: om_clearpins all|type|abbr [value] [radius]", Run("om_clearpins some"));
            Assert.Contains("Usage: om_clearpins type <catalog name> [radius]", Run("om_clearpins type"));
            // A lone number is the radius, which leaves no abbreviation.
            Assert.Contains("Usage: om_clearpins abbr <abbreviation> [radius]", Run("om_clearpins abbr 30"));
            Assert.Contains("Usage: om_setabbr <display_or_keyword> <abbr>", Run("om_setabbr CmdTin"));
            Assert.Contains("Usage: om_seticon <display_or_keyword> <itemId>", Run("om_seticon CmdTin"));
        }

        [Fact]
        public void AdminClient_PinCounts_And_RemoveDuplicates_AreAnswered_AndOthersLoseTheDuplicates()
        {
            TestPeer admin = Connect(AdminName);
            TestPeer other = Connect("CmdJoe");
            Add(admin, P1, "Cmdx 3", "CmdCopper", 3);
            // A duplicate the server would refuse today, as an older store may still hold it.
            MapStateRepository.AddPin(new SharedPin { Name = "Cmdx 2", Pos = P1 + new Vector3(5f, 0f, 0f), Type = Minimap.PinType.Icon3, OwnerId = "auto", Keyword = "CmdCopper", Count = 2 });

            admin.Rpc.Invoke("OM_AdminPinCounts", new ZPackage());
            Assert.True(_game.FramesUntil(() => Replies(admin).Count > 0, admin, other));
            // Two Cmdx pins with counts 3 and 2 give a total of 5.
            Assert.Contains("  Cmdx: 2 pin(s), total count 5", Replies(admin));
            // The first reply line gives the store's total pin count.
            Assert.StartsWith("OneMapToRuleThemAll: " + MapStateRepository.GetPins().Count + " pin(s) in the server store", Replies(admin)[0]);

            // Clearing the recorded replies leaves only those from the removal to be read.
            admin.Received["OM_ServerAdminReply"].Clear();
            admin.Rpc.Invoke("OM_AdminRemoveDuplicates", new ZPackage());
            Assert.True(_game.FramesUntil(() => Replies(admin).Count > 0 && other.Received["OM_ServerRemovePin"].Count > 0, admin, other));
            Assert.StartsWith("OneMapToRuleThemAll: removed ", Replies(admin)[0]);
            Assert.Contains("  Cmdx: 1", Replies(admin));
            Assert.Contains("Cmdx 2", Names(other, "OM_ServerRemovePin"));
            // The pin at P1 with count 3 is kept, and the 5m neighbour with count 2 is removed and
            // sent to the other client.
            Assert.Equal("Cmdx 3", Stored(P1).Name);
            Assert.Null(Stored(P1 + new Vector3(5f, 0f, 0f)));
        }

        [Fact]
        public void Host_CheckDuplicates_ReportsWithoutRemoving()
        {
            Add(Connect(AdminName), P1, "Cmdx", "CmdCopper");
            Vector3 near = P1 + new Vector3(0f, 0f, 5f);
            // The same kind of 5m duplicate written straight into the store.
            MapStateRepository.AddPin(new SharedPin { Name = "Cmdx 2", Pos = near, Type = Minimap.PinType.Icon3, OwnerId = "auto", Keyword = "CmdCopper", Count = 2 });

            string report = Run("om_checkduplicatepins");

            Assert.Contains("duplicate auto-discovery pin(s) found", report);
            Assert.Contains("  Cmdx: 1", report);
            // The check only reports, so the duplicate is still stored.
            Assert.NotNull(Stored(near));
        }

        [Fact]
        public void Host_ReloadCatalog_MakesTheFileLive_AndRelabelsChangedPinsForEveryone()
        {
            TestPeer other = Connect("CmdJoe");
            // The pin carries the test row's abbreviation "TnCmd" with a count of 2.
            Add(Connect(AdminName), P3, "TnCmd 2", "Tin", 2);

            // The reload reads the catalog file over the test cache. Afterwards CmdCopper is
            // unknown, and "Tin" takes the file's abbreviation.
            Assert.Contains("OneMapToRuleThemAll: reloading the object catalog.", Run("om_reloadcatalog"));

            string abbr = AutoPinConfig.GetAbbreviation("Tin");
            Assert.NotEqual("TnCmd", abbr);
            Assert.Empty(ObjectCatalog.KeywordsForName("CmdCopper"));
            // The label is rebuilt from the new abbreviation and the count of 2 is kept.
            Assert.Equal(abbr + " 2", Stored(P3).Name);
            Assert.True(_game.FramesUntil(() => Names(other, "OM_ServerRelabelPin").Contains(abbr + " 2"), other));
        }

        [Fact]
        public void NonAdminClient_IsRefusedEveryAdminCommand()
        {
            TestPeer admin = Connect(AdminName);
            TestPeer other = Connect("CmdJoe");
            Add(admin, P1, "Cq", "CmdCopper");
            Vector3 near = P1 + new Vector3(5f, 0f, 0f);
            MapStateRepository.AddPin(new SharedPin { Name = "Cq 2", Pos = near, Type = Minimap.PinType.Icon3, OwnerId = "auto", Keyword = "CmdCopper", Count = 2 });

            // Every admin RPC is sent by the non-admin, each one able to change something if it
            // were obeyed.
            other.Rpc.Invoke("OM_AdminClearPins", ClearPackage(0, "", P1, 0f));
            other.Rpc.Invoke("OM_AdminSetAbbr", Strings("CmdCopper", "Zz"));
            other.Rpc.Invoke("OM_AdminSetIcon", Strings("CmdCopper", "TinOre"));
            other.Rpc.Invoke("OM_AdminReloadCatalog", new ZPackage());
            other.Rpc.Invoke("OM_AdminPinCounts", new ZPackage());
            other.Rpc.Invoke("OM_AdminCheckDuplicates", new ZPackage());
            other.Rpc.Invoke("OM_AdminRemoveDuplicates", new ZPackage());
            // The admin's own request is answered after the others were handled.
            admin.Rpc.Invoke("OM_AdminCheckDuplicates", new ZPackage());
            Assert.True(_game.FramesUntil(() => Replies(admin).Count > 0, admin, other));
            // Extra frames give any late reply or broadcast to the non-admin time to arrive before
            // the checks.
            _game.Frames(5, admin, other);

            // The store, the abbreviation and the icon all show none of the refused requests took
            // effect.
            Assert.Empty(other.Received["OM_ServerAdminReply"]);
            Assert.Empty(other.Received["OM_ServerRemovePin"]);
            Assert.Equal("Cq", Stored(P1).Name);
            Assert.NotNull(Stored(near));
            Assert.Equal("Cq", AutoPinConfig.GetAbbreviation("CmdCopper"));
            Assert.Equal("CopperOre", ObjectCatalog.Load().Single(e => e.Keyword == "CmdCopper").Icon);
        }
    }
}
