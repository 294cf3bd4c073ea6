/*
 * Measures how much health a hit takes under the PvP damage rules, through World.Lost.
 * Player-on-player hits are capped to a share of the victim's health, and that share depends on
 * the weapon class and the attack. Damage-over-time ticks, elemental magic, lightning and bursts
 * of magic fragments have caps of their own. Bleed ticks are quartered, armor is ignored, blocking
 * leaks part of the cap and shields break without damage. Mob hits and a disabled patch leave
 * damage untouched, which gives the baseline each cap is compared with. Spawned players start at
 * 100 health, so each cap reads as a percentage of it.
 */
using UnityEngine;
using Xunit;
using static PvpOverhaul.Tests.World;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

namespace PvpOverhaul.Tests
{
    [Collection("World")]
    public class DamageTests
    {
        [Fact]
        public void SwordHitOnPlayer_IsCappedToTenPercentOfMaxHp()
        {
            Player attacker = Armed("DmgSwordA");
            Player victim = Spawn("DmgSwordV");

            // The 50 slash hit would take 50; the cap of 10% of 100 health leaves 10.
            Assert.Equal(10f, Lost(victim, Hit(attacker)), 3);
        }

        [Theory]
        [InlineData("AxeBattle", SkillType.Axes, ItemType.TwoHandedWeapon, false, 12.5f)]
        [InlineData("KnifeFlint", SkillType.Knives, ItemType.OneHandedWeapon, false, 7.2f)]
        [InlineData("SwordIron", SkillType.Swords, ItemType.OneHandedWeapon, true, 15f)]
        [InlineData("SwordDualIron", SkillType.Swords, ItemType.OneHandedWeapon, false, 5f)]
        public void WeaponClass_SetsTheCap(string weapon, SkillType skill, ItemType type, bool secondary, float expected)
        {
            // The names carry the weapon and the flag so each case spawns its own players.
            Player attacker = Armed("DmgClassA" + weapon + secondary, weapon, skill, type);
            Player victim = Spawn("DmgClassV" + weapon + secondary);
            // The test marks an attack as secondary by giving the current attack the same
            // animation name as the weapon's secondary attack.
            attacker.GetCurrentWeapon().m_shared.m_secondaryAttack = new Attack { m_attackAnimation = "secondary" };
            attacker.m_currentAttack = new Attack { m_attackAnimation = secondary ? "secondary" : "primary" };

            // With 200 slash each case reaches its cap: 12.5 for the battle axe, 7.2 for the
            // knife, 15 for a sword's secondary and 5 for the dual sword.
            Assert.Equal(expected, Lost(victim, Hit(attacker, 200f)), 3);
        }

        [Fact]
        public void DotTicks_MagicAndLightning_HaveTheirOwnCaps()
        {
            Player attacker = Spawn("DmgElemA");
            Player victim = Spawn("DmgElemV");

            var tick = new HitData();
            tick.m_damage.m_fire = 20f;
            // A fire tick of 20 from an unarmed player takes only 1.5.
            tick.SetAttacker(attacker);
            Assert.Equal(1.5f, Lost(victim, tick), 3);

            // Elemental magic frost of 150 is held to 2.
            var secondary = new HitData { m_skill = SkillType.ElementalMagic };
            secondary.m_damage.m_frost = 150f;
            secondary.SetAttacker(attacker);
            Assert.Equal(2f, Lost(victim, secondary), 3);

            var lightning = new HitData();
            lightning.m_damage.m_slash = 40f;
            lightning.m_damage.m_lightning = 40f;
            lightning.SetAttacker(attacker);
            // The expected 5 is written as two shares, 4 and 1, of the mixed slash and lightning
            // hit.
            Assert.Equal(4f + 1f, Lost(victim, lightning), 3);
        }

        [Fact]
        public void MagicFragments_AreCappedPerHitAndPerBurst_UntilTheWindowEnds()
        {
            Player attacker = Spawn("DmgBurstA");
            Player victim = Spawn("DmgBurstV");
            float Fragment()
            {
                var hit = new HitData { m_skill = SkillType.ElementalMagic };
                hit.m_damage.m_frost = 10f;
                hit.SetAttacker(attacker);
                return Lost(victim, hit);
            }

            float burst = 0f;
            // Seven 10-frost fragments at up to 1.5 each could take 10.5, but the burst as a whole
            // stops at 8.
            for (int i = 0; i < 7; i++)
            {
                float lost = Fragment();
                Assert.True(lost <= 1.5f + 1e-4f);
                burst += lost;
            }
            Assert.Equal(8f, burst, 3);

            // After 0.3 s the burst window has closed and a fragment takes its full 1.5 again.
            Steps(0.3f);
            Assert.Equal(1.5f, Fragment(), 3);
        }

        [Fact]
        public void BleedTickWithoutAttacker_IsQuartered()
        {
            Player victim = Spawn("DmgBleedV");
            var bleed = ScriptableObject.CreateInstance<StatusEffect>();
            // The bleed effect is matched by this name; a tick of 8 generic damage with no
            // attacker loses a quarter, 2.
            bleed.name = "SE_Warfare_Bleeding";
            victim.GetSEMan().AddStatusEffect(bleed);

            var tick = new HitData();
            tick.m_damage.m_damage = 8f;
            Assert.Equal(2f, Lost(victim, tick), 3);
        }

