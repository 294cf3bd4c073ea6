/*
 * Tells real player-versus-player combat apart from other aggression and vetoes the "SE_Combat"
 * status effect when the freshest evidence for a player is not PvP. Prefixes on character damage,
 * structure damage and pickable interaction record the current Time.time per player ID in two
 * shared dictionaries. A hit between two different players counts as real PvP, unless the local
 * player is the victim and the attacker is in the local player's group. Both AddStatusEffect
 * overloads pass combat-effect requests to AllowCombatStatus, which compares the two timestamps
 * within a two-second window. Entries are overwritten in place, so each player keeps only the
 * latest time of each kind.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PvpOverhaul
{
    [HarmonyPatch]
    internal static class PvPTweaksCombatFilterPatch
    {
        /// <summary>
        /// Age limit in seconds, measured on Time.time, after which a recorded timestamp no longer
        /// counts as evidence.
        /// </summary>
        private const float EvidenceWindow = 2f;

        /// <summary>
        /// Both AddStatusEffect overloads compare against this hash, so the integer overload needs
        /// no StatusEffect object.
        /// </summary>
        private static readonly int CombatHash = "SE_Combat".GetStableHashCode();

        /// <summary>
        /// Player ID mapped to the Time.time of that player's last hit given to or taken from
        /// another player.
        /// </summary>
        private static readonly Dictionary<long, float> RecentRealPvpHit =
            new Dictionary<long, float>();

        /// <summary>
        /// Player ID mapped to the Time.time of that player's last action that is not PvP.
        /// </summary>
        private static readonly Dictionary<long, float> RecentNonPvpAggression =
            new Dictionary<long, float>();

        /// <summary>
        /// Very high priority runs this before lower-priority prefixes, so the evidence is recorded
        /// before damage processing goes on.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static void CharacterDamagePrefix(Character __instance, HitData hit)
        {
            // Hits with no positive damage are not recorded as evidence of any kind.
            if (hit == null || hit.GetTotalDamage() <= 0f)
                return;

            Player attacker = hit.GetAttacker() as Player;
            if (attacker == null)
                return;

            Player victim = __instance as Player;

            // Hits on non-players and self-hits fall to the else branch and mark only the attacker
            // as non-PvP.
            if (victim != null && attacker != victim)
            {
                // The group check runs only on the victim's own client, and a hit from a group
                // member marks both players non-PvP, so neither gets the combat effect from it.
                if (victim == Player.m_localPlayer && IsSameGroupsMember(attacker))
                {
                    MarkNonPvp(attacker);
                    MarkNonPvp(victim);
                }
                else
                {
                    MarkRealPvp(attacker);
                    MarkRealPvp(victim);
                }
            }
            else
            {
                MarkNonPvp(attacker);
            }
        }

        [HarmonyPatch(
            typeof(WearNTear),
            nameof(WearNTear.Damage),
            new Type[] { typeof(HitData) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static void WearNTearDamagePrefix(WearNTear __instance, HitData hit)
        {
            if (hit == null || hit.GetTotalDamage() <= 0f)
                return;

            Player attacker = hit.GetAttacker() as Player;
            if (attacker == null)
                return;

            // Only the local player's hits on structures are recorded on this client.
            if (attacker != Player.m_localPlayer)
                return;

            MarkNonPvp(attacker);
        }

        [HarmonyPatch(
            typeof(Pickable),
            nameof(Pickable.Interact),
            new Type[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static void PickableInteractPrefix(Humanoid character)
        {
            Player player = character as Player;
            if (player == null)
                return;

            if (player != Player.m_localPlayer)
                return;

            MarkNonPvp(player);
        }

        [HarmonyPatch(
            typeof(SEMan),
            nameof(SEMan.AddStatusEffect),
            new Type[] { typeof(int), typeof(bool), typeof(int), typeof(float) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool AddStatusEffectHashPrefix(SEMan __instance, int nameHash)
        {
            if (nameHash != CombatHash)
                return true;

            return AllowCombatStatus(__instance);
        }

        [HarmonyPatch(
            typeof(SEMan),
            nameof(SEMan.AddStatusEffect),
            new Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool AddStatusEffectObjectPrefix(SEMan __instance, StatusEffect statusEffect)
        {
            if (statusEffect == null || statusEffect.NameHash() != CombatHash)
                return true;

            return AllowCombatStatus(__instance);
        }

        /// <summary>
        /// Example: a PvP hit at 10.0 and non-PvP action at 11.0, checked at 11.5, are both fresh
        /// and the non-PvP one is newer, so the effect is blocked. A PvP hit at 11.2 instead lets
        /// it through, and so does non-PvP at 8.0, which is stale. Equal times count as non-PvP.
        /// </summary>
        private static bool AllowCombatStatus(SEMan seMan)
        {
            // Status effects on characters that are not players are never filtered.
            Player player = seMan?.m_character as Player;
            if (player == null)
                return true;

            long playerId = player.GetPlayerID();
            float now = Time.time;

            bool hasFreshPvp =
                RecentRealPvpHit.TryGetValue(playerId, out float pvpTime) &&
                now - pvpTime <= EvidenceWindow;

            if (RecentNonPvpAggression.TryGetValue(playerId, out float nonPvpTime))
            {
                if (now - nonPvpTime <= EvidenceWindow &&
                    (!hasFreshPvp || nonPvpTime >= pvpTime))
                {
                    Jotunn.Logger.LogInfo(
                        "[PvPOverhaul Compat] Blocked SE_Combat on " +
                        player.GetPlayerName() +
                        " | latest action was non-PvP");

                    return false;
                }
            }

            return true;
        }

        private static void MarkRealPvp(Player player)
        {
            if (player == null)
                return;

            RecentRealPvpHit[player.GetPlayerID()] = Time.time;
        }

        private static void MarkNonPvp(Player player)
        {
            if (player == null)
                return;

            RecentNonPvpAggression[player.GetPlayerID()] = Time.time;
        }

        /// <summary>
        /// Reads group membership by reflection, and any missing type, field, method or reference
        /// gives false, so the hit is then treated as real PvP.
        /// </summary>
        private static bool IsSameGroupsMember(Player attacker)
        {
            if (attacker == null || Player.m_localPlayer == null)
                return false;

            Type groupsType = AccessTools.TypeByName("Groups.Groups");
            if (groupsType == null)
                return false;

            object ownGroup = AccessTools.Field(groupsType, "ownGroup")?.GetValue(null);
            if (ownGroup == null)
                return false;

            object playerStates = AccessTools.Field(ownGroup.GetType(), "playerStates")?.GetValue(ownGroup);
            if (playerStates == null)
                return false;

            Type playerReferenceType = AccessTools.TypeByName("Groups.PlayerReference");
            if (playerReferenceType == null)
                return false;

            var fromPlayer = AccessTools.Method(playerReferenceType, "fromPlayer", new Type[] { typeof(Player) });
            object attackerRef = fromPlayer?.Invoke(null, new object[] { attacker });

            if (attackerRef == null)
                return false;

            // The group's playerStates collection is assumed to be keyed by the reflected
            // PlayerReference built from the attacker.
            var containsKey = AccessTools.Method(playerStates.GetType(), "ContainsKey");
            return containsKey != null && (bool)containsKey.Invoke(playerStates, new object[] { attackerRef });
        }
    }
}
