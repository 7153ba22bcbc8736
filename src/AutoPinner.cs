using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace OneMapToRuleThemAll
{
  /// <summary>
  /// Attached to a point-of-interest object, this watches the local player's distance and places or
  /// relabels one discovery pin each time the player enters the radius.
  /// </summary>
  public class ProximityWatcher : MonoBehaviour
  {
    private string _keyword;
    private float _detectionRadius;
    private bool _inRange;
    private float _updateTimer;
    private int _lastCount;
    // Separate timer for quantity recounting, so an existing pin's number
    // is refreshed now and then instead of on every entry.
    private float _lastCountTime = float.NegativeInfinity;

    public string Keyword => _keyword;

    public void Initialize(string keyword, float detectionRadius)
    {
      _keyword = keyword;
      _detectionRadius = detectionRadius;
      // A random starting delay within one interval staggers watchers created together, so they do
      // not all evaluate on the same frame.
      _updateTimer = UnityEngine.Random.Range(0f, ModSettings.ActiveUpdateThrottleInterval);
    }

    private void Update()
    {
      if (!ModSettings.ModActive) return;
      if (!AutoPinConfig.ClientActive) return;

      _updateTimer -= Time.deltaTime;
      if (_updateTimer > 0f) return;

      // Defer this evaluation cycle to the next frame when the shared tick
      // budget is spent; the timer stays expired, so it is retried next frame.
      if (!TickBudget.TryConsume()) return;

      // The ±10% jitter keeps watchers from drifting back into step over time.
      _updateTimer = ModSettings.ActiveUpdateThrottleInterval * UnityEngine.Random.Range(0.9f, 1.1f);
      StutterMonitor.AddProximityWatcherUpdate();

      var player = Player.m_localPlayer;
      if (player == null) return;

      // Comparing squared lengths avoids a square root; the radius is squared to match.
      float sqrDist = (player.transform.position - transform.position).sqrMagnitude;
      if (sqrDist > _detectionRadius * _detectionRadius)
      {
        // Leaving the radius clears the flag, so the next approach counts as a new entry.
        _inRange = false;
        return;
      }

      if (_inRange) return; // only trigger detection on transition — don't smear pins on every frame near the object

      // Hold off until the server's initial pin dump is applied —
      // otherwise a pin the server already has would be treated as
      // absent and a duplicate placed.
      if (!MapStateRepository.InitialPinsReceived) return;

      // This is set only after the initial-pins check, so an entry that arrives before the server
      // dump is retried on a later cycle.
      _inRange = true;

      // Find a pin already named for this keyword's abbreviation near the object.
      var existing = AutoPinPlacer.FindNearbyPin(transform.position, _keyword);

      // Recounting the quantity is the expensive part (it scans every
      // collider in a sphere and compares names), so reuse the last count for
      // a while rather than re-scanning on every single proximity entry. A
      // fresh pin always counts — there is no stale value to reuse yet.
      int quantity;
      if (existing is not null && Time.time - _lastCountTime < ModSettings.ActiveQuantityRecountInterval)
      {
        quantity = _lastCount;
      }
      else
      {
        // An existing pin is counted around its own position, a new one
        // around this object.
        quantity = AutoPinPlacer.CountNearbyObjects(existing is not null ? existing.Pos : transform.position, _keyword, AutoPinConfig.ActiveQuantitySearchRadius);
        _lastCount = quantity;
        _lastCountTime = Time.time;
      }

      string abbreviation = AutoPinConfig.GetAbbreviation(_keyword);
      // A single object gets the bare abbreviation without a number.
      string label = quantity > 1 ? $"{abbreviation} {quantity}" : abbreviation;

      if (existing is not null)
      {
        // Only touch the pin when the auto-generated label has actually
        // changed — otherwise every entry would re-send the same pin.
        if (existing.Name != label)
          AutoPinPlacer.UpdateDiscoveryPin(existing, label, _keyword);
      }
      else
      {
        AutoPinPlacer.PlaceDiscoveryPin(transform.position, label, _keyword);
      }
    }
  }

  public static class AutoPinPlacer
  {
    /// <summary>
    /// Starts dirty so the first lookup builds the index.
    /// </summary>
    private static bool _pinIndexDirty = true;
    /// <summary>
    /// Keys compare case-insensitively, so "abc" and "ABC" share one bucket.
    /// </summary>
    private static readonly Dictionary<string, List<SharedPin>> _pinsByAbbr = new(StringComparer.OrdinalIgnoreCase);
    // Reused every call rather than allocating a fresh buffer
    // (OverlapSphere would allocate a brand-new array each time).
    private static readonly Collider[] _overlapBuffer = new Collider[512];
    /// <summary>
    /// A set, because one root object with several colliders must count once.
    /// </summary>
    private static readonly HashSet<GameObject> _nearbyRootsBuffer = [];

    public static SharedPin FindNearbyPin(Vector3 position, string keyword)
    {
      // Any pin near the object whose name's first word matches this
      // keyword's abbreviation counts as "already auto-placed for this
      // keyword".
      if (_pinIndexDirty) RebuildPinIndex();

      string abbreviation = AutoPinConfig.GetAbbreviation(keyword);
      // A pin matches if it lies within the quantity search radius, the same radius used for
      // counting.
      float currentRadiusSqr = AutoPinConfig.ActiveQuantitySearchRadius
                               * AutoPinConfig.ActiveQuantitySearchRadius;

      // Look up the pins indexed under this abbreviation instead of
      // scanning every pin.
      if (!_pinsByAbbr.TryGetValue(abbreviation, out var candidates))
        return null;

      SharedPin closest = null;
      float closestDist = float.MaxValue;
      foreach (var pin in candidates)
      {
        float dist = (pin.Pos - position).sqrMagnitude;
        // The comparison is strict, so a pin exactly on the radius is not matched. Among matches
        // the closest wins.
        if (dist < currentRadiusSqr && dist < closestDist)
        {
          closest = pin;
          closestDist = dist;
        }
      }

      return closest;
    }

    // Replace an existing discovery pin: remove the old one, then place
    // a new pin with the new label at the same position.
    public static void UpdateDiscoveryPin(SharedPin existing, string newLabel, string keyword)
    {
      if (ModSettings.ModActive)
      {
        // Server mode: remove from minimap if proxy alive, then notify server
        if (MinimapProxy.Instance != null) RemoveMinimapPin(existing);
        MapPinSynchronizer.RemovePinFromServer(existing);
      }
      else
      {
        MapStateRepository.ClientPins.Remove(existing);
        // The index is invalidated after the removal so later lookups cannot return the removed
        // pin.
        InvalidatePinIndex();
        if (MinimapProxy.Instance != null) RemoveMinimapPin(existing);
      }

      // Place the replacement
      PlaceDiscoveryPin(existing.Pos, newLabel, keyword);
    }

    // Removes the matching pin from the minimap's private pin list via
    // Harmony Traverse.
    private static void RemoveMinimapPin(SharedPin pin)
    {
      var pins = Traverse.Create(MinimapProxy.Instance).Field("m_pins")
                         .GetValue<List<Minimap.PinData>>();
      if (pins is not null)
      {
        foreach (var mapPin in pins)
        {
          if (MapStateRepository.ArePinsEqual(pin, mapPin))
          {
            Traverse.Create(MinimapProxy.Instance).Method("RemovePin",
                   [mapPin]).GetValue();
            // Only the first matching minimap pin is removed.
            break;
          }
        }
      }
    }

    public static void InvalidatePinIndex() => _pinIndexDirty = true;

    private static void RebuildPinIndex()
    {
      _pinsByAbbr.Clear();
      foreach (var pin in MapStateRepository.ClientPins)
      {
        // Pins with a null or empty name are never indexed.
        if (string.IsNullOrEmpty(pin.Name)) continue;
        int space = pin.Name.IndexOf(' ');
        // The key is the text before the first space. For example, "Abc 3" is filed under "Abc",
        // and "Abc" with no space is filed under itself.
        string abbr = space < 0 ? pin.Name : pin.Name.Substring(0, space);
        if (!_pinsByAbbr.TryGetValue(abbr, out var list))
          _pinsByAbbr[abbr] = list = [];
        list.Add(pin);
      }
      _pinIndexDirty = false;
    }

    public static int CountNearbyObjects(Vector3 origin, string keyword, float radius)
    {
      // Count distinct root objects in range whose name contains the
      // keyword's internal id; at least one is always reported.
      string matchName = WorldObjectConfig.GetInternalIdForCreature(keyword);
      int n = Physics.OverlapSphereNonAlloc(origin, radius, _overlapBuffer);
      _nearbyRootsBuffer.Clear();
      for (int i = 0; i < n; i++)
      {
        var root = _overlapBuffer[i].transform.root.gameObject;
        // This is a case-insensitive substring match on the root's name, not an exact name match.
        if (root.name.IndexOf(matchName, StringComparison.OrdinalIgnoreCase) >= 0)
          _nearbyRootsBuffer.Add(root);
      }
      // The count never drops below 1. Zero matches gives 1, which yields the bare abbreviation
      // label.
      return Mathf.Max(1, _nearbyRootsBuffer.Count);
    }

    public static void PlaceDiscoveryPin(Vector3 position, string label, string keyword)
    {
      // Without a minimap, nothing is placed or recorded, locally or on the server.
      if (MinimapProxy.Instance == null) return;

      StutterMonitor.AddAutoPinPlaceCall();

      // A hidden discovery pin is not drawn, but it is still recorded.
      bool discoveryVisible = WorldObjectConfig.IsKeywordDiscoveryVisible(keyword);

      // The two AddPin calls differ only in their fifth argument: false on this path, true in the
      // local branch.
      if (ModSettings.ModActive && AutoPinConfig.SyncsToServer)
      {
        // The server's reply adds the pin to ClientPins; locally it is
        // only drawn on the minimap.
        MapPinSynchronizer.SendPinToServer(
          new Minimap.PinData
          {
            m_name = label,
            m_pos = position,
            m_type = Minimap.PinType.Icon3,
            m_checked = false,
            m_ownerID = 0
          },
          showMessage: true);
        if (discoveryVisible)
        {
          AutoPinConfig.ApplyDiscoveryIcon(
            MinimapProxy.AddPin(MinimapProxy.Instance, position, Minimap.PinType.Icon3,
              AutoPinConfig.DiscoveryPinText.Value ? label : "", false, false, 0, new PlatformUserID("")),
            keyword);
        }
      }
      else
      {
        // Singleplayer or client inactive: show immediately with showMap so it renders
        MapStateRepository.ClientPins.Add(new SharedPin
        {
          Name = label,
          Pos = position,
          Type = Minimap.PinType.Icon3,
          Checked = false,
          OwnerId = "auto"
        });
        // The index is invalidated after the add so the new pin is found on the next entry and not
        // placed twice.
        InvalidatePinIndex();
        if (discoveryVisible)
        {
          AutoPinConfig.ApplyDiscoveryIcon(
            MinimapProxy.AddPin(MinimapProxy.Instance, position, Minimap.PinType.Icon3,
              AutoPinConfig.DiscoveryPinText.Value ? label : "", true, false, 0, new PlatformUserID("")),
            keyword);
        }
      }
    }

    // Set the checked flag of the discovery pin near `position` to `state`,
    // on the shared pin, the live minimap pin and the server.
    public static void SetNearbyPinChecked(Vector3 position, string keyword, bool state)
    {
      var existing = FindNearbyPin(position, keyword);
      // An absent pin or an unchanged state returns here, so the server is not called.
      if (existing == null || existing.Checked == state) return;

      existing.Checked = state;
      if (MinimapProxy.Instance != null)
      {
        var pins = Traverse.Create(MinimapProxy.Instance).Field("m_pins")
                           .GetValue<List<Minimap.PinData>>();
        if (pins is not null)
        {
          foreach (var mapPin in pins)
          {
            if (MapStateRepository.ArePinsEqual(existing, mapPin))
            {
              mapPin.m_checked = state;
              break;
            }
          }
        }
      }
      // The server is notified even when no minimap exists.
      MapPinSynchronizer.CheckPinOnServer(existing, state);
    }

    // Whether a pin's label is the bare abbreviation or the abbreviation
    // followed by a space.
    private static bool LabelMatchesAbbreviation(string pinLabel, string abbr)
        => string.Equals(pinLabel, abbr, StringComparison.OrdinalIgnoreCase)
           || pinLabel.StartsWith(abbr + " ", StringComparison.OrdinalIgnoreCase);
  }
}
