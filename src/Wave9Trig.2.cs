using System;
using System.Collections.Generic;
using UnityEngine;

namespace AdminPanelCompanion
{
    /// <summary>Wave 9: event triggers -> actions, with templates. Server-side.</summary>
    internal static class Wave9Trig
    {
        private const string Tbl = "w9_trig";
        private const string TblFired = "w9_trig_fired";
        private const int MaxRules = 60;
        private const int MaxActions = 4;
        private const int RatePerMinute = 30;
        internal const int TJoin = 0, TZone = 1, TBoss = 2, TDeath = 3, TChat = 4, TTime = 5;

        private sealed class Rule
        {
            public string Id = "", Name = "", Param = "";
            public bool On = true, First;
            public int Trig, Role, Cooldown;
            public List<string> Actions = new List<string>();
            public long Fired;
            public readonly Dictionary<string, float> LastFire = new Dictionary<string, float>(StringComparer.Ordinal);
            public readonly Queue<float> Recent = new Queue<float>();
            public void Write(ZPackage p)
            {
                p.Write(Id); p.Write(Name); p.Write(On); p.Write(Trig); p.Write(Param); p.Write(Role); p.Write(First);
                p.Write(Cooldown); p.Write(Actions.Count);
                foreach (string s in Actions) p.Write(s ?? "");
            }
            public static Rule Read(ZPackage p)
            {
                var r = new Rule { Id = p.ReadString() ?? "", Name = p.ReadString() ?? "", On = p.ReadBool(), Trig = p.ReadInt(), Param = p.ReadString() ?? "", Role = p.ReadInt(), First = p.ReadBool(), Cooldown = p.ReadInt() };
                int n = p.ReadInt();
                // Bounds the action count before the loop so a malformed package can't allocate an
                // unbounded list. The exception is caught by OnSet.
                if (n < 0 || n > MaxActions) throw new System.FormatException("actions");
                for (int i = 0; i < n; i++) r.Actions.Add(p.ReadString() ?? "");
                return r;
            }
        }
        private static readonly List<Rule> Rules = new List<Rule>();
        private static bool _loaded, _hooked;
        private static float _nextJoinCheck;
        private const float JoinHandshakeWait = 15f;

        internal static void Init()
        {
            CompanionPlugin.RegisterAuditedRpc("AP_SrvTrigSet", "builder");
            CompanionPlugin.GrantRole("AP_SrvTrigList", "builder"); CompanionPlugin.RegisterAuditedRpc("AP_SrvTrigTest", "builder");
        }

        internal static void Register(ZRoutedRpc r)
        {
            r.Register("AP_SrvTrigList", (long s) => OnList(s));
            r.Register<ZPackage>("AP_SrvTrigSet", (long s, ZPackage p) => OnSet(s, p));
            r.Register<string>("AP_SrvTrigTest", (long s, string id) => OnTest(s, id));
            // State resets on each registration, but the event hooks are added only once. Adding
            // them again would fire every rule several times per event.
            Rules.Clear(); _loaded = false; JoinedThisSession.Clear(); _joinSeenAt.Clear(); _lastDayFraction = -1f;
            if (_hooked) return;
            _hooked = true;
            Wave9Rzone.ZoneEntered += (uid, name, zone) => Fire(TZone, uid, name, zone.Name, "{zone}", zone.Name);
            Wave9Prog.BossKilled += (kill) =>
            {
                foreach (ZNetPeer p in kill.Present) Fire(TBoss, p.m_uid, p.m_playerName, kill.Boss, "{boss}", kill.Boss);
            };
            Wave34Core.OnDeath += (d) =>
            {
                if (string.IsNullOrEmpty(d.PlatformId) || d.PlatformId == "?") return;
                // The host has no peer entry, so it is handled by session id and local player. Ids
                // that are empty or "?" can't be matched to any peer.
                if (d.PlatformId == "HOST") { if (Player.m_localPlayer != null) Fire(TDeath, ZDOMan.GetSessionID(), Player.m_localPlayer.GetPlayerName(), "", null, null); return; }
                foreach (ZNetPeer p in Wave9.ReadyPeers())
                    if (Wave9.PeerId(p) == d.PlatformId) { Fire(TDeath, p.m_uid, p.m_playerName, "", null, null); break; }
            };
            Wave1Chat.ChatSeen += (sender, text) =>
            {
                ZNetPeer peer = Wave9.PeerByUid(sender);
                if (peer != null) Fire(TChat, sender, peer.m_playerName, text, null, null);
                else if (Wave9.IsHostUid(sender) && Player.m_localPlayer != null)
                    Fire(TChat, sender, Player.m_localPlayer.GetPlayerName(), text, null, null);
            };
        }

