// Stand-in for the game: ZRpc, the direct connection to one peer. Routed RPCs from that
// peer arrive through it (ZRoutedRpc.RPC_RoutedRPC gets the ZRpc they came by).
public class ZRpc
{
    internal ZNetPeer m_peer;
}
