/*
 * Groups Harmony patches that change how players behave while in PvP combat, each gated by its own
 * config flag. They block healing and break personal shields on a hit from another player. They
 * top up blocked hits from the record in PvPDamagePatch.PendingLeaks and stop player-owned area
 * damage from hitting other players. Speed, jump velocity and stamina costs are limited while
 * PvpCombatHelper.IsInPvpCombat reports combat, a state PvPDamagePatch's postfix sets on both
 * players after a damaging hit.
 */
using HarmonyLib;
using UnityEngine;

namespace PvpOverhaul
{
    [HarmonyPatch(typeof(Character), nameof(Character.Heal), new[] { typeof(float), typeof(bool) })]
    internal static class PvpCombatNoHealingPatch
    {
        // Returning false skips the game's Heal for a player in PvP combat, whatever the amount or
        // source.
        private static bool Prefix(Character __instance, ref float hp)
        {
            if (!PvPOverhaul.DisableHealthRegenInPvpBattle.Value) return true;
            if (__instance is not Player player) return true;
            if (!PvpCombatHelper.IsInPvpCombat(player)) return true;
            hp = 0f;
            return false;
        }
    }

    [HarmonyPatch(typeof(SE_Shield), "OnDamaged")]
    internal static class PvPShieldBreakOnDamagedPatch
    {
        private static bool Prefix(SE_Shield __instance, HitData hit, Character attacker)
        {
            if (!PvPOverhaul.BreakShieldOnPvpHit.Value) return true;
            if (__instance?.m_character is not Player victim) return true;
            if (hit == null || hit.GetTotalDamage() <= 0f) return true;

            // The attacker argument is used when given, with the hit's own attacker as the
            // fallback; only a different player breaks the shield.
            Character hitAttacker = attacker != null ? attacker : hit.GetAttacker();
            if (hitAttacker is not Player) return true;
            if (hitAttacker == victim) return true;

            // The absorb values are zeroed before the effect is removed, and the original
            // OnDamaged is skipped.
            __instance.m_absorbDamage = 0f;
            __instance.m_absorbDamagePerSkillLevel = 0f;
            victim.GetSEMan()?.RemoveStatusEffect(__instance.NameHash(), true);
            BountySystem.Instance.MarkIgnoredDeath(victim);

            // When configured, the breaking hit deals no damage at all.
            if (PvPOverhaul.ShieldBreakConsumesHit.Value)
                hit.m_damage = new HitData.DamageTypes();

            return false;
        }
    }

    /// <summary>
    /// A second postfix on Character.Damage that turns a successful block into partial damage,
    /// using the record that PvPDamagePatch.Prefix left.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class PvPBlockLeakPatch
    {
        /// <summary>
        /// Set around the extra Damage call below, so that call's own postfix run returns at once
        /// instead of recursing.
        /// </summary>
        private static bool _applyingLeak;

        private static void Postfix(Character __instance, HitData hit)
        {
            if (_applyingLeak) return;

            if (__instance is not Player victim)
                return;

            long victimId = victim.GetPlayerID();
            if (!PvPDamagePatch.PendingLeaks.TryGetValue(victimId, out PvPDamagePatch.PendingBlockLeak leak))
                return;

            // Removed before the checks, so each record is used at most once.
            PvPDamagePatch.PendingLeaks.Remove(victimId);

            // Records older than one second are discarded without any leak.
            if (Time.time - leak.Time > 1f)
                return;

            // Skip parry case
            Character attacker = hit?.GetAttacker();
            // A staggering attacker is treated as a parry, and no leak is added.
            if (attacker != null && attacker.IsStaggering())
                return;

            // Compute how much HP the victim lost upstream.
            float healthBeforeFinal = victim.GetHealth();
            float totalLost = Mathf.Max(0f, leak.HealthBefore - healthBeforeFinal);

            // Block succeeded: victim lost less than 80% of the post-block damage.
            if (totalLost >= leak.ExpectedDamage * 0.8f)
                return;

            // E.g. expected 50 and percent 0.3: a loss of 40 or more (the 80% line) counts as
            // unblocked; a loss of 5 gives a leak target of 15, so 10 more is dealt.
            float expectedLeakDamage = leak.ExpectedDamage * leak.BlockLeakPercent;

            // Already lost at least the expected leak — no extra leak needed.
            if (totalLost >= expectedLeakDamage)
                return;

            float missingLeak = expectedLeakDamage - totalLost;

            if (missingLeak <= 0f)
                return;

            // The leak is untyped, unblockable and undodgeable, and has no attacker set, so
            // PvPDamagePatch.Prefix does not record it as a player hit.
            var leakHit = new HitData
            {
                m_damage = new HitData.DamageTypes
                {
                    m_damage = missingLeak
                },
                m_point = victim.GetCenterPoint(),
                m_dir = Vector3.zero,
                m_blockable = false,
                m_dodgeable = false,
                m_skill = hit.m_skill,
                m_hitType = hit.m_hitType
            };

            _applyingLeak = true;
            victim.Damage(leakHit);
            _applyingLeak = false;
        }
    }

