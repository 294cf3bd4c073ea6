// Stand-in for Valheim's Character, Humanoid, Player, HitData and Skills:
// just what PvpOverhaul calls, not the game's code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Gives characters just the state and calls used by the tests and the mod: health, stamina,
/// blocking, the two equipped hands, skills and a list of every player created. In this stub Damage
/// runs RPC_Damage at once in the same call with sender 0, unlike Valheim, where Damage sends
/// RPC_Damage through the character's ZNetView. GetMaxHealth and GetMaxStamina always give 100
/// here, unlike Valheim, where a player's maxima rise with the food eaten.
/// </summary>
public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public Rigidbody m_body;

    // Host: the character's defence, its jump force, its run speed in m/s and whether it is staggering, running or swimming.
    public float m_bodyArmor;
    public float m_jumpForce = 10f;
    public float m_runSpeed = 7f;
    public bool m_staggering;
    public bool m_running;
    public bool m_swimming;

    internal float m_health = 100f;
    internal float m_stamina = 100f;
    internal bool m_dead;
    private SEMan m_seman;

    protected virtual void Awake()
    {
        m_nview = new ZNetView();
        m_body = gameObject.AddComponent<Rigidbody>();
        m_seman = new SEMan(this);
    }

    public virtual void Update()
    {
        m_seman.Update(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead())
            return;

        GetSEMan().OnDamaged(hit, hit.GetAttacker());

        if (hit.m_blockable && IsBlocking())
            return;

        hit.ApplyArmor(m_bodyArmor);
        m_health = Mathf.Max(0f, m_health - hit.GetTotalDamage());
        if (m_health <= 0f)
            OnDeath();
    }

    public virtual void OnDeath()
    {
        m_dead = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(float hp, bool showText = true)
    {
        m_health = Mathf.Min(GetMaxHealth(), m_health + hp);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseStamina(float stamina)
    {
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
    }

    /// <summary>
    /// In this stub Jump sets the upward velocity to m_jumpForce with no check of ground or
    /// stamina, unlike Valheim, which only jumps from the ground and spends stamina.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
        Vector3 velocity = m_body.linearVelocity;
        velocity.y = m_jumpForce;
        m_body.linearVelocity = velocity;
    }

    public bool IsStaggering() => m_staggering;
    public bool IsRunning() => m_running;
    public bool IsSwimming() => m_swimming;
    public Vector3 GetCenterPoint() => transform.position + new Vector3(0f, 1f, 0f);
    public float GetHealth() => m_health;
    public float GetMaxHealth() => 100f;
    public bool IsDead() => m_dead;
    public virtual bool IsBlocking() => false;
    public SEMan GetSEMan() => m_seman;
    public float GetMaxStamina() => 100f;

    // Host: what is left of the stamina.
    public float GetStamina() => m_stamina;
}

public class Humanoid : Character
{
    public Attack m_currentAttack;

    // Host: set while the character holds its block up.
    public bool m_blocking;

    private readonly Inventory m_inventory = new Inventory();
    private ItemDrop.ItemData m_rightItem;
    private ItemDrop.ItemData m_leftItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!m_inventory.m_items.Contains(item))
            m_inventory.m_items.Add(item);

        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
        }

        item.m_equipped = true;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
            return;

        if (m_rightItem == item)
            m_rightItem = null;
        if (m_leftItem == item)
            m_leftItem = null;
        item.m_equipped = false;
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null)
            return m_rightItem;
        return m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield ? m_leftItem : null;
    }

    public ItemDrop.ItemData GetLeftItem() => m_leftItem;

    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    public override bool IsBlocking() => m_blocking && GetCurrentBlocker() != null;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private static readonly List<Player> s_players = new List<Player>();

    public bool m_godMode;
    public Skills m_skills;

    internal string m_name = "";

    protected override void Awake()
    {
        base.Awake();
        m_skills = new Skills { m_player = this };
        s_players.Add(this);
    }

    public static List<Player> GetAllPlayers() => s_players.ToList();

    public long GetPlayerID() => m_name.GetStableHashCode();

    public string GetPlayerName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_dead = false;
        m_health = GetMaxHealth();
        m_stamina = GetMaxStamina();
    }

    // Reads the saved skill levels: a count, then each skill type and level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
            m_skills.GetSkill((Skills.SkillType)pkg.ReadInt()).m_level = pkg.ReadInt();
    }

    public override void Update()
    {
        base.Update();
    }

    // Moves the player by its body's velocity.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        transform.position += m_body.linearVelocity * Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetJogSpeedFactor() => 1f + m_skills.GetSkill(Skills.SkillType.Run).m_level / 200f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor() => 1f + m_skills.GetSkill(Skills.SkillType.Run).m_level / 100f;

    public override void OnDeath()
    {
        m_dead = true;
        m_skills.OnDeath();
    }
}

public class HitData
{
    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit
    }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public bool m_blockable;
    public bool m_dodgeable;
    public Skills.SkillType m_skill;
    public HitType m_hitType;

    private Character m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public Character GetAttacker() => m_attacker;

    // Host: who dealt the hit.
    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker;
    }

    // Armor takes its value off the physical damage, shared in proportion.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyArmor(float ac)
    {
        float physical = m_damage.m_damage + m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce + m_damage.m_chop + m_damage.m_pickaxe;
        if (physical <= 0f || ac <= 0f)
            return;

        float scale = Mathf.Max(0f, physical - ac) / physical;
        m_damage.m_damage *= scale;
        m_damage.m_blunt *= scale;
        m_damage.m_slash *= scale;
        m_damage.m_pierce *= scale;
        m_damage.m_chop *= scale;
        m_damage.m_pickaxe *= scale;
    }
}

public class Skills
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Axes,
        Bows,
        ElementalMagic,
        BloodMagic,
        Unarmed,
        Crossbows,
        Run
    }

    public class Skill
    {
        public float m_level;
        public float m_accumulator;
    }

    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public Player m_player;

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
        {
            skill = new Skill();
            m_skillData[skillType] = skill;
        }

        return skill;
    }

    // Death costs a twentieth of every level and all the progress towards the next.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * 0.05f;
            skill.m_accumulator = 0f;
        }
    }
}
