/*
 * Tests the zone-ownership census, the bulk ownership move, the map overlay layers and the
 * player-directory file. Each test starts a server world with Prefabs, spawns objects and peers,
 * sends one admin request and decodes the reply package, shown texts or data file. The decode
 * helpers clear the admin outbox first, so TestWorld.Reply finds the answer to this request only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

namespace AdminPanelCompanion.Tests
{
    public class ScanTests
    {
        private static void Prefabs()
        {
            TestWorld.Prefab("wood_wall", typeof(Piece));
            TestWorld.Prefab("Cart", typeof(Vagon));
            TestWorld.Prefab("guard_stone", typeof(Piece), typeof(PrivateArea));
            TestWorld.Prefab("portal_wood", typeof(Piece), typeof(TeleportWorld));
            TestWorld.Prefab("Wolf", typeof(Character), typeof(Tameable));
        }

        /// <summary>
        /// Spawning then setting the owner lets tests place objects under any uid, including
        /// unconnected or zero owners.
        /// </summary>
        private static ZDO Wall(float x, float z, long owner)
        {
            ZDO d = TestWorld.Spawn("wood_wall", new Vector3(x, 0f, z));
            d.SetOwner(owner);
            return d;
        }

        /// <summary>
        /// One census row. Cands keeps only the candidate uids; each candidate's string and int are
        /// read and dropped.
        /// </summary>
        private sealed class OwnerRow { public long Uid; public string Name, Pid; public int Ping, Count, Top, Zones; public Vector3 Spot; public List<long> Cands = new List<long>(); }

        private static List<OwnerRow> Census(ZNetPeer admin, out int owned, out int unowned)
        {
            admin.m_outbox.Clear();
            TestWorld.Send(admin, "AP_SrvZownReq");
            ZPackage p = TestWorld.Reply(admin, "AP_ZownData");
            Assert.NotNull(p);
            // Reply version 1, then a long and an int that are skipped, the owned and unowned
            // totals, and the counted rows.
            Assert.Equal(1, p.ReadInt());
            p.ReadLong(); p.ReadInt();
            owned = p.ReadInt(); unowned = p.ReadInt();
            List<OwnerRow> rows = new List<OwnerRow>();
            for (int n = p.ReadInt(); n > 0; n--)
            {
                OwnerRow r = new OwnerRow { Uid = p.ReadLong(), Name = p.ReadString(), Pid = p.ReadString(), Ping = p.ReadInt(), Count = p.ReadInt(), Spot = p.ReadVector3(), Top = p.ReadInt(), Zones = p.ReadInt() };
                for (int c = p.ReadInt(); c > 0; c--) { r.Cands.Add(p.ReadLong()); p.ReadString(); p.ReadInt(); }
                rows.Add(r);
            }
            return rows;
        }

        [Fact]
        public void Census_ListsOwnersWithBusiestZoneAndNearbyCandidates()
        {
            ZNetPeer admin = TestWorld.Start(Prefabs);
            GameHost.AddPeer(1002L, "Steam_2", "Bob", new Vector3(200f, 0f, 200f), 5002L);
            // Four walls owned by uid 1 at x 0 to 3, so they share a single zone.
            for (int i = 0; i < 4; i++) Wall(i, 0f, 1L);
            // Bob owns two walls near (190, 190) and one at (0, 70). That spreads his three over
            // two zones, with two in the busiest one.
            Wall(190f, 190f, 1002L); Wall(195f, 190f, 1002L); Wall(0f, 70f, 1002L);
            Wall(5f, 5f, 999L);
            // Owner 999 is not connected and becomes a "(gone)" row. Owner 0 counts as unowned.
            // Owned is therefore 4 + 3 + 1 = 8.
            Wall(6f, 6f, 0L);
            int owned, unowned;
            List<OwnerRow> rows = Census(admin, out owned, out unowned);
            Assert.Equal(8, owned);
            Assert.Equal(1, unowned);
            // Rows are ordered by object count, descending.
            Assert.Equal(new long[] { 1L, 1002L, 999L }, rows.ConvertAll(r => r.Uid).ToArray());
            Assert.Equal(new object[] { "(server)", "HOST", 4, 1, 4 }, new object[] { rows[0].Name, rows[0].Pid, rows[0].Count, rows[0].Zones, rows[0].Top });
            Assert.Equal(new long[] { TestWorld.AdminUid }, rows[0].Cands.ToArray());
            Assert.Equal(new object[] { "Bob", "Steam_2", 50, 3, 2, 2 }, new object[] { rows[1].Name, rows[1].Pid, rows[1].Ping, rows[1].Count, rows[1].Zones, rows[1].Top });
            Assert.Equal(new Vector3(192f, 0f, 192f), rows[1].Spot);
            Assert.Empty(rows[1].Cands);
            Assert.Equal(new object[] { "(gone)", "", -1 }, new object[] { rows[2].Name, rows[2].Pid, rows[2].Ping });
        }

        [Fact]
        public void Census_CapsRowsAndCandidatesAndAnswersARepeatedAskOnce()
        {
            ZNetPeer admin = TestWorld.Start(Prefabs);
            ((HostSocket)admin.m_socket).m_ping = 30;
            ((HostSocket)GameHost.AddPeer(1002L, "Steam_2", "Bob", Vector3.zero, 5002L).m_socket).m_ping = -1;
            ((HostSocket)GameHost.AddPeer(1003L, "Steam_3", "Cy", Vector3.zero, 5003L).m_socket).m_ping = 80;
            ((HostSocket)GameHost.AddPeer(1004L, "Steam_4", "Di", Vector3.zero, 5004L).m_socket).m_ping = 20;
            ((HostSocket)GameHost.AddPeer(1005L, "Steam_5", "Ed", Vector3.zero, 5005L).m_socket).m_ping = 40;
            // Owner 2000+o gets o % 3 + 1 walls, except owner 2007, which gets 51. Among the other
            // 44 owners, 15 have 3 walls, 14 have 2 and 15 have 1. Keeping the top 40 drops five
            // single-wall owners, so the total is 51 + 45 + 28 + 10.
            for (int o = 0; o < 45; o++)
                for (int i = 0; i <= (o == 7 ? 50 : o % 3); i++) Wall(o, i, 2000L + o);
            int owned, unowned;
            List<OwnerRow> rows = Census(admin, out owned, out unowned);
            Assert.Equal(40, rows.Count);
            Assert.Equal(2007L, rows[0].Uid);
            int sum = 0;
            foreach (OwnerRow r in rows) sum += r.Count;
            Assert.Equal(51 + 15 * 3 + 14 * 2 + 10, sum);
            // Candidates are ordered by ping and capped at three: Di 20, Admin 30, Ed 40. Bob's
            // ping of -1 is left out and Cy's 80 falls past the cap.
            Assert.Equal(new long[] { 1004L, TestWorld.AdminUid, 1005L }, rows[0].Cands.ToArray());
            admin.m_outbox.Clear();
            // Two asks before the scan has run: one reply.
            GameHost.Deliver(admin.m_uid, "AP_SrvZownReq");
            TestWorld.Send(admin, "AP_SrvZownReq");
            Assert.Equal("AP_ZownData", Assert.Single(admin.m_outbox).Method);
        }

        private static List<string> Move(ZNetPeer admin, Vector3 at, float radius, long target)
        {
            admin.m_outbox.Clear();
            ZPackage p = new ZPackage();
            // Version, centre, radius and target uid. A target of 0 releases ownership instead of
            // handing it over.
            p.Write(1); p.Write(at); p.Write(radius); p.Write(target);
            TestWorld.Send(admin, "AP_SrvZownMove", p);
            return TestWorld.Shown(admin);
        }

        [Fact]
        public void ZownMove_HandsPiecesInRadiusToNearPlayerButNotCarts()
        {
            ZNetPeer admin = TestWorld.Start(Prefabs);
            ZDO a = Wall(10f, 10f, 1L), b = Wall(25f, 10f, 1L), far = Wall(40f, 10f, 1L);
            ZDO cart = TestWorld.Spawn("Cart", new Vector3(12f, 0f, 10f));
            // Both walls within 20 m (distances 0 and 15) are handed over. The wall at 30 m and
            // the cart keep owner 1.
            List<string> shown = Move(admin, new Vector3(10f, 0f, 10f), 20f, TestWorld.AdminUid);
            Assert.Equal(new[] { "Ownership: 2 object(s) within 20 m handed to Admin." }, shown);
            Assert.Equal(new long[] { TestWorld.AdminUid, TestWorld.AdminUid, 1L, 1L },
                new[] { a.GetOwner(), b.GetOwner(), far.GetOwner(), cart.GetOwner() });
        }

        [Fact]
        public void ZownMove_RefusesGoneOrFarPlayersAndClampsRadius()
        {
            ZNetPeer admin = TestWorld.Start(Prefabs);
            GameHost.AddPeer(1002L, "Steam_2", "Bob", new Vector3(1000f, 0f, 1000f), 5002L);
            ZDO w = Wall(0f, 0f, 1L), w3 = Wall(3f, 0f, 1L), w90 = Wall(90f, 0f, 1L), w100 = Wall(100f, 0f, 1L);
            Assert.Equal(new[] { "That player is no longer connected." }, Move(admin, Vector3.zero, 50f, 4242L));
            // A dedicated server's own uid is no player.
            Assert.Equal(new[] { "That player is no longer connected." }, Move(admin, Vector3.zero, 50f, 1L));
            // A connected player far from the centre is refused, and owners stay unchanged.
            Assert.Contains("not near the area", Move(admin, Vector3.zero, 50f, 1002L)[0]);
            Assert.Equal(1L, w.GetOwner());
            // A NaN radius does nothing and shows nothing.
            Assert.Empty(Move(admin, Vector3.zero, float.NaN, TestWorld.AdminUid));
            // A radius of 1 is raised to 4 m, which covers the walls at 0 and 3.
            Assert.Equal(new[] { "Ownership: 2 object(s) within 4 m handed to Admin." }, Move(admin, Vector3.zero, 1f, TestWorld.AdminUid));
            Assert.Equal(1L, w90.GetOwner());
            // A radius of 500 is cut to 96 m. The walls at 0, 3 and 90 are released to owner 0,
            // while the one at 100 is untouched.
            Assert.Equal(new[] { "Ownership: 3 object(s) within 96 m released (the engine re-elects within 2 s)." }, Move(admin, Vector3.zero, 500f, 0L));
            Assert.Equal(new[] { 0L, 0L, 0L, 1L }, new[] { w.GetOwner(), w3.GetOwner(), w90.GetOwner(), w100.GetOwner() });
            admin = TestWorld.Start(Prefabs, dedicated: false);
            w = Wall(3000f, 0f, 0L);
            // On a listen host uid 1 is the host player, so the handover is reported to the host.
            Assert.Equal(new[] { "Ownership: 1 object(s) within 10 m handed to the host." }, Move(admin, new Vector3(3000f, 0f, 0f), 10f, 1L));
            Assert.Equal(1L, w.GetOwner());
        }

        private sealed class Pt { public int Layer; public Vector3 Pos; public float Radius; public string Label; }

        private static List<Pt> Overlays(ZNetPeer admin, int mask, out int effMask)
        {
            admin.m_outbox.Clear();
            ZPackage req = new ZPackage();
            req.Write(1); req.Write(mask);
            TestWorld.Send(admin, "AP_SrvOvlReq", req);
            ZPackage p = TestWorld.Reply(admin, "AP_OvlData");
            // effMask stays -1 and null is returned when the server sends no reply.
            effMask = -1;
            if (p == null) return null;
            Assert.Equal(1, p.ReadInt());
            effMask = p.ReadInt(); p.ReadLong();
            List<Pt> pts = new List<Pt>();
            for (int n = p.ReadInt(); n > 0; n--) pts.Add(new Pt { Layer = p.ReadByte(), Pos = p.ReadVector3(), Radius = p.ReadSingle(), Label = p.ReadString() });
            return pts;
        }

        [Fact]
        public void Overlays_DrawWardsPortalsVehiclesTamesDeathsAndDensity()
        {
            ZNetPeer admin = TestWorld.Start(() => { Prefabs(); ZNetScene.instance.GetPrefab("guard_stone").GetComponent<PrivateArea>().m_radius = 20f; });
            ZNetPeer bob = GameHost.AddPeer(1002L, "Steam_2", "Bob", new Vector3(300f, 5f, 40f), 5002L);
            ZDO ward = TestWorld.Spawn("guard_stone", new Vector3(5f, 0f, 5f));
            ward.Set("enabled", true); ward.Set("creatorName", "Alice");
            ZDO pa = TestWorld.Spawn("portal_wood", new Vector3(100f, 0f, 0f)), pb = TestWorld.Spawn("portal_wood", new Vector3(20000f, 0f, 300f));
            pa.Set("tag", "home"); pa.SetConnection(ZDOExtraData.ConnectionType.Portal, pb.m_uid);
            TestWorld.Spawn("Cart", new Vector3(0f, 0f, 20f));
            ZDO tame = TestWorld.Spawn("Wolf", new Vector3(30f, 0f, 30f));
            tame.Set("tamed", true); tame.Set("TamedName", "Rex");
            TestWorld.Spawn("Wolf", new Vector3(35f, 0f, 30f));
            ZDOMan.instance.GetZDO(bob.m_characterID).Set("dead", true);
            GameHost.Run(1f);
            int eff;
            // Bit 0x40 is asked for but not echoed back, so the effective mask is 0x3F.
            List<Pt> pts = Overlays(admin, 0x3F | 0x40, out eff);
            // Layers as asserted below: 0 wards, 1 portals, 2 vehicles, 3 tames, 4 deaths, 5
            // density.
            Assert.Equal(0x3F, eff);
            Func<int, List<string>> labels = l => pts.FindAll(x => x.Layer == l).ConvertAll(x => x.Label);
            Assert.Equal(new[] { "Alice" }, labels(0));
            Assert.Equal(20f, pts.Find(x => x.Layer == 0).Radius);
            // A linked portal is labelled with its tag and the target's x,z. The unlinked one
            // shows both placeholders.
            Assert.Equal(new[] { "home > 20000,300", "(no tag) (unlinked)" }, labels(1));
            Assert.Equal(new[] { "Cart" }, labels(2));
            // Only the tamed wolf is drawn; the untamed one at x = 35 is left out.
            Assert.Equal(new[] { "Wolf \"Rex\"" }, labels(3));
            Pt death = pts.Find(x => x.Layer == 4);
            // A dead connected player is drawn at the character's position. With no tombstone
            // present, its label ends with " (no grave)".
            Assert.Equal(new Vector3(300f, 5f, 40f), death.Pos);
            Assert.StartsWith("Bob ", death.Label);
            Assert.EndsWith(" (no grave)", death.Label);
            Pt top = pts.Find(x => x.Layer == 5);
            Assert.Equal(new Vector3(0f, 0f, 0f), top.Pos);
            Assert.Equal("4 objects", top.Label);
        }

        [Fact]
        public void Overlays_CapLayersRankDensityAndKeepOnlyRecentDeaths()
        {
            ZNetPeer admin = TestWorld.Start(() => { Prefabs(); TestWorld.Prefab("Player_tombstone", typeof(Container), typeof(TombStone)); });
            // Column k holds k carts at x = k × 64, 465 carts in all, which fills every cap below.
            for (int k = 1; k <= 30; k++)
                for (int i = 0; i < k; i++) TestWorld.Spawn("Cart", new Vector3(k * 64f, 0f, i));
            ZNetPeer bob = GameHost.AddPeer(1002L, "Steam_2", "Bob", new Vector3(-500f, 0f, 7f), 5002L);
            // A tombstone one metre from Bob, so his live death carries no "(no grave)" text.
            TestWorld.Spawn("Player_tombstone", new Vector3(-501f, 0f, 7f));
            ZDOMan.instance.GetZDO(bob.m_characterID).Set("dead", true);
            GameHost.Run(1f);
            Dictionary<string, string> deaths = FeatureStore.Table("deaths");
            // 45 stored deaths at 1 to 45 hours ago, plus one from 8 days ago.
            for (int i = 1; i <= 45; i++) deaths[DateTime.UtcNow.AddHours(-i).Ticks.ToString()] = "Steam_3|Cy|1|0|" + i + "|0";
            deaths[DateTime.UtcNow.AddDays(-8).Ticks.ToString()] = "Steam_3|Old|1|0|0|0";
            int eff;
            // Mask 0 and a mask of only 0x40 both get no reply.
            Assert.Null(Overlays(admin, 0, out eff));
            Assert.Null(Overlays(admin, 0x40, out eff));
            List<Pt> pts = Overlays(admin, 1 << 4, out eff);
            Assert.Equal(40, pts.Count);
            // Bob's live death comes first and the list is capped at 40. The last point belongs to
            // the stored death written with i = 39.
            Assert.Equal("Bob", pts[0].Label.Split(' ')[0]);
            Assert.DoesNotContain("grave", pts[0].Label);
            Assert.Equal(39f, pts[39].Pos.z);
            // The vehicle layer is capped at 150 points.
            Assert.Equal(150, Overlays(admin, 1 << 2, out eff).Count);
            pts = Overlays(admin, 1 << 5, out eff);
            Assert.Equal(25, pts.Count);
            // Density keeps the 25 busiest cells in descending order, from the 30-cart column down
            // to 30 − 24 = 6.
            Assert.Equal(new[] { "30 objects", "6 objects" }, new[] { pts[0].Label, pts[24].Label });
            Assert.Equal(new Vector3(30 * 64f, 0f, 0f), pts[0].Pos);
        }

        private static string PidsFile()
        {
            // The directory lives as a tab-separated file in the feature store's data directory. A
            // missing file reads as empty.
            string f = Path.Combine(FeatureStore.DataDir, "w9_pids.tsv");
            return File.Exists(f) ? File.ReadAllText(f) : "";
        }

        [Fact]
        public void PlayerDirectory_KeepsLastSeenRowsAndSavesARenameAtOnce()
        {
            ZNetPeer admin = TestWorld.Start(Prefabs);
            // The directory checks every 30 s of unscaled time; a prior world may have set that clock later.
            for (int s = 0; s < 7200 && !PidsFile().Contains("5001\t"); s += 30) GameHost.Run(30f, 5f);
            long before = DateTime.UtcNow.Ticks;
            // Each row is the key, a tab, then id|name|ticks. A _since row is also written.
            Assert.Matches(@"(^|\n)5001\tSteam_76561198000000001\|Admin\|\d+\r?\n", PidsFile());
            Assert.Matches(@"(^|\n)_since\t\d+", PidsFile());
            admin.m_playerName = "Admiral";
            // A single further check picks up the rename and rewrites the file.
            GameHost.Run(31f, 1f);
            string[] row = PidsFile().Split('\n');
            string admiral = Array.Find(row, l => l.StartsWith("5001\t"));
            Assert.StartsWith("5001\tSteam_76561198000000001|Admiral|", admiral);
            // The rewritten row carries a last-seen tick no earlier than the moment before the
            // rename.
            Assert.True(long.Parse(admiral.Split('|')[2]) >= before);
        }
    }
}
