// Stand-in for the game's prefab registries and localization (ZNetScene, ZoneSystem with its ZoneLocations,
// ObjectDB, Localization): a small prefab set built in code (WorldPrefabs) with one or two objects of each
// kind the mod tracks, item prefabs with blank icons named after the items, and a few locations. Objects are
// spawned with Object.Instantiate; a networked object is removed with ZNetScene.Destroy, which destroys its ZDO.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_prefabs.AddRange(WorldPrefabs.Items());
        m_prefabs.AddRange(WorldPrefabs.WorldObjects());
        foreach (GameObject prefab in m_prefabs)
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    /// <summary>Removes a networked object from the world: its ZDO first, then the object.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null && ZDOMan.instance != null)
            ZDOMan.instance.DestroyZDO(nview.GetZDO());
        Object.Destroy(go);
    }
}

public partial class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName;
        public Heightmap.Biome m_biome;
        public GameObject m_prefab;
    }

    public static ZoneSystem instance;

    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    private void Awake()
    {
        instance = this;
        WorldGenerator.Initialize();
        m_locations.AddRange(WorldPrefabs.Locations());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public ZoneLocation GetLocation(string name)
    {
        return m_locations.Find(location => location.m_prefabName == name);
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_items.AddRange(WorldPrefabs.Items());
        foreach (GameObject item in m_items)
            m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        return m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
    }

    public GameObject GetItemPrefab(string name)
    {
        return GetItemPrefab(name.GetStableHashCode());
    }
}

/// <summary>Turns "$tokens" into the display names of the prefab set, in English.</summary>
public partial class Localization
{
    private static Localization s_instance;

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static Localization instance
    {
        get { return s_instance ?? (s_instance = new Localization()); }
    }

    public void AddWord(string key, string text)
    {
        m_words[key] = text;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        // Only words added through AddWord are known here, mostly those WorldPrefabs registers,
        // where the game loads its words from its translation data. A token must stand as its own
        // space-separated word, and an unknown one comes back unchanged.
        return string.Join(" ", text.Split(' ').Select(word =>
            word.StartsWith("$") && m_words.TryGetValue(word.Substring(1), out string found) ? found : word));
    }

    public string GetSelectedLanguage()
    {
        // This stub returns a fixed value, where the game returns the language the player has
        // selected.
        return "English";
    }
}

/// <summary>The prefab set, built once per process (prefabs are assets).</summary>
internal static class WorldPrefabs
{
    private static List<GameObject> s_items;
    private static List<GameObject> s_worldObjects;
    private static List<ZoneSystem.ZoneLocation> s_locations;

    // item name, display name
    private static readonly string[,] s_itemNames =
    {
        { "Raspberry", "Raspberries" }, { "Blueberries", "Blueberries" }, { "Mushroom", "Mushroom" },
        { "Thistle", "Thistle" }, { "Flint", "Flint" }, { "Wood", "Wood" }, { "Stone", "Stone" },
        { "CopperOre", "Copper ore" }, { "TinOre", "Tin ore" }, { "Sap", "Sap" }, { "IronScrap", "Scrap iron" },
        { "SurtlingCore", "Surtling core" }, { "Crystal", "Crystal" }, { "QueenBee", "Queen bee" },
        { "RawMeat", "Boar meat" }, { "LeatherScraps", "Leather scraps" }, { "TrophyBoar", "Boar trophy" },
        { "GreydwarfEye", "Greydwarf eye" }, { "TrophyGreydwarf", "Greydwarf trophy" }, { "FishRaw", "Raw fish" }
    };

    public static List<GameObject> Items()
    {
        if (s_items != null)
            return s_items;
        s_items = new List<GameObject>();
        for (int i = 0; i < s_itemNames.GetLength(0); i++)
        {
            string name = s_itemNames[i, 0];
            GameObject item = Networked(name);
            ItemDrop drop = item.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = Word("item_" + name.ToLowerInvariant(), s_itemNames[i, 1]);
            drop.m_itemData.m_shared.m_icons = new[] { Sprite.Blank(name, 64) };
            s_items.Add(item);
        }
        return s_items;
    }

