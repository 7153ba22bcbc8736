using System;
using System.Collections.Generic;
using UnityEngine;

namespace OneMapToRuleThemAll
{
    /// <summary>
    /// One minimap pin that stands for one or more objects with the same keyword.
    /// </summary>
    public class RadarCluster
    {
        public string   Keyword;
        public Vector3  Anchor;          // Pin position: the single member's position or the members' centroid
        public List<RadarPinComponent> Members = new List<RadarPinComponent>();
        // The single vanilla pin representing all members of this cluster
        public Minimap.PinData PinData;
        // Last rendered pin TEXT: stacked icons are identical, so the cluster
        // count changes the label but not the icon - the label is the rebuild key
        public string RenderedLabel;
    }

    /// <summary>
    /// Keyword lists are removed once they become empty, so _clusters never holds an empty list.
    /// </summary>
    public static class RadarClusterManager
    {
        // Outer list keyed case-insensitively by keyword
        private static readonly Dictionary<string, List<RadarCluster>> _clusters =
            new Dictionary<string, List<RadarCluster>>(StringComparer.OrdinalIgnoreCase);

        // Native pins our radar added through AddRadarPin — and only those. Every radar removal
        // in this type goes through RemoveRadarPin, so no pin the radar did not create is touched.
        private static readonly HashSet<Minimap.PinData> _radarPins = new HashSet<Minimap.PinData>();

        public static bool IsRadarPin(Minimap.PinData pin) { return pin != null && _radarPins.Contains(pin); }

        // A pin destroyed elsewhere: if it is ours, the owning cluster is dropped and its members
        // are reset so they re-register on a later tick.
        public static bool NotePinDestroyed(Minimap.PinData pin)
        {
            // If Remove reports false, the pin was not made by AddRadarPin, or it was already
            // released.
            if (pin == null || !_radarPins.Remove(pin))
                return false; // not ours — let the retirement proceed untouched

            foreach (var kv in _clusters)
            {
                var list = kv.Value;
                for (int i = 0; i < list.Count; i++)
                {
                    var cluster = list[i];
                    if (!ReferenceEquals(cluster.PinData, pin)) continue;

                    cluster.PinData = null;
                    cluster.RenderedLabel = null;
                    // Members are reset with ClearRegistration, not Unregister, because their
                    // cluster and pin no longer exist.
                    var members = cluster.Members.ToArray();
                    list.RemoveAt(i);
                    // The method returns right after changing _clusters, so the foreach enumerator
                    // is never advanced after the change.
                    if (list.Count == 0) _clusters.Remove(kv.Key);
                    foreach (var member in members)
                    {
                        if (member != null) member.ClearRegistration(); // no cluster removal can follow
                    }
                    return true;
                }
            }
            // The pin was tracked, but no cluster held it. Dropping it from tracking still counts
            // as handled.
            return true;
        }

        // Adds a radar pin and registers it as ours.
        private static Minimap.PinData AddRadarPin(Vector3 pos, string label)
        {
            // Every radar pin uses the same pin type. The per-keyword sprite is set on the pin
            // after it is created.
            const Minimap.PinType type = Minimap.PinType.Icon3;
            const bool save = false;
            const bool isChecked = false;
            const long ownerId = 0L;
            var ownerUID = new Splatform.PlatformUserID("");

            var pin = MinimapProxy.AddPin(MinimapProxy.Instance, pos, type, label, save, isChecked, ownerId, ownerUID);
            // Only a non-null pin is tracked, which keeps _radarPins free of nulls.
            if (pin != null) _radarPins.Add(pin);
            return pin;
        }

        // The one radar-pin removal point.
        private static void RemoveRadarPin(Minimap.PinData pin)
        {
            if (pin == null) return;
            // Tracking is dropped before the native removal. If that removal throws, or there is
            // no minimap, the pin is still no longer treated as ours.
            _radarPins.Remove(pin);
            if (MinimapProxy.Instance == null) return;
            try
            {
                MinimapProxy.RemovePin(MinimapProxy.Instance, pin);
            }
            catch { }
        }

