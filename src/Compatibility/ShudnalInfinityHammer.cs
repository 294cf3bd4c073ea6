/*
 * On a client where plugins with both GUIDs are loaded, adds a Harmony prefix to the other
 * plugin's ItemProcessing.PatchItem. Items whose custom data holds the "infinity_hammer" key are
 * forced to a stack of one and skip that method with a result of 0. TryInstall returns early on a
 * server or when any plugin, type or method is missing. _installed is set only after a successful
 * patch, so a later call can try again but a second patch is never applied.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Reflection;

namespace PvpOverhaul.Compatibility
{
    public static class Compat_ShudnalInfinityHammer
    {
        private const string ShudnalGuid = "shudnal.ItemStacksItemWeights";
        private const string InfinityGuid = "infinity_hammer";
        private const string InfinityHammerKey = "infinity_hammer";

        private static bool _installed;

        public static void TryInstall(Harmony harmony)
        {
            if (_installed)
                return;

            if (IsServerSide())
            {
                UnityEngine.Debug.Log(
                    "[PvpOverhaul] Server detected, Shudnal/InfinityHammer compat skipped.");
                return;
            }

            if (!Chainloader.PluginInfos.ContainsKey(ShudnalGuid))
                return;

            if (!Chainloader.PluginInfos.ContainsKey(InfinityGuid))
                return;

            Type itemProcessingType =
                AccessTools.TypeByName("ItemStacksItemWeights.ItemProcessing");

            if (itemProcessingType == null)
                return;

            MethodInfo patchItemMethod =
                AccessTools.Method(
                    itemProcessingType,
                    "PatchItem",
                    new[] { typeof(ItemDrop.ItemData) });

            if (patchItemMethod == null)
                return;

            harmony.Patch(
                patchItemMethod,
                prefix: new HarmonyMethod(
                    typeof(Compat_ShudnalInfinityHammer),
                    nameof(PatchItemPrefix)));

            _installed = true;

            UnityEngine.Debug.Log(
                "[PvpOverhaul] CLIENT Shudnal/InfinityHammer compat installed.");
        }

        /// <summary>
        /// Setting __result to 0 and returning false skips the original PatchItem, so its handling
        /// of this item never runs, while other items go through it untouched.
        /// </summary>
        private static bool PatchItemPrefix(ItemDrop.ItemData item, ref int __result)
        {
            if (!IsInfinityHammer(item))
                return true;

            item.m_stack = 1;
            __result = 0;
            return false;
        }

        private static bool IsInfinityHammer(ItemDrop.ItemData item)
        {
            // Items with null custom data are not treated as the hammer.
            return item?.m_customData != null &&
                   item.m_customData.ContainsKey(InfinityHammerKey);
        }

        /// <summary>
        /// Counts as a server when Unity runs in batch mode, the process name contains
        /// "valheim_server" or the product name contains "server", all compared in lower case and
        /// with null names treated as empty.
        /// </summary>
        private static bool IsServerSide()
        {
            string processName =
                BepInEx.Paths.ProcessName?.ToLowerInvariant() ?? "";

            string productName =
                UnityEngine.Application.productName?.ToLowerInvariant() ?? "";

            return UnityEngine.Application.isBatchMode ||
                   processName.Contains("valheim_server") ||
                   productName.Contains("server");
        }
    }
}
