/*
 * Checks PvP resilience stored on items through PvpResilienceAPI. It follows how the value reaches
 * the player after equipping, spawning, unequipping and loading, and how it lowers PvP damage. It
 * also checks how resilience shows in the tooltip and how zero and unreadable values are handled.
 */
using PvpOverhaul.API;
using UnityEngine;
using Xunit;
using static PvpOverhaul.Tests.World;

namespace PvpOverhaul.Tests
{
    [Collection("World")]
    public class ResilienceTests
    {
        /// <summary>
        /// Builds a chest piece that carries the given resilience in its custom data.
        /// </summary>
        private static ItemDrop.ItemData Armor(float resilience)
        {
            var item = Item("ArmorBronzeChest", ItemDrop.ItemData.ItemType.Chest);
            PvpResilienceAPI.SetResilience(item, resilience);
            return item;
        }

        [Fact]
        public void EquippedResilience_IsSyncedTwoFramesLater_AndLowersPvpDamage()
        {
            Player attacker = Armed("ResA");
            Player victim = Spawn("ResV");
            ItemDrop.ItemData chest = Armor(100f);

            victim.EquipItem(chest);
            // The player's value lags behind: still 0 after one frame, 100 after the second.
            FrameLoop.Step(0.1f);
            Assert.Equal(0f, PvpResilienceAPI.GetResilience(victim));
            FrameLoop.Step(0.1f);
            Assert.Equal(100f, PvpResilienceAPI.GetResilience(victim));
            // 100 resilience takes 10% off the capped hit, 10 down to 9; 500 takes 25%, down to
            // 7.5.
            Assert.Equal(9f, Lost(victim, Hit(attacker)), 3);

            PvpResilienceAPI.SetResilience(chest, 500f);
            // A change to the item alone is picked up after OnSpawned and a few frames.
            victim.OnSpawned();
            Steps(0.2f);
            Assert.Equal(500f, PvpResilienceAPI.GetResilience(victim));
            Assert.Equal(7.5f, Lost(victim, Hit(attacker)), 3);

            victim.UnequipItem(chest);
            Steps(0.2f);
            Assert.Equal(0f, PvpResilienceAPI.GetResilience(victim));

            ItemDrop.ItemData helmet = Armor(50f);
            victim.EquipItem(helmet);
            Steps(0.2f);
            // With the item's data cleared and a save holding only a 0 loaded, the player's value
            // falls to 0 after a few frames.
            helmet.m_customData.Clear();
            var save = new ZPackage();
            save.Write(0);
            victim.Load(new ZPackage(save.GetArray()));
            Steps(0.2f);
            Assert.Equal(0f, PvpResilienceAPI.GetResilience(victim));
        }

        [Fact]
        public void Tooltip_ShowsResilience_OnlyWhenThereIsSome()
        {
            Assert.EndsWith("Résilience : 120</color>", ItemDrop.ItemData.GetTooltip(Armor(120f), 1, false, 0f, -1));
            // With no resilience, the tooltip is the item name alone.
            Assert.Equal("ArmorBronzeChest", ItemDrop.ItemData.GetTooltip(Armor(0f), 1, false, 0f, -1));
        }

        [Fact]
        public void ZeroRemovesResilience_AndABadValueReadsAsZero()
        {
            ItemDrop.ItemData item = Armor(80f);
            Assert.Equal(80f, PvpResilienceAPI.GetResilience(item));
            PvpResilienceAPI.SetResilience(item, 0f);
            Assert.Empty(item.m_customData);

            // A value that is not a number reads as 0.
            item.m_customData["Zaltevo.Resilience"] = "lots";
            Assert.Equal(0f, PvpResilienceAPI.GetResilience(item));
        }
    }
}
