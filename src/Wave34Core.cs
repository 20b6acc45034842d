/*
 * Holds the companion's per-tick logic and a queue of Discord posts. Tick is meant to be called
 * repeatedly: on a client it sends AP_SrvHello once per ZNet, and on the server it keeps connect
 * times and hello receipts in step with the live peers, then scans player characters for the dead
 * flag. A newly dead character is written to the deaths table and passed to OnDeath handlers once,
 * until it is alive or gone again. Enqueue turns a title, text and colour into embed JSON and puts
 * it, with the webhook URL, on a blocking queue drained by one background thread started on first
 * use. ResetSession clears the hello, connect and death state so nothing carries into the next
 * session.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using BepInEx.Configuration;
using UnityEngine;

namespace AdminPanelCompanion
{
    // The companion core:
    //   - handshake: a client running the companion sends AP_SrvHello once it is connected;
    //   - deaths: every death the server sees goes to table "deaths", then to OnDeath;
    //   - Discord: messages queued for the configured webhook, posted by a background sender.
    internal static class Wave34Core
    {
        internal sealed class DeathInfo
        {
            public string PlatformId;
            public string PlayerName;
            public Vector3 Pos;
        }

        internal static event Action<DeathInfo> OnDeath;

        /// <summary>
        /// Seconds a connected peer gets to send its hello before HasMod answers false instead of
        /// null.
        /// </summary>
        private const float HelloWait = 10f;
        private const string DeathTable = "deaths";
        /// <summary>
        /// Hash of the ZDO bool "dead" that Check reads.
        /// </summary>
        private static readonly int KeyDead = "dead".GetStableHashCode();

        /// <summary>
        /// Uids that sent a hello; TrackPeers drops any that are no longer connected.
        /// </summary>
        private static readonly HashSet<long> Hello = new HashSet<long>();
        /// <summary>
        /// Unscaled time at which each live peer uid was first seen by TrackPeers; the start of its
        /// hello wait.
        /// </summary>
        private static readonly Dictionary<long, float> ConnectedAt = new Dictionary<long, float>();
        /// <summary>
        /// Character ZDOs already reported dead, so each death is stored and announced once.
        /// </summary>
        private static readonly HashSet<ZDOID> DeadSeen = new HashSet<ZDOID>();
        /// <summary>
        /// Reused for each ZdosInRadius call and cleared right after, so no list is allocated per
        /// death.
        /// </summary>
        private static readonly List<ZDO> Scratch = new List<ZDO>();
        /// <summary>
        /// The ZNet the hello went out on, compared by reference, so a new ZNet instance gets a new
        /// hello.
        /// </summary>
        private static object _helloSentTo;

        private static ConfigEntry<string> _webhook;
        /// <summary>
        /// Pairs of webhook URL and JSON body; the URL is taken when a post is queued, so a later
        /// setting change does not redirect posts already waiting.
        /// </summary>
        private static readonly BlockingCollection<KeyValuePair<string, string>> Outbox = new BlockingCollection<KeyValuePair<string, string>>();
        private static Thread _sender;

        internal static void Init(ConfigFile cfg)
        {
            // A null cfg leaves _webhook null, so WebhookConfigured stays false and Enqueue drops
            // every post.
            if (cfg == null) return;
            _webhook = cfg.Bind("Discord", "WebhookUrl", "",
                "Discord webhook URL for trigger and encounter posts. Empty = nothing is posted.");
        }

        // A new ZNet is a new session.
        internal static void ResetSession()
        {
            Hello.Clear();
            ConnectedAt.Clear();
            DeadSeen.Clear();
            _helloSentTo = null;
        }

        internal static void Tick()
        {
            // Any exception is logged under a throttle key, so one failure does not stop the next
            // tick.
            try
            {
                ZNet net = ZNet.instance;
                if (net == null) return;
                // Clients only send the hello; tracking and the death scan run on the server
                // alone.
                if (!net.IsServer())
                {
                    SendHello(net);
                    return;
                }
                TrackPeers(net);
                WatchDeaths(net);
            }
            catch (Exception e) { Wave9.ThrottledLog("core-tick", "Companion core tick failed: " + e.Message); }
        }

        // ---- handshake ----

        private static void SendHello(ZNet net)
        {
            // Sent at most once per ZNet; until the server peer exists and is ready, each tick
            // tries again.
            if (ReferenceEquals(_helloSentTo, net) || ZRoutedRpc.instance == null) return;
            ZNetPeer server = net.GetServerPeer();
            if (server == null || !server.IsReady()) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, "AP_SrvHello", new object[0]);
            _helloSentTo = net;
        }

        internal static void OnHello(long sender)
        {
            // Ignored off the server and for uid 0.
            if (!Wave9.IsServer || sender == 0L) return;
            Hello.Add(sender);
        }

        private static void TrackPeers(ZNet net)
        {
            // Unscaled time, so a time scale change does not stretch or shrink the hello wait.
            float now = Time.unscaledTime;
            HashSet<long> live = new HashSet<long>();
            foreach (ZNetPeer p in net.GetPeers())
            {
                if (p == null || p.m_uid == 0L) continue;
                live.Add(p.m_uid);
                // A peer's first-seen time is set once; after it disconnects its entry is removed,
                // so a reconnect starts a fresh wait.
                if (!ConnectedAt.ContainsKey(p.m_uid)) ConnectedAt[p.m_uid] = now;
            }
            // After the loop every live uid has an entry, so a larger count means some entries
            // belong to peers that left; only then are they searched out.
            if (ConnectedAt.Count > live.Count)
            {
                List<long> gone = new List<long>();
                foreach (long uid in ConnectedAt.Keys) if (!live.Contains(uid)) gone.Add(uid);
                foreach (long uid in gone) ConnectedAt.Remove(uid);
            }
            // A peer that leaves must send its hello again after reconnecting.
            Hello.RemoveWhere(delegate(long uid) { return !live.Contains(uid); });
        }

        // True after the peer's hello (and for the listen host), null while it has been connected
        // under 10 s without one, false after that or when it is not connected.
        internal static bool? HasMod(long uid)
        {
            // A trace: a peer first seen at 100 s with no hello gives null at 105 s and false from
            // 110 s; a hello makes it true at once.
            if (Wave9.IsHostUid(uid) || Hello.Contains(uid)) return true;
            if (Wave9.PeerByUid(uid) == null) return false;
            float at;
            // A connected peer not yet seen by TrackPeers also counts as still waiting.
            if (!ConnectedAt.TryGetValue(uid, out at)) return null;
            if (Time.unscaledTime - at < HelloWait) return null;
            return false;
        }

        internal static string CapReason(long uid)
        {
            // The checks run in order: companion present, peer gone, still within the wait, and
            // otherwise no companion.
            bool? mod = HasMod(uid);
            if (mod == true) return "the companion is running on that client";
            if (Wave9.PeerByUid(uid) == null) return "player not connected";
            if (mod == null) return "that client has not finished the companion handshake yet - try again in a few seconds";
            return "that client does not run the companion";
        }

        // ---- deaths ----

        private static void WatchDeaths(ZNet net)
        {
            ZDOMan man = ZDOMan.instance;
            if (man == null) return;
            HashSet<ZDOID> deadNow = new HashSet<ZDOID>();
            // Every ready peer's character is checked, and below, on a listen host, the host's own
            // player, under the platform id HOST.
            foreach (ZNetPeer peer in Wave9.ReadyPeers())
            {
                if (peer.m_characterID.IsNone()) continue;
                Check(man.GetZDO(peer.m_characterID), Wave9.PeerId(peer), peer.m_playerName, deadNow);
            }
            Player local = Player.m_localPlayer;
            if (!net.IsDedicated() && local != null)
            {
                ZNetView nview = local.GetComponent<ZNetView>();
                ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                Check(zdo, "HOST", local.GetPlayerName(), deadNow);
            }
            // A character seen dead is reported once; it is forgotten when it is gone or alive.
            DeadSeen.IntersectWith(deadNow);
        }

        private static void Check(ZDO zdo, string platformId, string name, HashSet<ZDOID> deadNow)
        {
            // A character whose ZDO is not loaded, or that is not flagged dead, is skipped and
            // drops out of DeadSeen.
            if (zdo == null || !zdo.GetBool(KeyDead, false)) return;
            deadNow.Add(zdo.m_uid);
            if (DeadSeen.Add(zdo.m_uid)) Died(platformId, name ?? "?", zdo.GetPosition());
        }

        private static void Died(string platformId, string name, Vector3 pos)
        {
            // grave notes whether any tombstone-kind object lies within 3 m of where the player
            // died.
            bool grave = false;
            foreach (ZDO z in Wave9.ZdosInRadius(pos, 3f, Scratch))
                if ((Wave9.KindOf(z.GetPrefab()) & Wave9.KTombstone) != 0) { grave = true; break; }
            Scratch.Clear();
            try
            {
                Dictionary<string, string> t = FeatureStore.Table(DeathTable);
                // The key is the current UTC tick count, bumped while taken, so two deaths in the
                // same tick still get separate rows.
                long key = DateTime.UtcNow.Ticks;
                while (t.ContainsKey(Wave9.I(key))) key++;
                // A row holds platform id, name, x, y and z with at most two decimals, and 1 or 0
                // for the grave.
                t[Wave9.I(key)] = Wave9.Pack(platformId, name, N(pos.x), N(pos.y), N(pos.z), grave ? "1" : "0");
                FeatureStore.SaveTable(DeathTable);
            }
            catch (Exception e) { CompanionPlugin.FeatureLog("Death of " + name + " could not be stored: " + e.Message); }
            // A storage failure is only logged; the handlers below still run.
            Action<DeathInfo> handlers = OnDeath;
            if (handlers == null) return;
            DeathInfo info = new DeathInfo { PlatformId = platformId, PlayerName = name, Pos = pos };
            // Each handler runs on its own, so one that throws does not stop the rest.
            foreach (Action<DeathInfo> h in handlers.GetInvocationList())
            {
                try { h(info); }
                catch (Exception e) { Wave9.ThrottledLog("core-death", "Death handler failed: " + e.Message); }
            }
        }

        private static string N(float v)
        {
            // At most two decimals, invariant: 12.345 gives 12.35, 8 gives 8 and -0.5 gives -0.5.
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        // ---- Discord ----

        internal static bool WebhookConfigured()
        {
            return _webhook != null && !string.IsNullOrWhiteSpace(_webhook.Value);
        }

        // Nothing is queued while no webhook is set.
        internal static void Enqueue(string title, string text, int color)
        {
            // The body is one embed: {"embeds":[{"title":…,"description":…,"color":N}]}, with both
            // strings escaped by Json.
            if (!WebhookConfigured()) return;
            string json = "{\"embeds\":[{\"title\":" + Json(title) + ",\"description\":" + Json(text)
                + ",\"color\":" + color.ToString(CultureInfo.InvariantCulture) + "}]}";
            // The queue is filled first; the lock then makes sure only one sender thread is ever
            // started, even when two callers enqueue at once.
            Outbox.Add(new KeyValuePair<string, string>(_webhook.Value.Trim(), json));
            lock (Outbox)
            {
                if (_sender != null) return;
                // A background thread does not keep the process alive at exit.
                _sender = new Thread(SendLoop) { IsBackground = true, Name = "AdminPanelCompanion Discord" };
                _sender.Start();
            }
        }

        internal static bool EnqueueTest(string title, string text, int color)
        {
            // Reports whether a post was queued.
            if (!WebhookConfigured()) return false;
            Enqueue(title, text, color);
            return true;
        }

        private static void SendLoop()
        {
            using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
            {
                // Waits for each queued post and sends them one at a time, in order.
                foreach (KeyValuePair<string, string> msg in Outbox.GetConsumingEnumerable())
                {
                    try
                    {
                        using (StringContent body = new StringContent(msg.Value, Encoding.UTF8, "application/json"))
                        using (HttpResponseMessage res = http.PostAsync(msg.Key, body).GetAwaiter().GetResult())
                        {
                            // A refused post or a failed send is logged with its status or message
                            // and is not retried; the loop moves on.
                            if (!res.IsSuccessStatusCode)
                                CompanionPlugin.FeatureLog("Discord post refused: HTTP " + (int)res.StatusCode);
                        }
                    }
                    catch (Exception e) { CompanionPlugin.FeatureLog("Discord post failed: " + e.Message); }
                }
            }
        }

        private static string Json(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            // A null string becomes "".
            foreach (char c in s ?? "")
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
