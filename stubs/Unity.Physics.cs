// Stand-in for Unity's physics queries (Collider, SphereCollider, Physics.OverlapSphere): no simulation; an
// overlap query returns the enabled colliders on active objects whose position (the collider transform's
// position) lies within the radius and whose layer is in the mask, triggers included unless asked not to.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }
    }

    public partial class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    public static partial class Physics
    {
        public const int AllLayers = -1;

        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            return OverlapSphere(position, radius, AllLayers, QueryTriggerInteraction.UseGlobal);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return new List<Collider>(Query(position, radius, layerMask, queryTriggerInteraction)).ToArray();
        }

        /// <summary>Fills results with at most results.Length hits and returns how many it wrote.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results)
        {
            int n = 0;
            foreach (var c in Query(position, radius, AllLayers, QueryTriggerInteraction.UseGlobal))
            {
                if (n >= results.Length)
                    break;
                results[n++] = c;
            }
            return n;
        }

        private static IEnumerable<Collider> Query(Vector3 position, float radius, int layerMask, QueryTriggerInteraction qti)
        {
            // UseGlobal follows Unity's default setting, under which queries hit triggers.
            bool triggers = qti != QueryTriggerInteraction.Ignore;
            float r2 = radius * radius;
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!c.enabled || (c.isTrigger && !triggers))
                    continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0)
                    continue;
                if ((c.transform.position - position).sqrMagnitude <= r2)
                    yield return c;
            }
        }
    }
}
