/*
 * Holds the mod's server-wide settings. It binds them as BepInEx entries in "Server." sections,
 * copies them into the static Active* fields that the rest of the mod reads, and carries them
 * between host and clients as named RPC packages. On the host, Reload and ApplyLiveServerEdit fill
 * Active* from the entries and send three packages (map, discovery, radar) to every ready peer. A
 * client's On*Config handlers fill Active* from those packages, set UsingServerConfig, and mirror
 * the values into its own entries after a one-time backup. An admin client's edits travel the
 * other way as a single snapshot that OnAdminApplyConfig writes into the host's entries, and
 * ServerConfigLock.Applying stops these programmatic writes from re-entering the live-edit path.
 * BindServerEntries must run before WireEvents, because WireEvents ends with a Reload that reads
 * every entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OneMapToRuleThemAll
{
    public static class ServerGlobalConfig
    {
        /// <summary>
        /// Both section names must keep the "Server." prefix: the reset handler and the file-level
        /// SettingChanged handler act only on sections that start with it.
        /// </summary>
        private const string GlobalSection = "Server._Global";
        private const string RadiusSection = "Server._Radius";

        /// <summary>
        /// The entries hold the values stored in the config file. On a client that has received
        /// server packages, they are overwritten with the server's values through WriteThrough.
        /// </summary>
        public static ConfigEntry<bool> SharedMap;
        public static ConfigEntry<bool> AutoPin;
        public static ConfigEntry<PinDensity> Density;
        public static ConfigEntry<bool> Radar;
        public static ConfigEntry<bool> AdminDeletePlayerPins;
        public static ConfigEntry<bool> RemoveMinedOutPins;
        public static ConfigEntry<bool> AutoPinPrevention;
        public static ConfigEntry<bool> RadarPrevention;
        public static ConfigEntry<bool> ForcePlayerVisibility;
        public static ConfigEntry<float> CreatureRadar;
        public static ConfigEntry<AutoPinDistance> LocationAutoPin;
        public static ConfigEntry<float> LocationRadar;
        public static ConfigEntry<AutoPinDistance> OreAutoPin;
        public static ConfigEntry<float> OreRadar;
        public static ConfigEntry<AutoPinDistance> PickableAutoPin;
        public static ConfigEntry<float> PickableRadar;
        public static ConfigEntry<float> AutoPinPreventionRadius;
        public static ConfigEntry<float> RadarPreventionRadius;

        // Active* auto-pin radii are stored in metres (resolved from the enum
        // level on read).
        public static bool ActiveSharedMap, ActiveAutoPin, ActiveRadar;
        public static bool ActiveAdminDeletePlayerPins, ActiveRemoveMinedOutPins;
        public static bool ActiveAutoPinPrevention, ActiveRadarPrevention;
        public static bool ActiveForcePlayerVisibility;
        /// <summary>
        /// This field keeps its FewestPins start value until the first ApplyActiveValues or
        /// OnDiscoveryConfig assigns it.
        /// </summary>
        public static PinDensity ActivePinDensity = PinDensity.FewestPins;
        public static float ActiveCreatureRadar;
        public static float ActiveLocationAutoPin, ActiveLocationRadar;
        public static float ActiveOreAutoPin, ActiveOreRadar;
        public static float ActivePickableAutoPin, ActivePickableRadar;
        public static float ActiveAutoPinPreventionRadius, ActiveRadarPreventionRadius;

        /// <summary>
        /// Only a non-host sets this to true, on its first incoming config package. While it is
        /// true, ApplyActiveValues leaves the Active* fields as the server sent them, and
        /// ResetToLocalConfig clears it.
        /// </summary>
        public static bool UsingServerConfig = false;

        /// <summary>
        /// These are the RPC names used with rpc.Invoke here, and the receiving side must register
        /// its handlers under the same strings.
        /// </summary>
        public const string MsgMap = "OM_MapConfig";
        public const string MsgDiscovery = "OM_DiscoveryConfig";
        public const string MsgRadar = "OM_RadarConfig";
        public const string MsgAdminStatus = "OM_AdminStatus";
        public const string MsgAdminApply = "OM_AdminApplyConfig";

        /// <summary>
        /// Binds every server entry in display order, carries over a legacy creature-radar value,
        /// then repairs enum entries that hold undefined numbers.
        /// </summary>
        public static void BindServerEntries(ConfigFile config)
        {
            ModSettings.ResetToDefaults = config.Bind(
                GlobalSection, "1. ResetToDefaults", false,
                ServerConfigLock.Desc("Set to true to reset ALL server settings to their default values. Resets itself to false automatically."));
            // The handler runs on every change to the reset flag, including the change back to
            // false at the end, so it checks the value first.
            ModSettings.ResetToDefaults.SettingChanged += (_, __) =>
            {
                if (!ModSettings.ResetToDefaults.Value) return;
                // Applying makes the file-level handler in WireEvents skip each per-entry change,
                // so the loop does not start a live apply for every key.
                ServerConfigLock.Applying = true;
                bool suspended = config.SaveOnConfigSet;
                // Turning off SaveOnConfigSet means the file is written once after the loop
                // instead of once per reset entry.
                config.SaveOnConfigSet = false;
                try
                {
                    foreach (var def in config.Keys)
                    {
                        // The reset key itself is skipped, so writing its default cannot re-enter
                        // this handler in the middle of the loop.
                        if (def.Section.StartsWith("Server.", StringComparison.Ordinal)
                            && def.Key != "1. ResetToDefaults")
                            config[def].BoxedValue = config[def].DefaultValue;
                    }
                }
                finally { config.SaveOnConfigSet = suspended; ServerConfigLock.Applying = false; }
                // This write happens after Applying is cleared, and the early return above makes
                // the handler ignore it.
                ModSettings.ResetToDefaults.Value = false;
                // The file is saved only if saving was on before, so a caller that had turned
                // saving off keeps that choice.
                if (suspended) config.Save();
                ApplyLiveServerEdit();
            };
            SharedMap = config.Bind(
                GlobalSection, "2. SharedMap", true,
                ServerConfigLock.Desc("Master switch for the Shared Map Exploration feature (fog-of-war + player-pin sync). When false, each client runs map state local-only."));
            AutoPin = config.Bind(
                GlobalSection, "3. AutoPin", true,
                ServerConfigLock.Desc("Master switch for the automatic discovery-pin system."));
            Density = config.Bind(
                GlobalSection, "4. PinDensity", PinDensity.FewestPins,
                ServerConfigLock.Desc("Map clutter: how aggressively nearby same-type objects merge into a single counted pin. MostPins merges least (pickable 8m), FewestPins merges most (32m); ModeratePins is 24m. Independent of the AutoPin detection distances — raising those no longer widens clustering. The 32m top end is deliberate: it keeps every distance/density combination inside the range where object counts can actually be measured, so a pin's count never goes stale."));
            Radar = config.Bind(
                GlobalSection, "5. Radar", true,
                ServerConfigLock.Desc("Master switch for the radar system. Radar pins are transient and client-only."));
            AdminDeletePlayerPins = config.Bind(
                GlobalSection, "6. AdminDeletePlayerPins", false,
                ServerConfigLock.Desc("When true, server admins may right-click-delete ANY player's map pin, not just their own. When false (default), admins can only delete their own player pins (and auto-discovery pins, which are always admin-managed)."));
            AutoPinPrevention = config.Bind(
                GlobalSection, "7. AutoPinPrevention", true,
                ServerConfigLock.Desc("When true, no auto-discovery pins are placed within AutoPinPreventionRadius of any player's '@' prevention pin. A prevention pin is a player pin whose name starts with '@'. Keeps a base area free of clutter."));
            RadarPrevention = config.Bind(
                GlobalSection, "8. RadarPrevention", true,
                ServerConfigLock.Desc("When true, radar pins are not displayed within RadarPreventionRadius of any player's '@' prevention pin."));
            ForcePlayerVisibility = config.Bind(
                GlobalSection, "9. ForcePlayerVisibility", true,
                ServerConfigLock.Desc("When true (default), every player's map position is shared with everyone and cannot be turned off, so all players are always visible on the map."));
            RemoveMinedOutPins = config.Bind(
                GlobalSection, "10. RemoveMinedOutPins", true,
                ServerConfigLock.Desc("When true (default), a pin is deleted for everyone once the object it marks is gone for good, instead of only being crossed off. Applies to things that never come back: mineable deposits — tin, copper, obsidian, silver and the Mistlands remains — and FELLED TREES, since a chopped tree does not regrow. Berry bushes and other pickables do regrow, so they are only ever crossed off. Deletion is authorised by the SERVER checking its own world data for anything remaining near the pin, not by trusting the player's client, so it is safe for non-admin players to mine a deposit out or clear a grove and have the pin disappear. If the server still sees one there it refuses, and the pin is crossed off instead. Turn this OFF to keep every pin on the map permanently, crossed off rather than removed.", -1));

            CreatureRadar = config.Bind(
                RadiusSection, "1. CreatureRadar", 75f,
                ServerConfigLock.Desc("How close (m) the player must be to a creature for its radar pin to appear. Max 150."));
            // The migration has to follow the CreatureRadar bind because it writes
            // CreatureRadar.Value.
            MigrateLegacyCreatureRadar(config);
            LocationAutoPin = config.Bind(
                RadiusSection, "2. LocationAutoPin", AutoPinDistance.Midrange,
                ServerConfigLock.Desc("How close the player must approach a location to trigger a permanent discovery pin. Closest=6m, Closer=12m, Midrange=20m, Farther=40m, Farthest=64m. Locations are large, so this defaults higher than ore/pickable. 64m is the top value on purpose: objects only exist once their zone streams in (~128m), so a larger radius would pin them the instant they load rather than when you approach."));
            LocationRadar = config.Bind(
                RadiusSection, "3. LocationRadar", 75f,
                ServerConfigLock.Desc("How close (m) the player must be to a location for its radar pin to appear. Max 150."));
            OreAutoPin = config.Bind(
                RadiusSection, "4. OreAutoPin", AutoPinDistance.Closer,
                ServerConfigLock.Desc("How close the player must approach an ore deposit to trigger a permanent discovery pin. Closest=6m, Closer=12m, Midrange=20m, Farther=40m, Farthest=64m."));
            OreRadar = config.Bind(
                RadiusSection, "5. OreRadar", 75f,
                ServerConfigLock.Desc("How close (m) the player must be to an ore deposit for its radar pin to appear. Max 150."));
            PickableAutoPin = config.Bind(
                RadiusSection, "6. PickableAutoPin", AutoPinDistance.Closer,
                ServerConfigLock.Desc("How close the player must approach a pickable to trigger a permanent discovery pin. Closest=6m, Closer=12m, Midrange=20m, Farther=40m, Farthest=64m."));
            PickableRadar = config.Bind(
                RadiusSection, "7. PickableRadar", 75f,
                ServerConfigLock.Desc("How close (m) the player must be to a pickable for its radar pin to appear. Max 150."));
            AutoPinPreventionRadius = config.Bind(
                RadiusSection, "8. AutoPinPreventionRadius", 50f,
                ServerConfigLock.Desc("Radius (m) around a player's '@' prevention pin within which auto-discovery pins are suppressed (when AutoPinPrevention is on). Max 150."));
            RadarPreventionRadius = config.Bind(
                RadiusSection, "9. RadarPreventionRadius", 50f,
                ServerConfigLock.Desc("Radius (m) around a player's '@' prevention pin within which radar pins are suppressed (when RadarPrevention is on). Max 150."));

            // A hand-edited config file can carry any integer for an enum
            // entry; snap undefined values back to the declared default.
            NormalizeEnum(Density);
            // Pre-2.1.0 the AutoPinDistance entries were integers meaning a
            // radius in metres, so a legacy value is not a named level.
            NormalizeEnum(LocationAutoPin);
            NormalizeEnum(OreAutoPin);
            NormalizeEnum(PickableAutoPin);
        }

        /// <summary>
        /// Leaves the entry as it is when it is null or holds a defined enum value. Otherwise it
        /// logs the raw integer and writes the entry's declared default, which BepInEx then
        /// persists like any other set.
        /// </summary>
        private static void NormalizeEnum<T>(ConfigEntry<T> entry) where T : struct
        {
            if (entry == null || Enum.IsDefined(typeof(T), entry.Value)) return;
            T fallback = (T)entry.DefaultValue;
            ModSettings.Log?.LogWarning(
                $"[Config] '{entry.Definition.Key}' held a legacy numeric value ({Convert.ToInt32(entry.Value)}); " +
                $"reset to '{fallback}'. Pre-2.1.0 numeric detection radii and cluster multipliers no " +
                "longer apply — choose a level from the dropdown.");
            entry.Value = fallback;
        }
        /// <summary>
        /// Turns an integer from a package into an enum value, or returns the fallback when the
        /// integer matches no declared member. Both incoming config handlers and the admin apply
        /// path use it, so a bad ordinal never reaches an entry.
        /// </summary>
        private static T DefinedOr<T>(int ordinal, T fallback) where T : struct
        {
            if (!Enum.IsDefined(typeof(T), ordinal)) return fallback;
            return (T)Enum.ToObject(typeof(T), ordinal);
        }

        /// <summary>
        /// Scans the raw config file for the first line that starts with the older key. It
        /// remembers the last section header it has seen, so the old key can be bound in its own
        /// section before it is removed.
        /// </summary>
        private static void MigrateLegacyCreatureRadar(ConfigFile config)
        {
            try
            {
                string path = config.ConfigFilePath;
                // A missing file means a first start with nothing to migrate.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
                string section = "";
                foreach (var raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    // A header such as "[Server._Radius]" becomes "Server._Radius" once the
                    // brackets are trimmed.
                    if (line.StartsWith("[", StringComparison.Ordinal)) section = line.Trim('[', ']');
                    // Only the first matching line matters. For example, "1. CritterRadar = 60"
                    // gives eq at the '=', and the text after it parses to 60f.
                    if (!line.StartsWith("1. CritterRadar", StringComparison.Ordinal)) continue;
                    int eq = line.IndexOf('=');
                    // The file writes numbers in the invariant culture.
                    if (eq > 0 && float.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float radius))
                    {
                        // The carried-over value is not clamped here; ApplyActiveValues clamps it
                        // to 0..150 before use.
                        CreatureRadar.Value = radius;
                        // The older key is dropped once carried over, so a later start keeps the
                        // user's own CreatureRadar.
                        config.Remove(config.Bind(section, line.Substring(0, eq).Trim(), radius).Definition);
                    }
                    // The method returns after the first match even if the value did not parse, so
                    // a later duplicate of the key is never read.
                    return;
                }
            }
            catch { /* startup; defaults stand */ }
        }

        // Only edits in a "Server." section trigger a live apply.
        public static void WireEvents(ConfigFile config)
        {
            // Registers the config file with the lock before this method adds its own handler and
            // before the first Reload runs.
            ServerConfigLock.Init(config);
            config.SettingChanged += (_, e) =>
            {
                // Writes made by the reset handler, WriteThrough and OnAdminApplyConfig set
                // Applying, so they are persisted without starting a live apply or an admin push.
                if (ServerConfigLock.Applying) return;
                if (!e.ChangedSetting.Definition.Section.StartsWith("Server.", StringComparison.Ordinal)) return;
                ApplyLiveServerEdit();
            };
            // The host tells each validated peer whether it is an admin (OnAdminStatus).
            VersionGate.OnPeerValidated += rpc => rpc.Invoke(MsgAdminStatus, new object[] { AdminCommands.IsAdmin(rpc) });
            // The first Reload fills the Active* fields from the freshly bound entries. When this
            // process is a running host, it also sends them to peers that are already ready.
            Reload();
        }

        // Host editing its own "Server.x" section mid-session: push to clients
        // and re-scan. An admin client forwards its snapshot to the host.
        public static void ApplyLiveServerEdit()
        {
            // The host is authoritative, so its edit goes straight into the Active* fields and out
            // to clients.
            if (ModSettings.IsServer())
            {
                // Host flipping SharedMap on mid-session: re-probe the roster
                // so players already in the session pick up the change.
                bool sharedMapWasOff = !ActiveSharedMap;
                ApplyActiveValues();
                // This requests the reload broadcast, radar reset, rescan and pin append work as
                // one combined flag set.
                ConfigApplyScheduler.Request(ConfigApplyScheduler.Work.ReloadBroadcast | ConfigApplyScheduler.Work.RadarReset | ConfigApplyScheduler.Work.ReScan | ConfigApplyScheduler.Work.AppendPins);
                if (sharedMapWasOff && ActiveSharedMap)
                    ExplorationSynchronizer.EnsureInitialFogSync(null, forceProbe: true,
                        "host SharedMap live-flip");
                return;
            }

            // Non-host: push the visible snapshot to the authoritative host;
            // the host's next config fan-out corrects anything it refuses.
            if (ModSettings.LocalPlayerIsAdmin)
                PushAdminSnapshotToServer();
        }

        /// <summary>
        /// Recomputes the Active* fields, logs the effective auto-pin radii, and sends all three
        /// packages when this is a running host; BroadcastToClients returns early anywhere else.
        /// </summary>
        public static void Reload()
        {
            ApplyActiveValues();
            ModSettings.Log?.LogInfo($"[AutoPinRadii] {AutoPinConfig.DescribeEffectiveRadii()}");
            BroadcastToClients();
        }

        /// <summary>
        /// Copies the entries into Active* only while no server config is in use. The visibility
        /// call below runs in both cases.
        /// </summary>
        private static void ApplyActiveValues()
        {
            // Clamping comes first, so the radar and prevention radii copied below are already
            // within 0..150 m.
            ClampAll();
            if (!UsingServerConfig)
            {
                ActiveSharedMap = SharedMap.Value;
                ActiveAutoPin = AutoPin.Value;
                ActivePinDensity = Density.Value;
                ActiveRadar = Radar.Value;
                ActiveAdminDeletePlayerPins = AdminDeletePlayerPins.Value;
                ActiveRemoveMinedOutPins = RemoveMinedOutPins.Value;
                ActiveAutoPinPrevention = AutoPinPrevention.Value;
                ActiveRadarPrevention = RadarPrevention.Value;
                ActiveForcePlayerVisibility = ForcePlayerVisibility.Value;
                ActiveCreatureRadar = CreatureRadar.Value;
                // Enum levels are not metres — resolve the dropdown value to
                // the radius it stands for.
                ActiveLocationAutoPin = AutoPinConfig.MetresFor(LocationAutoPin.Value);
                ActiveLocationRadar = LocationRadar.Value;
                ActiveOreAutoPin = AutoPinConfig.MetresFor(OreAutoPin.Value);
                ActiveOreRadar = OreRadar.Value;
                ActivePickableAutoPin = AutoPinConfig.MetresFor(PickableAutoPin.Value);
                ActivePickableRadar = PickableRadar.Value;
                ActiveAutoPinPreventionRadius = AutoPinPreventionRadius.Value;
                ActiveRadarPreventionRadius = RadarPreventionRadius.Value;
            }

            // Forced: every player's map position is public. Applied whenever
            // the toggle is on and left untouched when it is off.
            if (ActiveForcePlayerVisibility)
                ZNetProxy.ZNetInstance?.SetPublicReferencePosition(true);
        }

        // --- payloads ------------------------------------------------------
        // Pack one named option per value; readers fall back to a default for
        // keys they do not find.
        public static ZPackage PackMapConfig() =>
            new ConfigCodec.ConfigBundle(1)
                .Put("SharedMap",              ActiveSharedMap)              // SharedMap master switch
                .Put("AdminDeletePlayerPins",  ActiveAdminDeletePlayerPins)  // admins may delete any player's pin
                .Put("ForcePlayerVisibility",  ActiveForcePlayerVisibility)  // every player's position public
                .ToPackage();

        /// <summary>
        /// Builds the discovery package: a bundle of named values followed by the per-type auto-pin
        /// flags. Readers read the bundle first and the flags after it.
        /// </summary>
        public static ZPackage PackDiscoveryConfig()
        {
            var pkg = new ZPackage();
            new ConfigCodec.ConfigBundle(1)
                .Put("AutoPin",                  ActiveAutoPin)                            // AutoPin master switch
                .Put("PinDensity",               (int)ActivePinDensity)                    // cluster size when near a like object
                .Put("PickableAutoPin",          (int)AutoPinConfig.NearestDistance(ActivePickableAutoPin)) // detect distance, sent as an enum level
                .Put("OreAutoPin",               (int)AutoPinConfig.NearestDistance(ActiveOreAutoPin))
                .Put("LocationAutoPin",          (int)AutoPinConfig.NearestDistance(ActiveLocationAutoPin))
                .Put("AutoPinPrevention",        ActiveAutoPinPrevention)                  // no auto-pins near a base pin
                .Put("AutoPinPreventionRadius",  ActiveAutoPinPreventionRadius)
                .Put("RemoveMinedOutPins",       ActiveRemoveMinedOutPins)                 // delete depleted pins (vs cross off)
                .WriteTo(pkg);
            // Per-type enable flags (loot contents + deposits).
            CatalogConfig.PackServerAutoPinPerms(pkg);
            // Rewinding puts the read position at the start, so a reader parses the bundle before
            // the appended flags.
            pkg.SetPos(0);
            return pkg;
        }

        /// <summary>
        /// Built the same way as the discovery package: a bundle of radar values first, then the
        /// per-type radar flags.
        /// </summary>
        public static ZPackage PackRadarConfig()
        {
            var pkg = new ZPackage();
            new ConfigCodec.ConfigBundle(1)
                .Put("Radar",                 ActiveRadar)                 // Radar master switch
                .Put("CreatureRadar",         ActiveCreatureRadar)         // detect radius (m)
                .Put("LocationRadar",         ActiveLocationRadar)
                .Put("OreRadar",              ActiveOreRadar)
                .Put("PickableRadar",         ActivePickableRadar)
                .Put("RadarPrevention",       ActiveRadarPrevention)       // radar blocked near base pin
                .Put("RadarPreventionRadius", ActiveRadarPreventionRadius)
                .WriteTo(pkg);
            // Per-type radar visibility flags (loot contents + deposits).
            CatalogConfig.PackServerRadarPerms(pkg);
            pkg.SetPos(0);
            return pkg;
        }

        // --- handlers ------------------------------------------------------
        internal static bool _mapConfigSeen = false;

        /// <summary>
        /// Applies the map package on any receiver, but only a non-host marks itself as running on
        /// server config and mirrors the values into its entries.
        /// </summary>
        public static void OnMapConfig(ZRpc rpc, ZPackage z)
        {
            // Setting this stops a later ApplyActiveValues on this client from replacing the
            // server's values with local ones.
            if (!ModSettings.IsServer()) UsingServerConfig = true;
            var bundle = ConfigCodec.ConfigBundle.ReadFrom(z);
            // Saved before the overwrite, so the fog re-probe below can tell an off-to-on change.
            bool wasSharedMap = ActiveSharedMap;
            ActiveSharedMap = bundle.GetBool("SharedMap", true);
            ActiveAdminDeletePlayerPins = bundle.GetBool("AdminDeletePlayerPins", false);
            ActiveForcePlayerVisibility = bundle.GetBool("ForcePlayerVisibility", true);

            // Mirrors the values into the client's own entries, so the config UI shows what the
            // server enforces.
            WriteThrough(() =>
            {
                SharedMap.Value = ActiveSharedMap;
                AdminDeletePlayerPins.Value = ActiveAdminDeletePlayerPins;
                ForcePlayerVisibility.Value = ActiveForcePlayerVisibility;
            });

            // Client enforcing forced visibility: every remote player's
            // position must be shared with us so its pin updates.
            if (ActiveForcePlayerVisibility)
                ZNetProxy.ZNetInstance?.SetPublicReferencePosition(true);

            // Re-probe the fog sync when SharedMap flips from off to on after
            // the first push, so a client that joined while it was off is
            // brought up to date.
            bool sharedMapFlippedOn = _mapConfigSeen && !wasSharedMap && ActiveSharedMap;
            // The first package only records the state. For example, if the first package has
            // SharedMap off and a later one has it on, only the later one triggers the probe.
            _mapConfigSeen = true;
            if (sharedMapFlippedOn)
                ExplorationSynchronizer.EnsureInitialFogSync(null, forceProbe: true,
                    "client SharedMap live-flip (OM_MapConfig)");
        }

        /// <summary>
        /// Decodes discovery settings, turns each level ordinal into metres, mirrors the levels
        /// into the entries, and then requests a rescan and pin append.
        /// </summary>
        public static void OnDiscoveryConfig(ZRpc rpc, ZPackage z)
        {
            if (!ModSettings.IsServer()) UsingServerConfig = true;
            var bundle = ConfigCodec.ConfigBundle.ReadFrom(z);

            ActiveAutoPin = bundle.GetBool("AutoPin", true);
            // An ordinal that matches no declared member falls back to FewestPins instead of
            // storing an undefined enum.
            ActivePinDensity = DefinedOr(bundle.GetInt("PinDensity", 4), PinDensity.FewestPins);
            // Discrete enum levels, resolved to metres below.
            AutoPinDistance pickLevel = DefinedOr(bundle.GetInt("PickableAutoPin", 1), AutoPinDistance.Closer);
            AutoPinDistance oreLevel = DefinedOr(bundle.GetInt("OreAutoPin", 1), AutoPinDistance.Closer);
            AutoPinDistance locLevel = DefinedOr(bundle.GetInt("LocationAutoPin", 2), AutoPinDistance.Midrange);
            // The levels stay in locals because the entries below store levels, while the Active
            // fields store metres.
            ActivePickableAutoPin = AutoPinConfig.MetresFor(pickLevel);
            ActiveOreAutoPin = AutoPinConfig.MetresFor(oreLevel);
            ActiveLocationAutoPin = AutoPinConfig.MetresFor(locLevel);
            ActiveAutoPinPrevention = bundle.GetBool("AutoPinPrevention", true);
            ActiveAutoPinPreventionRadius = bundle.GetFloat("AutoPinPreventionRadius", 50f);
            ActiveRemoveMinedOutPins = bundle.GetBool("RemoveMinedOutPins", true);

            WriteThrough(() =>
            {
                AutoPin.Value = ActiveAutoPin;
                Density.Value = ActivePinDensity;
                PickableAutoPin.Value = pickLevel;
                OreAutoPin.Value = oreLevel;
                LocationAutoPin.Value = locLevel;
                AutoPinPrevention.Value = ActiveAutoPinPrevention;
                RemoveMinedOutPins.Value = ActiveRemoveMinedOutPins;
                AutoPinPreventionRadius.Value = ActiveAutoPinPreventionRadius;
                // Reads the per-type flags that follow the bundle in the same package. Because
                // this sits inside WriteThrough, it runs only on a non-host.
                CatalogConfig.ApplyServerAutoPinPerms(z);
            });

            // Requests a rescan and pin append, so detection uses the new radii and flags.
            ConfigApplyScheduler.Request(ConfigApplyScheduler.Work.ReScan | ConfigApplyScheduler.Work.AppendPins);
            ModSettings.Log?.LogInfo($"[AutoPinRadii] from server: {AutoPinConfig.DescribeEffectiveRadii()}");
        }

        /// <summary>
        /// Decodes radar settings from the package. Radii are taken as sent; the sending host
        /// clamped its own entries before packing them.
        /// </summary>
        public static void OnRadarConfig(ZRpc rpc, ZPackage z)
        {
            if (!ModSettings.IsServer()) UsingServerConfig = true;
            var bundle = ConfigCodec.ConfigBundle.ReadFrom(z);

            ActiveRadar = bundle.GetBool("Radar", true);
            // The fallbacks apply only when a key is missing from the bundle.
            ActiveCreatureRadar = bundle.GetFloat("CreatureRadar", 50f);
            ActiveLocationRadar = bundle.GetFloat("LocationRadar", 50f);
            ActiveOreRadar = bundle.GetFloat("OreRadar", 50f);
            ActivePickableRadar = bundle.GetFloat("PickableRadar", 50f);
            ActiveRadarPrevention = bundle.GetBool("RadarPrevention", true);
            ActiveRadarPreventionRadius = bundle.GetFloat("RadarPreventionRadius", 50f);

            // As in the discovery handler, the per-type radar flags at the end of the package are
            // read only on a non-host.
            WriteThrough(() =>
            {
                Radar.Value = ActiveRadar;
                CreatureRadar.Value = ActiveCreatureRadar;
                LocationRadar.Value = ActiveLocationRadar;
                OreRadar.Value = ActiveOreRadar;
                PickableRadar.Value = ActivePickableRadar;
                RadarPrevention.Value = ActiveRadarPrevention;
                RadarPreventionRadius.Value = ActiveRadarPreventionRadius;
                CatalogConfig.ApplyServerRadarPerms(z);
            });

            // The radar reset and rescan requests make radar pins reflect the new radii and flags.
            ConfigApplyScheduler.Request(ConfigApplyScheduler.Work.RadarReset | ConfigApplyScheduler.Work.ReScan);
        }

        /// <summary>
        /// Runs a batch of entry writes on a client only. It backs up the local values first, then
        /// sets Applying so the writes are persisted without being treated as admin edits and
        /// pushed back to the host.
        /// </summary>
        private static void WriteThrough(Action write)
        {
            if (ModSettings.IsServer()) return;     // the host keeps its own file as is
            // The backup is what ResetToLocalConfig restores when the client leaves the server.
            ServerConfigLock.BackupOnce();
            ServerConfigLock.Applying = true;
            try { write(); }
            finally { ServerConfigLock.Applying = false; }
        }

        // --- outgoing ------------------------------------------------------
        public static void SendAllTo(ZRpc rpc)
        {
            // Sends all three packages to one peer, in the order map, discovery, radar.
            rpc.Invoke(MsgMap, new object[] { PackMapConfig() });
            rpc.Invoke(MsgDiscovery, new object[] { PackDiscoveryConfig() });
            rpc.Invoke(MsgRadar, new object[] { PackRadarConfig() });
        }

        /// <summary>
        /// Sends the current Active* values to every ready peer. It does nothing unless the mod is
        /// active and this process is the host with a network instance.
        /// </summary>
        private static void BroadcastToClients()
        {
            if (!ModSettings.ModActive || !ModSettings.IsServer()
                || ZNetProxy.ZNetInstance == null) return;
            // The peer list is a private field of the network instance, so it is read through
            // HarmonyLib reflection.
            var peers = Traverse.Create(ZNetProxy.ZNetInstance).Field("m_peers")
                .GetValue() as List<ZNetPeer>;
            if (peers == null) return;
            // Peers that are not ready yet are skipped here.
            foreach (var peer in peers)
                if (peer.IsReady()) SendAllTo(peer.m_rpc);
        }

        /// <summary>
        /// Clamps only the six float radii. The AutoPinDistance entries are enum levels and are not
        /// clamped.
        /// </summary>
        private static void ClampAll()
        {
            Clamp(CreatureRadar);
            Clamp(LocationRadar);
            Clamp(OreRadar);
            Clamp(PickableRadar);
            Clamp(AutoPinPreventionRadius);
            Clamp(RadarPreventionRadius);
        }

        // Keeps float radii within 0..150 m. The enum-driven AutoPinDistance
        // levels are not floats and need no clamp.
        private static void Clamp(ConfigEntry<float> e)
        {
            // A null entry means binding has not run yet, and it is skipped.
            if (e == null) return;
            // For example, 200 becomes 150 and -5 becomes 0. Each correction sets Value, so it is
            // saved to the file.
            if (e.Value < 0f) e.Value = 0f;
            if (e.Value > 150f) e.Value = 150f;
        }

        /// <summary>
        /// The flag must be cleared and the client's own entries restored before Reload, or
        /// ApplyActiveValues would keep the server values.
        /// </summary>
        public static void ResetToLocalConfig()
        {
            UsingServerConfig = false;
            // Restore puts back the client's own entries from the backup that WriteThrough took.
            ServerConfigLock.Restore();
            // Unlocks the entries, since there is no longer a server whose settings need
            // protecting.
            ServerConfigLock.SetLocked(false);
            Reload();
        }

        public static void OnAdminStatus(ZRpc rpc, bool isAdmin)
        {
            // The admin flag decides whether a later local edit is pushed to the host in
            // ApplyLiveServerEdit.
            ModSettings.LocalPlayerIsAdmin = isAdmin;
            ServerConfigLock.SetLocked(!isAdmin);   // full lock for non-admins
        }

        // Admin edited a server entry on their own client: push the whole
        // snapshot to the host.
        private static void PushAdminSnapshotToServer()
        {
            // With no server connection the result is null, and the snapshot is not sent.
            var server = ZNetProxy.GetServerRPC(ZNetProxy.ZNetInstance);
            server?.Invoke(MsgAdminApply, new object[] { PackAdminSnapshot() });
        }

        /// <summary>
        /// Packs the raw entry values, not the Active* fields. Auto-pin distances go out as level
        /// ordinals without any metres conversion, and both flag sets follow the bundle.
        /// </summary>
        public static ZPackage PackAdminSnapshot()
        {
            var pkg = new ZPackage();
            // The snapshot uses the same key names as the three outgoing packages, so one reader
            // vocabulary covers both directions.
            new ConfigCodec.ConfigBundle(1)
                .Put("SharedMap", SharedMap.Value)
                .Put("AdminDeletePlayerPins", AdminDeletePlayerPins.Value)
                .Put("RemoveMinedOutPins", RemoveMinedOutPins.Value)
                .Put("ForcePlayerVisibility", ForcePlayerVisibility.Value)
                .Put("AutoPinPrevention", AutoPinPrevention.Value)
                .Put("RadarPrevention", RadarPrevention.Value)
                .Put("AutoPinPreventionRadius", AutoPinPreventionRadius.Value)
                .Put("RadarPreventionRadius", RadarPreventionRadius.Value)
                .Put("AutoPin", AutoPin.Value)
                .Put("PinDensity", (int)Density.Value)
                .Put("Radar", Radar.Value)
                .Put("CreatureRadar", CreatureRadar.Value)
                .Put("LocationAutoPin", (int)LocationAutoPin.Value)
                .Put("LocationRadar", LocationRadar.Value)
                .Put("OreAutoPin", (int)OreAutoPin.Value)
                .Put("OreRadar", OreRadar.Value)
                .Put("PickableAutoPin", (int)PickableAutoPin.Value)
                .Put("PickableRadar", PickableRadar.Value)
                .WriteTo(pkg);
            // The auto-pin flags are written before the radar flags, which is the order
            // OnAdminApplyConfig reads them back.
            CatalogConfig.PackServerAutoPinPerms(pkg);
            CatalogConfig.PackServerRadarPerms(pkg);
            // Rewinds so the host reads the bundle from its start.
            pkg.SetPos(0);
            return pkg;
        }

        /// <summary>
        /// Host side of an admin edit. It checks the sender's admin status again, writes every
        /// value into the host's entries, and then requests one combined set of work instead of one
        /// live apply per entry.
        /// </summary>
        public static void OnAdminApplyConfig(ZRpc client, ZPackage z)
        {
            // The sender's own claim is not relied on: the host checks the RPC peer itself.
            if (!AdminCommands.IsAdmin(client)) return;
            ServerConfigLock.Applying = true;   // persist, but do not re-trigger a live apply
            try
            {
                var bundle = ConfigCodec.ConfigBundle.ReadFrom(z);
                // Each key falls back to the current entry value, so a key missing from the
                // snapshot leaves that entry unchanged.
                SharedMap.Value = bundle.GetBool("SharedMap", SharedMap.Value);
                AdminDeletePlayerPins.Value = bundle.GetBool("AdminDeletePlayerPins", AdminDeletePlayerPins.Value);
                RemoveMinedOutPins.Value = bundle.GetBool("RemoveMinedOutPins", RemoveMinedOutPins.Value);
                ForcePlayerVisibility.Value = bundle.GetBool("ForcePlayerVisibility", ForcePlayerVisibility.Value);
                AutoPinPrevention.Value = bundle.GetBool("AutoPinPrevention", AutoPinPrevention.Value);
                RadarPrevention.Value = bundle.GetBool("RadarPrevention", RadarPrevention.Value);
                AutoPinPreventionRadius.Value = bundle.GetFloat("AutoPinPreventionRadius", AutoPinPreventionRadius.Value);
                RadarPreventionRadius.Value = bundle.GetFloat("RadarPreventionRadius", RadarPreventionRadius.Value);
                AutoPin.Value = bundle.GetBool("AutoPin", AutoPin.Value);
                // An undefined ordinal keeps the current level, so a bad value in the snapshot
                // leaves the entry as it was.
                Density.Value = DefinedOr(bundle.GetInt("PinDensity", (int)Density.Value), Density.Value);
                Radar.Value = bundle.GetBool("Radar", Radar.Value);
                CreatureRadar.Value = bundle.GetFloat("CreatureRadar", CreatureRadar.Value);
                // Enum levels, not radii: an undefined ordinal keeps the
                // current value.
                LocationAutoPin.Value = DefinedOr(bundle.GetInt("LocationAutoPin", (int)LocationAutoPin.Value), LocationAutoPin.Value);
                LocationRadar.Value = bundle.GetFloat("LocationRadar", LocationRadar.Value);
                OreAutoPin.Value = DefinedOr(bundle.GetInt("OreAutoPin", (int)OreAutoPin.Value), OreAutoPin.Value);
                OreRadar.Value = bundle.GetFloat("OreRadar", OreRadar.Value);
                PickableAutoPin.Value = DefinedOr(bundle.GetInt("PickableAutoPin", (int)PickableAutoPin.Value), PickableAutoPin.Value);
                PickableRadar.Value = bundle.GetFloat("PickableRadar", PickableRadar.Value);
                // Reads the flags in the same order PackAdminSnapshot wrote them: auto-pin first,
                // then radar.
                CatalogConfig.ApplyServerAutoPinPerms(z);
                CatalogConfig.ApplyServerRadarPerms(z);
            }
            finally { ServerConfigLock.Applying = false; }

            // Requests a reload broadcast, a catalog broadcast, a radar reset, a rescan and a pin
            // append in one call, so the new values reach the host's Active* fields and every
            // client.
            ConfigApplyScheduler.Request(ConfigApplyScheduler.Work.ReloadBroadcast | ConfigApplyScheduler.Work.BroadcastCatalog | ConfigApplyScheduler.Work.RadarReset | ConfigApplyScheduler.Work.ReScan | ConfigApplyScheduler.Work.AppendPins);
        }
    }
}
