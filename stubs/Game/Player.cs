// Stand-in for the game: a player character. Its player id and name are on its ZDO
// ("playerID", "playerName"), as are its PvP choice ("pvp") and its death ("dead").
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    private static readonly int KeyPlayerId = "playerID".GetStableHashCode();
    private static readonly int KeyPlayerName = "playerName".GetStableHashCode();
    private static readonly int KeyPvp = "pvp".GetStableHashCode();

    // The player this process plays (null on a dedicated server).
    public static Player m_localPlayer;

    private static readonly List<Player> s_players = new List<Player>();

    // The prefab of the grave a dying player leaves (a Container and a TombStone).
    public GameObject m_tombstone;

    private string m_playerName = "";
    private bool m_pvp;
    private Skills m_skills;

    protected override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>();
        s_players.Add(this);
        if (m_nview != null && m_nview.GetZDO() != null)
            m_nview.Register<Vector3, Quaternion, bool>("RPC_TeleportPlayer", RPC_TeleportPlayer);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers()
    {
        s_players.RemoveAll(p => p == null);
        return new List<Player>(s_players);
    }

    public override bool IsPlayer()
    {
        return true;
    }

    // ---- identity ----

    public void SetPlayerID(long playerID, string name)
    {
        m_playerName = name ?? "";
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        zdo.Set(KeyPlayerId, playerID);
        zdo.Set(KeyPlayerName, m_playerName);
    }

    public long GetPlayerID()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetLong(KeyPlayerId, 0L) : 0L;
    }

    public string GetPlayerName()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null && !IsOwner()) return zdo.GetString(KeyPlayerName, "");
        return m_playerName;
    }

    public Skills GetSkills()
    {
        return m_skills;
    }

    // Carry limit with the status effects' additions.
    public float GetMaxCarryWeight()
    {
        float limit = 300f;
        m_seman.ModifyMaxCarryWeight(300f, ref limit);
        return limit;
    }

    // ---- messages ----

    // A message for this player appears on this process's screen when it is the local player.
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool flag = false)
    {
        if (this != m_localPlayer || string.IsNullOrEmpty(msg) || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg);
    }

    // ---- PvP ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPVP(bool enabled)
    {
        m_pvp = enabled;
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.Set(KeyPvp, enabled);
    }

    public bool IsPVPEnabled()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null && !IsOwner()) return zdo.GetBool(KeyPvp, false);
        return m_pvp;
    }

    // One player hurts another only when both have PvP on.
    protected override bool CanBeHitBy(Character attacker)
    {
        Player other = attacker as Player;
        if (other == null || other == this) return true;
        return IsPVPEnabled() && other.IsPVPEnabled();
    }

    // ---- moving ----

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsDead()) return false;
        SetPosition(pos);
        transform.rotation = rot;
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.SetRotation(rot);
        return true;
    }

    private void RPC_TeleportPlayer(long sender, Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (!IsOwner()) return;
        TeleportTo(pos, rot, distantTeleport);
    }

    // ---- dying ----

    public override bool IsDead()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null && zdo.GetBool(KeyDead, false);
    }

    // The player falls: the ZDO is marked dead, the grave takes the inventory, effects end.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(KeyDead, true);
        zdo.Set(KeyHealth, 0f);
        CreateTombStone();
        m_seman.RemoveAllStatusEffects();
    }

    // Leaves a grave holding everything the player carried; nothing when the inventory is empty
    // or no grave prefab is set.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0 || m_tombstone == null) return;
        UnequipAllItems();
        GameObject grave = Object.Instantiate(m_tombstone, transform.position, transform.rotation);
        Container container = grave.GetComponent<Container>();
        if (container != null) container.GetInventory().MoveAll(m_inventory);
        TombStone stone = grave.GetComponent<TombStone>();
        if (stone != null) stone.Setup(GetPlayerName(), GetPlayerID());
    }

    // Builds a piece from its prefab at a spot; the piece is credited to this player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (piece == null) return false;
        GameObject go = Object.Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        PrivateArea ward = go.GetComponent<PrivateArea>();
        if (ward != null) ward.Setup(GetPlayerName());
        return true;
    }
}
