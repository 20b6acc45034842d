using System.Text;
using UnityEngine;

namespace AdminPanelCompanion
{
    // Small shared tools: who sent a call, where the sender stands, text cleaning and messages.
    internal static class Wave8Toolkit
    {
        // The server's own uid: its session id on the server, the server peer's uid on a client.
        internal static bool SenderIsTrustedServer(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null || sender == 0L) return false;
            if (net.IsServer()) return sender == ZDOMan.GetSessionID();
            ZNetPeer server = net.GetServerPeer();
            return server != null && server.m_uid == sender;
        }

        internal static Vector3 SenderPosition(long sender)
        {
            if (Wave9.IsHostUid(sender)) return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            ZNetPeer peer = Wave9.PeerByUid(sender);
            return peer != null ? Wave9.PeerPos(peer) : Vector3.zero;
        }

        // null -> "", control characters out, trimmed, at most max characters.
        internal static string CleanText(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s) if (!char.IsControl(c)) sb.Append(c);
            string r = sb.ToString().Trim();
            return r.Length > max ? r.Substring(0, max).TrimEnd() : r;
        }

        // Letters, digits, '_', '-' and '.' only, at most max characters.
        internal static string CleanName(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (sb.Length >= max) break;
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.') sb.Append(c);
            }
            return sb.ToString();
        }

        // A centre message to everybody: every connected player, and the listen host.
        internal static void AnnounceAll(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (ZRoutedRpc.instance != null)
                foreach (ZNetPeer peer in Wave9.ReadyPeers())
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "ShowMessage", new object[] { (int)MessageHud.MessageType.Center, text });
            if (ZNet.instance != null && !ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }

        internal static void SendTopLeft(long uid, string text)
        {
            Show(uid, MessageHud.MessageType.TopLeft, text);
        }

        // A message shown to one player: the listen host's own player locally, a peer through the
        // game's "ShowMessage" RPC.
        internal static void Show(long uid, MessageHud.MessageType type, string text)
        {
            if (uid == 0L || string.IsNullOrEmpty(text)) return;
            if (Wave9.IsHostUid(uid))
            {
                if (Player.m_localPlayer != null) Player.m_localPlayer.Message(type, text);
                return;
            }
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, "ShowMessage", new object[] { (int)type, text });
        }
    }
}
