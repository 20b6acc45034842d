// Stand-in for the game: creature AI. The process that owns a creature's ZDO runs its
// AI each fixed step (Character.FixedUpdateAll): it follows, guards its patrol point (ZDO
// s_patrol / s_patrolPoint), picks and chases targets and hits them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 30f;
    // How far from its patrol point the creature may wander.
    public float m_randomMoveRange = 20f;

    protected ZNetView m_nview;
    protected Character m_character;
    protected GameObject m_follow;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_follow = null;
        s_instances.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public static List<BaseAI> GetAllInstances()
    {
        s_instances.RemoveAll(a => a == null);
        return new List<BaseAI>(s_instances);
    }

    // Runs the AI when this process owns the creature.
    public void UpdateOwned(float dt)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_character == null || m_character.IsDead()) return;
        UpdateAI(dt);
    }

    protected virtual bool UpdateAI(float dt)
    {
        return true;
    }

    public GameObject GetFollowTarget()
    {
        return m_follow;
    }

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    public bool GetPatrolPoint(out Vector3 point)
    {
        ZDO zdo = m_nview.GetZDO();
        point = zdo.GetVec3(ZDOVars.s_patrolPoint, Vector3.zero);
        return zdo.GetBool(ZDOVars.s_patrol, false);
    }

    // Steps toward a point until within stopDistance; true when there.
    protected bool MoveTo(float dt, Vector3 point, float stopDistance)
    {
        // The creature is placed straight along the line at its move speed; the game's BaseAI
        // moves it with pathfinding and movement input.
        Vector3 pos = transform.position;
        Vector3 delta = point - pos;
        delta.y = 0f;
        float dist = delta.magnitude;
        if (dist <= stopDistance) return true;
        float step = Mathf.Min(m_character.GetMoveSpeed() * dt, dist - stopDistance);
        m_character.SetPosition(pos + delta / dist * step);
        return dist - step <= stopDistance;
    }
}

public class MonsterAI : BaseAI
{
    public float m_attackRange = 2f;
    public float m_attackDamage = 10f;
    public float m_attackInterval = 2f;

    protected Character m_targetCreature;
    protected StaticTarget m_targetStatic;
    private float m_attackTimer;

    protected override void Awake()
    {
        base.Awake();
        m_targetCreature = null;
        m_targetStatic = null;
        m_attackTimer = 0f;
    }

    public Character GetTargetCreature()
    {
        return m_targetCreature;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        m_attackTimer -= dt;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !m_character.IsEnemy(m_targetCreature)))
            m_targetCreature = null;
        if (m_targetCreature == null && m_targetStatic == null && !m_character.m_aiCannotTargetOthers)
            m_targetCreature = FindEnemy();

        if (m_targetCreature != null)
        {
            if (MoveTo(dt, m_targetCreature.transform.position, m_attackRange)) Attack(m_targetCreature, null);
            return true;
        }
        if (m_targetStatic != null)
        {
            if (MoveTo(dt, m_targetStatic.transform.position, m_attackRange)) Attack(null, m_targetStatic);
            return true;
        }
        if (m_follow != null)
        {
            MoveTo(dt, m_follow.transform.position, 3f);
            return true;
        }
        Vector3 patrol;
        if (GetPatrolPoint(out patrol)) MoveTo(dt, patrol, m_randomMoveRange);
        return true;
    }

    private Character FindEnemy()
    {
        Character best = null;
        float bestDist = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_character || c.IsDead() || !m_character.IsEnemy(c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d <= bestDist) { best = c; bestDist = d; }
        }
        return best;
    }

    private void Attack(Character target, StaticTarget piece)
    {
        if (m_attackTimer > 0f) return;
        m_attackTimer = m_attackInterval;
        // A flat blunt hit every m_attackInterval seconds; the game's MonsterAI attacks with the
        // creature's weapon items.
        HitData hit = new HitData();
        hit.m_damage.m_blunt = m_attackDamage;
        hit.m_point = target != null ? target.transform.position : piece.transform.position;
        Vector3 dir = hit.m_point - transform.position;
        hit.m_dir = dir.magnitude > 0f ? dir / dir.magnitude : Vector3.zero;
        hit.SetAttacker(m_character);
        m_character.GetSEMan().ModifyAttack(Skills.SkillType.Unarmed, ref hit);
        if (target != null) target.Damage(hit);
        else
        {
            WearNTear wear = piece.GetComponent<WearNTear>();
            if (wear != null) wear.Damage(hit);
        }
    }
}

// Something a creature may attack that is not a creature (a built piece).
public class StaticTarget : MonoBehaviour
{
}
