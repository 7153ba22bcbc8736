/*
 * Integration tests, run inside the game process that GameFixture hosts, for settings the server
 * imposes on everyone: an admin's edit being applied and pushed, a client taking on pushed values
 * and giving them back, the mod-version gate, the connect screen's error text and forced position
 * visibility. Join and the two snapshot helpers build and read the same wire formats the mod uses.
 * Each test changes global static config or files and puts them back in a finally block before
 * calling Settle. The "game" collection keeps these tests from running in parallel with others
 * sharing the fixture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace OneMapToRuleThemAll.Tests
{
    // The server's settings for everyone: the pushes, the admin check and apply, the client's lock and
    // restore, the version handshake and forced visibility.
    [Collection("game")]
    public class SettingsTests
    {
        private readonly GameFixture _game;
        public SettingsTests(GameFixture game) { _game = game; }

        /// <summary>A modded client's handshake as GameFixture.Connect makes it, also recording each OM_AdminStatus (a bool).</summary>
        private TestPeer Join(string name, List<bool> adminStatus, params string[] listen)
        {
            // Opens a real ZRpc connection over loopback to the port the fixture's server listens
            // on.
            var peer = new TestPeer(new ZRpc(ZSocket.Connect("127.0.0.1", _game.Port)));
            peer.Listen(listen);
            // Handlers are registered before any Invoke, so replies that arrive during later
            // frames always find a handler.
            peer.Rpc.Register<bool>(ServerGlobalConfig.MsgAdminStatus, (rpc, isAdmin) => adminStatus.Add(isAdmin));
            peer.Rpc.Register<ZPackage>("PeerInfo", (rpc, pkg) => peer.Ready = true);
            // The mod version is announced before PeerInfo; the version test shows that any other
            // string, or none, is refused.
            peer.Rpc.Invoke("OM_Version", "2.8.3");
            var info = new ZPackage();
            // PeerInfo fields are written in a fixed order: game version, ticks, name, position,
            // then a bool.
            info.Write(ZNet.c_gameVersion);
            info.Write(DateTime.Now.Ticks);
            info.Write(name);
            info.Write(Vector3.zero);
            info.Write(true);
            peer.Rpc.Invoke("PeerInfo", info);
            // Join counts as finished only once the server has sent an admin status, so the
            // caller's list already holds an entry.
            Assert.True(_game.FramesUntil(() => adminStatus.Count > 0, peer));
            return peer;
        }

        /// <summary>An admin snapshot holding only CreatureRadar (missing keys keep their value), with empty perm lists.</summary>
        private static ZPackage CreatureRadarSnapshot(float radius)
        {
            var pkg = new ZPackage();
            new ConfigCodec.ConfigBundle(1).Put("CreatureRadar", radius).WriteTo(pkg);
            ConfigCodec.WriteRecords(pkg, 1, new List<int>(), (p, i) => { });
            ConfigCodec.WriteRecords(pkg, 1, new List<int>(), (p, i) => { });
            // Rewinds the package so the server reads the bundle from the start and not from the
            // write position.
            pkg.SetPos(0);
            return pkg;
        }

        private static float CreatureRadarIn(ZPackage radarConfig)
        {
            // Rewinds on every call, because the same received package is read repeatedly by
            // Exists and the asserts. A bundle without the key yields -1, which never matches 7 or
            // 42.
            radarConfig.SetPos(0);
            return ConfigCodec.ConfigBundle.ReadFrom(radarConfig).GetFloat("CreatureRadar", -1f);
        }

        [Fact]
        public void AnAdminsEditIsAppliedOnTheServerAndPushedToEveryone_ANonAdminsIsIgnored()
        {
            string adminList = Path.Combine(_game.Root, "adminlist.txt");
            // The list's original text is saved so the finally block can restore it exactly.
            string listBefore = File.ReadAllText(adminList);
            float before = ServerGlobalConfig.CreatureRadar.Value;
            // The appended name makes the next Join with "SetAdmin" an admin; the other peer is
            // not on the list.
            File.AppendAllText(adminList, "SetAdmin\n");
            var adminStatus = new List<bool>();
            var otherStatus = new List<bool>();
            try
            {
                using TestPeer admin = Join("SetAdmin", adminStatus, ServerGlobalConfig.MsgRadar);
                using TestPeer other = Join("SetOther", otherStatus, ServerGlobalConfig.MsgRadar);
                Assert.Equal(new[] { true }, adminStatus);
                Assert.Equal(new[] { false }, otherStatus);
                // A radar push arrives on joining and carries the server's current value, before
                // anything has been applied.
                Assert.True(_game.FramesUntil(() => other.Received[ServerGlobalConfig.MsgRadar].Count > 0, admin, other));
                Assert.Equal(before, CreatureRadarIn(other.Received[ServerGlobalConfig.MsgRadar][0]));

                other.Rpc.Invoke(ServerGlobalConfig.MsgAdminApply, CreatureRadarSnapshot(7f));
                _game.Frames(20, admin, other);
                Assert.Equal(before, ServerGlobalConfig.CreatureRadar.Value);

                // An admin's apply with 42 is pushed to every peer, including the admin who sent
                // it, and both the config entry and the active value change.
                admin.Rpc.Invoke(ServerGlobalConfig.MsgAdminApply, CreatureRadarSnapshot(42f));
                Assert.True(_game.FramesUntil(() => other.Received[ServerGlobalConfig.MsgRadar].Exists(p => CreatureRadarIn(p) == 42f)
                                                    && admin.Received[ServerGlobalConfig.MsgRadar].Exists(p => CreatureRadarIn(p) == 42f), admin, other));
                Assert.Equal(42f, ServerGlobalConfig.CreatureRadar.Value);
                Assert.Equal(42f, ServerGlobalConfig.ActiveCreatureRadar);
                Assert.DoesNotContain(other.Received[ServerGlobalConfig.MsgRadar], p => CreatureRadarIn(p) == 7f);
            }
            finally
            {
                File.WriteAllText(adminList, listBefore);
                ServerGlobalConfig.CreatureRadar.Value = before;
                _game.Settle();
            }
        }

        [Fact]
        public void AClientRunsOnThePushedValues_IsLockedAsANonAdmin_AndGetsItsOwnValuesBackOnLeaving()
        {
            // Gets the plugin's BepInEx ConfigFile so per-species entries can be set through
            // ConfigEntryBase.BoxedValue.
            ConfigFile config = BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.PluginGuid].Instance.Config;
            ConfigEntryBase copperAutoPin = config[new ConfigDefinition("Server.Ore", "_Vanilla.Copper.AutoPin")];
            ConfigEntryBase boarRadar = config[new ConfigDefinition("Server.Creatures", "_Vanilla.Boar.Radar")];
            // The server's values, packed as the host sends them; then the host's own come back.
            ServerGlobalConfig.AdminDeletePlayerPins.Value = true;
            ServerGlobalConfig.Density.Value = PinDensity.MostPins;
            ServerGlobalConfig.PickableAutoPin.Value = AutoPinDistance.Farthest;
            ServerGlobalConfig.CreatureRadar.Value = 120f;
            copperAutoPin.BoxedValue = false;
            boarRadar.BoxedValue = false;
            // Each Pack call captures the values at this moment; the host's values are then
            // changed, so every later assert can tell server values from local ones.
            ZPackage map = ServerGlobalConfig.PackMapConfig();
            ZPackage discovery = ServerGlobalConfig.PackDiscoveryConfig();
            ZPackage radar = ServerGlobalConfig.PackRadarConfig();
            ServerGlobalConfig.AdminDeletePlayerPins.Value = false;
            ServerGlobalConfig.Density.Value = PinDensity.FewestPins;
            ServerGlobalConfig.PickableAutoPin.Value = AutoPinDistance.Closer;
            ServerGlobalConfig.CreatureRadar.Value = 75f;
            copperAutoPin.BoxedValue = true;
            boarRadar.BoxedValue = true;

            // This process plays a client while the pushes arrive: no frames run meanwhile.
            Traverse isServer = Traverse.Create(ZNet.instance).Field("m_isServer");
            // m_isServer is private, so it is set through reflection; the finally block sets it
            // back first.
            isServer.SetValue(false);
            try
            {
                // The handlers are called directly with a null rpc and the packed packages, and no
                // frames run in between.
                ServerGlobalConfig.OnMapConfig(null, map);
                ServerGlobalConfig.OnDiscoveryConfig(null, discovery);
                ServerGlobalConfig.OnRadarConfig(null, radar);
                ServerGlobalConfig.OnAdminStatus(null, false);

                Assert.True(ServerGlobalConfig.UsingServerConfig);
                // Pushed values overwrite the config entries' Value as well as the Active values
                // derived from them.
                Assert.True(ServerGlobalConfig.ActiveAdminDeletePlayerPins && ServerGlobalConfig.AdminDeletePlayerPins.Value);
                Assert.Equal(PinDensity.MostPins, ServerGlobalConfig.Density.Value);
                Assert.Equal(AutoPinDistance.Farthest, ServerGlobalConfig.PickableAutoPin.Value);
                Assert.Equal(AutoPinConfig.MetresFor(AutoPinDistance.Farthest), ServerGlobalConfig.ActivePickableAutoPin);
                Assert.Equal(120f, ServerGlobalConfig.ActiveCreatureRadar);
                Assert.False(CatalogConfig.ServerAllowsAutoPin("Copper"));
                Assert.False(CatalogConfig.EffectiveRadar("Boar", true));
                Assert.True(ServerConfigLock.ServerAttr.ReadOnly);
                Assert.True(((ConfigurationManagerAttributes)copperAutoPin.Description.Tags[0]).ReadOnly);

                ServerGlobalConfig.ResetToLocalConfig();

                Assert.False(ServerGlobalConfig.UsingServerConfig);
                Assert.False(ServerGlobalConfig.AdminDeletePlayerPins.Value || ServerGlobalConfig.ActiveAdminDeletePlayerPins);
                Assert.Equal(PinDensity.FewestPins, ServerGlobalConfig.ActivePinDensity);
                Assert.Equal(75f, ServerGlobalConfig.CreatureRadar.Value);
                Assert.Equal(75f, ServerGlobalConfig.ActiveCreatureRadar);
                Assert.True(CatalogConfig.ServerAllowsAutoPin("Copper"));
                Assert.True(CatalogConfig.EffectiveRadar("Boar", true));
                Assert.False(ServerConfigLock.ServerAttr.ReadOnly);
                Assert.False(((ConfigurationManagerAttributes)copperAutoPin.Description.Tags[0]).ReadOnly);
            }
            finally
            {
                isServer.SetValue(true);
                ModSettings.LocalPlayerIsAdmin = false;
                if (ServerGlobalConfig.UsingServerConfig) ServerGlobalConfig.ResetToLocalConfig();
                _game.Settle();
            }
        }

        [Fact]
        public void APeerWithAnotherModVersionOrNoModIsRefusedWithTheVersionError_AndGetsNoSettings()
        {
            using TestPeer old = _game.Connect("SetOld", "2.8.2", ServerGlobalConfig.MsgMap);
            using TestPeer vanilla = _game.Connect("SetVanilla", null, ServerGlobalConfig.MsgMap);
            // Ten frames are enough for the server to answer both handshakes.
            _game.Frames(10, old, vanilla);

            // The peer with the older version and the unmodded one must each be refused with
            // ErrorVersion, never become Ready, and get no map push.
            foreach (TestPeer peer in new[] { old, vanilla })
            {
                Assert.False(peer.Ready);
                Assert.Equal((int)ZNet.ConnectionStatus.ErrorVersion, peer.Error);
                Assert.Empty(peer.Received[ServerGlobalConfig.MsgMap]);
            }
        }

        [Fact]
        public void TheConnectScreenExplainsAServerOfAnotherModVersion_OtherErrorsKeepTheGamesText()
        {
            // A bare FejdStartup component is enough to call ShowConnectError; its object is
            // destroyed in the finally block.
            var screen = new GameObject("SettingsTestsStartup").AddComponent<FejdStartup>();
            // The handler is private, so it is found through AccessTools and invoked as a static
            // method with a null rpc.
            var receiveServerVersion = AccessTools.Method(typeof(VersionGate), "OnClientReceiveServerVersion");
            string Text() => Traverse.Create(screen).Field("m_connectionFailedError").Property("text").GetValue<string>();
            try
            {
                // A server version equal to the client's (2.8.3) leaves the game's own text
                // unchanged.
                receiveServerVersion.Invoke(null, new object[] { null, "2.8.3" });
                screen.ShowConnectError(ZNet.ConnectionStatus.ErrorVersion);
                Assert.Equal("Incompatible version", Text());

                // A different server version (2.9.0) replaces the text with a message naming both
                // versions.
                receiveServerVersion.Invoke(null, new object[] { null, "2.9.0" });
                screen.ShowConnectError(ZNet.ConnectionStatus.ErrorVersion);
                Assert.Contains("version mismatch", Text());
                Assert.Contains("requires 2.9.0", Text());
                Assert.Contains("you have 2.8.3", Text());

                // Other errors keep the game's text even while a version mismatch is still
                // recorded.
                screen.ShowConnectError(ZNet.ConnectionStatus.ErrorDisconnected);
                Assert.Equal("Disconnected from the server", Text());
            }
            finally
            {
                // These statics are set by the version handler, so they are cleared to keep later
                // tests unaffected.
                VersionGate.VersionMismatch = false;
                VersionGate.ExpectedServerVersion = null;
                UnityEngine.Object.Destroy(screen.gameObject);
            }
        }

        [Fact]
        public void ForcedVisibilityKeepsThePositionPublicAndTheMapToggleLocked_OffLeavesTheChoice()
        {
            using TestPeer other = _game.Connect("SetVis", "2.8.3", "PlayerList");
            // Where the server last told the other player the host is, if it told it at all.
            Vector3? HostSeenAt()
            {
                // With no list received, list is null, the count becomes 0 and the method returns
                // null.
                ZPackage list = other.Received["PlayerList"].LastOrDefault();
                list?.SetPos(0);
                // Each entry is read in order as a long, a name and a position; only the name and
                // position are used.
                for (int i = 0, n = list?.ReadInt() ?? 0; i < n; i++)
                {
                    list.ReadLong();
                    string name = list.ReadString();
                    Vector3 pos = list.ReadVector3();
                    if (name == "Host") return pos;
                }
                return null;
            }
            Toggle toggle = Traverse.Create(Minimap.instance).Field("m_publicPosition").GetValue<Toggle>();
            // While visibility is forced, the map toggle is on and cannot be changed.
            Assert.True(toggle.isOn);
            Assert.False(toggle.interactable);
            // A request to hide the position is ignored while visibility is forced.
            ZNet.instance.SetPublicReferencePosition(false);
            Assert.True(ZNet.instance.IsReferencePositionPublic());
            Vector3 at = Player.m_localPlayer.transform.position;
            // Clearing first means only lists sent after this point are counted.
            other.Received["PlayerList"].Clear();
            // The host must show up at its current spot, within 0.01 on the XZ plane.
            Assert.True(_game.FramesUntil(() => HostSeenAt() is Vector3 seen && Utils.DistanceXZ(seen, at) < 0.01f, other));

            ServerGlobalConfig.ForcePlayerVisibility.Value = false;
            try
            {
                // With forcing off, the same request to hide is honoured.
                ZNet.instance.SetPublicReferencePosition(false);
                Assert.False(ZNet.instance.IsReferencePositionPublic());
                other.Received["PlayerList"].Clear();
                // Count > 0 requires a fresh list to arrive, so the host's absence comes from that
                // list and not from having no list at all.
                Assert.True(_game.FramesUntil(() => other.Received["PlayerList"].Count > 0 && HostSeenAt() == null, other));
            }
            finally
            {
                // Forcing is restored before making the position public again, so the fixture is
                // left as the other tests expect.
                ServerGlobalConfig.ForcePlayerVisibility.Value = true;
                ZNet.instance.SetPublicReferencePosition(true);
                _game.Settle();
            }
        }
    }
}
