/*
 * Once a second, after the local player's Update, checks the inventory for an equipped shield-type
 * item and stores the result as a bool under a fixed key in the player's ZDO. HasShield reads that
 * key back for any player and falls back to false.
 */
using HarmonyLib;
using UnityEngine;

namespace PvpOverhaul
{
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    internal static class PvpShieldStateSyncPatch
    {
        private const string ShieldKey = "PvpOverhaul.HasShieldEquipped";
        /// <summary>
        /// Time.time after which the next scan may run; it is static, but only the local player
        /// gets past the first check.
        /// </summary>
        private static float _nextUpdate;

        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            if (Time.time < _nextUpdate) return;
            // A scan at 10.3s blocks further scans until 11.3s, so the stored flag can trail an
            // equip change by up to a second.
            _nextUpdate = Time.time + 1f;

            bool hasShield = false;
            Inventory inv = __instance.GetInventory();
            if (inv != null)
            {
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    if (item?.m_shared == null) continue;
                    if (!item.m_equipped) continue;
                    if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                    {
                        hasShield = true;
                        break;
                    }
                }
            }

            if (__instance.m_nview != null && __instance.m_nview.IsValid())
                __instance.m_nview.GetZDO()?.Set(ShieldKey, hasShield);
        }

        public static bool HasShield(Player player)
        {
            // A missing or invalid view reads as no shield, so callers can't tell unknown from
            // unshielded.
            if (player == null || player.m_nview == null || !player.m_nview.IsValid()) return false;
            return player.m_nview.GetZDO()?.GetBool(ShieldKey, false) ?? false;
        }
    }
}
