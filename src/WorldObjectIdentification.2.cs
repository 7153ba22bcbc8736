using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OneMapToRuleThemAll;

/// <summary>
/// Shared identification helpers for world objects. Watchers and the
/// shared-map path ask "what is this object?" the same way, matching the
/// GameObject's name against the player-facing keyword lists in
/// <see cref="WorldObjectConfig"/>.
/// </summary>
public static class WorldObjectIdentification
{
    /// <summary>
    /// Result of identifying a world object against the configured discovery
    /// and radar keyword tables. Fields are <c>null</c> when the object is
    /// not in the corresponding category. <see cref="IsTracked"/> is true
    /// when at least one category matched.
    /// </summary>
    public readonly struct IdentificationResult
    {
        /// <summary>Matched discovery keyword, or null.</summary>
        public readonly string DiscoveryKeyword;

        /// <summary>Matched radar keyword, or null.</summary>
        public readonly string RadarKeyword;

        /// <summary>
        /// Discovery radius that applies to the matched object.
        /// </summary>
        public readonly float DiscoveryRadius;

        public bool IsTracked
        {
            // This is true if either keyword is set. Callers must still check each field to know
            // which category matched.
            get { return DiscoveryKeyword != null || RadarKeyword != null; }
        }

        public IdentificationResult(string discoveryKeyword, string radarKeyword, float discoveryRadius)
        {
            DiscoveryKeyword = discoveryKeyword;
            RadarKeyword = radarKeyword;
            DiscoveryRadius = discoveryRadius;
        }

        /// <summary>
        /// Shared instance with both keywords null and radius 0. IsTracked is false for it.
        /// </summary>
        public static readonly IdentificationResult NotTracked =
            new IdentificationResult(null, null, 0f);
    }

    public static IdentificationResult IdentifyPickable(GameObject go)
    {
        string name = go.name;
        string discoveryKeyword = AutoPinConfig.MatchKeyword(name, WorldObjectConfig.PickablesDiscovery);
        string radarKeyword = AutoPinConfig.MatchKeyword(name, WorldObjectConfig.PickablesRadar);
        // Both lookups run before this check, so a name can match discovery, radar, or both. Only
        // when neither matches is the shared NotTracked returned.
        if (discoveryKeyword == null && radarKeyword == null) return IdentificationResult.NotTracked;
        // The radius lookup uses the discovery keyword when present and otherwise the radar
        // keyword. A radar-only match therefore still gets a radius from its own keyword.
        float discoveryRadius = WorldObjectConfig.GetPickableDiscoveryRadius(discoveryKeyword ?? radarKeyword);
        return new IdentificationResult(discoveryKeyword, radarKeyword, discoveryRadius);
    }

    /// <summary>
    /// Identifies a Destructible (rock, mining node, location indicator).
    /// Bundles the IdentificationResult with an explicit
    /// <see cref="DestructibleIdentification.IsOre"/> flag so callers know
    /// whether the ore or the location keyword lists matched.
    /// </summary>
    public static DestructibleIdentification IdentifyDestructible(GameObject go)
    {
        string name = go.name;
        string oresD = AutoPinConfig.MatchKeyword(name, WorldObjectConfig.OresDiscovery);
        string oresR = AutoPinConfig.MatchKeyword(name, WorldObjectConfig.OresRadar);
        // Ore lists are checked before location lists. A name matching both is therefore reported
        // as ore with the ore radius, and the location lists are never consulted.
        if (oresD != null || oresR != null)
        {
            return new DestructibleIdentification(
                new IdentificationResult(oresD, oresR, WorldObjectConfig.ActiveOresDiscoveryRadius),
                isOre: true);
        }

        string locD = AutoPinConfig.MatchKeyword(name, WorldObjectConfig.LocationsDiscovery);
        string locR = AutoPinConfig.MatchKeyword(name, WorldObjectConfig.LocationsRadar);
        if (locD != null || locR != null)
        {
            return new DestructibleIdentification(
                new IdentificationResult(locD, locR, WorldObjectConfig.ActiveLocationsDiscoveryRadius),
                isOre: false);
        }

        // No match gives NotTracked with IsOre false, so IsOre alone never implies a match.
        return new DestructibleIdentification(IdentificationResult.NotTracked, isOre: false);
    }