        private static void Load()
        {
            if (_loaded || !FeatureStore.Ready) return;
            _loaded = true;
            Rules.Clear();
            foreach (KeyValuePair<string, string> kv in FeatureStore.Table(Tbl))
            {
                // Stored records are fixed width: 8 header fields plus one slot per action.
                // Records whose version isn't "v1" are skipped, not dropped, until the next Save
                // overwrites the table.
                string[] p = Wave9.Unpack(kv.Value, 8 + MaxActions);
                if (p[0] != "v1") continue;
                var r = new Rule { Id = kv.Key, Name = p[1], On = p[2] != "0", Trig = Wave9.ParseInt(p[3], 0), Param = p[4],
                    Role = Wave9.ParseInt(p[5], 0), First = p[6] == "1", Cooldown = Wave9.ParseInt(p[7], 0) };
                // Empty slots are padding from Save, so action order is kept and gaps are closed.
                for (int i = 8; i < 8 + MaxActions; i++) if (p[i].Length > 0) r.Actions.Add(p[i]);
                Rules.Add(r);
            }
        }

        private static void Save()
        {
            Dictionary<string, string> t = FeatureStore.Table(Tbl);
            // The table is rebuilt from Rules each time, so this is the only place removed rules
            // leave storage.
            t.Clear();
            foreach (Rule r in Rules)
            {
                var a = new string[MaxActions];
                for (int i = 0; i < MaxActions; i++) a[i] = i < r.Actions.Count ? r.Actions[i] : "";
                t[r.Id] = Wave9.Pack("v1", r.Name, r.On ? "1" : "0", Wave9.I(r.Trig), r.Param, Wave9.I(r.Role), r.First ? "1" : "0",
                    Wave9.I(r.Cooldown), a[0], a[1], a[2], a[3]);
            }
            FeatureStore.SaveTable(Tbl);
        }

        private static ZPackage ListPkg()
        {
            var pkg = new ZPackage();
            pkg.Write(1); pkg.Write(Rules.Count);
            foreach (Rule r in Rules) r.Write(pkg);
            // The counters go after all rules so a reader that stops after the rule templates
            // still parses the package. A reader that wants them reads Rules.Count longs in the
            // same order.
            foreach (Rule r in Rules) pkg.Write(r.Fired);   // counter after the template: old clients unaffected
            return pkg;
        }
        private static void OnList(long sender)
        { if (!Wave9.Can(sender, "AP_SrvTrigList")) return; Load(); Wave9.Reply(sender, "AP_TrigData", ListPkg()); }

