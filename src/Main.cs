/*
 * Serves as the plugin's entry point. On Awake it binds every setting into static ConfigEntry
 * fields that other classes read, starts a watcher that reloads the config file when it is edited
 * on disk, applies Harmony patches, registers two console commands and logs each server config
 * sync. Every frame, Update drives the bounty classes in a fixed order. The static fields are
 * assigned before any patch is applied, and the watcher is built after the settings are bound,
 * because its handler reloads that same Config.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PvpOverhaul
{
    /// <summary>
    /// The hard dependency keeps BepInEx from loading this plugin unless Jotunn is present. The
    /// soft dependencies only affect load order: when those plugins are installed, this one loads
    /// after them, and when they are absent it still loads.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("Searica.Valheim.FortifySkillsRedux", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("shudnal.ItemStacksItemWeights", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("infinity_hammer", BepInDependency.DependencyFlags.SoftDependency)]
    internal class PvPOverhaul : BaseUnityPlugin
    {
        /// <summary>
        /// Besides identifying the plugin in the attribute above, this id is also the Harmony
        /// instance id in Awake, so every patch this plugin applies is owned by this string.
        /// </summary>
        public const string PluginGUID = "elmevel.pvpoverhaul";
        public const string PluginName = "PvpOverhaul";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// Assigned at the start of Awake, so it is null until the plugin object has been created
        /// by BepInEx.
        /// </summary>
        public static PvPOverhaul Instance;
        /// <summary>
        /// Filled in Awake from Jotunn's LocalizationManager, before any config or patch setup.
        /// </summary>
        public static CustomLocalization Localization;

        // Bounty
        public static ConfigEntry<int> BountyTriggerKillCount;
        /// <summary>
        /// All ConfigEntry fields below are created once in SetupConfig, and a reload updates their
        /// values in place. Callers should read .Value at the moment of use instead of caching it,
        /// or they will miss edits picked up by the watcher or by server sync.
        /// </summary>
        public static ConfigEntry<int> BountyKillWindowMinutes;
        public static ConfigEntry<int> BountyDurationMinutes;
        public static ConfigEntry<string> BountyRewardItem;
        public static ConfigEntry<int> BountyRewardAmountPerTier;
        /// <summary>
        /// Message templates use brace placeholders such as {killer}, {victim}, {player}, {tier},
        /// {duration}, {amount} and {item}, as shown in their defaults.
        /// </summary>
        public static ConfigEntry<string> MsgKillBroadcast;
        public static ConfigEntry<string> MsgBountyActivated;
        public static ConfigEntry<string> MsgBountyRefreshed;
        public static ConfigEntry<string> MsgBountyCleared;
        public static ConfigEntry<string> MsgBountyExpired;
        public static ConfigEntry<string> MsgBountyReward;
        public static ConfigEntry<bool> EnablePvpDamagePatch;
        /// <summary>
        /// These limits are fractions of the victim's maximum health, not whole percentages: the
        /// default 0.08 in MaxDirectHitPercentHp stands for 8%.
        /// </summary>
        public static ConfigEntry<float> PvpMaxDirectHitPercentHp;
        public static ConfigEntry<float> PvpMaxDotTickPercentHp;
        public static ConfigEntry<bool> BreakShieldOnPvpHit;
        public static ConfigEntry<bool> ShieldBreakConsumesHit;
        public static ConfigEntry<string> ShieldStatusEffectNames;
        public static ConfigEntry<bool> DisableHealthRegenInPvpBattle;
        public static ConfigEntry<string> PvpBattleStatusEffectNames;
        public static ConfigEntry<float> PvpBlockedDamageLeakPercent;
        public static ConfigEntry<float> PvpMaxMagicMultiHitPercentHp;
        public static ConfigEntry<bool> DisablePvpAoeSplash;
        public static ConfigEntry<float> PvpMaxMagicBurstPercentHp;
        public static ConfigEntry<float> PvpMagicBurstWindowSeconds;
        public static ConfigEntry<float> PvpMaxMagicSecondaryPercentHp;
        public static ConfigEntry<float> PvpMeleeDamageMultiplier;
        public static ConfigEntry<float> PvpMeleeSecondaryDamageMultiplier;
        public static ConfigEntry<float> PvpSwordDamageMultiplier;
        public static ConfigEntry<float> PvpAxeDamageMultiplier;
        public static ConfigEntry<float> PvpClubDamageMultiplier;
        public static ConfigEntry<float> PvpKnifeDamageMultiplier;
        public static ConfigEntry<float> PvpSpearDamageMultiplier;
        public static ConfigEntry<float> PvpPolearmDamageMultiplier;
        public static ConfigEntry<float> PvpUnarmedDamageMultiplier;
        public static ConfigEntry<float> PvpBowDamageMultiplier;
        public static ConfigEntry<float> PvpCrossbowDamageMultiplier;
        public static ConfigEntry<float> PvpLightningDamageMultiplier;
        public static ConfigEntry<float> PvpTwoHandedDamageMultiplier;
        public static ConfigEntry<float> PvpTwoHandedBlockedDamageLeakPercent;
        /// <summary>
        /// The field name and the config key differ for the bleed entry: the field TherzieBleedNerf
        /// is bound under the key "TherzieSENerf", and the config file only knows the key.
        /// </summary>
        public static ConfigEntry<float> TherzieDualWeapNerf;
        public static ConfigEntry<float> TherzieBleedNerf;
        // PvP Death
        public static ConfigEntry<bool> DisableSkillLossOnPvpDeath;

        /// <summary>
        /// Per their descriptions, 10 rating gives 1% reduction, capped at 0.25. A rating of 150
        /// maps to 15%, while 400 would map to 40% but stays at 25%.
        /// </summary>
        public static ConfigEntry<float> ResilienceRatingPerPercent;
        public static ConfigEntry<float> MaxResilienceReduction;

        // Unified PvP combat config
        internal static ConfigEntry<float> PvpCombatMaxJogSpeedFactor;
        /// <summary>
        /// These movement and stamina settings are internal, unlike the public fields above, so
        /// they are only reachable from inside this assembly.
        /// </summary>
        internal static ConfigEntry<float> PvpCombatMaxRunSpeedFactor;
        internal static ConfigEntry<float> PvpCombatMaxJumpForce;
        internal static ConfigEntry<float> PvpShieldEquippedDamageReduction;
        internal static ConfigEntry<float> PvpGenericStaminaPercent;

        /// <summary>
        /// Stays null when the config path cannot be split into directory and file name, and again
        /// after OnDestroy has disposed it.
        /// </summary>
        private FileSystemWatcher _configWatcher;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first file event always passes the 500 ms debounce
        /// in OnConfigFileChanged.
        /// </summary>
        private DateTime _lastConfigReloadUtc;

        private void Awake()
        {
            Instance = this;
            Localization = LocalizationManager.Instance.GetLocalization();
            // Settings are bound before the watcher starts and before PatchAll runs, so every
            // static entry is already assigned when a file event or a patched method could first
            // touch it.
            SetupConfig();
            SetupConfigWatcher();

            Jotunn.Logger.LogInfo("PvpOverhaul is loading...");
            // PatchAll applies every Harmony-attributed patch class in this assembly. The same
            // instance is then handed to the optional compatibility installers, so all patches
            // share the plugin GUID as their owner id.
            Harmony harmony = new Harmony(PluginGUID);
            harmony.PatchAll();
            PvpOverhaul.Compatibility.Compat_ShudnalInfinityHammer.TryInstall(harmony);
            PvpSkillLossPatch.PatchFortifySkillsRedux(harmony);

            // Register console commands
            CommandManager.Instance.AddConsoleCommand(new BountyStatusCommand());
            CommandManager.Instance.AddConsoleCommand(new BountyResetCommand());

            // The handler is an anonymous delegate that is never unsubscribed, and it only logs.
            // InitialSynchronization separates the first sync received from later ones.
            SynchronizationManager.OnConfigurationSynchronized += delegate(object obj, ConfigurationSynchronizationEventArgs args)
            {
                if (args.InitialSynchronization)
                    Jotunn.Logger.LogInfo("[PvPOverhaul] Initial server config sync received");
                else
                    Jotunn.Logger.LogInfo("[PvPOverhaul] Server config sync received");
            };
            Jotunn.Logger.LogInfo("PvpOverhaul loaded successfully.");
        }

        /// <summary>
        /// Unity calls this once per frame on the main thread. If any call throws, the calls after
        /// it are skipped for that frame, so the order also decides which steps still run when an
        /// earlier one fails.
        /// </summary>
        private void Update()
        {
            BountyRpc.Update();
            // Dereferenced every frame, so BountySystem.Instance must be non-null from the first
            // Update onward, or each frame throws here and skips the map circle, status effect and
            // reward steps.
            BountySystem.Instance.Update();
            BountyMapCircle.Update();
            BountyStatusEffectController.UpdateRegistration();
            BountyRpc.UpdateReward();
        }

        /// <summary>
        /// BindConfig is the Jotunn extension used on BepInEx's Config; each call takes section,
        /// key, default and description. A value already in the file overrides the default.
        /// Renaming a section or key makes the stored value unreachable, and the default is used
        /// instead.
        /// </summary>
        private void SetupConfig()
        {
            // Bounty config
            BountyTriggerKillCount = Config.BindConfig("Bounty", "TriggerKillCount", 3, "Number of player kills required to activate a bounty.");
            // Both time settings are whole minutes stored as ints. By their descriptions, the
            // defaults need 3 kills within 180 minutes to start a bounty that then lasts 60
            // minutes.
            BountyKillWindowMinutes = Config.BindConfig("Bounty", "KillWindowMinutes", 180, "Time window in minutes during which kills are counted for bounty activation.");
            BountyDurationMinutes = Config.BindConfig("Bounty", "DurationMinutes", 60, "How long the bounty stays active, in minutes.");
            BountyRewardItem = Config.BindConfig("Bounty", "RewardItem", "Coins", "Prefab name of the item rewarded when killing a bounty player.");
            BountyRewardAmountPerTier = Config.BindConfig("Bounty", "RewardAmountPerTier", 100, "Reward amount per bounty tier.");
            // Message defaults are written in French and are broadcast as configured, so changing
            // the language means editing these strings rather than any code.
            MsgKillBroadcast = Config.BindConfig("Messages", "KillBroadcast", "{killer} a tué {victim}", "Broadcast when a player kills another player.");
            MsgBountyActivated = Config.BindConfig("Messages", "BountyActivated", "{player} est maintenant recherché ! Tier {tier}", "Broadcast when a bounty starts.");
            MsgBountyRefreshed = Config.BindConfig("Messages", "BountyRefreshed", "{player} reste recherché ! Tier {tier} | Timer remis à {duration} min.", "Broadcast when bounty timer refreshes.");
            MsgBountyCleared = Config.BindConfig("Messages", "BountyCleared", "{player} n'est plus recherché.", "Broadcast when a bounty is cleared.");
            MsgBountyExpired = Config.BindConfig("Messages", "BountyExpired", "La prime de {player} a expiré.", "Broadcast when a bounty expires.");
            MsgBountyReward = Config.BindConfig("Messages", "BountyReward", "{killer} a éliminé le joueur recherché {victim} et gagne {amount}x {item} !", "Broadcast when a bounty is claimed.");
            EnablePvpDamagePatch = Config.BindConfig("PvP Damage", "EnablePvpDamagePatch", true, "Enable global PvP damage normalization.");
            PvpMaxDirectHitPercentHp = Config.BindConfig("PvP Damage", "MaxDirectHitPercentHp", 0.08f, "Maximum PvP direct hit damage as percent of victim max HP.");
            PvpMaxDotTickPercentHp = Config.BindConfig("PvP Damage", "MaxDotTickPercentHp", 0.015f, "Maximum PvP fire/poison/spirit tick damage as percent of victim max HP.");
            BreakShieldOnPvpHit = Config.BindConfig("PvP Shields", "BreakShieldOnPvpHit", true, "If true, PvP hits instantly remove configured shield status effects.");
            ShieldBreakConsumesHit = Config.BindConfig("PvP Shields", "ShieldBreakConsumesHit", true, "If true, the hit that breaks a shield deals 0 damage.");
            // These list settings are single comma-separated strings, and any parsing into
            // separate names happens where they are read.
            ShieldStatusEffectNames = Config.BindConfig("PvP Shields", "ShieldStatusEffectNames", "Staff_shield,SE_StaffShield,SE_Shield,Shield,Bubble,Barrier,Protection", "Comma-separated status effect names/hashes to remove on PvP hit.");
            DisableHealthRegenInPvpBattle = Config.BindConfig("PvP Battle", "DisableHealthRegenInPvpBattle", true, "If true, health regen is set to 0 while the player has the PvP battle status.");
            PvpBattleStatusEffectNames = Config.BindConfig("PvP Battle", "BattleStatusEffectNames", "SE_Combat", "Comma-separated status effect names used by Valheim PvP Tweaks.");
            PvpBlockedDamageLeakPercent = Config.BindConfig("PvP Damage", "BlockedDamageLeakPercent", 0.25f, "Minimum percent of normalized PvP damage that still goes through block.");
            PvpMaxMagicMultiHitPercentHp = Config.BindConfig("PvP Damage", "MaxMagicMultiHitPercentHp", 0.015f, "Maximum damage per hit for magic multi-hit projectiles, as percent of victim max HP.");
            DisablePvpAoeSplash = Config.BindConfig("PvP Damage", "DisablePvpAoeSplash", true, "If true, damaging AoE effects owned by players do not damage other players.");
            PvpMaxMagicBurstPercentHp = Config.BindConfig("PvP Damage", "MaxMagicBurstPercentHp", 0.08f, "Maximum total PvP damage from magic multi-hit burst per attacker/victim over a short window.");
            PvpMagicBurstWindowSeconds = Config.BindConfig("PvP Damage", "MagicBurstWindowSeconds", 0.2f, "Short time window used to group instant magic fragment hits from the same attacker to the same victim.");
            PvpMaxMagicSecondaryPercentHp = Config.BindConfig("PvP Damage", "MaxMagicSecondaryPercentHp", 0.02f, "Maximum PvP damage for magic secondary attacks, as percent of victim max HP.");
            PvpMeleeDamageMultiplier = Config.BindConfig("PvP Damage", "MeleeDamageMultiplier", 1.25f, "Multiplier applied to melee PvP direct hit cap.");
            PvpMeleeSecondaryDamageMultiplier = Config.BindConfig("PvP Damage", "MeleeSecondaryDamageMultiplier", 1.50f, "Multiplier applied to melee secondary attack PvP damage cap.");
            PvpSwordDamageMultiplier = Config.BindConfig("PvP Weapon Multipliers", "Swords", 1.25f, "PvP damage cap multiplier for swords.");
            PvpAxeDamageMultiplier = Config.BindConfig("PvP Weapon Multipliers", "Axes", 1.25f, "PvP damage cap multiplier for axes.");
            PvpClubDamageMultiplier = Config.BindConfig("PvP Weapon Multipliers", "Clubs", 1.25f, "PvP damage cap multiplier for clubs.");
            PvpKnifeDamageMultiplier = Config.BindConfig("PvP Weapon Multipliers", "Knives", 0.90f, "PvP damage cap multiplier for knives.");
            PvpSpearDamageMultiplier = Config.BindConfig("PvP Weapon Multipliers", "Spears", 1.00f, "PvP damage cap multiplier for spears.");
            PvpPolearmDamageMultiplier = Config.BindConfig("PvP Weapon Multipliers", "Polearms", 1.15f, "PvP damage cap multiplier for polearms.");
            PvpUnarmedDamageMultiplier = Config.BindConfig("PvP Weapon Multipliers", "Unarmed", 1.00f, "PvP damage cap multiplier for unarmed.");
            PvpBowDamageMultiplier = Config.BindConfig("PvP Weapon Multipliers", "Bows", 1.00f, "PvP damage cap multiplier for bows.");
            PvpCrossbowDamageMultiplier = Config.BindConfig("PvP Weapon Multipliers", "Crossbows", 1.25f, "PvP damage cap multiplier for crossbows.");
            PvpLightningDamageMultiplier = Config.BindConfig("PvP Damage", "LightningDamageMultiplier", 0.25f, "Multiplier applied to PvP lightning damage after normalization. 0.25 = -75%.");
            PvpTwoHandedDamageMultiplier = Config.BindConfig("PvP Damage", "TwoHandedDamageMultiplier", 1.25f, "Extra PvP damage cap multiplier for two-handed melee weapons.");
            PvpTwoHandedBlockedDamageLeakPercent = Config.BindConfig("PvP Damage", "TwoHandedBlockedDamageLeakPercent", 0.75f, "Minimum percent of normalized two-handed PvP damage that still goes through block.");
            TherzieDualWeapNerf = Config.BindConfig("PvP Therzie Balance", "TherzieDualWeapNerf", 0.5f, "Multiplier applied to PvP damage from Therzie dual weapons detected by prefab/name containing 'Dual'. 0.50 = -50%.");
            TherzieBleedNerf = Config.BindConfig("PvP Therzie Balance", "TherzieSENerf", 0.25f, "Multiplier applied to Therzie SE that proc on 4th or 5th. 0.25 = -75%.");
            DisableSkillLossOnPvpDeath = Config.BindConfig("PvP Death", "DisableSkillLossOnPvpDeath", true, "If true, PvP deaths restore all skill levels after death, overriding vanilla and other mods.");
            ResilienceRatingPerPercent   = Config.BindConfig("PvP Resilience", "ResilienceRatingPerPercent", 10f,   "How much resilience rating equals 1% PvP damage reduction.");
            MaxResilienceReduction       = Config.BindConfig("PvP Resilience", "MaxResilienceReduction",     0.25f, "Maximum PvP damage reduction from resilience. 0.25 = 25%.");
            PvpCombatMaxJogSpeedFactor   = Config.BindConfig("PvP Combat Movement", "MaxJogSpeedFactor",  1.25f, "Maximum jog speed factor while in PvP combat.");
            PvpCombatMaxRunSpeedFactor   = Config.BindConfig("PvP Combat Movement", "MaxRunSpeedFactor",  1.25f, "Maximum run speed factor while in PvP combat.");
            PvpCombatMaxJumpForce        = Config.BindConfig("PvP Combat Movement", "MaxJumpForce",          8f,  "Maximum jump force while in PvP combat.");
            PvpShieldEquippedDamageReduction = Config.BindConfig("PvP Shield", "ShieldEquippedDamageReduction", 0.15f, "PvP damage reduction while a shield is equipped in the left hand. 0.15 = 15%.");
            // The description here is in French. By its own example, 0.10 makes any PvP stamina
            // spend cost 10% of maximum stamina.
            PvpGenericStaminaPercent         = Config.BindConfig("PvP Stamina", "GenericStaminaPercent", 0.10f, "Toute dépense de stamina en combat PvP coûte ce pourcentage de stamina max. 0.10 = 10%.");
        }

        /// <summary>
        /// Watches only the plugin's own config file by using its exact file name as the filter. If
        /// either path part is blank, it returns early and leaves _configWatcher null, which
        /// OnDestroy checks for.
        /// </summary>
        private void SetupConfigWatcher()
        {
            string configFilePath = Config.ConfigFilePath;
            string directoryName = Path.GetDirectoryName(configFilePath);
            string fileName = Path.GetFileName(configFilePath);

            if (string.IsNullOrWhiteSpace(directoryName) || string.IsNullOrWhiteSpace(fileName))
                return;

            _configWatcher = new FileSystemWatcher(directoryName, fileName)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };

            // FileSystemWatcher raises these events on a thread-pool thread, so
            // OnConfigFileChanged runs outside Unity's frame loop. All three events share one
            // handler and therefore one debounce timestamp.
            _configWatcher.Changed += OnConfigFileChanged;
            _configWatcher.Created += OnConfigFileChanged;
            _configWatcher.Renamed += OnConfigFileChanged;

            Jotunn.Logger.LogInfo("[PvPOverhaul] Config watcher enabled");
        }

        private void OnConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            DateTime now = DateTime.UtcNow;

            // A single save often raises several events. For example, a Changed event at 0 ms
            // reloads, one at 120 ms is dropped, and one at 600 ms reloads again.
            if ((now - _lastConfigReloadUtc).TotalMilliseconds < 500)
                return;

            // The timestamp is recorded before the reload is attempted, so a reload that throws
            // still opens the 500 ms window and absorbs the burst of events from the same save.
            _lastConfigReloadUtc = now;

            try
            {
                // Reload re-reads the file into the existing ConfigEntry objects, so the static
                // fields keep referring to the same entries and only their values change.
                Config.Reload();
                Jotunn.Logger.LogInfo("[PvPOverhaul] Config reloaded");
            }
            catch (Exception ex)
            {
                // The exception is logged as a warning and swallowed, so a malformed file does not
                // break the watcher, and the next edit after the window tries again.
                Jotunn.Logger.LogWarning("[PvPOverhaul] Failed to reload config: " + ex);
            }
        }

        /// <summary>
        /// Unhooks all three handlers and disposes the watcher so no reload can be raised after the
        /// plugin object is destroyed. Setting the field to null makes a second call return at the
        /// guard.
        /// </summary>
        private void OnDestroy()
        {
            if (_configWatcher == null)
                return;

            _configWatcher.Changed -= OnConfigFileChanged;
            _configWatcher.Created -= OnConfigFileChanged;
            _configWatcher.Renamed -= OnConfigFileChanged;
            _configWatcher.Dispose();
            _configWatcher = null;
        }
    }
}
