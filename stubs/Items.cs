// Stand-in for Valheim's ItemDrop, ItemData, Attack, Inventory and ObjectDB:
// just what PvpOverhaul calls, not the game's code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds items as plain data: an inventory list, equipped flags, shared names, types and skills,
/// and prefabs found by name. In this stub AddItem puts any amount on one stack of the same prefab
/// with no limit, unlike Valheim, which caps each stack at its item's maximum stack size.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            OneHandedWeapon,
            Shield,
            Chest,
            TwoHandedWeapon,
            TwoHandedWeaponLeft
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public Attack m_secondaryAttack;
        }

        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public int m_stack = 1;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        // The item's name, then its stack when there is more than one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1)
        {
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            return stack > 1 ? $"{item.m_shared.m_name}\nx{stack}" : item.m_shared.m_name;
        }
    }
}

public class Attack
{
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public float m_damageMultiplier = 1f;
}

public class Inventory
{
    internal readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_items;

    public List<ItemDrop.ItemData> GetEquippedItems() => m_items.Where(i => i.m_equipped).ToList();

    // Adds to the stack of the same prefab, else makes a new item from the prefab.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = m_items.FirstOrDefault(i => i.m_dropPrefab == prefab);
        if (item != null)
        {
            item.m_stack += amount;
            return item;
        }

        item = new ItemDrop.ItemData { m_stack = amount, m_dropPrefab = prefab };
        item.m_shared.m_name = prefab.name;
        item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        m_items.Add(item);
        return item;
    }
}

public class ObjectDB
{
    public static ObjectDB instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    // Host: the item prefabs, e.g. "Coins".
    public List<GameObject> m_items = new List<GameObject>();

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s.NameHash() == nameHash);

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}
