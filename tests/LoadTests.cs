/*
 * Checks what loading the plugin leaves behind and its admin commands. The first test reads the
 * generated config file, the Harmony patches, the captured log and the two console commands. The
 * second test edits the file on disk and waits for the live setting to follow. The third drives
 * the bounty commands through the console and reads its last printed line. The last checks the
 * stack rule applied by PatchItem.
 */
using System.IO;
using System.Threading;
using HarmonyLib;
using Xunit;
using static PvpOverhaul.Tests.World;

namespace PvpOverhaul.Tests
{
    [Collection("World")]
    public class LoadTests
    {
        [Fact]
        public void Load_WritesConfig_PatchesAndRegistersCommands()
        {
            string cfg = File.ReadAllText(Path.Combine(ConfigDir, "elmevel.pvpoverhaul.cfg"));
            // Counts 49 setting lines of the form name = value at the start of a line.
            Assert.Equal(49, Regex(cfg, @"^\w+ = ", System.Text.RegularExpressions.RegexOptions.Multiline));
            Assert.Contains("[Bounty]", cfg);
            Assert.Contains("TriggerKillCount = 3", cfg);
            Assert.Contains("MaxDirectHitPercentHp = 0.08", cfg);
            Assert.True(Harmony.HasAnyPatches("elmevel.pvpoverhaul"));
            Assert.Contains("FortifySkillsRedux death finalizer patched.", Log);
            Assert.Contains("PvpOverhaul loaded successfully.", Log);
            Assert.True(global::Console.instance.TryRunCommand("pvp_bounty"));
            Assert.True(global::Console.instance.TryRunCommand("pvp_resetbounty"));
        }

        [Fact]
        public void EditingTheConfigFile_ChangesTheLiveValue()
        {
            var reward = Setting<int>("Bounty", "RewardAmountPerTier");
            string path = Path.Combine(ConfigDir, "elmevel.pvpoverhaul.cfg");
            try
            {
                Rewrite(path, "RewardAmountPerTier = 100", "RewardAmountPerTier = 250");
                // The reload happens out of step with the test, so it polls for up to 5 s for both
                // the new value and the log line.
                Assert.True(SpinWait.SpinUntil(() => reward.Value == 250 && Log.Contains("Config reloaded"), 5000));
            }
            finally
            {
                // The pause spaces the restoring write apart from the first one, and the closing
                // wait lets that reload finish before later tests read the shared setting.
                Thread.Sleep(600);
                Rewrite(path, "RewardAmountPerTier = 250", "RewardAmountPerTier = 100");
                SpinWait.SpinUntil(() => reward.Value == 100, 5000);
                Thread.Sleep(1000);
            }
        }

        [Fact]
        public void AdminCommands_ShowResetAndRefuse()
        {
            Player wanted = Armed("Wanda");
            // Three kills give the killer a tier 1 bounty; as the default local player, an admin,
            // the command shows about 59 minutes left.
            KillMany(wanted, "WandaVictim", 3);
            var console = global::Console.instance;

            console.TryRunCommand("pvp_bounty Wanda");
            Assert.Matches(@"^Wanda → Tier 1 \| Time left: 00:59:\d\d$", LastLine);
            console.TryRunCommand("pvp_bounty Nobody");
            Assert.Equal("No bounty for Nobody", LastLine);
            // Without a name, each command prints its usage line.
            console.TryRunCommand("pvp_bounty");
            Assert.Equal("Usage: pvp_bounty nom", LastLine);
            console.TryRunCommand("pvp_resetbounty");
            Assert.Equal("Usage: pvp_resetbounty nom", LastLine);

            // A non-admin local player is refused the reset.
            AsLocal(Spawn("NotAdmin"), () =>
            {
                console.TryRunCommand("pvp_resetbounty Wanda");
                Assert.Equal("Only server admins can use this command.", LastLine);
            });

            // Back as the admin, the reset succeeds and the bounty is gone.
            console.TryRunCommand("pvp_resetbounty Wanda");
            Assert.Equal("Reset bounty for Wanda", LastLine);
            console.TryRunCommand("pvp_bounty Wanda");
            Assert.Equal("No bounty for Wanda", LastLine);
        }

        [Fact]
        public void InfinityHammer_StaysOneItem_OthersFollowTheStackRule()
        {
            var hammer = Item("Hammer", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            // The custom data mark makes the hammer stay one item: PatchItem returns 0 and drops
            // its stack of 5 to 1, while wood returns 10.
            hammer.m_customData["infinity_hammer"] = "1";
            hammer.m_stack = 5;
            var wood = Item("Wood", ItemDrop.ItemData.ItemType.Material);
            wood.m_stack = 5;

            Assert.Equal(0, ItemStacksItemWeights.ItemProcessing.PatchItem(hammer));
            Assert.Equal(1, hammer.m_stack);
            Assert.Equal(10, ItemStacksItemWeights.ItemProcessing.PatchItem(wood));
        }

        /// <summary>
        /// Returns how many times the pattern matches in the text.
        /// </summary>
        private static int Regex(string text, string pattern, System.Text.RegularExpressions.RegexOptions options) =>
            System.Text.RegularExpressions.Regex.Matches(text, pattern, options).Count;

        // Edits the file as an editor saves it: a new file moved over the old one.
        private static void Rewrite(string path, string from, string to)
        {
            // Writing a temp file and moving it over the target with overwrite replaces the config
            // in one step.
            File.WriteAllText(path + ".tmp", File.ReadAllText(path).Replace(from, to));
            File.Move(path + ".tmp", path, true);
        }
    }
}
