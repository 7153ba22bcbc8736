using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OneMapToRuleThemAll
{
    /// Diagnostic harness.
    ///
    /// Problem: we need a cheap, always-on way to log "which mod work ran
    /// during this frame spike."
    ///
    /// Approach:
    ///   * A `LateUpdate` MonoBehaviour measures Time.unscaledDeltaTime and,
    ///     when the value exceeds StutterThresholdMs, prints a single INFO
    ///     line summarising the per-frame counters. Counters are reset
    ///     unconditionally at the end of each LateUpdate.
    ///   * Mod hot-path methods call the static Add* increment points, which
    ///     only count while the monitor is enabled.
    ///   * No string allocation, no threading and no I/O on the hot path.
    ///
    /// Interpretation on a flagged frame:
    ///   * If every counter is zero → Valheim itself stalled. The mod was
    ///     idle that frame.
    ///   * Otherwise the line lists how often each hot path ran that frame.
    public static class StutterMonitor
    {
        // Server-synced config entries, bound in BindServerEntries.
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// LateUpdate falls back to 75 ms while this entry is still unbound.
        /// </summary>
        public static ConfigEntry<float> ThresholdMs;

        // Counters incremented from mod hot paths. Static fields avoid a
        // singleton dance.
        public static int ProximityWatcherUpdates;
        public static int RadarUpdates;
        public static int AddPinCalls;
        public static int RemovePinCalls;
        public static int CheckPinCalls;
        public static int AppendPinsCalls;
        public static int IconStampPasses;
        public static int IconStampPinsTouched;
        public static int AutoPinPlaceCalls;
        public static int ServerPinRpcCalls;
        public static int ChunkedSendPinsCalls;
        public static int IdentifyCalls;
        public static int IdentifyCacheHits;
        public static int IdentifyCacheMisses;
        public static int AttachTrackerCalls;
        public static int NeighborRefreshCalls;
        public static int CountNearbyObjectsCalls;
        public static int OwnerTests;
        public static int PinIndexRebuilds;
        public static int IconLookupRebuilds;
        public static int PinRelabelCalls;

        // Bind the configuration entries to the .cfg so the user can flip
        // them on without rebuilding.
        public static void BindServerEntries(ConfigFile serverConfig)
        {
            Enabled = serverConfig.Bind("Server._Diagnostics", "1. StutterMonitorEnabled", false,
                "Diagnostic toggle. When true, the mod logs a single line every time the local frame time exceeds StutterThresholdMs, " +
                "listing how many mod hot-path operations ran in that frame. If every counter is zero on a stutter line, " +
                "Valheim itself stalled and the mod was idle. Default false — this is a one-shot debugging tool.");

            ThresholdMs = serverConfig.Bind("Server._Diagnostics", "2. StutterThresholdMs", 75f,
                "Stutter threshold in milliseconds. Frames with unscaledDeltaTime greater than this value are reported by the " +
                "monitor when StutterMonitorEnabled is true. 75 ms ≈ 13.3 fps instantaneous, low enough to catch noticeable " +
                "hitches without flooding the log on a low-end machine that runs steadily at ~30 fps. Range: 16–500.");

            // Per-frame tracker tick budget cap. Diagnostics and budgets
            // share a section so the user sees both knobs in one place.
            TickBudget.MaxPerFrameEntry = serverConfig.Bind("Server._Diagnostics", "3. MaxTrackerTicksPerFrame", 32,
                "Maximum number of mod tracker ticks (ProximityWatcher + RadarPinComponent combined) that may run their EXPENSIVE " +
                "work in a single frame. A tick that finds nothing to do (player out of range, or already handled) is not charged " +
                "against this cap. Anything past the cap defers to the next frame and retries there. Caps the worst-case stutter " +
                "that occurs when many trackers happen to align on a recovery frame after a Valheim-side stall. 32 leaves " +
                "headroom on a steady-state ~60fps frame budget; lower values tighten the cap (smoother but slower drain), " +
                "higher values loosen it (faster drain but bigger spike). Range: 4–512.");

            // Live-tune: re-read into the cached field on every change so
            // the hot path stays a static-field load.
            TickBudget.MaxPerFrame = Mathf.Clamp(TickBudget.MaxPerFrameEntry.Value, 4, 512);
            // The handler applies the same 4–512 clamp as the initial read, so edits take effect
            // without a restart. For example, 1000 becomes 512 and 0 becomes 4.
            TickBudget.MaxPerFrameEntry.SettingChanged += (_, __) =>
                TickBudget.MaxPerFrame = Mathf.Clamp(TickBudget.MaxPerFrameEntry.Value, 4, 512);
        }

        private static StutterMonitorBehaviour _behaviour;

        /// <summary>
        /// This is false until BindServerEntries has run, so any increments made before binding are
        /// dropped.
        /// </summary>
        public static bool DiagnosticsOn =>
            Enabled != null && Enabled.Value;

        // ---------------------------------------------------------------
        // Static increment points — one per hot path we want to attribute
        // ---------------------------------------------------------------

        public static void AddProximityWatcherUpdate()
        {
            // Every increment point is gated the same way, so while the monitor is off, the hot
            // paths pay only a config read and a branch.
            if (DiagnosticsOn) ProximityWatcherUpdates++;
        }

        public static void AddRadarUpdate()
        {
            if (DiagnosticsOn) RadarUpdates++;
        }

        public static void AddAddPinCall()
        {
            if (DiagnosticsOn) AddPinCalls++;
        }

        public static void AddRemovePinCall()
        {
            if (DiagnosticsOn) RemovePinCalls++;
        }

        public static void AddCheckPinCall()
        {
            if (DiagnosticsOn) CheckPinCalls++;
        }

        public static void AddAppendPinsCall()
        {
            if (DiagnosticsOn) AppendPinsCalls++;
        }

        /// Icon-stamper pass; counts both the call and the pins the pass
        /// mutated.
        public static void AddIconStampPass(int touched)
        {
            // IconStampPinsTouched only grows alongside IconStampPasses, which lets
            // AllCountersZero skip it.
            if (!DiagnosticsOn) return;
            IconStampPasses++;
            IconStampPinsTouched += touched;
        }

        public static void AddAutoPinPlaceCall()
        {
            if (DiagnosticsOn) AutoPinPlaceCalls++;
        }

        public static void AddServerPinRpcCall()
        {
            if (DiagnosticsOn) ServerPinRpcCalls++;
        }

        public static void AddChunkedSendPinsCall()
        {
            if (DiagnosticsOn) ChunkedSendPinsCalls++;
        }

        public static void AddIdentifyHit()
        {
            // Every identify counts as either a hit or a miss, so IdentifyCalls always equals
            // IdentifyCacheHits plus IdentifyCacheMisses.
            if (!DiagnosticsOn) return;
            IdentifyCalls++;
            IdentifyCacheHits++;
        }

        public static void AddIdentifyMiss()
        {
            if (!DiagnosticsOn) return;
            IdentifyCalls++;
            IdentifyCacheMisses++;
        }

        public static void AddAttachTrackerCall()
        {
            if (DiagnosticsOn) AttachTrackerCalls++;
        }

        public static void AddNeighborRefreshCall()
        {
            if (DiagnosticsOn) NeighborRefreshCalls++;
        }

        public static void AddCountNearbyObjectsCall()
        {
            if (DiagnosticsOn) CountNearbyObjectsCalls++;
        }

        public static void AddOwnerTests(int n)
        {
            // This adds a batch size rather than 1, so one call can count many tests.
            if (DiagnosticsOn) OwnerTests += n;
        }

        public static void AddPinIndexRebuild()
        {
            if (DiagnosticsOn) PinIndexRebuilds++;
        }

        public static void AddIconLookupRebuild()
        {
            if (DiagnosticsOn) IconLookupRebuilds++;
        }

        public static void AddPinRelabelCall()
        {
            if (DiagnosticsOn) PinRelabelCalls++;
        }

        /// Install the monitor MonoBehaviour. Idempotent — repeated calls are
        /// no-ops after the first one finds an existing instance.
        public static void Install()
        {
            // Unity's overloaded null check also treats a destroyed component as null, so a
            // destroyed monitor is recreated on the next call.
            if (_behaviour != null) return;
            var go = new GameObject("OneMap_StutterMonitor");
            // DontDestroyOnLoad keeps the monitor alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _behaviour = go.AddComponent<StutterMonitorBehaviour>();
        }

        /// <summary>
        /// A new counter must be added here, to AllCountersZero and to the log line. Otherwise it
        /// either accumulates across frames or never shows up in reports.
        /// </summary>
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
            IdentifyCalls = 0;
            IdentifyCacheHits = 0;
            IdentifyCacheMisses = 0;
            AttachTrackerCalls = 0;
            NeighborRefreshCalls = 0;
            CountNearbyObjectsCalls = 0;
            OwnerTests = 0;
            PinIndexRebuilds = 0;
            IconLookupRebuilds = 0;
            PinRelabelCalls = 0;
        }

        /// <summary>
        /// IconStampPinsTouched, IdentifyCacheHits and IdentifyCacheMisses are left out. They only
        /// change together with IconStampPasses or IdentifyCalls, which are checked here.
        /// </summary>
        internal static bool AllCountersZero =>
            ProximityWatcherUpdates == 0 &&
            RadarUpdates == 0 &&
            AddPinCalls == 0 &&
            RemovePinCalls == 0 &&
            CheckPinCalls == 0 &&
            AppendPinsCalls == 0 &&
            IconStampPasses == 0 &&
            AutoPinPlaceCalls == 0 &&
            ServerPinRpcCalls == 0 &&
            ChunkedSendPinsCalls == 0 &&
            IdentifyCalls == 0 &&
            AttachTrackerCalls == 0 &&
            NeighborRefreshCalls == 0 &&
            CountNearbyObjectsCalls == 0 &&
            OwnerTests == 0 &&
            PinIndexRebuilds == 0 &&
            IconLookupRebuilds == 0 &&
            PinRelabelCalls == 0;
    }

    /// Per-frame tracker tick budget. Caps how many mod trackers may run
    /// their EXPENSIVE work in any single frame. The counter resets the
    /// first time it is consulted in a new frame.
    ///
    /// Why: without a cap, many trackers can each run their expensive work
    /// on the same frame after a Valheim-side stall, producing a stutter
    /// that looks like the mod is freezing.
    ///
    /// Only ticks that are about to do real work should charge the budget;
    /// idle ticks remain free.
    public static class TickBudget
    {
        public static ConfigEntry<int> MaxPerFrameEntry;
        /// <summary>
        /// 32 is the cap in force until BindServerEntries replaces it with the clamped config
        /// value.
        /// </summary>
        public static int MaxPerFrame = 32;
        /// <summary>
        /// Unity's frameCount is never -1, so the first TryConsume always starts a fresh frame.
        /// </summary>
        private static int _frameStamp = -1;
        private static int _consumedThisFrame = 0;

        /// Try to consume one slot. Returns false when the per-frame
        /// budget is exhausted; the caller must skip its work this frame.
        public static bool TryConsume()
        {
            // The reset happens lazily on the first call of each frame, so no per-frame hook is
            // needed.
            int currentFrame = UnityEngine.Time.frameCount;
            if (currentFrame != _frameStamp)
            {
                _frameStamp = currentFrame;
                _consumedThisFrame = 0;
            }
            // Because the test is >=, exactly MaxPerFrame calls succeed per frame. With 32, the
            // 33rd call is denied. Denials are not carried over; the caller simply tries again on
            // a later frame.
            if (_consumedThisFrame >= MaxPerFrame)
            {
                PerfGauges.BudgetDenials++;
                return false;
            }
            _consumedThisFrame++;
            return true;
        }
    }

    /// LateUpdate gate. Reports the counters captured this frame when the
    /// frame was slow. Reset runs unconditionally so counters never
    /// accumulate across frames.
    public class StutterMonitorBehaviour : MonoBehaviour
    {
        private void Update()
        {
            // Config-apply scheduler. Runs BEFORE LateUpdate so any apply
            // this frame happens before StutterMonitor's reset.
            ConfigApplyScheduler.Tick();
        }

        private void LateUpdate()
        {
            // The reset still runs when disabled. Counts left from before a mid-frame disable are
            // cleared, so re-enabling starts from zero.
            if (StutterMonitor.Enabled == null || !StutterMonitor.Enabled.Value)
            {
                StutterMonitor.ResetCounters();
                return;
            }

            // unscaledDeltaTime ignores Time.timeScale, so a paused or slowed game cannot hide a
            // stall. For example, 0.1 s gives 100 ms, which exceeds the default 75.
            float ms = Time.unscaledDeltaTime * 1000f;
            float threshold = StutterMonitor.ThresholdMs != null
                ? StutterMonitor.ThresholdMs.Value : 75f;

            // The comparison is strict, so a frame exactly at the threshold is not reported.
            if (ms > threshold)
            {
                if (StutterMonitor.AllCountersZero)
                {
                    ModSettings.Log?.LogInfo(string.Format(
                        "[StutterMonitor] Stutter {0:F1} ms — mod IDLE this frame (Valheim self-stutter).", ms));
                }
                else
                {
                    // The string is concatenated only on a flagged frame, so normal frames
                    // allocate nothing here.
                    ModSettings.Log?.LogInfo(
                        "[StutterMonitor] Stutter " + ms.ToString("F1") + " ms — mod work this frame: " +
                        "ProximityWatcherUpdates=" + StutterMonitor.ProximityWatcherUpdates +
                        " RadarUpdates=" + StutterMonitor.RadarUpdates +
                        " AddPinCalls=" + StutterMonitor.AddPinCalls +
                        " RemovePinCalls=" + StutterMonitor.RemovePinCalls +
                        " CheckPinCalls=" + StutterMonitor.CheckPinCalls +
                        " AppendPinsCalls=" + StutterMonitor.AppendPinsCalls +
                        " IconStampPasses=" + StutterMonitor.IconStampPasses +
                        " IconStampPinsTouched=" + StutterMonitor.IconStampPinsTouched +
                        " AutoPinPlaceCalls=" + StutterMonitor.AutoPinPlaceCalls +
                        " ServerPinRpcCalls=" + StutterMonitor.ServerPinRpcCalls +
                        " ChunkedSendPinsCalls=" + StutterMonitor.ChunkedSendPinsCalls +
                        " IdentifyCalls=" + StutterMonitor.IdentifyCalls +
                        " IdentifyCacheHits=" + StutterMonitor.IdentifyCacheHits +
                        " IdentifyCacheMisses=" + StutterMonitor.IdentifyCacheMisses +
                        " AttachTrackerCalls=" + StutterMonitor.AttachTrackerCalls +
                        " NeighborRefreshCalls=" + StutterMonitor.NeighborRefreshCalls +
                        " CountNearbyObjectsCalls=" + StutterMonitor.CountNearbyObjectsCalls +
                        " OwnerTests=" + StutterMonitor.OwnerTests +
                        " PinIndexRebuilds=" + StutterMonitor.PinIndexRebuilds +
                        " IconLookupRebuilds=" + StutterMonitor.IconLookupRebuilds +
                        " PinRelabelCalls=" + StutterMonitor.PinRelabelCalls);
                }
            }

            // The reset must stay after the report, or the report would always read zero.
            StutterMonitor.ResetCounters();
        }
    }
}
