/*
 * Checks skill loss on death. A death is protected if it is a PvP kill, if it comes soon after a
 * PvP hit or if it happens while the combat flag is set. Protected deaths keep the level, the
 * accumulator and the fortify data. Unprotected deaths cut a Swords level of 50 to 47.5 and clear
 * the accumulator, or they drop the level to the fortify level when one is set. God mode, or the
 * DisableSkillLossOnPvpDeath setting turned off, removes the protection.
 */
using FortifySkillsRedux;
using Xunit;
using static PvpOverhaul.Tests.World;

namespace PvpOverhaul.Tests
{
    [Collection("World")]
    public class SkillTests
    {
        private static Skills.Skill Swords(Player player) => player.m_skills.GetSkill(Skills.SkillType.Swords);

        /// <summary>
        /// Sets Swords to 50 with a 0.5 accumulator, the numbers each loss below is checked
        /// against.
        /// </summary>
        private static Player Skilled(string name)
        {
            Player player = Spawn(name);
            Swords(player).m_level = 50f;
            Swords(player).m_accumulator = 0.5f;
            return player;
        }

        // A PvP hit that costs no health: blocked, with the attacker staggered.
        private static void BlockedPvpHit(Player victim)
        {
            // The attacker's name comes from the victim's, so each call spawns its own player;
            // blocking is turned off afterwards so the later kill lands.
            Player attacker = Armed(victim.GetPlayerName() + "A");
            attacker.m_staggering = true;
            victim.EquipItem(Item("ShieldWood", ItemDrop.ItemData.ItemType.Shield));
            victim.m_blocking = true;
            victim.Damage(Hit(attacker));
            victim.m_blocking = false;
        }

        [Fact]
        public void PvpDeath_KeepsEverySkill()
        {
            Player victim = Skilled("SklPvp");
            Player killer = Armed("SklPvpK");
            victim.Damage(Hit(killer));
            // Raising the level after the first hit shows that the level at death, 51, is what is
            // kept, and a second of frames later it still holds.
            Swords(victim).m_level = 51f;
            Kill(killer, victim);

            Assert.Equal(51f, Swords(victim).m_level);
            Assert.Equal(0.5f, Swords(victim).m_accumulator);
            Steps(1f);
            Assert.Equal(51f, Swords(victim).m_level);
        }

        [Fact]
        public void DeathWithoutProtection_LowersSkills()
        {
            Player mobVictim = Skilled("SklMob");
            Kill(Mob("SklMobBoar"), mobVictim);
            // A mob kill takes 5% of 50, leaving 47.5, and clears the accumulator.
            Assert.Equal(47.5f, Swords(mobVictim).m_level);
            Assert.Equal(0f, Swords(mobVictim).m_accumulator);

            Player god = Skilled("SklGod");
            // God mode on the victim gives no protection, even against a player.
            god.m_godMode = true;
            Kill(Armed("SklGodK"), god);
            Assert.Equal(47.5f, Swords(god).m_level);

            Player stale = Skilled("SklStale");
            BlockedPvpHit(stale);
            // 31 s after a PvP hit, the protection has run out.
            Steps(31f);
            Kill(Mob("SklStaleBoar"), stale);
            Assert.Equal(47.5f, Swords(stale).m_level);

            // The finally block turns the shared setting back on for later tests.
            var enabled = Setting<bool>("PvP Death", "DisableSkillLossOnPvpDeath");
            enabled.Value = false;
            try
            {
                Player off = Skilled("SklOff");
                Kill(Armed("SklOffK"), off);
                Assert.Equal(47.5f, Swords(off).m_level);
            }
            finally
            {
                enabled.Value = true;
            }
        }

        [Fact]
        public void RecentPvpHitOrCombat_ProtectsAnyDeath()
        {
            Player recent = Skilled("SklRecent");
            BlockedPvpHit(recent);
            // 15 s after a PvP hit the protection still holds, even for a mob kill.
            Steps(15f);
            Kill(Mob("SklRecentBoar"), recent);
            Assert.Equal(50f, Swords(recent).m_level);

            Player fighting = Skilled("SklCombat");
            // Setting the combat flag on the ZDO alone is enough.
            fighting.m_nview.GetZDO().Set("VPT_PlayerInCombat", true);
            Kill(Mob("SklCombatBoar"), fighting);
            Assert.Equal(50f, Swords(fighting).m_level);
        }

        [Fact]
        public void FortifyLevels_AreKeptOnPvpDeath_AndAppliedOnOthers()
        {
            // The fortify entry for Swords sits in a static map, which the finally block clears.
            FortifySkillData.s_FortifySkills[Skills.SkillType.Swords] = new FortifySkillData { FortifyLevel = 40f, FortifyAccumulator = 0.2f };
            try
            {
                Player pvp = Skilled("SklFortPvp");
                Kill(Armed("SklFortK"), pvp);
                Steps(1f);
                Assert.Equal(50f, Swords(pvp).m_level);
                Assert.Equal(40f, FortifySkillData.s_FortifySkills[Skills.SkillType.Swords].FortifyLevel);
                Assert.Equal(0.2f, FortifySkillData.s_FortifySkills[Skills.SkillType.Swords].FortifyAccumulator);

                Player mob = Skilled("SklFortMob");
                // The mob death drops the level to the fortify level of 40 instead of 47.5.
                Kill(Mob("SklFortBoar"), mob);
                Assert.Equal(40f, Swords(mob).m_level);
            }
            finally
            {
                FortifySkillData.s_FortifySkills.Clear();
            }
        }
    }
}
