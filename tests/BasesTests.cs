/*
 * Exercises the server's idle-base scan, base actions, snapshots and location resets end to end:
 * each test starts a fresh world through TestWorld, registers prefabs, spawns owned pieces or
 * ZoneSystem locations, sends admin RPCs and decodes the replies field by field. Bases are keyed
 * to builders through the "w9_pids" FeatureStore table that Seen fills, and every base action must
 * quote the generation number of the scan that listed the base. Location tests place a chest and a
 * wall at fixed offsets, loot the chest and read looted stamps back from the "w9_locr" table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AdminPanelCompanion.Tests
{
    public class BasesTests
    {
        /// <summary>
        /// One idle base as DoScan decodes it; Unknown is the flag read after LastSeen, and Names
        /// is the builder text the server sends, such as "Bob" or "#9".
        /// </summary>
        private sealed class Row { public int Id, Pieces, Zdos, Containers; public Vector3 Center; public long LastSeen; public bool Unknown; public string Names; }
        /// <summary>
        /// Gen is the scan generation that Act must echo back; Bases counts every base found, while
        /// Idle holds only the rows the reply lists; Vehicles keeps prefab names and drops their
        /// positions.
        /// </summary>
        private sealed class Scan { public int Gen, Bases; public List<Row> Idle = new List<Row>(); public List<string> Vehicles = new List<string>(); }

        /// <summary>
        /// Cart carries Vagon but no Piece, so it can only show up as a vehicle; Coins goes into an
        /// ObjectDB so LocPrefabs can look it up with GetItemPrefab.
        /// </summary>
        private static void Prefabs()
        {
            TestWorld.Prefab("wood_wall", typeof(Piece));
            TestWorld.Prefab("piece_chest_wood", typeof(Container), typeof(Piece));
            TestWorld.Prefab("portal_wood", typeof(TeleportWorld), typeof(Piece));
            TestWorld.Prefab("Cart", typeof(Vagon));
            ObjectDB db = GameHost.Root.AddComponent<ObjectDB>();
            db.AddItem(TestWorld.Prefab("Coins", typeof(ItemDrop)));
        }

        /// <summary>
        /// Only int and string are written; any other boxed type falls to the string cast and
        /// throws InvalidCastException.
        /// </summary>
        private static ZPackage Pkg(params object[] args)
        {
            var p = new ZPackage();
            foreach (object a in args)
                if (a is int) p.Write((int)a); else p.Write((string)a);
            return p;
        }

        // A builder's row in the player directory, last seen that many days ago.
        private static void Seen(long pid, string name, double daysAgo)
        {
            // The key is the decimal player id and the value packs the platform id, the name and a
            // last-seen tick count; Seen(7, "Bob", 30) stores key "7" with ticks from 30 days
            // before now.
            FeatureStore.Table("w9_pids")[pid.ToString()] = Wave9.Pack("Steam_" + pid, name, DateTime.UtcNow.AddDays(-daysAgo).Ticks.ToString());
        }

        /// <summary>
        /// Spawns n copies one unit apart along x; a creator of 0 leaves "creator" unset, which
        /// makes unowned pieces.
        /// </summary>
        private static List<ZDO> Build(string prefab, Vector3 at, long creator, int n)
        {
            var list = new List<ZDO>();
            for (int i = 0; i < n; i++)
            {
                ZDO z = TestWorld.Spawn(prefab, at + new Vector3(i, 0f, 0f));
                if (creator != 0L) z.Set("creator", creator);
                list.Add(z);
            }
            return list;
        }

        /// <summary>
        /// Clearing the outbox first means Reply can only return this scan's answer; the reply is
        /// read as version, generation, an unused long, base count, echoed days, idle rows, then
        /// vehicles as name and position pairs.
        /// </summary>
        private static Scan DoScan(ZNetPeer admin, int days)
        {
            admin.m_outbox.Clear();
            TestWorld.Send(admin, "AP_SrvBasesScan", Pkg(1, days));
            ZPackage r = TestWorld.Reply(admin, "AP_BasesData");
            Assert.NotNull(r);
            Assert.Equal(1, r.ReadInt());
            var s = new Scan { Gen = r.ReadInt() };
            r.ReadLong();
            s.Bases = r.ReadInt();
            Assert.Equal(days, r.ReadInt());
            for (int n = r.ReadInt(); n > 0; n--)
                s.Idle.Add(new Row { Id = r.ReadInt(), Center = r.ReadVector3(), Pieces = r.ReadInt(), Zdos = r.ReadInt(), Containers = r.ReadInt(), LastSeen = r.ReadLong(), Unknown = r.ReadBool(), Names = r.ReadString() });
            for (int n = r.ReadInt(); n > 0; n--) { s.Vehicles.Add(r.ReadString()); r.ReadVector3(); }
            return s;
        }

        private static Row Near(Scan s, Vector3 p)
        {
            // Picks the idle row whose centre lies within 40 of p; it returns null when none
            // matches and throws when two do.
            return s.Idle.SingleOrDefault(b => Wave9.MapDist(b.Center, p) < 40f);
        }

        /// <summary>
        /// The payload is version 1, generation, base id, action type (1 claim, 2 ruin, 3 delete in
        /// these tests) and a percentage that only the ruin action is given explicitly.
        /// </summary>
        private static void Act(ZNetPeer admin, int gen, int id, int type, int pct = 50)
        {
            admin.m_outbox.Clear();
            TestWorld.Send(admin, "AP_SrvBasesAct", Pkg(1, gen, id, type, pct));
        }

        /// <summary>
        /// Used as a Harmony prefix: it throws before the patched method runs, so the bool return
        /// value is never produced.
        /// </summary>
        private static bool SpawnThrows() { throw new InvalidOperationException("spawn"); }

        /// <summary>
        /// A ZDO counts as alive while ZDOMan still resolves its uid.
        /// </summary>
        private static bool Alive(ZDO z) { return ZDOMan.instance.GetZDO(z.m_uid) != null; }

        /// <summary>
        /// Claim records and deleted-base snapshots are both looked up in this folder.
        /// </summary>
        private static string SnapDir() { return Path.Combine(FeatureStore.DataDir, "base_snapshots"); }

        [Fact]
        public void BaseScanListsIdleBasesBuildersAndLoneVehicles()
        {
            ZNetPeer admin = TestWorld.Start(Prefabs);
            // Bob was last seen 30 days ago and Cid 2 days ago, so under a 10-day cut-off only
            // Bob's buildings are idle.
            Seen(7, "Bob", 30); Seen(8, "Cid", 2);
            // Five walls plus the chest ten units away form one base of 6 pieces with 1 container.
            Build("wood_wall", new Vector3(300f, 0f, 300f), 7, 5);
            Build("piece_chest_wood", new Vector3(300f, 0f, 310f), 7, 1);
            // Cid's six walls count toward Bases but are not idle.
            Build("wood_wall", new Vector3(-300f, 0f, 300f), 8, 6);
            // This cart stands beside Bob's base and is expected to be left out of the list; only
            // the far cart at (900, -900) is reported.
            TestWorld.Spawn("Cart", new Vector3(320f, 0f, 300f));
            TestWorld.Spawn("Cart", new Vector3(900f, 0f, -900f));

            Scan s = DoScan(admin, 10);
            Assert.Equal(2, s.Bases);
            Row b = Assert.Single(s.Idle);
            Assert.Equal(6, b.Pieces);
            Assert.Equal(1, b.Containers);
            Assert.Equal("Bob", b.Names);
            Assert.False(b.Unknown);
            Assert.Equal(new[] { "Cart" }, s.Vehicles);
        }

        [Fact]
        public void FloodFillJoinsDiagonalCellsOnlyThroughOwnedPieces()
        {
            ZNetPeer admin = TestWorld.Start(Prefabs);
            Seen(7, "Bob", 30);
            // cells (-16,-1) and (-15,0): diagonal neighbours across negative cell keys
            Build("wood_wall", new Vector3(-505f, 0f, -5f), 7, 3);
            Build("wood_wall", new Vector3(-475f, 0f, 20f), 7, 2);
            // 3 + 2 pieces two cells apart; the cell between holds only unowned pieces
            Build("wood_wall", new Vector3(500f, 0f, 500f), 7, 3);
            // The unowned walls in the middle cell keep the 3 and 2 owned pieces on either side
            // apart, and neither fragment is counted, so Bases is 1.
            Build("wood_wall", new Vector3(532f, 0f, 500f), 0, 3);
            Build("wood_wall", new Vector3(564f, 0f, 500f), 7, 2);

            Scan s = DoScan(admin, 10);
            Assert.Equal(1, s.Bases);
            Row b = Assert.Single(s.Idle);
            Assert.Equal(5, b.Pieces);
            // The centre is the mean of the five piece positions: x = (-505-504-503-475-474)/5 =
            // -492.2 and z = (3·-5 + 2·20)/5 = 5.
            Assert.True(Wave9.MapDist(b.Center, new Vector3(-492f, 0f, 5f)) < 1f);
        }

        [Fact]
        public void IdleCutOffTakesNewestBuilderAndDirectoryStartForUnknown()
        {
            ZNetPeer admin = TestWorld.Start(Prefabs);
            Seen(7, "Bob", 12); Seen(8, "Cid", 8);
            // "_since" marks when the directory started tracking, 40 days ago; it stands in as the
            // last-seen time for builders the directory has no row for.
            FeatureStore.Table("w9_pids")["_since"] = DateTime.UtcNow.AddDays(-40).Ticks.ToString();
            Vector3 idle = new Vector3(300f, 0f, 300f), shared = new Vector3(-300f, 0f, 300f), recent = new Vector3(300f, 0f, -300f), unknown = new Vector3(-300f, 0f, -300f);
            Build("wood_wall", idle, 7, 5);
            // Bob (12 days) and Cid (8 days) share this base, and Cid is the newest builder, so it
            // is not idle at 10 days.
            Build("wood_wall", shared, 7, 4); Build("wood_wall", shared + new Vector3(0f, 0f, 1f), 8, 1);
            Build("wood_wall", recent, 8, 5);
            // Player 9 has no directory row, so the base is flagged Unknown and named "#9".
            Build("wood_wall", unknown, 9, 5);

            Scan s = DoScan(admin, 10);
            Assert.Equal(4, s.Bases);
            Assert.Equal(2, s.Idle.Count);
            Assert.False(Near(s, idle).Unknown);
            Assert.True(Near(s, unknown).Unknown);
            Assert.Equal("#9", Near(s, unknown).Names);

            // the directory started 40 days ago: an unknown builder is idle only under a longer cut-off
            s = DoScan(admin, 50);
            Assert.Empty(s.Idle);
            // A zero-day cut-off makes every base idle, including the recent and unknown ones.
            s = DoScan(admin, 0);
            Assert.Equal(4, s.Idle.Count);
        }

        [Fact]
        public void BaseActClaimsRuinsAndDeletes()
        {
            ZNetPeer admin = TestWorld.Start(Prefabs);
            Seen(7, "Bob", 30);
            Vector3 a = new Vector3(300f, 0f, 300f), r = new Vector3(-300f, 0f, 300f), d = new Vector3(300f, 0f, -300f);
            List<ZDO> claimed = Build("wood_wall", a, 7, 5);
            List<ZDO> ruined = Build("wood_wall", r, 7, 20);
            List<ZDO> kept = Build("piece_chest_wood", r + new Vector3(0f, 0f, 1f), 7, 2).Concat(Build("portal_wood", r + new Vector3(0f, 0f, -1f), 7, 1)).ToList();
            List<ZDO> deleted = Build("wood_wall", d, 7, 6);
            Scan s = DoScan(admin, 10);

            // Claiming rewrites every piece's creator to 5001, the player id TestWorld.Start gives
            // the admin peer, and the record file keeps one line per piece ending in the old
            // creator "|7".
            Act(admin, s.Gen, Near(s, a).Id, 1);
            Assert.All(claimed, z => Assert.Equal(5001L, z.GetLong("creator", 0L)));
            string record = Assert.Single(Directory.GetFiles(SnapDir(), "w9_claim_*.txt"));
            Assert.Equal(5, File.ReadAllLines(record).Count(l => l.EndsWith("|7")));

            // Asks to ruin 100% of a base of 20 walls, 2 chests and a portal; the chests and the
            // portal must survive, and the message reports the removed count with "~90%".
            Act(admin, s.Gen, Near(s, r).Id, 2, 100);
            int gone = ruined.Count(z => !Alive(z));
            Assert.True(gone > 0);
            Assert.All(kept, z => Assert.True(Alive(z)));
            Assert.Contains(TestWorld.Shown(admin), t => t.Contains(gone + " piece(s) removed (~90%)"));

            // Deleting removes all six walls and writes exactly one .zdos snapshot.
            Act(admin, s.Gen, Near(s, d).Id, 3);
            Assert.All(deleted, z => Assert.False(Alive(z)));
            Assert.Single(Directory.GetFiles(SnapDir(), "w9_base_*.zdos"));
        }

        [Fact]
        public void BaseActRefusesStaleListNearPlayerAndReturnedBuilder()
        {
            ZNetPeer admin = TestWorld.Start(Prefabs);
            Seen(7, "Bob", 30);
            Vector3 at = new Vector3(300f, 0f, 300f);
            List<ZDO> walls = Build("wood_wall", at, 7, 6);
            // The first scan's generation becomes stale once the second scan runs, so actions
            // quoting old.Gen are refused.
            Scan old = DoScan(admin, 10);
            Scan s = DoScan(admin, 10);
            int id = Near(s, at).Id;

            Act(admin, old.Gen, id, 3);
            Assert.Contains(TestWorld.Shown(admin), t => t.Contains("another scan ran"));

            // Moving the admin to about 57 units from the base's first wall triggers the proximity
            // refusal; the next line moves the admin back so the later checks are not blocked by
            // it.
            ZNet.instance.MovePeer(admin.m_uid, at + new Vector3(40f, 0f, 40f));
            Act(admin, s.Gen, id, 3);
            Assert.Contains(TestWorld.Shown(admin), t => t.StartsWith("Refused: a player is in or next to"));
            ZNet.instance.MovePeer(admin.m_uid, new Vector3(10f, 0f, 10f));

            // Bob coming online as player 7 after the cut-off blocks ruin and delete, yet the
            // claim below still goes through.
            GameHost.AddPeer(1002L, "Steam_7", "Bob", new Vector3(-900f, 0f, -900f), 7L);
            Act(admin, s.Gen, id, 2, 90);
            Assert.Contains(TestWorld.Shown(admin), t => t.Contains("has been online since the scan's cut-off"));
            Act(admin, s.Gen, id, 3);
            Assert.Contains(TestWorld.Shown(admin), t => t.Contains("has been online since the scan's cut-off"));
            Assert.All(walls, z => Assert.True(Alive(z)));
            Act(admin, s.Gen, id, 1);
            Assert.All(walls, z => Assert.Equal(5001L, z.GetLong("creator", 0L)));
        }

        [Fact]
        public void SnapshotListsAndRestoresOnce()
        {
            ZNetPeer admin = TestWorld.Start(Prefabs);
            Seen(7, "Bob", 30);
            Vector3 at = new Vector3(300f, 0f, 300f);
            Build("wood_wall", at, 7, 5);
            ZDO chest = Build("piece_chest_wood", at + new Vector3(0f, 0f, 3f), 7, 1)[0];
            // Rotation and an inventory blob are set so the restore can be checked for keeping ZDO
            // data, not just the prefab.
            chest.SetRotation(Quaternion.Euler(0f, 90f, 0f));
            chest.Set("items", new byte[] { 1, 2, 3 });
            Scan s = DoScan(admin, 10);
            Act(admin, s.Gen, Near(s, at).Id, 3);

            admin.m_outbox.Clear();
            TestWorld.Send(admin, "AP_SrvBasesSnaps");
            ZPackage r = TestWorld.Reply(admin, "AP_BasesSnaps");
            Assert.Equal(1, r.ReadInt());
            // The list reply carries version 1, then one snapshot, then its file name.
            Assert.Equal(1, r.ReadInt());
            string name = r.ReadString();
            Assert.StartsWith("w9_base_", name);

            int before = ZDOMan.instance.m_objectsByID.Count;
            TestWorld.Send(admin, "AP_SrvBasesRestore", name);
            // Restoring adds six objects back: the five walls and the chest.
            Assert.Equal(before + 6, ZDOMan.instance.m_objectsByID.Count);
            ZDO back = ZDOMan.instance.m_objectsByID.Values.Single(z => z.GetPrefab() == "piece_chest_wood".GetStableHashCode());
            Assert.Equal(7L, back.GetLong("creator", 0L));
            Assert.Equal(new byte[] { 1, 2, 3 }, back.GetByteArray("items"));
            Assert.True(Mathf.Abs(back.GetRotation().eulerAngles.y - 90f) < 1f);

            admin.m_outbox.Clear();
            // A second restore of the same name finds the file gone, so the world is unchanged.
            TestWorld.Send(admin, "AP_SrvBasesRestore", name);
            Assert.Contains("That snapshot no longer exists.", TestWorld.Shown(admin));
            Assert.Equal(before + 6, ZDOMan.instance.m_objectsByID.Count);
        }
        // ---- locations ----

        private static readonly Vector3 ChestAt = new Vector3(2f, 0f, 5f), WallAt = new Vector3(-3f, 0f, 0f);

        /// <summary>
        /// The location chest gets a default loot of 5 Coins, which Loot's Open is expected to add.
        /// </summary>
        private static void LocPrefabs()
        {
            Prefabs();
            GameObject chest = TestWorld.Prefab("TreasureChest_ruin", typeof(Container));
            chest.GetComponent<Container>().m_defaultItems.Add(new Container.DefaultItem { m_item = ObjectDB.instance.GetItemPrefab("Coins"), m_stack = 5 });
        }

        /// <summary>
        /// Builds a location prefab whose root holds a TreasureChest_ruin at ChestAt and a
        /// wood_wall at WallAt, each with a ZNetView, with an exterior radius of 12.
        /// </summary>
        private static ZoneSystem.ZoneLocation Location(string name)
        {
            var root = new GameObject(name);
            foreach (var kv in new[] { new KeyValuePair<string, Vector3>("TreasureChest_ruin", ChestAt), new KeyValuePair<string, Vector3>("wood_wall", WallAt) })
            {
                var ch = new GameObject(kv.Key);
                ch.transform.SetParent(root.transform);
                ch.transform.localPosition = kv.Value;
                ch.AddComponent<ZNetView>();
            }
            return new ZoneSystem.ZoneLocation { m_prefabName = name, m_prefab = new SoftReference<GameObject>(root), m_exteriorRadius = 12f };
        }

        private static ZDO At(Vector3 p, string prefab)
        {
            // Matches by prefab hash within 0.1 of p; it throws if two such objects overlap, so
            // tests that stack walls count them directly.
            return ZDOMan.instance.m_objectsByID.Values.SingleOrDefault(z => z.GetPrefab() == prefab.GetStableHashCode() && Wave9.MapDist(z.GetPosition(), p) < 0.1f);
        }

        // A player opens the location's chest (its default loot is added) and takes all or nothing.
        private static void Loot(Vector3 loc, bool takeAll)
        {
            // Open and then Close are expected to run the chest's default-loot and inventory
            // saving, leaving it either emptied or still holding the Coins.
            Container c = ZNetScene.instance.FindInstance(At(loc + ChestAt, "TreasureChest_ruin")).GetComponent<Container>();
            Inventory inv = c.Open();
            if (takeAll) inv.RemoveAll();
            c.Close();
        }

        /// <summary>
        /// Each row is read as name, position, five ints, a looted stamp and a bool; the first two
        /// ints are the zone coordinates that key the stamp table.
        /// </summary>
        private static List<object[]> LocScan(ZNetPeer admin, string filter)
        {
            admin.m_outbox.Clear();
            TestWorld.Send(admin, "AP_SrvLocrScan", Pkg(1, filter));
            ZPackage r = TestWorld.Reply(admin, "AP_LocrData");
            Assert.Equal(1, r.ReadInt());
            r.ReadLong();
            r.ReadInt();
            var rows = new List<object[]>();
            for (int n = r.ReadInt(); n > 0; n--)
                rows.Add(new object[] { r.ReadString(), r.ReadVector3(), r.ReadInt(), r.ReadInt(), r.ReadInt(), r.ReadInt(), r.ReadInt(), r.ReadLong(), r.ReadBool() });
            return rows;
        }

        private static Dictionary<string, string> Stamps() { return FeatureStore.Table("w9_locr"); }

        [Fact]
        public void LocationScanListsLootedFirstAndStampsThem()
        {
            ZNetPeer admin = TestWorld.Start(LocPrefabs);
            Vector3 a = new Vector3(300f, 0f, 300f), b = new Vector3(-300f, 0f, 300f);
            ZoneSystem.instance.PlaceLocation(Location("Ruin1"), b, Quaternion.identity, 11);
            // The looted location a is placed second, so the scan, not placement order, must put
            // it first.
            ZoneSystem.instance.PlaceLocation(Location("Ruin1"), a, Quaternion.identity, 12);
            ZoneSystem.instance.PlaceLocation(Location("Crypt2"), new Vector3(300f, 0f, -300f), Quaternion.identity, 13);
            Loot(a, true);

            List<object[]> rows = LocScan(admin, "ruin");
            Assert.Equal(2, rows.Count);
            // The looted Ruin1 sits in zone 5,5 and leads the list; the Crypt2 location is
            // filtered out by "ruin".
            Assert.Equal(new object[] { "Ruin1", 5, 5, 3, 1, 1 }, new[] { rows[0][0], rows[0][2], rows[0][3], rows[0][4], rows[0][5], rows[0][6] });
            Assert.Equal(1, rows[1][4]);
            // Only the looted zone gets a stamp, and its value is the long in that row.
            Assert.Equal(rows[0][7].ToString(), Stamps()["5,5"]);
            Assert.Single(Stamps());
        }

        [Fact]
        public void LootedStampKeepsFirstSightingAndIgnoresBuiltChests()
        {
            ZNetPeer admin = TestWorld.Start(LocPrefabs);
            Vector3 a = new Vector3(300f, 0f, 300f);
            ZoneSystem.instance.PlaceLocation(Location("Ruin1"), a, Quaternion.identity, 12);
            Loot(a, true);
            // A player-built chest flagged as having had its default items added must not count as
            // a location chest.
            Build("piece_chest_wood", a + new Vector3(10f, 0f, 0f), 7, 1)[0].Set("addedDefaultItems", true);
            LocScan(admin, "");
            // Overwriting the stamp checks that later scans keep the first sighting rather than
            // restamping.
            Stamps()["5,5"] = "42";
            Assert.Equal(42L, LocScan(admin, "")[0][7]);

            // a half-looted zone (a second generated chest still unopened) loses its stamp
            TestWorld.Spawn("TreasureChest_ruin", a + new Vector3(20f, 0f, 0f));
            object[] row = LocScan(admin, "")[0];
            // With a second generated chest still unopened the row reports a stamp of 0.
            Assert.Equal(new object[] { 2, 2, 1, 0L }, new[] { row[4], row[5], row[6], row[7] });
            Assert.False(Stamps().ContainsKey("5,5"));
        }

        [Fact]
        public void LocationResetReplacesPiecesAndRefillsChests()
        {
            ZNetPeer admin = TestWorld.Start(LocPrefabs);
            Vector3 a = new Vector3(300f, 0f, 300f), b = new Vector3(-300f, 0f, 300f);
            ZoneSystem.instance.PlaceLocation(Location("Ruin1"), a, Quaternion.identity, 12);
            ZoneSystem.instance.PlaceLocation(Location("Ruin1"), b, Quaternion.identity, 11);
            Loot(a, true); Loot(b, true);
            ZDO oldChest = At(a + ChestAt, "TreasureChest_ruin"), oldWall = At(a + WallAt, "wood_wall");
            // A player-owned wall at the same spot as the location's wall must survive the reset.
            ZDO built = Build("wood_wall", a + WallAt, 7, 1)[0];
            LocScan(admin, "");

            // Mode 0 resets the single location in zone 5,5; the name field is left empty.
            TestWorld.Send(admin, "AP_SrvLocrReset", Pkg(1, 0, 5, 5, "", 0));
            Assert.Contains("Locations reset: 1.", TestWorld.Shown(admin));
            Assert.False(Alive(oldChest) || Alive(oldWall));
            Assert.True(Alive(built));
            // Two walls now stand at that spot: the owned one and the freshly spawned location
            // wall.
            Assert.Equal(2, ZDOMan.instance.m_objectsByID.Values.Count(z => z.GetPrefab() == "wood_wall".GetStableHashCode() && Wave9.MapDist(z.GetPosition(), a + WallAt) < 0.1f));
            ZDO chest = At(a + ChestAt, "TreasureChest_ruin");
            // The new chest has not been filled yet, so it has no added-defaults flag and no
            // stored inventory.
            Assert.False(chest.GetBool("addedDefaultItems", false));
            Assert.Null(InvCodec.ReadBlob(chest));
            Assert.False(Stamps().ContainsKey("5,5"));

            admin.m_outbox.Clear();
            // Mode 2 selects by location name ("ruin1") and resets the other looted Ruin1, which
            // leaves no stamps.
            TestWorld.Send(admin, "AP_SrvLocrReset", Pkg(1, 2, 0, 0, "ruin1", 0));
            Assert.Contains("Locations reset: 1.", TestWorld.Shown(admin));
            Assert.Empty(Stamps());
        }

        [Fact]
        public void LocationResetRefusedWhileAChestHoldsItems()
        {
            ZNetPeer admin = TestWorld.Start(LocPrefabs);
            Vector3 a = new Vector3(300f, 0f, 300f);
            ZoneSystem.instance.PlaceLocation(Location("Ruin1"), a, Quaternion.identity, 12);
            // Opening without taking anything leaves the Coins in the chest, which blocks the
            // reset.
            Loot(a, false);
            ZDO chest = At(a + ChestAt, "TreasureChest_ruin"), wall = At(a + WallAt, "wood_wall");

            TestWorld.Send(admin, "AP_SrvLocrReset", Pkg(1, 0, 5, 5, "", 0));
            Assert.Contains(TestWorld.Shown(admin), t => t.Contains("1 refused (Ruin1 at zone 5,5: 1 chest(s) still hold items"));
            Assert.True(Alive(chest) && Alive(wall));
            // A refused reset must not spawn a second chest.
            Assert.Single(ZDOMan.instance.m_objectsByID.Values, z => z.GetPrefab() == "TreasureChest_ruin".GetStableHashCode());

            // a spawn that throws leaves the old location standing
            Loot(a, true);
            Harmony h = new Harmony("tests.spawnthrows");
            h.Patch(AccessTools.Method(typeof(ZoneSystem), "SpawnLocation"), new HarmonyMethod(typeof(BasesTests), nameof(SpawnThrows)));
            admin.m_outbox.Clear();
            try { TestWorld.Send(admin, "AP_SrvLocrReset", Pkg(1, 0, 5, 5, "", 0)); }
            finally { h.UnpatchAll("tests.spawnthrows"); }
            Assert.Contains(TestWorld.Shown(admin), t => t.Contains("1 failed"));
            Assert.True(Alive(chest) && Alive(wall));

            // a type reset touches only zones a scan saw looted
            admin.m_outbox.Clear();
            // No scan has run since the chest was emptied, so zone 5,5 carries no stamp and a name
            // reset finds nothing.
            TestWorld.Send(admin, "AP_SrvLocrReset", Pkg(1, 2, 0, 0, "Ruin1", 0));
            Assert.Contains(TestWorld.Shown(admin), t => t.StartsWith("No matching location"));
        }
    }
}
