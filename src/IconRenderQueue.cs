using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;

namespace OneMapToRuleThemAll
{
    /// <summary>
    /// Camera-rendered icons for objects whose prefab yields no item sprite. Two paths feed
    /// RadarIconLoader.PublishRenderedIcon:
    ///   * the lazy path: Request queues a keyword and prefab when an object is created, and a
    ///     frame-budgeted coroutine on ZNetScene.instance renders the queue (started by Request);
    ///   * the prewarm: SchedulePrewarm, from the ZoneSystem.Start postfix, renders the mod prefabs
    ///     without icons in a few passes while the world loads (a coroutine on ZNetScene.instance).
    /// Every sprite is kept in memory for the session and as a PNG in icon_cache/ (keyed by the
    /// owning mod and its version), so a later session loads it instead of rendering.
    /// </summary>
    public static class IconRenderQueue
    {
        /// <summary>A mod-owned Creature/Pickable/Ore prefab that resolves no drop-item sprite.</summary>
        public struct GapEntry
        {
            public GameObject Prefab;
            public string Name;
            public string Mod;
            public string Type;
        }

        // Main-thread time one frame may spend; the item that crosses it still finishes.
        private const double FrameBudgetMs = 4.0;
        // "Materials not ready" and the like: retried after a pause, then given up.
        private const int MaxEnvironmentRetries = 5;
        private const float EnvironmentRetryDelaySecs = 2f;

        private struct Pending
        {
            public string Keyword;
            public string Prefab;
            public int Tries;
        }

        private static readonly Queue<Pending> _queue = new Queue<Pending>();
        // keyword|prefab pairs waiting in the queue, so a pair is never queued twice.
        private static readonly HashSet<string> _queued = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Session memory: prefab name -> its rendered or cached sprite.
        private static readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        // Prefabs whose failure says something about the prefab itself; never tried again.
        private static readonly HashSet<string> _unrenderable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The behaviour running each coroutine. A destroyed host (world unload) compares equal
        // to null, which lets the next call start a fresh coroutine.
        private static MonoBehaviour _pumpHost;
        private static MonoBehaviour _prewarmHost;

        public static int PendingCount => _queue.Count;

        public static void Request(string keyword, string prefabName)
        {
            if (string.IsNullOrEmpty(keyword) || string.IsNullOrEmpty(prefabName)) return;
            // A process without a GPU draws nothing; a dedicated server has no map to show.
            if (PrefabRenderer.IsHeadless) return;
            string name = PrefabIndex.CleanName(prefabName);
            if (_unrenderable.Contains(name)) return;
            if (_sprites.TryGetValue(name, out Sprite known) && known != null)
            {
                RadarIconLoader.PublishRenderedIcon(keyword, known);
                return;
            }
            if (!_queued.Add(keyword + "|" + name)) return;
            _queue.Enqueue(new Pending { Keyword = keyword, Prefab = name });
            PerfGauges.IconRenderEnqueued++;
            EnsurePump();
        }

        private static void EnsurePump()
        {
            if (_pumpHost != null || _queue.Count == 0) return;
            ZNetScene scene = ZNetScene.instance;
            // Without a scene the queue waits for the next Request or the prewarm.
            if (scene == null) return;
            _pumpHost = scene;
            try { scene.StartCoroutine(Pump()); }
            catch (Exception ex)
            {
                _pumpHost = null;
                ModSettings.Log?.LogWarning($"[IconRenderQueue] could not start the render queue: {ex.Message}");
            }
        }

        private static IEnumerator Pump()
        {
            try
            {
                // The first render waits for the coroutine phase, out of the caller's Awake.
                yield return null;
                while (_queue.Count > 0)
                {
                    var frame = Stopwatch.StartNew();
                    bool retryLater = false;
                    do
                    {
                        Pending p = _queue.Dequeue();
                        if (!Serve(p))
                        {
                            // Not the prefab's fault: back to the end, and give the game time.
                            _queue.Enqueue(new Pending { Keyword = p.Keyword, Prefab = p.Prefab, Tries = p.Tries + 1 });
                            retryLater = true;
                            break;
                        }
                        _queued.Remove(p.Keyword + "|" + p.Prefab);
                    }
                    while (_queue.Count > 0 && frame.Elapsed.TotalMilliseconds < FrameBudgetMs);

                    if (retryLater) yield return new WaitForSeconds(EnvironmentRetryDelaySecs);
                    else yield return null;
                }
            }
            finally
            {
                _pumpHost = null;
                PrefabRenderer.ReleaseRig();
            }
        }

