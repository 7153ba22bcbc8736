// Stand-in for the game's map (Minimap, its PinData, PinNameData, PinType and MapMode): a 2048 x 2048 grid of
// explored cells (a BitArray) mirrored in a fog texture, the pins with their UI elements and name labels,
// the map's clicks and pin-name entry, the periodic exploring around the local player, and the map data
// (explored cells and saved pins) written to and read from the player profile, the share-position toggle
// and the markers of the other players whose position is public. Nothing is drawn; the mouse is the world
// position the host points at (SetCursorWorldPosition).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea,
        BossStone
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public PlatformUserID m_author;
        public bool m_checked;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    /// <summary>The name label of a pin: its text component and the object that carries it.</summary>
    public class PinNameData
    {
        public readonly PinData ParentPin;

        public PinNameData(PinData pin)
        {
            ParentPin = pin;
        }

        public TMP_Text PinNameText { get; private set; }

        public GameObject PinNameGameObject { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTextAndGameObject(GameObject text)
        {
            PinNameGameObject = text;
            PinNameText = text.GetComponentInChildren<TMP_Text>();
            PinNameText.text = ParentPin.m_name;
        }
    }

    private const int c_mapDataVersion = 1;

    public static Minimap instance;

    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinRootLarge;
    public float m_pinSizeSmall = 32f;
    public float m_pinSizeLarge = 48f;
    public float m_minZoom = 0.01f;
    public float m_maxZoom = 1f;
    public MapMode m_mode = MapMode.None;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;
    public float m_exploreRadius = 100f;
    public float m_exploreInterval;
    public float m_removeRadius = 10f;
    public Color m_fogColor = Color.white;
    public Sprite[] m_icons;

    private List<PinData> m_pins = new List<PinData>();
    private List<PinData> m_playerPins = new List<PinData>();
    private List<ZNet.PublicPlayer> m_publicPlayers = new List<ZNet.PublicPlayer>();
    private PinData m_namePin;
    private PinType m_selectedType = PinType.Icon0;
    private bool[] m_visibleIconTypes;
    private BitArray m_explored;
    private Texture2D m_fogTexture;
    internal Toggle m_publicPosition;
    private float m_smallZoom = 0.01f;
    private float m_largeZoom = 0.1f;
    private float m_exploreTimer;
    private Vector3 m_cursorWorldPos;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize, TextureFormat.RGBA32, false) { name = "_FogTex" };
        for (int y = 0; y < m_textureSize; y++)
        {
            for (int x = 0; x < m_textureSize; x++)
                m_fogTexture.SetPixel(x, y, m_fogColor);
        }
        m_fogTexture.Apply();

        int types = System.Enum.GetValues(typeof(PinType)).Length;
        m_visibleIconTypes = new bool[types];
        m_icons = new Sprite[types];
        for (int i = 0; i < types; i++)
        {
            m_visibleIconTypes[i] = true;
            m_icons[i] = Sprite.Blank("mapicon_" + ((PinType)i).ToString().ToLowerInvariant(), 32);
        }

        // The panels the game's scene holds: the small map in the top-right corner and the large map.
        m_smallRoot = new GameObject("small", typeof(RectTransform));
        m_smallRoot.transform.SetParent(transform);
        RectTransform small = (RectTransform)m_smallRoot.transform;
        small.anchorMin = new Vector2(1f, 1f);
        small.anchorMax = new Vector2(1f, 1f);
        small.pivot = new Vector2(1f, 1f);
        small.sizeDelta = new Vector2(200f, 200f);
        m_mapImageSmall = new GameObject("map", typeof(RectTransform)).AddComponent<RawImage>();
        m_mapImageSmall.transform.SetParent(small);
        m_mapImageSmall.texture = m_fogTexture;
        m_pinRootSmall = (RectTransform)new GameObject("pin_root", typeof(RectTransform)).transform;
        m_pinRootSmall.SetParent(small);
        // The map image and the pins fill the small panel, so they grow with it.
        foreach (RectTransform fill in new[] { m_mapImageSmall.rectTransform, m_pinRootSmall })
        {
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = Vector2.one;
            fill.sizeDelta = Vector2.zero;
        }

        m_largeRoot = new GameObject("large", typeof(RectTransform));
        m_largeRoot.transform.SetParent(transform);
        m_mapImageLarge = new GameObject("map", typeof(RectTransform)).AddComponent<RawImage>();
        m_mapImageLarge.transform.SetParent(m_largeRoot.transform);
        m_mapImageLarge.texture = m_fogTexture;
        m_pinRootLarge = (RectTransform)new GameObject("pin_root", typeof(RectTransform)).transform;
        m_pinRootLarge.SetParent(m_largeRoot.transform);
        m_publicPosition = new GameObject("PublicPosition", typeof(RectTransform)).AddComponent<Toggle>();
        m_publicPosition.transform.SetParent(m_largeRoot.transform);
        m_largeRoot.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_publicPosition.isOn = ZNet.instance != null && ZNet.instance.IsReferencePositionPublic();
        SetMapMode(MapMode.Small);
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    /// <summary>
    /// Only exploring and the pin markers are updated here. No keys or mouse are read, so the map
    /// mode changes only when SetMapMode is called, unlike the game, which switches maps from
    /// player input.
    /// </summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
            return;
        m_exploreTimer += Time.deltaTime;
        if (m_exploreTimer >= m_exploreInterval)
        {
            m_exploreTimer = 0f;
            Explore(player.transform.position, m_exploreRadius);
        }
        UpdatePlayerPins();
        UpdatePins();
    }

    /// <summary>The share-position toggle's handler: the session is told whether this player's position is public.</summary>
    public void OnTogglePublicPosition()
    {
        if (ZNet.instance != null)
            ZNet.instance.SetPublicReferencePosition(m_publicPosition.isOn);
    }

    /// <summary>The markers of the other players whose position is public, at their positions.</summary>
    public List<PinData> GetPlayerPins()
    {
        return new List<PinData>(m_playerPins);
    }

    private void UpdatePlayerPins()
    {
        m_publicPlayers.Clear();
        ZNet.instance?.GetOtherPublicPlayers(m_publicPlayers);
        m_playerPins.Clear();
        foreach (ZNet.PublicPlayer other in m_publicPlayers)
            m_playerPins.Add(new PinData { m_type = PinType.Player, m_name = other.m_name, m_pos = other.m_position });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
        // The pins' elements belong to the panel of the old mode; they are made again in the new one.
        foreach (PinData pin in m_pins)
            DestroyPinMarker(pin);
    }

    // ---- exploring ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explore(Vector3 p, float radius)
    {
        int cells = Mathf.CeilToInt(radius / m_pixelSize);
        WorldToPixel(p, out int px, out int py);
        bool changed = false;
        for (int y = py - cells; y <= py + cells; y++)
        {
            for (int x = px - cells; x <= px + cells; x++)
            {
                if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize)
                    continue;
                if (new Vector2(x - px, y - py).magnitude > cells)
                    continue;
                changed |= Explore(x, y);
            }
        }
        if (changed)
            m_fogTexture.Apply();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Explore(int x, int y)
    {
        int index = y * m_textureSize + x;
        if (m_explored[index])
            return false;
        m_explored[index] = true;
        m_fogTexture.SetPixel(x, y, Color.clear);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExploreAll()
    {
        for (int y = 0; y < m_textureSize; y++)
        {
            for (int x = 0; x < m_textureSize; x++)
                Explore(x, y);
        }
        m_fogTexture.Apply();
    }

    /// <summary>Host side: whether the map cell at the world position is explored.</summary>
    public bool IsExplored(Vector3 worldPos)
    {
        WorldToPixel(worldPos, out int x, out int y);
        return x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && m_explored[y * m_textureSize + x];
    }

    private void WorldToPixel(Vector3 p, out int px, out int py)
    {
        int half = m_textureSize / 2;
        px = Mathf.RoundToInt(p.x / m_pixelSize + half);
        py = Mathf.RoundToInt(p.z / m_pixelSize + half);
    }

    // ---- map data ----

    /// <summary>Explored cells (one bit each) and the pins marked to be saved.</summary>
    public byte[] GetMapData()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(c_mapDataVersion);
        pkg.Write(m_textureSize);
        byte[] bits = new byte[(m_explored.Count + 7) / 8];
        m_explored.CopyTo(bits, 0);
        pkg.Write(bits);
        List<PinData> saved = m_pins.FindAll(pin => pin.m_save);
        pkg.Write(saved.Count);
        foreach (PinData pin in saved)
        {
            pkg.Write(pin.m_name);
            pkg.Write(pin.m_pos);
            pkg.Write((int)pin.m_type);
            pkg.Write(pin.m_checked);
            pkg.Write(pin.m_ownerID);
            pkg.Write(pin.m_author.ToString());
        }
        return pkg.GetArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapData(byte[] data)
    {
        ZPackage pkg = new ZPackage(data);
        if (pkg.ReadInt() != c_mapDataVersion || pkg.ReadInt() != m_textureSize)
        {
            Debug.LogWarning("Minimap: map data of another version or size, ignored");
            return;
        }
        BitArray explored = new BitArray(pkg.ReadByteArray());
        for (int i = 0; i < m_explored.Count; i++)
        {
            if (explored[i])
                Explore(i % m_textureSize, i / m_textureSize);
        }
        m_fogTexture.Apply();

        ClearPins();
        int pins = pkg.ReadInt();
        for (int i = 0; i < pins; i++)
        {
            string name = pkg.ReadString();
            Vector3 pos = pkg.ReadVector3();
            PinType type = (PinType)pkg.ReadInt();
            bool isChecked = pkg.ReadBool();
            long ownerID = pkg.ReadLong();
            PlatformUserID author = new PlatformUserID(pkg.ReadString());
            AddPin(pos, type, name, true, isChecked, ownerID, author);
        }
    }

    // ---- pins ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default(PlatformUserID))
    {
        PinData pin = new PinData
        {
            m_type = type,
            m_name = name,
            m_pos = pos,
            m_icon = m_icons[(int)type],
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author
        };
        m_pins.Add(pin);
        return pin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearPins()
    {
        foreach (PinData pin in m_pins)
            DestroyPinMarker(pin);
        m_pins.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private PinData GetClosestPin(Vector3 pos, float radius, bool mustBeVisible = true)
    {
        PinData closest = null;
        float closestDistance = 999999f;
        foreach (PinData pin in m_pins)
        {
            if (mustBeVisible && !m_visibleIconTypes[(int)pin.m_type])
                continue;
            float distance = Utils.DistanceXZ(pos, pin.m_pos);
            if (distance < radius && distance < closestDistance)
            {
                closest = pin;
                closestDistance = distance;
            }
        }
        return closest;
    }

    /// <summary>Gives every pin its marker in the current panel, with its icon, place and name label.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        RectTransform root = m_mode == MapMode.Large ? m_pinRootLarge : m_pinRootSmall;
        float size = m_mode == MapMode.Large ? m_pinSizeLarge : m_pinSizeSmall;
        float zoom = m_mode == MapMode.Large ? m_largeZoom : m_smallZoom;
        Vector3 center = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement == null)
            {
                GameObject marker = new GameObject("pin", typeof(RectTransform));
                pin.m_uiElement = (RectTransform)marker.transform;
                pin.m_uiElement.SetParent(root);
                pin.m_iconElement = marker.AddComponent<Image>();
            }
            pin.m_uiElement.gameObject.SetActive(m_visibleIconTypes[(int)pin.m_type]);
            pin.m_uiElement.sizeDelta = new Vector2(size, size);
            float pixelsPerUnit = 1f / (m_pixelSize * m_textureSize * zoom);
            pin.m_uiElement.anchoredPosition = new Vector2((pin.m_pos.x - center.x) * pixelsPerUnit, (pin.m_pos.z - center.z) * pixelsPerUnit);
            pin.m_iconElement.sprite = pin.m_icon;
            pin.m_iconElement.color = pin.m_checked ? new Color(0.7f, 0.7f, 0.7f, 0.8f) : Color.white;

            bool named = !string.IsNullOrEmpty(pin.m_name);
            if (named && pin.m_NamePinData == null)
            {
                pin.m_NamePinData = new PinNameData(pin);
                GameObject label = new GameObject("PinName", typeof(RectTransform));
                label.transform.SetParent(pin.m_uiElement);
                label.AddComponent<TextMeshProUGUI>().font = Game.s_pinLabelFont;
                pin.m_NamePinData.SetTextAndGameObject(label);
            }
            else if (!named && pin.m_NamePinData != null)
            {
                DestroyPinName(pin);
            }
            else if (named && pin.m_NamePinData.PinNameText != null && pin.m_NamePinData.PinNameText.text != pin.m_name)
            {
                pin.m_NamePinData.PinNameText.text = pin.m_name;
            }
        }
    }

    private void DestroyPinMarker(PinData pin)
    {
        DestroyPinName(pin);
        if (pin.m_uiElement != null)
            Object.Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
    }

    private static void DestroyPinName(PinData pin)
    {
        if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameGameObject != null)
            Object.Destroy(pin.m_NamePinData.PinNameGameObject);
        pin.m_NamePinData = null;
    }

    // ---- the map's mouse and keyboard ----

    /// <summary>Host side: the world position under the mouse on the map, read by the click handlers.</summary>
    public void SetCursorWorldPosition(Vector3 pos)
    {
        m_cursorWorldPos = pos;
    }

    private Vector3 ScreenToWorldPoint()
    {
        return m_cursorWorldPos;
    }

    /// <summary>Checks or unchecks the pin under the mouse.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        PinData pin = GetClosestPin(ScreenToWorldPoint(), m_removeRadius);
        if (pin != null)
            pin.m_checked = !pin.m_checked;
    }

    /// <summary>Removes the pin under the mouse.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapRightClick()
    {
        PinData pin = GetClosestPin(ScreenToWorldPoint(), m_removeRadius);
        if (pin != null)
            RemovePin(pin);
    }

    /// <summary>Places a pin of the selected type under the mouse and opens the name entry for it.</summary>
    public void OnMapDblClick()
    {
        // This stub shows no name field, unlike the game. The host names the pin by calling
        // OnPinTextEntered, and until then the pin keeps its empty name and gets no label.
        m_namePin = AddPin(ScreenToWorldPoint(), m_selectedType, "", true, false);
    }

    /// <summary>The name entry was confirmed: the pin being named gets the text.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPinTextEntered(string t)
    {
        if (m_namePin == null)
            return;
        m_namePin.m_name = t.Trim();
        m_namePin = null;
    }

    /// <summary>Host side: the pins the map holds, in the order it shows them.</summary>
    public List<PinData> GetPins()
    {
        return new List<PinData>(m_pins);
    }
}
