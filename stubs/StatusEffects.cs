// Stand-in for Valheim's SEMan, StatusEffect, SE_Stats and SE_Shield:
// just what PvpOverhaul calls, not the game's code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SEMan
{
    public Character m_character;

    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    // Looks the effect up in ObjectDB.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect statusEffect = ObjectDB.instance?.GetStatusEffect(nameHash);
        return statusEffect == null ? null : AddStatusEffect(statusEffect, resetTime, itemLevel, skillLevel);
    }

    // Adds an instance of the effect, or refreshes the one already there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect existing = m_statusEffects.FirstOrDefault(s => s.NameHash() == statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
                existing.m_time = 0f;
            return existing;
        }

        StatusEffect instance = statusEffect.Clone();
        instance.m_character = m_character;
        instance.m_time = 0f;
        m_statusEffects.Add(instance);
        return instance;
    }

    /// <summary>
    /// quiet is ignored and matching effects are just dropped from the list; Valheim also stops
    /// each removed effect.
    /// </summary>
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        return m_statusEffects.RemoveAll(s => s.NameHash() == nameHash) > 0;
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return m_statusEffects.Any(s => s.NameHash() == nameHash);
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect statusEffect in m_statusEffects.ToList())
            statusEffect.OnDamaged(hit, attacker);
    }

    internal void Update(float dt)
    {
        foreach (StatusEffect statusEffect in m_statusEffects)
            statusEffect.m_time += dt;

        m_statusEffects.RemoveAll(s => s.m_ttl > 0f && s.m_time >= s.m_ttl);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public float m_ttl;
    public float m_time;
    public Sprite m_icon;
    public Character m_character;

    public int NameHash() => name.GetStableHashCode();

    public virtual void OnDamaged(HitData hit, Character attacker)
    {
    }

    internal StatusEffect Clone()
    {
        return (StatusEffect)MemberwiseClone();
    }
}

public class SE_Stats : StatusEffect
{
}

public class SE_Shield : StatusEffect
{
    public float m_absorbDamage;
    public float m_absorbDamagePerSkillLevel;

    // Absorbs the hit from what is left of the shield, and ends when it is used up.
    public override void OnDamaged(HitData hit, Character attacker)
    {
        // Only m_absorbDamage is spent here (30 damage on a 20 shield is scaled to 10); the
        // skillLevel given to AddStatusEffect and m_absorbDamagePerSkillLevel add nothing, whereas
        // Valheim adds them to the shield's total.
        float total = hit.GetTotalDamage();
        if (total <= 0f)
            return;

        float absorbed = Mathf.Min(total, m_absorbDamage);
        m_absorbDamage -= absorbed;
        hit.m_damage.Modify((total - absorbed) / total);

        if (m_absorbDamage <= 0f)
            m_character.GetSEMan().RemoveStatusEffect(NameHash(), true);
    }
}
