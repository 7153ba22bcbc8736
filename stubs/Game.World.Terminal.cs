// Stand-in for the game's console (Terminal, Console, ConsoleCommand, ConsoleEvent, ConsoleEventArgs): commands
// register themselves by name in a static table when constructed; InitTerminal registers the game's own
// (spawn, goto, exploremap, save) once, the first time a terminal wakes; TryRunCommand runs a typed line and
// AddString prints to standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length
        {
            get { return Args.Length; }
        }

        public string this[int i]
        {
            get { return Args[i]; }
        }

        public bool TryParameterFloat(int parameterIndex, out float value)
        {
            value = 0f;
            return parameterIndex < Args.Length
                && float.TryParse(Args[parameterIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;

        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            m_action(args);
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    private static bool m_terminalInitialized;

    protected virtual void Awake()
    {
        InitTerminal();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void InitTerminal()
    {
        if (m_terminalInitialized)
            return;
        m_terminalInitialized = true;

        // This stub registers only these four commands, so the game's other console commands give
        // "Unknown command". This spawn reads x and z from its third and fourth words, where the
        // game's spawn reads an amount and a level.
        new ConsoleCommand("spawn", "[prefab] [x z] - spawns an object in front of you, or at x z", args =>
        {
            if (args.Length < 2)
                return;
            GameObject prefab = ZNetScene.instance?.GetPrefab(args[1]) ?? ZoneSystem.instance?.GetLocation(args[1])?.m_prefab;
            if (prefab == null)
            {
                args.Context.AddString("Missing object " + args[1]);
                return;
            }
            Vector3 pos;
            if (args.TryParameterFloat(2, out float x) && args.TryParameterFloat(3, out float z))
                pos = new Vector3(x, 0f, z);
            else if (Player.m_localPlayer != null)
                pos = Player.m_localPlayer.transform.position + Vector3.forward * 2f;
            else
                pos = Vector3.zero;
            UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            args.Context.AddString("Spawning object " + args[1] + " at " + pos);
        });

        new ConsoleCommand("goto", "[x z] - teleports you to x z", args =>
        {
            if (Player.m_localPlayer == null || !args.TryParameterFloat(1, out float x) || !args.TryParameterFloat(2, out float z))
                return;
            Player.m_localPlayer.TeleportTo(new Vector3(x, 0f, z));
            args.Context.AddString("Teleported to " + x.ToString(CultureInfo.InvariantCulture) + " " + z.ToString(CultureInfo.InvariantCulture));
        });

        new ConsoleCommand("exploremap", "explores the whole map", args =>
        {
            if (Minimap.instance == null)
                return;
            Minimap.instance.ExploreAll();
            args.Context.AddString("Map explored");
        });

        new ConsoleCommand("save", "saves the world and your character", args =>
        {
            if (Game.instance != null && Player.m_localPlayer != null && Minimap.instance != null)
            {
                Game.instance.GetPlayerProfile().SetMapData(Minimap.instance.GetMapData());
                Game.instance.SavePlayerProfile();
            }
            ZNet.instance?.Save(false);
            args.Context.AddString("World saved");
        });
    }

    /// <summary>Runs a typed line: its first word names the command, the rest are its arguments.</summary>
    public void TryRunCommand(string text)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0)
            return;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            AddString("Unknown command " + args[0]);
            return;
        }
        try
        {
            command.RunAction(args);
        }
        catch (Exception e)
        {
            AddString("Command " + args[0] + " failed: " + e.Message);
        }
    }

    public void AddString(string text)
    {
        System.Console.WriteLine(text);
    }
}

public partial class Console : Terminal
{
    public static Console instance { get; private set; }

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }
}
