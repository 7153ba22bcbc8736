/*
 * Groups radar components that share a keyword into clusters, each backed by one minimap pin whose
 * label shows the abbreviation and, for more than one member, the member count. Components join
 * the first cluster of their keyword whose anchor lies within the cluster radius; leaving the last
 * member removes the pin and the cluster. The anchor follows a lone member or the average position
 * of several. Clear drops pins without telling components, while ClearAndReset also resets their
 * registration flag so they register again.
 */
using System.Collections.Generic;
using Splatform;
using UnityEngine;

namespace OneMapToRuleThemAll;

public static class RadarClusterManager
{
    /// <summary>
    /// Keyword to its clusters, compared without case; a keyword's entry is removed once its list
    /// empties.
    /// </summary>
    private static readonly Dictionary<string, List<RadarCluster>> _clusters
        = new Dictionary<string, List<RadarCluster>>(System.StringComparer.OrdinalIgnoreCase);

    
    
    /// <summary>
    /// Returns whether the component now belongs to a cluster; the caller stores this as its
    /// registered flag. A radius of zero or less turns grouping off, so each component gets its own
    /// cluster and pin.
    /// </summary>
    public static bool Register(RadarPinComponent component, string keyword,
                                Vector3 pos, float clusterRadius)
    {
        if (!_clusters.TryGetValue(keyword, out List<RadarCluster> list))
        {
            list = new List<RadarCluster>();
            _clusters[keyword] = list;
        }

        
        RadarCluster target = null;
        if (clusterRadius > 0f)
        {
            foreach (RadarCluster cluster in list)
            {
                // The first cluster in list order within range wins, even if a later one is
                // nearer.
                if (Vector3.Distance(cluster.Anchor, pos) <= clusterRadius)
                {
                    target = cluster;
                    break;
                }
            }
        }

        
        bool created = target == null;
        if (created)
            target = new RadarCluster { Keyword = keyword, Anchor = pos };

        
        // Only a new cluster lacks a pin here; the label starts without a count and is updated
        // after the member is added.
        if (target.PinData == null)
        {
            string abbr    = AutoPinConfig.GetAbbreviation(keyword);
            string label   = RadarConfig.ActivePinText ? abbr : "";
            target.PinData = MinimapProxy.AddPin(MinimapProxy.Instance,
                target.Anchor, Minimap.PinType.BossStone,
                label, false, false, 0L, new PlatformUserID(""));

            if (target.PinData != null && RadarIconLoader.TryGetIcon(keyword, out Sprite icon))
                target.PinData.m_icon = icon;
        }

        if (target.PinData == null)
        {
            
            // If the pin could not be made, a keyword list that is still empty is dropped so no
            // empty entry remains.
            if (created && list.Count == 0) _clusters.Remove(keyword);
            return false;
        }

        if (created)
            list.Add(target);

        target.Members.Add(component);
        UpdateClusterLabel(target);
        return true;
    }

    
    /// <summary>
    /// Finds the owning cluster by a linear search over the keyword's clusters; a component not
    /// found is ignored. Failures while removing the pin are swallowed so the cluster is still
    /// dropped.
    /// </summary>
    public static void Unregister(RadarPinComponent component, string keyword)
    {
        if (!_clusters.TryGetValue(keyword, out List<RadarCluster> list)) return;

        RadarCluster owner = null;
        
        foreach (RadarCluster cluster in list)
        {
            if (cluster.Members.Contains(component)) { owner = cluster; break; }
        }
        if (owner == null) return;

        owner.Members.Remove(component);

        if (owner.Members.Count == 0)
        {
            
            if (owner.PinData != null && MinimapProxy.Instance != null)
            {
                try { MinimapProxy.RemovePin(MinimapProxy.Instance, owner.PinData); }
                catch { }
            }
            list.Remove(owner);

            if (list.Count == 0)
                _clusters.Remove(keyword);
        }
        else
        {
            UpdateClusterLabel(owner);
        }
    }

    
    
    
    /// <summary>
    /// A single member moves the anchor and pin to its new position; with several members the
    /// anchor becomes their mean transform position, e.g. members at x=0 and x=10 put it at x=5.
    /// Later Register calls measure distance to this moved anchor.
    /// </summary>
    public static void UpdatePosition(RadarPinComponent component, string keyword, Vector3 pos)
    {
        if (!_clusters.TryGetValue(keyword, out List<RadarCluster> list)) return;

        foreach (RadarCluster cluster in list)
        {
            if (!cluster.Members.Contains(component)) continue;

            if (cluster.Members.Count == 1)
            {
                
                cluster.Anchor = pos;
                if (cluster.PinData != null) cluster.PinData.m_pos = pos;
            }
            else
            {
                
                Vector3 sum = Vector3.zero;
                foreach (RadarPinComponent m in cluster.Members) sum += m.transform.position;
                cluster.Anchor = sum / cluster.Members.Count;
                if (cluster.PinData != null) cluster.PinData.m_pos = cluster.Anchor;
            }
            break;
        }
    }

    
    /// <summary>
    /// Label is empty when pin text is off, the bare abbreviation for one member, else
    /// "abbreviation count", e.g. "Cu 3".
    /// </summary>
    private static void UpdateClusterLabel(RadarCluster cluster)
    {
        if (cluster.PinData == null) return;

        int  count = cluster.Members.Count;
        string abbr = AutoPinConfig.GetAbbreviation(cluster.Keyword);
        string label = RadarConfig.ActivePinText
            ? (count == 1 ? abbr : $"{abbr} {count}")
            : "";

        cluster.PinData.m_name = label;
    }