        // Serves one request. False asks for a retry after an environment failure.
        private static bool Serve(Pending p)
        {
            // A drop sprite or an earlier snapshot already stands for the keyword.
            if (RadarIconLoader.TryGetIcon(p.Keyword, out Sprite have) && have != null) return true;
            if (_sprites.TryGetValue(p.Prefab, out Sprite known) && known != null)
            {
                RadarIconLoader.PublishRenderedIcon(p.Keyword, known);
                return true;
            }

            Sprite sprite = LoadCached(p.Prefab);
            if (sprite != null) PerfGauges.IconRenderFromDisk++;
            else
            {
                GameObject prefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(p.Prefab.GetStableHashCode()) : null;
                if (prefab == null)
                {
                    PerfGauges.IconRenderFailed++;
                    return true;
                }
                sprite = PrefabRenderer.Render(prefab);
                if (sprite == null)
                {
                    if (!PrefabRenderer.LastFailureIsIntrinsic && p.Tries < MaxEnvironmentRetries) return false;
                    if (PrefabRenderer.LastFailureIsIntrinsic) _unrenderable.Add(p.Prefab);
                    PerfGauges.IconRenderFailed++;
                    ModSettings.Log?.LogInfo($"[IconRenderQueue] no icon for '{p.Prefab}': {PrefabRenderer.LastFailureReason}");
                    return true;
                }
                PerfGauges.IconRenderCompleted++;
                SaveCached(p.Prefab, sprite);
            }
            _sprites[p.Prefab] = sprite;
            RadarIconLoader.PublishRenderedIcon(p.Keyword, sprite);
            return true;
        }

