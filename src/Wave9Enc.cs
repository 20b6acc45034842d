using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace AdminPanelCompanion
{
    // ============================================================
    // BOSS ENCOUNTER SUMMARY.
    //
    // A summoned boss with scaled health and damage: time the fight, track every
    // player's damage, count the deaths near it, and write a summary when the boss
    // is killed (or despawns).
    //
    // Engaged players are read from the attacker keys on the boss's ZDO. Per-player
    // damage comes from two sources:
    //   - RoutedDamagePatch (server): routed RPC_Damage hits on the boss are credited
    //     to the attacking player; routed hits BY the boss on a player are scaled by
    //     the encounter's damage multiplier inside the packet.
    //   - ClientDamagePatch (every client): the boss owner records the players' hits
    //     it applies locally and reports them to the server (AP_EncDmg); on a player
    //     it owns, a hit from an encounter boss is scaled by the boss's multiplier.
    //   - HostDamagePatch (listen server): boss hits the host simulates on other
    //     players are scaled before they are sent.
    // An optional enrage timer multiplies the boss's damage once it expires.
    // Summoning requires the builder role (AP_SrvEncSummon), reading the encounter
    // state builder or moderator (AP_SrvEncReq), posting a summary to Discord the
    // moderator role (AP_SrvEncPost).
    // ============================================================
    internal static class Wave9Enc
    {
        static int _seq;
        static float _nextTick;
        static bool _hooked;
        static float _nextReport;
        static readonly List<Fight> Active = new List<Fight>();
        static readonly List<Fight> Done = new List<Fight>();
        const int DoneCap = 10;

        sealed class Fight
        {
            public int Id;
            public ZDOID Boss;
            public string Prefab = "";
            public Vector3 LastPos;
            public float StartedAt;
            public long StartTicks;
            public float HpMax;
            public float DmgMult = 1f;
            public float EnrageMult = 1f;
            public float EnrageAt = -1f;
            public bool Enraged;
            public readonly Dictionary<string, float> Damage = new Dictionary<string, float>(StringComparer.Ordinal);
            public readonly HashSet<string> Players = new HashSet<string>(StringComparer.Ordinal);
            public readonly List<string> Deaths = new List<string>();
            public bool Killed;
            public float EndedAt;
            public string Text = "";
        }

        public static void Init()
        {
            // Summoning places a creature in the world, so it is builder-family.
            CompanionPlugin.RegisterAuditedRpc("AP_SrvEncSummon", "builder");
            CompanionPlugin.GrantRole("AP_SrvEncReq", "builder");
            CompanionPlugin.GrantRole("AP_SrvEncReq", "moderator"); // the boss panel data
            CompanionPlugin.RegisterAuditedRpc("AP_SrvEncPost", "moderator"); // post a summary to Discord
            Wave9.ApplyPatch("Wave9EncRoutedDamage", typeof(RoutedDamagePatch),
                "encounter damage multipliers and per-player damage are not applied to routed hits");
            Wave9.ApplyPatch("Wave9EncClientDamage", typeof(ClientDamagePatch),
                "encounter damage on the boss owner's own player is not scaled / reported by this client");
            Wave9.ApplyPatch("Wave9EncHostDamage", typeof(HostDamagePatch),
                "on a listen server, hits of a host-simulated encounter boss on other players are not scaled");
        }

        // ----- damage scaling + per-player damage tracking -----
        internal static readonly int KeyEnc = "ap_enc".GetStableHashCode();
        internal static readonly int KeyEncDmg = "ap_enc_dmg".GetStableHashCode();
        static readonly int RpcDamageHash = "RPC_Damage".GetStableHashCode();
        static readonly Dictionary<ZDOID, Fight> ByBoss = new Dictionary<ZDOID, Fight>();
        static float _lastKillAt = -100f;
        static Vector3 _lastKillPos;
        // Encounter hits this client applied as the boss owner.
        // Key = boss ZDO, value = summed total damage per attacker name.
        static readonly Dictionary<ZDOID, Dictionary<string, float>> LocalDamage =
            new Dictionary<ZDOID, Dictionary<string, float>>();

        // ----------------------------------------------------------
        // HANDLERS (server)
        // ----------------------------------------------------------
        internal static void Register(ZRoutedRpc r)
        {
            r.Register<ZPackage>("AP_SrvEncSummon", OnSummon);        // role-gated (builder): builder+
            r.Register("AP_SrvEncReq", OnReq);
            r.Register<int>("AP_SrvEncPost", OnPost);
            r.Register<ZPackage>("AP_EncDmg", OnEncDmg);
            Active.Clear();
            ByBoss.Clear();
            // The event hooks are attached once per process.
            if (_hooked) return;
            _hooked = true;
            // A boss that vanishes shortly after a boss kill near its last position
            // counts as killed; deaths near an active fight are added to it.
            Wave9Prog.BossKilled += k => { _lastKillPos = k.Pos; _lastKillAt = Time.unscaledTime; };
            Wave34Core.OnDeath += d =>
            {
                foreach (Fight f in Active)
                    if (Wave9.MapDist(d.Pos, f.LastPos) < 200f) f.Deaths.Add(d.PlayerName);
            };
        }

        static void OnSummon(long sender, ZPackage pkg)
        {
            if (!Wave9.Can(sender, "AP_SrvEncSummon")) return; // builder family
            string prefab;
            Vector3 pos;
            int level;
            float hpPerPlayer, mult, dmg, enrage;
            int minutes;
            try
            {
                if (pkg.ReadInt() != 1) return;
                prefab = Wave9.CleanName(pkg.ReadString(), 64);
                pos = pkg.ReadVector3();
                level = Mathf.Clamp(pkg.ReadInt(), 0, 4);
                hpPerPlayer = Mathf.Clamp(pkg.ReadSingle(), 0.1f, 50f);
                mult = Mathf.Clamp(pkg.ReadSingle(), 0f, 5f);
                dmg = Mathf.Clamp(pkg.ReadSingle(), 0.1f, 20f);
                minutes = Mathf.Clamp(pkg.ReadInt(), 0, 120);
                enrage = Mathf.Clamp(pkg.ReadSingle(), 1f, 10f);
            }
            catch (Exception) { return; }
            if (!Wave9.Finite(pos)) return;
            GameObject prefabObj = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (prefabObj == null || prefabObj.GetComponent<Character>() == null)
            {
                Wave9.Tell(sender, "'" + prefab + "' is not a creature on this server."); return;
            }
            // Players-near counts the host's own player too: on a single-player /
            // listen host that character is in no ready peer.
            int near = 0;
            foreach (ZNetPeer p in Wave9.ReadyPeers())
                if (Wave9.MapDist(Wave9.PeerPos(p), pos) < 150f) near++;
            if (Player.m_localPlayer != null && ZNet.instance != null && !ZNet.instance.IsDedicated()
                && Wave9.MapDist(Player.m_localPlayer.transform.position, pos) < 150f) near++;
            // At least one player is assumed, so (near - 1) is never negative and the formula
            // never shrinks health below the single-player value.
            near = Math.Max(1, near);
            GameObject boss = UnityEngine.Object.Instantiate(prefabObj, pos, Quaternion.identity);
            Character ch = boss.GetComponent<Character>();
            ZNetView view = boss.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (ch == null || zdo == null) { Wave9.Tell(sender, "The boss could not be created."); return; }
            // Level 0 leaves the prefab's default level. Levels 1 to 4 become game levels 2 to 5
            // (stars + 1).
            if (level > 0) ch.SetLevel(level + 1);
            float baseMax = ch.GetMaxHealth();
            // Health scales with nearby players. For example, with base 500, hpPerPlayer 2, mult
            // 0.5 and 3 near, the boss gets 500*2*(1+0.5*2) = 2000 HP. With mult 0, the player
            // count has no effect. The floor of 10 keeps a tiny prefab from getting near-zero
            // health.
            float target = Mathf.Max(10f, baseMax * hpPerPlayer * (1f + mult * (near - 1)));
            zdo.Set(Wave9.KeyMaxHealth, target);
            // Health is set one point below max, so the boss starts marked as damaged.
            zdo.Set(Wave9.KeyHealth, target - 1f);
            zdo.Set(KeyEnc, 1f);
            zdo.Set(KeyEncDmg, dmg);
            var f = new Fight
            {
                Id = ++_seq, Boss = zdo.m_uid, Prefab = prefab, LastPos = pos,
                StartedAt = Time.unscaledTime, StartTicks = DateTime.UtcNow.Ticks, HpMax = target,
                DmgMult = dmg, EnrageMult = enrage,
                EnrageAt = minutes > 0 ? Time.unscaledTime + minutes * 60f : -1f
            };
            Active.Add(f);
            ByBoss[f.Boss] = f;
            Wave9Undo.NoteSpawn(sender, new List<ZDOID>(new[] { zdo.m_uid }));
            CompanionPlugin.SrvAudit(sender, "EncounterSummon", string.Format("{0} *{1} hp x{2:0.##} (+{3:0.##}/player, {4} near) = {5:0}, dmg x{6:0.##}, enrage {7} min x{8:0.##}",
                prefab, level, hpPerPlayer, mult, near, target, dmg, minutes, enrage));
            Wave9.Tell(sender, string.Format("Encounter #{0}: {1} summoned with {2:0} HP ({3} player(s) near), damage x{4:0.##}",
                f.Id, prefab, target, near, dmg)
                + (minutes > 0 ? string.Format(", enrage in {0} min", minutes) : "") + ".");
        }

        // ----------------------------------------------------------
        // TRACKING (server world monitor)
        // ----------------------------------------------------------
        internal static void Tick()
        {
            float now = Time.unscaledTime;
            // Pending local damage reports are flushed from here too, so hits the
            // boss owner recorded are delivered even without further hits.
            if (LocalDamage.Count > 0 && now >= _nextReport) ReportSoon();
            if (!Wave9.IsServer || Active.Count == 0) return;
            if (now < _nextTick) return;
            // Tracking runs at most once per second of unscaled time.
            _nextTick = now + 1f;
            ZDOMan man = ZDOMan.instance;
            // The loop runs backwards because finished fights are removed from Active during
            // iteration.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                Fight f = Active[i];
                ZDO zdo = man != null ? man.GetZDO(f.Boss) : null;
                if (zdo != null)
                {
                    f.LastPos = zdo.GetPosition();
                    // Engaged players: read from the attacker keys on the boss's ZDO.
                    foreach (ZNetPeer peer in Wave9.ReadyPeers())
                        if (zdo.GetBool(ZDOVars.s_attackers.ToString(
                            CultureInfo.InvariantCulture) + peer.m_playerName, false))
                            f.Players.Add(peer.m_playerName);
                    // BOSS ENRAGE. At the configured elapsed time the fight gets
                    // harder: the multiplier on the spawn ZDO scales live hits.
                    if (!f.Enraged && f.EnrageAt > 0f && now >= f.EnrageAt)
                    {
                        f.Enraged = true;
                        // The enrage multiplier compounds onto the summon multiplier. For example,
                        // dmg 2 with enrage 3 gives x6 after the timer. The Enraged flag makes
                        // sure this happens only once.
                        f.DmgMult *= f.EnrageMult;
                        float mult = f.DmgMult;
                        zdo.Set(KeyEncDmg, mult);
                        // The new value is re-asserted for 10 s, in case the boss owner overwrites
                        // the ZDO field with the old value.
                        Wave9Reassert.Add(zdo.m_uid, z =>
                            Mathf.Approximately(z.GetFloat(KeyEncDmg, 0f), mult),
                            z => { z.Set(KeyEncDmg, mult); }, 10f);
                        Wave9.Announce(Wave9.PrefabName(zdo.GetPrefab()) + " is ENRAGED!");
                    }
                }
                else
                {
                    // The boss is gone: killed if a boss kill was seen close by just before.
                    f.Killed = now - _lastKillAt < 15f && Wave9.MapDist(_lastKillPos, f.LastPos) < 250f;
                    f.EndedAt = now;
                    Finish(f);
                    Active.RemoveAt(i);
                    ByBoss.Remove(f.Boss);
                }
            }
        }

        static void Finish(Fight f)
        {
            // Anyone credited with damage counts as a participant, even if the attacker keys never
            // showed them.
            foreach (string n in f.Damage.Keys) f.Players.Add(n);
            float seconds = f.EndedAt - f.StartedAt;
            var sb = new StringBuilder();
            sb.Append(f.Killed ? "Killed" : "Despawned").Append(" after ")
              .Append(Fmt(seconds)).Append(" by ").Append(f.Players.Count)
              .Append(" player(s)");
            if (f.Enraged) sb.Append(" (enraged)");
            sb.Append(". HP ").Append(f.HpMax.ToString("0", CultureInfo.InvariantCulture))
              .Append(", damage x").Append(f.DmgMult.ToString("0.##", CultureInfo.InvariantCulture)).Append('.');
            string top = Top(f, 5);
            if (top.Length > 0) sb.Append(" Damage: ").Append(top).Append('.');
            if (f.Deaths.Count > 0) sb.Append(" Deaths: ").Append(string.Join(", ", f.Deaths.ToArray())).Append('.');
            f.Text = sb.ToString();
            Done.Insert(0, f);
            // Only the newest 10 summaries are kept. The oldest is at the end and gets dropped.
            if (Done.Count > DoneCap) Done.RemoveAt(Done.Count - 1);
            CompanionPlugin.FeatureLog(string.Format("Encounter #{0} {1}: {2}", f.Id, f.Prefab, f.Text));
        }

        static string Fmt(float secs)
        {
            // Whole minutes and zero-padded seconds. For example, 125.7 s reads "2m 05s".
            return ((int)(secs / 60f)).ToString(CultureInfo.InvariantCulture) + "m "
                + ((int)(secs % 60f)).ToString("00", CultureInfo.InvariantCulture) + "s";
        }

        static string Top(Fight f, int n)
        {
            var sorted = new List<KeyValuePair<string, float>>(f.Damage);
            sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
            var parts = new List<string>();
            for (int i = 0; i < sorted.Count && i < n; i++)
                parts.Add(sorted[i].Key + " " + sorted[i].Value.ToString("0", CultureInfo.InvariantCulture));
            return string.Join(", ", parts.ToArray());
        }

        // ----------------------------------------------------------
        // STATE + POST (the encounter panel and the Discord summary)
        // ----------------------------------------------------------
        static void OnReq(long sender)
        {
            if (!Wave9.Can(sender, "AP_SrvEncReq")) return;
            var w = new ZPackage();
            w.Write(1);
            w.Write(Active.Count);
            ZDOMan man = ZDOMan.instance;
            foreach (Fight f in Active)
            {
                ZDO zdo = man != null ? man.GetZDO(f.Boss) : null;
                // A boss whose ZDO is gone reports 0 health. A missing health key falls back to
                // full.
                float hp = zdo != null ? zdo.GetFloat(Wave9.KeyHealth, f.HpMax) : 0f;
                w.Write(f.Id);
                w.Write(f.Prefab);
                w.Write(Time.unscaledTime - f.StartedAt);
                w.Write(f.HpMax > 0f ? Mathf.Clamp01(hp / f.HpMax) : 0f);
                w.Write(f.DmgMult);
                w.Write(f.Enraged);
            }
            w.Write(Done.Count);
            foreach (Fight d in Done)
            {
                w.Write(d.Id); w.Write(d.Prefab); w.Write(d.Killed);
                w.Write(d.EndedAt - d.StartedAt);
                w.Write(d.Players.Count);
                w.Write(Top(d, 3));
                w.Write(d.Deaths.Count);
                w.Write(d.Text);
            }
            Wave9.Reply(sender, "AP_EncData", w);
        }

        static void OnPost(long sender, int id)
        {
            if (!Wave9.Can(sender, "AP_SrvEncPost")) return;
            // Only finished fights still in the capped Done list can be posted.
            Fight f = Done.Find(x => x.Id == id);
            if (f == null) return;
            if (!Wave34Core.EnqueueTest("Boss encounter: " + f.Prefab, f.Text, 0xFAA61A))
            {
                Wave9.Tell(sender, "No Discord webhook is configured on the server."); return;
            }
            Wave9.Tell(sender, "Encounter summary queued for Discord.");
        }

        static string AttackerName(ZDOID attacker)
        {
            if (attacker.IsNone()) return null;
            foreach (ZNetPeer p in Wave9.ReadyPeers())
                if (p.m_characterID == attacker) return p.m_playerName;
            // A hit by this tier's own logged-in player (single-player / listen host).
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetZDOID() == attacker)
                return Player.m_localPlayer.GetPlayerName();
            return null;
        }

        static bool IsPlayerZdo(ZDOID id)
        {
            ZDO a = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            // Bit 512 of the prefab kind marks a player prefab.
            return a != null && (Wave9.KindOf(a.GetPrefab()) & Wave9.KPlayer) != 0;
        }

        static void ReportSoon()
        {
            float now = Time.unscaledTime;
            // Reports are throttled to one batch per boss every 2 s. Hits in between are summed
            // per name.
            if (now < _nextReport) return;
            _nextReport = now + 2f;
            List<ZDOID> done = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, Dictionary<string, float>> kv in LocalDamage)
                if (kv.Value.Count == 0) done.Add(kv.Key);
            foreach (ZDOID z in done) LocalDamage.Remove(z);
            if (ZRoutedRpc.instance == null) return;
            foreach (KeyValuePair<ZDOID, Dictionary<string, float>> kv in LocalDamage)
            {
                if (kv.Value.Count == 0) continue;
                ZPackage pkg = new ZPackage();
                pkg.Write(1);
                pkg.Write(kv.Key);
                pkg.Write(kv.Value.Count);
                foreach (KeyValuePair<string, float> p in kv.Value)
                {
                    pkg.Write(p.Key);
                    pkg.Write(p.Value);
                }
                try
                {
                    // On the server the report is handed to OnEncDmg directly with the local
                    // session id, which passes the owner check when this process owns the boss.
                    // The package is rewound first because writing left its position at the end.
                    if (Wave9.IsServer) { pkg.SetPos(0); OnEncDmg(ZDOMan.GetSessionID(), pkg); }
                    else ZRoutedRpc.instance.InvokeRoutedRPC("AP_EncDmg", pkg);
                }
                catch (Exception) { }
                // The row is cleared even if sending threw, so a failed report is lost rather than
                // resent. Emptied rows are pruned on the next call.
                kv.Value.Clear();
            }
        }

        // ---- server: damage reported by the boss owner ----
        static void OnEncDmg(long sender, ZPackage pkg)
        {
            if (!Wave9.IsServer) return;
            try
            {
                if (pkg.ReadInt() != 1) return;
                ZDOID boss = pkg.ReadZDOID();
                Fight f;
                if (!ByBoss.TryGetValue(boss, out f)) return;
                ZDO bossZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(boss) : null;
                // Only the current owner of the boss ZDO may report hits. Hits are applied on the
                // owner, so any other sender's report is dropped.
                if (bossZdo == null || bossZdo.GetOwner() != sender) return; // owner rule
                int n = pkg.ReadInt();
                // A report holds at most 32 names. A count outside 0..32 drops the whole report.
                if (n < 0 || n > 32) return;
                // Only names this server knows as players are credited
                // (ready peers + the hosting client's own character).
                HashSet<string> known = new HashSet<string>(StringComparer.Ordinal);
                foreach (ZNetPeer p in Wave9.ReadyPeers())
                    if (!string.IsNullOrEmpty(p.m_playerName)) known.Add(p.m_playerName);
                if (Player.m_localPlayer != null) known.Add(Player.m_localPlayer.GetPlayerName());
                for (int i = 0; i < n; i++)
                {
                    string name = Wave9.Clean(pkg.ReadString(), 32);
                    float dmg = pkg.ReadSingle();
                    // Non-positive, NaN and implausibly large (over 1e6) entries are skipped, one
                    // by one, without rejecting the rest.
                    if (name.Length == 0 || float.IsNaN(dmg) || dmg <= 0f || dmg > 1e6f) continue;
                    if (!known.Contains(name)) continue;
                    // Once 64 attackers are on the roster, new names are ignored. Existing names
                    // still accumulate.
                    if (!f.Damage.ContainsKey(name) && f.Damage.Count >= 64) continue; // roster cap
                    float prev;
                    f.Damage.TryGetValue(name, out prev);
                    f.Damage[name] = prev + dmg;
                }
            }
            catch (Exception) { /* malformed report is dropped */ }
        }

        // --- server: routed hits on the boss are credited to the attacking player;
        // routed hits by the boss on a player are scaled by its damage multiplier. ---
        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        [HarmonyPriority(130)]
        static class RoutedDamagePatch
        {
            static void Prefix(ref ZPackage pkg)
            {
                if (ByBoss.Count == 0) return;
                if (pkg == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                int savedPos;
                try { savedPos = pkg.GetPos(); } catch (Exception) { return; }
                try
                {
                    // Routed RPC header layout read here: message id, sender peer and target peer
                    // take 8 bytes each, and the target ZDOID takes 12, so 8+8+8+12 = 36 bytes
                    // come before the method hash. If RoutedRPCData's layout changes, this offset
                    // must change with it.
                    pkg.SetPos(36); // msgID, sender and target peer (8 each) + target ZDOID (12) precede the method hash
                    if (pkg.ReadInt() != RpcDamageHash) { pkg.SetPos(savedPos); return; }
                    // The read position is rewound both before and after deserializing, so the
                    // original handler reads the package from where it expects, whether or not
                    // this prefix rewrites it.
                    pkg.SetPos(savedPos);

                    var data = new ZRoutedRpc.RoutedRPCData();
                    data.Deserialize(pkg);
                    pkg.SetPos(savedPos);
                    ZPackage hitPkg = data.m_parameters;
                    hitPkg.SetPos(0);
                    var hit = new HitData();
                    hit.Deserialize(ref hitPkg);

                    // A hit on the boss: credit the damage to the attacking player.
                    Fight byTarget;
                    if (ByBoss.TryGetValue(data.m_targetZDO, out byTarget))
                    {
                        string name = AttackerName(hit.m_attacker);
                        if (name != null)
                        {
                            float prev;
                            byTarget.Damage.TryGetValue(name, out prev);
                            byTarget.Damage[name] = prev + Mathf.Max(0f, hit.GetTotalDamage());
                        }
                        // A hit on an encounter boss is never scaled here, so the multiplier
                        // applies only to damage the boss deals.
                        return;
                    }

                    Fight byAttacker;
                    if (!ByBoss.TryGetValue(hit.m_attacker, out byAttacker)) return;
                    // A multiplier of 1 leaves the hit as it is, so the package is not rebuilt.
                    if (Mathf.Approximately(byAttacker.DmgMult, 1f)) return;
                    if (!IsPlayerZdo(data.m_targetZDO)) return;
                    hit.m_damage.Modify(byAttacker.DmgMult);
                    var rewritten = new ZPackage();
                    hit.Serialize(ref rewritten);
                    data.m_parameters = rewritten;
                    var outPkg = new ZPackage();
                    data.Serialize(outPkg);
                    outPkg.SetPos(0);
                    // Only when the boss hits a player is the package swapped for the
                    // re-serialized copy. Hits on the boss and unrelated RPCs go through
                    // byte-for-byte unchanged.
                    pkg = outPkg;
                }
                catch (Exception) { try { pkg.SetPos(savedPos); } catch (Exception) { } }
            }
        }

        // --- client: the boss owner records players' hits on the boss and reports them;
        // on the local player, a hit by an encounter boss is scaled by its multiplier. ---
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static class ClientDamagePatch
        {
            [HarmonyPrefix]
            static void Prefix(Character __instance, long sender, HitData hit)
            {
                try
                {
                    if (hit == null || __instance == null) return;
                    // Only hits whose RPC came from this same session are recorded, which keeps
                    // remote hits out of the tally. Routed ones are credited on the server by
                    // RoutedDamagePatch.
                    if (sender != ZDOMan.GetSessionID()) return; // locally applied hits only
                    var bView = __instance.GetComponent<ZNetView>();
                    ZDO bZdo = bView != null && bView.IsValid() ? bView.GetZDO() : null;
                    // Only the owner applies damage to the boss, so only the owner records it.
                    // This prevents double counting across clients.
                    if (bZdo == null || !bView.IsOwner()) return;
                    if (bZdo.GetFloat(KeyEnc, 0f) > 0f)
                    {
                        var att = hit.GetAttacker() as Player;
                        if (att == null) return;
                        Dictionary<string, float> row;
                        if (!LocalDamage.TryGetValue(bZdo.m_uid, out row))
                            LocalDamage[bZdo.m_uid] = row = new Dictionary<string, float>(StringComparer.Ordinal);
                        float prev;
                        string n = att.GetPlayerName();
                        row.TryGetValue(n, out prev);
                        row[n] = prev + Mathf.Max(0f, hit.GetTotalDamage());
                        ReportSoon();
                        return;
                    }
                    // A hit on the local player: scale it by the attacking boss's multiplier.
                    if (__instance != Player.m_localPlayer) return;
                    Character atk = hit.GetAttacker();
                    var aView = atk != null ? atk.GetComponent<ZNetView>() : null;
                    ZDO aZdo = aView != null && aView.IsValid() ? aView.GetZDO() : null;
                    float dm = aZdo != null ? aZdo.GetFloat(KeyEncDmg, 0f) : 0f;
                    if (dm > 0f && !Mathf.Approximately(dm, 1f))
                        hit.m_damage.Modify(dm);
                }
                catch (Exception) { }
            }
        }

        // --- listen server: boss hits the host simulates on other players are scaled
        // before they are sent. ---
        [HarmonyPatch(typeof(ZRoutedRpc), "InvokeRoutedRPC", new[] { typeof(long), typeof(ZDOID), typeof(string), typeof(object[]) })]
        static class HostDamagePatch
        {
            static void Prefix(long targetPeerID, ZDOID targetZDO, string methodName, object[] parameters)
            {
                try
                {
                    if (ByBoss.Count == 0) return;
                    if (methodName != "RPC_Damage") return;
                    if (parameters == null || parameters.Length < 1) return;
                    if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNet.instance.IsDedicated()) return;
                    // Hits applied on this tier itself are scaled by ClientDamagePatch.
                    if (targetPeerID == ZDOMan.GetSessionID()) return;
                    var hit = parameters[0] as HitData;
                    if (hit == null) return;
                    Fight f;
                    if (!ByBoss.TryGetValue(hit.m_attacker, out f)) return;
                    if (Mathf.Approximately(f.DmgMult, 1f)) return;
                    if (!IsPlayerZdo(targetZDO)) return;
                    // A clone is scaled so the caller's HitData object stays unchanged.
                    HitData scaled = hit.Clone();
                    scaled.m_damage.Modify(f.DmgMult);
                    parameters[0] = scaled;
                }
                catch (Exception) { }
            }
        }
    }
}
