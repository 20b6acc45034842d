// Stand-in for the game: ZNetPeer, one connected peer as the server sees it (or, on a
// client, the server): its uid, socket, player name and id, character ZDO and reference position.
// Nothing goes over a network here: what is sent to the peer is kept in its outbox, which the host
// reads.
using System.Collections.Generic;
using UnityEngine;

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos = Vector3.zero;
    public string m_playerName = "";
    public long m_playerID;
    public ZDOID m_characterID = ZDOID.None;

    // Everything sent to this peer, oldest first (host side).
    public readonly List<RoutedMessage> m_outbox = new List<RoutedMessage>();

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_server = server;
        m_rpc = new ZRpc();
        m_rpc.m_peer = this;
    }

    public bool IsReady()
    {
        return m_uid != 0L;
    }

    // Sends a routed RPC to this peer: it lands in the outbox.
    public void Send(ZRoutedRpc.RoutedRPCData data)
    {
        m_outbox.Add(new RoutedMessage(data));
    }

    // One routed RPC as it went to the peer (host side).
    public sealed class RoutedMessage
    {
        public readonly string Method;
        public readonly ZDOID TargetZDO;
        // The whole message as it went on the wire (RoutedRPCData.Serialize).
        public readonly byte[] Bytes;
        private readonly byte[] m_parameters;

        public RoutedMessage(ZRoutedRpc.RoutedRPCData data)
        {
            Method = ZRoutedRpc.GetMethodName(data.m_methodHash);
            TargetZDO = data.m_targetZDO;
            m_parameters = data.m_parameters.GetArray();
            ZPackage wire = new ZPackage();
            data.Serialize(wire);
            Bytes = wire.GetArray();
        }

        // The parameter package, read from its start (a fresh copy on every call).
        public ZPackage GetParameters()
        {
            return new ZPackage(m_parameters);
        }

        public int Size
        {
            get { return Bytes.Length; }
        }

        // The first parameter as a package (the form the companion's replies take), or null.
        public ZPackage GetPackageParameter()
        {
            try { return GetParameters().ReadPackage(); }
            catch (System.Exception) { return null; }
        }

        // A message shown on the peer's screen ("ShowMessage": int type, string text).
        public bool TryGetShownMessage(out MessageHud.MessageType type, out string text)
        {
            type = MessageHud.MessageType.TopLeft;
            text = null;
            if (Method != MessageHud.ShowMessageRpc) return false;
            try
            {
                ZPackage p = GetParameters();
                type = (MessageHud.MessageType)p.ReadInt();
                text = p.ReadString();
                return true;
            }
            catch (System.Exception) { return false; }
        }
    }
}