        private static void OnSet(long sender, ZPackage pkg)
        {
            if (!Wave9.Can(sender, "AP_SrvTrigSet")) return;
            Load();
            int op; Rule r;
            try
            {
                if (pkg.ReadInt() != 1) return;
                op = pkg.ReadInt();
                r = Rule.Read(pkg);
            }
            catch (Exception) { return; }
            // Sanitising happens before the lookup, so the cleaned id is the one compared against
            // stored ids.
            r.Id = Wave9.CleanName(r.Id, 12);
            r.Name = Wave9.Clean(r.Name, 40);
            r.Param = Wave9.Clean(r.Param, 80);
            r.Trig = Mathf.Clamp(r.Trig, TJoin, TTime);
            r.Role = Mathf.Clamp(r.Role, 0, 2);
            r.Cooldown = Mathf.Clamp(r.Cooldown, 0, 604800);
            for (int i = 0; i < r.Actions.Count; i++) r.Actions[i] = Wave9.Clean(r.Actions[i], 200);
            r.Actions.RemoveAll(a => a.Length == 0);

            Rule ex = Rules.Find(x => x.Id == r.Id);
            string what;
            // op 1 deletes, op 2 toggles on/off, and any other value creates or updates. Delete
            // and toggle only use the id from the package and ignore the rest of the rule.
            if (op == 1)
            {
                if (ex == null) return;
                Rules.Remove(ex);
                what = "deleted";
            }
            else if (op == 2)
            {
                if (ex == null) return;
                ex.On = !ex.On;
                what = ex.On ? "enabled" : "disabled";
                r = ex;
            }
            else
            {
                if (r.Name.Length == 0) { Wave9.Tell(sender, "A trigger rule needs a name."); return; }
                if (r.Actions.Count == 0) { Wave9.Tell(sender, "A trigger rule needs at least one action."); return; }
                if (ex == null)
                {
                    if (Rules.Count >= MaxRules) { Wave9.Tell(sender, "Trigger rule limit reached (" + MaxRules + ")."); return; }
                    // Ids are made on the server. A client-sent id that matches no rule still
                    // creates a new rule and never sets the id.
                    r.Id = Guid.NewGuid().ToString("N").Substring(0, 8);
                    Rules.Add(r);
                    what = "created";
                }
                else
                {
                    // Replacing the object also drops the old LastFire and Recent state.
                    r.Fired = ex.Fired; // editing a rule does not reset its counter
                    Rules[Rules.IndexOf(ex)] = r;
                    what = "updated";
                }
            }
            Save();
            CompanionPlugin.SrvAudit(sender, "TriggerRule", what + " '" + r.Name + "' trig="
                + r.Trig + " param=" + r.Param + " actions=" + string.Join(" ; ", r.Actions.ToArray()));
            Wave9.Tell(sender, "Trigger rule '" + r.Name + "' " + what + ".");
            Wave9.Reply(sender, "AP_TrigData", ListPkg());
        }

        /// <summary>Run a rule's actions now for a test/manual fire on the admin themself.</summary>
        private static void OnTest(long sender, string id)
        {
            if (!Wave9.Can(sender, "AP_SrvTrigTest")) return;
            Load();
            Rule r = Rules.Find(x => x.Id == id);
            if (r == null) return;
            ZNetPeer peer = Wave9.PeerByUid(sender);
            string name = peer != null ? peer.m_playerName
                : Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "admin";
            // A test passes the literal "{zone}" token with the rule's param as its value, so
            // zone-style placeholders show the configured filter.
            string res = Run(r, sender, name, "{zone}", r.Param, true);
            Wave9.Tell(sender, "Test of '" + r.Name + "': " + res);
        }

        internal static void Tick()
        {
            if (!Wave9.IsServer) return;
            Load();
            float now = Time.unscaledTime;
            // Join checks run at most every 2s. The time crossing check runs at the same rate, and
            // a crossing within that gap is still caught by the interval test.
            if (now < _nextJoinCheck) return;
            _nextJoinCheck = now + 2f;
            foreach (ZNetPeer p in Wave9.ReadyPeers())
            {
                if (p.m_characterID.IsNone() || JoinedThisSession.Contains(p.m_uid)) continue;
                // With no rules, a peer is marked joined straight away. A rule added later
                // therefore never fires for players who are already online.
                if (Rules.Count == 0) { JoinedThisSession.Add(p.m_uid); continue; }
                // Wait until the companion state is known (or the handshake wait runs out)
                // before firing join rules, since they fire only once per session.
                float first;
                if (!_joinSeenAt.TryGetValue(p.m_uid, out first)) _joinSeenAt[p.m_uid] = first = now;
                // HasMod returns a nullable value. Any non-null answer means the handshake has
                // settled, whether true or false. After 15s the rule fires anyway, so actions that
                // need the companion report a failure instead of being held back.
                if (Wave34Core.HasMod(p.m_uid) != null || now - first >= JoinHandshakeWait)
                {
                    JoinedThisSession.Add(p.m_uid);
                    _joinSeenAt.Remove(p.m_uid);
                    Fire(TJoin, p.m_uid, p.m_playerName, "", null, null);
                }
            }
            if (Rules.Count > 0) TimeTick();
        }
        private static readonly HashSet<long> JoinedThisSession = new HashSet<long>();