        // Registers a pin for tracking - matches to an existing cluster within clusterRadius or starts a new one.
        // clusterRadius == 0 disables stacking: the pin always gets its own pin.
        // Returns false when no pin could be added, so a later tick retries the registration.
        public static bool Register(RadarPinComponent component, string keyword, Vector3 pos, float clusterRadius)
        {
            List<RadarCluster> keywordClusters;
            if (!_clusters.TryGetValue(keyword, out keywordClusters))
            {
                keywordClusters = new List<RadarCluster>();
                _clusters[keyword] = keywordClusters;
            }

            RadarCluster match = null;
            if (clusterRadius > 0f)
            {
                // The radius is squared and compared with the XZ distance, so height is ignored.
                // Example: radius 5 gives 25, and an object 3 and 4 units away counts (9 + 16 =
                // 25). The first cluster in list order wins, not the nearest.
                float clusterRadiusSqr = clusterRadius * clusterRadius;
                foreach (var cluster in keywordClusters)
                {
                    if (AutoPinPlacer.DistSqrXZ(cluster.Anchor, pos) <= clusterRadiusSqr)
                    {
                        match = cluster;
                        break;
                    }
                }
            }

            bool isNew = match == null;
            if (isNew)
            {
                match = new RadarCluster { Keyword = keyword, Anchor = pos };
            }

            // A matched cluster can be left without a pin after a failed rebuild. It gets a new
            // pin here.
            if (match.PinData == null)
            {
                Sprite icon;
                bool hasIcon = RadarIconLoader.TryGetIcon(keyword, out icon);

                // The pin is built with a count of 1. UpdateClusterLabel corrects the text once
                // the member has been added.
                string label = LabelFor(match.Keyword, 1, hasIcon);
                match.PinData = AddRadarPin(match.Anchor, label);
                match.RenderedLabel = label;

                if (match.PinData != null && hasIcon)
                {
                    match.PinData.m_icon = icon;
                }
            }

            // A new cluster is not yet in the list. An empty list therefore means it was created
            // in this call, and it is removed again.
            if (match.PinData == null)
            {
                // Minimap unavailable: do not keep an unrenderable cluster around
                if (isNew && keywordClusters.Count == 0) _clusters.Remove(keyword);
                return false;
            }

            // A cluster joins the list only once it has a pin.
            if (isNew) keywordClusters.Add(match);

            match.Members.Add(component);
            UpdateClusterLabel(match);
            return true;
        }

        // Releases the component's claim on its cluster
        public static void Unregister(RadarPinComponent component, string keyword)
        {
            List<RadarCluster> keywordClusters;
            if (!_clusters.TryGetValue(keyword, out keywordClusters)) return;

            RadarCluster owner = null;
            foreach (var cluster in keywordClusters)
            {
                if (cluster.Members.Contains(component))
                {
                    owner = cluster;
                    break;
                }
            }

            if (owner == null) return; // already released (destroy order quirks)

            owner.Members.Remove(component);

            if (owner.Members.Count == 0)
            {
                // Last member gone — remove this cluster's own pin
                RemoveRadarPin(owner.PinData); // missing pin is a safe no-op

                // Dropping the cluster with its last member means an empty cluster is never
                // matched by Register.
                keywordClusters.Remove(owner);
                if (keywordClusters.Count == 0) _clusters.Remove(keyword);
            }
            else
            {
                UpdateClusterLabel(owner);
            }
        }

        // Position update for registered clusters. Single member: the pin follows the object.
        // Multiple members: the pin moves to the members' centroid.
        public static void UpdatePosition(RadarPinComponent component, string keyword, Vector3 pos)
        {
            List<RadarCluster> keywordClusters;
            if (!_clusters.TryGetValue(keyword, out keywordClusters)) return;

            foreach (var cluster in keywordClusters)
            {
                if (!cluster.Members.Contains(component)) continue;

                if (cluster.Members.Count == 1)
                {
                    cluster.Anchor = pos;
                    if (cluster.PinData != null) cluster.PinData.m_pos = pos;
                }
                else
                {
                    // True centroid of the overlapping members
                    Vector3 sum = Vector3.zero;
                    foreach (var m in cluster.Members) sum += m.transform.position;
                    // Centroid of the members' current positions. Example: members at x=0 and x=10
                    // give an anchor at x=5. Later Register radius checks use this moved anchor.
                    cluster.Anchor = sum / cluster.Members.Count;

                    if (cluster.PinData != null) cluster.PinData.m_pos = cluster.Anchor;
                }
                break;
            }
        }

        // Text layout of a cluster pin — abbreviation+count / count only / abbreviation only / none.
        // Shared by cluster creation and label updates so the rule lives in one place.
        // The hide-if-icon toggles apply when the keyword has an icon; the per-type catalog
        // gates apply to vanilla keywords only.
        private static string LabelFor(string keyword, int count, bool hasIcon)
        {
            if (!RadarConfig.ActivePinText) return ""; // master off — an icon-only cluster pin

            string type = ObjectCatalog.TypeForKeyword(keyword);
            bool vanilla = ObjectCatalog.IsVanillaKeyword(keyword);
            bool hideText = (RadarConfig.ActiveHideTextIfIcon && hasIcon)
                         || (vanilla && CatalogConfig.HideRadarText(type));
            bool hideCount = (RadarConfig.ActiveHideCountIfIcon && hasIcon)
                          || (vanilla && CatalogConfig.HideRadarCount(type));

            // For an abbreviation A, a count of 3 gives "A 3" and a count of 1 gives just "A".
            if (!hideText && !hideCount) return AutoPinConfig.GetAbbreviation(keyword) + (count != 1 ? $" {count}" : "");

            if (hideText && hideCount) return ""; // bare icon

            if (hideText)
            {
                // Always "N" with N > 1: the hidden count must be reachable from its text.
                return count > 1 ? count.ToString() : "";
            }

            // hideCount (with text) - abbreviation only
            return AutoPinConfig.GetAbbreviation(keyword);
        }