    public static List<GameObject> WorldObjects()
    {
        if (s_worldObjects != null)
            return s_worldObjects;
        s_worldObjects = new List<GameObject>();

        AddPickable("RaspberryBush", "Raspberry", 5f);
        AddPickable("BlueberryBush", "Blueberries", 5f);
        AddPickable("Pickable_Mushroom", "Mushroom", 10f);
        AddPickable("Pickable_Thistle", "Thistle", 10f);
        AddPickable("Pickable_Flint", "Flint", 0f);

        // Copper: a deposit that leaves remains (a MineRock5 of two areas) when broken.
        GameObject copperFrac = Networked("rock4_copper_frac");
        MineRock5 vein = copperFrac.AddComponent<MineRock5>();
        vein.m_name = Word("piece_deposit_copper", "Copper deposit");
        vein.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = Item("CopperOre") });
        AddChildCollider(copperFrac, "area_0", new Vector3(-1f, 0f, 0f));
        AddChildCollider(copperFrac, "area_1", new Vector3(1f, 0f, 0f));
        GameObject copper = Networked("rock4_copper");
        copper.AddComponent<Destructible>().m_spawnWhenDestroyed = copperFrac;
        copper.AddComponent<HoverText>().m_text = vein.m_name;
        s_worldObjects.Add(copper);
        s_worldObjects.Add(copperFrac);

        GameObject tin = Networked("MineRock_Tin");
        MineRock tinRock = tin.AddComponent<MineRock>();
        tinRock.m_name = Word("piece_deposit_tin", "Tin deposit");
        tinRock.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = Item("TinOre") });
        s_worldObjects.Add(tin);

        GameObject log = Networked("Oak_log");
        log.AddComponent<TreeLog>().m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = Item("Wood") });
        GameObject oak = Networked("Oak1");
        TreeBase tree = oak.AddComponent<TreeBase>();
        tree.m_logPrefab = log;
        tree.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = Item("Wood") });
        s_worldObjects.Add(oak);
        s_worldObjects.Add(log);

        GameObject root = Networked("YggdrasilRoot");
        root.AddComponent<ResourceRoot>();
        root.AddComponent<HoverText>().m_text = Word("prop_yggdrasilroot", "Yggdrasil root");
        s_worldObjects.Add(root);

        AddCreature("Boar", "Boar", "RawMeat", "LeatherScraps", "TrophyBoar");
        AddCreature("Greydwarf", "Greydwarf", "GreydwarfEye", "TrophyGreydwarf");

        GameObject fish = Networked("Fish1");
        fish.AddComponent<Fish>();
        s_worldObjects.Add(fish);

        GameObject hive = Networked("Beehive");
        hive.AddComponent<Beehive>();
        hive.AddComponent<Piece>().m_name = Word("piece_beehive", "Beehive");
        s_worldObjects.Add(hive);

        GameObject totem = Networked("goblin_totempole");
        totem.AddComponent<WearNTear>();
        totem.AddComponent<Piece>().m_name = Word("piece_totempole", "Totem pole");
        s_worldObjects.Add(totem);

        GameObject player = Networked("Player");
        player.AddComponent<Player>();
        s_worldObjects.Add(player);
        return s_worldObjects;
    }

    public static List<ZoneSystem.ZoneLocation> Locations()
    {
        if (s_locations != null)
            return s_locations;
        s_locations = new List<ZoneSystem.ZoneLocation>();
        AddLocation("Eikthyrnir", Heightmap.Biome.Meadows);
        AddLocation("Crypt2", Heightmap.Biome.BlackForest);
        AddLocation("TrollCave02", Heightmap.Biome.BlackForest);
        AddLocation("Vendor_BlackForest", Heightmap.Biome.BlackForest);
        AddLocation("SunkenCrypt4", Heightmap.Biome.Swamp);
        AddLocation("MountainCave02", Heightmap.Biome.Mountain);
        return s_locations;
    }

    private static GameObject Item(string name)
    {
        return Items().Find(item => item.name == name);
    }

    private static string Word(string key, string text)
    {
        Localization.instance.AddWord(key, text);
        return "$" + key;
    }

    /// <summary>A prefab with its ZNetView first (so its ZDO exists before the other scripts wake) and a collider.</summary>
    private static GameObject Networked(string name)
    {
        GameObject prefab = HostLoop.CreatePrefab(name);
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<SphereCollider>();
        return prefab;
    }

    private static void AddChildCollider(GameObject prefab, string name, Vector3 offset)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(prefab.transform);
        child.transform.localPosition = offset;
        child.AddComponent<SphereCollider>();
    }

    private static void AddPickable(string name, string item, float respawnMinutes)
    {
        GameObject prefab = Networked(name);
        Pickable pickable = prefab.AddComponent<Pickable>();
        pickable.m_itemPrefab = Item(item);
        pickable.m_respawnTimeMinutes = respawnMinutes;
        s_worldObjects.Add(prefab);
    }

    private static void AddCreature(string name, string display, params string[] drops)
    {
        GameObject prefab = Networked(name);
        prefab.AddComponent<Character>().m_name = Word("enemy_" + name.ToLowerInvariant(), display);
        CharacterDrop characterDrop = prefab.AddComponent<CharacterDrop>();
        foreach (string drop in drops)
            characterDrop.m_drops.Add(new CharacterDrop.Drop { m_prefab = Item(drop) });
        s_worldObjects.Add(prefab);
    }

    private static void AddLocation(string name, Heightmap.Biome biome)
    {
        GameObject prefab = HostLoop.CreatePrefab(name);
        prefab.AddComponent<Location>();
        prefab.AddComponent<SphereCollider>().radius = 10f;
        s_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = name, m_biome = biome, m_prefab = prefab });
    }
}