        private static float _lastDayFraction = -1f;
        private static readonly Dictionary<long, float> _joinSeenAt = new Dictionary<long, float>();
        private static void TimeTick()
        {
            EnvMan env = EnvMan.instance;
            if (env == null) return;
            float now;
            try { now = env.GetDayFraction(); } catch (Exception) { return; }
            float before = _lastDayFraction;
            _lastDayFraction = now;
            // The first reading after a reset only records the fraction. Comparing it with -1
            // would fire every time rule on the first tick.
            if (before < 0f) return; // first tick only seeds
            foreach (Rule r in Rules)
            {
                if (!r.On || r.Trig != TTime) continue;
                float at = TimeParam(r.Param);
                if (at < 0f) continue;
                // Crossing test over the open-closed interval (before, at]. Without a wrap,
                // before=0.40 and now=0.45 fire a rule at 0.42. When the day wraps, before=0.98
                // and now=0.02 fire a rule at 0.99 or at 0.01. Because at equal to before is
                // excluded, one crossing never fires twice.
                bool crossed = before <= now ? before < at && at <= now : at > before || at <= now; // crossing wraps at midnight
                if (!crossed) continue;
                // Only the first ready peer gets global actions (broadcast, discord, event). The
                // rest get "skipped (once)", so one time crossing doesn't announce once per
                // player.
                bool first = true;
                foreach (ZNetPeer p in Wave9.ReadyPeers())
                { if (p.m_characterID.IsNone()) continue; FireRule(r, p.m_uid, p.m_playerName, null, null, first); first = false; }
            }
        }

        /// <summary>"HH:MM" -> fraction of the game day.</summary>
        private static float TimeParam(string s)
        {
            string[] p = (s ?? "").Split(':');
            if (p.Length != 2) return -1f;
            int h = Wave9.ParseInt(p[0], -1), m = Wave9.ParseInt(p[1], -1);
            if (h < 0 || h > 23 || m < 0 || m > 59) return -1f;
            // Minutes since midnight over 1440. For example, "18:30" gives 1110/1440 ≈ 0.771.
            return (h * 60 + m) / 1440f;
        }

        // ------------- dispatch ------------------------------------------

        private static void Fire(int trig, long uid, string name, string subject, string token, string tokenValue)
        {
            if (!Wave9.IsServer) return;
            Load();
            foreach (Rule r in Rules)
            {
                if (!r.On || r.Trig != trig || !Matches(r, subject)) continue;
                FireRule(r, uid, name, token, tokenValue, true);
            }
        }

        private static bool Matches(Rule r, string subject)
        {
            string p = (r.Param ?? "").Trim();
            switch (r.Trig)
            {
                case TZone: case TBoss:
                    // An empty param matches every zone or boss. Otherwise it matches a
                    // case-insensitive substring, which also covers an exact match.
                    return p.Length == 0 || string.Equals(p, subject ?? "", StringComparison.OrdinalIgnoreCase)
                        || (subject ?? "").IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0;
                case TChat:
                    // An empty chat param matches nothing, so a chat rule never fires on every
                    // message.
                    return p.Length > 0 && (subject ?? "").IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0;
                default: // join/death: role gate only
                    return true;
            }
        }