        // Update label after a member is added or removed; the pin is rebuilt only when the
        // label text changed, and the icon is re-applied to the rebuilt pin.
        private static void UpdateClusterLabel(RadarCluster cluster)
        {
            if (MinimapProxy.Instance == null) return;

            int count = cluster.Members.Count;
            if (count == 0) return;

            Sprite icon;
            bool hasIcon = RadarIconLoader.TryGetIcon(cluster.Keyword, out icon);

            string label = LabelFor(cluster.Keyword, count, hasIcon);

            // The label is the only thing that changes on member add/remove — a cluster whose
            // rendered text did not change keeps its pin (no remove+add, no icon flash)
            if (cluster.PinData != null && label == cluster.RenderedLabel) return;

            // The text is changed by replacing the pin. The old pin is removed first, so one
            // cluster never shows two pins.
            if (cluster.PinData != null)
            {
                PerfGauges.RadarPinRebuilds++;
                RemoveRadarPin(cluster.PinData);
            }

            cluster.PinData = AddRadarPin(cluster.Anchor, label);
            // If the add fails, PinData stays null. The next Register that matches this cluster
            // creates a new pin.
            if (cluster.PinData == null) return;

            cluster.RenderedLabel = label;
            if (hasIcon)
            {
                cluster.PinData.m_icon = icon;
            }
        }

        // Catalog-only re-render (per-type pin-text toggles): every cluster label is re-derived
        // from the live catalog master gates. Membership is untouched - pins only.
        public static void RefreshAllLabels()
        {
            if (MinimapProxy.Instance == null) return;
            foreach (var outer in _clusters.Values)
            {
                foreach (var cluster in outer)
                {
                    // Always rebuild (catalog text masters may have changed the rendered label)
                    RemoveRadarPin(cluster.PinData);

                    Sprite icon;
                    bool hasIcon = RadarIconLoader.TryGetIcon(cluster.Keyword, out icon);
                    string label = LabelFor(cluster.Keyword, cluster.Members.Count, hasIcon);

                    cluster.PinData = AddRadarPin(cluster.Anchor, label);
                    // RenderedLabel is cleared on failure, so the next UpdateClusterLabel does not
                    // skip the rebuild.
                    cluster.RenderedLabel = cluster.PinData != null ? label : null;
                    if (cluster.PinData != null && hasIcon) cluster.PinData.m_icon = icon;
                }
            }
        }

        // Removes every cluster pin and clears all tracking
        public static void Clear()
        {
            foreach (var outer in _clusters.Values)
            {
                foreach (var cluster in outer)
                {
                    RemoveRadarPin(cluster.PinData); // missing pin is a safe no-op
                }
            }
            _clusters.Clear();
            _radarPins.Clear(); // no tracked pin survives a minimap rebuild or the teardown
        }

        // Total number of clusters
        internal static int ClusterCount()
        {
            int n = 0;
            foreach (var outer in _clusters.Values) n += outer.Count;
            return n;
        }

        // Release all members' native pins, then clear tracking (used on world transition)
        public static void ClearAndReset()
        {
            // Members are collected before Clear, because Clear drops the lists that hold them.
            var allMembers = new List<RadarPinComponent>();
            foreach (var outer in _clusters.Values)
            {
                foreach (var cluster in outer)
                    allMembers.AddRange(cluster.Members);
            }

            Clear(); // releases all shared pins

            foreach (var comp in allMembers)
                comp.ClearRegistration(); // no cluster removal can follow
        }

        // Every cluster pin handle is dropped WITHOUT RemoveRadarPin; the component flags are
        // reset so the next due tick re-registers through the normal Register path.
        public static void InvalidateAllPinData()
        {
            var allMembers = new List<RadarPinComponent>();
            foreach (var outer in _clusters.Values)
            {
                foreach (var cluster in outer)
                {
                    // Nothing is removed from the minimap here. Only the tracking and the handles
                    // are dropped.
                    if (cluster.PinData != null) _radarPins.Remove(cluster.PinData);
                    cluster.PinData = null;
                    cluster.RenderedLabel = null;
                    allMembers.AddRange(cluster.Members);
                }
            }
            _clusters.Clear();
            _radarPins.Clear();

            foreach (var comp in allMembers)
                comp.ClearRegistration(); // no cluster removal can follow
        }
    }
}
