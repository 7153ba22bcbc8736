// Stand-in for the player's hands on the game (not the game's API; the host calls it for the mouse and key
// actions a player would make): each action goes through the game's own path, so the methods the mod
// patches run as in play: placing a named pin is a double click on the map plus the name entry
// (OnMapDblClick, OnPinTextEntered), a click on a pin is OnMapLeftClick/OnMapRightClick, picking is
// Pickable.Interact, a hit is the object's Damage, a click on the share-position toggle is its handler.
using System.Collections.Generic;
using UnityEngine;

public static class HostActions
{
    /// <summary>How far from the given X Z an object can be to be picked or hit.</summary>
    public const float c_reach = 10f;

    /// <summary>The damage of one hit: enough to break a rock, fell a tree or mine one area of a vein.</summary>
    public const float c_hitDamage = 100f;

    /// <summary>The local player, made from the "Player" prefab at the position and given the profile's map.</summary>
    public static Player SpawnLocalPlayer(Vector3 pos)
    {
        Player player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), pos, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer();
        return player;
    }

    public static void MovePlayer(float x, float z)
    {
        Player.m_localPlayer.TeleportTo(new Vector3(x, 0f, z));
    }

    /// <summary>Double-clicks the map at the position and types the name into the pin's name entry.</summary>
    public static Minimap.PinData PlacePin(float x, float z, string name)
    {
        Minimap map = Minimap.instance;
        int before = map.GetPins().Count;
        map.SetCursorWorldPosition(new Vector3(x, 0f, z));
        map.OnMapDblClick();
        List<Minimap.PinData> pins = map.GetPins();
        Minimap.PinData pin = pins.Count > before ? pins[pins.Count - 1] : null;
        map.OnPinTextEntered(name);
        return pin;
    }

    /// <summary>Left-clicks (checks or unchecks) or right-clicks (removes) the pin at the position.</summary>
    public static void ClickMap(float x, float z, bool right)
    {
        Minimap map = Minimap.instance;
        map.SetCursorWorldPosition(new Vector3(x, 0f, z));
        if (right)
            map.OnMapRightClick();
        else
            map.OnMapLeftClick();
    }

    /// <summary>Ticks or unticks the map's share-position toggle; false when it is not interactable and takes no click.</summary>
    public static bool ClickPublicPosition(bool on)
    {
        UnityEngine.UI.Toggle toggle = Minimap.instance.m_publicPosition;
        if (!toggle.interactable)
            return false;
        toggle.isOn = on;
        Minimap.instance.OnTogglePublicPosition();
        return true;
    }

    /// <summary>The pins the map shows.</summary>
    public static List<Minimap.PinData> Pins()
    {
        return Minimap.instance.GetPins();
    }

    /// <summary>Picks the pickable nearest to X Z that can be picked; its name, or null when none is in reach.</summary>
    public static string Pick(float x, float z)
    {
        Pickable pickable = Nearest<Pickable>(x, z, p => p.CanBePicked());
        if (pickable == null || !pickable.Interact(Player.m_localPlayer, false, false))
            return null;
        return pickable.name;
    }

    /// <summary>Hits the object nearest to X Z that can be damaged; its name, or null when none is in reach.</summary>
    public static string Hit(float x, float z)
    {
        Vector3 point = new Vector3(x, 0f, z);
        Component target = null;
        float best = c_reach;
        foreach (Component candidate in Damageable())
        {
            if (!InWorld(candidate) || candidate is Player)
                continue;
            float distance = Utils.DistanceXZ(point, candidate.transform.position);
            if (distance < best)
            {
                best = distance;
                target = candidate;
            }
        }
        if (target == null)
            return null;
        HitData hit = new HitData { m_damage = c_hitDamage, m_point = point, m_dir = (target.transform.position - point).normalized };
        string name = target.name;
        if (target is Destructible destructible)
            destructible.Damage(hit);
        else if (target is MineRock rock)
            rock.Damage(hit);
        else if (target is MineRock5 vein)
            vein.Damage(hit);
        else if (target is TreeBase tree)
            tree.Damage(hit);
        else if (target is TreeLog log)
            log.Damage(hit);
        else if (target is WearNTear piece)
            piece.Damage(hit);
        else if (target is Character character)
            character.Damage(hit);
        return name;
    }

    /// <summary>False for an object whose ZDO is already destroyed (it leaves at the end of the frame).</summary>
    private static bool InWorld(Component c)
    {
        ZNetView nview = c.GetComponent<ZNetView>();
        return nview == null || nview.IsValid();
    }

    private static IEnumerable<Component> Damageable()
    {
        foreach (Component c in Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None)) yield return c;
        foreach (Component c in Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None)) yield return c;
        foreach (Component c in Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None)) yield return c;
        foreach (Component c in Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)) yield return c;
        foreach (Component c in Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None)) yield return c;
        foreach (Component c in Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None)) yield return c;
        foreach (Component c in Object.FindObjectsByType<Character>(FindObjectsSortMode.None)) yield return c;
    }

    private static T Nearest<T>(float x, float z, System.Func<T, bool> accept) where T : Component
    {
        Vector3 point = new Vector3(x, 0f, z);
        T nearest = null;
        float best = c_reach;
        foreach (T candidate in Object.FindObjectsByType<T>(FindObjectsSortMode.None))
        {
            float distance = Utils.DistanceXZ(point, candidate.transform.position);
            if (distance < best && InWorld(candidate) && accept(candidate))
            {
                best = distance;
                nearest = candidate;
            }
        }
        return nearest;
    }
}
