/*
 * Saves a player's skill levels when another player hits them and writes those levels back after a
 * death that counts as PvP. A Character.Damage prefix snapshots the victim's skill levels and
 * accumulators, plus values from an external fortify-data dictionary read by reflection, keyed by
 * player ID with the hit time. At death, the Player.OnDeath prefix resaves and the Skills.OnDeath
 * prefix is skipped. The postfix and finalizer then write the snapshot back three times: at once,
 * a frame later, and 0.5 seconds later, after which it is discarded. A death is protected only
 * while the config toggle is on and there was a PvP hit within 30 seconds, a combat flag, or a
 * bounty last hit.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PvpOverhaul
{
    internal static class PvpSkillLossPatch
    {
        /// <summary>
        /// Seconds a snapshot stays valid after the last PvP hit. A hit at time 100 protects a
        /// death up to time 130, and a death at 131 finds the snapshot expired.
        /// </summary>
        private const float SnapshotDuration = 30f;

        /// <summary>
        /// Keyed by player ID, one snapshot per player. It is replaced on each fresh save and
        /// removed when the delayed restore ends or an expired snapshot is found.
        /// </summary>
        private static readonly Dictionary<long, SkillSnapshot> Snapshots =
            new Dictionary<long, SkillSnapshot>();

        /// <summary>
        /// Player IDs whose delayed-restore coroutine is in progress. It blocks a second coroutine
        /// and stops the snapshot from being recaptured mid-restore.
        /// </summary>
        private static readonly HashSet<long> DelayedRestoreRunning =
            new HashSet<long>();

        /// <summary>
        /// Returns false whenever the toggle is off, skills are missing or god mode is on.
        /// Otherwise any one of the three tests below is enough to return true.
        /// </summary>
        internal static bool ShouldProtectSkills(Player player)
        {
            if (!PvPOverhaul.DisableSkillLossOnPvpDeath.Value)
                return false;

            if (player == null || player.m_skills == null)
                return false;

            if (player.m_godMode)
                return false;

            if (Snapshots.TryGetValue(player.GetPlayerID(), out SkillSnapshot recentPvpSnapshot))
            {
                if (Time.time - recentPvpSnapshot.LastPvpHitTime <= SnapshotDuration)
                    return true;
            }

            if (IsInPvpCombat(player))
                return true;

            // A non-null last-hit entry from the bounty system also counts, even without a recent
            // snapshot or a combat flag.
            if (BountySystem.Instance.ResolveLastHit(player.GetPlayerID()) != null)
                return true;

            return false;
        }

        private static bool IsInPvpCombat(Player player)
        {
            if (player == null)
                return false;

            SEMan seMan = player.GetSEMan();
            // Two combat signals are accepted: the "SE_Combat" status effect, looked up by stable
            // hash, or a boolean combat flag in the player's ZDO, which defaults to false when
            // absent.
            if (seMan != null &&
                seMan.HaveStatusEffect("SE_Combat".GetStableHashCode()))
            {
                return true;
            }

            if (player.m_nview != null && player.m_nview.IsValid())
            {
                ZDO zdo = player.m_nview.GetZDO();
                if (zdo != null && zdo.GetBool("VPT_PlayerInCombat", false))
                    return true;
            }

            return false;
        }

        internal static void ForceSaveSnapshot(Player player)
        {
            if (player == null || player.m_skills == null)
                return;

            long playerId = player.GetPlayerID();

            // While a restore is running, only the hit time is refreshed. This keeps the pre-death
            // levels already saved instead of capturing whatever the skills hold now.
            if (DelayedRestoreRunning.Contains(playerId) && Snapshots.TryGetValue(playerId, out SkillSnapshot alreadySaved))
            {
                alreadySaved.LastPvpHitTime = Time.time;
                return;
            }

            SkillSnapshot snapshot = new SkillSnapshot
            {
                LastPvpHitTime = Time.time
            };

            // Copies plain level and accumulator numbers, not Skill references, so later changes
            // to the live skills leave the snapshot unchanged. Null entries are skipped.
            foreach (var kv in player.m_skills.m_skillData)
            {
                if (kv.Value == null)
                    continue;

                snapshot.Skills[kv.Key] = new SkillData
                {
                    Level = kv.Value.m_level,
                    Accumulator = kv.Value.m_accumulator
                };
            }

            // Fortify values live in the same snapshot, so they expire and are restored together
            // with the vanilla skills.
            SnapshotFortifySkills(snapshot);

            Snapshots[playerId] = snapshot;

            Jotunn.Logger.LogInfo(
                "[PvPOverhaul] PvP skill snapshot saved for " +
                player.GetPlayerName());
        }

        internal static void RestoreSnapshot(Player player)
        {
            if (player == null || player.m_skills == null)
                return;

            long playerId = player.GetPlayerID();

            if (!Snapshots.TryGetValue(playerId, out SkillSnapshot snapshot))
                return;

            // An expired snapshot is dropped without writing anything back.
            if (Time.time - snapshot.LastPvpHitTime > SnapshotDuration)
            {
                Snapshots.Remove(playerId);
                return;
            }

            foreach (var kv in snapshot.Skills)
            {
                Skills.Skill skill = player.m_skills.GetSkill(kv.Key);

                if (skill == null)
                    continue;

                skill.m_level = kv.Value.Level;
                skill.m_accumulator = kv.Value.Accumulator;
            }

            RestoreFortifySkills(snapshot);

            Jotunn.Logger.LogInfo(
                "[PvPOverhaul] PvP death skills restored for " +
                player.GetPlayerName());
        }

        /// <summary>
        /// Returns early without the plugin instance, without a stored snapshot, or when a restore
        /// for this ID is already running. Repeated calls from the postfix, finalizer and fortify
        /// prefix therefore start only one coroutine.
        /// </summary>
        internal static void StartDelayedRestore(Player player)
        {
            if (PvPOverhaul.Instance == null || player == null)
                return;

            long playerId = player.GetPlayerID();

            if (!Snapshots.ContainsKey(playerId))
                return;

            if (DelayedRestoreRunning.Contains(playerId))
                return;

            DelayedRestoreRunning.Add(playerId);

            PvPOverhaul.Instance.StartCoroutine(DelayedRestore(player, playerId));
        }

        /// <summary>
        /// Restores once after one frame and again 0.5 seconds later, overwriting any skill changes
        /// made in between, then removes the snapshot and clears the running flag. If the snapshot
        /// has passed 30 seconds at the first pass, RestoreSnapshot removes it and the second pass
        /// finds nothing.
        /// </summary>
        private static IEnumerator DelayedRestore(Player player, long playerId)
        {
            yield return null;
            RestoreSnapshot(player);

            yield return new WaitForSeconds(0.5f);
            RestoreSnapshot(player);

            Snapshots.Remove(playerId);
            DelayedRestoreRunning.Remove(playerId);
        }

        /// <summary>
        /// One player's capture: the time of the last PvP hit, vanilla skill values by type, and
        /// fortify values keyed by the external dictionary's own key objects.
        /// </summary>
        private class SkillSnapshot
        {
            public float LastPvpHitTime;
            public readonly Dictionary<Skills.SkillType, SkillData> Skills =
                new Dictionary<Skills.SkillType, SkillData>();

            public readonly Dictionary<object, FortifyData> FortifySkills =
                new Dictionary<object, FortifyData>();
        }

        private class SkillData
        {
            public float Level;
            public float Accumulator;
        }

        private class FortifyData
        {
            public float Level;
            public float Accumulator;
        }

        /// <summary>
        /// Walks the external static dictionary by reflection, reading each entry's Key and Value
        /// properties and the value's level and accumulator fields. A missing type or field makes
        /// it return quietly, and any exception is logged as a warning, not rethrown.
        /// </summary>
        private static void SnapshotFortifySkills(SkillSnapshot snapshot)
        {
            try
            {
                Type fortifyDataType =
                    AccessTools.TypeByName("FortifySkillsRedux.FortifySkillData");

                if (fortifyDataType == null)
                    return;

                var fieldInfo = AccessTools.Field(
                    fortifyDataType,
                    "s_FortifySkills");

                var dictObj = fieldInfo != null ? fieldInfo.GetValue(null) : null;

                if (dictObj == null)
                    return;

                foreach (var item in (System.Collections.IEnumerable)dictObj)
                {
                    object key = item.GetType().GetProperty("Key")
                        ?.GetValue(item, null);

                    object value = item.GetType().GetProperty("Value")
                        ?.GetValue(item, null);

                    if (key == null || value == null)
                        continue;

                    var levelField = AccessTools.Field(
                        value.GetType(),
                        "FortifyLevel");

                    var accumulatorField = AccessTools.Field(
                        value.GetType(),
                        "FortifyAccumulator");

                    // Entries whose value lacks either field are skipped, so only complete pairs
                    // are saved.
                    if (levelField == null || accumulatorField == null)
                        continue;

                    snapshot.FortifySkills[key] = new FortifyData
                    {
                        Level = Convert.ToSingle(levelField.GetValue(value)),
                        Accumulator = Convert.ToSingle(accumulatorField.GetValue(value))
                    };
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning(
                    "[PvPOverhaul] Fortify snapshot failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Mirrors the snapshot step. Only entries whose key was saved are written back, and a
        /// missing field leaves that one value untouched.
        /// </summary>
        private static void RestoreFortifySkills(SkillSnapshot snapshot)
        {
            try
            {
                Type fortifyDataType =
                    AccessTools.TypeByName("FortifySkillsRedux.FortifySkillData");

                if (fortifyDataType == null)
                    return;

                var fieldInfo = AccessTools.Field(
                    fortifyDataType,
                    "s_FortifySkills");

                var dictObj = fieldInfo != null ? fieldInfo.GetValue(null) : null;

                if (dictObj == null)
                    return;

                foreach (var item in (System.Collections.IEnumerable)dictObj)
                {
                    object key = item.GetType().GetProperty("Key")
                        ?.GetValue(item, null);

                    object value = item.GetType().GetProperty("Value")
                        ?.GetValue(item, null);

                    if (key == null || value == null)
                        continue;

                    if (!snapshot.FortifySkills.TryGetValue(key, out FortifyData saved))
                        continue;

                    var levelField = AccessTools.Field(
                        value.GetType(),
                        "FortifyLevel");

                    var accumulatorField = AccessTools.Field(
                        value.GetType(),
                        "FortifyAccumulator");

                    levelField?.SetValue(value, saved.Level);
                    accumulatorField?.SetValue(value, saved.Accumulator);
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning(
                    "[PvPOverhaul] Fortify restore failed: " + ex.Message);
            }
        }
        /// <summary>
        /// Searches loaded assemblies for the external death-patch class and adds a prefix to its
        /// finalizer method. If either the class or the method is not found, it logs a warning and
        /// patches nothing.
        /// </summary>
        internal static void PatchFortifySkillsRedux(Harmony harmony)
        {
            Type finalizerType = null;

            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // GetTypes can throw for an assembly whose types fail to load. The empty catch
                    // skips that assembly and the search goes on.
                    finalizerType = asm.GetTypes()
                        .FirstOrDefault(t => t.FullName ==
                            "FortifySkillsRedux.Patches.OnDeathPatches");

                    if (finalizerType != null)
                        break;
                }
                catch
                {
                }
            }

            if (finalizerType == null)
            {
                Jotunn.Logger.LogWarning(
                    "[PvPOverhaul] FortifySkillsRedux OnDeathPatches type not found.");
                return;
            }

            var original = AccessTools.DeclaredMethod(
                finalizerType,
                "OnDeathFinalizer");

            if (original == null)
            {
                Jotunn.Logger.LogWarning(
                    "[PvPOverhaul] FortifySkillsRedux OnDeathFinalizer method not found.");
                return;
            }

            harmony.Patch(
                original,
                prefix: new HarmonyMethod(
                    typeof(PvpSkillLossPatch),
                    nameof(FortifyOnDeathFinalizerPrefix)));

            Jotunn.Logger.LogInfo(
                "[PvPOverhaul] FortifySkillsRedux death finalizer patched.");
        }

        /// <summary>
        /// For protected deaths it returns false, skipping the external finalizer. Before that it
        /// sets fortify values to the live skill levels, writes the snapshot back and schedules the
        /// delayed restore. Unprotected deaths return true and run the finalizer unchanged.
        /// </summary>
        private static bool FortifyOnDeathFinalizerPrefix(Player __instance)
        {
            if (!ShouldProtectSkills(__instance))
                return true;

            ForceFortifyLevelsToCurrentSkills(__instance);

            RestoreSnapshot(__instance);
            StartDelayedRestore(__instance);

            Jotunn.Logger.LogInfo(
                "[PvPOverhaul] FortifySkillsRedux death finalizer BLOCKED for PvP death: " +
                __instance.GetPlayerName());

            return false;
        }
        /// <summary>
        /// Performs the same guarded restore steps as the Player.OnDeath postfix.
        /// </summary>
        private static void FortifyOnDeathFinalizerPostfix(Player __instance)
        {
            if (!ShouldProtectSkills(__instance))
                return;

            RestoreSnapshot(__instance);
            StartDelayedRestore(__instance);
        }
        /// <summary>
        /// Finds the type by scanning assembly types rather than with AccessTools.TypeByName, and
        /// copies live skill values, not snapshot values, into every fortify entry.
        /// </summary>
        private static void ForceFortifyLevelsToCurrentSkills(Player player)
        {
            if (player == null || player.m_skills == null)
                return;

            try
            {
                Type fortifyDataType = null;

                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        fortifyDataType = asm.GetTypes()
                            .FirstOrDefault(t => t.FullName ==
                                "FortifySkillsRedux.FortifySkillData");

                        if (fortifyDataType != null)
                            break;
                    }
                    catch
                    {
                    }
                }

                if (fortifyDataType == null)
                    return;

                var fieldInfo = AccessTools.Field(
                    fortifyDataType,
                    "s_FortifySkills");

                var dictObj = fieldInfo != null ? fieldInfo.GetValue(null) : null;

                if (dictObj == null)
                    return;

                foreach (var item in (System.Collections.IEnumerable)dictObj)
                {
                    object key = item.GetType().GetProperty("Key")
                        ?.GetValue(item, null);

                    object value = item.GetType().GetProperty("Value")
                        ?.GetValue(item, null);

                    if (key == null || value == null)
                        continue;

                    // The key is cast straight to the vanilla skill type, so a key of another type
                    // throws. The catch below then ends the whole pass with a warning.
                    Skills.SkillType skillType = (Skills.SkillType)key;
                    Skills.Skill actualSkill = player.m_skills.GetSkill(skillType);

                    if (actualSkill == null)
                        continue;

                    var levelField = AccessTools.Field(
                        value.GetType(),
                        "FortifyLevel");

                    var accumulatorField = AccessTools.Field(
                        value.GetType(),
                        "FortifyAccumulator");

                    levelField?.SetValue(value, actualSkill.m_level);
                    accumulatorField?.SetValue(value, actualSkill.m_accumulator);
                }

                Jotunn.Logger.LogInfo(
                    "[PvPOverhaul] Fortify levels forced to current skill levels for " +
                    player.GetPlayerName());
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning(
                    "[PvPOverhaul] Failed to force Fortify levels: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// As a very-high-priority prefix it runs before the Damage body, so the snapshot holds levels
    /// from before this hit. Self-hits and non-player attackers are ignored.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class PvpSkillSnapshotOnDamagePatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix(Character __instance, HitData hit)
        {
            if (!PvPOverhaul.DisableSkillLossOnPvpDeath.Value)
                return;

            Player victim = __instance as Player;
            if (victim == null)
                return;

            if (hit == null)
                return;

            Player attacker = hit.GetAttacker() as Player;
            if (attacker == null)
                return;

            if (attacker == victim)
                return;

            PvpSkillLossPatch.ForceSaveSnapshot(victim);
        }
    }

    /// <summary>
    /// Returning false skips the vanilla skill-loss method for protected deaths. All other deaths
    /// run it normally.
    /// </summary>
    [HarmonyPatch(typeof(Skills), "OnDeath")]
    internal static class PvpSkillsOnDeathPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(Skills __instance)
        {
            Player player = __instance.m_player;

            if (!PvpSkillLossPatch.ShouldProtectSkills(player))
                return true;

            Jotunn.Logger.LogInfo(
                "[PvPOverhaul] Blocked vanilla Skills.OnDeath for PvP death: " +
                player.GetPlayerName());

            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class PvpPlayerOnDeathSkillRestorePatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix(Player __instance)
        {
            // At death the snapshot is recaptured from current levels, unless a restore is already
            // running, in which case only its timestamp moves.
            if (!PvpSkillLossPatch.ShouldProtectSkills(__instance))
                return;

            PvpSkillLossPatch.ForceSaveSnapshot(__instance);
        }

        /// <summary>
        /// Both the postfix and the finalizer restore. The finalizer also runs if OnDeath throws,
        /// and the running-ID set keeps the second call from starting another coroutine.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance)
        {
            if (!PvpSkillLossPatch.ShouldProtectSkills(__instance))
                return;

            PvpSkillLossPatch.RestoreSnapshot(__instance);
            PvpSkillLossPatch.StartDelayedRestore(__instance);
        }

        [HarmonyFinalizer]
        [HarmonyPriority(Priority.Last)]
        private static void Finalizer(Player __instance)
        {
            if (!PvpSkillLossPatch.ShouldProtectSkills(__instance))
                return;

            PvpSkillLossPatch.RestoreSnapshot(__instance);
            PvpSkillLossPatch.StartDelayedRestore(__instance);
        }
    }
}
