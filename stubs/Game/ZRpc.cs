// Stand-in for the game: ZRpc, the direct connection to one peer. Routed RPCs from that
// peer arrive through it (ZRoutedRpc.RPC_RoutedRPC gets the ZRpc they came by).
public class ZRpc
{
    private readonly ISocket m_socket;
    internal ZNetPeer m_peer;

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket()
    {
        return m_socket;
    }

    public ZNetPeer GetPeer()
    {
        return m_peer;
    }
}
