using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace OneMapToRuleThemAll
{
    // Renders a game prefab into a Sprite, for showing it on the minimap/world map as an ordinary pin icon.
    //
    // The renderable mesh of a prefab usually sits on nested children rather than on the root, so bounds are
    // gathered from the renderers themselves, in world space, after the pose is applied.
    public static class PrefabRenderer
    {
        public const int IconSize = 128;

        // Smallest share of the frame that has to be drawn for the result to read as an icon.
        private const float MinCoverage = 0.045f;

        // Flat magenta is what a renderer draws when its material's shader is not loaded. A render whose
        // drawn pixels are more than this share magenta is treated as "materials not ready".
        private const float MaxErrorShaderFraction = 0.02f;

        private const int RenderLayer = 31; // Unused Unity layer
        private static Camera _camera;
        private static Light _light;

        // No GPU device means nothing can be rasterised.
        public static bool IsHeadless => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        // Why the last Render() returned null.
        public static string LastFailureReason { get; private set; }

        // Whether the last miss says something about the prefab itself rather than the environment.
        public static bool LastFailureIsIntrinsic { get; private set; }

        private static void SetFailure(string reason, bool intrinsic)
        {
            LastFailureReason = reason;
            LastFailureIsIntrinsic = intrinsic;
        }

        public static Sprite Render(GameObject prefab)
        {
            // Cleared first, so a successful render leaves no reason behind from an earlier miss.
            LastFailureReason = null;
            LastFailureIsIntrinsic = false;

            if (prefab == null)
            {
                SetFailure("null prefab", intrinsic: false);
                return null;
            }
            if (IsHeadless)
            {
                SetFailure("headless process", intrinsic: false);
                return null;
            }
            if (!HasVisual(prefab))
            {
                SetFailure("no mesh", intrinsic: true);
                return null;
            }

            GameObject spawn = null;
            try
            {
                spawn = SpawnRenderClone(prefab, out Vector3 size);
                if (spawn == null)
                {
                    // The specific cause was recorded at the point of failure; leave it standing rather than
                    // replacing it with something vaguer.
                    return null;
                }
                // Rebuilds the rig if either part has been destroyed or released since the last
                // render.
                EnsureRig();
                return RenderClone(spawn, size);
            }
            catch (Exception ex)
            {
                // Any exception counts as intrinsic, so it is never treated as a retryable
                // environment miss.
                SetFailure("threw: " + ex.Message, intrinsic: true);
                ModSettings.Log?.LogWarning($"[PrefabRenderer] render failed for '{prefab.name}': {ex.Message}");
                return null;
            }
            finally
            {
                if (spawn != null)
                {
                    // The clone is destroyed on every path, success included; the sprite keeps
                    // only the read-back texture.
                    UnityEngine.Object.DestroyImmediate(spawn);
                }
            }
        }

        /// <summary>
        /// Destroy is deferred, but the fields are nulled at once, so the next EnsureRig builds a
        /// fresh pair.
        /// </summary>
        public static void ReleaseRig()
        {
            if (_camera != null)
            {
                UnityEngine.Object.Destroy(_camera.gameObject);
            }
            if (_light != null)
            {
                UnityEngine.Object.Destroy(_light.gameObject);
            }
            _camera = null;
            _light = null;
        }

        // One camera and one light, reused for every render and limited to the render layer.
        private static void EnsureRig()
        {
            if (_camera != null && _light != null)
            {
                return;
            }
            // If only one part survives, it is destroyed too, so the rig is always rebuilt as a
            // pair.
            ReleaseRig();

            var cameraGo = new GameObject("OneMap Render Camera", typeof(Camera));
            _camera = cameraGo.GetComponent<Camera>();
            _camera.backgroundColor = new Color(0, 0, 0, 0);
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.transform.position = Vector3.zero;
            // Yaw 180 so the camera, placed on +Z, looks back toward the origin.
            _camera.transform.rotation = Quaternion.Euler(0, 180, 0);
            _camera.fieldOfView = 0.5f;      // nearly orthographic
            // Leaves room for the back-off distance, which grows by about 118 units per unit of
            // object extent.
            _camera.farClipPlane = 100000f;
            _camera.cullingMask = int.MinValue; // sign bit = layer 31, the unused one
            _camera.enabled = false;           // rendered on demand, never per frame

            var lightGo = new GameObject("OneMap Render Light", typeof(Light));
            _light = lightGo.GetComponent<Light>();
            _light.transform.position = Vector3.zero;
            // Same yaw as the camera, so the light comes from the viewer's side.
            _light.transform.rotation = Quaternion.Euler(5, 180, 5);
            _light.type = LightType.Directional;
            _light.cullingMask = int.MinValue;
        }

        private static Sprite RenderClone(GameObject spawn, Vector3 size)
        {
            RenderTexture previous = RenderTexture.active;
            // A 24-bit depth buffer, so faces behind others are hidden.
            RenderTexture rt = RenderTexture.GetTemporary(IconSize, IconSize, 24);
            Texture2D texture = null;
            var keepTexture = false;
            try
            {
                _camera.targetTexture = rt;
                // ReadPixels reads from the active render texture, so it must point at rt; the
                // previous target is restored in finally.
                RenderTexture.active = rt;
                // The clone is active only for this one Render call; it arrives inactive and goes
                // back to inactive.
                spawn.SetActive(true);

                // Back off far enough for the larger of width and height, with a 3% margin.
                float distance = Mathf.Max(size.x, size.y) * 1.03f / Mathf.Tan(_camera.fieldOfView * Mathf.Deg2Rad);
                // With a 0.5° field of view, tan is about 0.00873, so an object whose larger
                // extent is 2 sits about 236 away. Since tan(0.5°) ≈ 2·tan(0.25°), the frame then
                // spans about 1.03 × the extent, 2.06 here.
                _camera.transform.position = new Vector3(0, 0, distance);
                _camera.Render();
                spawn.SetActive(false);

                texture = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false);
                texture.ReadPixels(new Rect(0, 0, IconSize, IconSize), 0, 0);
                texture.Apply();

                // Order matters: the empty check comes first, then the magenta check before the
                // sparseness check, so a sparse render with unloaded materials is still reported
                // as retryable.
                InspectPixels(texture, out float coverage, out float errorShaderFraction);
                if (coverage <= 0f)
                {
                    SetFailure("rendered empty", intrinsic: true);
                    ModSettings.Log?.LogInfo(
                        $"[PrefabRenderer] '{spawn.name}' rendered empty (no visible pixels)");
                    return null;
                }
                // Unresolved materials, not the object: reported as not intrinsic so it can be retried.
                if (errorShaderFraction > MaxErrorShaderFraction)
                {
                    SetFailure(
                        $"materials not ready ({errorShaderFraction:P1} of ink unresolved)", intrinsic: false);
                    ModSettings.Log?.LogInfo(
                        $"[PrefabRenderer] '{spawn.name}' rendered with unresolved materials: " +
                        $"{errorShaderFraction:P1} of ink is flat magenta " +
                        $"(ceiling {MaxErrorShaderFraction:P1}) — not cached, will retry");
                    return null;
                }
                if (coverage < MinCoverage)
                {
                    // Drew, but too little of the frame to read as an icon.
                    SetFailure($"too sparse to read ({coverage:P1} of frame)", intrinsic: true);
                    ModSettings.Log?.LogInfo(
                        $"[PrefabRenderer] '{spawn.name}' too sparse: {coverage:P1} of frame " +
                        $"(floor {MinCoverage:P1})");
                    return null;
                }

                Sprite sprite = Sprite.Create(texture, new Rect(0, 0, IconSize, IconSize), Vector2.one / 2f);
                if (sprite == null)
                {
                    SetFailure("sprite creation failed", intrinsic: true);
                }
                // Only a created sprite keeps the texture; every other exit leaves it for finally
                // to destroy.
                keepTexture = sprite != null;
                return sprite;
            }
            finally
            {
                RenderTexture.active = previous;
                if (_camera != null)
                {
                    _camera.targetTexture = null;
                }
                // A temporary texture comes from a pool and is released on every path.
                RenderTexture.ReleaseTemporary(rt);
                if (!keepTexture && texture != null)
                {
                    // A produced sprite keeps ownership of its texture.
                    UnityEngine.Object.Destroy(texture);
                }
            }
        }

        // Coverage is the share of the frame drawn; errorShaderFraction is the share of drawn pixels that
        // are flat magenta.
        private static void InspectPixels(Texture2D texture, out float coverage, out float errorShaderFraction)
        {
            coverage = 0f;
            errorShaderFraction = 0f;

            Color32[] pixels = texture.GetPixels32();
            // An empty array leaves both values at 0, which RenderClone reports as "rendered
            // empty".
            if (pixels.Length == 0)
            {
                return;
            }
            var drawn = 0;
            var errorShaderPixels = 0;
            foreach (Color32 c in pixels)
            {
                // The clear colour has alpha 0; anything up to alpha 8 also counts as background.
                if (c.a <= 8)
                {
                    continue;
                }
                drawn++;
                // Near-pure magenta means high red and blue with almost no green.
                if (c.r > 240 && c.g < 40 && c.b > 240)
                {
                    errorShaderPixels++;
                }
            }
            // The frame has 128 × 128 = 16384 pixels, so MinCoverage 0.045 needs at least 738
            // drawn ones.
            coverage = (float)drawn / pixels.Length;
            // With nothing drawn, the fraction stays 0 rather than dividing by zero.
            if (drawn > 0)
            {
                errorShaderFraction = (float)errorShaderPixels / drawn;
            }
        }

        // Builds a stripped, posed clone of the prefab centred on the origin, and returns its size.
        private static GameObject SpawnRenderClone(GameObject prefab, out Vector3 size)
        {
            size = Vector3.zero;

            // Instantiate and strip happen while the clone is parented under an inactive root.
            GameObject spawn = null;
            GameObject staging = null;
            var adopted = false;
            var posed = false;
            try
            {
                staging = new GameObject("OneMap Render Staging");
                // Made inactive before Instantiate, so the clone is inactive in the hierarchy and
                // its scripts do not start before they are stripped.
                staging.SetActive(false);
                spawn = UnityEngine.Object.Instantiate(prefab, staging.transform);
                // A strip failure returns before adoption, so finally destroys staging and the
                // half-stripped clone with it.
                if (!StripRecursive(staging.transform))
                {
                    SetFailure("component could not be stripped", intrinsic: true);
                    return null;
                }
                // Only layer 31 is in the camera's culling mask, so the clone is the only thing
                // drawn.
                SetLayerRecursive(spawn);
                // The clone is detached before staging is destroyed, or DestroyImmediate would
                // take the clone with it.
                spawn.transform.SetParent(null);
                UnityEngine.Object.DestroyImmediate(staging);
                adopted = true;

                spawn.transform.position = Vector3.zero;
                spawn.transform.rotation = IsometricRotation;
                spawn.name = prefab.name;

                // World-space bounds of the mesh renderers, measured in the render pose.
                var min = new Vector3(1000f, 1000f, 1000f);
                var max = new Vector3(-1000f, -1000f, -1000f);
                var measured = false;
                // Without includeInactive, renderers on inactive children are not measured, unlike
                // in HasVisual.
                foreach (Renderer r in spawn.GetComponentsInChildren<Renderer>())
                {
                    // ParticleSystemRenderer and others aren't mesh-based icons anyway, skip them
                    if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer))
                    {
                        continue;
                    }
                    min = Vector3.Min(min, r.bounds.min);
                    max = Vector3.Max(max, r.bounds.max);
                    measured = true;
                }
                if (!measured)
                {
                    SetFailure("no active renderer after strip", intrinsic: true);
                    return null;
                }

                // Centre the union of the renderer bounds on the origin.
                Vector3 offset = -(min + max) / 2f;
                spawn.transform.position = offset;
                size = max - min;

                // Left inactive; RenderClone switches it on only for the camera render.
                spawn.SetActive(false);
                posed = true;
                return spawn;
            }
            finally
            {
                // Only discard what this method created.
                if (!adopted && staging != null)
                {
                    // The clone is still a child of staging here, so this destroys it too.
                    UnityEngine.Object.DestroyImmediate(staging);
                }
                if (adopted && !posed && spawn != null)
                {
                    UnityEngine.Object.DestroyImmediate(spawn);
                }
            }
        }

        // Removes every component that does not draw, children first, in RequireComponent dependency order
        // (see DeletionOrder). Returns false when a component cannot be removed.
        private static bool StripRecursive(Transform node)
        {
            if (node == null)
            {
                return true;
            }

            for (var i = 0; i < node.childCount; i++)
            {
                // The first failure stops the whole walk; the caller then discards the clone.
                if (!StripRecursive(node.GetChild(i)))
                {
                    return false;
                }
            }

            // null means the dependency graph could not be resolved acyclically.
            List<Type> order = DeletionOrder(node);
            if (order == null)
            {
                return false;
            }
            GameObject obj = node.gameObject;
            foreach (Type type in order)
            {
                // GetComponents(type) also returns derived components, so a base type in the order
                // covers its subclasses.
                foreach (Component component in obj.GetComponents(type))
                {
                    // Null entries and anything IsRenderComponent keeps stay in place.
                    if (component == null || IsRenderComponent(component))
                    {
                        continue;
                    }
                    try
                    {
                        UnityEngine.Object.DestroyImmediate(component);
                    }
                    catch (Exception ex)
                    {
                        ModSettings.Log?.LogWarning($"[PrefabRenderer] cannot strip {component.GetType().Name} from '{obj.name}': {ex.Message}");
                        return false;
                    }
                }
            }
            return true;
        }

        // Components kept on the clone: what draws a mesh, and the Transform.
        private static bool IsRenderComponent(Component c)
        {
            return c is MeshRenderer || c is SkinnedMeshRenderer || c is MeshFilter || c is Transform;
        }

        // Probes all depths, inactive children included, for a mesh or skinned renderer or a MeshFilter.
        private static bool HasVisual(GameObject prefab)
        {
            // Inactive children count here, so a prefab can pass this check and still fail later
            // with "no active renderer after strip". A MeshFilter alone also passes.
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            return renderers.Any(r => r is MeshRenderer || r is SkinnedMeshRenderer)
                   || prefab.GetComponentsInChildren<MeshFilter>(true).Length > 0;
        }

        private static void SetLayerRecursive(GameObject root)
        {
            root.layer = RenderLayer;
            foreach (Transform t in root.transform)
            {
                SetLayerRecursive(t.gameObject);
            }
        }

        // One fixed three-quarter pose for every icon.
        private static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        // Cache of each type's RequireComponent dependencies.
        private static readonly Dictionary<Type, List<Type>> _dependencies = new Dictionary<Type, List<Type>>();

        // Dependent-before-dependency order over one object's components, so a component is removed before
        // anything it requires.
        //
        // null when the declared relations cannot be walked acyclically.
        private static List<Type> DeletionOrder(Transform node)
        {
            var result = new List<Type>();

            // A missing node yields an empty order, which strips nothing and is not a failure.
            if (node == null || node.gameObject == null)
            {
                return result;
            }
            Component[] siblings = node.gameObject.GetComponents<Component>();

            var visited = new HashSet<Type>();
            var recursion = new HashSet<Type>();
            foreach (Component component in siblings)
            {
                if (component == null)
                {
                    continue;
                }
                if (!Visit(component.GetType(), visited, recursion, result))
                {
                    return null;
                }
            }

            // The walk places each dependency before whatever requires it, and reversing puts
            // dependents first. If A requires B, [B, A] becomes [A, B].
            result.Reverse();
            return result;
        }

        private static bool Visit(Type node, HashSet<Type> visited, HashSet<Type> recursion, List<Type> result)
        {
            if (visited.Contains(node))
            {
                return true;
            }

            // If a base type of this one is already placed, it and everything after it are lifted out and
            // placed again after this type's dependencies, in place of this type.
            List<Type> lifted = null;
            // node.IsSubclassOf(placed) is true when node derives from the placed type.
            var baseIndex = result.FindIndex(node.IsSubclassOf);
            if (baseIndex != -1)
            {
                lifted = result.Skip(baseIndex).ToList();
                result.RemoveRange(baseIndex, result.Count - baseIndex);
            }

            // A type already on the current path means a cycle; DeletionOrder then discards the
            // whole order.
            if (recursion.Contains(node))
            {
                return false;
            }
            recursion.Add(node);
            foreach (Type dependency in DependenciesOf(node))
            {
                if (!Visit(dependency, visited, recursion, result))
                {
                    return false;
                }
            }

            // This type itself is not added in that case, because GetComponents on the placed base
            // type already returns its components.
            if (lifted != null)
            {
                result.AddRange(lifted);
            }
            else
            {
                result.Add(node);
            }

            // A type is marked visited only once all its dependencies are placed; recursion holds
            // just the current path.
            recursion.Remove(node);
            visited.Add(node);
            return true;
        }

        private static List<Type> DependenciesOf(Type node)
        {
            if (_dependencies.TryGetValue(node, out List<Type> cached))
            {
                return cached;
            }

            // Walks the whole inheritance chain on purpose: a RequireComponent on a *base* class applies to
            // every derived component.
            var declared = new List<Type>();
            try
            {
                // Inherited attributes are included.
                foreach (Attribute attribute in node.GetCustomAttributes(typeof(RequireComponent), true))
                {
                    if (!(attribute is RequireComponent required))
                    {
                        continue;
                    }
                    // Each attribute holds up to three types, and unused slots are null.
                    if (required.m_Type0 != null) declared.Add(required.m_Type0);
                    if (required.m_Type1 != null) declared.Add(required.m_Type1);
                    if (required.m_Type2 != null) declared.Add(required.m_Type2);
                }
                // The same type can be declared by several attributes.
                declared = declared.Distinct().ToList();
            }
            catch
            {
                // A type whose attributes cannot be read contributes no edge rather than failing the walk.
                declared = new List<Type>();
            }
            // Cached for the life of the process, including the empty list after a failed read, so
            // that type is never read again.
            _dependencies[node] = declared;
            return declared;
        }
    }
}
