// Stand-ins for the other mods PvpOverhaul works beside: Groups, FortifySkillsRedux,
// ItemStacksItemWeights and Infinity Hammer. Just what PvpOverhaul looks up, not the mods' code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace Groups
{
    public class Groups
    {
        // The local player's group; null outside a group.
        public static Group ownGroup;
    }

    public class Group
    {
        public Dictionary<PlayerReference, PlayerState> playerStates = new Dictionary<PlayerReference, PlayerState>();
    }

    public class PlayerState
    {
    }

    public struct PlayerReference
    {
        public string name;

        public static PlayerReference fromPlayer(Player player) => new PlayerReference { name = player.GetPlayerName() };
    }
}

namespace FortifySkillsRedux
{
    [BepInPlugin("Searica.Valheim.FortifySkillsRedux", "FortifySkillsRedux", "1.0.0")]
    public class FortifySkillsRedux : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("Searica.Valheim.FortifySkillsRedux").Patch(
                AccessTools.DeclaredMethod(typeof(Player), nameof(Player.OnDeath)),
                finalizer: new HarmonyMethod(typeof(Patches.OnDeathPatches), nameof(Patches.OnDeathPatches.OnDeathFinalizer)));
        }
    }

    public class FortifySkillData
    {
        public static Dictionary<Skills.SkillType, FortifySkillData> s_FortifySkills = new Dictionary<Skills.SkillType, FortifySkillData>();

        public float FortifyLevel;
        public float FortifyAccumulator;
    }
}

namespace FortifySkillsRedux.Patches
{
    public static class OnDeathPatches
    {
        // After a death, each skill goes back to its fortify level.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnDeathFinalizer(Player __instance)
        {
            foreach (KeyValuePair<Skills.SkillType, FortifySkillData> fortify in FortifySkillData.s_FortifySkills)
            {
                Skills.Skill skill = __instance.m_skills.GetSkill(fortify.Key);
                skill.m_level = fortify.Value.FortifyLevel;
                skill.m_accumulator = fortify.Value.FortifyAccumulator;
            }
        }
    }
}

namespace ItemStacksItemWeights
{
    [BepInPlugin("shudnal.ItemStacksItemWeights", "Item Stacks & Item Weights", "1.0.0")]
    public class ItemStacksItemWeights : BaseUnityPlugin
    {
    }

    public static class ItemProcessing
    {
        // Its stack rule: an item's stack is doubled; returns the new stack.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int PatchItem(ItemDrop.ItemData item)
        {
            item.m_stack *= 2;
            return item.m_stack;
        }
    }
}

namespace InfinityHammer
{
    [BepInPlugin("infinity_hammer", "Infinity Hammer", "1.0.0")]
    public class InfinityHammer : BaseUnityPlugin
    {
    }
}
