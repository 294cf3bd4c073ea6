/*
 * Builds the single listen server that every test class shares, and the helpers the tests call.
 * xUnit creates World once for the World collection, and with parallel runs turned off the classes
 * use it one at a time. Any state a test changes, such as settings, groups or static maps, must be
 * put back afterwards. The constructor sets the config path to a fresh temp directory before the
 * plugins load, so the config file is written there. It also seeds a bounty file, starts the
 * server, registers SE_Combat and spawns the local player. The helpers spawn players and mobs,
 * build hits and items, measure health lost and switch the local player.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PvpOverhaul.Tests
{
    /// <summary>
    /// Ties the World fixture to the collection name that the test classes use.
    /// </summary>
    [CollectionDefinition("World")]
    public class WorldCollection : ICollectionFixture<World>
    {
    }

    // The listen server every test plays in, started once: Alice is the local player and an admin.
    public class World
    {
        /// <summary>
        /// Captures everything written to the console; Log reads it back.
        /// </summary>
        private static readonly StringBuilder OutputText = new StringBuilder();
        private static readonly TextWriter Output = TextWriter.Synchronized(new StringWriter(OutputText));

        public static string ConfigDir;
        public static Player Alice;
        /// <summary>
        /// Hash of the combat effect's name, used to look the effect up on players and in ObjectDB.
        /// </summary>
        public static readonly int CombatHash = "SE_Combat".GetStableHashCode();

        public World()
        {
            // A fresh directory for each run keeps config files and saved bounties from earlier
            // runs out of the way.
            ConfigDir = Path.Combine(Path.GetTempPath(), "pvpoverhaul-tests-" + Guid.NewGuid().ToString("N"));
            Paths.ConfigPath = ConfigDir;
            System.Console.SetOut(Output);

            // Bounties saved by an earlier run of the server: one live, one expired, one malformed.
            Directory.CreateDirectory(Path.Combine(ConfigDir, "PvPOverhaul"));
            // Fields are separated by pipes; the ticks are UTC, so the first entry has an hour
            // left and the second ended an hour ago.
            File.WriteAllLines(Path.Combine(ConfigDir, "PvPOverhaul", "bounties.txt"), new[]
            {
                $"Saved|{DateTime.UtcNow.Ticks}|{DateTime.UtcNow.AddHours(1).Ticks}|2|1|2|3",
                $"Expired|{DateTime.UtcNow.AddHours(-2).Ticks}|{DateTime.UtcNow.AddHours(-1).Ticks}|1|0|0|0",
                "Broken|x|y|z|1|2|3"
            });

            Game.StartListenServer("Alice");
            // SE_Combat is added to ObjectDB so it can be found by CombatHash.
            var combat = ScriptableObject.CreateInstance<StatusEffect>();
            combat.name = "SE_Combat";
            ObjectDB.instance.m_StatusEffects.Add(combat);

            Chainloader.LoadPlugins(typeof(Game).Assembly, Assembly.Load("PvpOverhaul"));
            Alice = Game.SpawnPlayer("Alice", local: true);
            Steps(0.1f);
        }

        public static string Log
        {
            get
            {
                lock (Output)
                    return OutputText.ToString();
            }
        }

        /// <summary>
        /// Bind on a section and key the plugin has already bound returns the existing entry, so
        /// the default and description given here are not applied, and setting Value changes the
        /// live setting.
        /// </summary>
        public static ConfigEntry<T> Setting<T>(string section, string key) =>
            Chainloader.PluginInfos["elmevel.pvpoverhaul"].Instance.Config.Bind(section, key, default(T), "");

        /// <summary>
        /// Advances whole 0.1 s frames, rounding up: 2.1 gives 21 frames and 0.3 gives 3. The 0.001
        /// margin keeps float drift in t from adding an extra frame.
        /// </summary>
        public static void Steps(float seconds)
        {
            for (float t = 0f; t < seconds - 0.001f; t += 0.1f)
                FrameLoop.Step(0.1f);
        }

        public static Player Spawn(string name) => Game.SpawnPlayer(name);

        /// <summary>
        /// A bare Character with a Collider rather than a Player, so its hits count as non-PvP and
        /// Aoe can hit it.
        /// </summary>
        public static Character Mob(string name)
        {
            var gameObject = new GameObject(name);
            gameObject.AddComponent<Collider>();
            return gameObject.AddComponent<Character>();
        }

        public static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill = Skills.SkillType.None)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = type;
            item.m_shared.m_skillType = skill;
            return item;
        }

        public static Player Armed(string name, string weapon = "SwordIron", Skills.SkillType skill = Skills.SkillType.Swords,
            ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.OneHandedWeapon)
        {
            Player player = Spawn(name);
            player.EquipItem(Item(weapon, type, skill));
            return player;
        }

        public static HitData Hit(Character attacker, float slash = 50f)
        {
            // Blockable by default, with 50 slash, and credited to the attacker.
            var hit = new HitData { m_blockable = true };
            hit.m_damage.m_slash = slash;
            hit.SetAttacker(attacker);
            return hit;
        }

        // Health the victim lost to the hit.
        public static float Lost(Character victim, HitData hit)
        {
            float before = victim.GetHealth();
            victim.Damage(hit);
            return before - victim.GetHealth();
        }

        public static void Kill(Character killer, Player victim)
        {
            // Keeps hitting with default hits until the victim is dead; under the PvP cap a fresh
            // victim takes ten hits of 10.
            while (!victim.IsDead())
                victim.Damage(Hit(killer));
        }

        public static void KillMany(Player killer, string victimPrefix, int count)
        {
            // Victims are named with the prefix plus an index from 0 to count - 1.
            for (int i = 0; i < count; i++)
                Kill(killer, Spawn(victimPrefix + i));
        }

        // Puts a shield effect that absorbs 100 on the player; returns the effect's hash.
        public static int Shield(Player player)
        {
            var shield = ScriptableObject.CreateInstance<SE_Shield>();
            shield.name = "SE_Shield";
            shield.m_absorbDamage = 100f;
            player.GetSEMan().AddStatusEffect(shield);
            return shield.NameHash();
        }

        // Plays the action with the player as the local player, then gives the part back.
        public static void AsLocal(Player player, Action action)
        {
            // The previous local player is restored in finally, so a failing assertion inside the
            // action does not leave the wrong local player for later tests.
            Player previous = Player.m_localPlayer;
            Player.m_localPlayer = player;
            try
            {
                action();
            }
            finally
            {
                Player.m_localPlayer = previous;
            }
        }

        /// <summary>
        /// Counts the lines that contain the text.
        /// </summary>
        public static int Count(System.Collections.Generic.List<string> lines, string text) => lines.FindAll(l => l.Contains(text)).Count;

        /// <summary>
        /// The last line printed to the game console, indexed from the end.
        /// </summary>
        public static string LastLine => global::Console.instance.m_lines[^1];
    }
}