        private static void FireRule(Rule r, long uid, string name, string token, string tokenValue, bool globalActions)
        {
            string id = PlayerId(uid);
            // 0 any, 1 admins only, 2 non-admins only.
            if (r.Role == 1 && !CompanionPlugin.FeatureIsAdminId(id)) return;
            if (r.Role == 2 && CompanionPlugin.FeatureIsAdminId(id)) return;
            float now = Time.unscaledTime;
            // give/event rules amplify via reliving, so a floor applies even with cooldown 0 (abuse guard).
            float cd = Mathf.Max(r.Cooldown, MinPlayerCooldown(r));
            // LastFire lives only in memory. Cooldowns and the rate window restart when Load
            // rebuilds the rules, and an edited rule starts over because it is a new Rule object.
            if (cd > 0f && r.LastFire.TryGetValue(id, out float last) && now - last < cd) return;
            Dictionary<string, string> fired = FeatureStore.Table(TblFired);
            // The key joins rule id and player id, so deleting a rule leaves its entries in the
            // fired table. A new rule gets a fresh random id and never collides with those
            // entries.
            string key = r.Id + "|" + id;
            if (r.First && fired.ContainsKey(key)) return;
            // Drop fires older than a minute before checking the rate limit.
            while (r.Recent.Count > 0 && now - r.Recent.Peek() > 60f) r.Recent.Dequeue();
            if (r.Recent.Count >= RatePerMinute)
            { Wave9.ThrottledLog("trig-rate-" + r.Id, "Trigger '" + r.Name + "' hit its " + RatePerMinute + "/minute limit - further fires dropped."); return; }
            // The slot, cooldown and counter are all taken before the actions run, so a fire whose
            // actions fail still counts against the limits.
            r.Recent.Enqueue(now);
            r.LastFire[id] = now;
            r.Fired++;
            bool anyFailed;
            string res = Run(r, uid, name, token, tokenValue, out anyFailed, globalActions);
            // Once-rules are only recorded when every action succeeded. A failed give or teleport
            // lets the rule retry on the next trigger. Actions that already succeeded in that fire
            // run again.
            if (r.First && !anyFailed)
            {
                // A fire whose actions failed must not burn a "once" rule.
                fired[key] = Wave9.I(DateTime.UtcNow.Ticks);
                FeatureStore.SaveTable(TblFired);
            }
            CompanionPlugin.SrvAudit(0L, "Trigger", "'" + r.Name + "' fired for " + name + " (" + id + "): " + res);
        }

        /// <summary>Minimum per-player cooldown: 30s for rules with give/event actions, 10s for chat triggers.</summary>
        private static float MinPlayerCooldown(Rule r)
        {
            float min = r.Trig == TChat ? 10f : 0f;
            foreach (string raw in r.Actions)
            {
                string a = (raw ?? "").TrimStart().ToLowerInvariant();
                if (a.StartsWith("give", StringComparison.Ordinal) || a.StartsWith("event", StringComparison.Ordinal))
                    return 30f;
            }
            return min;
        }

        private static bool Succeeded(string res)
        {
            return res == "ok" || res == "sent" || res == "queued" || res == "no webhook" || res == "skipped (once)";
        }

        private static string PlayerId(long uid)
        {
            if (Wave9.IsHostUid(uid)) return "HOST";
            return Wave9.PeerId(Wave9.PeerByUid(uid));
        }

        private static string Run(Rule r, long uid, string name, string token, string tokenValue, bool globalActions = true)
        { bool _f; return Run(r, uid, name, token, tokenValue, out _f, globalActions); }

        /// <summary>token/tokenValue replaced in action text with the triggering subject (zone/boss/message).</summary>
        private static string Run(Rule r, long uid, string name, string token, string tokenValue,
            out bool anyFailed, bool globalActions = true)
        {
            anyFailed = false;
            var done = new List<string>();
            foreach (string raw in r.Actions)
            {
                // Action text uses '~' between type and parameter. An action with no '~', or one
                // that starts with '~', has its whole text as the type and an empty parameter.
                int colon = raw.IndexOf('~');
                string type = (colon > 0 ? raw.Substring(0, colon) : raw).Trim().ToLowerInvariant();
                string param = colon > 0 ? raw.Substring(colon + 1) : "";
                param = param.Replace("{player}", name ?? "?");
                // {player} is replaced before the token, so a player name containing the token
                // text also gets replaced.
                if (token != null) param = param.Replace(token, tokenValue ?? "");
                string res;
                try { res = Do(type, param, uid, globalActions); }
                catch (Exception ex) { res = "error " + ex.Message; }
                if (!Succeeded(res)) anyFailed = true;
                done.Add(type + ":" + res);
            }
            return string.Join(", ", done.ToArray());
        }

