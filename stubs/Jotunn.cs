// Stand-in for Jotunn: logger, config binding, console commands, localization and config sync;
// just what PvpOverhaul and the host call, not Jotunn's code.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Utils;

namespace Jotunn
{
    public static class Logger
    {
        public static void LogInfo(object data)
        {
            System.Console.WriteLine("[Info   : Jotunn] " + data);
        }

        public static void LogWarning(object data)
        {
            System.Console.WriteLine("[Warning: Jotunn] " + data);
        }
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        /// <summary>
        /// synced is ignored, so the entry binds like any other; Jotunn marks synced entries
        /// admin-only so the server's values reach clients.
        /// </summary>
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile configFile, string section, string key, T value, string description, bool synced = true)
        {
            return configFile.Bind(section, key, value, description);
        }
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }

    public class CustomLocalization
    {
    }
}

namespace Jotunn.Utils
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        internal readonly Dictionary<string, ConsoleCommand> m_commands = new Dictionary<string, ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            m_commands[cmd.Name] = cmd;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization m_localization = new CustomLocalization();

        public CustomLocalization GetLocalization()
        {
            return m_localization;
        }
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        /// <summary>
        /// Nothing here raises this event; Jotunn raises it after config arrives from the server.
        /// </summary>
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // The local player is on ZNet's admin list.
        public bool PlayerIsAdmin =>
            ZNet.instance != null && Player.m_localPlayer != null &&
            ZNet.instance.m_adminList.Contains(Player.m_localPlayer.GetPlayerName());
    }
}