    /// <summary>
    /// Each pin is removed and added anew at its anchor with the current abbreviation, text setting
    /// and icon rather than edited in place. If the new pin cannot be made the cluster keeps its
    /// members with no pin, and later label updates skip it.
    /// </summary>
    public static void RefreshAllLabels()
    {
        if (MinimapProxy.Instance == null) return;

        foreach (List<RadarCluster> list in _clusters.Values)
        {
            foreach (RadarCluster cluster in list)
            {
                if (cluster.PinData == null) continue;

                
                try { MinimapProxy.RemovePin(MinimapProxy.Instance, cluster.PinData); }
                catch { }

                
                string abbr  = AutoPinConfig.GetAbbreviation(cluster.Keyword);
                int    count = cluster.Members.Count;
                string label = RadarConfig.ActivePinText
                    ? (count == 1 ? abbr : $"{abbr} {count}")
                    : "";

                cluster.PinData = MinimapProxy.AddPin(
                    MinimapProxy.Instance,
                    cluster.Anchor,
                    Minimap.PinType.BossStone,
                    label, false, false, 0L, new PlatformUserID(""));

                if (cluster.PinData != null && RadarIconLoader.TryGetIcon(cluster.Keyword, out Sprite icon))
                    cluster.PinData.m_icon = icon;
            }
        }
    }

    
    
    /// <summary>
    /// Removes every pin and forgets all clusters, but leaves the components' registered flags set;
    /// use ClearAndReset when they must register again.
    /// </summary>
    public static void Clear()
    {
        foreach (List<RadarCluster> list in _clusters.Values)
        {
            foreach (RadarCluster cluster in list)
            {
                if (cluster.PinData != null && MinimapProxy.Instance != null)
                {
                    try { MinimapProxy.RemovePin(MinimapProxy.Instance, cluster.PinData); }
                    catch { }
                }
            }
        }
        _clusters.Clear();
    }

    public static void ClearAndReset()
    {
        // Members are gathered before Clear empties the dictionary, since afterwards they can no
        // longer be found.
        var allMembers = new List<RadarPinComponent>();
        foreach (var list in _clusters.Values)
            foreach (var cluster in list)
                allMembers.AddRange(cluster.Members);

        Clear();

        foreach (var member in allMembers)
            member.ClearRegistration();
    }
}
