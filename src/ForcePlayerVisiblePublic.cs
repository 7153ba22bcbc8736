using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace OneMapToRuleThemAll;

/// <summary>
/// Allow location sharing whenever the server config forces player visibility
/// </summary>
[HarmonyPatch(typeof(ZNet), "SetPublicReferencePosition")]
internal static class ForcePublicPositionPatch
{
  /// <summary>
  /// Rewrites the argument before the original runs, so any caller passing false still publishes
  /// the position.
  /// </summary>
  private static void Prefix(ref bool pub)
  {
    if (ServerGlobalConfig.ActiveForcePlayerVisibility)
    {
      pub = true;
    }
  }
}

/// <summary>
/// Force publicPosition to true in local UI when server config is enabled
/// </summary>
[HarmonyPatch(typeof(Minimap), "Start")]
internal static class MinimapPatchLockPublicPosition
{
  private static void Postfix(Minimap __instance)
  {
    // The field is read by reflection and may come back null, hence the checks below.
    Toggle publicPosToggle = Traverse.Create(__instance).Field("m_publicPosition").GetValue<Toggle>();

    if (ServerGlobalConfig.ActiveForcePlayerVisibility)
    {
      // Force the actual player settings to be visible
      ZNetProxy.ZNetInstance?.SetPublicReferencePosition(true);

      if (publicPosToggle != null)
      {
        publicPosToggle.isOn = true;
        publicPosToggle.interactable = false;
      }
    }
    else
    {
      // Restore ability for player to configure their own privacy setting
      if (publicPosToggle != null)
      {
        // Only unlocks the toggle; its current value is left unchanged.
        publicPosToggle.interactable = true;
      }
    }
  }
}
