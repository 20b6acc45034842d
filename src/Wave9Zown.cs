/*
 * Reports which peers own how many persistent ZDOs, and reassigns ownership inside a radius on
 * request. OnReq queues the caller and starts a Wave9Scan job keyed by Label. The job feeds every
 * ZDO to Visit, which tallies owners and per-zone counts into the shared static _acc, _owned and
 * _unowned. Done then builds one reply package and sends it to every queued caller. A request that
 * arrives while the job is busy only joins Waiting, so the running job's result answers it. OnMove
 * checks its own package and target on its own, with no scan needed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AdminPanelCompanion
{
    /// <summary>
    /// ZDO ownership: who holds how much (top N owners, their busiest zone and nearby candidates).
    ///
    /// AP_SrvZownReq runs a world scan and replies with the owner table. AP_SrvZownMove takes a spot, a radius and a
    /// target: the persistent ZDOs inside it whose kind is not excluded get the new owner (0 = released to the engine's
    /// re-election). A target that is no longer connected, or that is not near the spot, is refused with the reason.
    /// </summary>
    internal static class Wave9Zown
    {
        /// <summary>
        /// Used for both the Busy check and Start, so requests for this table share one job.
        /// </summary>
        private const string Label = "zown";
        /// <summary>
        /// RowCap limits the reply to the 40 largest owners; CandCap limits each row to 3 nearby
        /// candidates.
        /// </summary>
        private const int RowCap = 40, CandCap = 3;
        private const float MaxMoveRadius = 96f;       // the requested radius is clamped to this

        /// <summary>
        /// Uids waiting for the next Done; OnReq skips duplicates, so each caller is answered once
        /// per scan.
        /// </summary>
        private static readonly List<long> Waiting = new List<long>();
        /// <summary>
        /// Reused buffer that ZdosInRadius fills in OnMove; it is emptied after each move.
        /// </summary>
        private static readonly List<ZDO> Scratch = new List<ZDO>();
        /// <summary>
        /// Per-owner tallies for the scan in progress; Done sets it back to null.
        /// </summary>
        private static Dictionary<long, OwnerAcc> _acc;
        private static int _owned, _unowned;

        internal static void Init()
        {
            CompanionPlugin.RegisterAuditedRpc("AP_SrvZownReq", "moderator");
            CompanionPlugin.RegisterAuditedRpc("AP_SrvZownMove", "moderator");
        }

        internal static void Register(ZRoutedRpc r)
        {
            r.Register("AP_SrvZownReq", (Action<long>)OnReq);
            r.Register<ZPackage>("AP_SrvZownMove", OnMove);
        }

        private static void OnReq(long sender)
        {
            if (!Wave9.Can(sender, "AP_SrvZownReq")) return;
            if (!Waiting.Contains(sender)) Waiting.Add(sender);
            if (Wave9Scan.Busy(Label)) return;          // the running scan answers this caller too, when it finishes
            // Reset only when a new job starts; doing it while busy would wipe the running job's
            // tallies.
            _acc = new Dictionary<long, OwnerAcc>();
            _owned = _unowned = 0;
            // If the job cannot start, the sender is dropped so a later Done does not answer this
            // request.
            if (!Wave9Scan.Start(Label, sender, Visit, Done)) Waiting.Remove(sender);
        }

        private static void Visit(ZDO zdo)
        {
            // Non-persistent ZDOs count toward neither total.
            if (!zdo.Persistent) return;
            long owner = zdo.GetOwner();
            if (owner == 0) { _unowned++; return; }     // owner 0 = nobody writes it
            _owned++;
            OwnerAcc a;
            if (!_acc.TryGetValue(owner, out a)) _acc[owner] = a = new OwnerAcc { Uid = owner };
            a.Count++;
            // For example, 3 ZDOs in zone (2,5) and 1 in (3,5) give Count 4 and Zones {(2,5):3,
            // (3,5):1}.
            Vector2s z = ZoneSystem.GetZone(zdo.GetPosition());
            int c; a.Zones.TryGetValue(z, out c);
            a.Zones[z] = c + 1;
        }

        private static void Done(Wave9Scan.Job job)
        {
            // Copy before clearing, so requests made while replies go out start a fresh list.
            List<long> w = new List<long>(Waiting);
            Waiting.Clear();
            // A null _acc means the tallies are gone, so the result is treated like an abort.
            if (job.Aborted || _acc == null)
            {
                foreach (long u in w) Wave9.Tell(u, "Ownership scan aborted: " + job.AbortReason);
                _acc = null;
                return;
            }
            List<OwnerAcc> rows = new List<OwnerAcc>(_acc.Values);
            // Largest owner first; List.Sort is unstable, so owners with equal counts have no set
            // order.
            rows.Sort((x, y) => y.Count.CompareTo(x.Count));
            List<ZNetPeer> peers = Wave9.ReadyPeers();      // one peer query, not per row
            ZPackage pkg = new ZPackage();
            // The reader of AP_ZownData must read the fields in exactly this order.
            pkg.Write(1);                               // layout
            pkg.Write(job.Millis);
            pkg.Write(job.Scanned);
            pkg.Write(_owned);
            pkg.Write(_unowned);
            // Only the first n rows are written, but _owned still counts every owned ZDO.
            int n = Math.Min(rows.Count, RowCap);
            pkg.Write(n);
            long sid = ZDOMan.GetSessionID();
            for (int i = 0; i < n; i++)
            {
                OwnerAcc row = rows[i];
                ZNetPeer p = Wave9.PeerByUid(row.Uid);
                string pname; string pid; int ping;
                if (p != null) { pname = p.m_playerName ?? "?"; pid = Wave9.PeerId(p); ping = Wave9.PeerPing(p); }
                else if (row.Uid == sid)
                {
                    pname = ZNet.instance != null && ZNet.instance.IsDedicated()
                        ? "(server)" : Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() + " (host)" : "(host)";
                    pid = "HOST"; ping = 0;
                }
                else { pname = "(gone)"; pid = ""; ping = -1; }     // owner no longer connected
                Vector2s top = default(Vector2s);
                int topCount = 0;
                // The strict > keeps the first zone seen on a tie. With {(2,5):3, (3,5):1}, top is
                // (2,5) and topCount is 3.
                foreach (KeyValuePair<Vector2s, int> kv in row.Zones) if (kv.Value > topCount) { top = kv.Key; topCount = kv.Value; }
                Vector3 spot = ZoneSystem.GetZonePos(top);  // position of the owner's busiest zone
                pkg.Write(row.Uid);
                pkg.Write(pname);
                pkg.Write(pid);
                pkg.Write(ping);
                pkg.Write(row.Count);
                pkg.Write(spot);
                pkg.Write(topCount);
                pkg.Write(row.Zones.Count);
                // candidates: every ready peer whose active area covers the busiest spot, lowest ping first
                List<KeyValuePair<ZNetPeer, int>> near = new List<KeyValuePair<ZNetPeer, int>>();
                foreach (ZNetPeer q in peers)
                {
                    // The current owner is never offered as its own candidate.
                    if (q.m_uid == row.Uid) continue;
                    bool nearby;
                    try { nearby = ZNetScene.InActiveArea(spot, q.m_refPos); } catch (Exception) { nearby = false; }
                    if (nearby) near.Add(new KeyValuePair<ZNetPeer, int>(q, Wave9.PeerPing(q)));
                }
                near.Sort((x, y) =>
                {
                    // A negative ping is unknown and sorts last, so pings 40, -1, 15 give the
                    // order 15, 40, -1.
                    int xp = x.Value < 0 ? int.MaxValue : x.Value, yp = y.Value < 0 ? int.MaxValue : y.Value;
                    return xp.CompareTo(yp);
                });
                int cn = Math.Min(near.Count, CandCap);
                pkg.Write(cn);
                for (int c = 0; c < cn; c++) { pkg.Write(near[c].Key.m_uid); pkg.Write(near[c].Key.m_playerName ?? "?"); pkg.Write(near[c].Value); }
            }
            // Every waiter receives the same package.
            foreach (long u in w) Wave9.Reply(u, "AP_ZownData", pkg);
            _acc = null;
        }

        private static void OnMove(long sender, ZPackage pkg)
        {
            if (!Wave9.Can(sender, "AP_SrvZownMove")) return;
            Vector3 pos; float radius; long target;
            // A package whose first int is not 1, or that is cut short, is dropped without a
            // reply.
            try { if (pkg.ReadInt() != 1) return; pos = pkg.ReadVector3(); radius = pkg.ReadSingle(); target = pkg.ReadLong(); }
            catch (Exception) { return; }
            if (!Wave9.Finite(pos) || float.IsNaN(radius)) return;
            // For example, 200 becomes 96 and 1 becomes 4. An infinite radius passes the NaN check
            // and is clamped the same way.
            radius = Mathf.Clamp(radius, 4f, MaxMoveRadius);
            string name;
            if (target == 0) name = "released (the engine re-elects within 2 s)";
            else
            {
                ZNetPeer p = Wave9.PeerByUid(target);
                // The host is accepted even without a peer entry and skips the area test.
                bool host = Wave9.IsHostUid(target);
                if (p == null && !host) { Wave9.Tell(sender, "That player is no longer connected."); return; }
                bool interested;
                // Because host is tested first, p is never read when it is null.
                try { interested = host || ZNetScene.InActiveArea(pos, p.m_refPos); } catch (Exception) { interested = false; }
                if (!interested)
                {
                    Wave9.Tell(sender, "That player is not near the area - the engine would hand it straight back. Pick a nearby player or Release.");
                    return;
                }
                name = "handed to " + (p != null ? p.m_playerName : "the host");
            }
            Wave9.ZdosInRadius(pos, radius, Scratch);
            int n = 0;
            foreach (ZDO z in Scratch)
            {
                // objects of the excluded kinds keep whatever owner they have
                if (!z.Persistent || z.GetOwner() == target) continue;
                if ((Wave9.KindOf(z.GetPrefab()) & (Wave9.KShip | Wave9.KCart | Wave9.KPlayer)) != 0) continue;
                // A failed SetOwner is skipped and not counted.
                try { z.SetOwner(target); n++; } catch (Exception) { }
            }
            Scratch.Clear();
            // The audit line records the count, radius, position and outcome text.
            CompanionPlugin.SrvAudit(sender, "ZownMove", string.Format("{0} ZDOs within {1:0} m of {2} {3}", n, radius, Wave9.Vec(pos), name));
            Wave9.Tell(sender, string.Format("Ownership: {0} object(s) within {1:0} m {2}.", n, radius, name));
        }

        /// <summary>
        /// Tallies for one owner during a scan: its total persistent ZDOs and how many lie in each
        /// zone.
        /// </summary>
        private sealed class OwnerAcc
        {
            public long Uid;
            public int Count;
            public readonly Dictionary<Vector2s, int> Zones = new Dictionary<Vector2s, int>();
        }
    }
}
