/*
 * Attached to a world object to show it on the minimap radar while the local player is near.
 * Initialize picks which category radius applies to the keyword; Update then checks distance at a
 * throttled, jittered interval and registers with or unregisters from RadarClusterManager. Leaving
 * uses a 2 m wider radius than entering, and destruction unregisters.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace OneMapToRuleThemAll;

public class RadarPinComponent : MonoBehaviour
{
    private string _keyword;
    private bool   _registered = false;
    private bool   _isCritter  = false; 

    /// <summary>
    /// Read on each check, so changes to the category's active radius apply without
    /// re-initializing.
    /// </summary>
    private System.Func<float> _getCategoryRadius;

    private float _updateTimer = 0f;

    public string Keyword => _keyword;

    public void ClearRegistration() => _registered = false;

    /// <summary>
    /// Must be called before Update runs checks. Categories are searched in order pickable radar
    /// keywords, ore radar, location radar, critter keywords; the first match fixes the radius
    /// source, and no match falls back to 6 m.
    /// </summary>
    public void Initialize(string keyword)
    {
        _keyword     = keyword;
        
        
        // A random first delay spreads the first checks of many components over one interval.
        _updateTimer = Random.Range(0f, ModSettings.ActiveUpdateThrottleInterval);

        foreach (PickableCategory cat in WorldObjectConfig.PickableCategories)
        {
            foreach (string kw in cat.RadarKeywords)
            {
                if (string.Equals(kw, keyword, System.StringComparison.OrdinalIgnoreCase))
                {
                    PickableCategory capturedPickCat = cat;
                    _getCategoryRadius = () => capturedPickCat.ActiveRadarRadius;
                    return;
                }
            }
        }

        foreach (string kw in WorldObjectConfig.OresRadar)
        {
            if (string.Equals(kw, keyword, System.StringComparison.OrdinalIgnoreCase))
            {
                _getCategoryRadius = () => WorldObjectConfig.ActiveOresRadarRadius;
                return;
            }
        }

        foreach (string kw in WorldObjectConfig.LocationsRadar)
        {
            if (string.Equals(kw, keyword, System.StringComparison.OrdinalIgnoreCase))
            {
                _getCategoryRadius = () => WorldObjectConfig.ActiveLocationsRadarRadius;
                return;
            }
        }

        
        
        foreach (BiomeCritterCategory cat in WorldObjectConfig.BiomeCritterCategories)
        {
            foreach (string kw in cat.Keywords)
            {
                if (string.Equals(kw, keyword, System.StringComparison.OrdinalIgnoreCase))
                {
                    _isCritter = true; 
                    BiomeCritterCategory capturedCat = cat;
                    _getCategoryRadius = () => capturedCat.ActiveRadarRadius; 
                    return;
                }
            }
        }

        
        _getCategoryRadius = () => 6f;
    }

    private void Update()
    {
        
        if (!ModSettings.ModActive || !RadarConfig.ClientActive)
        {
            if (_registered)
            {
                RadarClusterManager.Unregister(this, _keyword);
                _registered = false;
            }
            return;
        }

        
        _updateTimer -= Time.deltaTime;
        if (_updateTimer > 0f) return; 

        
        
        // When the shared budget is spent the timer stays at or below zero, so the check is
        // retried next frame.
        if (!TickBudget.TryConsume())
            return; 

        // Each interval is jittered by plus or minus 10 percent to keep components from syncing up
        // again.
        _updateTimer = ModSettings.ActiveUpdateThrottleInterval * Random.Range(0.9f, 1.1f);
        StutterMonitor.AddRadarUpdate();

        Player player = Player.m_localPlayer;
        if (player == null) return;

        float sqrDist  = (player.transform.position - transform.position).sqrMagnitude;
        bool catEnabled = WorldObjectConfig.IsKeywordRadarVisible(_keyword);
        float catRadius = _getCategoryRadius();
        // Hysteresis: with a 50 m radius the pin is added inside 50 m but removed only beyond 52
        // m, so standing at the edge does not flicker it.
        float hysteresis = catRadius + 2f;

        if (catEnabled && sqrDist < catRadius * catRadius && !_registered)
        {
            // Without a minimap nothing registers; the timer has been reset, so this is retried
            // after the next interval.
            if (MinimapProxy.Instance == null) return; 
            
            float clusterRadius = _isCritter ? RadarConfig.ActiveCritterClusterRadius
                                             : RadarConfig.ActiveClusterRadius;
            // Register can fail to make a pin; the flag then stays false and the next check tries
            // again.
            _registered = RadarClusterManager.Register(this, _keyword,
                transform.position, clusterRadius);
        }
        else if (_registered && (!catEnabled || sqrDist > hysteresis * hysteresis))
        {
            RadarClusterManager.Unregister(this, _keyword);
            _registered = false;
        }
        else if (_registered)
        {
            
            RadarClusterManager.UpdatePosition(this, _keyword, transform.position);
        }
    }

    private void OnDestroy()
    {
        if (_registered)
        {
            RadarClusterManager.Unregister(this, _keyword);
            _registered = false;
        }
    }
}
