// Stand-in for Valheim's Minimap, MessageHud and Console, and Splatform's PlatformUserID:
// just what PvpOverhaul and the host call, not the game's code. Messages go to stdout.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Splatform
{
    public struct PlatformUserID
    {
    }
}

public class Minimap
{
    public enum PinType
    {
        EventArea
    }

    public class PinData
    {
        public string m_name;
        public Vector3 m_pos;
        public float m_worldSize;
    }

    public static Minimap instance;

    // Host: the pins on the map.
    public List<PinData> m_pins = new List<PinData>();

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_name = name, m_pos = pos };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
    }
}

public class MessageHud
{
    public enum MessageType
    {
        Center
    }

    public static MessageHud instance;

    // Host: every message shown, the last one at the end.
    public List<string> m_messages = new List<string>();

    public void ShowMessage(MessageType type, string text)
    {
        m_messages.Add(text);
        System.Console.WriteLine($"[MessageHud {type}] {text}");
    }
}

public class Console
{
    public static Console instance;

    // Host: every line printed, the last one at the end.
    public List<string> m_lines = new List<string>();

    public void Print(string text)
    {
        m_lines.Add(text);
        System.Console.WriteLine("[Console] " + text);
    }

    // Host: runs the console command named by the first word of the line.
    public bool TryRunCommand(string line)
    {
        string[] words = line.Split(' ').Where(w => w.Length > 0).ToArray();
        if (words.Length == 0 || !CommandManager.Instance.m_commands.TryGetValue(words[0], out ConsoleCommand command))
            return false;

        command.Run(words.Skip(1).ToArray());
        return true;
    }
}
