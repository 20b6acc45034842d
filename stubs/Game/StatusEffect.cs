// Stand-in for the game: status effects and the per-character list that holds them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    // Time to live in seconds; 0 = until removed.
    public float m_ttl;

    protected float m_time;
    private int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = (name ?? "").GetStableHashCode();
        return m_nameHash;
    }

    // A fresh copy for one character; the ObjectDB keeps the original.
    public StatusEffect Clone()
    {
        StatusEffect copy = (StatusEffect)MemberwiseClone();
        copy.m_time = 0f;
        return copy;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time >= m_ttl;
    }

    public void ResetTime()
    {
        m_time = 0f;
    }

    public virtual void ModifySpeed(float baseSpeed, ref float speed) { }
    public virtual void ModifyDamageMods(ref List<HitData.DamageModPair> mods) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
}

public class SE_Stats : StatusEffect
{
    public float m_speedModifier;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public Skills.SkillType m_modifyAttackSkill = Skills.SkillType.None;
    public float m_damageModifier = 1f;
    public float m_addMaxCarryWeight;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();

    public override void ModifySpeed(float baseSpeed, ref float speed)
    {
        speed += baseSpeed * m_speedModifier;
    }

    public override void ModifyDamageMods(ref List<HitData.DamageModPair> mods)
    {
        if (m_mods != null) mods.AddRange(m_mods);
    }

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (m_modifyAttackSkill == Skills.SkillType.None) return;
        if (m_modifyAttackSkill == Skills.SkillType.All || m_modifyAttackSkill == skill)
            hitData.m_damage.Modify(m_damageModifier);
    }

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        limit += m_addMaxCarryWeight;
    }
}

// The status effects one character has.
public class SEMan
{
    protected Character m_character;
    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    // Adds the effect registered under that hash in the ObjectDB; an effect the character already
    // has is kept (its time restarted when resetTime). The item level, skill level and the last
    // argument the callers pass are accepted as given and not used by these effects.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        if (nameHash == 0) return null;
        StatusEffect have = GetStatusEffect(nameHash);
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect def = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (def == null) return null;
        return AddStatusEffect(def, resetTime);
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        // The copy is only stored in the list. The game's SEMan also sets the new effect up on the
        // character (Setup), which starts its effects.
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            if (m_statusEffects[i] != null && m_statusEffects[i].NameHash() == nameHash)
            {
                // The quiet flag is ignored, and the effect is only taken out of the list. The
                // game's SEMan stops an effect before removing it.
                m_statusEffects.RemoveAt(i);
                return true;
            }
        }
        return false;
    }

    public void RemoveAllStatusEffects()
    {
        m_statusEffects.Clear();
    }

    // Advances every effect and drops the ones whose time is up.
    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect se = m_statusEffects[i];
            if (se == null) { m_statusEffects.RemoveAt(i); continue; }
            se.UpdateStatusEffect(dt);
            // An expired effect is dropped without a stop step, unlike the game's SEMan.
            if (se.IsDone()) m_statusEffects.RemoveAt(i);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed)
    {
        float baseSpeed = speed;
        foreach (StatusEffect se in m_statusEffects) if (se != null) se.ModifySpeed(baseSpeed, ref speed);
    }

    public void ApplyDamageMods(ref HitData.DamageTypes damage)
    {
        List<HitData.DamageModPair> mods = new List<HitData.DamageModPair>();
        foreach (StatusEffect se in m_statusEffects) if (se != null) se.ModifyDamageMods(ref mods);
        foreach (HitData.DamageModPair m in mods) damage.Apply(m.m_type, m.m_modifier);
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects) if (se != null) se.ModifyAttack(skill, ref hitData);
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect se in m_statusEffects) if (se != null) se.ModifyMaxCarryWeight(baseLimit, ref limit);
    }
}
