/*
 * Passes each chat message that reaches the server's Chat.RPC_ChatMessage on to ChatSeen
 * subscribers, after the game's own handler has run.
 */
using System;
using HarmonyLib;

namespace AdminPanelCompanion
{
    // Chat seen by the server, taken from the game's own chat handling.
    internal static class Wave1Chat
    {
        internal static event Action<long, string> ChatSeen;

        [HarmonyPatch(typeof(Chat), "RPC_ChatMessage")]
        internal static class ChatWatch
        {
            [HarmonyPostfix]
            private static void Postfix(long sender, string text)
            {
                Action<long, string> seen = ChatSeen;
                // Nothing is raised off the server; null text arrives as empty, and a subscriber's
                // exception is logged under a throttle key, never reaching chat handling.
                if (seen == null || !Wave9.IsServer) return;
                try { seen(sender, text ?? ""); }
                catch (Exception e) { Wave9.ThrottledLog("chat-seen", "Chat watch failed: " + e.Message); }
            }
        }
    }
}