    public static IdentificationResult IdentifyLocation(GameObject go)
    {
        string name = go.name;
        string discoveryKeyword = AutoPinConfig.MatchKeyword(name, WorldObjectConfig.LocationsDiscovery);
        string radarKeyword = AutoPinConfig.MatchKeyword(name, WorldObjectConfig.LocationsRadar);
        if (discoveryKeyword == null && radarKeyword == null) return IdentificationResult.NotTracked;
        return new IdentificationResult(discoveryKeyword, radarKeyword, WorldObjectConfig.ActiveLocationsDiscoveryRadius);
    }

    /// <summary>Identifies a WearNTear (built structures). Ore keywords set IsOre; otherwise the location keywords are tried.</summary>
    public static DestructibleIdentification IdentifyWearNTear(GameObject go)
    {
        string name = go.name;
        string oresD = AutoPinConfig.MatchKeyword(name, WorldObjectConfig.OresDiscovery);
        string oresR = AutoPinConfig.MatchKeyword(name, WorldObjectConfig.OresRadar);
        // The ore lists take precedence here too. A structure name matching both ore and location
        // keywords is reported as ore.
        if (oresD != null || oresR != null)
        {
            return new DestructibleIdentification(
                new IdentificationResult(oresD, oresR, WorldObjectConfig.ActiveOresDiscoveryRadius),
                isOre: true);
        }

        string locD = AutoPinConfig.MatchKeyword(name, WorldObjectConfig.LocationsDiscovery);
        string locR = AutoPinConfig.MatchKeyword(name, WorldObjectConfig.LocationsRadar);
        if (locD != null || locR != null)
        {
            return new DestructibleIdentification(
                new IdentificationResult(locD, locR, WorldObjectConfig.ActiveLocationsDiscoveryRadius),
                isOre: false);
        }

        return new DestructibleIdentification(IdentificationResult.NotTracked, isOre: false);
    }

    /// <summary>
    /// Creature / beehive identifier — returns a radar-only result if the GO's
    /// name matches a creature keyword. Never yields a discovery keyword.
    /// </summary>
    public static IdentificationResult IdentifyCreature(GameObject go)
    {
        // Only the first element of the tuple is used; the second is discarded.
        var (radarKeyword, _) = WorldObjectConfig.MatchCreatureKeyword(go.name);
        if (radarKeyword == null) return IdentificationResult.NotTracked;
        // The radius is 0 because creature results carry no discovery keyword, so no discovery
        // radius applies.
        return new IdentificationResult(null, radarKeyword, 0f);
    }

    /// <summary>
    /// Tries each identifier in turn based on which interactive component the
    /// GO carries, so a generic "is this thing interesting?" check doesn't
    /// have to enumerate component types at each call site.
    /// </summary>
    public static IdentificationResult IdentifyAny(GameObject go)
    {
        // Component checks run in a fixed order and the first component found decides the
        // identifier. For example, an object with both Destructible and WearNTear is identified
        // only as a Destructible.
        if (go.GetComponent<Pickable>() != null) return IdentifyPickable(go);
        if (go.GetComponent<global::Destructible>() != null) return IdentifyDestructible(go).Result;
        if (go.GetComponent<global::Location>() != null) return IdentifyLocation(go);
        if (go.GetComponent<Character>() != null) return IdentifyCreature(go);
        if (go.GetComponent<global::Beehive>() != null) return IdentifyCreature(go);
        if (go.GetComponent<WearNTear>() != null) return IdentifyWearNTear(go).Result;
        return IdentificationResult.NotTracked;
    }
}

