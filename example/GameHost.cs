// The host example: the game's executable part. It loads the plug-ins through the BepInEx stand-in,
// creates the game's objects in the game's order, runs frames and carries out typed lines: the game
// console's commands and the player's mouse and key actions (HostActions).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;

public class GameHost
{
    public const float FrameSeconds = 1f / 30f;

    public string Root = "game";
    public string World = "Dedicated";
    public string PlayerName = "Player";
    public int Port;
    public bool Server, Dedicated, Vanilla;
    public string Connect;

    /// <summary>Reads --root, --server, --dedicated, --connect, --world, --player and --vanilla (the game without the mod).</summary>
    public static GameHost FromArgs(string[] args)
    {
        var host = new GameHost();
        for (int i = 0; i < args.Length; i += 2)
        {
            if (args[i] == "--vanilla") { host.Vanilla = true; i--; continue; }
            string value = args[i + 1];
            switch (args[i])
            {
                case "--root": host.Root = value; break;
                case "--world": host.World = value; break;
                case "--player": host.PlayerName = value; break;
                case "--server": host.Server = true; host.Port = int.Parse(value); break;
                case "--dedicated": host.Server = host.Dedicated = true; host.Port = int.Parse(value); break;
                case "--connect":
                    host.Connect = value.Substring(0, value.LastIndexOf(':'));
                    host.Port = int.Parse(value.Substring(value.LastIndexOf(':') + 1));
                    break;
                default: throw new System.ArgumentException("unknown argument " + args[i]);
            }
        }
        return host;
    }

    /// <summary>Loads the mod and starts the game: world hosted, or joined, and the local player.</summary>
    public void Start(params Assembly[] plugins)
    {
        Root = System.IO.Path.GetFullPath(Root);
        Paths.SetRoot(Root);
        Utils.SetSaveDataPath(Root);
        if (Dedicated) SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        Chainloader.Start(plugins);

        Game.SetProfile(PlayerName);
        if (Server) ZNet.SetServer(World, Port, Dedicated);
        else ZNet.SetServerHost(Connect, Port);
        Add<Game>("Game");
        Add<ZNet>("ZNet");
        Add<ZNetScene>("ZNetScene");
        Add<ZoneSystem>("ZoneSystem");
        Add<ObjectDB>("ObjectDB");
        if (!Dedicated) Add<Minimap>("Minimap");
        Add<Console>("Console");
        HostLoop.Frame(FrameSeconds);
        // As in the game, a client's player spawns once it has joined the world, so its saved map for that world loads.
        while (!Server && ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connecting) { Frame(); System.Threading.Thread.Sleep(5); }
        if (!Dedicated) HostActions.SpawnLocalPlayer(Vector3.zero);
    }

    private static void Add<T>(string name) where T : Component
    {
        new GameObject(name).AddComponent<T>();
    }

    public void Frame() => HostLoop.Frame(FrameSeconds);

    /// <summary>Carries out one typed line; false for "quit".</summary>
    public bool Execute(string line)
    {
        string[] w = line.Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return true;
        float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
        switch (w[0])
        {
            case "quit":
                ZNet.instance?.Shutdown();
                return false;
            case "wait":
                for (float t = 0; t < F(1); t += FrameSeconds) { Frame(); System.Threading.Thread.Sleep((int)(FrameSeconds * 1000)); }
                break;
            case "pin":
                HostActions.PlacePin(F(1), F(2), string.Join(" ", w.Skip(3)));
                break;
            case "unpin":
                HostActions.ClickMap(F(1), F(2), true);
                break;
            case "check":
                HostActions.ClickMap(F(1), F(2), false);
                break;
            case "pick":
                Say(HostActions.Pick(F(1), F(2)) is string picked ? "Picked " + picked : "Nothing to pick there");
                break;
            case "hit":
                Say(HostActions.Hit(F(1), F(2)) is string hit ? "Hit " + hit : "Nothing to hit there");
                break;
            case "set":
                SetConfig(w[1], string.Join(" ", w.Skip(2).Take(w.Length - 3)), w[w.Length - 1]);
                break;
            case "public":
                if (!HostActions.ClickPublicPosition(w[1] == "on"))
                    Say("The share-position toggle is locked");
                break;
            case "pins":
                List<Minimap.PinData> pins = Minimap.instance != null ? HostActions.Pins() : new List<Minimap.PinData>();
                Say($"{pins.Count} pin(s) on the map");
                foreach (Minimap.PinData p in pins)
                    Say($"  {p.m_type} \"{p.m_name}\" at {p.m_pos.x:0.#} {p.m_pos.z:0.#}" +
                        (p.m_checked ? " checked" : "") + (p.m_icon != null ? " icon " + p.m_icon.name : "") +
                        (p.m_NamePinData?.PinNameText?.font != null ? " font " + p.m_NamePinData.PinNameText.font.name : ""));
                foreach (Minimap.PinData p in Minimap.instance != null ? Minimap.instance.GetPlayerPins() : pins)
                    Say($"  player \"{p.m_name}\" at {p.m_pos.x:0.#} {p.m_pos.z:0.#}");
                break;
            default:
                Console.instance.TryRunCommand(line);
                break;
        }
        return true;
    }

    /// <summary>
    /// Stands in for another plug-in's configuration manager: sets a plug-in's bound entry as a user's
    /// edit would, unless the entry's ConfigurationManagerAttributes show it read-only.
    /// </summary>
    private static void SetConfig(string section, string key, string value)
    {
        var def = new BepInEx.Configuration.ConfigDefinition(section, key);
        foreach (PluginInfo info in Chainloader.PluginInfos.Values)
        {
            if (!info.Instance.Config.Keys.Contains(def))
                continue;
            BepInEx.Configuration.ConfigEntryBase entry = info.Instance.Config[def];
            foreach (object tag in entry.Description.Tags)
                if (tag?.GetType().GetField("ReadOnly")?.GetValue(tag) is bool readOnly && readOnly)
                {
                    Say($"[{section}] {key} is read-only");
                    return;
                }
            entry.SetSerializedValue(value);
            Say($"[{section}] {key} = {entry.GetSerializedValue()}");
            return;
        }
        Say($"No setting [{section}] {key}");
    }

    private static void Say(string text) => System.Console.WriteLine(text);
}
