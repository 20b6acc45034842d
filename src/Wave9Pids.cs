using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AdminPanelCompanion
{
    // =====================================================================================
    // Persistent player directory: player id -> platform id, name, and the tick a player was last
    // observed on this server. "Seen" means present among the ready peers (or the local player on a
    // listen host).
    //
    // Observations are checked every 30 s and written to the feature store when a row changed, or at
    // most every 5 minutes otherwise.
    //
    // Rows are never removed: a player who left still exists server-side, so dropping their row would
    // make "default to wherever you last saw them" impossible.
    // =====================================================================================
    internal static class Wave9Pids
    {
        private const string Tbl = "w9_pids";
        private const string SinceKey = "_since";
        private const float Period = 30f;
        private const float SaveEvery = 300f;
        private static float _next;
        private static float _nextSave;

        /// <summary>
        /// Returns 0-free ticks: a stored value that fails to parse or is not positive falls back
        /// to the current time, so callers always get a usable start point.
        /// </summary>
        internal static long Since() // ticks since the directory started; the current time when there is no record yet
        {
            string v;
            if (FeatureStore.Ready && FeatureStore.Table(Tbl).TryGetValue(SinceKey, out v))
            {
                long t = Wave9.ParseLong(v, 0);
                if (t > 0) { return t; }
            }
            return DateTime.UtcNow.Ticks;
        }

        internal static void Tick()
        {
            // Throttled to one pass per Period (30 s) of unscaled time, so pausing or slowing game
            // time does not stall observations.
            if (!Wave9.IsServer || Time.unscaledTime < _next) { return; }
            _next = Time.unscaledTime + Period;
            // The next pass is scheduled before the store check, so an unready store is retried
            // only after another full period.
            if (!FeatureStore.Ready) { return; }

            Dictionary<string, string> t = FeatureStore.Table(Tbl);
            string now = Wave9.I(DateTime.UtcNow.Ticks);
            bool changed = false, dirty = false;
            // The start marker is written once and never overwritten, so Since() keeps the
            // earliest tick the directory began.
            if (!t.ContainsKey(SinceKey)) { t[SinceKey] = now; dirty = true; }

            foreach (ZNetPeer p in Wave9.ReadyPeers())
            {
                long pid = Wave9.PeerPlayerId(p);
                if (pid == 0) { continue; }
                dirty |= Put(t, pid, Wave9.PeerId(p), p.m_playerName ?? "?", now);
                // Any observed player counts as a change so the fresh tick is eventually saved,
                // even when no identity field differed.
                changed = true;
            }
            // A listen host is never a ZNetPeer - it is not connected to itself - so it would otherwise
            // be permanently "Never seen".
            if (Player.m_localPlayer != null && ZNet.instance != null && !ZNet.instance.IsDedicated())
            {
                long pid = Player.m_localPlayer.GetPlayerID();
                if (pid != 0) { dirty |= Put(t, pid, "HOST", Player.m_localPlayer.GetPlayerName(), now); changed = true; }
            }

            // Identity changes save at once; a tick-only refresh waits for the SaveEvery window,
            // at most one such write per 300 s.
            if (dirty || (changed && Time.unscaledTime >= _nextSave))
            {
                FeatureStore.SaveTable(Tbl);
                _nextSave = Time.unscaledTime + SaveEvery;
            }
        }

        private static bool Put(Dictionary<string, string> table, long pid, string platformId, string name, string now)
        {
            string key = Wave9.I(pid);
            string prev;
            // Always rewrite the row with the new ticks, but only report a change when the platform id
            // or name differ from what was stored.
            bool same = table.TryGetValue(key, out prev) && prev.StartsWith(Wave9.Pack(platformId, name, ""), StringComparison.Ordinal);
            // The ticks field is packed empty in the comparison, so the prefix check matches only
            // the platform id and name parts.
            table[key] = Wave9.Pack(platformId, name, now);
            return !same;
        }

        /// <summary>Live peer when connected; otherwise the directory.</summary>
        internal static Who Lookup(long playerId, Dictionary<long, ZNetPeer> onlineByPid)
        {
            Who w = new Who { PlayerId = playerId };
            ZNetPeer p;
            // An online peer wins over the directory, and its last-seen time is reported as now.
            if (onlineByPid != null && onlineByPid.TryGetValue(playerId, out p))
            {
                w.Online = true; w.PlatformId = Wave9.PeerId(p); w.Name = p.m_playerName ?? "?";
                w.LastSeenTicks = DateTime.UtcNow.Ticks;
                return w;
            }
            string v;
            if (FeatureStore.Table(Tbl).TryGetValue(Wave9.I(playerId), out v))
            {
                string[] f = Wave9.Unpack(v, 3);
                w.PlatformId = f[0]; w.Name = f[1]; w.LastSeenTicks = Wave9.ParseLong(f[2], 0);
                // The presence record may be newer than the last directory observation.
                long extra = PresenceLastSeen(w.PlatformId);
                if (extra > w.LastSeenTicks) { w.LastSeenTicks = extra; }
            }
            return w;
        }

        internal static Dictionary<long, ZNetPeer> OnlineByPid()
        {
            Dictionary<long, ZNetPeer> d = new Dictionary<long, ZNetPeer>();
            foreach (ZNetPeer p in Wave9.ReadyPeers())
            {
                long pid = Wave9.PeerPlayerId(p);
                // Peers without a resolved player id are left out; a duplicate player id keeps the
                // last peer enumerated.
                if (pid != 0) { d[pid] = p; }
            }
            return d;
        }

        /// <summary>
        /// Last tick the presence table has on record for this client, or 0.
        /// Value layout: "platform|ticks|...".
        /// </summary>
        internal static long PresenceLastSeen(string platformId)
        {
            // "?" and "HOST" are placeholders written by the directory, not real platform ids, so
            // they never match a presence row.
            if (string.IsNullOrEmpty(platformId) || platformId == "?" || platformId == "HOST") { return 0; }
            try
            {
                Dictionary<string, string> t = FeatureStore.Table("presence");
                string v;
                // Looked up by the full platform id first, then by the bare id.
                if (!t.TryGetValue(platformId, out v) && !t.TryGetValue(CompanionPlugin.FeatureBareId(platformId), out v)) { return 0; }
                string[] f = (v ?? "").Split('|');
                // A row lacking a ticks field, or with a non-positive or unparsable one, reads as
                // 0 rather than failing the lookup.
                if (f.Length < 2) { return 0; }
                long ticks;
                return long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) && ticks > 0 ? ticks : 0;
            }
            catch (Exception) { return 0; }
        }

        internal sealed class Who
        {
            public long PlayerId;
            public string PlatformId = "", Name = "";
            public bool Online;
            public long LastSeenTicks;
        }
    }
}