/// <summary>
/// Destructible-specific identification result. The
/// <see cref="IsOre"/> flag is set when the GO name matches an Ores key (independent
/// of whether discovery tracking is enabled for that id).
/// </summary>
public readonly struct DestructibleIdentification
{
    public readonly WorldObjectIdentification.IdentificationResult Result;
    public readonly bool IsOre;

    public DestructibleIdentification(WorldObjectIdentification.IdentificationResult result, bool isOre)
    {
        Result = result;
        IsOre = isOre;
    }
}

/// <summary>
/// Server-authoritative map configuration. The single setting
/// (<see cref="Enabled"/>) is pushed by the host to ready peers through the
/// <c>OM_ServerMapConfig</c> RPC; peers adopt the host's value, ignoring
/// their own local BepInEx config.
/// </summary>
public static class MapSyncConfig
{
    public static ConfigEntry<bool> Enabled;
    public static bool ActiveEnabled;

    /// <summary>
    /// Set by <see cref="OnServerMapConfig"/> when a peer receives an
    /// authoritative server value. Reset on disconnect via
    /// <see cref="ResetToLocalConfig"/>; never set on the server itself.
    /// </summary>
    public static bool UsingServerConfig = false;

    public static void BindServerEntries(ConfigFile serverConfig)
    {
        Enabled = serverConfig.Bind("Server.Map", "Enabled", true,
            "Master switch for the Shared Map Exploration feature. When true, all clients " +
            "sync fog-of-war cells and player-placed pins to the server. When false, each " +
            "client runs map state local-only — fog and pins stay on the client that placed " +
            "them. Auto-discovery pins (controlled separately by Server.Discovery.Enabled) " +
            "fall back to client-local placement when this is off.");
    }

    /// <summary>
    /// Wires the config change handler and seeds the working value.
    /// </summary>
    public static void WireEvents(ConfigFile config)
    {
        config.SettingChanged += (_, e) =>
        {
            // The handler fires for every setting in the file, so it filters down to the Enabled
            // entry before reloading.
            if (e.ChangedSetting != Enabled) return;
            Reload();
        };
        // Reload runs once immediately, so ActiveEnabled is seeded before any change event fires.
        Reload();
    }

    public static void Reload()
    {
        // ActiveEnabled is overwritten from local config only while no server value has been
        // adopted. A peer that is following the host keeps the host's value on local edits.
        if (!UsingServerConfig) ActiveEnabled = Enabled.Value;

        // When the setting changes mid-session, peers are still in
        // UsingServerConfig mode and would otherwise miss the change. Only the
        // host re-broadcasts.
        if (ModSettings.ModActive && ModSettings.IsServer() && ZNetProxy.ZNetInstance != null)
        {
            // The peer list is read through Traverse by field name. If the field is missing or has
            // a different type, the cast yields null and no broadcast happens.
            var peers = Traverse.Create(ZNetProxy.ZNetInstance).Field("m_peers").GetValue() as List<ZNetPeer>;
            if (peers != null)
                foreach (var peer in peers)
                    if (peer.IsReady()) peer.m_rpc.Invoke("OM_ServerMapConfig", PackMapConfig());
        }
    }

    /// <summary>Restores the local config value. Called on disconnect before the next session loads server config.</summary>
    public static void ResetToLocalConfig()
    {
        UsingServerConfig = false;
        // The flag is cleared first so that Reload copies the local value back into ActiveEnabled.
        Reload();
    }

    public static ZPackage PackMapConfig()
    {
        var z = new ZPackage();
        z.Write(Enabled.Value);
        // The position is rewound after writing so the receiving side reads from the start. The
        // package holds exactly one bool, and OnServerMapConfig reads back exactly that.
        z.SetPos(0);
        return z;
    }

