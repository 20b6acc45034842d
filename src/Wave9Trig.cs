/*
 * Runs fixed "when event, then actions" rules on the server, each rule stored as a packed row in a
 * feature table and held in memory in Rules. Register resets per-session state and hooks the zone,
 * boss, death and chat detectors once, while Tick polls for joins and the daily clock. Every
 * detection goes through Fire, then Matches, then FireRule's guards (role, cooldown, first-time,
 * rate), then Run, which splits each action string and hands it to Do. Admins read, edit and test
 * rules through three routed RPCs, and each edit replies with the full rule list.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AdminPanelCompanion
{
    // Scripted triggers: 'when X then Y'. A
    // small server-side rule engine over detectors/actions that already exist:
    // player join, zone entry, boss-kill credit, player death, admin chat and a
    // daily clock. Actions: broadcast, message, discord, teleport, event, give
    // item, apply a status effect. Deliberately NOT a scripting language - fixed
    // triggers and fixed actions. Rules persist, and so does the once-per-player
    // record of rules marked 'first time only'. All loops/state are bounded.
    internal static class Wave9Trig
    {
        // ---- Trigger types ----------------------------------------------------
        internal const int TJoin = 0, TZone = 1, TBoss = 2, TDeath = 3, TChat = 4, TTime = 5;
        /// <summary>
        /// Rows are rewritten in full by Save and read back by Load with the same 12-field layout,
        /// so both must change together.
        /// </summary>
        private const string Tbl = "w9_trig";              // key: rule id | value: packed rule
        private const string TblFired = "w9_trig_fired";   // key: ruleId|playerId | value: time

        private const int MaxRules = 60;
        /// <summary>
        /// Also the number of action columns in a stored row (fields 8 to 11), so raising it also
        /// means changing Load and Save.
        /// </summary>
        private const int MaxActions = 4;
        /// <summary>
        /// Counted per rule over all players within a sliding 60-second window kept in Rule.Recent.
        /// </summary>
        private const int RatePerMinute = 30;

        private sealed class Rule
        {
            public string Id = "";
            public string Name = "";
            public bool On = true;
            public int Trig;
            public string Param = "";
            public int Role;            // 0 any / 1 admins only / 2 non-admins only
            public bool First;          // only the first time this player meets it
            public int Cooldown;        // seconds, per player
            public List<string> Actions = new List<string>();
            /// <summary>
            /// Per-player time of the last counted fire, keyed by the id from PlayerId. It lives
            /// only in memory, so an updated rule (a new Rule object) starts with an empty history.
            /// </summary>
            public readonly Dictionary<string, float> LastFire = new Dictionary<string, float>(StringComparer.Ordinal);
            /// <summary>
            /// Not part of the stored row, so it restarts from zero whenever the rules are loaded
            /// again. OnSet carries it over when a rule is replaced.
            /// </summary>
            public long Fired;          // lifetime count
            /// <summary>
            /// Timestamps of counted fires, oldest first; FireRule drops entries older than 60s
            /// before it checks the limit.
            /// </summary>
            public readonly Queue<float> Recent = new Queue<float>();
            /// <summary>
            /// Wire layout shared with Read: the eight scalar fields in fixed order, then the
            /// action count, then each action.
            /// </summary>
            public void Write(ZPackage p)
            {
                p.Write(Id); p.Write(Name); p.Write(On); p.Write(Trig); p.Write(Param);
                p.Write(Role); p.Write(First); p.Write(Cooldown);
                p.Write(Actions.Count);
                foreach (string a in Actions) p.Write(a ?? "");
            }
            public static Rule Read(ZPackage p)
            {
                Rule r = new Rule { Id = p.ReadString() ?? "", Name = p.ReadString() ?? "", On = p.ReadBool(),
                    Trig = p.ReadInt(), Param = p.ReadString() ?? "", Role = p.ReadInt(),
                    First = p.ReadBool(), Cooldown = p.ReadInt() };
                // The count is checked before the loop so a bad value cannot make the loop read or
                // allocate without limit; the exception is caught in OnSet.
                int n = p.ReadInt();
                // a hostile/broken client must not crash the handler mid-decode
                if (n < 0 || n > MaxActions) throw new FormatException("actions");
                for (int i = 0; i < n; i++) r.Actions.Add(p.ReadString() ?? "");
                return r;
            }
        }

        /// <summary>
        /// Empty until Load runs with the feature store ready; every handler and detector calls
        /// Load first.
        /// </summary>
        private static readonly List<Rule> Rules = new List<Rule>();
        private static bool _loaded;
        /// <summary>
        /// Guards the detector subscriptions so that calling Register again does not add a second
        /// handler to each static event.
        /// </summary>
        private static bool _hooked;

        // first-join detection (host-side, per session)
        private static readonly HashSet<long> JoinedThisSession = new HashSet<long>();
        /// <summary>
        /// Tick does the join and clock work at most every 2 seconds of unscaled time.
        /// </summary>
        private static float _nextJoinCheck;
        // A companionless joiner is declared joined after this wait without one.
        private const float JoinHandshakeWait = 15f;
        /// <summary>
        /// First time each character-bearing peer was seen without a handshake answer; it is
        /// cleared once the join fires.
        /// </summary>
        private static readonly Dictionary<long, float> JoinSeenAt = new Dictionary<long, float>();

        // daily clock
        private static float _lastDayFraction = -1f;

        /// <summary>
        /// Set and Test go through audited registration with the "builder" role. List is only
        /// granted that role.
        /// </summary>
        internal static void Init()
        {
            CompanionPlugin.RegisterAuditedRpc("AP_SrvTrigSet", "builder");
            CompanionPlugin.GrantRole("AP_SrvTrigList", "builder");
            CompanionPlugin.RegisterAuditedRpc("AP_SrvTrigTest", "builder");
        }

        internal static void Register(ZRoutedRpc r)
        {
            r.Register("AP_SrvTrigList", new Action<long>(OnList));
            r.Register<ZPackage>("AP_SrvTrigSet", new Action<long, ZPackage>(OnSet));
            r.Register<string>("AP_SrvTrigTest", new Action<long, string>(OnTest));
            // Each registration starts a clean session: rules reload from storage on next use, and
            // join and clock tracking restart.
            Rules.Clear(); _loaded = false; JoinedThisSession.Clear(); JoinSeenAt.Clear();
            _lastDayFraction = -1f;
            if (_hooked) return;
            _hooked = true;
            Wave9Rzone.ZoneEntered += delegate(long uid, string name, Wave9Rzone.Zone zone)
            {
                Fire(TZone, uid, name, zone.Name, "{zone}", zone.Name);
            };
            Wave9Prog.BossKilled += delegate(Wave9Prog.BossKill kill)
            {
                // One set is shared by every player present at this kill, so broadcast, discord
                // and event actions run for the first player that counts and are skipped for the
                // rest.
                HashSet<string> global = new HashSet<string>(StringComparer.Ordinal);
                foreach (ZNetPeer peer in kill.Present)
                    Fire(TBoss, peer.m_uid, peer.m_playerName, kill.Boss, "{boss}", kill.Boss, global);
            };
            Wave34Core.OnDeath += delegate(Wave34Core.DeathInfo d)
            {
                // Deaths with no usable platform id are ignored.
                if (string.IsNullOrEmpty(d.PlatformId) || d.PlatformId == "?") return;
                // The host's own death is credited to the local player under the session id, which
                // is the uid PlayerId turns into "HOST".
                if (d.PlatformId == "HOST")
                {
                    if (Player.m_localPlayer != null) Fire(TDeath, ZDOMan.GetSessionID(), Player.m_localPlayer.GetPlayerName(), "", null, null);
                    return;
                }
                // Other deaths are matched to a connected peer by platform id; a death with no
                // matching ready peer fires nothing.
                foreach (ZNetPeer peer in Wave9.ReadyPeers())
                    if (Wave9.PeerId(peer) == d.PlatformId) { Fire(TDeath, peer.m_uid, peer.m_playerName, "", null, null); break; }
            };
            Wave1Chat.ChatSeen += delegate(long sender, string text)
            {
                // A chat from an unknown sender fires only when it is the host's uid and a local
                // player exists.
                ZNetPeer peer = Wave9.PeerByUid(sender);
                if (peer != null) Fire(TChat, sender, peer.m_playerName, text, null, null);
                else if (Wave9.IsHostUid(sender) && Player.m_localPlayer != null)
                    Fire(TChat, sender, Player.m_localPlayer.GetPlayerName(), text, null, null);
            };
        }

        private static void Load()
        {
            // Load runs only once per session and only after the store is ready; before that,
            // Rules stays empty and detections do nothing.
            if (_loaded || !FeatureStore.Ready) return;
            _loaded = true;
            Rules.Clear();
            foreach (KeyValuePair<string, string> row in FeatureStore.Table(Tbl))
            {
                // Rows not marked "v1" are skipped. Empty action slots are dropped, so a rule
                // keeps only the actions that were filled in.
                string[] f = Wave9.Unpack(row.Value, 12);
                if (f[0] != "v1") continue;
                Rule r = new Rule { Id = row.Key, Name = f[1], On = f[2] != "0", Trig = Wave9.ParseInt(f[3], TJoin),
                    Param = f[4], Role = Wave9.ParseInt(f[5], 0), First = f[6] == "1",
                    Cooldown = Wave9.ParseInt(f[7], 0) };
                for (int i = 8; i < 12; i++) if (f[i].Length > 0) r.Actions.Add(f[i]);
                Rules.Add(r);
            }
        }

        private static void Save()
        {
            Dictionary<string, string> rows = FeatureStore.Table(Tbl);
            // The table is cleared first so deleted rules do not survive; each rule then writes a
            // full row with its actions padded to four slots.
            rows.Clear();
            foreach (Rule r in Rules)
            {
                string[] a = new string[MaxActions];
                for (int i = 0; i < MaxActions; i++) a[i] = i < r.Actions.Count ? r.Actions[i] : "";
                rows[r.Id] = Wave9.Pack("v1", r.Name, r.On ? "1" : "0", Wave9.I(r.Trig), r.Param,
                    Wave9.I(r.Role), r.First ? "1" : "0", Wave9.I(r.Cooldown),
                    a[0], a[1], a[2], a[3]);
            }
            FeatureStore.SaveTable(Tbl);
        }

        /// <summary>
        /// Layout read by the client: version 1, the rule count, every rule through Rule.Write,
        /// then every Fired count in the same order. It is two passes, so the counts follow all the
        /// rules.
        /// </summary>
        private static ZPackage ListPkg()
        {
            ZPackage data = new ZPackage();
            data.Write(1);
            data.Write(Rules.Count);
            foreach (Rule r in Rules) r.Write(data);
            foreach (Rule r in Rules) data.Write(r.Fired);
            return data;
        }

        private static void OnList(long sender)
        {
            if (!Wave9.Can(sender, "AP_SrvTrigList")) return;
            Load();
            Wave9.Reply(sender, "AP_TrigData", ListPkg());
        }

        /// <summary>
        /// Decodes a version-1 request with an op code and a whole rule; op 1 deletes, op 2
        /// toggles, and anything else creates or updates. Delete and toggle still need a fully
        /// decodable rule, but use only its id.
        /// </summary>
        private static void OnSet(long sender, ZPackage pkg)
        {
            if (!Wave9.Can(sender, "AP_SrvTrigSet")) return;
            Load();
            int op; Rule r;
            try
            {
                // A bad version returns silently; a decode error of any kind is swallowed and the
                // request dropped.
                if (pkg.ReadInt() != 1) return;
                op = pkg.ReadInt();
                r = Rule.Read(pkg);
            }
            catch (Exception) { return; }

            r.Id = Wave9.CleanName(r.Id, 12); // our own hex ids never contain the separator
            r.Name = Wave9.Clean(r.Name, 40);
            r.Param = Wave9.Clean(r.Param, 80);
            // Out-of-range values are clamped rather than refused; for example Trig 9 becomes
            // TTime and a Cooldown of one million seconds becomes 604800 (seven days).
            r.Trig = Mathf.Clamp(r.Trig, TJoin, TTime);
            r.Role = Mathf.Clamp(r.Role, 0, 2);
            r.Cooldown = Mathf.Clamp(r.Cooldown, 0, 604800);
            for (int i = 0; i < r.Actions.Count; i++) r.Actions[i] = Wave9.Clean(r.Actions[i], 200);
            // Actions that clean down to empty are removed, so "needs at least one action" is
            // judged after cleaning.
            r.Actions.RemoveAll(delegate(string a) { return a.Length == 0; });

            Rule existing = Rules.Find(delegate(Rule x) { return x.Id == r.Id; });
            string verb;
            if (op == 1) // delete
            {
                if (existing == null) return;
                Rules.Remove(existing);
                verb = "deleted";
            }
            else if (op == 2) // toggle
            {
                if (existing == null) return;
                existing.On = !existing.On;
                verb = existing.On ? "enabled" : "disabled";
                // The audit line and reply below then describe the stored rule, not the decoded
                // request.
                r = existing;
            }
            else
            {
                if (r.Name.Length == 0) { Wave9.Tell(sender, "A trigger rule needs a name."); return; }
                if (r.Actions.Count == 0) { Wave9.Tell(sender, "A trigger rule needs at least one action."); return; }
                if (existing == null)
                {
                    if (Rules.Count >= MaxRules) { Wave9.Tell(sender, "Trigger rule limit reached (" + MaxRules + ")."); return; }
                    // A new rule always gets a fresh 8-hex-digit id, whatever id the client sent,
                    // so an unknown id creates a rule instead of failing.
                    r.Id = Guid.NewGuid().ToString("N").Substring(0, 8);
                    Rules.Add(r);
                    verb = "created";
                }
                else
                {
                    // The replacement keeps the old lifetime count and list position, but its
                    // cooldown and rate history start empty.
                    r.Fired = existing.Fired;
                    Rules[Rules.IndexOf(existing)] = r;
                    verb = "updated";
                }
            }
            // Save runs only after a change; all rejected requests returned earlier without
            // touching storage.
            Save();
            CompanionPlugin.SrvAudit(sender, "TriggerRule", verb + " '" + r.Name + "' trig=" + r.Trig
                + " param=" + r.Param + " actions=" + string.Join(" ; ", r.Actions.ToArray()));
            Wave9.Tell(sender, "Trigger rule '" + r.Name + "' " + verb + ".");
            Wave9.Reply(sender, "AP_TrigData", ListPkg());
        }

        /// <summary>
        /// Runs a rule's actions once for the requesting admin, as a global fire. It does not check
        /// role, cooldown, first-time or rate, and it does not count toward Fired.
        /// </summary>
        private static void OnTest(long sender, string id)
        {
            if (!Wave9.Can(sender, "AP_SrvTrigTest")) return;
            Load();
            Rule r = Rules.Find(delegate(Rule x) { return x.Id == id; });
            if (r == null) return;
            ZNetPeer target = Wave9.PeerByUid(sender);
            string name = target != null ? target.m_playerName
                : (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "admin");
            string result = Run(r, sender, name, "{zone}", r.Param); // admin tests always run everything
            Wave9.Tell(sender, "Test of '" + r.Name + "': " + result);
        }

        // ---- Detection --------------------------------------------------------

        internal static void Tick()
        {
            // Detection runs only on the server; clients never evaluate rules.
            if (!Wave9.IsServer) return;
            Load();
            float now = Time.unscaledTime;
            if (now < _nextJoinCheck) return;
            _nextJoinCheck = now + 2f;
            foreach (ZNetPeer peer in Wave9.ReadyPeers())
            {
                // Peers without a spawned character are not judged yet, and each uid fires join at
                // most once per session.
                if (peer.m_characterID.IsNone() || JoinedThisSession.Contains(peer.m_uid)) continue;
                // With no rules, present players are marked joined, so a join rule added later
                // does not fire for them.
                if (Rules.Count == 0) { JoinedThisSession.Add(peer.m_uid); continue; }
                // A joiner may still be running the handshake at entry; fire
                // join events once per client log-in (judged after a wait), not a
                // second time when the late handshake confirms they stayed.
                float seen;
                if (!JoinSeenAt.TryGetValue(peer.m_uid, out seen)) JoinSeenAt[peer.m_uid] = seen = now;
                // Join fires as soon as the handshake has any answer (companion present or
                // confirmed absent), or after 15s without one; for example, first seen at 100s
                // with no answer, it fires on the first check at or after 115s.
                if (Wave34Core.HasMod(peer.m_uid).HasValue || now - seen >= JoinHandshakeWait)
                {
                    JoinedThisSession.Add(peer.m_uid);
                    JoinSeenAt.Remove(peer.m_uid);
                    Fire(TJoin, peer.m_uid, peer.m_playerName, "", null, null);
                }
            }

            TimeTick();
        }

        // Fires each 'time of day' rule once when the configured clock moment is
        // crossed (evaluated on the day fraction's wrap at midnight).
        private static void TimeTick()
        {
            EnvMan env = EnvMan.instance;
            if (env == null) return;
            float cur;
            try { cur = env.GetDayFraction(); } catch (Exception) { return; }
            float prev = _lastDayFraction;
            _lastDayFraction = cur;
            // The first successful read only sets the baseline, so rules do not fire on the moment
            // the clock starts being watched.
            if (prev < 0f) return;
            foreach (Rule r in Rules)
            {
                if (!r.On || r.Trig != TTime) continue;
                float at = TimeParam(r.Param);
                if (at < 0f) continue;
                // Crossing means prev < at <= cur. When the fraction wrapped past midnight, it is
                // at > prev or at <= cur. With prev 0.98 and cur 0.01, a rule at "00:00" (0.0)
                // fires. With prev 0.25 and cur 0.26, "06:30" (0.2708) does not.
                bool crossed = prev <= cur ? (prev < at && at <= cur) : (at > prev || at <= cur);
                if (!crossed) continue;
                // Global actions run with the first player whose fire counts; later players get
                // only per-player actions. With no eligible peers the rule does nothing at this
                // crossing.
                bool global = true;
                foreach (ZNetPeer peer in Wave9.ReadyPeers())
                {
                    if (peer.m_characterID.IsNone()) continue;
                    if (FireRule(r, peer.m_uid, peer.m_playerName, null, null, global)) global = false;
                }
            }
        }

        // "HH:MM" -> day fraction 0..1, or -1 when malformed.
        private static float TimeParam(string s)
        {
            string[] p = (s ?? "").Split(':');
            if (p.Length != 2) return -1f;
            int h = Wave9.ParseInt(p[0], -1), m = Wave9.ParseInt(p[1], -1);
            if (h < 0 || h > 23 || m < 0 || m > 59) return -1f;
            // Minutes since midnight over 1440, for example "06:30" gives 390 / 1440 = 0.2708.
            return (h * 60 + m) / 1440f;
        }

        // A detected event: every enabled matching rule fires.
        private static void Fire(int trig, long uid, string name, string subject, string token, string tokenValue,
            HashSet<string> globalsDone = null)
        {
            if (!Wave9.IsServer) return;
            Load();
            foreach (Rule r in Rules)
            {
                if (!r.On || r.Trig != trig || !Matches(r, subject)) continue;
                // Without a shared set every call is global; with one, a rule already credited in
                // this event runs only its per-player actions.
                bool global = globalsDone == null || !globalsDone.Contains(r.Id);
                bool done = FireRule(r, uid, name, token, tokenValue, global);
                if (done && globalsDone != null) globalsDone.Add(r.Id); // a multi-kill credits one global action
            }
        }

        private static bool Matches(Rule r, string subject)
        {
            string p = (r.Param ?? "").Trim();
            switch (r.Trig)
            {
                case TJoin: return true; // detector fires on the player's first join only, no filter
                case TDeath: return true; // any death
                case TZone:
                case TBoss: // exact match first, then contains
                    return p.Length == 0 || String.Equals(p, subject ?? "", StringComparison.OrdinalIgnoreCase)
                        || (subject ?? "").IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0;
                case TChat:
                    return p.Length > 0 && (subject ?? "").IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0;
                default: return true;
            }
        }

        // ---- Firing -----------------------------------------------------------

        // Rule guards then the actions. Returns true when the fire counted
        // (passed per-player guards); global actions are skipped for repeats
        // within the same detected event (globalActions = false).
        private static bool FireRule(Rule r, long uid, string name, string token, string tokenValue,
            bool globalActions)
        {
            // Role checks use the same id as the cooldown and first-time records, "HOST" for the
            // host.
            string pid = PlayerId(uid);
            if (r.Role == 1 && !CompanionPlugin.FeatureIsAdminId(pid)) return false;
            if (r.Role == 2 && CompanionPlugin.FeatureIsAdminId(pid)) return false;

            float now = Time.unscaledTime;
            // The effective cooldown is the larger of the configured one and the action floor; for
            // example, Cooldown 5 with a give action gives 30s.
            float cd = Mathf.Max((float)r.Cooldown, MinPlayerCooldown(r));
            float last;
            if (cd > 0f && r.LastFire.TryGetValue(pid, out last) && now - last < cd) return false;

            Dictionary<string, string> done = FeatureStore.Table(TblFired);
            string firedKey = r.Id + "|" + pid;
            // The once-per-player record is persistent, so a first-time rule stays spent across
            // restarts.
            if (r.First && done.ContainsKey(firedKey)) return false;

            while (r.Recent.Count > 0 && now - r.Recent.Peek() > 60f) r.Recent.Dequeue();
            // Rate-limited fires are dropped and logged through the throttled log rather than
            // queued.
            if (r.Recent.Count >= RatePerMinute)
            {
                Wave9.ThrottledLog("trig-rate-" + r.Id,
                    "Trigger '" + r.Name + "' hit its " + RatePerMinute + "/minute limit - further fires dropped.");
                return false;
            }
            // The counters are updated before the actions run, so fires whose actions fail still
            // use up the cooldown and rate budget and still return true.
            r.Recent.Enqueue(now);
            r.LastFire[pid] = now;
            r.Fired++;
            bool anyFailed;
            string result = Run(r, uid, name, token, tokenValue, out anyFailed, globalActions);
            if (r.First && !anyFailed) // an action that could not run does not consume the once-per-player rule
            {
                done[firedKey] = Wave9.I(DateTime.UtcNow.Ticks);
                FeatureStore.SaveTable(TblFired);
            }
            // Every counted fire is audited under sender 0 with the per-action results.
            CompanionPlugin.SrvAudit(0L, "Trigger", "'" + r.Name + "' fired for " + name + " (" + pid + "): " + result);
            return true;
        }

        // give-item / event rules get a per-player cooldown floor of 30s, chat
        // rules one of 10s, so a firing trigger cannot be farmed.
        private static float MinPlayerCooldown(Rule r)
        {
            // Chat rules start from a 10s floor; any action whose text begins with "give" or
            // "event" (case-insensitive) raises it to 30s for any trigger type.
            float floor = r.Trig == TChat ? 10f : 0f;
            foreach (string a in r.Actions)
            {
                string t = (a ?? "").TrimStart().ToLowerInvariant();
                if (t.StartsWith("give", StringComparison.Ordinal) || t.StartsWith("event", StringComparison.Ordinal))
                    return 30f;
            }
            return floor;
        }

        // Outcomes that count as a successful action.
        private static bool Succeeded(string res)
        {
            // "skipped (once)" and "no webhook" count as success, so a suppressed global action or
            // an unset webhook does not stop the first-time record being saved.
            return res == "ok" || res == "sent" || res == "queued" || res == "no webhook" || res == "skipped (once)";
        }

        // "HOST" for the host/server identity, otherwise the platform id.
        private static string PlayerId(long uid)
        {
            // The host maps to the fixed id "HOST"; other uids go through the peer's platform id.
            if (Wave9.IsHostUid(uid)) return "HOST";
            return Wave9.PeerId(Wave9.PeerByUid(uid));
        }

        // {player} is always substituted with the subject's name, regardless
        // of what else the rule's own token replacement does this fire.
        private static string Run(Rule r, long uid, string name, string token, string tokenValue,
            bool globalActions = true)
        {
            // Used where only the result text is needed and the failure flag is discarded.
            bool anyFailed;
            return Run(r, uid, name, token, tokenValue, out anyFailed, globalActions);
        }

        private static string Run(Rule r, long uid, string name, string token, string tokenValue,
            out bool anyFailed, bool globalActions = true)
        {
            anyFailed = false;
            List<string> results = new List<string>();
            foreach (string raw in r.Actions)
            {
                // The action type is the text before the first '~' and the parameter is everything
                // after it. With no '~', or a '~' at the very start, the whole text is the type
                // and the parameter is empty.
                int colon = raw.IndexOf('~');
                string type = (colon > 0 ? raw.Substring(0, colon) : raw).Trim().ToLowerInvariant();
                string param = colon > 0 ? raw.Substring(colon + 1) : "";
                // {player} is replaced before the event's own token. For example,
                // "broadcast~{player} entered {zone}" for Ann in zone "Keep" becomes "Ann entered
                // Keep".
                param = param.Replace("{player}", name ?? "?");
                if (token != null) param = param.Replace(token, tokenValue ?? "");
                string res;
                // An exception in one action becomes an "error" result and marks the run failed,
                // but later actions still run.
                try { res = Do(type, param, uid, globalActions); }
                catch (Exception ex) { res = "error " + ex.Message; }
                if (!Succeeded(res)) anyFailed = true;
                results.Add(type + ":" + res);
            }
            return string.Join(", ", results.ToArray());
        }

        private static string Do(string type, string param, long uid, bool globalActions)
        {
            switch (type)
            {
                case "broadcast":
                    // Broadcast, discord and event are global and run once per detected event;
                    // message, teleport, give and effect run for every counted player.
                    if (!globalActions) return "skipped (once)";
                    Wave9.Announce(param);
                    return "ok";
                case "message":
                    // Goes only to the triggering player's uid.
                    Wave9.Center(uid, param);
                    return "ok";
                case "discord":
                    if (!globalActions) return "skipped (once)";
                    // The message is queued whether or not a webhook is set; the result only
                    // reports which case applies.
                    Wave34Core.Enqueue("Trigger", param, 0x5865F2);
                    return Wave34Core.WebhookConfigured() ? "queued" : "no webhook";
                case "teleport":
                    Vector3 pos;
                    bool armed;
                    // Exactly three comma-separated parts are read as coordinates, with 0 passed
                    // as the fallback for each. Any other text is looked up as a warp name.
                    string[] xyz = param.Split(',');
                    if (xyz.Length == 3) pos = new Vector3(Wave9.ParseFloat(xyz[0], 0f), Wave9.ParseFloat(xyz[1], 0f), Wave9.ParseFloat(xyz[2], 0f));
                    else if (!Wave6Events.TryGetWarp(param.Trim(), out pos, out armed)) return "unknown warp";
                    if (!Wave9.TeleportPeer(uid, pos)) return "player not reachable";
                    return "ok";
                case "event":
                {
                    if (!globalActions) return "skipped (once)";
                    ZNetPeer target = Wave9.PeerByUid(uid);
                    // The event is placed at the triggering peer, else at the local player, else
                    // at the world origin.
                    Vector3 at = target != null ? Wave9.PeerPos(target)
                        : (Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);
                    if (RandEventSystem.instance == null) return "no event system";
                    string real = null;
                    // The name must match an enabled event case-insensitively; the event's own
                    // spelling is then passed on.
                    foreach (RandomEvent ev in RandEventSystem.instance.m_events)
                        if (ev != null && ev.m_enabled && String.Equals(ev.m_name, param.Trim(), StringComparison.OrdinalIgnoreCase)) { real = ev.m_name; break; }
                    if (real == null) return "unknown event";
                    RandEventSystem.instance.SetRandomEventByName(real, at);
                    return "ok";
                }
                case "give":
                {
                    string[] p = param.Split(new[] { ':' });
                    string pref = Wave9.CleanName(p[0], 64);
                    // "Wood:5" gives 5 Wood; the quantity is clamped to 1..1000, with 1 passed as
                    // ParseInt's fallback and used when no ':' part exists.
                    int qty = p.Length > 1 ? Mathf.Clamp(Wave9.ParseInt(p[1], 1), 1, 1000) : 1;
                    if (pref.Length == 0 || ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(pref) == null)
                        return "unknown item";
                    // A remote player must have answered the handshake with the companion present,
                    // since the grant is done by an RPC on their client.
                    if (!Wave9.IsHostUid(uid) && !Wave34Core.HasMod(uid).GetValueOrDefault()) return "no companion on that client";
                    // BeforeGrant is called before the give RPC is sent, with sender 0 and the
                    // source "trigger".
                    Wave9Prov.BeforeGrant(0L, uid, pref, qty, "trigger");
                    ZRoutedRpc.instance.InvokeRoutedRPC(uid, "AP_GiveItem", new object[] { pref, qty, 1, "" }); // quality 1
                    return "sent";
                }
                case "effect":
                {
                    string se = param.Trim();
                    // A "forge:" prefix hands the rest of the name to Wave9Sef, and its error text
                    // becomes the result.
                    if (se.StartsWith("forge:", StringComparison.OrdinalIgnoreCase))
                    {
                        string ferr;
                        if (!Wave9Sef.ApplyTo(uid, se.Substring(6), out ferr)) return ferr;
                        return "ok";
                    }
                    // Other effects are found by the stable hash of the name; the name is checked
                    // against ObjectDB only when ObjectDB exists.
                    int hash = se.GetStableHashCode();
                    if (ObjectDB.instance != null && ObjectDB.instance.GetStatusEffect(hash) == null)
                        return "unknown effect";
                    // The host applies the effect on its own player directly; remote players need
                    // the companion to take the RPC.
                    if (Wave9.IsHostUid(uid) && Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.GetSEMan().AddStatusEffect(hash, true); return "ok";
                    }
                    if (!Wave34Core.HasMod(uid).GetValueOrDefault()) return "no companion on that client";
                    ZRoutedRpc.instance.InvokeRoutedRPC(uid, "AP_ApplySE", new object[] { hash });
                    return "sent";
                }
                default:
                    return "unknown action";
            }
        }

    }
}
