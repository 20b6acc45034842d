namespace AdminPanelCompanion
{
    // Messages to players: a centre message to one player, a top-left note to every online admin.
    internal static class Wave1Moderation
    {
        internal static void SendPlayerText(long uid, string text)
        {
            Wave8Toolkit.Show(uid, MessageHud.MessageType.Center, text);
        }

        // Every online admin gets the note, the listen host included.
        internal static void NotifyOnlineAdmins(string text)
        {
            if (string.IsNullOrEmpty(text) || !Wave9.IsServer) return;
            foreach (ZNetPeer peer in Wave9.ReadyPeers())
                if (CompanionPlugin.FeatureIsAdminId(Wave9.PeerId(peer))) Wave8Toolkit.SendTopLeft(peer.m_uid, text);
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, text);
        }
    }
}
