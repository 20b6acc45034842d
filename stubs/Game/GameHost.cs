// Host side (not part of the game): what the game's startup and main loop would do around the
// plugin, for the example program and the tests. It builds a session's world objects, wakes ZNet,
// delivers routed RPCs from peers as from the network, and runs frames.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GameHost
{
    private static GameObject s_root;
    private static readonly List<MonoBehaviour> s_updaters = new List<MonoBehaviour>();

    // The object holding the session's game components (ZNetScene, ZoneSystem, EnvMan, ...).
    public static GameObject Root
    {
        get { return s_root; }
    }

    // Builds the game objects of a session on world worldName - ZNetScene, ZoneSystem, EnvMan,
    // RandEventSystem, Chat (and MessageHud when the process has a player of its own) - and sets up
    // the ZNet that WakeNet starts: server or client, dedicated or not, this process's uid.
    public static void CreateWorld(string worldName, bool server = true, bool dedicated = true, long uid = 1L, string seedName = null)
    {
        Shutdown();
        ZNet.SetServer(server, dedicated, uid);
        ZNet.SetWorld(new World(worldName, seedName ?? worldName));
        s_root = new GameObject("_GameMain");
        s_root.AddComponent<ZNetScene>();
        s_root.AddComponent<ZoneSystem>();
        s_root.AddComponent<EnvMan>();
        s_root.AddComponent<RandEventSystem>();
        s_root.AddComponent<Chat>();
        if (!server || !dedicated) s_root.AddComponent<MessageHud>();
    }

    // Starts the network session: adds ZNet (its Awake - and every postfix on it - runs now).
    public static ZNet WakeNet()
    {
        if (s_root == null) throw new InvalidOperationException("CreateWorld first.");
        return s_root.AddComponent<ZNet>();
    }

    // A player connects (see ZNet.AddPeer).
    public static ZNetPeer AddPeer(long uid, string platformId, string playerName, Vector3 pos, long playerID = 0L)
    {
        return ZNet.instance.AddPeer(uid, platformId, playerName, pos, playerID);
    }

    // A routed RPC from a connected peer to this process, as it arrives from the network.
    public static void Deliver(long fromUid, string method, params object[] parameters)
    {
        Deliver(fromUid, ZNet.instance.GetUID(), ZDOID.None, method, parameters);
    }

    // A routed RPC from a connected peer to any target (a uid, or ZRoutedRpc.Everybody, and a ZDO or
    // ZDOID.None), as it arrives from the network: through ZRoutedRpc.RPC_RoutedRPC.
    public static void Deliver(long fromUid, long targetUid, ZDOID targetZDO, string method, params object[] parameters)
    {
        ZNetPeer peer = ZNet.instance.GetPeer(fromUid);
        if (peer == null) throw new ArgumentException("No peer with uid " + fromUid);
        ZRoutedRpc.NoteMethodName(method);
        ZRoutedRpc.RoutedRPCData data = new ZRoutedRpc.RoutedRPCData();
        data.m_msgID = fromUid + (++s_msgSeq);
        data.m_senderPeerID = fromUid;
        data.m_targetPeerID = targetUid;
        data.m_targetZDO = targetZDO;
        data.m_methodHash = method.GetStableHashCode();
        RpcParams.Serialize(data.m_parameters, parameters ?? new object[0]);
        ZPackage pkg = new ZPackage();
        data.Serialize(pkg);
        pkg.SetPos(0);
        ZRoutedRpc.instance.RPC_RoutedRPC(peer.m_rpc, pkg);
    }

    private static long s_msgSeq;

    // Host side: a behaviour whose Update runs every frame (the loader's plugin, for one).
    public static void AddUpdater(MonoBehaviour behaviour)
    {
        if (behaviour != null && !s_updaters.Contains(behaviour)) s_updaters.Add(behaviour);
    }

    // One frame of dt seconds: the clocks move on, each updater's Update runs, then the fixed step
    // of the characters and their AI (Character.FixedUpdateAll).
    public static void Frame(float dt)
    {
        Time.time += dt;
        Time.unscaledTime += dt;
        Time.frameCount++;
        s_updaters.RemoveAll(b => b == null);
        foreach (MonoBehaviour b in s_updaters.ToArray())
            if (b != null && b.enabled && b.gameObject.activeInHierarchy) UnityEngine.Object.CallMessage(b, "Update");
        Character.FixedUpdateAll(dt);
    }

    // Frames of dt seconds until `seconds` of game time have passed.
    public static void Run(float seconds, float dt = 0.1f)
    {
        int n = Mathf.Max(1, Mathf.CeilToInt(seconds / dt - 0.0001f));
        for (int i = 0; i < n; i++) Frame(dt);
    }

    // Ends the session: its objects are destroyed, the game's instances cleared and the game clock set
    // back to 0; the real-time clock (unscaledTime) runs on, as the engine's does for the process.
    // Registered updaters are dropped.
    public static void Shutdown()
    {
        s_updaters.Clear();
        // The characters loaded in the session (and their AI) go with it.
        foreach (Character c in Character.GetAllCharacters()) UnityEngine.Object.Destroy(c.gameObject);
        if (s_root != null) UnityEngine.Object.Destroy(s_root);
        s_root = null;
        ZNet.instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
        ZNetScene.instance = null;
        ZoneSystem.instance = null;
        EnvMan.instance = null;
        RandEventSystem.instance = null;
        Chat.instance = null;
        MessageHud.instance = null;
        WorldGenerator.Deinitialize();
        Time.time = 0f;
        Time.frameCount = 0;
    }
}