        private static string Do(string type, string param, long uid, bool globalActions)
        {
            switch (type)
            {
                case "broadcast":
                    if (!globalActions) return "skipped (once)";
                    Wave9.Announce(param); return "ok";
                case "message":
                    Wave9.Center(uid, param); return "ok";
                case "discord":
                    if (!globalActions) return "skipped (once)";
                    Wave34Core.Enqueue("Trigger", param, 5793266);
                    return Wave34Core.WebhookConfigured() ? "queued" : "no webhook";
                case "teleport":
                {
                    Vector3 to; bool isMine;
                    string[] c = param.Split(',');
                    if (c.Length == 3)
                    {
                        to = new Vector3(Wave9.ParseFloat(c[0], 0f), Wave9.ParseFloat(c[1], 0f), Wave9.ParseFloat(c[2], 0f));
                    }
                    else if (!Wave6Events.TryGetWarp(param.Trim(), out to, out isMine)) return "unknown warp";
                    return Wave9.TeleportPeer(uid, to) ? "ok" : "player not reachable";
                }
                case "event":
                {
                    if (!globalActions) return "skipped (once)";
                    ZNetPeer p = Wave9.PeerByUid(uid);
                    Vector3 at = p != null ? Wave9.PeerPos(p)
                        : Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
                    if (RandEventSystem.instance == null) return "no event system";
                    RandEventSystem.instance.SetRandomEventByName(param.Trim(), at);
                    return "ok";
                }
                case "give":
                {
                    string[] gp = param.Split(':');
                    string item = Wave9.CleanName(gp[0], 64);
                    // A missing or unparsable amount becomes 1. Any amount is clamped to 1–1000.
                    int amount = gp.Length > 1 ? Mathf.Clamp(Wave9.ParseInt(gp[1], 1), 1, 1000) : 1;
                    if (item.Length == 0 || ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(item) == null)
                        return "unknown item";
                    // Remote grants need a confirmed companion, because a null HasMod (not yet
                    // known) is refused too.
                    if (!Wave9.IsHostUid(uid) && Wave34Core.HasMod(uid) != true) return "no companion on that client";
                    Wave9Prov.BeforeGrant(0L, uid, item, amount, "trigger");
                    ZRoutedRpc.instance.InvokeRoutedRPC(uid, "AP_GiveItem", item, amount, 1, "");
                    return "sent";
                }
                case "effect":
                {
                    string se = param.Trim();
                    if (se.StartsWith("forge:", StringComparison.OrdinalIgnoreCase))
                    {
                        // "forge:" is 6 characters, so the rest is passed on without the prefix.
                        string errCode; return Wave9Sef.ApplyTo(uid, se.Substring(6), out errCode) ? "ok" : errCode;
                    }
                    int hash = se.GetStableHashCode();
                    // When ObjectDB is missing, the check is skipped and the hash is still
                    // applied.
                    if (ObjectDB.instance != null && ObjectDB.instance.GetStatusEffect(hash) == null) return "unknown effect";
                    if (Wave9.IsHostUid(uid) && Player.m_localPlayer != null)
                    { Player.m_localPlayer.GetSEMan().AddStatusEffect(hash, true, 0, 0f, -1); return "ok"; }
                    if (Wave34Core.HasMod(uid) != true) return "no companion on that client";
                    ZRoutedRpc.instance.InvokeRoutedRPC(uid, "AP_ApplySE", hash);
                    return "sent";
                }
                default: return "unknown action";
            }
        }
    }
}
