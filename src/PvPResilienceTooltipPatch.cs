/*
 * Harmony postfix that appends a resilience line to item tooltips, read through PvpResilienceAPI.
 */
using HarmonyLib;
using PvpOverhaul.API;

namespace PvPOverhaul
{
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int) })]
    public static class PvPResilienceTooltipPatch
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            // Items without custom data keep the unchanged tooltip.
            if (item?.m_customData == null) return;

            float resilience = PvpResilienceAPI.GetResilience(item);
            // Zero or negative values add nothing.
            if (resilience <= 0f) return;

            // The format rounds to a whole number, so 12.6 shows as 13.
            __result += string.Format("\n<color=#66ccff>Résilience : {0:0}</color>", resilience);
        }
    }
}
