// Stand-in for the game: wards, portals, vehicles, beds and tame creatures.
using System.Runtime.CompilerServices;
using UnityEngine;

// A ward: on or off ("enabled") and whose it is ("creatorName") on its ZDO; protects m_radius.
public class PrivateArea : MonoBehaviour
{
    private static readonly int KeyEnabled = "enabled".GetStableHashCode();
    private static readonly int KeyCreatorName = "creatorName".GetStableHashCode();

    public float m_radius = 32f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Setup(string name)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.Set(KeyCreatorName, name ?? "");
    }

    public void SetEnabled(bool enabled)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.Set(KeyEnabled, enabled);
    }
}

// A portal: it sends a player to the portal its ZDO is connected to.
public class TeleportWorld : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public ZDO GetTarget()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || ZDOMan.instance == null) return null;
        ZDOID target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        return target.IsNone() ? null : ZDOMan.instance.GetZDO(target);
    }

    // The player steps through: out at the linked portal, a little in front of it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        if (player == null) return;
        ZDO target = GetTarget();
        if (target == null)
        {
            player.Message(MessageHud.MessageType.Center, "This portal is not connected.");
            return;
        }
        Quaternion rot = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rot * new Vector3(0f, 0f, 1.5f), rot, true);
    }
}

public class Ship : MonoBehaviour
{
}

// A cart.
public class Vagon : MonoBehaviour
{
}

public class Bed : MonoBehaviour
{
}

// A creature that can be tamed: tamed ("tamed") and its given name ("TamedName") on its ZDO.
public class Tameable : MonoBehaviour
{
    private static readonly int KeyTamedName = "TamedName".GetStableHashCode();

    private ZNetView m_nview;
    private Character m_character;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    public void Tame()
    {
        if (m_character != null) m_character.SetTamed(true);
    }

    public void SetName(string name)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.Set(KeyTamedName, name ?? "");
    }
}
