/*
 * Checks the combat state that a PvP hit starts and what that state restricts. A player damaging
 * another player calls EnterCombatRpc on both, and both get the ZDO combat flag and the SE_Combat
 * effect. While in combat, healing, jog and run factors, jump speed, plain stamina costs and
 * horizontal speed are held down. A mob hit leaves all of these as they are. Other tests probe
 * when the combat effect may be added at all: it is refused after a non-PvP action, after an
 * absorbed hit and after a hit from a group member. All tests share the one World server, so each
 * test spawns players under its own names.
 */
using UnityEngine;
using Xunit;
using static PvpOverhaul.Tests.World;

namespace PvpOverhaul.Tests
{
    [Collection("World")]
    public class CombatTests
    {
        /// <summary>
        /// Sets the Run skill to 100 so the jog and run factors compared below come from a fixed
        /// skill level.
        /// </summary>
        private static Player Runner(string name)
        {
            Player player = Spawn(name);
            player.m_skills.GetSkill(Skills.SkillType.Run).m_level = 100f;
            return player;
        }

        /// <summary>
        /// Runs one 0.1 s frame as the local player with the given velocity, so the movement code
        /// has a frame to act on it; the tests then read the velocity left after that frame.
        /// </summary>
        private static void Move(Player player, Vector3 velocity)
        {
            AsLocal(player, () =>
            {
                player.m_body.linearVelocity = velocity;
                FrameLoop.Step(0.1f);
            });
        }

        [Fact]
        public void PvpHit_PutsBothInCombat_WhichRestrictsHealingMovementAndStamina()
        {
            Player attacker = Armed("CmbA");
            Player victim = Runner("CmbV");
            int entered = 0;
            // Counting handlers on both views show that EnterCombatRpc is called once on each
            // side, 2 in all.
            attacker.m_nview.Register("EnterCombatRpc", _ => entered++);
            victim.m_nview.Register("EnterCombatRpc", _ => entered++);

            // The 50 slash hit is capped to 10, leaving the victim at 90 health.
            victim.Damage(Hit(attacker));

            Assert.Equal(2, entered);
            foreach (Player player in new[] { attacker, victim })
            {
                Assert.True(player.m_nview.GetZDO().GetBool("VPT_PlayerInCombat"));
                Assert.True(player.GetSEMan().HaveStatusEffect(CombatHash));
            }

            // Healing does nothing in combat: health stays at 90.
            victim.Heal(50f);
            Assert.Equal(90f, victim.GetHealth(), 3);
            // Both factors drop to 1.25, against 1.5 and 2 outside combat.
            Assert.Equal(1.25f, victim.GetJogSpeedFactor());
            Assert.Equal(1.25f, victim.GetRunSpeedFactor());
            // Jump speed is 8 here, instead of the 10 seen outside combat.
            victim.Jump();
            Assert.Equal(8f, victim.m_body.linearVelocity.y);
            // A plain use of 1 stamina costs 10 in combat, taking 100 down to 90.
            victim.UseStamina(1f);
            Assert.Equal(90f, victim.GetStamina(), 3);
            // The running and swimming uses of 0.2 each cost only their face value, 0.4 together,
            // leaving 89.6.
            victim.m_running = true;
            victim.UseStamina(0.2f);
            victim.m_running = false;
            victim.m_swimming = true;
            victim.UseStamina(0.2f);
            Assert.Equal(89.6f, victim.GetStamina(), 3);
            // A speed of 5 (3 by 4) is kept as it is.
            Move(victim, new Vector3(3f, 0f, 4f));
            Assert.Equal(5f, victim.m_body.linearVelocity.magnitude, 3);
            // A speed of 10 (6 by 8) is cut to 8.75; only the ground-plane part is checked.
            Move(victim, new Vector3(6f, 0f, 8f));
            Assert.Equal(8.75f, new Vector3(victim.m_body.linearVelocity.x, 0f, victim.m_body.linearVelocity.z).magnitude, 3);
        }

