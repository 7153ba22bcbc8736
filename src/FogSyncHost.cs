using UnityEngine;

namespace OneMapToRuleThemAll
{
    /// <summary>
    /// The mod's coroutine owner for fog streaming — a singleton created on demand,
    /// never a vanilla instance.
    /// </summary>
    public class FogSyncHost : MonoBehaviour
    {
    }
}
