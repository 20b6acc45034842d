// Stand-in for the game: a player's skills and their levels.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Nothing here fills the skill table, so GetSkillList stays empty, unlike the game, where raising
/// a skill adds it.
/// </summary>
public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        All = 999,
    }

    public class SkillDef
    {
        public SkillType m_skill;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
    }

    private Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private void Awake()
    {
        // A copied prefab must not share the original's levels.
        m_skillData = new Dictionary<SkillType, Skill>();
    }

    public List<Skill> GetSkillList()
    {
        return new List<Skill>(m_skillData.Values);
    }
}
