// Stand-in for the game's session and save files (World, FileHelpers, Utils.GetSaveDataPath, Game,
// PlayerProfile, FejdStartup): worlds live in <root>/worlds_local/<name>.db and .fwl, player profiles
// (with each world's map data) in <root>/characters_local/<name>.fch, all as ZPackage bytes; the start
// menu shows a connection error by printing its text. The game's font assets are loaded when the game
// starts: the map's pin-label font and the mixed-case body font.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public static partial class FileHelpers
{
    public enum FileSource
    {
        Local
    }
}

public static partial class Utils
{
    private static string s_saveDataPath;

    /// <summary>Host side: the game's root folder, where saves, the admin list and profiles live.</summary>
    public static void SetSaveDataPath(string path)
    {
        s_saveDataPath = Path.GetFullPath(path);
    }

    public static string GetSaveDataPath(FileHelpers.FileSource fileSource)
    {
        return s_saveDataPath ?? Directory.GetCurrentDirectory();
    }

    internal static long GenerateUID()
    {
        long uid = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;
        return uid == 0L ? 1L : uid;
    }
}

public partial class World
{
    private const int c_metaVersion = 1;

    public string m_name;
    public long m_uid;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    public World(string name, long uid)
    {
        m_name = name;
        m_uid = uid;
    }

    /// <summary>The world of that name from its .fwl, or a new one whose .fwl is written at once.</summary>
    public static World GetCreateWorld(string name, FileHelpers.FileSource source)
    {
        World world = new World(name, 0L) { m_fileSource = source };
        if (File.Exists(world.GetMetaPath()))
        {
            ZPackage pkg = new ZPackage(File.ReadAllBytes(world.GetMetaPath()));
            pkg.ReadInt();
            world.m_name = pkg.ReadString();
            world.m_uid = pkg.ReadLong();
        }
        else
        {
            world.m_uid = Utils.GenerateUID();
            world.SaveWorldMetaData();
        }
        return world;
    }

    public static string GetWorldSavePath(FileHelpers.FileSource fileSource)
    {
        return Path.Combine(Utils.GetSaveDataPath(fileSource), "worlds_local");
    }

    public string GetDBPath()
    {
        return Path.Combine(GetWorldSavePath(m_fileSource), m_name + ".db");
    }

    public string GetMetaPath()
    {
        return Path.Combine(GetWorldSavePath(m_fileSource), m_name + ".fwl");
    }

    public void SaveWorldMetaData()
    {
        Directory.CreateDirectory(GetWorldSavePath(m_fileSource));
        ZPackage pkg = new ZPackage();
        pkg.Write(c_metaVersion);
        pkg.Write(m_name);
        pkg.Write(m_uid);
        File.WriteAllBytes(GetMetaPath(), pkg.GetArray());
    }
}

public partial class PlayerProfile
{
    private const int c_version = 1;

    private readonly string m_playerName;
    private long m_playerID;
    private readonly Dictionary<long, byte[]> m_worldMapData = new Dictionary<long, byte[]>();

    public PlayerProfile(string playerName)
    {
        m_playerName = playerName ?? "";
        m_playerID = Utils.GenerateUID();
    }

    public string GetName()
    {
        return m_playerName;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    /// <summary>The map data saved for the current world, or null when there is none.</summary>
    public byte[] GetMapData()
    {
        World world = ZNet.World;
        if (world == null)
            return null;
        return m_worldMapData.TryGetValue(world.m_uid, out byte[] data) ? data : null;
    }

    /// <summary>Keeps the map data for the current world; written to the file by Save.</summary>
    public void SetMapData(byte[] data)
    {
        World world = ZNet.World;
        if (world != null)
            m_worldMapData[world.m_uid] = data;
    }

    private string GetPath()
    {
        return Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "characters_local", m_playerName + ".fch");
    }

    public bool Load()
    {
        if (m_playerName.Length == 0 || !File.Exists(GetPath()))
            return false;
        ZPackage pkg = new ZPackage(File.ReadAllBytes(GetPath()));
        pkg.ReadInt();
        m_playerID = pkg.ReadLong();
        int worlds = pkg.ReadInt();
        m_worldMapData.Clear();
        for (int i = 0; i < worlds; i++)
        {
            long worldUid = pkg.ReadLong();
            m_worldMapData[worldUid] = pkg.ReadByteArray();
        }
        return true;
    }

    public void Save()
    {
        if (m_playerName.Length == 0)
            return;
        ZPackage pkg = new ZPackage();
        pkg.Write(c_version);
        pkg.Write(m_playerID);
        pkg.Write(m_worldMapData.Count);
        foreach (KeyValuePair<long, byte[]> world in m_worldMapData)
        {
            pkg.Write(world.Key);
            pkg.Write(world.Value);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
        File.WriteAllBytes(GetPath(), pkg.GetArray());
    }
}

public partial class Game : MonoBehaviour
{
    public static Game instance;

    private static string s_profileName = "";

    /// <summary>The map's pin-label font; the body font is loaded beside it.</summary>
    internal static TMP_FontAsset s_pinLabelFont;

    private PlayerProfile m_playerProfile;

    /// <summary>Host side, before Awake: the local player's profile, named after the player.</summary>
    public static void SetProfile(string playerName)
    {
        s_profileName = playerName ?? "";
    }

    private void Awake()
    {
        instance = this;
        if (s_pinLabelFont == null)
        {
            s_pinLabelFont = new TMP_FontAsset { name = "PinLabel" };
            new TMP_FontAsset { name = "Valheim-AveriaSerifLibre" };
        }
        m_playerProfile = new PlayerProfile(s_profileName);
        m_playerProfile.Load();
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }

    public void SavePlayerProfile()
    {
        m_playerProfile.Save();
    }
}

public partial class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    private GameObject m_connectionFailedPanel;
    private TMP_Text m_connectionFailedError;
    private bool m_errorToPrint;

    private void Awake()
    {
        instance = this;
        m_connectionFailedPanel = new GameObject("ConnectionFailed");
        m_connectionFailedPanel.SetActive(false);
        m_connectionFailedPanel.transform.SetParent(transform);
        m_connectionFailedError = m_connectionFailedPanel.AddComponent<TextMeshProUGUI>();
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowConnectError(ZNet.ConnectionStatus statusOverride = ZNet.ConnectionStatus.None)
    {
        ZNet.ConnectionStatus status = statusOverride != ZNet.ConnectionStatus.None ? statusOverride : ZNet.GetConnectionStatus();
        switch (status)
        {
            case ZNet.ConnectionStatus.ErrorVersion:
                m_connectionFailedError.text = "Incompatible version";
                break;
            case ZNet.ConnectionStatus.ErrorDisconnected:
                m_connectionFailedError.text = "Disconnected from the server";
                break;
            case ZNet.ConnectionStatus.ErrorConnectFailed:
                m_connectionFailedError.text = "Failed to connect";
                break;
            default:
                return;
        }
        m_connectionFailedPanel.SetActive(true);
        m_errorToPrint = true;
    }

    private void LateUpdate()
    {
        // The panel's text is shown (printed) after the frame's code has written it.
        if (!m_errorToPrint)
            return;
        m_errorToPrint = false;
        Debug.Log("Connection failed: " + m_connectionFailedError.text);
    }
}