    public static void OnServerMapConfig(ZRpc rpc, ZPackage z)
    {
        // The read position is rewound before reading. The reader then starts at the bool even if
        // the package position was advanced before it arrived here.
        z.SetPos(0);
        // The flag is set only on non-servers, so the host never marks itself as following a
        // server value. Reload on the host therefore keeps copying its own local entry.
        if (!ModSettings.IsServer()) UsingServerConfig = true;
        ActiveEnabled = z.ReadBool();
    }
}

/// <summary>
/// Diagnostics: one-shot stutter monitor. Counts every call into the
/// mod's per-frame / per-tick hot paths (proximity watcher Update,
/// RadarPinComponent.Update, Minimap.AddPin, RemovePin, CheckPin, AppendSharedPins,
/// the icon stamp pass, AutoPin placement, ServerPinBatchSend) and emits one
/// log line per frame that exceeds the configurable threshold. If a
/// stutter line shows zero mod work, the stutter was not caused by this mod.
///
/// <para>Gated behind <see cref="Enabled"/> (default off, Server.Diagnostics)
/// so a release build carries near-zero cost when the user isn't investigating.</para>
/// </summary>
public static class StutterMonitor
{
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<float> ThresholdMs;

    public static int ProximityWatcherUpdates = 0;
    public static int RadarUpdates = 0;
    public static int AddPinCalls = 0;
    public static int RemovePinCalls = 0;
    public static int CheckPinCalls = 0;
    public static int AppendPinsCalls = 0;
    public static int IconStampPasses = 0;
    public static int IconStampPinsTouched = 0;
    public static int AutoPinPlaceCalls = 0;
    public static int ServerPinRpcCalls = 0;
    public static int ChunkedSendPinsCalls = 0;

    // MonoBehaviour host that drives the per-LateUpdate emission. Static class
    // can't host MonoBehaviours directly, so we create one. Created
    // once via Install(); harmless when Enabled is false.
    private static StutterMonitorBehaviour _behaviour;

    /// <summary>
    /// Each counter increments only while the monitor is enabled and bound. Before
    /// BindServerEntries runs, Enabled is null and every call is a no-op.
    /// </summary>
    public static void AddProximityWatcherUpdate() { if (Enabled != null && Enabled.Value) ProximityWatcherUpdates++; }
    public static void AddRadarUpdate() { if (Enabled != null && Enabled.Value) RadarUpdates++; }
    public static void AddAddPinCall() { if (Enabled != null && Enabled.Value) AddPinCalls++; }
    public static void AddRemovePinCall() { if (Enabled != null && Enabled.Value) RemovePinCalls++; }
    public static void AddCheckPinCall() { if (Enabled != null && Enabled.Value) CheckPinCalls++; }
    public static void AddAppendPinsCall() { if (Enabled != null && Enabled.Value) AppendPinsCalls++; }
    /// <summary>
    /// The pass count and the number of pins touched are recorded together, so the pins-touched
    /// count can only be nonzero when the pass count is.
    /// </summary>
    public static void AddIconStampPass(int touched) { if (Enabled == null || !Enabled.Value) return; IconStampPasses++; IconStampPinsTouched += touched; }
    public static void AddAutoPinPlaceCall() { if (Enabled != null && Enabled.Value) AutoPinPlaceCalls++; }
    public static void AddServerPinRpcCall() { if (Enabled != null && Enabled.Value) ServerPinRpcCalls++; }
    public static void AddChunkedSendPinsCall() { if (Enabled != null && Enabled.Value) ChunkedSendPinsCalls++; }

