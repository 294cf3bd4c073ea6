/*
 * Tests the mod's bounty system from outside: players are spawned, armed and killed through the
 * shared World helpers, time is moved on with Steps, and results are read back from the HUD
 * messages, the console's last line, the minimap pins, bounties.txt and the day's server log. Each
 * test uses its own prefix for player names, so what it looks for in these shared lists and files
 * is not mixed up with the other tests' players. Tests that change a setting put it back in a
 * finally block.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static PvpOverhaul.Tests.World;

namespace PvpOverhaul.Tests
{
    /// <summary>
    /// Shares the World collection, so xUnit runs these tests one at a time against the same static
    /// instances.
    /// </summary>
    [Collection("World")]
    public class BountyTests
    {
        /// <summary>
        /// Holds the messages of the whole run, not only this test's, because the list lives on the
        /// static MessageHud instance.
        /// </summary>
        private static System.Collections.Generic.List<string> Messages => MessageHud.instance.m_messages;

        /// <summary>
        /// Read again on each use, so an assertion sees every line written so far that day by all
        /// tests.
        /// </summary>
        private static string ServerLog => File.ReadAllText(Path.Combine(ConfigDir, "PvPOverhaul", "Logs", $"{DateTime.UtcNow:yyyy-MM-dd}.log"));

        // Asked by Alice, the admin.
        private static string Status(string name)
        {
            // The reply is the console's last printed line, such as "No bounty for X" or "X → Tier
            // 2 | ...".
            AsLocal(Alice, () => global::Console.instance.TryRunCommand("pvp_bounty " + name));
            return LastLine;
        }

        /// <summary>
        /// A wanted player's pin is named with the "RECHERCHÉ: " prefix; null when no such pin is
        /// on the map.
        /// </summary>
        private static Minimap.PinData Pin(string name) => Minimap.instance.m_pins.FirstOrDefault(p => p.m_name == "RECHERCHÉ: " + name);

        [Fact]
        public void PvpKill_IsReportedOnce()
        {
            Player killer = Armed("BntOnceK");
            Player victim = Spawn("BntOnceV");

            Kill(killer, victim);
            Steps(4f);
            Assert.Equal(1, Count(Messages, "BntOnceK a tué BntOnceV"));

            // The same victim is brought back and killed again by the same killer, and the report
            // count must still be 1 afterwards.
            Spawn("BntOnceV");
            Kill(killer, victim);
            Steps(4f);
            Assert.Equal(1, Count(Messages, "BntOnceK a tué BntOnceV"));
        }

        [Fact]
        public void DeathsThatAreNoPvpKill_AreNotReported()
        {
            Player killer = Armed("BntNoK");
            Character boar = Mob("BntNoBoar");

            // Four deaths that must not be reported: a god-mode target, a suicide, a player whose
            // last hit by a player is 11 seconds old when a mob finishes it, and a shielded player
            // hit by a player before a mob kills it.
            Player god = Spawn("BntNoGod");
            god.m_godMode = true;
            Kill(killer, god);

            Player self = Armed("BntNoSelf");
            Kill(self, self);

            Player late = Spawn("BntNoLate");
            late.Damage(Hit(killer));
            Steps(11f);
            Kill(boar, late);

            Player shielded = Spawn("BntNoShield");
            Shield(shielded);
            shielded.Damage(Hit(killer));
            Kill(boar, shielded);

            Steps(4f);
            // Each victim's name starts with BntNo, so this one text covers reports of all four.
            Assert.Equal(0, Count(Messages, "a tué BntNo"));
        }

        [Fact]
        public void KillSeries_MakesTheKillerWanted_WithTierFromKills()
        {
            Player killer = Armed("BntSeries");

            // Trace: two kills leave no bounty; the third makes tier 1, the fourth keeps the
            // killer wanted at tier 2 and resets the timer to 60 minutes, and five more, nine in
            // all, reach tier 3.
            KillMany(killer, "BntSeriesV", 2);
            Assert.Equal("No bounty for BntSeries", Status("BntSeries"));
            KillMany(killer, "BntSeriesW", 1);
            // KillMany names its victims by adding an index, as BntSeriesV0 in the log shows, so
            // the three reports so far all contain this text.
            Assert.Equal(3, Count(Messages, "BntSeries a tué BntSeries"));
            Assert.Contains("BntSeries est maintenant recherché ! Tier 1", Messages);
            KillMany(killer, "BntSeriesX", 1);
            Assert.Contains("BntSeries reste recherché ! Tier 2 | Timer remis à 60 min.", Messages);
            KillMany(killer, "BntSeriesY", 5);
            Assert.StartsWith("BntSeries → Tier 3 |", Status("BntSeries"));

            Assert.Contains("BntSeries|", File.ReadAllText(Path.Combine(ConfigDir, "PvPOverhaul", "bounties.txt")));
            Assert.Contains("KILL | BntSeries killed BntSeriesV0 | kills=1", ServerLog);
            Assert.Contains("BOUNTY_ACTIVATED | BntSeries | tier=1", ServerLog);
        }

        [Fact]
        public void VictimsDeath_EndsItsKillSeries()
        {
            Player player = Armed("BntEnds");
            KillMany(player, "BntEndsV", 2);
            // Dying ends the series: two kills before the death and one after count as one, under
            // the three a bounty needs.
            Kill(Armed("BntEndsKiller"), player);
            KillMany(player, "BntEndsW", 1);

            Assert.Equal("No bounty for BntEnds", Status("BntEnds"));
        }

        [Fact]
        public void KillsOutsideTheWindow_DoNotCount()
        {
            var window = Setting<int>("Bounty", "KillWindowMinutes");
            // With a window of zero minutes no earlier kill is still inside it, so three kills in
            // a row never make a bounty.
            window.Value = 0;
            try
            {
                Player killer = Armed("BntWindow");
                KillMany(killer, "BntWindowV", 3);
                Assert.Equal("No bounty for BntWindow", Status("BntWindow"));
            }
            finally
            {
                // Put back even when an assertion fails, so later tests in the shared world see a
                // window of 180 minutes.
                window.Value = 180;
            }
        }

        [Fact]
        public void Bounty_ExpiresAtTheEndOfItsDuration()
        {
            var duration = Setting<int>("Bounty", "DurationMinutes");
            // With a zero-minute duration, the bounty made by the third kill must end within the
            // 1.1 seconds stepped below.
            duration.Value = 0;
            try
            {
                KillMany(Armed("BntExpiry"), "BntExpiryV", 3);
                Steps(1.1f);
            }
            finally
            {
                // Restored to 60, the duration the tier-2 message quotes.
                duration.Value = 60;
            }

            Assert.Contains("La prime de BntExpiry a expiré.", Messages);
            Assert.Contains("BOUNTY_CLEARED | BntExpiry | killed=False", ServerLog);
            Assert.Null(Pin("BntExpiry"));
        }

        [Fact]
        public void KillingAWantedPlayer_RewardsTheKiller_AndRestartsItsSeries()
        {
            // BntPrey is wanted at tier 1 after three kills; BntHunter, with two kills, then kills
            // it for 100 Coins, and its next kill still leaves no bounty, where four kills would
            // otherwise make one.
            Player wanted = Armed("BntPrey");
            KillMany(wanted, "BntPreyV", 3);
            Player hunter = Armed("BntHunter");
            AsLocal(hunter, () =>
            {
                KillMany(hunter, "BntHunterV", 2);
                Assert.DoesNotContain(hunter.GetInventory().GetAllItems(), i => i.m_shared.m_name == "Coins");

                Kill(hunter, wanted);
                Assert.Equal(100, hunter.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "Coins").m_stack);
                Assert.Contains("BntHunter a éliminé le joueur recherché BntPrey et gagne 100x Coins !", Messages);
                Assert.Contains("Récompense de prime : 100x Coins", Messages);
                Assert.Contains("BntPrey n'est plus recherché.", Messages);
                Assert.Contains("REWARD | BntHunter claimed bounty on BntPrey | tier=1 | 100x Coins", ServerLog);
                Assert.Equal("No bounty for BntHunter", Status("BntHunter"));

                KillMany(hunter, "BntHunterW", 1);
                Assert.Equal("No bounty for BntHunter", Status("BntHunter"));
            });
        }

        [Fact]
        public void SavedBounties_AreLoadedAtStart_ExpiredAndMalformedDropped()
        {
            // Saved must come back at tier 2, while Expired and Broken must be gone both from the
            // live bounties and from the file the mod writes back.
            Assert.StartsWith("Saved → Tier 2 |", Status("Saved"));
            Assert.Equal("No bounty for Expired", Status("Expired"));
            string saved = File.ReadAllText(Path.Combine(ConfigDir, "PvPOverhaul", "bounties.txt"));
            Assert.DoesNotContain("Expired|", saved);
            Assert.DoesNotContain("Broken|", saved);
        }

        [Fact]
        public void WantedLocalPlayer_GetsTheWantedStatus_UntilTheBountyEnds()
        {
            Player player = Armed("BntLocal");
            AsLocal(player, () =>
            {
                KillMany(player, "BntLocalV", 3);
                // The effect's ttl of 3590 to 3600 seconds is the 60-minute duration, 3600
                // seconds, less the little time stepped during the kills.
                StatusEffect wanted = player.GetSEMan().GetStatusEffects().Single(s => s.m_name == "Recherché");
                Assert.InRange(wanted.m_ttl, 3590f, 3600f);
                // The local player gets the status effect but no pin of its own.
                Assert.Null(Pin("BntLocal"));

                // Makes BntLocal, the local player here, an admin before it runs pvp_resetbounty;
                // it stays on the list for later tests.
                ZNet.instance.m_adminList.Add("BntLocal");
                global::Console.instance.TryRunCommand("pvp_resetbounty BntLocal");
                Assert.DoesNotContain(player.GetSEMan().GetStatusEffects(), s => s.m_name == "Recherché");
            });
        }

        [Fact]
        public void WantedRemotePlayer_GetsAPinThatFollowsThem_UntilTheBountyEnds()
        {
            Player player = Armed("BntRemote");
            player.transform.position = new Vector3(10f, 0f, 20f);
            KillMany(player, "BntRemoteV", 3);

            // The pin starts at the position the player had when it became wanted and covers a
            // 300-unit area.
            Assert.Equal(new Vector3(10f, 0f, 20f), Pin("BntRemote").m_pos);
            Assert.Equal(300f, Pin("BntRemote").m_worldSize);

            var pkg = new ZPackage();
            pkg.Write("BntRemote");
            pkg.Write(new Vector3(50f, 0f, 60f));
            // Sends the position update the mod listens for, the player's name then its new
            // position; the network stub hands it to the handler at once.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "PvpModes_BountyPosition", pkg);
            // The pin must show the new position once 10.1 seconds of frames have passed.
            Steps(10.1f);
            Assert.Equal(new Vector3(50f, 0f, 60f), Pin("BntRemote").m_pos);

            // Resetting the bounty must take the pin off at once, with no frames stepped.
            global::Console.instance.TryRunCommand("pvp_resetbounty BntRemote");
            Assert.Null(Pin("BntRemote"));
        }
    }
}
