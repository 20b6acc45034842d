/*
 * Exercises the backup comparison end to end as an admin peer on a fake world with wall, chest,
 * cart and troll prefabs. Backup sets are written straight to disk, a comparison request is
 * delivered, and the report arrives asynchronously, so Compare polls the admin outbox while
 * stepping frames. Head consumes the report header in wire order, and the tests read the per-zone
 * rows that follow it. Restore requests refer to a comparison by its run id and act on the live
 * world. The tests then check the objects, container blobs and messages shown to the admin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

namespace AdminPanelCompanion.Tests
{
    public class WdiffTests
    {
        /// <summary>
        /// LiveDiffReportsAddedRemovedChangedPerZone expects exactly one zone row, so these pieces
        /// sit a few metres apart on one line.
        /// </summary>
        private static readonly Vector3 WallA = new Vector3(5f, 0f, 5f), WallB = new Vector3(8f, 0f, 5f),
            ChestAt = new Vector3(12f, 0f, 5f), NewWall = new Vector3(15f, 0f, 5f), NewChest = new Vector3(18f, 0f, 5f);

        internal static ZNetPeer Start()
        {
            return TestWorld.Start(() =>
            {
                TestWorld.Prefab("piece_wall", typeof(Piece));
                TestWorld.Prefab("piece_chest", typeof(Piece), typeof(Container));
                TestWorld.Prefab("Cart", typeof(Vagon));
                TestWorld.Prefab("Troll", typeof(Character));
            });
        }

        private static ZDO Built(string prefab, Vector3 pos)
        {
            // Every piece built here carries creator 5001; a recreated wall must keep this value.
            // The spawn at x=30 in BackupThenChange gets no creator.
            ZDO z = TestWorld.Spawn(prefab, pos); z.Set("creator", 5001L); return z;
        }

        private static byte[] Items(string prefab, int stack)
        {
            // Wraps a single inventory record as a blob, so tests can compare contents as byte
            // arrays with Assert.Equal.
            return InvCodec.Serialize(new List<InvCodec.Rec> { new InvCodec.Rec { Prefab = prefab, Stack = stack } }, 110);
        }

        // A backup set in the README's layout: marker, index of generation `gen`, one chunk file.
        internal static string MakeSet(string name, int gen, IEnumerable<ZDO> zdos)
        {
            // Layout written: a marker file holding the set name, a chunk file c{gen}.bin, and an
            // index _main.{gen}.chunks naming it. For gen 3 that is c3.bin and _main.3.chunks
            // containing "chunks 1" and "c3.bin".
            string dir = Path.Combine(Wave2Backup.CurrentSetParent(), name);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "apbackup.txt"), name);
            List<ZDO> list = new List<ZDO>(zdos);
            ZPackage pkg = new ZPackage();
            // Chunk body: a short header, the object count, then each ZDO's own Save output in
            // list order.
            pkg.Write((short)42);
            pkg.Write(list.Count);
            foreach (ZDO z in list) z.Save(pkg);
            File.WriteAllBytes(Path.Combine(dir, "c" + gen + ".bin"), pkg.GetArray());
            File.WriteAllText(Path.Combine(dir, "_main." + gen + ".chunks"), "chunks 1\nc" + gen + ".bin\n");
            return dir;
        }

        private static void Run(ZNetPeer admin, string a, string b)
        {
            // Only sends the request and does not wait; callers read the outbox afterwards.
            GameHost.Deliver(admin.m_uid, "AP_SrvWdiffRun", UndoTests.Pkg(1, a, b, Vector3.zero, 0f));
        }

        // The comparison runs on worker threads: frames until its report arrives.
        private static ZPackage Compare(ZNetPeer admin, string a, string b)
        {
            // Without this, an AP_WdiffData reply left over from an earlier comparison would be
            // returned at once.
            admin.m_outbox.Clear();
            Run(admin, a, b);
            // Up to 300 rounds of 0.1 s game time plus 10 ms real sleep for the worker threads;
            // returns null if no report arrives.
            for (int i = 0; i < 300 && TestWorld.Reply(admin, "AP_WdiffData") == null; i++)
            {
                GameHost.Frame(0.1f);
                Thread.Sleep(10);
            }
            return TestWorld.Reply(admin, "AP_WdiffData");
        }

        // The report's head: the run id, and "A B added removed changed error".
        private static int Head(ZPackage p, out string head)
        {
            // The leading int is skipped; the second is the run id, which is 0 when the comparison
            // failed (see the missing-chunk case).
            p.ReadInt();
            int run = p.ReadInt();
            head = p.ReadString() + " " + p.ReadString() + " ";
            // A long between the set names and the counts is read but not checked.
            p.ReadLong();
            head += $"{p.ReadInt()} {p.ReadInt()} {p.ReadInt()} {p.ReadString()}";
            return run;
        }

        private static string Said(ZNetPeer p)
        {
            // Joins every shown message so one Contains or Equal can check a whole sequence.
            return string.Join("\n", TestWorld.Shown(p));
        }

        private static void Restore(ZNetPeer admin, int run, Vector3 at, int kind)
        {
            // Kinds as the tests use them: 1 at a removed piece, 2 at a changed container, 3 at an
            // added piece.
            TestWorld.Send(admin, "AP_SrvWdiffRestore", UndoTests.Pkg(1, run, at, kind));
        }

        // A set taken; then a wall removed, the chest changed, a wall, a full chest and a cart built.
        private static ZDO[] BackupThenChange(out ZDO chest)
        {
            ZDO keep = Built("piece_wall", WallA), gone = Built("piece_wall", WallB);
            // Rotation and health are set only on the piece that will be removed, so a restore can
            // be checked for carrying both back.
            gone.SetRotation(Quaternion.Euler(0f, 90f, 0f));
            gone.Set("health", 400f);
            chest = Built("piece_chest", ChestAt);
            InvCodec.WriteBlob(chest, Items("Wood", 10));
            ZDO wild = TestWorld.Spawn("piece_wall", new Vector3(30f, 0f, 5f));
            // After this snapshot: one wall removed, the chest drops from 10 to 4 Wood, and a
            // wall, a stocked chest and a cart appear. The expected head is still "2 1 1", so the
            // cart is not counted as added.
            MakeSet("20240101-1200", 3, new[] { keep, gone, chest, wild });
            Wave9.DestroyZdo(gone);
            InvCodec.WriteBlob(chest, Items("Wood", 4));
            ZDO added = Built("piece_wall", NewWall);
            ZDO full = Built("piece_chest", NewChest);
            InvCodec.WriteBlob(full, Items("Stone", 3));
            Built("Cart", new Vector3(20f, 0f, 5f));
            // Order matters: indexes 0, 1 and 2 are checked individually after the kind-3 restore.
            return new[] { keep, added, full };
        }

        [Fact]
        public void SetsAreListedNewestFirst()
        {
            ZNetPeer admin = Start();
            // The .tmp set and the directory without a marker file are both left out, so exactly
            // two sets are listed.
            MakeSet("20240101-1200", 1, new ZDO[0]);
            MakeSet("20240301-0900", 1, new ZDO[0]);
            MakeSet("20240201-0900.tmp", 1, new ZDO[0]);
            Directory.CreateDirectory(Path.Combine(Wave2Backup.CurrentSetParent(), "20240401-0000"));
            TestWorld.Send(admin, "AP_SrvWdiffSets");
            ZPackage p = TestWorld.Reply(admin, "AP_WdiffSets");
            Assert.Equal(1, p.ReadInt());
            Assert.Equal(2, p.ReadInt());
            Assert.Equal("20240301-0900", p.ReadString());
            // Two longs per entry follow each name; only the first entry's are checked.
            Assert.True(p.ReadLong() > 0 && p.ReadLong() > 0);
            Assert.Equal("20240101-1200", p.ReadString());
        }

        [Fact]
        public void LiveDiffReportsAddedRemovedChangedPerZone()
        {
            ZNetPeer admin = Start();
            BackupThenChange(out _);
            ZPackage p = Compare(admin, "live", "20240101-1200");
            Assert.True(Head(p, out string head) > 0);
            Assert.Equal("live 20240101-1200 2 1 1 ", head);
            Assert.Equal(1, p.ReadInt());
            // The single zone row: zone position, added/removed/changed counts, a name string,
            // then summary strings.
            Assert.Equal(ZoneSystem.GetZonePos(ZoneSystem.GetZone(WallA)), p.ReadVector3());
            Assert.Equal(new[] { 2, 1, 1 }, new[] { p.ReadInt(), p.ReadInt(), p.ReadInt() });
            Assert.Equal("Admin", p.ReadString());
            Assert.Contains("piece_wall x1", p.ReadString());
            Assert.Equal("piece_wall x1", p.ReadString());
        }

        [Fact]
        public void SetAgainstSetAndRefusals()
        {
            ZNetPeer admin = Start();
            BackupThenChange(out _);
            string dir = MakeSet("20240102-1200", 5, ZDOMan.instance.m_objectsByID.Values);
            // Adds a newer index that declares two chunks but names only c5.bin; the set-to-set
            // counts below must still match.
            File.WriteAllText(Path.Combine(dir, "_main.6.chunks"), "chunks 2\nc5.bin\n");
            int run = Head(Compare(admin, "20240102-1200", "20240101-1200"), out string head);
            Assert.Equal("20240102-1200 20240101-1200 2 1 1 ", head);
            // Side A here is a backup, so the restore is refused.
            Restore(admin, run, WallB, 1);
            Assert.Contains("Restoring needs the live world as side A.", Said(admin));

            admin.m_outbox.Clear();
            Run(admin, "nope", "20240101-1200");
            Run(admin, "live", "nope");
            // None of these three requests yields a report even after 15 s; each refusal is shown,
            // in request order.
            Run(admin, "20240101-1200", "20240101-1200");
            GameHost.Run(15f);
            Assert.Null(TestWorld.Reply(admin, "AP_WdiffData"));
            Assert.Equal("Backup A was not found.\nBackup B was not found (only complete chunked backup sets can be compared).\nPick two different snapshots.", Said(admin));

            File.Delete(Path.Combine(dir, "c5.bin"));
            // A missing chunk file yields run id 0, zero counts and the error text in the header.
            Assert.Equal(0, Head(Compare(admin, "live", "20240102-1200"), out head));
            Assert.Equal("live 20240102-1200 0 0 0 backup B: missing chunk c5.bin", head);
        }

        [Fact]
        public void RestoreRecreatesRefillsAndRemoves()
        {
            ZNetPeer admin = Start();
            ZDO chest;
            ZDO[] now = BackupThenChange(out chest);
            int run = Head(Compare(admin, "live", "20240101-1200"), out _);

            admin.m_outbox.Clear();
            Restore(admin, run, WallB, 1);
            // The recreated wall keeps creator, health and the 90-degree rotation from the backup.
            ZDO wall = Assert.Single(Wave9.ZdosInRadius(WallB, 0.5f, new List<ZDO>()));
            Assert.Equal(5001L, wall.GetLong("creator"));
            Assert.Equal(400f, wall.GetFloat("health"));
            Assert.Equal(90f, wall.GetRotation().eulerAngles.y, 1);
            Assert.Contains("Backup diff: recreated removed pieces - 1 object(s) in zone around 8,5.", Said(admin));
            // A second restore at the same spot must not duplicate the wall.
            Restore(admin, run, WallB, 1);
            Assert.Single(Wave9.ZdosInRadius(WallB, 0.5f, new List<ZDO>()));

            // While the chest is marked in use its contents stay at 4 Wood and the report counts 0
            // objects.
            chest.Set("InUse", 1);
            Restore(admin, run, ChestAt, 2);
            Assert.Equal(Items("Wood", 4), InvCodec.ReadBlob(chest));
            Assert.Contains("restored container contents - 0 object(s)", Said(admin));

            // A fresh comparison issues run2 and invalidates run, so the next restore with run is
            // refused.
            int run2 = Head(Compare(admin, "live", "20240101-1200"), out _);
            Restore(admin, run, ChestAt, 2);
            Assert.Contains("Another comparison has replaced the one you are looking at - compare again.", Said(admin));
            chest.Set("InUse", 0);
            Restore(admin, run2, ChestAt, 2);
            Assert.Equal(Items("Wood", 10), InvCodec.ReadBlob(chest));

            // Kind 3 deletes the added wall but keeps the chest that holds items, and the
            // untouched wall.
            Restore(admin, run2, NewWall, 3);
            Assert.Null(ZDOMan.instance.GetZDO(now[1].m_uid));
            Assert.NotNull(ZDOMan.instance.GetZDO(now[2].m_uid));
            Assert.NotNull(ZDOMan.instance.GetZDO(now[0].m_uid));
            Assert.Contains("1 container(s) holding items kept", Said(admin));

            // Backdates the private static timestamp by 31 minutes to pass the 30-minute age limit
            // without waiting.
            typeof(Wave9Wdiff).GetField("_lastAt", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.UtcNow.AddMinutes(-31));
            Restore(admin, run2, WallB, 1);
            Assert.Contains("That comparison is more than 30 minutes old and the world has moved on - compare again.", Said(admin));
        }
    }
}
