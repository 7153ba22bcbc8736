using System.Collections.Generic;
using UnityEngine;

namespace OneMapToRuleThemAll;

public class RadarCluster
{
    public string Keyword;                  // e.g. "Raspberry"
    public Vector3 Anchor;                  // centroid position of this cluster group
    public Minimap.PinData PinData;         // the single map pin shown for this group
    /// <summary>
    /// These are the components merged into this pin. The label count is Members.Count.
    /// </summary>
    public List<RadarPinComponent> Members = new List<RadarPinComponent>();
}
