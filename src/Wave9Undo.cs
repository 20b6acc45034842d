using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace AdminPanelCompanion
{
    // Undo and activity. The server keeps a bounded log of admin-made changes
    // (gives, teleports, spawns, skill raises, effects, bans, and removed or moved pieces). Undo
    // reverses where reversal is possible and says out loud where it is not.
    //
    // Trust model, because "undo" authorizes removing items from a player: you may undo your own
    // actions, or other admins' actions only with the undo-others grant, and in both cases only if
    // you are still allowed to perform the reversing server-side rule. Entries are never re-executed
    // from the client, only reversed by server code.
    //
    // Give-undo needs proof of origin. Vanilla items are indistinguishable once stacked, so a given
    // item carries an ap_prov stamp with its serial in its custom data, and undo asks the CLIENT to
    // take back items carrying that exact serial (Inventory.RemoveItem needs a LOCAL reference; a
    // server cannot delete an item it does not hold). The client deletes only stamped items matching
    // the journalled prefab and reports back what it took, so the server never claims a removal from
    // trust. A player who modded their own companion can strip the stamp first - undo is a persuasion
    // tool against honest admins, not a security boundary. Items given without a stamp cannot be
    // undone at all and undo says exactly that.
    internal static class Wave9Undo
    {
        private const int      Cap              = 500;      // newest wins, like every other bounded log
        private const int      ShipCap          = 150;      // rows per journal reply
        private const int      DataCap          = 32768;    // one journalled record (an edit can carry many pieces)
        private const int      JournalPerMinute = 30;       // per player, whatever the client journals
        private const double   CoalesceSeconds  = 60;
        private const string   Log              = "w9_undo";
        private const string   OthersAction     = "AP_SrvUndoOthers";

        private static int _seq;

        internal static void Init()
        {
            CompanionPlugin.RegisterAuditedRpc("AP_SrvUndoDo", "builder");
            CompanionPlugin.RegisterAuditedRpc("AP_SrvUndoDo", "moderator");
            CompanionPlugin.GrantRole("AP_SrvUndoList", "builder");
            CompanionPlugin.GrantRole("AP_SrvUndoList",  "moderator");
            CompanionPlugin.GrantRole("AP_SrvJournal", "builder");
            CompanionPlugin.GrantRole("AP_SrvJournal",  "moderator");
            CompanionPlugin.GrantRole(OthersAction, "moderator");
        }

        internal static void Register(ZRoutedRpc r)
        {
            // A new registration starts with empty state. _seq is not reset, so entry ids keep
            // increasing across sessions.
            Entries.Clear();
            JournalTimes.Clear();
            TakeBackPending.Clear();
            r.Register<ZPackage>("AP_SrvUndoList",    OnList);
            r.Register<ZPackage>("AP_SrvUndoDo",      OnDo);
            r.Register<ZPackage>("AP_SrvJournal",     OnJournal);
            r.Register<ZPackage>("AP_SrvSkillApplied", OnSkillApplied);
            r.Register<ZPackage>("AP_SrvTakenBack",   OnTakenBack);
            r.Register<int>     ("AP_W9RemoveSE",     OnRemoveSE);
            r.Register<ZPackage>("AP_W9TakeBack",     OnTakeBack);
        }

        // ---- Server: the log ----

        private static string NameOf(long uid)
        {
            // The host has no peer entry, so its name comes from the local player.
            if (Wave9.IsHostUid(uid)) return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "host";
            var p = Wave9.PeerByUid(uid);
            return p == null ? "?" : p.m_playerName ?? "?";
        }

        private static Entry Add(long admin, string kind, long target, string summary, string data)
        {
            if (!Wave9.IsServer) return null;
            var e = new Entry
            {
                Id = ++_seq, Ticks = DateTime.UtcNow.Ticks,
                AdminUid = admin, AdminId = CompanionPlugin.SenderPlatformId(admin),
                AdminName = CompanionPlugin.SenderDisplayName(admin),
                Kind = kind, TargetUid = target, TargetName = target != 0 ? NameOf(target) : "",
                Summary = Wave9.Clean(summary, 120), Data = data ?? "",
            };
            Entries.Add(e);
            // Drops the oldest entry once the log is over Cap, so ids stay unique but become
            // sparse at the low end.
            if (Entries.Count > Cap) Entries.RemoveAt(0);
            // A failed persistent append is ignored. The in-memory entry is still kept and
            // returned.
            try { FeatureStore.Append(Log, Wave9.Pack(Wave9.I(e.Ticks), e.AdminId, e.AdminName, kind, e.TargetName, e.Summary)); }
            catch (Exception) { }
            return e;
        }

        // Called by the other features' handlers right where they perform an action. `data` is
        // whatever the reversal needs (a serial, prior skill+delta, an SE hash, a record to re-create).
        internal static void Note(long admin, string kind, long target, string data, string summary)
        {
            Add(admin, kind, target, summary, data);
        }

        internal static void NoteSpawn(long admin, List<ZDOID> batch)
        {
            if (batch == null || batch.Count == 0) return;
            var e = Add(admin, "spawn", 0, $"spawned {batch.Count} object(s)", "");
            if (e != null) e.Ids = new List<ZDOID>(batch);
        }

        // ---- Server: the piece journal ----

        private static bool JournalRateOk(long sender)
        {
            List<long> t;
            if (!JournalTimes.TryGetValue(sender, out t)) JournalTimes[sender] = t = new List<long>();
            long now = DateTime.UtcNow.Ticks;
            // This is a sliding one-minute window. Example: after 30 rows in 40 seconds, a 31st
            // row is dropped until the oldest one is more than a minute old.
            t.RemoveAll(x => now - x > TimeSpan.TicksPerMinute);
            if (t.Count >= JournalPerMinute) return false;
            t.Add(now);
            return true;
        }

        // Pieces only. Journalled removals/moves of everything else would make undo a way to bring
        // creatures back or ship characters.
        private static bool IsBuildPiece(int prefab)
        {
            int k = Wave9.KindOf(prefab);
            // It must be a piece, and neither a character nor a player.
            return (k & Wave9.KPiece) != 0 && (k & (Wave9.KCharacter | Wave9.KPlayer)) == 0;
        }

        // A journalled piece is a base64 record: a short format version, an int, then the object as
        // Wave9Wdiff.ReadZdo reads it. Recreating from the full record keeps the piece's stored data,
        // where a plain re-place would not.
        private static Wave9Wdiff.Obj DecodePiece(string data, out string why)
        {
            why = "";
            try
            {
                var p = new ZPackage(Convert.FromBase64String(data));
                // The version is passed on to ReadZdo. The int that follows is read only to move
                // past it.
                int fv = p.ReadShort(); p.ReadInt();
                var o = Wave9Wdiff.ReadZdo(p, fv, true);
                if (o == null) { why = "unreadable record"; return null; }
                if (!Wave9.Finite(o.Pos)) { why = "bad position"; return null; }
                if (!IsBuildPiece(o.Prefab)) { why = "not a building piece"; return null; }
                return o;
            }
            catch (Exception ex) { why = ex.Message; return null; }
        }

        // "<user>:<id>|x,y,z|qx;qy;qz;qw" (Edit moves). An unreadable w defaults to 1; a NaN is refused.
        private static bool TryParseMove(string data, out ZDOID zid, out Vector3 pos, out Quaternion rot)
        {
            zid = ZDOID.None; pos = Vector3.zero; rot = Quaternion.identity;
            var f = (data ?? "").Split('|');
            if (f.Length != 3) return false;
            var id = f[0].Split(':');
            if (id.Length != 2) return false;
            // Id parts that cannot be parsed become 0. No existing piece is expected to match
            // that, so the lookup that follows fails.
            zid = new ZDOID(Wave9.ParseLong(id[0], 0), (uint)Wave9.ParseLong(id[1], 0));
            pos = Wave9.ParseVec(f[1]);
            var q = f[2].Split(';');
            if (q.Length != 4) return false;
            rot = new Quaternion(Wave9.ParseFloat(q[0], 0), Wave9.ParseFloat(q[1], 0),
                Wave9.ParseFloat(q[2], 0), Wave9.ParseFloat(q[3], 1));
            return Wave9.Finite(pos) && !float.IsNaN(rot.x) && !float.IsNaN(rot.y) && !float.IsNaN(rot.z) && !float.IsNaN(rot.w);
        }

        private static void OnJournal(long sender, ZPackage pkg)
        {
            if (!Wave9.Can(sender, "AP_SrvJournal")) return;
            string kind, data, summary;
            try
            {
                if (pkg.ReadInt() != 1) return;
                kind = pkg.ReadString(); data = pkg.ReadString(); summary = pkg.ReadString();
            }
            catch (Exception) { return; }
            if (kind != "selftp" && kind != "piece_rm" && kind != "piece_mv") return;
            if (data == null || data.Length == 0 || data.Length > DataCap) return;
            string why = "";
            switch (kind)
            {
                case "selftp":
                    if (!Wave9.Finite(Wave9.ParseVec(data))) return;
                    break;
                case "piece_rm":
                    if (DecodePiece(data, out why) == null)
                        Wave9.ThrottledLog("undo-journal", $"Journal row from {sender} refused: {why}");
                    else break;
                    return;
                case "piece_mv":
                {
                    ZDOID zid; Vector3 want; Quaternion ignore;
                    if (!TryParseMove(data, out zid, out want, out ignore)) return;
                    var z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(zid) : null;
                    if (z == null || !IsBuildPiece(z.GetPrefab())) return;
                    // The journalled point must be near where the piece actually is, so a forged
                    // record cannot be used to teleport a piece far away.
                    if ((z.GetPosition() - want).sqrMagnitude > 64f * 64f) return;
                    // A drag journals repeatedly; rows for the same piece within the coalesce window
                    // fold into the first one, which keeps the original position.
                    for (int i = Entries.Count - 1; i >= 0; i--)
                    {
                        var old = Entries[i];
                        if (old.AdminUid != sender) continue;
                        // Scans newest first and stops at this admin's first row that is not a
                        // live move of the same piece. A match inside the window only has its time
                        // refreshed and the new row is dropped, so a long drag keeps the position
                        // from before the first move.
                        if (old.Undone || old.Kind != "piece_mv" || !old.Data.StartsWith(data.Split('|')[0] + "|", StringComparison.Ordinal)) break;
                        // Because the refresh moves Ticks forward, a drag that keeps going extends
                        // the window. Only a pause of CoalesceSeconds or more starts a new row.
                        if (DateTime.UtcNow.Ticks - old.Ticks >= TimeSpan.FromSeconds(CoalesceSeconds).Ticks) break;
                        old.Ticks = DateTime.UtcNow.Ticks;
                        return;
                    }
                    break;
                }
            }
            // The rate is checked after validation and coalescing, so refused rows and folded drag
            // rows do not use up the quota.
            if (!JournalRateOk(sender))
            {
                Wave9.ThrottledLog("undo-rate", $"Journal rows from {sender} over {JournalPerMinute}/min dropped");
                return;
            }
            // For a self-teleport the admin is also the target, so Online and the ownership rule
            // both apply to the sender.
            Add(sender, kind, kind == "selftp" ? sender : 0, summary, data);
        }

        // The client reports the skill level before and after a raise; the applied delta is added
        // to the newest matching row next to its estimate.
        private static void OnSkillApplied(long sender, ZPackage pkg)
        {
            if (!Wave9.IsServer) return;
            string skill; float before, after;
            try
            {
                if (pkg.ReadInt() != 1) return;
                skill = pkg.ReadString(); before = pkg.ReadSingle(); after = pkg.ReadSingle();
            }
            catch (Exception) { return; }
            // NaN levels are refused, because SkillLevelOf uses NaN to mean the level could not be
            // read.
            if (string.IsNullOrEmpty(skill) || float.IsNaN(before) || float.IsNaN(after)) return;
            long cutoff = DateTime.UtcNow.AddSeconds(-60).Ticks;
            // Only rows from the last 60 seconds are considered, newest first. The first matching
            // skill row for this player and skill is updated, and the loop then stops.
            for (int i = Entries.Count - 1; i >= 0 && Entries[i].Ticks >= cutoff; i--)
            {
                var e = Entries[i];
                if (e.Kind != "skill" || e.Undone || e.TargetUid != sender) continue;
                var f = e.Data.Split('|');
                if (f.Length != 2 || !string.Equals(f[0], skill, StringComparison.OrdinalIgnoreCase)) continue;
                float est = Wave9.ParseFloat(f[1], 0);
                // Clamped to the estimate's sign AND magnitude so a forecast can only be corrected,
                // never inflated into a bigger undo.
                float applied = est >= 0 ? Mathf.Clamp(after - before, 0, est) : Mathf.Clamp(after - before, est, 0);
                // The third field marks the row as confirmed. Reversible and Undo both refuse
                // skill rows without it, and Undo reverses this applied amount, not the estimate.
                e.Data = f[0] + "|" + f[1] + "|" + applied.ToString("0.###", CultureInfo.InvariantCulture);
                break;
            }
        }

        private static void OnList(long sender, ZPackage pkg)
        {
            if (!Wave9.Can(sender, "AP_SrvUndoList")) return;
            string adminId; int minutes;
            try
            {
                if (pkg.ReadInt() != 1) return;
                // A value of 0 minutes means no time cutoff in SendList.
                adminId = Wave9.CleanName(pkg.ReadString(), 64); minutes = Mathf.Clamp(pkg.ReadInt(), 0, 100000);
            }
            catch (Exception) { return; }
            SendList(sender, adminId, minutes);
        }

        private static void SendList(long to, string adminId, int minutes)
        {
            long cutoff = minutes > 0 ? DateTime.UtcNow.AddMinutes(-minutes).Ticks : 0;
            var rows = new List<Entry>();
            // At most ShipCap rows are sent, newest first, and the scan stops at the first row
            // older than the cutoff.
            for (int i = Entries.Count - 1; i >= 0 && rows.Count < ShipCap; i--)
            {
                var e = Entries[i];
                if (e.Ticks < cutoff) break;
                if (adminId.Length > 0 && e.AdminId != adminId) continue;
                rows.Add(e);
            }
            var out_ = new ZPackage();
            out_.Write(1);
            out_.Write(rows.Count);
            foreach (var e in rows)
            {
                out_.Write(e.Id); out_.Write(e.Ticks);
                out_.Write(e.AdminName); out_.Write(e.AdminId);
                out_.Write(e.Kind); out_.Write(e.TargetName); out_.Write(e.Summary);
                out_.Write(e.Undone);
                // The reversible flag is false for entries that are already undone, so the client
                // is never offered a second undo.
                out_.Write(!e.Undone && Reversible(e));
            }
            Wave9.Reply(to, "AP_UndoData", out_);
        }

        private static bool Reversible(Entry e)
        {
            switch (e.Kind)
            {
                case "give": { var f = e.Data.Split('|'); return f.Length >= 3 && f[2].Length > 0; }   // needs the serial
                case "skill": return e.Data.Split('|').Length >= 3;           // client never confirmed -> say so
                default: return ActionOf(e.Kind) != null;
            }
        }

        private static string ActionOf(string kind)
        {
            switch (kind)
            {
                case "give": return "AP_SrvGive";
                case "tp": case "selftp": return "AP_SrvTeleport";
                case "spawn": case "piece_rm": case "piece_mv": return "AP_SrvSpawn";
                case "skill": return "AP_SrvSkillRaise";
                case "effect": return "AP_SrvApplySE";
                case "ban": return "AP_SrvUnban";
                default: return null;
            }
        }

        // Null = allowed. Every undo needs the original kind's rule; others' actions additionally
        // need the undo-others grant, and a self-teleport can only be undone by its own admin.
        private static string Permitted(long sender, string senderId, Entry e)
        {
            // A match on either uid or platform id counts as the admin's own action, so an admin
            // whose uid has changed still owns their older rows.
            bool mine = e.AdminUid == sender || e.AdminId == senderId;
            if (e.Kind == "selftp" && !mine) return "only " + e.AdminName + " can undo their own teleport";
            if (!mine && !CompanionPlugin.SenderCanFeature(sender, OthersAction))
                return "made by " + e.AdminName + " (your role cannot undo other admins' actions)";
            string rpc = ActionOf(e.Kind);
            if (rpc == null) return "not reversible";
            if (!CompanionPlugin.SenderCanFeature(sender, rpc)) return "your role does not allow " + rpc;
            return null;
        }

        private static void OnDo(long sender, ZPackage pkg)
        {
            if (!Wave9.Can(sender, "AP_SrvUndoDo")) return;
            int mode, id, minutes; string who;
            try
            {
                if (pkg.ReadInt() != 1) return;
                mode = pkg.ReadInt(); id = pkg.ReadInt(); who = Wave9.CleanName(pkg.ReadString(), 64);
                // The time span for mode 1 is limited to between 1 and 1440 minutes.
                minutes = Mathf.Clamp(pkg.ReadInt(), 1, 1440);
            }
            catch (Exception) { return; }
            string senderId = CompanionPlugin.SenderPlatformId(sender);
            var targets = new List<Entry>();
            if (mode == 0)
            {
                var e = Entries.Find(x => x.Id == id);
                if (e != null) targets.Add(e);
            }
            else if (mode == 2)
            {
                for (int i = Entries.Count - 1; i >= 0; i--)
                    if (!Entries[i].Undone && (Entries[i].AdminUid == sender || Entries[i].AdminId == senderId)) { targets.Add(Entries[i]); break; }
            }
            else if (mode == 1 && who.Length > 0)
            {
                long cutoff = DateTime.UtcNow.AddMinutes(-minutes).Ticks;
                // Mode 1 collects every live entry of the named admin inside the window, newest
                // first.
                for (int i = Entries.Count - 1; i >= 0 && Entries[i].Ticks >= cutoff; i--)
                    if (!Entries[i].Undone && Entries[i].AdminId == who) targets.Add(Entries[i]);
            }
            if (targets.Count == 0) { Wave9.Tell(sender, "Nothing to undo."); return; }
            int done = 0, failed = 0; var reasons = new List<string>();
            foreach (var e in targets)
            {
                // Guards against an entry that is already undone in case one appears twice in the
                // target list.
                if (e.Undone) continue;
                string why = Permitted(sender, senderId, e);
                if (why == null && Undo(sender, e, out why)) { e.Undone = true; done++; }
                else
                {
                    failed++;
                    // At most three reasons are kept, so the audit line and the chat message stay
                    // short. The failed count still includes every failure.
                    if (reasons.Count < 3) reasons.Add($"#{e.Id} {e.Kind}: {why}");
                }
            }
            CompanionPlugin.SrvAudit(sender, "Undo", $"mode {mode}: undid {done}, failed {failed}" + (reasons.Count > 0 ? " - " + string.Join("; ", reasons.ToArray()) : ""));
            Wave9.Tell(sender, $"Undo: {done} action(s) reversed" + (failed > 0 ? $", {failed} could not be ({string.Join("; ", reasons.ToArray())})" : "") + ".");
            // The refreshed list is sent without a time cutoff. Only mode 1 filters it by the
            // admin id that was undone.
            SendList(sender, mode == 1 ? who : "", 0);
        }

        // Server-side reversal. Returns false with the reason.
        private static bool Undo(long by, Entry e, out string why)
        {
            why = "";
            switch (e.Kind)
            {
                case "give":
                {
                    var f = e.Data.Split('|');
                    if (f.Length < 3 || f[2].Length == 0) { why = "no provenance serial (stamping was off), the items cannot be told from the player's own"; return false; }
                    if (!Online(e.TargetUid)) { why = "target offline"; return false; }
                    var p = new ZPackage(); p.Write(1); p.Write(f[0]); p.Write(f[2]); p.Write(Wave9.ParseInt(f[1], 0));
                    // The key is the target uid plus the serial. OnTakenBack rebuilds it from the
                    // replying sender's uid, so only the target's own reply matches, and only
                    // within 30 seconds of game time.
                    TakeBackPending[e.TargetUid.ToString(CultureInfo.InvariantCulture) + "|" + f[2]] = new KeyValuePair<long, float>(by, Time.time + 30f);
                    // Success here means the request was sent. The entry is marked undone before
                    // the client reports what it actually took.
                    ZRoutedRpc.instance.InvokeRoutedRPC(e.TargetUid, "AP_W9TakeBack", p);
                    return true;
                }
                case "tp": case "selftp":
                    if (!Online(e.TargetUid)) { why = "player offline"; return false; }
                    if (!Wave9.TeleportPeer(e.TargetUid, Wave9.ParseVec(e.Data))) { why = "teleport failed"; return false; }
                    return true;
                case "spawn":
                {
                    var zdos = ZDOMan.instance;
                    if (zdos == null || e.Ids == null) { why = "nothing recorded"; return false; }
                    // Objects that no longer exist are skipped, and the undo still counts as done.
                    foreach (var zid in e.Ids) { var z = zdos.GetZDO(zid); if (z != null) Wave9.DestroyZdo(z); }
                    return true;
                }
                case "skill":
                {
                    var f = e.Data.Split('|');
                    if (f.Length < 3) { why = "the player's client never confirmed the change (their companion predates round 3)"; return false; }
                    float delta = -Wave9.ParseFloat(f[2], 0);
                    // An applied change of under 0.001 counts as reversed without contacting the
                    // player.
                    if (Mathf.Abs(delta) < 0.001f) return true;
                    if (!Online(e.TargetUid)) { why = "target offline"; return false; }
                    // The negated applied delta is sent to the target's client as a new skill
                    // raise.
                    var p = new ZPackage(); p.Write(f[0]); p.Write(delta); p.Write(""); p.Write(by);
                    ZRoutedRpc.instance.InvokeRoutedRPC(e.TargetUid, "AP_SkillRaise", p);
                    return true;
                }
                case "effect":
                {
                    if (!Online(e.TargetUid)) { why = "target offline"; return false; }
                    ZRoutedRpc.instance.InvokeRoutedRPC(e.TargetUid, "AP_W9RemoveSE", Wave9.ParseInt(e.Data, 0));
                    return true;
                }
                case "ban":
                    // A ban undo does not check whether the player is online, and always reports
                    // success.
                    CompanionPlugin.FeatureUnban(by, e.Data);
                    return true;
                case "piece_rm":
                {
                    var zdos = ZDOMan.instance;
                    if (zdos == null) { why = "no world"; return false; }
                    var o = DecodePiece(e.Data, out why);
                    if (o == null) return false;
                    // The piece is recreated from the full stored record, not re-placed from its
                    // prefab.
                    if (!Wave9Wdiff.Recreate(zdos, o)) { why = "recreate failed"; return false; }
                    return true;
                }
                case "piece_mv":
                {
                    ZDOID zid; Vector3 pos; Quaternion rot;
                    if (!TryParseMove(e.Data, out zid, out pos, out rot)) { why = "bad record"; return false; }
                    var z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(zid) : null;
                    if (z == null) { why = "piece is gone"; return false; }
                    if (!IsBuildPiece(z.GetPrefab())) { why = "not a building piece"; return false; }
                    long was = z.GetOwner();
                    z.SetOwner(ZDOMan.GetSessionID());              // take ownership to publish the change
                    z.SetPosition(pos); z.SetRotation(rot);
                    try { ZDOMan.instance.ForceSendZDO(zid); } catch (Exception) { }
                    // An owner of 0 (unowned) or the server itself keeps server ownership. Any
                    // other previous owner gets the piece back after the forced send.
                    if (was != 0 && was != ZDOMan.GetSessionID()) z.SetOwner(was);  // hand ownership back after publishing
                    var p = new ZPackage(); p.Write(1); p.Write(zid); p.Write(pos); p.Write(rot);
                    Wave9.Reply(by, "AP_UndoPieceLocal", p);        // the moving admin's local copy follows the server
                    return true;
                }
            }
            why = "not reversible";
            return false;
        }

        private static bool Online(long uid)
        {
            return uid != 0 && (Wave9.IsHostUid(uid) || Wave9.PeerByUid(uid) != null);
        }

        // ---- Server: take-back escrow ----

        private static void OnTakenBack(long sender, ZPackage pkg)
        {
            if (!Wave9.IsServer) return;
            string serial, prefab; int taken, wanted;
            try
            {
                if (pkg.ReadInt() != 1) return;
                serial = pkg.ReadString(); prefab = pkg.ReadString(); taken = pkg.ReadInt(); wanted = pkg.ReadInt();
            }
            catch (Exception) { return; }
            string key = sender.ToString(CultureInfo.InvariantCulture) + "|" + serial;
            KeyValuePair<long, float> pend;
            // A reply with no pending request is ignored. The key is removed before the deadline
            // check, so a late reply also clears it.
            if (!TakeBackPending.TryGetValue(key, out pend)) return;
            TakeBackPending.Remove(key);
            // Replies after the 30-second deadline are dropped without telling the admin.
            if (Time.time > pend.Value) return;
            string name = NameOf(sender);
            Wave9.Tell(pend.Key, taken >= wanted
                ? $"Undo: took back {taken}x {Wave9.Clean(prefab, 64)} from {name}."
                : $"Undo: {name} still held {taken} of the {wanted}x {Wave9.Clean(prefab, 64)} from that grant; " +
                  "took back what was left (their own items were not touched).");
        }

        // ---- "effect" bookkeeping ----

        // Before an effect is applied: did the player already have it (keep it on undo)?
        internal static void NoteEffectApplying(SEMan seman, int hash, out bool hadBefore)
        {
            hadBefore = false;
            try { hadBefore = seman != null && seman.HaveStatusEffect(hash); }
            catch (Exception) { }
        }

        internal static void NoteEffectApplied(int hash, bool hadBefore)
        {
            // Only effects the player did not already have are recorded, so undo never strips an
            // effect from before the grant.
            if (!hadBefore) AdminAddedSE.Add(hash);
        }

        // Client: reverse an "effect" record.
        private static void OnRemoveSE(long sender, int hash)
        {
            if (!Wave9.FromServer(sender)) return;
            var player = Player.m_localPlayer;
            if (player == null || hash == 0) return;
            // Removing the hash from the set means each admin-added effect can be reversed once,
            // and only on this client.
            if (!AdminAddedSE.Remove(hash)) return;          // only effects an admin added, never ones already present
            try { player.GetSEMan().RemoveStatusEffect(hash, true); }
            catch (Exception) { }
        }

        // ---- Client: skill recording ----

        // Level, not accumulated factor; no player or skills = NaN, unknown skill = 0.
        internal static float SkillLevelOf(Player player, string skillName)
        {
            try
            {
                var sk = player != null ? player.GetSkills() : null;
                if (sk == null) return float.NaN;
                foreach (var s in sk.GetSkillList())
                    if (s != null && s.m_info != null && string.Equals(s.m_info.m_skill.ToString(), skillName, StringComparison.OrdinalIgnoreCase))
                        return s.m_level;
                // An unknown skill reads as 0, not NaN, so the report still goes out with that
                // level.
                return 0f;
            }
            catch (Exception) { return float.NaN; }
        }

        // Tells the server the level actually reached so it can correct its estimate.
        internal static void ReportSkillApplied(Player player, string skillName, float before)
        {
            // A NaN before-level means the level could not be read, so there is nothing to compare
            // and no report is sent.
            if (float.IsNaN(before) || ZRoutedRpc.instance == null) return;
            float after = SkillLevelOf(player, skillName);
            if (float.IsNaN(after)) return;
            var p = new ZPackage(); p.Write(1); p.Write(skillName); p.Write(before); p.Write(after);
            ZRoutedRpc.instance.InvokeRoutedRPC("AP_SrvSkillApplied", p);
        }

        // ---- Client: give provenance ----

        internal static bool SerialMatches(string stamp, string serial)
        {
            var f = (stamp ?? "").Split('|');
            if (f.Length < 2 || string.IsNullOrEmpty(serial)) return false;
            // Example: serial "17" matches stamps whose second field is "17" or "17.2", but not
            // "170".
            return f[1] == serial || f[1].StartsWith(serial + ".", StringComparison.Ordinal);
        }

        private static void OnTakeBack(long sender, ZPackage pkg)
        {
            if (!Wave9.FromServer(sender)) return;
            var player = Player.m_localPlayer;
            if (player == null) return;
            string serial, prefab; int wanted;
            try
            {
                if (pkg.ReadInt() != 1) return;
                prefab = pkg.ReadString(); serial = pkg.ReadString(); wanted = pkg.ReadInt();
            }
            catch (Exception) { return; }
            // An empty serial or a count of 0 or less ends here with no reply, so the server's
            // pending request simply expires.
            if (string.IsNullOrEmpty(serial) || wanted <= 0) return;
            int taken = 0;
            try
            {
                var inv = player.GetInventory();
                // This iterates over a copy because RemoveItem changes the inventory's own list.
                foreach (var it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    if (taken >= wanted) break;
                    if (it == null || it.m_dropPrefab == null || it.m_dropPrefab.name != prefab) continue;
                    string prov;
                    if (it.m_customData == null || !it.m_customData.TryGetValue("ap_prov", out prov) || !SerialMatches(prov, serial)) continue;
                    // Example: with wanted 5, a stamped stack of 3 is taken whole, and the next
                    // stack of 4 gives up 2.
                    int n = Math.Min(it.m_stack, wanted - taken);
                    // A whole stack is unequipped first and removed by reference. A partial take
                    // removes n by count from that same stack.
                    if (n >= it.m_stack) { if (it.m_equipped) player.UnequipItem(it, false); inv.RemoveItem(it); }
                    else inv.RemoveItem(it, n);
                    taken += n;
                }
            }
            catch (Exception ex) { CompanionPlugin.FeatureLog("Undo take-back failed: " + ex.Message); }
            // The reply also goes out after a failure part-way through, reporting whatever was
            // taken up to that point.
            if (ZRoutedRpc.instance == null) return;
            var rp = new ZPackage(); rp.Write(1); rp.Write(serial); rp.Write(prefab); rp.Write(taken); rp.Write(wanted);
            ZRoutedRpc.instance.InvokeRoutedRPC("AP_SrvTakenBack", rp);
        }

        // ---------------------------------------------------------------------------------------
        private sealed class Entry
        {
            public int Id; public long Ticks;
            public string AdminId = ""; public string AdminName = "";
            public long AdminUid;
            public string Kind = ""; public long TargetUid; public string TargetName = "";
            public string Summary = "", Data = "";
            public List<ZDOID> Ids;
            public bool Undone;
        }

        private static readonly List<Entry> Entries = new List<Entry>();
        private static readonly Dictionary<long, List<long>> JournalTimes = new Dictionary<long, List<long>>();
        private static readonly Dictionary<string, KeyValuePair<long, float>> TakeBackPending = new Dictionary<string, KeyValuePair<long, float>>();
        private static readonly HashSet<int> AdminAddedSE = new HashSet<int>();
    }
}