    public static void BindServerEntries(ConfigFile serverConfig)
    {
        Enabled = serverConfig.Bind("Server.Diagnostics", "StutterMonitorEnabled", false,
            "Diagnostic toggle. When true, the mod logs a single line every time the local " +
            "frame time exceeds StutterThresholdMs, listing how many mod hot-path operations " +
            "ran in that frame. If every counter is zero on a stutter line, Valheim itself " +
            "stalled and the mod was idle. Default false — this is a one-shot debugging tool.");
        ThresholdMs = serverConfig.Bind("Server.Diagnostics", "StutterThresholdMs", 75f,
            "Stutter threshold in milliseconds. Frames with unscaledDeltaTime greater than " +
            "this value are reported by the monitor when StutterMonitorEnabled is true. " +
            "75 ms ≈ 13.3 fps instantaneous, low enough to catch noticeable hitches without " +
            "flooding the log on a low-end machine that runs steadily at ~30 fps. Range: 16–500.");
        TickBudget.MaxPerFrameEntry = serverConfig.Bind("Server.Diagnostics", "MaxTrackerTicksPerFrame", 32,
            "Maximum number of mod tracker ticks (ProximityWatcher.Update + " +
            "RadarPinComponent.Update combined) that may run their per-tick body in a single " +
            "frame. Anything past the cap defers to the next frame WITHOUT resetting the " +
            "watcher's internal throttle timer — the next Update call sees the timer still " +
            "≤ 0 and tries again. Caps the worst-case stutter that occurs when many trackers " +
            "happen to align on a recovery frame after a Valheim-side stall. 32 leaves " +
            "headroom on a steady-state ~60fps frame budget; lower values tighten the cap " +
            "(smoother but slower drain), higher values loosen it (faster drain but bigger " +
            "spike). Range: 4–512.");
        // The value is clamped here and in the change handler, so MaxPerFrame always stays within
        // 4–512 whatever the file holds. For example, 1000 becomes 512 and 0 becomes 4.
        TickBudget.MaxPerFrame = Mathf.Clamp(TickBudget.MaxPerFrameEntry.Value, 4, 512);
        TickBudget.MaxPerFrameEntry.SettingChanged += (_, __) =>
        {
            TickBudget.MaxPerFrame = Mathf.Clamp(TickBudget.MaxPerFrameEntry.Value, 4, 512);
        };
    }

    public static void Install()
    {
        // Repeated Install calls reuse the existing behaviour, so only one LateUpdate host exists.
        if (_behaviour != null) return;
        // GameObject with a low-cost MonoBehaviour that flushes counters once
        // per LateUpdate. Survives scene changes so the host LateUpdate hook
        // keeps running through the loading screen → gameplay transition.
        var go = new GameObject("OneMap_StutterMonitor");
        // The GameObject is kept across scene loads; otherwise the counter flush would stop after
        // the first scene change.
        UnityEngine.Object.DontDestroyOnLoad(go);
        _behaviour = go.AddComponent<StutterMonitorBehaviour>();
    }

    internal static void ResetCounters()
    {
        ProximityWatcherUpdates = 0;
        RadarUpdates = 0;
        AddPinCalls = 0;
        RemovePinCalls = 0;
        CheckPinCalls = 0;
        AppendPinsCalls = 0;
        IconStampPasses = 0;
        IconStampPinsTouched = 0;
        AutoPinPlaceCalls = 0;
        ServerPinRpcCalls = 0;
        ChunkedSendPinsCalls = 0;
    }

    /// <summary>
    /// IconStampPinsTouched is left out because it only grows alongside IconStampPasses, which is
    /// already checked.
    /// </summary>
    internal static bool AllCountersZero =>
        ProximityWatcherUpdates == 0 && RadarUpdates == 0 &&
        AddPinCalls == 0 && RemovePinCalls == 0 && CheckPinCalls == 0 &&
        AppendPinsCalls == 0 && IconStampPasses == 0 &&
        AutoPinPlaceCalls == 0 && ServerPinRpcCalls == 0 && ChunkedSendPinsCalls == 0;
}

/// <summary>
/// Per-frame cap on how many tracker bodies the mod
/// will execute. <see cref="TryConsume"/> returns true while there's
/// budget left for the current frame and increments the counter; once
/// the cap is reached it returns false and the caller is expected to
/// `return` immediately, leaving its throttle timer untouched so it
/// tries again next frame. Counter resets on the first call of a new
/// frame via a `Time.frameCount` comparison.
/// </summary>
public static class TickBudget
{
    public static ConfigEntry<int> MaxPerFrameEntry;