        [Fact]
        public void Armor_CountsAgainstMobsOnly()
        {
            Player attacker = Armed("DmgArmorA");
            Player victim = Spawn("DmgArmorV");
            victim.m_bodyArmor = 30f;

            // Armor of 30 leaves the capped PvP hit at 10 but cuts a mob's 50 slash to 20.
            Assert.Equal(10f, Lost(victim, Hit(attacker)), 3);
            Assert.Equal(20f, Lost(victim, Hit(Mob("DmgArmorBoar"))), 3);
        }

        [Fact]
        public void MobHits_AndDisabledPatch_LeaveDamageAsItIs()
        {
            Player attacker = Armed("DmgOffA");
            Player victim = Spawn("DmgOffV");
            // A mob's 40 slash lands in full.
            Assert.Equal(40f, Lost(victim, Hit(Mob("DmgOffBoar"), 40f)), 3);

            // The setting is shared by all tests, so the finally block turns it back on even if
            // the assertion fails.
            var enabled = Setting<bool>("PvP Damage", "EnablePvpDamagePatch");
            enabled.Value = false;
            try
            {
                // With the patch off, a PvP hit takes its full 50.
                Assert.Equal(50f, Lost(victim, Hit(attacker)), 3);
            }
            finally
            {
                enabled.Value = true;
            }
        }

        [Fact]
        public void BlockedHit_LeaksAShare_UnlessTheAttackerIsStaggered()
        {
            Player sword = Armed("DmgBlockSword");
            Player axe = Armed("DmgBlockAxe", "AxeBattle", SkillType.Axes, ItemType.TwoHandedWeapon);
            Player victim = Spawn("DmgBlockV");
            victim.EquipItem(Item("ShieldWood", ItemType.Shield));
            victim.m_blocking = true;

            // A blocked sword hit leaks 2.5, a quarter of its cap of 10; the battle axe leaks
            // three quarters of its 12.5, which is 9.375.
            Assert.Equal(2.5f, Lost(victim, Hit(sword)), 3);
            Assert.Equal(12.5f * 0.75f, Lost(victim, Hit(axe)), 3);
            // A staggered attacker's blocked hit leaks nothing.
            sword.m_staggering = true;
            Assert.Equal(0f, Lost(victim, Hit(sword)), 3);
        }

        [Fact]
        public void PvpHit_BreaksTheShieldForNothing_MobHitsAreAbsorbed()
        {
            Player attacker = Armed("DmgShieldA");
            Player victim = Spawn("DmgShieldV");
            int hash = Shield(victim);

            // A mob's 30 slash is absorbed and the shield stays.
            Assert.Equal(0f, Lost(victim, Hit(Mob("DmgShieldBoar"), 30f)), 3);
            Assert.True(victim.GetSEMan().HaveStatusEffect(hash));

            // A PvP hit removes the shield and deals nothing; the next one takes the usual 10.
            Assert.Equal(0f, Lost(victim, Hit(attacker)), 3);
            Assert.False(victim.GetSEMan().HaveStatusEffect(hash));
            Assert.Equal(10f, Lost(victim, Hit(attacker)), 3);
        }

        [Fact]
        public void PlayersDamagingAoe_SparesOtherPlayers()
        {
            Player owner = Spawn("DmgAoeOwner");
            Player other = Spawn("DmgAoeOther");
            Character boar = Mob("DmgAoeBoar");
            // The area effect is owned by a player and deals 1 fire.
            Aoe aoe = new GameObject("aoe").AddComponent<Aoe>();
            aoe.m_owner = owner;
            aoe.m_damage.m_fire = 1f;

            // OnHit refuses another player and leaves that player's health at 100, yet it hits its
            // own owner and the boar for 1 each.
            Assert.False(aoe.OnHit(other.gameObject.GetComponent<Collider>(), Vector3.zero));
            Assert.Equal(100f, other.GetHealth());
            Assert.True(aoe.OnHit(owner.gameObject.GetComponent<Collider>(), Vector3.zero));
            Assert.Equal(99f, owner.GetHealth(), 3);
            Assert.True(aoe.OnHit(boar.gameObject.GetComponent<Collider>(), Vector3.zero));
            Assert.Equal(99f, boar.GetHealth(), 3);

            // With no damage at all it does hit the other player, so only damaging area effects
            // spare players.
            aoe.m_damage = new HitData.DamageTypes();
            Assert.True(aoe.OnHit(other.gameObject.GetComponent<Collider>(), Vector3.zero));
        }

        [Fact]
        public void LocalPlayersShield_IsSynced_AndLowersPvpDamage()
        {
            Player attacker = Armed("DmgEquipA");
            Player victim = Spawn("DmgEquipV");
            victim.EquipItem(Item("ShieldWood", ItemType.Shield));
            // An equipped shield does not lower the hit until it is synced, so the hit still takes
            // 10.
            Assert.Equal(10f, Lost(victim, Hit(attacker)), 3);

            // After a second of frames with the victim as the local player, the shield is synced
            // and the hit drops to 8.5.
            AsLocal(victim, () =>
            {
                Steps(1.1f);
            });

            Assert.Equal(8.5f, Lost(victim, Hit(attacker)), 3);
        }
    }
}