        [Fact]
        public void OutsideCombat_NothingIsRestricted()
        {
            Player player = Runner("CmbFree");
            // A mob hit of 20 leaves 80 health, so healing 10 gives 90 and nothing else is scaled.
            player.Damage(Hit(Mob("CmbFreeBoar"), 20f));

            player.Heal(10f);
            Assert.Equal(90f, player.GetHealth(), 3);
            Assert.Equal(1.5f, player.GetJogSpeedFactor());
            Assert.Equal(2f, player.GetRunSpeedFactor());
            player.Jump();
            Assert.Equal(10f, player.m_body.linearVelocity.y);
            player.UseStamina(1f);
            Assert.Equal(99f, player.GetStamina(), 3);
            Move(player, new Vector3(6f, 0f, 8f));
            Assert.Equal(10f, player.m_body.linearVelocity.magnitude, 3);
        }

        [Fact]
        public void AbsorbedPvpHit_StartsNoCombat()
        {
            Player attacker = Armed("CmbAbsA");
            Player victim = Spawn("CmbAbsV");
            // With a shield, blocking and a staggered attacker, the hit costs no health, and such
            // a hit starts no combat.
            victim.EquipItem(Item("ShieldWood", ItemDrop.ItemData.ItemType.Shield));
            victim.m_blocking = true;
            attacker.m_staggering = true;

            victim.Damage(Hit(attacker));

            Assert.Equal(100f, victim.GetHealth());
            Assert.False(victim.m_nview.GetZDO().GetBool("VPT_PlayerInCombat"));
            Assert.False(victim.GetSEMan().HaveStatusEffect(CombatHash));
        }

        // Asked both ways, by object and by hash: the answers agree.
        private static bool CombatAllowed(Player player)
        {
            SEMan seman = player.GetSEMan();
            // A null result is read as refused; when the add succeeds, the effect stays on the
            // player.
            bool byObject = seman.AddStatusEffect(ObjectDB.instance.GetStatusEffect(CombatHash)) != null;
            Assert.Equal(byObject, seman.AddStatusEffect(CombatHash) != null);
            return byObject;
        }

        [Fact]
        public void CombatStatus_IsRefusedAfterNonPvpAction_UntilPvpOrTwoSeconds()
        {
            Player player = Armed("CmbFilter");
            Player enemy = Spawn("CmbFilterEnemy");
            AsLocal(player, () =>
            {
                // Hitting a building piece is a non-PvP action that refuses combat for a while;
                // after 2.1 s it is allowed again.
                WearNTear wall = new GameObject("wall").AddComponent<WearNTear>();
                wall.Damage(Hit(player));
                Assert.False(CombatAllowed(player));
                Steps(2.1f);
                Assert.True(CombatAllowed(player));

                // Picking berries refuses combat again, but a PvP hit on another player lifts the
                // refusal at once, well before two seconds.
                new GameObject("berries").AddComponent<Pickable>().Interact(player, false, false);
                Assert.False(CombatAllowed(player));
                Steps(0.1f);
                enemy.Damage(Hit(player));
                Assert.True(CombatAllowed(player));

                // Damaging a mob refuses combat once more.
                Mob("CmbFilterBoar").Damage(Hit(player));
                Assert.False(CombatAllowed(player));
            });
        }

        [Fact]
        public void HitFromOwnGroupMember_IsNotPvp()
        {
            Player friend = Armed("CmbFriend");
            Player stranger = Armed("CmbStranger");
            Player player = Spawn("CmbGrouped");
            // Puts the friend alone in a static group; the finally block clears it so the group
            // does not leak into later tests.
            Groups.Groups.ownGroup = new Groups.Group();
            Groups.Groups.ownGroup.playerStates[Groups.PlayerReference.fromPlayer(friend)] = new Groups.PlayerState();
            try
            {
                AsLocal(player, () =>
                {
                    // A hit from a group member is not PvP, so neither side may enter combat.
                    player.Damage(Hit(friend));
                    Assert.False(CombatAllowed(player));
                    Assert.False(CombatAllowed(friend));

                    Steps(0.1f);
                    // A stranger's hit is PvP, so combat is allowed.
                    player.Damage(Hit(stranger));
                    Assert.True(CombatAllowed(player));
                });
            }
            finally
            {
                Groups.Groups.ownGroup = null;
            }
        }
    }
}
