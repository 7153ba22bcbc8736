using System;
using UnityEngine;

namespace OneMapToRuleThemAll
{
    /// <summary>
    /// Debounces "config ⇒ world" actions (broadcast / re-scan / pin annex / radar).
    /// Without this, holding ⟵⟶ fires a broadcast + a full re-scan on every single
    /// value change and starves the main thread.
    ///
    /// Actions mark a *pending* piece of work and reset a quiet window; <see cref="Tick"/>
    /// runs the pending work only after the window has been quiet, coalescing any number
    /// of rapid changes into ONE execution.
    /// A hard deadline forces the work through during a continuous stream so it can't
    /// starve forever.
    /// </summary>
    public static class ConfigApplyScheduler
    {
        /// <summary>
        /// Flags combine with OR, so one batch can hold several kinds of work, and each kind runs
        /// at most once per batch.
        /// </summary>
        [Flags]
        public enum Work
        {
            None            = 0,
            ReloadBroadcast = 1 << 0, // ServerGlobalConfig.Reload
            BroadcastCatalog= 1 << 1, // WorldObjectConfig.BroadcastCatalog
            RadarReset      = 1 << 2, // RadarClusterManager.ClearAndReset
            RadarLabels     = 1 << 3,// RadarClusterManager.RefreshAllLabels
            ReScan          = 1 << 4, // ObjectTracker.ReScanForKeywordChanges
            AppendPins      = 1 << 5, // MapPinSynchronizer.AppendPins
        }

        // Quiet window: run once the last request is this old (absorbs a held-⟵/⟶ stream).
        private const float QuietPeriodSeconds = 0.3f;
        // Hard ceiling: during a continuous stream, force the work through this often.
        private const float MaxDeferralSeconds = 2.0f;

        private static Work _pending = Work.None;
        private static float _lastRequestTime;
        private static float _firstRequestTime;

        public static void Request(Work work)
        {
            if (work == Work.None) return;
            // The deadline counts from the first request of a batch and is set only while nothing
            // is pending. For example, with requests every 0.1 s the quiet check never passes, but
            // the deadline forces a run 2.0 s after the first request.
            if (_pending == Work.None) _firstRequestTime = Time.realtimeSinceStartup;
            _pending |= work;
            // Every request pushes the quiet window back, so a held key keeps deferring until 0.3
            // s of silence or the deadline.
            _lastRequestTime = Time.realtimeSinceStartup;
        }

        /// <summary>Drop any pending work.</summary>
        public static void Cancel() => _pending = Work.None;

        internal static void Tick()
        {
            if (_pending == Work.None) return;
            float now = Time.realtimeSinceStartup;
            bool quiet    = now - _lastRequestTime  >= QuietPeriodSeconds;
            bool deadline = now - _firstRequestTime >= MaxDeferralSeconds;
            if (!quiet && !deadline) return;
            RunPending();
        }

        private static void RunPending()
        {
            // The pending work is cleared before the actions run. A Request made from inside an
            // action then starts a new batch instead of being wiped afterwards.
            Work work = _pending;
            _pending = Work.None;

            // Actions always run in this fixed order (reload, catalog, radar, re-scan, pins),
            // whatever order they were requested in.
            if ((work & Work.ReloadBroadcast) != 0)
                Run("Reload",           ServerGlobalConfig.Reload);
            if ((work & Work.BroadcastCatalog) != 0)
                Run("BroadcastCatalog", WorldObjectConfig.BroadcastCatalog);
            if ((work & Work.RadarReset) != 0)
                Run("RadarReset",       RadarClusterManager.ClearAndReset);
            if ((work & Work.RadarLabels) != 0)
                Run("RadarLabels",      RadarClusterManager.RefreshAllLabels);
            if ((work & Work.ReScan) != 0)
                Run("ReScan",           ObjectTracker.ReScanForKeywordChanges);
            if ((work & Work.AppendPins) != 0)
                Run("AppendPins",       MapPinSynchronizer.AppendPins);
        }

        private static void Run(string label, Action action)
        {
            // Each action is isolated, so one failure is logged and the remaining actions in the
            // batch still run. A failed action is not retried.
            try { action(); }
            catch (Exception e) { ModSettings.Log?.LogWarning($"[ConfigApply] {label} failed: {e.Message}"); }
        }
    }
}