        /// <summary>
        /// Renders the icon gaps ahead of their first sighting, in <paramref name="attempts"/>
        /// passes spread over the first <paramref name="settleSecs"/> seconds: keywords the catalog
        /// and the server make live later are picked up by a later pass. A gap whose keyword is not
        /// live or already has an icon is left alone. Rendering may take
        /// <paramref name="budgetSecs"/> of main-thread time in all; everything stops
        /// <paramref name="deadlineSecs"/> after the settle window, or at the first environment
        /// failure. What prewarm leaves, the lazy path serves.
        /// </summary>
        public static void SchedulePrewarm(float budgetSecs, float settleSecs, int attempts, float deadlineSecs)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || PrefabRenderer.IsHeadless) return;
            // Requests queued before the world existed get their queue now.
            EnsurePump();
            if (_prewarmHost != null) return;
            _prewarmHost = scene;
            try { scene.StartCoroutine(Prewarm(budgetSecs, settleSecs, Math.Max(1, attempts), deadlineSecs)); }
            catch (Exception ex)
            {
                _prewarmHost = null;
                ModSettings.Log?.LogWarning($"[IconRenderQueue] could not start the prewarm: {ex.Message}");
            }
        }

        private static IEnumerator Prewarm(float budgetSecs, float settleSecs, int attempts, float deadlineSecs)
        {
            float start = Time.realtimeSinceStartup;
            float stopAt = start + settleSecs + deadlineSecs;
            float interval = attempts > 1 ? settleSecs / (attempts - 1) : 0f;
            double budgetMs = budgetSecs * 1000d, renderedMs = 0d;
            string ended = "all passes done";
            try
            {
                // Out of the ZoneSystem.Start postfix that scheduled it.
                yield return null;
                for (int pass = 0; pass < attempts; pass++)
                {
                    while (Time.realtimeSinceStartup < start + pass * interval) yield return null;

                    ZNetScene scene = ZNetScene.instance;
                    // Gaps are defined by the identity table and by ObjectDB's sprites.
                    if (scene == null || !ResolvedIdentity.IsBuilt || ObjectDB.instance == null) continue;
                    List<GapEntry> gaps = CollectGapPrefabs(scene);
                    PerfGauges.IconPrewarmGaps = gaps.Count;

                    var frame = Stopwatch.StartNew();
                    foreach (GapEntry gap in gaps)
                    {
                        if (Time.realtimeSinceStartup >= stopAt) { ended = "deadline reached"; yield break; }
                        if (frame.Elapsed.TotalMilliseconds >= FrameBudgetMs)
                        {
                            yield return null;
                            frame = Stopwatch.StartNew();
                        }
                        if (gap.Prefab == null) continue;

                        ResolvedIdentity.TryResolve(gap.Name, out string keyword, out _);
                        bool live = keyword != null && (WorldObjectConfig.RadarKeywordSet.Contains(keyword)
                                                        || WorldObjectConfig.DiscoveryKeywordSet.Contains(keyword));
                        if (!live || _unrenderable.Contains(gap.Name)
                            || (RadarIconLoader.TryGetIcon(keyword, out Sprite have) && have != null))
                        {
                            PerfGauges.IconPrewarmSkipped++;
                            continue;
                        }
                        if (_sprites.TryGetValue(gap.Name, out Sprite known) && known != null)
                        {
                            RadarIconLoader.PublishRenderedIcon(keyword, known);
                            PerfGauges.IconPrewarmSkipped++;
                            continue;
                        }

                        var work = Stopwatch.StartNew();
                        Sprite sprite = LoadCached(gap.Name);
                        if (sprite != null) PerfGauges.IconPrewarmFromDisk++;
                        else
                        {
                            if (renderedMs >= budgetMs) { ended = "render budget spent"; yield break; }
                            sprite = PrefabRenderer.Render(gap.Prefab);
                            renderedMs += work.Elapsed.TotalMilliseconds;
                            if (sprite == null)
                            {
                                PerfGauges.IconPrewarmMs += work.Elapsed.TotalMilliseconds;
                                if (PrefabRenderer.LastFailureIsIntrinsic)
                                {
                                    _unrenderable.Add(gap.Name);
                                    PerfGauges.IconPrewarmFailedIntrinsic++;
                                    continue;
                                }
                                PerfGauges.IconPrewarmFailedEnvironment++;
                                ended = "environment failure: " + PrefabRenderer.LastFailureReason;
                                yield break;
                            }
                            PerfGauges.IconPrewarmRendered++;
                            SaveCached(gap.Name, sprite);
                        }
                        PerfGauges.IconPrewarmMs += work.Elapsed.TotalMilliseconds;
                        _sprites[gap.Name] = sprite;
                        RadarIconLoader.PublishRenderedIcon(keyword, sprite);
                    }
                }
            }
            finally
            {
                _prewarmHost = null;
                ModSettings.Log?.LogInfo(
                    $"[IconRenderQueue] prewarm ended ({ended}): gaps={PerfGauges.IconPrewarmGaps} " +
                    $"rendered={PerfGauges.IconPrewarmRendered} from-disk={PerfGauges.IconPrewarmFromDisk} " +
                    $"in {PerfGauges.IconPrewarmMs:F0} ms");
            }
        }

        /// <summary>
        /// Mod-owned prefabs that the identity table tracks as Creature, Pickable or Ore and whose
        /// drop walk yields no item with a sprite, once per prefab name, in scene order.
        /// </summary>
        public static List<GapEntry> CollectGapPrefabs(ZNetScene scene)
        {
            var gaps = new List<GapEntry>();
            if (scene?.m_prefabs == null) return gaps;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (GameObject go in scene.m_prefabs)
            {
                if (go == null) continue;
                string name = PrefabIndex.CleanName(go);
                if (name.Length == 0 || !seen.Add(name)) continue;
                if (!ModPrefabIndex.TryGetMod(name, out string mod) || string.IsNullOrEmpty(mod)) continue;
                if (!ResolvedIdentity.TryResolve(name, out string group, out string type) || group == null) continue;
                if (type != "Creature" && type != "Pickable" && type != "Ore") continue;
                string item = PrefabIndex.ResolveDropIcon(go);
                if (!string.IsNullOrEmpty(item) && RadarIconLoader.SpriteForItemId(item) != null) continue;
                gaps.Add(new GapEntry { Prefab = go, Name = name, Mod = mod, Type = type });
            }
            return gaps;
        }

        // ---- disk cache ------------------------------------------------------

        // icon_cache/<owner>/<prefab>.png, the owner being the mod and its version (a mod update
        // can change its models) or "game" for the game's own prefabs.
        private static string CachePath(string prefab)
        {
            string owner = "game";
            if (ModPrefabIndex.TryGetMod(prefab, out string mod) && !string.IsNullOrEmpty(mod))
                owner = ModPrefabIndex.TryGetModVersion(mod, out string version) ? mod + "@" + version : mod;
            return Path.Combine(ModSettings.ModFolder, "icon_cache", SafeFileName(owner), SafeFileName(prefab) + ".png");
        }

        private static Sprite LoadCached(string prefab)
        {
            try
            {
                string path = CachePath(prefab);
                if (!File.Exists(path)) return null;
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!texture.LoadImage(File.ReadAllBytes(path)))
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }
                return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.one / 2f);
            }
            catch (Exception ex)
            {
                ModSettings.Log?.LogWarning($"[IconRenderQueue] cached icon for '{prefab}' unreadable: {ex.Message}");
                return null;
            }
        }

        private static void SaveCached(string prefab, Sprite sprite)
        {
            try
            {
                string path = CachePath(prefab);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, sprite.texture.EncodeToPNG());
            }
            catch (Exception ex)
            {
                ModSettings.Log?.LogWarning($"[IconRenderQueue] icon for '{prefab}' not cached: {ex.Message}");
            }
        }

        private static string SafeFileName(string name)
            => Path.GetInvalidFileNameChars().Aggregate(name, (current, c) => current.Replace(c, '_'));
    }
}
