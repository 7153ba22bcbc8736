using System;
using UnityEngine;

namespace OneMapToRuleThemAll
{
    /// <summary>
    /// Per-object radar driver. It registers with RadarClusterManager when the player comes close
    /// and unregisters when the player leaves.
    /// </summary>
    public class RadarPinComponent : MonoBehaviour
    {
        private string _keyword;
        private bool   _isCreature;
        private bool   _registered;
        private Func<float> _getCategoryRadius;

        // Staggered timer — each instance runs at a random phase
        private float _updateTimer;

        public string Keyword => _keyword;

        // Drop the registration flag WITHOUT a cluster removal; the next tick re-registers.
        public void ClearRegistration() { _registered = false; }

        public void Initialize(string keyword)
        {
            _keyword = keyword;
            // A random first delay spreads the first ticks of objects created in the same frame.
            _updateTimer = UnityEngine.Random.Range(0f, ModSettings.ActiveUpdateThrottleInterval);

            var category = WorldObjectConfig.RadarCategoryFor(keyword);
            switch (category)
            {
                case WorldObjectConfig.RadarCategory.Pickable:
                    // The radius is read through a delegate on every tick, so a change in server
                    // limits applies without calling Initialize again.
                    _isCreature = false; _getCategoryRadius = () => ServerGlobalConfig.ActivePickableRadar; break;
                case WorldObjectConfig.RadarCategory.Ore:
                    _isCreature = false; _getCategoryRadius = () => ServerGlobalConfig.ActiveOreRadar; break;
                case WorldObjectConfig.RadarCategory.Location:
                    _isCreature = false; _getCategoryRadius = () => ServerGlobalConfig.ActiveLocationRadar; break;
                case WorldObjectConfig.RadarCategory.Creature:
                    _isCreature = true; _getCategoryRadius = () => ServerGlobalConfig.ActiveCreatureRadar; break;
                default:
                    _isCreature = false; _getCategoryRadius = () => 6f; break; // other sources
            }
        }

        private void Update()
        {
            if (!ModSettings.ModActive || !RadarConfig.ClientActive)
            {
                // When the mod or radar is switched off, the object's claim is released right
                // away, whatever the timer says.
                if (_registered)
                {
                    RadarClusterManager.Unregister(this, _keyword);
                    _registered = false;
                }
                return;
            }

            // Timer gates the whole update - both registration and position updates at once
            _updateTimer -= Time.deltaTime;
            if (_updateTimer > 0f) return;

            // Staggered with ±10% jitter — keep instances from syncing back into a single burst period
            _updateTimer = ModSettings.ActiveUpdateThrottleInterval * UnityEngine.Random.Range(0.9f, 1.1f);

            // Example: an interval of 1 s puts the next tick between 0.9 and 1.1 s away.
            PerfGauges.RadarTicksRun++;
            var player = Player.m_localPlayer;
            if (player == null) { PerfGauges.RadarTicksBlocked++; return; }

            // Squared distances only
            float distSqr = (player.transform.position - transform.position).sqrMagnitude;
            float radius = _getCategoryRadius();
            // Hysteresis: with a radius of 30 the object registers under 30 and stays registered
            // until it is beyond 32.
            float spawnRadius = radius + 2f; // small buffer prevents ping-pong
            bool playerClose = distSqr < radius * radius;
            bool playerInSpawnRange = distSqr <= spawnRadius * spawnRadius;

            // IDLE fast path: nothing close and not registered — the visibility lookup is skipped
            if (!_registered && !playerClose)
            {
                // Out of range and unregistered, so the keyword visibility lookup is skipped.
                PerfGauges.RadarTicksIdle++;
                return;
            }

            // Keyword-based visibility of this radar category
            bool visible = WorldObjectConfig.IsKeywordRadarVisible(_keyword, _isCreature);

            if (!_registered && !visible)
            {
                PerfGauges.RadarTicksIdle++;
                return;
            }
            // Frame budget: when exhausted, retry on the next frame
            if (!TickBudget.TryConsume())
            {
                PerfGauges.RadarTicksDenied++;
                // Zero makes the next frame's decrement drop below zero, so the object is retried
                // one frame later.
                _updateTimer = 0f; // retry next frame
                return;
            }

            StutterMonitor.AddRadarUpdate();

            // Radar prevention: a prevention pin within the configured radius drops the pin
            bool trackable = visible
                && (!ServerGlobalConfig.ActiveRadarPrevention
                    || !PreventionPins.AnyWithin(transform.position, ServerGlobalConfig.ActiveRadarPreventionRadius));

            // Register on entry when the player is within the category radius and the minimap exists
            if (trackable && playerClose && !_registered && MinimapProxy.Instance != null)
            {
                // A false result keeps the object unregistered, so a later tick tries again.
                _registered = RadarClusterManager.Register(this, _keyword, transform.position, RadarConfig.ActiveClusterRadius);
            }
            // Unregister only when out of the actual spawn range — buffers prevent ping-pong
            // (makes no sense showing a pin on the map without the actual object)
            else if (_registered && (!trackable || !playerInSpawnRange))
            {
                // This also fires when the object is no longer trackable, meaning it is hidden or
                // near a prevention pin, even if the player is close.
                RadarClusterManager.Unregister(this, _keyword);
                _registered = false;
            }
            else if (_registered)
            {
                // Position update - mainly matters for clusters (static single pins just re-set the same value)
                RadarClusterManager.UpdatePosition(this, _keyword, transform.position);
            }
            else
            {
                PerfGauges.RadarTicksIdle++; // unregistered and not due to register: nothing to change
            }
        }

        private void OnDestroy()
        {
            // Cluster survives while members remain
            if (_registered)
            {
                RadarClusterManager.Unregister(this, _keyword);
                _registered = false;
            }
        }
    }
}
