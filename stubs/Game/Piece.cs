// Stand-in for the game: a built piece, a cost entry of a recipe, and the wear of a piece that
// can be damaged. The builder's player id is on the ZDO ("creator"); a damageable piece keeps its
// health on the ZDO ("health") and takes hits as the routed RPC "RPC_Damage".
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    private static readonly int KeyCreator = "creator".GetStableHashCode();

    public class Requirement
    {
        public ItemDrop m_resItem;
    }

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void SetCreator(long uid)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.Set(KeyCreator, uid);
    }
}

public class WearNTear : MonoBehaviour
{
    private static readonly int KeyHealth = "health".GetStableHashCode();

    public float m_health = 100f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public float GetHealth()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetFloat(KeyHealth, m_health) : m_health;
    }

    public void Damage(HitData hit)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || hit == null || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), zdo.m_uid, "RPC_Damage", new object[] { hit });
    }

    // The owner takes the hit off the piece's health; at none left the piece is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        float health = GetHealth() - total;
        m_nview.GetZDO().Set(KeyHealth, health);
        if (health <= 0f) m_nview.Destroy();
    }
}
