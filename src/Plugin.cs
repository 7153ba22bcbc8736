using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace OneMapToRuleThemAll
{
    /// <summary>
    /// The plug-in the loader starts. Awake makes the start-up calls nothing else makes: migrations,
    /// every config binding, the prefab-capture indexes, the catalog file, the stutter monitor and
    /// the Harmony patches. The mod's RPCs are registered per connection in ZNet.OnNewConnection.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "OneMapToRuleThemAll";
        public const string PluginName = "One Map To Rule Them All";
        public const string PluginVersion = "2.8.3";

        private const string ClientSection = "Client";

        private void Awake()
        {
            ModSettings.Log = Logger;

            // Files first: the migrations rewrite the .cfg and the mod folder before anything binds.
            ConfigMigration.MigrateFilesToSubfolder();
            ConfigMigration.MigrateIfNeeded(Config);
            ConfigMigration.MigrateCustomPrefabsToCatalog();

            BindClientEntries(Config);
            ServerGlobalConfig.BindServerEntries(Config);
            StutterMonitor.BindServerEntries(Config);
            AutoPinConfig.BindClientEntries(Config);
            RadarConfig.BindClientEntry(Config);
            MinimapScale.BindClientEntries(Config);
            MinimapPinTextCase.BindClientEntry(Config);

            // The vanilla keyword set is taken from the hardcoded model before any catalog adds to it.
            CustomPrefabScanner.CaptureVanillaBaseline();
            ObjectCatalog.EnsureCatalogFile();
            ObjectCatalog.BackfillMissingRows();
            ObjectCatalog.BackfillCommentedRows();
            WorldObjectConfig.ApplyCatalogKeywords();
            AutoPinConfig.LoadAbbreviationsFromCatalog();
            RadarIconLoader.RegisterCatalogIcons();
            CatalogConfig.Bind(Config);

            ServerGlobalConfig.WireEvents(Config);
            RadarConfig.WireEvents(Config);

            ModPrefabIndex.Capturing = true;
            ModPrefabIndex.IndexPluginLocations();
            ModPrefabIndex.IndexPluginVersions();

            StutterMonitor.Install();
            ResilientPatcher.ApplyAll(new Harmony(PluginGuid), Assembly.GetExecutingAssembly(), Logger);
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        private static void BindClientEntries(ConfigFile config)
        {
            ModSettings.ClientResetToDefaults = config.Bind(ClientSection, "ResetToDefaults", false,
                "Set to true to reset every client setting to its default value. Resets itself to false.");
            ModSettings.ClientResetToDefaults.SettingChanged += (_, __) =>
            {
                if (!ModSettings.ClientResetToDefaults.Value) return;
                foreach (var def in config.Keys)
                    if (def.Section.StartsWith(ClientSection, StringComparison.Ordinal) && def.Key != "ResetToDefaults")
                        config[def].BoxedValue = config[def].DefaultValue;
                ModSettings.ClientResetToDefaults.Value = false;
            };
            ModSettings.ShowOtherPlayerPins = config.Bind(ClientSection, "ShowOtherPlayerPins", true,
                "Show the pins other players placed on the shared map.");
            ModSettings.ShowOtherPlayerPins.SettingChanged += (_, __) => ConfigApplyScheduler.Request(ConfigApplyScheduler.Work.AppendPins);
            ModSettings.ClientDiscoveryEnabled = config.Bind(ClientSection, "ClientDiscoveryEnabled", true,
                "Place automatic discovery pins near this player (when the server allows them).");
            ModSettings.ClientRadarEnabled = config.Bind(ClientSection, "ClientRadarEnabled", true,
                "Show radar pins for nearby objects and creatures (when the server allows them).");
            ModSettings.ClientDiscoveryEnabled.SettingChanged += (_, __) => ConfigApplyScheduler.Request(ConfigApplyScheduler.Work.ReScan);
            ModSettings.ClientRadarEnabled.SettingChanged += (_, __) => ConfigApplyScheduler.Request(ConfigApplyScheduler.Work.ReScan);
            ModSettings.ExploreFlushInterval = config.Bind(ClientSection, "ExploreFlushInterval", 1f,
                "Seconds between sends of newly explored map cells.");
            ModSettings.UpdateThrottleInterval = config.Bind(ClientSection, "UpdateThrottleInterval", 0.25f,
                "Seconds between proximity checks of each tracked object.");
            ModSettings.DiscoveryIconInterval = config.Bind(ClientSection, "DiscoveryIconInterval", 0.05f,
                "Seconds between re-applications of discovery pin icons.");
            ModSettings.QuantityRecountInterval = config.Bind(ClientSection, "QuantityRecountInterval", 10f,
                "Seconds between recounts of the objects a discovery pin stands for.");
            ModSettings.IconPrewarmBudget = config.Bind(ClientSection, "IconPrewarmBudget", 3f,
                "Seconds of rendering spent on missing object icons ahead of time after a world loads.");
            ModSettings.IconPrewarmSettleSeconds = config.Bind(ClientSection, "IconPrewarmSettleSeconds", 20f,
                "Seconds after a world loads over which the passes that render missing object icons are spread.");
            ModSettings.IconPrewarmAttempts = config.Bind(ClientSection, "IconPrewarmAttempts", 5,
                "How many passes render missing object icons ahead of time.");
            ModSettings.ActiveExploreFlushInterval = ModSettings.ExploreFlushInterval.Value;
            ModSettings.ActiveUpdateThrottleInterval = ModSettings.UpdateThrottleInterval.Value;
            ModSettings.ActiveDiscoveryIconInterval = ModSettings.DiscoveryIconInterval.Value;
            ModSettings.ActiveQuantityRecountInterval = ModSettings.QuantityRecountInterval.Value;
        }

        // Every mod RPC is registered on each new connection: the client-to-server ones on the
        // server, the server-to-client ones on a client. VersionGate registers its own.
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class RegisterRpcsPatch
        {
            private static void Postfix(ZNetPeer peer, ZNet __instance)
            {
                if (peer == null || peer.m_rpc == null || __instance == null) return;
                ZRpc rpc = peer.m_rpc;
                if (__instance.IsServer())
                {
                    rpc.Register<ZPackage>("OM_ClientAddPin", MapPinSynchronizer.OnClientAddPin);
                    rpc.Register<ZPackage>("OM_ClientRemovePin", MapPinSynchronizer.OnClientRemovePin);
                    rpc.Register<ZPackage>("OM_ClientCheckPin", MapPinSynchronizer.OnClientCheckPin);
                    rpc.Register<ZPackage>("OM_ClientRelabelPin", MapPinSynchronizer.OnClientRelabelPin);
                    rpc.Register<ZPackage>("OM_ClientRequestInitialMap", ExplorationSynchronizer.OnClientRequestInitialMap);
                    rpc.Register<ZPackage>("OM_ClientInitialMap", ExplorationSynchronizer.OnClientInitialMap);
                    rpc.Register<ZPackage>("OM_ClientExploreBatch", ExplorationSynchronizer.OnClientExploreBatch);
                    rpc.Register<ZPackage>(ServerGlobalConfig.MsgAdminApply, ServerGlobalConfig.OnAdminApplyConfig);
                    rpc.Register<ZPackage>("OM_AdminClearPins", AdminCommands.OnAdminClearPins);
                    rpc.Register<ZPackage>("OM_AdminReloadCatalog", AdminCommands.OnAdminReloadCatalog);
                    rpc.Register<ZPackage>("OM_AdminSetAbbr", AdminCommands.OnAdminSetAbbr);
                    rpc.Register<ZPackage>("OM_AdminSetIcon", AdminCommands.OnAdminSetIcon);
                    rpc.Register<ZPackage>("OM_AdminPinCounts", AdminCommands.OnAdminPinCounts);
                    rpc.Register<ZPackage>("OM_AdminCheckDuplicates", AdminCommands.OnAdminCheckDuplicates);
                    rpc.Register<ZPackage>("OM_AdminRemoveDuplicates", AdminCommands.OnAdminRemoveDuplicates);
                }
                else
                {
                    rpc.Register<ZPackage>("OM_ServerAddPin", MapPinSynchronizer.OnServerAddPin);
                    rpc.Register<ZPackage>("OM_ServerRemovePin", MapPinSynchronizer.OnServerRemovePin);
                    rpc.Register<ZPackage>("OM_ServerCheckPin", MapPinSynchronizer.OnServerCheckPin);
                    rpc.Register<ZPackage>("OM_ServerInitialPinsChunk", MapPinSynchronizer.OnServerInitialPinsChunk);
                    rpc.Register<ZPackage>("OM_ServerRelabelPin", MapPinSynchronizer.OnServerRelabelPin);
                    rpc.Register<ZPackage>("OM_ServerMapInitial", ExplorationSynchronizer.OnServerMapInitial);
                    rpc.Register<ZPackage>("OM_ServerMapData", ExplorationSynchronizer.OnServerMapData);
                    rpc.Register<ZPackage>("OM_ServerAdminReply", AdminCommands.OnServerAdminReply);
                    rpc.Register<ZPackage>("OM_ServerSetIcon", AdminCommands.OnServerSetIcon);
                    rpc.Register<ZPackage>(ServerGlobalConfig.MsgMap, ServerGlobalConfig.OnMapConfig);
                    rpc.Register<ZPackage>(ServerGlobalConfig.MsgDiscovery, ServerGlobalConfig.OnDiscoveryConfig);
                    rpc.Register<ZPackage>(ServerGlobalConfig.MsgRadar, ServerGlobalConfig.OnRadarConfig);
                    rpc.Register<bool>(ServerGlobalConfig.MsgAdminStatus, ServerGlobalConfig.OnAdminStatus);
                }
                ModSettings.Log?.LogInfo($"[OneMap] {(__instance.IsServer() ? "client-to-server" : "server-to-client")} RPCs registered on the new connection.");
            }
        }
    }
}
