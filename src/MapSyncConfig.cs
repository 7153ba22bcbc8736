using BepInEx;
using BepInEx.Configuration;
using System;
using TMPro;
using UnityEngine;
using static Minimap;

namespace OneMapToRuleThemAll
{
    public class SharedPin {
        public string Name; public Minimap.PinType Type; public Vector3 Pos; public bool Checked;
        /// <summary>
        /// OwnerId and Keyword start empty rather than null.
        /// </summary>
        public int Count; public string OwnerId = ""; public string Keyword = "";
    }

    public static class MapSyncConfig
    {
        // Active if the server enables the shared map and we are not connected to a
        // vanilla server.
        public static bool ActiveEnabled
        {
            get { return ServerGlobalConfig.ActiveSharedMap && !VersionGate.ConnectedToVanillaServer; }
        }

        // Intentionally does nothing.
        public static void ResetToLocalConfig() { }
    }

    // Mixed-case pin labels. Valheim's minimap pin font only ships uppercase glyphs, so every
    // label is ALL CAPS no matter what text we set. Switching the label to the game's
    // mixed-case body font renders "CopperVein" as CopperVein instead of COPPERVEIN.
    // Trade-off: the mixed-case font is a slightly plainer look than the default, so it is
    // behind a config flag and can be switched off to restore the stock all-caps pins.
    //
    // Pin labels are built through PinNameData.SetTextAndGameObject, which a Postfix retints.
    //
    // Pure local rendering: no pin text is changed and nothing is sent. Failures disable the
    // feature instead of breaking the map.
    public static class MinimapPinTextCase
    {
        // Valheim's mixed-case body font asset.
        private const string MixedCaseFontName = "Valheim-AveriaSerifLibre";

        public static ConfigEntry<bool> PreserveCase;

        private static TMP_FontAsset _mixedFont;
        private static bool _fontResolved;
        private static bool _loggedFailure;

        public static void BindClientEntry(ConfigFile clientConfig)
        {
            // It defaults to true, so labels keep their case unless the player turns this off.
            PreserveCase = clientConfig.Bind("Client", "PinLabelPreserveCase", true,
                "Draw map pin labels as written instead of Valheim's default ALL CAPS, so 'CopperVein' reads as CopperVein rather than COPPERVEIN. Valheim's pin font only has uppercase glyphs, so this switches pin labels to the game's mixed-case body font (a slightly plainer look). Affects every label on your map. Cosmetic, client-side, takes effect on the next map open.");
        }

        private static TMP_FontAsset MixedFont()
        {
            if (_fontResolved)
                return _mixedFont;
            // The flag is set before the lookup runs, so the search happens at most once, even
            // when it throws or finds nothing. A missing font is never searched for again, and
            // every later call returns null.
            _fontResolved = true;
            try
            {
                // FindObjectsOfTypeAll also sees loaded assets, which is what we want.
                foreach (TMP_FontAsset font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    // The name must match exactly, including case. The first matching asset wins.
                    if (font != null && font.name == MixedCaseFontName)
                    {
                        _mixedFont = font;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                ModSettings.Log?.LogWarning("[PinLabelCase] font lookup failed: " + ex.Message);
            }
            if (_mixedFont == null)
                ModSettings.Log?.LogWarning("[PinLabelCase] '" + MixedCaseFontName + "' not found; pin labels stay uppercase.");
            return _mixedFont;
        }

        // Postfix on PinNameData.SetTextAndGameObject: after the label text is set, retint
        // that one component to the mixed-case font.
        [HarmonyLib.HarmonyPatch(typeof(Minimap.PinNameData), "SetTextAndGameObject")]
        private class PinNameDataSetTextHook
        {
            private static void Postfix(Minimap.PinNameData __instance)
            {
                try
                {
                    // PreserveCase is still null if this runs before BindClientEntry, and that
                    // case counts as switched off.
                    if (MinimapPinTextCase.PreserveCase == null || !MinimapPinTextCase.PreserveCase.Value)
                        return;
                    TMP_Text text = __instance?.PinNameText;
                    if (text == null)
                        return;
                    TMP_FontAsset mixed = MinimapPinTextCase.MixedFont();
                    // A label that already has the mixed font is not assigned again.
                    if (mixed != null && text.font != mixed)
                        text.font = mixed;
                }
                catch (Exception ex)
                {
                    // Only the first failure is logged, because the postfix runs once per label
                    // and a repeated fault would flood the log. Later failures are skipped without
                    // a message.
                    if (!MinimapPinTextCase._loggedFailure)
                    {
                        MinimapPinTextCase._loggedFailure = true;
                        ModSettings.Log?.LogWarning("[PinLabelCase] skipped: " + ex.Message);
                    }
                }
            }
        }
    }
}