    [HarmonyPatch(typeof(Aoe), "OnHit")]
    internal static class DisablePvpAoePatch
    {
        /// <summary>
        /// Skips the area hit on this collider only when a player owner's positive-damage area
        /// touches another player; hits on creatures or on the owner, and areas with zero damage,
        /// proceed.
        /// </summary>
        private static bool Prefix(Aoe __instance, Collider collider)
        {
            if (!PvPOverhaul.DisablePvpAoeSplash.Value)
                return true;

            if (__instance == null || collider == null)
                return true;

            // Garde dégâts positifs — soin/buffs passent
            if (__instance.m_damage.GetTotalDamage() <= 0f)
                return true;

            Player targetPlayer = collider.GetComponentInParent<Player>();
            if (targetPlayer == null)
                return true;

            Player attackerPlayer = __instance.m_owner as Player;
            if (attackerPlayer == null)
                return true;

            if (attackerPlayer == targetPlayer)
                return true;

            // PvP eclair/staff/etc → bloqué
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
    internal static class PvpCombatVelocityClampPatch
    {
        /// <summary>
        /// Acts only on the local player; horizontal speed is capped at run speed times the factor,
        /// and vertical velocity is kept; e.g. run speed 7 and factor 0.8 give a cap of 5.6.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            if (!PvpCombatHelper.IsInPvpCombat(__instance)) return;
            if (__instance.m_body == null) return;

            Vector3 v = __instance.m_body.linearVelocity;
            Vector3 horizontalVelocity = new Vector3(v.x, 0f, v.z);
            float maxRunSpeed = __instance.m_runSpeed * PvPOverhaul.PvpCombatMaxRunSpeedFactor.Value;

            if (horizontalVelocity.magnitude <= maxRunSpeed) return;

            horizontalVelocity = horizontalVelocity.normalized * maxRunSpeed;
            v.x = horizontalVelocity.x;
            v.z = horizontalVelocity.z;
            __instance.m_body.linearVelocity = v;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetJogSpeedFactor))]
    internal static class PvpCombatJogSpeedClampPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            if (!PvpCombatHelper.IsInPvpCombat(__instance)) return;
                // The min only lowers the factor; a game value already below the config is kept.
                __result = Mathf.Min(__result, PvPOverhaul.PvpCombatMaxJogSpeedFactor.Value);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetRunSpeedFactor))]
    internal static class PvpCombatRunSpeedClampPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            if (!PvpCombatHelper.IsInPvpCombat(__instance)) return;
            __result = Mathf.Min(__result, PvPOverhaul.PvpCombatMaxRunSpeedFactor.Value);
        }
    }

    [HarmonyPatch]
    internal static class PvpCombatJumpForceClampPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            // Looked up by reflection with both public and non-public flags, so Jump is found
            // whatever its access level.
            return typeof(Character).GetMethod("Jump",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic);
        }

        private static void Postfix(Character __instance)
        {
            if (__instance is not Player player) return;
            if (!PvpCombatHelper.IsInPvpCombat(player)) return;
            if (player.m_body == null) return;

            Vector3 velocity = player.m_body.linearVelocity;
            // Only upward velocity above the configured value is cut; downward and horizontal
            // velocity are left as they are.
            if (velocity.y > PvPOverhaul.PvpCombatMaxJumpForce.Value)
            {
                velocity.y = PvPOverhaul.PvpCombatMaxJumpForce.Value;
                player.m_body.linearVelocity = velocity;
            }
        }
    }

    // In PvP combat, every stamina use costs a percent of max stamina.
    // Rewrites the stamina argument on Character.UseStamina for every call but the per-frame drains of running and swimming.
    [HarmonyPatch(typeof(Character), nameof(Character.UseStamina))]
    internal static class PvpPercentStaminaCostPatch
    {
        private static void Prefix(Character __instance, ref float stamina)
        {
            if (__instance is not Player attacker) return;
            if (!PvpCombatHelper.IsInPvpCombat(attacker)) return;
            if (attacker.IsRunning() || attacker.IsSwimming()) return;

            float maxStamina = attacker.GetMaxStamina();
            if (maxStamina <= 0f) return;

            // Percent config is expressed 0..1.
            float percent = PvPOverhaul.PvpGenericStaminaPercent.Value;
            percent = Mathf.Clamp01(percent);
            // Every remaining cost becomes the same amount, whatever the original, including a
            // cost of zero; e.g. max stamina 150 and percent 0.1 give 15.
            stamina = maxStamina * percent;
        }
    }
}
