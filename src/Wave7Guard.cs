using UnityEngine;

namespace AdminPanelCompanion
{
    // Progression guard: a flag raised on a player is audited and told to the online admins.
    internal static class Wave7Guard
    {
        internal static void ProgressionFlag(string platformId, long uid, string text, Vector3 pos)
        {
            ZNetPeer peer = Wave9.PeerByUid(uid);
            string name = peer != null ? (peer.m_playerName ?? "?") : "?";
            CompanionPlugin.SrvAudit(0L, "ProgressionFlag", name + " (" + platformId + ") " + text + " at " + Wave9.Vec(pos));
            Wave1Moderation.NotifyOnlineAdmins("Progression flag: " + name + " (" + platformId + ") " + text);
        }
    }
}
