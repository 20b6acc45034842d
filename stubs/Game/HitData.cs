// Stand-in for the game: a hit. It travels as the parameter of the routed RPC
// "RPC_Damage" and is written inline into the RPC's parameter package by Serialize.
using System;
using UnityEngine;

public class HitData
{
    [Flags]
    public enum DamageType
    {
        Blunt = 1,
        Slash = 2,
        Pierce = 4,
        Fire = 32,
        Frost = 64,
        Lightning = 128,
        Poison = 256,
        Spirit = 512,
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        VeryResistant,
        VeryWeak,
    }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    /// <summary>
    /// Unlike the game's DamageTypes, this one has no m_chop or m_pickaxe part, so Modify,
    /// GetTotalDamage and the package all leave those two out.
    /// </summary>
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        // Scales the part of one damage type by the factor its modifier stands for.
        public void Apply(DamageType type, DamageModifier mod)
        {
            float f = Factor(mod);
            switch (type)
            {
                case DamageType.Blunt: m_blunt *= f; break;
                case DamageType.Slash: m_slash *= f; break;
                case DamageType.Pierce: m_pierce *= f; break;
                case DamageType.Fire: m_fire *= f; break;
                case DamageType.Frost: m_frost *= f; break;
                case DamageType.Lightning: m_lightning *= f; break;
                case DamageType.Poison: m_poison *= f; break;
                case DamageType.Spirit: m_spirit *= f; break;
            }
        }

        public static float Factor(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.Immune: return 0f;
                default: return 1f;
            }
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker = ZDOID.None;

    public HitData Clone()
    {
        return (HitData)MemberwiseClone();
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    // The attacking character, when its object is loaded here.
    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZDOMan.instance == null || ZNetScene.instance == null) return null;
        ZDO zdo = ZDOMan.instance.GetZDO(m_attacker);
        if (zdo == null) return null;
        ZNetView view = ZNetScene.instance.FindInstance(zdo);
        return view != null ? view.GetComponent<Character>() : null;
    }

    /// <summary>
    /// Writes only these twelve values, in this order. The game's HitData serializes more fields,
    /// such as push force, stagger and skill, so this package does not have the game's layout.
    /// </summary>
    public void Serialize(ref ZPackage pkg)
    {
        pkg.Write(m_damage.m_damage);
        pkg.Write(m_damage.m_blunt);
        pkg.Write(m_damage.m_slash);
        pkg.Write(m_damage.m_pierce);
        pkg.Write(m_damage.m_fire);
        pkg.Write(m_damage.m_frost);
        pkg.Write(m_damage.m_lightning);
        pkg.Write(m_damage.m_poison);
        pkg.Write(m_damage.m_spirit);
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write(m_attacker);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage.m_damage = pkg.ReadSingle();
        m_damage.m_blunt = pkg.ReadSingle();
        m_damage.m_slash = pkg.ReadSingle();
        m_damage.m_pierce = pkg.ReadSingle();
        m_damage.m_fire = pkg.ReadSingle();
        m_damage.m_frost = pkg.ReadSingle();
        m_damage.m_lightning = pkg.ReadSingle();
        m_damage.m_poison = pkg.ReadSingle();
        m_damage.m_spirit = pkg.ReadSingle();
        m_point = pkg.ReadVector3();
        m_dir = pkg.ReadVector3();
        m_attacker = pkg.ReadZDOID();
    }
}
