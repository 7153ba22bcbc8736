// Stand-in for the game's world objects (Character, Pickable, Destructible, MineRock, MineRock5, TreeBase,
// TreeLog, ResourceRoot, Location, Fish, Beehive, WearNTear, Piece, ItemDrop, HitData, DropTable,
// CharacterDrop and the smaller components the mod looks for): each has its Awake/Start and the calls the
// game makes when it is picked, hit, mined out or felled (Pickable.Interact -> SetPicked, Destructible.Damage ->
// Destroy, MineRock5.Damage -> CheckForUpdate, TreeBase.Damage -> SpawnLog); a destroyed networked object
// goes through ZNetScene.Destroy, which destroys its ZDO. No combat, inventory or physics.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A hit on an object: where it landed, from which direction and how hard.</summary>
public partial class HitData
{
    public float m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;

    public float GetTotalDamage()
    {
        return m_damage;
    }
}

public partial class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
    }

    public List<DropData> m_drops = new List<DropData>();
}

public partial class CharacterDrop : MonoBehaviour
{
    [System.Serializable]
    public class Drop
    {
        public GameObject m_prefab;
    }

    public List<Drop> m_drops = new List<Drop>();
}

public partial class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public partial class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
    }

    public void Damage(HitData hit)
    {
        if (m_health <= 0f)
            return;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
            OnDeath();
    }

    protected virtual void OnDeath()
    {
        ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public string m_overrideName = "";
    /// <summary>0 for a pickable that never grows back.</summary>
    public float m_respawnTimeMinutes;

    private bool m_picked;
    private float m_pickedTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }

    private void Update()
    {
        if (m_picked && m_respawnTimeMinutes > 0f && Time.time - m_pickedTime >= m_respawnTimeMinutes * 60f)
            SetPicked(false);
    }

    public bool CanBePicked()
    {
        return !m_picked;
    }

    /// <summary>The player picks it: the item goes to the player and the pickable shows as picked.</summary>
    public bool Interact(Character character, bool repeat, bool alt)
    {
        if (m_picked)
            return false;
        SetPicked(true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetPicked(bool picked)
    {
        m_picked = picked;
        if (picked)
            m_pickedTime = Time.time;
    }
}

public partial class Destructible : MonoBehaviour
{
    public float m_health = 50f;
    public GameObject m_spawnWhenDestroyed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }

    public void Damage(HitData hit)
    {
        if (m_health <= 0f)
            return;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
            Destroy(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hit)
    {
        Vector3 pos = transform.position;
        Quaternion rot = transform.rotation;
        ZNetScene.instance.Destroy(gameObject);
        if (m_spawnWhenDestroyed != null)
            Object.Instantiate(m_spawnWhenDestroyed, pos, rot);
    }
}

/// <summary>A deposit mined as a whole: it is gone once its health is used up.</summary>
public partial class MineRock : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 50f;
    public DropTable m_dropItems = new DropTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    public void Damage(HitData hit)
    {
        if (m_health <= 0f)
            return;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
            ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>A deposit made of areas (its child colliders), each mined on its own; it is gone once every area is.</summary>
public partial class MineRock5 : MonoBehaviour
{
    private class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public string m_name = "";
    /// <summary>The health of each area.</summary>
    public float m_health = 50f;
    public DropTable m_dropItems = new DropTable();

    private List<HitArea> m_hitAreas;
    private bool m_minedOut;
    private float m_updateTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_hitAreas = new List<HitArea>();
        foreach (Collider collider in GetComponentsInChildren<Collider>())
        {
            if (collider.gameObject != gameObject)
                m_hitAreas.Add(new HitArea { m_collider = collider, m_health = m_health });
        }
    }

    private void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < 2f)
            return;
        m_updateTimer = 0f;
        CheckForUpdate();
    }

    /// <summary>Damages the area nearest to the hit point.</summary>
    public void Damage(HitData hit)
    {
        HitArea nearest = null;
        foreach (HitArea area in m_hitAreas)
        {
            if (area.m_health > 0f && (nearest == null
                || (area.m_collider.transform.position - hit.m_point).sqrMagnitude < (nearest.m_collider.transform.position - hit.m_point).sqrMagnitude))
                nearest = area;
        }
        if (nearest == null)
            return;
        nearest.m_health -= hit.GetTotalDamage();
        if (nearest.m_health <= 0f)
            nearest.m_collider.gameObject.SetActive(false);
        CheckForUpdate();
    }

    public int GetAreasLeft()
    {
        return m_hitAreas.FindAll(area => area.m_health > 0f).Count;
    }

    /// <summary>Brings the rock up to date with its areas; a rock with none left is removed from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckForUpdate()
    {
        if (m_minedOut || GetAreasLeft() > 0)
            return;
        m_minedOut = true;
        ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class TreeBase : MonoBehaviour
{
    public float m_health = 50f;
    public GameObject m_logPrefab;
    public DropTable m_dropWhenDestroyed = new DropTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }

    public void Damage(HitData hit)
    {
        if (m_health <= 0f)
            return;
        m_health -= hit.GetTotalDamage();
        if (m_health > 0f)
            return;
        SpawnLog(hit.m_dir);
        ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>The felled tree leaves its log where it stood.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnLog(Vector3 hitDir)
    {
        if (m_logPrefab != null)
            Object.Instantiate(m_logPrefab, transform.position + Vector3.up, transform.rotation);
    }
}

public partial class TreeLog : MonoBehaviour
{
    public float m_health = 30f;
    public DropTable m_dropWhenDestroyed = new DropTable();

    public void Damage(HitData hit)
    {
        if (m_health <= 0f)
            return;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
            ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class ResourceRoot : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public partial class Location : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public partial class Fish : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public partial class Beehive : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public partial class Piece : MonoBehaviour
{
    public string m_name = "";
}

public partial class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }

    public void Damage(HitData hit)
    {
        if (m_health <= 0f)
            return;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
            Destroy(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        ZNetScene.instance.Destroy(gameObject);
    }
}

// Components the mod only looks for (with the fields it reads).

public partial class HoverText : MonoBehaviour
{
    public string m_text = "";
}

public partial class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
}

public partial class Bed : MonoBehaviour
{
    public string GetHoverName()
    {
        return "$piece_bed";
    }
}

public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public partial class SpawnArea : MonoBehaviour
{
}

public partial class ClutterSystem : MonoBehaviour
{
}

public partial class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        BlackForest = 2,
        Swamp = 4,
        Mountain = 8,
        Plains = 16,
        Mistlands = 32,
        AshLands = 64,
        DeepNorth = 128,
        Ocean = 256
    }
}

public partial class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
    }
}

public partial class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

/// <summary>The world's biomes: rings around the world centre, with ocean beyond the last ring.</summary>
public partial class WorldGenerator
{
    public static WorldGenerator instance;

    private static readonly Heightmap.Biome[] s_rings =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
    };

    public const float c_ringWidth = 1000f;

    public static void Initialize()
    {
        instance = new WorldGenerator();
    }

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        int ring = (int)(new Vector2(wx, wy).magnitude / c_ringWidth);
        return ring < s_rings.Length ? s_rings[ring] : Heightmap.Biome.Ocean;
    }
}
