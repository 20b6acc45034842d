// Stand-in for the game: a living creature or player. Its health, maximum health and
// level live on its ZDO ("health", "max_health", "level"); hits arrive as the routed RPC
// "RPC_Damage" on the character's ZDO and are applied by the ZDO's owner.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    protected static readonly int KeyHealth = "health".GetStableHashCode();
    protected static readonly int KeyMaxHealth = "max_health".GetStableHashCode();
    protected static readonly int KeyLevel = "level".GetStableHashCode();
    protected static readonly int KeyTamed = "tamed".GetStableHashCode();
    protected static readonly int KeyDead = "dead".GetStableHashCode();

    private static readonly List<Character> s_characters = new List<Character>();

    // Health at level 1; each level adds this much again.
    public float m_health = 10f;
    public float m_runSpeed = 7f;
    // The global key a kill of this creature sets (bosses: "defeated_<name>").
    public string m_defeatSetGlobalKey = "";
    // When true the AI picks no targets of its own.
    public bool m_aiCannotTargetOthers;

    protected ZNetView m_nview;
    protected SEMan m_seman;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        s_characters.Add(this);
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        if (m_nview.IsOwner() && zdo.GetFloat(KeyMaxHealth, 0f) <= 0f)
        {
            SetupMaxHealth();
            SetHealth(GetMaxHealth());
        }
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<float, bool>("RPC_Heal", RPC_Heal);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    // Every character whose object still exists.
    public static List<Character> GetAllCharacters()
    {
        s_characters.RemoveAll(c => c == null);
        return new List<Character>(s_characters);
    }

    // The host's fixed step: each character it owns runs its effects, then each AI it owns thinks.
    public static void FixedUpdateAll(float dt)
    {
        foreach (Character c in GetAllCharacters()) c.UpdateCharacter(dt);
        foreach (BaseAI ai in BaseAI.GetAllInstances()) ai.UpdateOwned(dt);
    }

    protected virtual void UpdateCharacter(float dt)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_seman.Update(dt);
    }

    public ZDOID GetZDOID()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.m_uid : ZDOID.None;
    }

    public bool IsOwner()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    // ---- health and level, kept on the ZDO ----

    public float GetHealth()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetFloat(KeyHealth, GetMaxHealth()) : GetMaxHealth();
    }

    public void SetHealth(float health)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        zdo.Set(KeyHealth, Mathf.Min(health, GetMaxHealth()));
    }

    public float GetMaxHealth()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        float byLevel = m_health * GetLevel();
        return zdo != null ? zdo.GetFloat(KeyMaxHealth, byLevel) : byLevel;
    }

    public void SetMaxHealth(float health)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        zdo.Set(KeyMaxHealth, health);
        if (GetHealth() > health) zdo.Set(KeyHealth, health);
    }

    // Maximum health from the base health and the level; a character at full health stays full.
    protected void SetupMaxHealth()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        bool full = zdo.GetFloat(KeyMaxHealth, 0f) <= 0f || GetHealth() >= GetMaxHealth();
        SetMaxHealth(m_health * GetLevel());
        if (full) zdo.Set(KeyHealth, GetMaxHealth());
    }

    public int GetLevel()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetInt(KeyLevel, 1) : 1;
    }

    public void SetLevel(int level)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || level < 1) return;
        zdo.Set(KeyLevel, level);
        SetupMaxHealth();
    }

    public virtual bool IsDead()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return false;
        return zdo.GetBool(KeyDead, false) || zdo.GetFloat(KeyHealth, 1f) <= 0f;
    }

    public bool IsTamed()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null && zdo.GetBool(KeyTamed, false);
    }

    public void SetTamed(bool tamed)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.Set(KeyTamed, tamed);
    }

    // Wild creatures and players are enemies; a tame creature sides with the players.
    public bool IsEnemy(Character other)
    {
        if (other == null || other == this) return false;
        bool meWild = !IsPlayer() && !IsTamed();
        bool otherWild = !other.IsPlayer() && !other.IsTamed();
        return meWild != otherWild;
    }

    // Run speed with the status effects' speed changes.
    public float GetMoveSpeed()
    {
        float speed = m_runSpeed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed);
        return speed;
    }

    // Moves the character (object and ZDO) to a point.
    public void SetPosition(Vector3 pos)
    {
        transform.position = pos;
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.SetPosition(pos);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool flag = false)
    {
    }

    // ---- damage ----

    // Sends the hit to whoever owns this character, as the game does.
    public void Damage(HitData hit)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || hit == null || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), zdo.m_uid, "RPC_Damage", new object[] { hit });
    }

    protected virtual bool CanBeHitBy(Character attacker)
    {
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsDead()) return;
        Character attacker = hit.GetAttacker();
        if (!CanBeHitBy(attacker)) return;
        HitData.DamageTypes damage = hit.m_damage;
        m_seman.ApplyDamageMods(ref damage);
        float total = damage.GetTotalDamage();
        if (total <= 0f) return;
        ZDO zdo = m_nview.GetZDO();
        // A creature remembers which players fought it.
        Player byPlayer = attacker as Player;
        if (byPlayer != null && !IsPlayer())
            zdo.Set(ZDOVars.s_attackers.ToString(CultureInfo.InvariantCulture) + byPlayer.GetPlayerName(), true);
        float health = GetHealth() - total;
        zdo.Set(KeyHealth, health);
        if (health <= 0f) OnDeath();
    }

    protected void RPC_Heal(long sender, float hp, bool showText)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsDead() || hp <= 0f) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    // A creature that dies sets its defeat key and is removed from the world.
    protected virtual void OnDeath()
    {
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null)
            ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        m_nview.Destroy();
    }
}
