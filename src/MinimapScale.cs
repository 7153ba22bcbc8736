using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace OneMapToRuleThemAll
{
    // Corner minimap panel size (client)
    //
    // Vanilla anchors the small minimap to the TOP-RIGHT corner (Minimap.m_smallRoot).
    // Growing it means making that rect bigger while keeping the corner pinned: since
    // the pivot and anchor are (1,1), the corner is fixed exactly when only sizeDelta
    // changes, and the panel grows down and to the left. Nothing else is touched: not
    // the map texture, not the full-screen map.
    //
    // A bigger panel samples the same map window magnified, so it looks larger and
    // blockier rather than more detailed; zooming the small map is what shows more or
    // less land.
    //
    // Pin size is applied to m_pinSizeSmall only, the value used by the corner map;
    // m_pinSizeLarge is left alone.
    public static class MinimapScale
    {
        /// <summary>
        /// Apply clamps to these bounds as well as to the config range, so the panel is never
        /// smaller than the game's own size and never more than three times it.
        /// </summary>
        private const float MinScale = 1f;
        private const float MaxScale = 3f;

        // Below 1 declutters a busy map; above 1 makes pins easier to pick out at a
        // glance. When both settings are exactly 1 and nothing was applied, the value
        // is never touched.
        private const float MinPinSize = 0.5f;
        private const float MaxPinSize = 3f;

        /// <summary>
        /// These are null until BindClientEntries runs. Apply returns without touching anything
        /// while either is null.
        /// </summary>
        public static ConfigEntry<float>? Scale;
        public static ConfigEntry<float>? PinSize;

        // -------------------------------------------------------------------
        // Baseline + state. Captured once from whatever the game set up, never
        // hardcoded: every later call multiplies the baseline.
        // -------------------------------------------------------------------
        private static Minimap? _baselineFor;
        /// <summary>
        /// The baseline values hold only while _haveBaseline is set, and they describe only the
        /// _baselineFor instance.
        /// </summary>
        private static Vector2 _baseSizeDelta;
        private static float _basePinSizeSmall;
        private static bool _haveBaseline;

        // True when the settings currently diverge from the baseline, i.e. the panel
        // is at least a bit off vanilla and a revert-to-vanilla pass is needed.
        private static bool _applied;

        // One-shot warnings/log guards: a refused scale is reported once, not once per
        // frame, so a wrong-layout machine does not spam the log.
        private static bool _warnedAnchor;
        private static bool _warnedLayout;
        private static bool _loggedFailure;

        public static void BindClientEntries(ConfigFile clientConfig)
        {
            Scale = clientConfig.Bind(
                "Client", "MinimapScale", 1f,
                new ConfigDescription(
                    "Size of the corner minimap, as a multiple of Valheim's default. " +
                    "1.0 is untouched vanilla. The panel grows down and left with the " +
                    "screen corner pinned, and pins stay on their landmarks. NOTE: " +
                    "this magnifies the map image rather than adding detail — the " +
                    "minimap draws a fixed-size crop of the map texture chosen by " +
                    "ZOOM, so a bigger panel looks bigger but BLOCKIER; scroll-zoom " +
                    "for detail. Pin labels and the biome text do not grow with the " +
                    "panel. At 3.0 the panel covers much of the " +
                    "screen height, including the hotbar and health bars. Cosmetic and " +
                    "client-side: nothing is sent to other players. Applies immediately.",
                    new AcceptableValueRange<float>(MinScale, MaxScale)));

            PinSize = clientConfig.Bind(
                "Client", "MinimapPinSize", 1f,
                new ConfigDescription(
                    "Size of pin icons on the CORNER minimap, as a multiple of " +
                    "Valheim's default (1.0 = untouched). Below 1.0 declutters a busy " +
                    "map; above 1.0 makes pins easier to pick out at a glance. The " +
                    "full-screen map is not affected. Cosmetic and client-side. Takes " +
                    "effect as the map next repaints.",
                    new AcceptableValueRange<float>(MinPinSize, MaxPinSize)));

            // Both settings re-apply immediately against the live minimap.
            Scale.SettingChanged
                += (_, __) => Apply(MinimapProxy.Instance);
            // MinimapProxy.Instance can be null when no map exists yet. Apply returns early on
            // null, so changing a setting in that state has no effect.
            PinSize.SettingChanged
                += (_, __) => Apply(MinimapProxy.Instance);
        }

        // -------------------------------------------------------------------
        // Baseline
        // -------------------------------------------------------------------
        private static bool EnsureBaseline(Minimap mm)
        {
            // The != null check uses Unity's overloaded operator, so a destroyed previous Minimap
            // counts as missing. ReferenceEquals then compares identity only. A new instance gets
            // a fresh baseline.
            if (_haveBaseline && _baselineFor != null && ReferenceEquals(_baselineFor, mm))
                return true;

            RectTransform? rt = RootRect(mm);
            if (rt == null) return false;

            // Targets are always baseline × multiplier, so repeated calls never compound. With a
            // base of 200 wide, scale 1.5 gives 300, and changing to 2 later gives 400, not 600.
            _baseSizeDelta = rt.sizeDelta;
            _basePinSizeSmall = mm.m_pinSizeSmall;
            _baselineFor = mm;
            _haveBaseline = true;
            // A freshly captured instance still holds the game's own values, so nothing counts as
            // applied to it yet.
            _applied = false;

            // A new Minimap instance: allow the one-shot warnings/log lines to fire once
            // against this layout too.
            _warnedAnchor = false;
            _warnedLayout = false;
            _loggedFailure = false;
            return true;
        }

        private static RectTransform? RootRect(Minimap mm)
        {
            if (mm == null) return null;
            GameObject root = mm.m_smallRoot;
            if (root == null) return null;
            return root.transform as RectTransform;
        }

        // -------------------------------------------------------------------
        // Apply
        // -------------------------------------------------------------------

        /// <summary>
        /// Sets the corner panel to the configured scale and pin size, or back to
        /// vanilla when both are 1. The baseline comes from the game, never from a
        /// hardcoded size. Internally guarded: a failed application logs at most once.
        /// </summary>
        public static void Apply(Minimap? mm)
        {
            try
            {
                if (mm == null || Scale == null || PinSize == null)
                    return;

                if (!EnsureBaseline(mm))
                    return;

                float scale = Mathf.Clamp(Scale.Value, MinScale, MaxScale);
                float pinMul = Mathf.Clamp(PinSize.Value, MinPinSize, MaxPinSize);
                // Approximately absorbs float noise such as 1.0000001 from a slider, so "both at
                // 1" is still recognised.
                bool atBase = Mathf.Approximately(scale, 1f) && Mathf.Approximately(pinMul, 1f);

                // Nothing configured and nothing applied: leave the game exactly as it
                // is.
                if (atBase && !_applied)
                    return;

                RectTransform? rt = RootRect(mm);
                if (rt == null) return;

                // A refusal writes the baseline back so a previously-applied state
                // cannot survive a layout it does not fit.
                if (!GeometrySafe(rt))
                {
                    // The values are written back only when this code changed them; otherwise the
                    // game's values stay untouched.
                    if (_applied)
                    {
                        rt.sizeDelta = _baseSizeDelta;
                        mm.m_pinSizeSmall = _basePinSizeSmall;
                        _applied = false;
                    }
                    return;
                }

                // The pivot is (1,1), so the extra size extends left and down. A base of (200,200)
                // at scale 1.5 becomes (300,300), reaching 100 further in each direction.
                Vector2 targetDelta = _baseSizeDelta * scale;
                float targetPinSmall = _basePinSizeSmall * pinMul;

                // sizeDelta belongs to the panel; the pin size goes to m_pinSizeSmall.
                // Each is written only when it differs.
                if (rt.sizeDelta != targetDelta) rt.sizeDelta = targetDelta;
                // Approximately avoids rewriting the field over rounding-level differences.
                if (!Mathf.Approximately(mm.m_pinSizeSmall, targetPinSmall))
                    mm.m_pinSizeSmall = targetPinSmall;

                // After a write at 1/1 the values equal the baseline, so this becomes false and
                // later calls at 1/1 return early.
                _applied = !atBase;
            }
            catch (System.Exception e)
            {
                // The flag is reset by EnsureBaseline, so this warning appears at most once per
                // Minimap instance.
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    ModSettings.Log?.LogWarning("[MinimapScale] skipped: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Refuses anything that is not the expected layout rather than guessing. Expected:
        /// point anchoring (anchorMin == anchorMax), a pivot in the top-right corner,
        /// and no layout component that would fight the size every frame.
        /// </summary>
        private static bool GeometrySafe(RectTransform rt)
        {
            // With point anchors, sizeDelta is the panel's actual size. With stretched anchors it
            // is an offset from the anchor rect, so scaling it would not scale the panel. A pivot
            // other than (1,1) would let the corner move.
            if (rt.anchorMin != rt.anchorMax ||
                !Mathf.Approximately(rt.pivot.x, 1f) ||
                !Mathf.Approximately(rt.pivot.y, 1f))
            {
                if (!_warnedAnchor)
                {
                    _warnedAnchor = true;
                    ModSettings.Log?.LogWarning(
                        "[MinimapScale] minimap panel is anchored differently than expected " +
                        $"(anchorMin={rt.anchorMin} anchorMax={rt.anchorMax} pivot={rt.pivot}); " +
                        "leaving it at vanilla size. Run om_minimapinfo to see the live layout.");
                }
                return false;
            }

            // A parent LayoutGroup or a fitter on the panel rewrites its size on layout rebuilds,
            // overriding sizeDelta.
            RectTransform? parent = rt.transform.parent as RectTransform;
            bool parentLaysOut = parent != null && parent.GetComponent<LayoutGroup>() != null;
            bool selfFits = rt.GetComponent<ContentSizeFitter>() != null ||
                            rt.GetComponent<AspectRatioFitter>() != null;
            if (parentLaysOut || selfFits)
            {
                if (!_warnedLayout)
                {
                    _warnedLayout = true;
                    ModSettings.Log?.LogWarning(
                        "[MinimapScale] a layout component drives the minimap panel's size, " +
                        "which would fight this setting every frame; leaving it at vanilla size.");
                }
                return false;
            }
            return true;
        }

        // -------------------------------------------------------------------
        // Diagnostics
        // -------------------------------------------------------------------

        /// <summary>
        /// Diagnostic: describes the live panel layout and how many screen pixels one
        /// map texel covers at the current small-map zoom:
        /// rect width * lossyScale / (m_smallZoom * m_textureSize). A bigger number is
        /// more magnified, not more detailed.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> Report()
        {
            var lines = new System.Collections.Generic.List<string>();
            Minimap? mm = MinimapProxy.Instance;
            if (mm == null)
            {
                lines.Add("minimap: not available (no Minimap instance on this machine)");
                return lines;
            }

            // "unbound" appears when BindClientEntries has not run.
            lines.Add("config      : MinimapScale="
                + (Scale?.Value.ToString("0.##") ?? "unbound") + " "
                + $"MinimapPinSize={(PinSize?.Value.ToString("0.##") ?? "unbound")} applied={_applied}");

            RectTransform? rt = RootRect(mm);
            if (rt == null)
            {
                lines.Add("small root  : missing (cannot report layout)");
                return lines;
            }

            lines.Add("baseline    : sizeDelta=" + (_haveBaseline ? _baseSizeDelta.ToString() : "not captured")
                + " pinSizeSmall=" + (_haveBaseline ? _basePinSizeSmall.ToString("0.##") : "not captured"));
            lines.Add("small root  : " + Describe(rt) + Drivers(rt));

            foreach (Transform child in rt)
            {
                lines.Add($"  {child.name,-22}" + (child is RectTransform crt ? Describe(crt) + Drivers(crt) : "(not a RectTransform)"));
            }

            lines.Add("pin sizes   : small=" + mm.m_pinSizeSmall.ToString("0.##")
                + " large=" + mm.m_pinSizeLarge.ToString("0.##")
                + " (large is deliberately not modified)");

            // The magnification figure. m_smallZoom is private; read it through
            // Traverse, defensively.
            float zoom = 0f;
            bool zoomKnown = false;
            try
            {
                // Traverse looks the field up by name. If the field is absent, the result is not a
                // float and zoomKnown stays false.
                object? v = Traverse.Create(mm).Field("m_smallZoom").GetValue();
                if (v is float f) { zoom = f; zoomKnown = true; }
            }
            catch (System.Exception e)
            {
                lines.Add("zoom        : unreadable (" + e.Message + ")");
            }

            if (!zoomKnown) lines.Add("zoom        : unavailable (m_smallZoom not found on this game version)");
            if (zoomKnown)
            {
                lines.Add($"zoom        : small={zoom:0.####} min={mm.m_minZoom:0.####} "
                    + $"max={mm.m_maxZoom:0.####} mode={mm.m_mode}");

                RawImage? img = mm.m_mapImageSmall;
                RectTransform? imgRt = img != null ? img.rectTransform : null;
                // sampledPx is the width of map texture the panel crops. With zoom 0.1 and a 2048
                // texture that is 204.8 texels; a 400-wide rect at scale 1 then gives about 1.95
                // px per texel.
                float sampledPx = zoom * mm.m_textureSize;
                if (imgRt != null && sampledPx > 0f)
                {
                    // A non-positive lossy scale is replaced by 1 so the figure stays meaningful.
                    float lossy = imgRt.lossyScale.x > 0f ? imgRt.lossyScale.x : 1f;
                    float pixelsPerTexel = imgRt.rect.width * lossy / sampledPx;
                    lines.Add($"magnify     : {pixelsPerTexel:0.##} screen px "
                        + $"per map texel (rect {imgRt.rect.width:0.#} canvas units x scale "
                        + $"{lossy:0.##}; higher = more magnified, NOT more detailed)");
                }
                else
                {
                    lines.Add("magnify     : not computable (map image or zoom unavailable)");
                }
            }

            return lines;
        }

        private static string Describe(RectTransform rt)
        {
            return $"anchor {rt.anchorMin}-{rt.anchorMax} pivot {rt.pivot} "
                   + $"sizeDelta {rt.sizeDelta} "
                   + $"pos {rt.anchoredPosition} rect {rt.rect.size}";
        }

        private static string Drivers(RectTransform rt)
        {
            string d = "";
            // These checks match GeometrySafe, so a flag shown here explains why a scale was
            // refused.
            if (rt.transform.parent is RectTransform p && p.GetComponent<LayoutGroup>() != null)
                d += " [parent LayoutGroup!]";
            if (rt.GetComponent<ContentSizeFitter>() != null) d += " [ContentSizeFitter!]";
            if (rt.GetComponent<AspectRatioFitter>() != null) d += " [AspectRatioFitter!]";
            return d;
        }

        // -------------------------------------------------------------------
        // Hooks
        //
        // Awake covers the very first creation, and SetMapMode re-applies the
        // configured size whenever the map mode changes.
        // -------------------------------------------------------------------
        [HarmonyPatch(typeof(Minimap), "Awake")]
        private static class MinimapAwakeHook
        {
            private static void Postfix(Minimap __instance) => Apply(__instance);
        }

        /// <summary>
        /// The explicit parameter types select this exact SetMapMode overload.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode),
            new[] { typeof(Minimap.MapMode) })]
        private static class MinimapSetMapModeHook
        {
            private static void Postfix(Minimap __instance) => Apply(__instance);
        }
    }
}
