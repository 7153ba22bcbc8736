using System;
using UnityEngine;

namespace OneMapToRuleThemAll
{
    /// <summary>
    /// Per-object component that places or updates the discovery pin for its keyword at most once
    /// per entry into the player's range. The latch clears when the player leaves.
    /// </summary>
    public class ProximityWatcher : MonoBehaviour
    {
        string _keyword;
        Func<float> _getRadius;
        bool _inRange = false;
        /// <summary>
        /// float.MinValue means "never counted". It makes the recount interval count as elapsed and
        /// the age read as -1.
        /// </summary>
        float _lastCountTime = float.MinValue;
        float _updateTimer = 0f;
        int _lastCount = 0;
        public string Keyword => _keyword;

        // One-line snapshot of the state machine for diagnostics.
        public string DescribeDecisionState()
        {
            var player = Player.m_localPlayer;
            float radius = _getRadius != null ? _getRadius() : -1f;
            float playerDist = player != null ? Vector3.Distance(player.transform.position, transform.position) : -1f;
            float countAge = _lastCountTime <= float.MinValue ? -1f : Time.time - _lastCountTime;
            return $"kw='{_keyword}' inRange={_inRange} detectRadius={radius:0.#} " +
                   $"playerDist={playerDist:0.#} lastCount={_lastCount} lastCountAge={countAge:0.#}s";
        }

        /// <summary>
        /// Must run before the first Update. _getRadius is called there without a null check.
        /// </summary>
        public void Initialize(string keyword, float detectionRadius)
        {
            _keyword = keyword;
            // Lambdas so the radius is read live from the current config on every check.
            switch (AutoPinConfig.AutoPinTypeFor(keyword)) {
                case AutoPinConfig.AutoPinType.Ore: _getRadius = () => ServerGlobalConfig.ActiveOreAutoPin; break;
                case AutoPinConfig.AutoPinType.Location: _getRadius = () => ServerGlobalConfig.ActiveLocationAutoPin; break;
                default: _getRadius = () => ServerGlobalConfig.ActivePickableAutoPin; break;
            }
            _updateTimer = UnityEngine.Random.Range(0f, ModSettings.ActiveUpdateThrottleInterval); // stagger so discoveries spread across frames
        }

        // Reset state machine so the next Update tick re-evaluates against the current
        // pin set + radius.
        public void ResetForConfigChange()
        {
            _inRange = false;
            _lastCount = 0;
            // With the sentinel time, the next in-range tick always takes a fresh count instead of
            // reusing the cache.
            _lastCountTime = float.MinValue;
        }

        void Update()
        {
            if (!ModSettings.ModActive) return;
            if (!AutoPinConfig.ClientActive) return; // watcher root may persist past disable; Update keeps firing (Unity lifecycle) but must no-op
            _updateTimer -= Time.deltaTime;
            if (_updateTimer > 0)
                return;
            // Jitter of ±10% keeps staggered watchers from drifting back into step. An interval of
            // 2s gives 1.8–2.2s.
            _updateTimer = ModSettings.ActiveUpdateThrottleInterval * UnityEngine.Random.Range(0.9f, 1.1f);
            PerfGauges.ProximityTicksRun++;

            var player = Player.m_localPlayer;
            if (player == null) {
                PerfGauges.ProximityTicksBlocked++;
                return;
            }
            float radius = _getRadius();
            // Comparing squared distances avoids a square root. Leaving range clears the latch so
            // re-entry evaluates again.
            if ((player.transform.position - transform.position).sqrMagnitude > radius * radius) {
                PerfGauges.ProximityTicksIdle++;
                _inRange = false;
                return;
            }
            // Already handled during this visit, so nothing more runs until the player leaves and
            // returns.
            if (_inRange) {
                PerfGauges.ProximityTicksLatched++;
                return;
            }
            // Hold off until the initial pin snapshot arrives when anchors sync to a server.
            if (AutoPinConfig.SyncsToServer && !MapStateRepository.InitialPinsReceived) {
                PerfGauges.ProximityTicksBlocked++;
                return;
            }
            if (!TickBudget.TryConsume()) {
                // Retry shortly rather than going back on the long cadence.
                // _inRange stays false so we re-enter Update.
                PerfGauges.ProximityTicksDenied++;
                _updateTimer = 0f;
                return;
            }
            StutterMonitor.AddProximityWatcherUpdate();
            _inRange = true;
            var existing = AutoPinPlacer.FindNearbyPin(transform.position, _keyword);
            // Only recount when no anchor exists or the recount interval has elapsed;
            // the cached _lastCount is used while throttled.
            int count;
            // When an anchor exists but its area is not fully loaded, the sweep is skipped
            // (count 0) so an under-counted reading never overwrites the anchor.
            bool loadedCountScored = false;
            if (existing != null &&
                Time.time - _lastCountTime < ModSettings.ActiveQuantityRecountInterval) {
                count = _lastCount;
            } else {
                // The sweep centres on the existing anchor so its count covers the anchor's own
                // cluster.
                Vector3 sweepCenter = existing != null ? existing.Pos : transform.position;
                float sweepSpan = AutoPinConfig.ClusterRadiusFor(_keyword);
                if (existing != null && !AutoPinPlacer.SweepFullyLoaded(sweepCenter, sweepSpan, player))
                {
                    count = AutoPinPlacer.CountUnknown; // incomplete load
                }
                else
                {
                    count = AutoPinPlacer.CountNearbyObjects(sweepCenter, _keyword, sweepSpan);
                }
                // A zero count leaves the cache and its timestamp unchanged, so a later visit
                // still recounts.
                if (count != AutoPinPlacer.CountUnknown) {
                    _lastCount = count;
                    _lastCountTime = Time.time;
                    loadedCountScored = true;
                }
            }
            // A new pin is placed with a count of at least 1, even when the sweep found nothing.
            bool placed = false;
            if (existing != null) {
                // A zero count (unloaded area or empty sweep) leaves the anchor's stored count
                // unchanged.
                if (count != AutoPinPlacer.CountUnknown)
                    AutoPinPlacer.UpdateDiscoveryPin(existing, count, _keyword);
            }
            else if (!ServerGlobalConfig.ActiveAutoPinPrevention ||
                     !PreventionPins.AnyWithin(transform.position, ServerGlobalConfig.ActiveAutoPinPreventionRadius)) {
                // No anchor here and nothing nearby protects it — claim the spot.
                AutoPinPlacer.PlaceDiscoveryPin(transform.position, Mathf.Max(1, count), _keyword);
                placed = true;
            }
            // Recompute counts of other pins within one cluster radius, only when a pin was
            // just placed or a fresh count was taken; nothing to refresh otherwise.
            if (placed | loadedCountScored)
                AutoPinPlacer.RefreshNeighborCounts(existing != null ? existing.Pos : transform.position,
                    _keyword, placed);
        }
    }
}
