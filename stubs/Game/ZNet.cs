// Stand-in for the game: ZNet, the network session - server or client, dedicated or
// listen - with its world, its peers, the admin and ban lists and the world clock. Awake sets up
// the routed RPCs (ZRoutedRpc.instance) and the object store (ZDOMan.instance) for the session the
// host configured before waking it. Peers are added by the host; there is no network.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // The session the next Awake starts (host side, set before the ZNet component is added).
    private static bool s_isServer = true;
    private static bool s_isDedicated = true;
    private static long s_uid = 1L;
    private static World s_world;

    private bool m_isServer;
    private bool m_isDedicated;
    private long m_uid;
    private World m_world;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    // Platform ids (socket host names) on the game's admin and ban lists.
    public SyncedList m_adminList = new SyncedList();
    public SyncedList m_bannedList = new SyncedList();

    // World time at Time.time 0, in seconds (host side: picks the time of day).
    public double m_netTimeStart;

    public ZRoutedRpc m_routedRpc;
    public ZDOMan m_zdoMan;

    // Host side: what the next ZNet to wake will be. uid is this process's session id (and its
    // routed RPC uid); a dedicated server is a server with no player of its own.
    public static void SetServer(bool server, bool dedicated, long uid)
    {
        s_isServer = server;
        s_isDedicated = server && dedicated;
        s_uid = uid;
    }

    // Host side: the world the next ZNet to wake runs.
    public static void SetWorld(World world)
    {
        s_world = world;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_isServer = s_isServer;
        m_isDedicated = s_isDedicated;
        m_uid = s_uid;
        m_world = s_world;
        ZDOMan.SetSessionID(m_uid);
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(m_uid);
        m_zdoMan = new ZDOMan();
        if (m_world != null) WorldGenerator.Initialize(m_world);
        if (ZoneSystem.instance != null) ZoneSystem.instance.RegisterRpcs(m_routedRpc);
        if (Chat.instance != null) Chat.instance.RegisterRpcs(m_routedRpc);
        if (MessageHud.instance != null) MessageHud.instance.RegisterRpcs(m_routedRpc);
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
    }

    public bool IsServer()
    {
        return m_isServer;
    }

    public bool IsDedicated()
    {
        return m_isDedicated;
    }

    // This process's uid (its session id).
    public long GetUID()
    {
        return m_uid;
    }

    public string GetWorldName()
    {
        return m_world != null ? m_world.m_name : null;
    }

    // World time in seconds.
    public double GetTimeSeconds()
    {
        return m_netTimeStart + Time.time;
    }

    public List<ZNetPeer> GetPeers()
    {
        return m_peers;
    }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer p in m_peers) if (p.m_uid == uid) return p;
        return null;
    }

    // On a client, the server it is connected to.
    public ZNetPeer GetServerPeer()
    {
        if (m_isServer) return null;
        foreach (ZNetPeer p in m_peers) if (p.m_server) return p;
        return null;
    }

    // Takes a platform id off the ban list.
    public void Unban(string user)
    {
        m_bannedList.Remove(user);
    }

    // ---- host side: peers ----

    // A player connects: a peer with this uid and platform id (socket host name), its character ZDO
    // ("Player", owned by the peer, "playerID" and "playerName" set) standing at pos.
    public ZNetPeer AddPeer(long uid, string hostName, string playerName, Vector3 pos, long playerID = 0L)
    {
        ZNetPeer peer = new ZNetPeer(new HostSocket(hostName), false);
        peer.m_uid = uid;
        peer.m_playerName = playerName ?? "";
        peer.m_refPos = pos;
        peer.m_playerID = playerID;
        if (m_zdoMan != null)
        {
            ZDO character = m_zdoMan.CreateNewZDO(pos, "Player".GetStableHashCode());
            character.SetOwner(uid);
            character.Persistent = false;
            character.Set("playerID".GetStableHashCode(), playerID);
            character.Set("playerName".GetStableHashCode(), peer.m_playerName);
            peer.m_characterID = character.m_uid;
        }
        m_peers.Add(peer);
        return peer;
    }

    // On a client: the connection to the server, whose uid is serverUid.
    public ZNetPeer AddServerPeer(long serverUid, string hostName)
    {
        ZNetPeer peer = new ZNetPeer(new HostSocket(hostName), true);
        peer.m_uid = serverUid;
        m_peers.Add(peer);
        return peer;
    }

    // Moves a peer (its character ZDO and reference position).
    public void MovePeer(long uid, Vector3 pos)
    {
        ZNetPeer peer = GetPeer(uid);
        if (peer == null) return;
        peer.m_refPos = pos;
        ZDO character = m_zdoMan != null ? m_zdoMan.GetZDO(peer.m_characterID) : null;
        if (character != null) character.SetPosition(pos);
    }
}

// Stand-in for the game: a list of ids the server keeps (admins, bans).
public class SyncedList
{
    private readonly List<string> m_list = new List<string>();

    public bool Contains(string s)
    {
        return s != null && m_list.Contains(s);
    }

    public void Add(string s)
    {
        if (!string.IsNullOrEmpty(s) && !m_list.Contains(s)) m_list.Add(s);
    }

    public void Remove(string s)
    {
        m_list.Remove(s);
    }
}
