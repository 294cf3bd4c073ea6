/*
 * Rebalances damage between players by hooking Character.Damage with a first-priority prefix and a
 * last-priority postfix. The prefix records the attacker and the victim's health in per-victim
 * dictionaries and feeds the bounty last-hit record. It then caps the hit to a percent of the
 * victim's max health, with tighter caps for damage-over-time ticks, staff fragments and staff
 * secondaries. After the cap it applies lightning, Therzie, resilience and shield reductions, in
 * that order. When the victim is blocking, it also leaves a record in PendingLeaks that
 * PvPBlockLeakPatch reads after the hit, while this file's postfix consumes its own entries, flags
 * both players as in PvP combat if health dropped, and schedules a bounty death check.
 */
using HarmonyLib;
using PvpOverhaul.API;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PvpOverhaul
{
    /// <summary>
    /// All state below is keyed by player ID, so each victim holds at most one entry per dictionary
    /// and a newer prefix call overwrites an older one that no postfix has consumed yet.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class PvPDamagePatch
    {
        /// <summary>
        /// Written by Prefix and removed by PvPBlockLeakPatch.Postfix; internal so that patch can
        /// read and remove entries.
        /// </summary>
        internal static readonly Dictionary<long, PendingBlockLeak> PendingLeaks =
            new Dictionary<long, PendingBlockLeak>();

        /// <summary>
        /// Running staff-burst damage per victim and attacker pair, keyed as "victimId:attackerId";
        /// an entry is replaced with a fresh one once its window has elapsed.
        /// </summary>
        private static readonly Dictionary<string, MagicBurstWindow> MagicBurstWindows =
            new Dictionary<string, MagicBurstWindow>();

        /// <summary>
        /// Attacker name per victim ID, set in Prefix and consumed in Postfix; without an entry
        /// Postfix does nothing.
        /// </summary>
        private static readonly Dictionary<long, string> PendingBountyAttackers =
            new Dictionary<long, string>();

        /// <summary>
        /// Attacker and pre-hit health per victim, so Postfix can tell whether the hit actually
        /// removed health before flagging combat.
        /// </summary>
        private static readonly Dictionary<long, PendingPvpCombatHit> PendingPvpCombatHits =
            new Dictionary<long, PendingPvpCombatHit>();

        /// <summary>
        /// StartTime is the Time.time when the window opened; Damage is the total of fragment
        /// damage counted after every reduction.
        /// </summary>
        private class MagicBurstWindow
        {
            public float StartTime;
            public float Damage;
        }

        /// <summary>
        /// ExpectedDamage is the normalized total before the block, HealthBefore is the victim's
        /// health at Prefix time, and BlockLeakPercent is the fraction meant to get through;
        /// LeakDamage holds the per-type damage already scaled by that fraction.
        /// </summary>
        internal class PendingBlockLeak
        {
            public float ExpectedDamage;
            public float HealthBefore;
            public float Time;
            public HitData.DamageTypes LeakDamage;
            public float BlockLeakPercent;
        }

        private class PendingPvpCombatHit
        {
            public Player Attacker;
            public float HealthBefore;
        }

        /// <summary>
        /// Because it runs before other prefixes, those see the damage after caps and reductions.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Character __instance, HitData hit)
        {
            // With the feature off nothing is recorded, so Postfix also returns early on the
            // missing bounty entry.
            if (!PvPOverhaul.EnablePvpDamagePatch.Value) return;

            if (__instance is not Player victim || hit == null)
                return;

            // Bleed ticks carry no attacker, so they are scaled here before the attacker check
            // below would drop them; no other PvP processing applies to them.
            if (IsTherzieBleedTick(victim, hit))
            {
                ScaleDamage(hit, PvPOverhaul.TherzieBleedNerf.Value);
                Jotunn.Logger.LogInfo(
                $"[PvPOverhaul PvPDMG] Therzie bleed nerfed on {victim.GetPlayerName()} | dmg={hit.GetTotalDamage()}");
                return;
            }

            // Hits from creatures or with no attacker at all leave the hit untouched and record
            // nothing.
            Player attacker = hit.GetAttacker() as Player;

            if (attacker == null)
                return;


            // skip self-hits
            if (attacker == victim)
                return;

            // Recorded before normalization so HealthBefore matches the health Postfix compares
            // against after the game applies the hit.
            PendingPvpCombatHits[victim.GetPlayerID()] = new PendingPvpCombatHit
            {
                Attacker = attacker,
                HealthBefore = victim.GetHealth()
            };
            PendingBountyAttackers[victim.GetPlayerID()] = attacker.GetPlayerName();

            // Save the damage of this hit for the bounty last-hit record :
            float damageAmount = hit.GetTotalDamage();
            // Uses the raw pre-cap total, so the bounty record can hold more than the damage
            // actually dealt.
            if (damageAmount > 0f && !victim.m_godMode)
            {
                BountySystem.Instance.SetLastHit(
                    victim.GetPlayerID(), victim.GetPlayerName(),
                    attacker.GetPlayerName(), damageAmount);
            }

            float healthBeforeHit = victim.GetHealth();

            // Caps and reductions change hit in place; everything below sees the reduced damage.
            NormalizePvpDamage(victim, attacker, hit);

            // even if entirely blocked, record health before to leak
            float blockableDamage = hit.GetTotalDamage();
            // Only blockable hits that still deal damage after normalization are tracked, so a hit
            // zeroed by a cap leaves no leak record; IsBlocking does not say the block succeeded,
            // which PvPBlockLeakPatch judges afterwards from the health lost.
            if (hit.m_blockable && blockableDamage > 0f && victim.IsBlocking())
            {
                // configured percent of the damage leaks through the block :
                var leakDamage = hit.m_damage;
                // Two-handed melee attackers use their own percent; e.g. 40 blockable damage with
                // a percent of 0.3 gives an expected leak of 12.
                float blockLeakPercent =
                    IsTwoHandedMeleeWeapon(attacker.GetCurrentWeapon())
                    ? PvPOverhaul.PvpTwoHandedBlockedDamageLeakPercent.Value
                    : PvPOverhaul.PvpBlockedDamageLeakPercent.Value;
                ScaleDamageTypes(ref leakDamage, blockLeakPercent);

                PendingLeaks[victim.GetPlayerID()] = new PendingBlockLeak
                {
                    ExpectedDamage = blockableDamage,
                    HealthBefore = healthBeforeHit,
                    LeakDamage = leakDamage,
                    Time = Time.time,
                    BlockLeakPercent = blockLeakPercent,
                };
            }
        }

        /// Search if a player in our PvP list is connected to this victim :
        private static Player TryResolveRecentPvpAttacker(Player victim)
        {
            // Matches by display name against loaded players and returns the first whose name
            // equals the bounty record's attacker name; null when there is no record or no such
            // player.
            if (victim == null) return null;

            var lastHit = BountySystem.Instance.ResolveLastHit(victim.GetPlayerID());
            if (lastHit == null) return null;

            foreach (var p in Player.GetAllPlayers())
            {
                if (p != null && p.GetPlayerName() == lastHit.AttackerName)
                    return p;
            }
            return null;
        }

        /// <summary>
        /// Runs after other postfixes, once the game has applied the hit, so GetHealth reflects the
        /// damage taken.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Character __instance, HitData hit)
        {
            if (__instance is not Player victim)
                return;

            long victimId = victim.GetPlayerID();
            // No entry means Prefix did not see a player-versus-player hit: the feature was off,
            // the attacker was not a player, it was a self-hit, or it was a bleed tick.
            if (!PendingBountyAttackers.TryGetValue(victimId, out string attackerName))
                return;

            // Removed before any early return, so a stale name cannot carry over to a later hit.
            PendingBountyAttackers.Remove(victimId);

            if (string.IsNullOrWhiteSpace(attackerName))
                return;

            // godmode — skip
            if (victim.m_godMode)
                return;

            if (PendingPvpCombatHits.TryGetValue(victim.GetPlayerID(), out PendingPvpCombatHit pendingPvpHit))
            {
                PendingPvpCombatHits.Remove(victim.GetPlayerID());

                // Clamped at zero so a health gain during the hit does not count; e.g. 100 before
                // and 88 after gives 12, which flags both players.
                float healthLost = Mathf.Max(0f, pendingPvpHit.HealthBefore - victim.GetHealth());
                if (healthLost > 0f && pendingPvpHit.Attacker != null && pendingPvpHit.Attacker != victim && !victim.m_godMode)
                {
                    // The attacker gets a null opponent while the victim gets the attacker; both
                    // are also put into general combat.
                    PvpCombatHelper.ApplyPvpCombatStatus(pendingPvpHit.Attacker, null);
                    PvpCombatHelper.ApplyPvpCombatStatus(victim, pendingPvpHit.Attacker);
                    PlayerCombatHandler.EnterCombat(pendingPvpHit.Attacker);
                    PlayerCombatHandler.EnterCombat(victim);
                }
            }

            // Players with equal names are treated as a self-hit here, even though Prefix compared
            // the player objects themselves.
            if (attackerName == victim.GetPlayerName())
                return;

            Jotunn.Logger.LogInfo(
            $"[PvPOverhaul BOUNTY] PvP hit completed, scheduling death check: {attackerName} -> {victim.GetPlayerName()} health={victim.GetHealth()} dead={victim.IsDead()}");

            BountySystem.Instance.ScheduleDeathCheck(victim);
        }

        /// <summary>
        /// Builds one cap from the hit's classification and scales all damage types to fit it, then
        /// applies the multiplicative reductions. The burst tracker records what is left after all
        /// of them, so the order of these steps matters.
        /// </summary>
        private static void NormalizePvpDamage(Player victim, Player attacker, HitData hit)
        {
            float targetMaxHp = victim.GetMaxHealth();
            if (targetMaxHp <= 0f)
                return;

            float beforeDamage = hit.GetTotalDamage();
            if (beforeDamage <= 0f)
                return;

            bool isDotTick = IsLikelyDotTick(hit);
            bool isMagicBurstFragment = IsLikelyMagicBurstFragment(hit);
            bool isMagicSecondary = hit.m_skill == Skills.SkillType.ElementalMagic
                                    && IsLikelyMagicSecondary(hit);
            // The weapon multiplier scales the direct-hit cap, not the damage itself; e.g. max HP
            // 200, cap percent 0.25 and a sword multiplier of 1.2 give a cap of 200 × 0.3 = 60.
            float directHitCapPercent =
     PvPOverhaul.PvpMaxDirectHitPercentHp.Value
     * GetWeaponPvpMultiplier(attacker);

            // Damage-over-time ticks ignore the weapon multiplier and use their own percent.
            float capAmount = isDotTick
                ? targetMaxHp * PvPOverhaul.PvpMaxDotTickPercentHp.Value
                : targetMaxHp * directHitCapPercent;

            // The fragment and secondary caps can only tighten the cap, never loosen it.
            if (isMagicBurstFragment)
                capAmount = Mathf.Min(capAmount, targetMaxHp * PvPOverhaul.PvpMaxMagicMultiHitPercentHp.Value);

           if (isMagicSecondary)
                capAmount = Mathf.Min(capAmount, targetMaxHp * PvPOverhaul.PvpMaxMagicSecondaryPercentHp.Value);


            // The first fragment opens a window for the victim and attacker pair, and the window
            // restarts once more than burstWindow seconds (at least 0.05) have passed since it
            // opened; fragments inside one window share a single budget.
            if (isMagicBurstFragment)
            {
                string burstKey = $"{victim.GetPlayerID()}:{attacker.GetPlayerID()}";
                float burstWindow = Mathf.Max(0.05f, PvPOverhaul.PvpMagicBurstWindowSeconds.Value);
                float burstCapAmount = targetMaxHp * PvPOverhaul.PvpMaxMagicBurstPercentHp.Value;

                if (!MagicBurstWindows.TryGetValue(burstKey, out MagicBurstWindow burst) || Time.time - burst.StartTime > burstWindow)
                {
                    burst = new MagicBurstWindow { StartTime = Time.time, Damage = 0f };
                    MagicBurstWindows[burstKey] = burst;
                }

                // E.g. max HP 200 and burst percent 0.4 give a budget of 80; with 70 already
                // recorded, a 25-damage fragment is capped to 10, and once the recorded total
                // reaches 80 later fragments are zeroed.
                float remainingBurstDamage = burstCapAmount - burst.Damage;
                if (remainingBurstDamage <= 0f)
                {
                    ZeroDamage(hit);
                    return;
                }

                capAmount = Mathf.Min(capAmount, remainingBurstDamage);
            }

            // Covers config percents of zero or below, which would otherwise make a zero or
            // negative scale.
            if (capAmount <= 0f)
            {
                ZeroDamage(hit);
                return;
            }
            // Proportional scaling keeps the mix of damage types; e.g. 150 damage against a cap of
            // 60 scales every type by 0.4.
            if (beforeDamage > capAmount)
            {
                float scale = capAmount / beforeDamage;
                ScaleDamage(hit, scale);
            }
            // These reductions come after the cap, so the final damage can end below the cap,
            // while the cap itself is measured against the pre-reduction total.
            ApplyElementalPvpMultipliers(hit);
            ApplyTherzieSpecialNerfs(victim, attacker, hit);
            ApplyPvPResilience(victim, hit);
            ApplyShieldEquippedPvpReduction(victim, hit);


            // The budget counts damage after every reduction, so stronger reductions let more
            // fragments fit into one window.
            if (isMagicBurstFragment)
            {
                string burstKey = $"{victim.GetPlayerID()}:{attacker.GetPlayerID()}";
                if (MagicBurstWindows.TryGetValue(burstKey, out MagicBurstWindow burst))
                    burst.Damage += hit.GetTotalDamage();
            }
        }

        /// <summary>
        /// Applies only when PvpShieldStateSyncPatch reports a shield; the configured fraction is
        /// clamped to 0..1, so 0.2 scales the damage by 0.8.
        /// </summary>
        private static void ApplyShieldEquippedPvpReduction(Player victim, HitData hit)
        {
            if (victim == null || hit == null)
                return;

            if (!PvpShieldStateSyncPatch.HasShield(victim))
                return;

            float reduction = Mathf.Clamp01(PvPOverhaul.PvpShieldEquippedDamageReduction.Value);
            if (reduction <= 0f)
                return;

            hit.m_damage.Modify(1f - reduction);
        }

        /// <summary>
        /// Checks the left hand, then the current blocker, then every equipped inventory item, and
        /// returns the first that IsShield accepts; null when none match or there is no inventory.
        /// </summary>
        private static ItemDrop.ItemData GetEquippedShield(Player player)
        {
            if (player == null)
                return null;

            var leftItem = player.GetLeftItem();
            if (IsShield(leftItem))
                return leftItem;

            var currentBlocker = player.GetCurrentBlocker();
            if (IsShield(currentBlocker))
                return currentBlocker;

            var inventory = player.GetInventory();
            if (inventory == null)
                return null;

            foreach (var item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null)
                    continue;

                if (!item.m_equipped)
                    continue;

                if (IsShield(item))
                    return item;
            }

            return null;
        }

        /// <summary>
        /// Accepts the Shield item type, or failing that any item whose prefab or display name
        /// contains one of the listed words, ignoring case; a missing prefab or name counts as
        /// empty text.
        /// </summary>
        private static bool IsShield(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return false;

            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                return true;

            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            string itemName = item.m_shared.m_name ?? "";

            return prefabName.IndexOf("shield", StringComparison.OrdinalIgnoreCase) >= 0
                   || itemName.IndexOf("shield", StringComparison.OrdinalIgnoreCase) >= 0
                   || itemName.IndexOf("bouclier", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Real damage:
        // replace all damage types by a single raw damage of the same total.
        private static void ConvertPvpDamageToTrueDamage(HitData hit)
        {
            // A zero or negative total leaves the hit as it is; otherwise the hit carries only the
            // untyped m_damage field, holding the old total.
            if (hit == null) return;

            float total = hit.GetTotalDamage();
            if (total <= 0f) return;

            hit.m_damage = new HitData.DamageTypes
            {
                m_damage = total
            };
        }


        /// <summary>
        /// Only lightning is scaled; every other damage type passes through unchanged.
        /// </summary>
        private static void ApplyElementalPvpMultipliers(HitData hit)
        {
            if (hit == null)
                return;

            hit.m_damage.m_lightning *= PvPOverhaul.PvpLightningDamageMultiplier.Value;
        }

        /// <summary>
        /// A bleed tick takes the bleed factor and skips the dual-weapon check; any other hit from
        /// a weapon whose name contains "Dual" takes the dual-weapon factor.
        /// </summary>
        private static void ApplyTherzieSpecialNerfs(Player victim, Player attacker, HitData hit)
        {
            if (hit == null)
                return;

            if (IsTherzieBleedTick(victim, hit))
            {
                ScaleDamage(hit, PvPOverhaul.TherzieBleedNerf.Value);
                return;
            }

            if (IsTherzieDualWeapon(attacker))
            {
                ScaleDamage(hit, PvPOverhaul.TherzieDualWeapNerf.Value);
            }
        }

        /// <summary>
        /// The prefab name and the display name are joined with a space and searched ignoring case,
        /// so a match in either one counts.
        /// </summary>
        private static bool IsTherzieDualWeapon(Player attacker)
        {
            if (attacker == null)
                return false;

            ItemDrop.ItemData weapon = attacker.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null)
                return false;

            string itemText = "";
            if (weapon.m_dropPrefab != null)
                itemText += weapon.m_dropPrefab.name + " ";

            itemText += weapon.m_shared.m_name;

            return itemText.IndexOf("Dual", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A bleed tick is a hit with no attacker and positive damage on a victim that carries a
        /// matching status effect; one matching effect is enough.
        /// </summary>
        private static bool IsTherzieBleedTick(Player victim, HitData hit)
        {
            if (victim == null || hit == null)
                return false;

            // Les vrais bleeds Warfare viennent généralement sans attacker.
            if (hit.GetAttacker() != null)
                return false;

            // Bleed réel = dégâts présents.
            if (hit.GetTotalDamage() <= 0f)
                return false;

            SEMan sem = victim.GetSEMan();
            if (sem == null)
                return false;

            // On parcourt les status effects du joueur.
            // On cherche un SE Warfare / WarfareFireAndIce actif.
            foreach (StatusEffect se in sem.GetStatusEffects())
            {
                if (se == null)
                    continue;

                string seName = se.name ?? "";
                string displayName = se.m_name ?? "";
                string typeName = se.GetType().FullName ?? "";

                // SE_Warfare / SE_WarfareFireAndIce exact-ish.
                if (seName.StartsWith("SE_Warfare", StringComparison.OrdinalIgnoreCase))
                    return true;

                if (seName.StartsWith("SE_WarfareFireAndIce", StringComparison.OrdinalIgnoreCase))
                    return true;

                // Type class, pratique si le SEMan expose bien le bon type
                if (typeName.IndexOf("SE_Warfare", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                if (typeName.IndexOf("SE_WarfareFireAndIce", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                // Fallback sur effet de statut bleed/bleeding.
                if (seName.IndexOf("Warfare_Bleeding", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                if (displayName.IndexOf("Bleeding", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Callers pass a non-null attacker, since it is dereferenced directly. The per-skill
        /// multiplier (1 for unlisted skills or no weapon) is stacked with the melee-secondary and
        /// two-handed factors; e.g. 1.1 × 0.8 × 1.2 ≈ 1.056.
        /// </summary>
        private static float GetWeaponPvpMultiplier(Player attacker)
        {
            ItemDrop.ItemData weapon = attacker.GetCurrentWeapon();

            if (weapon == null || weapon.m_shared == null)
                return 1f;

            float baseMultiplier;

            switch (weapon.m_shared.m_skillType)
            {
                case Skills.SkillType.Swords:
                    baseMultiplier = PvPOverhaul.PvpSwordDamageMultiplier.Value;
                    break;

                case Skills.SkillType.Axes:
                    baseMultiplier = PvPOverhaul.PvpAxeDamageMultiplier.Value;
                    break;

                case Skills.SkillType.Clubs:
                    baseMultiplier = PvPOverhaul.PvpClubDamageMultiplier.Value;
                    break;

                case Skills.SkillType.Knives:
                    baseMultiplier = PvPOverhaul.PvpKnifeDamageMultiplier.Value;
                    break;

                case Skills.SkillType.Spears:
                    baseMultiplier = PvPOverhaul.PvpSpearDamageMultiplier.Value;
                    break;

                case Skills.SkillType.Polearms:
                    baseMultiplier = PvPOverhaul.PvpPolearmDamageMultiplier.Value;
                    break;

                case Skills.SkillType.Unarmed:
                    baseMultiplier = PvPOverhaul.PvpUnarmedDamageMultiplier.Value;
                    break;

                case Skills.SkillType.Bows:
                    baseMultiplier = PvPOverhaul.PvpBowDamageMultiplier.Value;
                    break;

                case Skills.SkillType.Crossbows:
                    baseMultiplier = PvPOverhaul.PvpCrossbowDamageMultiplier.Value;
                    break;

                default:
                    baseMultiplier = 1f;
                    break;
            }

            if (IsMeleeSkill(weapon.m_shared.m_skillType) && IsSecondaryAttack(attacker, weapon))
                baseMultiplier *= PvPOverhaul.PvpMeleeSecondaryDamageMultiplier.Value;

            if (IsTwoHandedMeleeWeapon(weapon))
                baseMultiplier *= PvPOverhaul.PvpTwoHandedDamageMultiplier.Value;

            return baseMultiplier;
        }

        private static bool IsMeleeSkill(Skills.SkillType skill)
        {
            return skill == Skills.SkillType.Swords ||
                   skill == Skills.SkillType.Axes ||
                   skill == Skills.SkillType.Clubs ||
                   skill == Skills.SkillType.Knives ||
                   skill == Skills.SkillType.Spears ||
                   skill == Skills.SkillType.Polearms ||
                   skill == Skills.SkillType.Unarmed;
        }

        /// <summary>
        /// Requires both a melee skill and a two-handed item type, so ranged and magic weapons
        /// never count, even when two-handed.
        /// </summary>
        private static bool IsTwoHandedMeleeWeapon(ItemDrop.ItemData weapon)
        {
            if (weapon == null || weapon.m_shared == null)
                return false;

            if (!IsMeleeSkill(weapon.m_shared.m_skillType))
                return false;

            return weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                   weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        /// <summary>
        /// When the current attack is not the same object as the weapon's secondary attack, it
        /// counts as a match if the animation and chain levels are equal and the damage multipliers
        /// differ by less than 0.01.
        /// </summary>
        private static bool IsSecondaryAttack(Player attacker, ItemDrop.ItemData weapon)
        {
            if (attacker == null || weapon?.m_shared == null)
                return false;

            Attack currentAttack = attacker.m_currentAttack;
            Attack secondaryAttack = weapon.m_shared.m_secondaryAttack;

            if (currentAttack == null || secondaryAttack == null)
                return false;

            if (currentAttack == secondaryAttack)
                return true;

            return currentAttack.m_attackAnimation == secondaryAttack.m_attackAnimation
                   && currentAttack.m_attackChainLevels == secondaryAttack.m_attackChainLevels
                   && Math.Abs(currentAttack.m_damageMultiplier - secondaryAttack.m_damageMultiplier) < 0.01f;
        }

        // Check if staff burst
        private static bool IsLikelyMagicBurstFragment(HitData hit)
        {
            // A fragment is an elemental or blood magic hit with a total above 0 and at most 100,
            // and no more than three nonzero damage types; e.g. 30 fire plus 10 pierce counts, a
            // 120-damage hit does not.
            if (hit == null)
                return false;

            float total = hit.GetTotalDamage();
            if (total <= 0f || total > 100f)
                return false;

            bool isMagicSource =
                hit.m_skill == Skills.SkillType.ElementalMagic ||
                hit.m_skill == Skills.SkillType.BloodMagic;

            if (!isMagicSource)
                return false;

            int activeTypes = 0;
            if (hit.m_damage.m_damage > 0f) activeTypes++;
            if (hit.m_damage.m_blunt > 0f) activeTypes++;
            if (hit.m_damage.m_slash > 0f) activeTypes++;
            if (hit.m_damage.m_pierce > 0f) activeTypes++;
            if (hit.m_damage.m_chop > 0f) activeTypes++;
            if (hit.m_damage.m_pickaxe > 0f) activeTypes++;
            if (hit.m_damage.m_fire > 0f) activeTypes++;
            if (hit.m_damage.m_frost > 0f) activeTypes++;
            if (hit.m_damage.m_lightning > 0f) activeTypes++;
            if (hit.m_damage.m_poison > 0f) activeTypes++;
            if (hit.m_damage.m_spirit > 0f) activeTypes++;

            return activeTypes <= 3;
        }

        // skill == ElementalMagic && secondary
        private static bool IsLikelyMagicSecondary(HitData hit)
        {
            // Any single element of 50 or more, or a total of 100 or more, marks the hit; e.g. 40
            // fire plus 70 blunt counts through its total of 110.
            if (hit.m_skill != Skills.SkillType.ElementalMagic) return false;
            float total = hit.GetTotalDamage();
            if (total <= 0f) return false;

            // staff secondaries have very high element / total ratio
            bool elementDominant =
                (hit.m_damage.m_fire >= 50f) ||
                (hit.m_damage.m_frost >= 50f) ||
                (hit.m_damage.m_lightning >= 50f) ||
                (hit.m_damage.m_poison >= 50f) ||
                (hit.m_damage.m_spirit >= 50f) ||
                (total >= 100);

            return elementDominant;
        }

        /// <summary>
        /// Only true when the hit has fire, poison or spirit damage and nothing else; e.g. 5 fire
        /// alone is a tick, but 5 fire plus 1 slash is not. The hit must be non-null.
        /// </summary>
        private static bool IsLikelyDotTick(HitData hit)
        {
            // DoT elementals : fire, poisonous, spiritual
            bool hasElementDamage =
                (hit.m_damage.m_fire > 0f) ||
                (hit.m_damage.m_poison > 0f) ||
                (hit.m_damage.m_spirit > 0f);

            if (!hasElementDamage)
                return false;

            // physical + frost/lightning
            bool hasPrimaryDamage =
                (hit.m_damage.m_damage > 0f) ||
                (hit.m_damage.m_blunt > 0f) ||
                (hit.m_damage.m_slash > 0f) ||
                (hit.m_damage.m_pierce > 0f) ||
                (hit.m_damage.m_chop > 0f) ||
                (hit.m_damage.m_pickaxe > 0f) ||
                (hit.m_damage.m_frost > 0f) ||
                (hit.m_damage.m_lightning > 0f);

            return !hasPrimaryDamage;
        }

        // -------------------------------------------------------------------------
        // DAMAGE MANIPULATION
        // -------------------------------------------------------------------------
        private static void ScaleDamage(HitData hit, float scale)
        {
            // Every one of the eleven typed fields gets the same factor, so the total scales by
            // that factor and the mix of types is kept; a scale of 0 empties the hit.
            hit.m_damage.m_damage *= scale;
            hit.m_damage.m_blunt *= scale;
            hit.m_damage.m_slash *= scale;
            hit.m_damage.m_pierce *= scale;
            hit.m_damage.m_chop *= scale;
            hit.m_damage.m_pickaxe *= scale;
            hit.m_damage.m_fire *= scale;
            hit.m_damage.m_frost *= scale;
            hit.m_damage.m_lightning *= scale;
            hit.m_damage.m_poison *= scale;
            hit.m_damage.m_spirit *= scale;
        }
        /// <summary>
        /// Same as ScaleDamage, but works on a standalone DamageTypes passed by ref, so the
        /// caller's variable is the one changed.
        /// </summary>
        private static void ScaleDamageTypes(ref HitData.DamageTypes damage, float scale)
        {
            damage.m_damage *= scale;
            damage.m_blunt *= scale;
            damage.m_slash *= scale;
            damage.m_pierce *= scale;
            damage.m_chop *= scale;
            damage.m_pickaxe *= scale;
            damage.m_fire *= scale;
            damage.m_frost *= scale;
            damage.m_lightning *= scale;
            damage.m_poison *= scale;
            damage.m_spirit *= scale;
        }
        private static void ZeroDamage(HitData hit)
        {
            hit.m_damage = new HitData.DamageTypes();
        }

        /// <summary>
        /// Logs before the early return, so hits on victims with zero rating are logged too.
        /// </summary>
        private static void ApplyPvPResilience(Player victim, HitData hit)
        {
            if (victim == null || hit == null)
                return;

            float before = hit.GetTotalDamage();

            float resilience = PvpResilienceAPI.GetResilience(victim);

            Jotunn.Logger.LogInfo(
                $"[PvPOverhaul Resilience] victim={victim.GetPlayerName()} rating={resilience} before={before}");

            if (resilience <= 0f)
                return;

            
            // Rating divided by the rating per percent, divided by 100; e.g. rating 150 at 10 per
            // percent gives 0.15, so damage is multiplied by 0.85.
            float reduction =
                resilience /
                PvPOverhaul.ResilienceRatingPerPercent.Value / 100f;

            // With a rating per percent of 0 the division gives positive infinity, which the clamp
            // turns into the maximum reduction.
            reduction = Mathf.Clamp(
                reduction,
                0f,
                PvPOverhaul.MaxResilienceReduction.Value);

            if (reduction <= 0f)
                return;

            hit.m_damage.Modify(1f - reduction);

            Jotunn.Logger.LogInfo(
                $"[PvPOverhaul Resilience] reduction={reduction:P1} after={hit.GetTotalDamage()}");
        }
    }
}
