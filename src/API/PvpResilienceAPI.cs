/*
 * Stores a per-item resilience number as text in each item's custom data, sums it over a player's
 * equipped items, and publishes that sum as a float on the player's ZDO so any client can read it.
 * Harmony postfixes on equip, unequip, spawn and load start a coroutine that waits two frames,
 * then recomputes the sum and writes it, and only the ZDO owner writes. Readers use
 * GetResilience(Player), which returns the last synced value, or 0 when the network view is
 * missing or invalid.
 */
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PvpOverhaul.API
{
    public static class PvpResilienceAPI
    {
        /// <summary>
        /// Item custom-data key holding one item's value. The ZDO key below holds the equipped
        /// total instead.
        /// </summary>
        private const string ResilienceKey = "Zaltevo.Resilience";
        private const string SyncedResilienceKey = "Zaltevo.PvPResilience";

        public static void SetResilience(ItemDrop.ItemData item, float value)
        {
            if (item == null)
                return;

            item.m_customData ??= new Dictionary<string, string>();

            // Zero or a negative value removes the entry rather than storing it, so reading the
            // item gives 0 in both cases.
            if (value <= 0f)
            {
                item.m_customData.Remove(ResilienceKey);
                return;
            }

            // Invariant culture keeps the decimal point fixed, so 1.5 is stored as "1.5" on every
            // locale and parses back with the invariant parse below.
            item.m_customData[ResilienceKey] =
                value.ToString(CultureInfo.InvariantCulture);
        }

        public static float GetResilience(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null)
                return 0f;

            if (!item.m_customData.TryGetValue(ResilienceKey, out string raw))
                return 0f;

            // A missing dictionary, a missing key or unparsable text all yield 0.
            return float.TryParse(
                raw,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out float parsed)
                ? parsed
                : 0f;
        }

        public static float GetLocalEquippedResilience(Player player)
        {
            if (player == null || player.GetInventory() == null)
                return 0f;

            // Sums every equipped item. For example, items holding 2.5 and 1.5 plus one with no
            // entry give 4.
            float total = 0f;

            foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
            {
                total += GetResilience(item);
            }

            return total;
        }

        public static void SyncLocalPlayerResilience(Player player)
        {
            if (player == null || player.m_nview == null || !player.m_nview.IsValid())
                return;

            // Only the owning client writes the ZDO value. Other clients return here and read what
            // the owner published.
            if (!player.m_nview.IsOwner())
                return;

            float value = GetLocalEquippedResilience(player);
            player.m_nview.GetZDO().Set(SyncedResilienceKey, value);
        }

        public static void SyncLocalPlayerResilienceDelayed(Player player)
        {
            if (player == null)
                return;

            player.StartCoroutine(SyncDelayed(player));
        }

        private static IEnumerator SyncDelayed(Player player)
        {
            // The two null yields push the recount two frames past the triggering call.
            yield return null;
            yield return null;

            SyncLocalPlayerResilience(player);
        }

        public static float GetResilience(Player player)
        {
            if (player == null || player.m_nview == null || !player.m_nview.IsValid())
                return 0f;

            // Reads the synced total, not the inventory, so it returns a value for any player
            // whose ZDO carries the key, local or remote. It defaults to 0.
            return player.m_nview.GetZDO().GetFloat(
                SyncedResilienceKey,
                0f);
        }
        /// <summary>
        /// Non-player humanoids are ignored, and players get the delayed sync. The owner check
        /// happens later, inside the sync.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem), new[] { typeof(ItemDrop.ItemData), typeof(bool) })]
        internal static class PvPResilience_EquipItem_SyncPatch
        {
            private static void Postfix(Humanoid __instance)
            {
                if (__instance is Player player)
                {
                    PvpResilienceAPI.SyncLocalPlayerResilienceDelayed(player);
                }
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem), new[] { typeof(ItemDrop.ItemData), typeof(bool) })]
        internal static class PvPResilience_UnequipItem_SyncPatch
        {
            private static void Postfix(Humanoid __instance)
            {
                if (__instance is Player player)
                {
                    PvpResilienceAPI.SyncLocalPlayerResilienceDelayed(player);
                }
            }
        }

        /// <summary>
        /// Spawn and load also resync, so the ZDO value matches the equipment a character starts
        /// with.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        internal static class PvPResilience_OnSpawned_SyncPatch
        {
            private static void Postfix(Player __instance)
            {
                PvpResilienceAPI.SyncLocalPlayerResilienceDelayed(__instance);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.Load))]
        internal static class PvPResilience_PlayerLoad_SyncPatch
        {
            private static void Postfix(Player __instance)
            {
                PvpResilienceAPI.SyncLocalPlayerResilienceDelayed(__instance);
            }
        }
    }
}