    public static int MaxPerFrame = 32;
    private static int _frameStamp = -1;
    private static int _consumedThisFrame = 0;

    public static bool TryConsume()
    {
        int frame = Time.frameCount;
        // The first call in a new frame resets the count. Because _frameStamp starts at -1, which
        // frameCount never equals, the very first call also takes this branch. A frame with no
        // calls leaves the stale count in place, and that is harmless because the next call
        // compares stamps again.
        if (frame != _frameStamp)
        {
            _frameStamp = frame;
            _consumedThisFrame = 0;
        }
        // Once the cap is reached, the counter is not incremented any further, so it stays at
        // MaxPerFrame until the next frame resets it. For example, with MaxPerFrame = 32, calls
        // 1–32 in one frame return true and call 33 onward return false.
        if (_consumedThisFrame >= MaxPerFrame) return false;
        _consumedThisFrame++;
        return true;
    }
}

/// <summary>
/// MonoBehaviour host that emits one diagnostic line per frame whose delta
/// time exceeds the configured threshold. Lives on a
/// GameObject created at first <see cref="StutterMonitor.Install"/> and
/// marked DontDestroyOnLoad so it survives across scene transitions.
/// </summary>
public class StutterMonitorBehaviour : MonoBehaviour
{
    // LateUpdate runs after every Update, so the counters for this frame
    // have been incremented before we read them.
    private void LateUpdate()
    {
        if (StutterMonitor.Enabled == null || !StutterMonitor.Enabled.Value)
        {
            // Counters are cleared even when disabled. Counts gathered just before the toggle went
            // off then cannot leak into the first frame after it is turned back on.
            StutterMonitor.ResetCounters();
            return;
        }
        // Unscaled time is used so that time scaling does not hide or inflate hitches. For
        // example, 0.1 s becomes 100 ms, which exceeds the default 75.
        float dtMs = Time.unscaledDeltaTime * 1000f;
        // This falls back to 75 ms when the threshold entry has not been bound yet.
        float threshold = StutterMonitor.ThresholdMs != null ? StutterMonitor.ThresholdMs.Value : 75f;
        if (dtMs > threshold)
        {
            if (StutterMonitor.AllCountersZero)
            {
                ModSettings.Log?.LogInfo($"[StutterMonitor] Stutter {dtMs:F1} ms — mod IDLE this frame (Valheim self-stutter).");
            }
            else
            {
                ModSettings.Log?.LogInfo(
                    $"[StutterMonitor] Stutter {dtMs:F1} ms — mod work this frame: " +
                    $"ProximityWatcherUpdates={StutterMonitor.ProximityWatcherUpdates} " +
                    $"RadarUpdates={StutterMonitor.RadarUpdates} " +
                    $"AddPinCalls={StutterMonitor.AddPinCalls} " +
                    $"RemovePinCalls={StutterMonitor.RemovePinCalls} " +
                    $"CheckPinCalls={StutterMonitor.CheckPinCalls} " +
                    $"AppendPinsCalls={StutterMonitor.AppendPinsCalls} " +
                    $"IconStampPasses={StutterMonitor.IconStampPasses} " +
                    $"IconStampPinsTouched={StutterMonitor.IconStampPinsTouched} " +
                    $"AutoPinPlaceCalls={StutterMonitor.AutoPinPlaceCalls} " +
                    $"ServerPinRpcCalls={StutterMonitor.ServerPinRpcCalls} " +
                    $"ChunkedSendPinsCalls={StutterMonitor.ChunkedSendPinsCalls}");
            }
        }
        // The counters reset after every frame, whether or not a line was logged, so each report
        // covers exactly one frame.
        StutterMonitor.ResetCounters();
    }
}
