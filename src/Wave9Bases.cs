using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace AdminPanelCompanion
{
    // Base housekeeping: a page that lists the world's idle bases, lets an admin claim or ruin them, and
    // removes one only after snapshotting it.
    //
    // A scan walks the world's ZDOs through Wave9Scan and keeps built pieces that have a known builder, plus
    // vehicles. Pieces are bucketed on a 32 m grid and a flood fill joins 8-adjacent cells into one base; a
    // cluster with fewer than MinPieces pieces is not a base.
    //
    // A base is "idle" when the newest last-seen of all its builders (Wave9Pids) is older than "Idle N days".
    // A builder whose last-seen was never learned counts as Wave9Pids.Since() and flags the base "unknown".
    //
    // THE ACTIONS (AP_SrvBasesAct):
    //   1 claim   records the previous builders to a file, then credits every piece to the admin.
    //   2 ruin    removes a random share (10..90%) of the pieces; containers and portals stay.
    //   3 delete  snapshot first (refused if the save fails), then destroys every piece.
    //
    // An act is refused when its pick list came from an older scan, when a player is in or next to the base,
    // and (ruin/delete) when a builder has been online since the scan's cut-off.
    internal static class Wave9Bases
    {
        private const string Label = "bases";

        private const float Cell = 32f;
        private const int BaseCap = 100;              // rows sent to the client (biggest first)
        private const int VehicleCap = 50;
        private const float VehicleFar = 100f;        // metres from a piece cell within which a vehicle counts as part of a base
        private const int MinPieces = 5;              // fewer pieces are not a base
        private const int ActCap = 20000;             // absolute safety cap per act

        private const int PieceKind = Wave9.KPiece;   // Wave9.KindOf flags used here
        private const int VehicleKinds = Wave9.KShip | Wave9.KCart;
        private const int ContainerKinds = Wave9.KContainer;
        private const int KeptKinds = Wave9.KContainer | Wave9.KPortal; // pieces a ruin leaves standing

        private sealed class Base
        {
            public int Id;
            public readonly List<ZDOID> Pieces = new List<ZDOID>();
            public readonly HashSet<long> Cells = new HashSet<long>();
            public readonly Dictionary<long, int> Creators = new Dictionary<long, int>(); // creator pid -> piece count
            public Vector3 Sum;
            public int Zdos;
            public int Containers;
            public long LastSeen;  // newest last-seen ticks over the creators
            public bool Unknown;   // at least one creator's last-seen was never learned
            public long Cutoff;    // the scan's idle cut-off ticks — an act re-runs "last seen" against this
            public Vector3 Center { get { return Pieces.Count > 0 ? Sum / Pieces.Count : Vector3.zero; } }
        }

        private sealed class Scan
        {
            public long Requester;
            public int Days;
            public readonly Dictionary<long, List<ZDOID>> PiecesByCell = new Dictionary<long, List<ZDOID>>();
            public readonly Dictionary<long, Vector3> PosSum = new Dictionary<long, Vector3>();
            public readonly Dictionary<long, Dictionary<long, int>> CreatorsByCell = new Dictionary<long, Dictionary<long, int>>();
            public readonly Dictionary<long, int> ZdosByCell = new Dictionary<long, int>();
            public readonly Dictionary<long, int> ContainersByCell = new Dictionary<long, int>();
            public readonly List<KeyValuePair<string, Vector3>> Vehicles = new List<KeyValuePair<string, Vector3>>();
        }

        private static Scan _scan;
        private static int _gen;                          // scan generation — an act refuses a list from an older scan
        private static List<Base> _bases = new List<Base>();

        internal static void Init()
        {
            CompanionPlugin.RegisterAuditedRpc("AP_SrvBasesScan", "moderator");
            CompanionPlugin.RegisterAuditedRpc("AP_SrvBasesAct", null);
            CompanionPlugin.RegisterAuditedRpc("AP_SrvBasesRestore", null);
            CompanionPlugin.GrantRole("AP_SrvBasesSnaps", "moderator");
        }

        internal static void Register(ZRoutedRpc r)
        {
            r.Register<ZPackage>("AP_SrvBasesScan", OnScan);
            r.Register<ZPackage>("AP_SrvBasesAct", OnAct);
            r.Register("AP_SrvBasesSnaps", OnSnaps);
            r.Register<string>("AP_SrvBasesRestore", OnRestore);
        }

        private static long CellOf(Vector3 p)
        {
            // The x cell goes in the high 32 bits and the z cell, cast to uint so a negative value
            // does not sign-extend over x, in the low 32 bits. For example, x = 40, z = -10 gives
            // cells 1 and -1, keyed as (1 << 32) ^ 0xFFFFFFFF.
            return (((long)Mathf.FloorToInt(p.x / Cell)) << 32) ^ (uint)Mathf.FloorToInt(p.z / Cell);
        }

        private static void CellXY(long c, out int x, out int y)
        {
            // The arithmetic shift keeps the sign of the high half, so negative x cells
            // round-trip.
            x = (int)(c >> 32);
            // The low half is read back through uint and then int, so 0xFFFFFFFF returns as -1 and
            // negative z cells round-trip.
            y = (int)(uint)(c & 0xFFFFFFFFL);
        }

        private static long CellKey(int x, int y)
        {
            // This must pack exactly as CellOf does, or neighbour lookups in the flood fill and
            // the vehicle test would miss cells that exist.
            return (((long)x) << 32) ^ (uint)y;
        }

        private static void OnScan(long sender, ZPackage pkg)
        {
            if (!Wave9.Can(sender, "AP_SrvBasesScan")) return;
            int days;
            try
            {
                if (pkg.ReadInt() != 1) return;
                days = Mathf.Clamp(pkg.ReadInt(), 0, 3650);
            }
            catch (Exception) { return; }
            if (_scan != null) { Wave9.Tell(sender, "A base scan is already running."); return; }
            var s = new Scan { Requester = sender, Days = days };
            _scan = s;
            if (!Wave9Scan.Start(Label, sender, delegate(ZDO z) { Visit(s, z); }, delegate(Wave9Scan.Job job) { Done(s, job); })) _scan = null;
        }

        private static void Visit(Scan s, ZDO zdo)
        {
            Vector3 p = zdo.GetPosition();
            // Anything higher than 3000 m is skipped before it is counted, so it adds to no cell's
            // ZDO total.
            if (p.y > 3000f) return;

            long cell = CellOf(p);
            int zd;
            // Every kept ZDO counts toward its cell's total, not just pieces, so Base.Zdos
            // measures all objects in the base's cells. That total drives the biggest-first sort.
            s.ZdosByCell.TryGetValue(cell, out zd);
            s.ZdosByCell[cell] = zd + 1;

            long creator = zdo.GetLong(Wave9.KeyCreator, 0L);
            int k = Wave9.KindOf(zdo.GetPrefab());
            // Vehicles are checked before the creator test, so a vehicle is listed whether or not
            // it has a builder, and it is never added as a piece.
            if ((k & VehicleKinds) != 0)
            {
                s.Vehicles.Add(new KeyValuePair<string, Vector3>(Wave9.PrefabName(zdo.GetPrefab()), p));
                return;
            }
            // Pieces with creator 0 are dropped, so an unowned piece never joins, links or sizes a
            // base.
            if (creator == 0L || (k & PieceKind) == 0) return; // only built pieces with a known builder

            List<ZDOID> list;
            if (!s.PiecesByCell.TryGetValue(cell, out list)) s.PiecesByCell[cell] = list = new List<ZDOID>();
            list.Add(zdo.m_uid);
            Vector3 sum;
            s.PosSum.TryGetValue(cell, out sum);
            s.PosSum[cell] = sum + p;
            Dictionary<long, int> cre;
            if (!s.CreatorsByCell.TryGetValue(cell, out cre)) s.CreatorsByCell[cell] = cre = new Dictionary<long, int>();
            int n;
            cre.TryGetValue(creator, out n);
            cre[creator] = n + 1;
            if ((k & ContainerKinds) != 0)
            {
                s.ContainersByCell.TryGetValue(cell, out n);
                s.ContainersByCell[cell] = n + 1;
            }
        }

        private static void Done(Scan s, Wave9Scan.Job job)
        {
            _scan = null;
            if (job.Aborted) { Wave9.Tell(s.Requester, "Base scan aborted: " + job.AbortReason); return; }

            // flood fill on the cell grid: 8-adjacent cells are one base
            var bases = new List<Base>();
            var seen = new HashSet<long>();
            foreach (long start in s.PiecesByCell.Keys)
            {
                // Marking the start cell seen before pushing it, and each neighbour as it is
                // pushed, means each cell enters exactly one base and is popped only once.
                if (!seen.Add(start)) continue;
                var b = new Base();
                var stack = new Stack<long>();
                stack.Push(start);
                while (stack.Count > 0)
                {
                    long c = stack.Pop();
                    b.Cells.Add(c);
                    b.Pieces.AddRange(s.PiecesByCell[c]);
                    b.Sum += s.PosSum[c];
                    int n;
                    if (s.ZdosByCell.TryGetValue(c, out n)) b.Zdos += n;
                    if (s.ContainersByCell.TryGetValue(c, out n)) b.Containers += n;
                    foreach (var kv in s.CreatorsByCell[c])
                    {
                        int had;
                        b.Creators.TryGetValue(kv.Key, out had);
                        b.Creators[kv.Key] = had + kv.Value;
                    }
                    int cx, cy;
                    CellXY(c, out cx, out cy);
                    for (int dx = -1; dx <= 1; dx++)
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            long near = CellKey(cx + dx, cy + dy);
                            // Only cells that hold pieces can join. Cells with ZDOs but no pieces
                            // neither link clusters nor add their counts.
                            if (s.PiecesByCell.ContainsKey(near) && seen.Add(near)) stack.Push(near);
                        }
                }
                // A cluster with 4 or fewer pieces is dropped here, but it still counts in
                // bases.Count only if it reaches MinPieces.
                if (b.Pieces.Count >= MinPieces) bases.Add(b);
            }

            // "last seen" per creator, against the idle cut-off
            var online = Wave9Pids.OnlineByPid();
            long since = Wave9Pids.Since();
            // One cut-off is computed per scan and stamped on every base, so a later act checks
            // against the same moment. With Days = 0 the cut-off is now, and any builder seen
            // since counts as active.
            long cutoff = DateTime.UtcNow.AddDays(-s.Days).Ticks;
            var idle = new List<Base>();
            foreach (var b in bases)
            {
                bool unknown;
                b.LastSeen = LastSeenOf(b, online, since, out unknown);
                b.Unknown = unknown;
                b.Cutoff = cutoff;
                // The test is strictly older than the cut-off. A base whose builders are all
                // unknown is idle only while Wave9Pids.Since() is before the cut-off.
                if (b.LastSeen < cutoff) idle.Add(b);
            }
            // Bases are sorted biggest first by ZDO count, so the 100-row cap drops the smallest
            // idle bases.
            idle.Sort(delegate(Base a, Base b2) { return b2.Zdos.CompareTo(a.Zdos); });
            if (idle.Count > BaseCap) idle.RemoveRange(BaseCap, idle.Count - BaseCap);
            // Ids are 1-based positions in this list and are reused by every scan. The generation
            // number is what keeps an act from hitting a different base with the same id.
            for (int i = 0; i < idle.Count; i++) idle[i].Id = i + 1;
            // The list is replaced before the generation is bumped. Both happen on the same call,
            // so an act sees either the old pair or the new one.
            _bases = idle;
            int gen = ++_gen;

            // structureless vehicles: those that sit too far from every piece cell to be part of a base
            var pieceCells = new HashSet<long>(s.PiecesByCell.Keys);
            // The search radius is 100 / 32 = 3, plus 1, giving 4 cells each way. That is a 9x9
            // block, which covers at least 100 m in every direction from the vehicle's cell.
            const int vr = (int)(VehicleFar / Cell) + 1;
            var vehicles = new List<KeyValuePair<string, Vector3>>();
            for (int i = 0; i < s.Vehicles.Count; i++)
            {
                int cx, cy;
                CellXY(CellOf(s.Vehicles[i].Value), out cx, out cy);
                bool near = false;
                for (int dx = -vr; dx <= vr && !near; dx++)
                    for (int dy = -vr; dy <= vr && !near; dy++)
                        if (pieceCells.Contains(CellKey(cx + dx, cy + dy))) near = true;
                if (!near) vehicles.Add(s.Vehicles[i]);
                // The cap stops the loop, so vehicles beyond the first 50 far ones are never
                // examined.
                if (vehicles.Count >= VehicleCap) break;
            }

            var o = new ZPackage();
            o.Write(1);
            o.Write(gen);
            o.Write(job.Millis);
            // This is the count of all bases of MinPieces or more, idle or not. The next count is
            // the idle rows actually sent.
            o.Write(bases.Count);
            o.Write(s.Days);
            o.Write(idle.Count);
            foreach (var b in idle)
            {
                o.Write(b.Id);
                o.Write(b.Center);
                o.Write(b.Pieces.Count);
                o.Write(b.Zdos);
                o.Write(b.Containers);
                o.Write(b.LastSeen);
                o.Write(b.Unknown);
                var who = new List<KeyValuePair<long, int>>(b.Creators);
                who.Sort(delegate(KeyValuePair<long, int> x, KeyValuePair<long, int> y) { return y.Value.CompareTo(x.Value); });
                var names = new List<string>();
                // Up to three builders with the most pieces are named. The rest collapse into
                // "+N", so five builders read "a, b, c, +2".
                for (int i = 0; i < who.Count && i < 3; i++)
                {
                    Wave9Pids.Who w = Wave9Pids.Lookup(who[i].Key, online);
                    // A builder with no known name is shown by raw id, prefixed with '#'.
                    names.Add(w.Name.Length > 0 ? w.Name : "#" + who[i].Key);
                }
                if (who.Count > 3) names.Add("+" + (who.Count - 3));
                o.Write(string.Join(", ", names.ToArray()));
            }
            o.Write(vehicles.Count);
            foreach (var v in vehicles)
            {
                o.Write(v.Key);
                o.Write(v.Value);
            }
            Wave9.Reply(s.Requester, "AP_BasesData", o);
        }

        /// <summary>The newest last-seen of a base's creators; a builder never learned makes the base
        /// "unknown" and counts as <paramref name="since"/>.</summary>
        private static long LastSeenOf(Base b, Dictionary<long, ZNetPeer> online, long since, out bool unknown)
        {
            // The result starts at 0, so a base with no creators returns 0, which is older than
            // any cut-off.
            long ls = 0;
            unknown = false;
            foreach (long pid in b.Creators.Keys)
            {
                long t = Wave9Pids.Lookup(pid, online).LastSeenTicks;
                if (t == 0)
                {
                    unknown = true;
                    // An unknown builder is treated as last seen at Wave9Pids.Since(). The base
                    // can only be as idle as the record itself is old.
                    t = since;
                }
                if (t > ls) ls = t;
            }
            return ls;
        }

        private static Base Find(int id)
        {
            for (int i = 0; i < _bases.Count; i++)
                if (_bases[i].Id == id) return _bases[i];
            return null;
        }

        // ---- actions ------------------------------------------------------------------------------------

        private static void OnAct(long sender, ZPackage pkg)
        {
            if (!Wave9.Can(sender, "AP_SrvBasesAct")) return;
            int gen, id, type, pct;
            try
            {
                if (pkg.ReadInt() != 1) return;
                gen = pkg.ReadInt();
                id = pkg.ReadInt();
                type = pkg.ReadInt();
                pct = pkg.ReadInt();
            }
            catch (Exception) { return; }
            // The client's generation must match the latest scan exactly. Any scan finishing in
            // between invalidates every row the admin picked.
            if (gen != _gen) { Wave9.Tell(sender, "The base list changed since you picked that row (another scan ran) - scan again."); return; }
            Base b = Find(id);
            ZDOMan z = ZDOMan.instance;
            if (b == null || z == null) { Wave9.Tell(sender, "That base is not in the last scan - scan again."); return; }
            if (PlayerNear(b)) { Wave9.Tell(sender, "Refused: a player is in or next to that base right now."); return; }
            // re-verify that every builder is still idle: one seen online since the scan's cut-off refuses
            if (type == 2 || type == 3)
            {
                bool unknown;
                // This recomputes with current data but compares against the scan's stored
                // cut-off, so a builder who logged in after the scan blocks ruin and delete. Claim
                // skips this check.
                long ls = LastSeenOf(b, Wave9Pids.OnlineByPid(), Wave9Pids.Since(), out unknown);
                // The comparison is >= to mirror the scan's strict "<" test, so a base is only
                // acted on if it would still be listed as idle.
                if (ls >= b.Cutoff)
                {
                    Wave9.Tell(sender, string.Format("Refused: a builder of base #{0} has been online since the scan's cut-off - scan again.", b.Id));
                    return;
                }
            }
            // Delete refuses oversized bases outright rather than stopping part-way after the
            // snapshot. Ruin instead stops at ActCap removals.
            if (type == 3 && b.Pieces.Count > ActCap)
            {
                Wave9.Tell(sender, string.Format("Refused: base #{0} has {1} pieces, more than one delete handles ({2}). Ruin it first, then scan and delete the rest.", b.Id, b.Pieces.Count, ActCap));
                return;
            }
            int done = 0;
            switch (type)
            {
                case 1: // claim: these pieces now read as built by the admin
                    long aid = AdminPlayerId(sender);
                    // Claim writes this id onto every piece, so 0 must not be used. It would turn
                    // the pieces builder-less and drop them from later scans.
                    if (aid == 0) { Wave9.Tell(sender, "Your player id is not known yet - try again in a few seconds."); return; }
                    // Record the previous builders first. Written before anything is changed; if that fails,
                    // nothing is.
                    var lines = new StringBuilder();
                    // Pieces that no longer exist are skipped, so the record lists only what is
                    // about to be rewritten, one "user:id|oldCreator" line each.
                    foreach (ZDOID pid in b.Pieces)
                    {
                        ZDO q = z.GetZDO(pid);
                        if (q == null) continue;
                        lines.Append(pid.UserID.ToString(CultureInfo.InvariantCulture)).Append(':')
                             .Append(pid.ID.ToString(CultureInfo.InvariantCulture)).Append('|')
                             .Append(q.GetLong(Wave9.KeyCreator, 0L).ToString(CultureInfo.InvariantCulture)).Append('\n');
                    }
                    string snap;
                    // The record is written before any Set call. If the write fails, the method
                    // returns with no piece changed.
                    if (!WriteSnapFile("w9_claim_" + b.Id + "_" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt", Encoding.UTF8.GetBytes(lines.ToString()), out snap))
                    { Wave9.Tell(sender, "Refused: the claim record could not be written, so nothing was changed."); return; }
                    foreach (ZDOID pid in b.Pieces)
                    {
                        ZDO q = z.GetZDO(pid);
                        if (q == null) continue;
                        q.Set(Wave9.KeyCreator, aid);
                        done++;
                    }
                    CompanionPlugin.SrvAudit(sender, "BaseClaim", string.Format("base #{0} at {1}: {2} piece(s) now credited to the admin (previous builders in {3})", b.Id, Wave9.Vec(b.Center), done, snap));
                    Wave9.Tell(sender, string.Format("Claimed base #{0}: {1} piece(s) now list you as builder (players who have it loaded see it after a reload). Its wards keep their own permitted list.", b.Id, done));
                    break;
                // Ruin's 10..90% is enforced server-side whatever the client sent.
                case 2: // ruin: a scattered ~pct% of the pieces goes (containers and portals stay)
                    int pct2 = Mathf.Clamp(pct, 10, 90);
                    var rng = new System.Random();
                    foreach (ZDOID pid in b.Pieces)
                    {
                        if (done >= ActCap) break;
                        ZDO q = z.GetZDO(pid);
                        if (q == null) continue;
                        if ((Wave9.KindOf(q.GetPrefab()) & KeptKinds) != 0) continue;
                        // Next(100) yields 0..99, so a piece survives when the roll is at or above
                        // pct2. With pct2 = 30, about 30 of 100 eligible pieces go. Kept kinds are
                        // excluded before the roll, so the share applies only to the rest.
                        if (rng.Next(100) >= pct2) continue;
                        if (Wave9.DestroyZdo(q)) done++;
                    }
                    CompanionPlugin.SrvAudit(sender, "BaseRuin", string.Format("base #{0} at {1}: removed {2} piece(s) (~{3}%)", b.Id, Wave9.Vec(b.Center), done, pct2));
                    Wave9.Tell(sender, string.Format("Base #{0} is now a ruin: {1} piece(s) removed (~{2}%). Containers and portals were kept.", b.Id, done, pct2));
                    break;
                case 3: // delete: snapshot first or nothing at all, then every piece of the list goes
                    string file;
                    // A negative count means the save failed. Zero objects is a valid snapshot and
                    // still allows the delete.
                    int saved = Snapshot(b, out file);
                    if (saved < 0) { Wave9.Tell(sender, "Refused: the snapshot could not be written, so nothing was deleted."); return; }
                    foreach (ZDOID pid in b.Pieces)
                    {
                        if (done >= ActCap) break;
                        ZDO q = z.GetZDO(pid);
                        if (q == null) continue;
                        if (Wave9.DestroyZdo(q)) done++;
                    }
                    // The deleted base is taken out of the list, so a second act on the same id
                    // finds nothing.
                    _bases.Remove(b);
                    b.Pieces.Clear();
                    CompanionPlugin.SrvAudit(sender, "BaseDelete", string.Format("base #{0} at {1}: snapshot {2} ({3} objects), removed {4}", b.Id, Wave9.Vec(b.Center), file, saved, done));
                    Wave9.Tell(sender, string.Format("Base #{0} deleted: {1} object(s) removed. Snapshot {2} can restore it (Bases > Snapshots).", b.Id, done, file));
                    break;
            }
        }

        private static bool PlayerNear(Base b)
        {
            Vector3 center = b.Center;
            // The radius grows with the base's footprint. Four cells give sqrt(4) * 32 + 30 = 94 m
            // from the centre.
            float slack = Mathf.Sqrt(b.Cells.Count) * Cell + 30f;
            foreach (ZNetPeer peer in Wave9.ReadyPeers())
                if (Wave9.MapDist(Wave9.PeerPos(peer), center) < slack) return true;
            return false;
        }

        /// <summary>The admin's own player id. When the sender is the host itself, the local Player is
        /// the answer; otherwise the sender's peer.</summary>
        private static long AdminPlayerId(long sender)
        {
            // For the host's own sender the local player is used, because the host has no peer
            // entry to read it from.
            if (Wave9.IsHostUid(sender) && Player.m_localPlayer != null) return Player.m_localPlayer.GetPlayerID();
            return Wave9.PeerPlayerId(Wave9.PeerByUid(sender));
        }

        private static string SnapDir()
        {
            string dir = FeatureStore.DataDir;
            if (string.IsNullOrEmpty(dir)) return null;
            string base_ = Path.Combine(dir, "base_snapshots");
            // CreateDirectory does nothing if the folder exists, so every caller may run this. It
            // returns null only when no data dir is set.
            Directory.CreateDirectory(base_);
            return base_;
        }

        /// <summary>Write one small record next to the snapshots, so an action that rewrote what a piece means
        /// (a claim changing "who built this") can be undone without recovering it from a log.</summary>
        private static bool WriteSnapFile(string name, byte[] data, out string file)
        {
            // The name is returned even on failure so that callers can report it.
            file = name;
            try
            {
                string dir = SnapDir();
                if (dir == null) return false;
                File.WriteAllBytes(Path.Combine(dir, name), data);
                return true;
            }
            catch (Exception ex)
            {
                CompanionPlugin.FeatureLog("Base record " + name + " failed: " + ex.Message);
                return false;
            }
        }

        private static int Snapshot(Base b, out string file)
        {
            file = "";
            try
            {
                string dir = SnapDir();
                if (dir == null) return -1;
                ZDOMan z = ZDOMan.instance;
                var pkg = new ZPackage();
                // A short format tag comes first, followed by the object count. Restore reads the
                // short back and passes it to the ZDO reader.
                pkg.Write((short)42);
                var live = new List<ZDO>();
                // Live ZDOs are gathered before the count is written, so the stored count matches
                // the records exactly.
                foreach (ZDOID pid in b.Pieces)
                {
                    ZDO q = z.GetZDO(pid);
                    if (q != null) live.Add(q);
                }
                pkg.Write(live.Count);
                // Each live ZDO is saved into the same package in order, right after the count,
                // which is the layout restore reads back.
                foreach (ZDO q in live) q.Save(pkg);
                file = "w9_base_" + b.Id + "_" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zdos";
                File.WriteAllBytes(Path.Combine(dir, file), pkg.GetArray());
                // The return value is the number of objects saved. -1 is reserved for failure.
                return live.Count;
            }
            catch (Exception ex)
            {
                CompanionPlugin.FeatureLog("Base snapshot failed: " + ex.Message);
                return -1;
            }
        }

        // ---- snapshot listing / restore -----------------------------------------------------------------

        private static void OnSnaps(long sender)
        {
            if (!Wave9.Can(sender, "AP_SrvBasesSnaps")) return;
            var o = new ZPackage();
            o.Write(1);
            var list = new List<FileInfo>();
            try
            {
                string dir = SnapDir();
                if (dir != null)
                    foreach (string p in Directory.GetFiles(dir, "w9_base_*.zdos"))
                        list.Add(new FileInfo(p));
            }
            catch (Exception) { }
            // Files are listed newest first, and only 40 go to the client.
            list.Sort(delegate(FileInfo a, FileInfo b) { return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc); });
            int n = Math.Min(list.Count, 40);
            o.Write(n);
            for (int i = 0; i < n; i++)
            {
                o.Write(list[i].Name);
                o.Write(list[i].LastWriteTimeUtc.Ticks);
                // The length is clamped so a file over 2 GB does not overflow the int field.
                o.Write((int)Math.Min(int.MaxValue, list[i].Length));
            }
            Wave9.Reply(sender, "AP_BasesSnaps", o);
        }

        private static void OnRestore(long sender, string name)
        {
            if (!Wave9.Can(sender, "AP_SrvBasesRestore")) return;
            // Taking only the file name strips any directory part, so the path cannot leave the
            // snapshot folder. The prefix and suffix checks then limit restore to base snapshots.
            name = Path.GetFileName(Wave9.CleanName(name, 96) ?? "");
            if (!name.StartsWith("w9_base_", StringComparison.Ordinal) || !name.EndsWith(".zdos", StringComparison.Ordinal))
                return;
            ZDOMan z = ZDOMan.instance;
            string dir = SnapDir();
            if (z == null || dir == null) return;
            string path = Path.Combine(dir, name);
            if (!File.Exists(path)) { Wave9.Tell(sender, "That snapshot no longer exists."); return; }

            // Once moved, the file no longer matches "*.zdos", so it drops out of the listing and
            // cannot be picked again.
            string working = path + ".restoring";
            byte[] data;
            try
            {
                // Claim the shared file once it is read: a retried routed RPC, or a slow restore, must not
                // run the same snapshot twice on one server.
                data = File.ReadAllBytes(path);
                // A leftover working copy from an earlier attempt is deleted first, because
                // File.Move fails if the target exists.
                if (File.Exists(working)) File.Delete(working);
                File.Move(path, working);
            }
            catch (Exception x)
            {
                Wave9.Tell(sender, "Snapshot restore refused (file not readable/movable): " + x.Message);
                return;
            }
            int done = 0;
            try
            {
                var pkg = new ZPackage(data);
                int version = pkg.ReadShort();
                int count = pkg.ReadInt();
                // At most ActCap objects are recreated, even if the stored count is larger.
                for (int i = 0; i < count && i < ActCap; i++)
                {
                    Wave9Wdiff.Obj o = Wave9Wdiff.ReadZdo(pkg, version, true);
                    if (o != null && Wave9Wdiff.Recreate(z, o)) done++;
                }
            }
            catch (Exception ex)
            {
                CompanionPlugin.SrvAudit(sender, "BaseRestore", string.Format("{0}: FAILED after {1} object(s): {2}", name, done, ex.Message));
                // After a failure the file stays under the working name. It is neither restored
                // again nor listed.
                Wave9.Tell(sender, string.Format("Snapshot restore stopped after {0} object(s): {1}. The file was set aside as {2} so it cannot be restored twice.", done, ex.Message, Path.GetFileName(working)));
                return;
            }
            try
            {
                string claimed = path + ".restored";
                // Any earlier ".restored" copy is replaced, so the most recent restore of this
                // name is the one kept.
                if (File.Exists(claimed)) File.Delete(claimed);
                File.Move(working, claimed);
            }
            catch (Exception) { /* the pieces are already back; a failed rename just leaves the working copy in place */ }
            CompanionPlugin.SrvAudit(sender, "BaseRestore", string.Format("{0}: {1} object(s) recreated", name, done));
            Wave9.Tell(sender, string.Format("Snapshot {0} restored: {1} object(s) recreated.", name, done));
        }
    }
}
