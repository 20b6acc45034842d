/*
 * Checks the undo journal. Clients report actions with AP_SrvJournal, AP_SrvUndoList returns the
 * rows newest first, and AP_SrvUndoDo reverses them by row id, by actor or the latest one, under
 * role checks. Pkg writes mixed arguments, Record and Move build the data that a piece removal or
 * move carries, and Rows decodes a list reply. The last test runs as a client and checks that
 * take-back removes only stamped stacks and that only effects the admin added are removed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace AdminPanelCompanion.Tests
{
    public class UndoTests
    {
        /// <summary>
        /// Writes each argument by its runtime type; values of any other type, such as bool, are
        /// skipped without writing anything.
        /// </summary>
        internal static ZPackage Pkg(params object[] args)
        {
            ZPackage p = new ZPackage();
            foreach (object a in args)
            {
                if (a is int i) p.Write(i);
                else if (a is long l) p.Write(l);
                else if (a is float f) p.Write(f);
                else if (a is string s) p.Write(s);
                else if (a is Vector3 v) p.Write(v);
            }
            return p;
        }

        private static void Journal(ZNetPeer from, string kind, string data)
        {
            // Request layout: version 1, the kind, the kind's data, and a description made from
            // the kind.
            GameHost.Deliver(from.m_uid, "AP_SrvJournal", Pkg(1, kind, data, kind + " row"));
        }

        // A removed piece as journalled: short version, an int, the ZDO as saved.
        private static string Record(ZDO z)
        {
            ZPackage p = new ZPackage();
            p.Write((short)42); p.Write(1); z.Save(p);
            return Convert.ToBase64String(p.GetArray());
        }

        private static string Move(ZDO z, Vector3 was)
        {
            // Move data: the ZDO's id as "user:id", the earlier position, and the identity
            // rotation "0;0;0;1".
            return z.m_uid.UserID + ":" + z.m_uid.ID + "|" + Wave9.Vec(was) + "|0;0;0;1";
        }

        private sealed class Row { public int Id; public string Kind; public bool Undone, Reversible; }

        private static List<Row> List(ZNetPeer admin)
        {
            admin.m_outbox.Clear();
            // List request: version 1, an empty string and 0.
            TestWorld.Send(admin, "AP_SrvUndoList", Pkg(1, "", 0));
            return Rows(TestWorld.Reply(admin, "AP_UndoData"));
        }

        private static List<Row> Rows(ZPackage p)
        {
            // Each row holds id, a long, two strings, the kind, two more strings, then the undone
            // and reversible flags.
            Assert.Equal(1, p.ReadInt());
            List<Row> rows = new List<Row>();
            for (int n = p.ReadInt(); n > 0; n--)
            {
                Row r = new Row { Id = p.ReadInt() };
                p.ReadLong(); p.ReadString(); p.ReadString();
                r.Kind = p.ReadString();
                p.ReadString(); p.ReadString();
                r.Undone = p.ReadBool(); r.Reversible = p.ReadBool();
                rows.Add(r);
            }
            return rows;
        }

        /// <summary>
        /// As used below, mode 0 takes one row id, mode 1 takes every row by the given actor id,
        /// and mode 2 takes the latest row that can still be reversed.
        /// </summary>
        private static void Undo(ZNetPeer by, int mode, int id, string who = "")
        {
            by.m_outbox.Clear();
            TestWorld.Send(by, "AP_SrvUndoDo", Pkg(1, mode, id, who, 60));
        }

        [Fact]
        public void JournalKeepsRowsFoldsDragsAndLimitsRate()
        {
            ZNetPeer admin = WdiffTests.Start();
            ZDO gone = TestWorld.Spawn("piece_wall", new Vector3(3f, 0f, 3f));
            ZDO dragged = TestWorld.Spawn("piece_wall", new Vector3(6f, 0f, 3f));
            ZDO troll = TestWorld.Spawn("Troll", new Vector3(9f, 0f, 3f));
            Journal(admin, "selftp", "1;2;3");
            Journal(admin, "piece_rm", Record(gone));
            Journal(admin, "piece_rm", Record(troll));
            Journal(admin, "piece_mv", Move(troll, new Vector3(9f, 0f, 4f)));
            Journal(admin, "piece_mv", Move(dragged, new Vector3(100f, 0f, 3f)));
            Journal(admin, "piece_mv", Move(dragged, new Vector3(6f, 0f, 1f)));
            Journal(admin, "piece_mv", Move(dragged, new Vector3(6f, 0f, 2f)));
            Journal(admin, "teleport", "1;2;3");
            List<Row> rows = List(admin);
            // Of eight reports only three rows remain, newest first. The troll's removal and move
            // and the "teleport" kind are not kept, and the three drags of one piece fold into a
            // single piece_mv row.
            Assert.Equal(new[] { "piece_mv", "piece_rm", "selftp" }, rows.ConvertAll(r => r.Kind).ToArray());
            Assert.True(rows.TrueForAll(r => r.Reversible));

            Journal(admin, "selftp", "1;2;3");
            Journal(admin, "piece_mv", Move(dragged, new Vector3(6f, 0f, 2f)));
            for (int i = 0; i < 30; i++) Journal(admin, "selftp", "4;5;6");
            rows = List(admin);
            // The list is expected to stop at 30 rows with a piece_mv fifth from the oldest end,
            // so only part of the burst of thirty selftp reports shows up.
            Assert.Equal(30, rows.Count);
            Assert.Equal("piece_mv", rows[rows.Count - 5].Kind);
        }

        [Fact]
        public void UndoReversesEachKindByMode()
        {
            ZNetPeer admin = WdiffTests.Start();
            ZNetPeer bob = GameHost.AddPeer(1002L, "Steam_2", "Bob", Vector3.zero);
            GameHost.Deliver(bob.m_uid, "AP_SrvHello");
            ZPackage def = Pkg(1, 0);
            // Defines a custom effect named "Haste"; applying it to Bob and summoning a Troll add
            // journal rows of their own, "effect" and "spawn".
            new Wave9Sef.Def { Name = "Haste" }.Write(def);
            TestWorld.Send(admin, "AP_SrvSefSet", def);
            string id = new List<string>(FeatureStore.Table("w9_sef").Keys)[0];
            TestWorld.Send(admin, "AP_SrvSefApply", Pkg(1, id, bob.m_uid));
            TestWorld.Send(admin, "AP_SrvEncSummon", Pkg(1, "Troll", new Vector3(20f, 0f, 20f), 0, 1f, 0f, 1f, 0, 1f));
            ZDO boss = Assert.Single(Wave9.ZdosInRadius(new Vector3(20f, 0f, 20f), 1f, new List<ZDO>()));
            Journal(admin, "selftp", "1;2;3");
            ZDO wall = TestWorld.Spawn("piece_wall", new Vector3(3f, 0f, 3f));
            // The removed wall carries a creator value, so the restore can be checked to keep the
            // saved ZDO data.
            wall.Set("creator", 5001L);
            Journal(admin, "piece_rm", Record(wall));
            Wave9.DestroyZdo(wall);
            ZDO moved = TestWorld.Spawn("piece_wall", new Vector3(6f, 0f, 8f));
            Journal(admin, "piece_mv", Move(moved, new Vector3(6f, 0f, 3f)));
            List<Row> rows = List(admin);
            Assert.Equal(new[] { "piece_mv", "piece_rm", "selftp", "spawn", "effect" }, rows.ConvertAll(r => r.Kind).ToArray());

            Undo(admin, 2, 0);
            // Mode 2 undoes only the newest row, the move: the piece goes back to its journalled
            // position and the admin's client gets AP_UndoPieceLocal.
            Assert.Equal(new Vector3(6f, 0f, 3f), moved.GetPosition());
            Assert.NotNull(TestWorld.Last(admin, "AP_UndoPieceLocal"));
            Assert.Contains("Undo: 1 action(s) reversed.", TestWorld.Shown(admin));

            Undo(admin, 0, rows[1].Id);
            ZDO back = Assert.Single(Wave9.ZdosInRadius(new Vector3(3f, 0f, 3f), 0.5f, new List<ZDO>()));
            // Undoing the removal by id spawns the wall again at (3, 0, 3) with its creator 5001
            // intact.
            Assert.Equal(5001L, back.GetLong("creator"));

            bob.m_outbox.Clear();
            Undo(admin, 1, 0, TestWorld.AdminId);
            Assert.Contains("Undo: 3 action(s) reversed.", TestWorld.Shown(admin));
            // Undoing everything by the admin reverses the three rows left: the self-teleport
            // sends the admin back to (1, 2, 3), the summoned troll is destroyed, and Bob is told
            // to remove the effect, whose hash is taken from "APForge_" plus the effect id.
            Assert.Equal(new Vector3(1f, 2f, 3f), TestWorld.Last(admin, "RPC_TeleportPlayer").ReadVector3());
            Assert.Null(ZDOMan.instance.GetZDO(boss.m_uid));
            Assert.Equal(("APForge_" + id).GetStableHashCode(), TestWorld.Last(bob, "AP_W9RemoveSE").ReadInt());
            Assert.True(Rows(TestWorld.Reply(admin, "AP_UndoData")).TrueForAll(r => r.Undone && !r.Reversible));

            Undo(admin, 2, 0);
            // Once every row is undone, mode 2 finds nothing left.
            Assert.Contains("Nothing to undo.", TestWorld.Shown(admin));
        }

        [Fact]
        public void UndoOfOthersNeedsTheGrant()
        {
            ZNetPeer admin = WdiffTests.Start();
            ZNetPeer[] p = new ZNetPeer[4];
            for (int i = 0; i < 4; i++) p[i] = GameHost.AddPeer(1002 + i, "Steam_" + i, "P" + i, Vector3.zero, 5002 + i);
            ZNetPeer admin2 = p[0], builder = p[1], mod = p[2], nobody = p[3];
            ZNet.instance.m_adminList.Add("Steam_0");
            FeatureStore.Table("roles")["Steam_1"] = "builder";
            FeatureStore.Table("roles")["Steam_2"] = "moderator";
            Journal(admin, "selftp", "1;2;3");
            Journal(admin, "piece_rm", Record(TestWorld.Spawn("piece_wall", new Vector3(3f, 0f, 3f))));
            Journal(builder, "selftp", "7;8;9");
            List<Row> rows = List(admin);

            // Newest first: row 0 is the builder's selftp, row 1 the admin's piece removal and row
            // 2 the admin's selftp. Another admin may not undo someone else's teleport.
            Undo(admin2, 0, rows[2].Id);
            Assert.Contains("only Admin can undo their own teleport", TestWorld.Shown(admin2)[0]);
            Undo(builder, 0, rows[1].Id);
            Assert.Contains("made by Admin (your role cannot undo other admins' actions)", TestWorld.Shown(builder)[0]);
            Undo(mod, 0, rows[1].Id);
            // Restoring a removed piece needs AP_SrvSpawn, and undoing a self-teleport needs
            // AP_SrvTeleport, even for the actor's own row.
            Assert.Contains("your role does not allow AP_SrvSpawn", TestWorld.Shown(mod)[0]);
            Undo(builder, 0, rows[0].Id);
            Assert.Contains("your role does not allow AP_SrvTeleport", TestWorld.Shown(builder)[0]);
            Undo(nobody, 2, 0);
            Assert.Empty(nobody.m_outbox);
            // A peer with no role is refused without any reply, and the refusal is audited.
            Assert.Contains(FeatureStore.Tail("audit", 5), l => l.Contains("Steam_3|P3|Refused|AP_SrvUndoDo"));
            Assert.True(List(admin).TrueForAll(r => !r.Undone));
        }

        [Fact]
        public void ClientTakesBackOnlyStampedStacksAndAdminAddedEffects()
        {
            // Runs as a client with uid 50, and a server peer sends the take-back and effect RPCs.
            TestWorld.Start(server: false, uid: 50L);
            ZNetPeer server = ZNet.instance.AddServerPeer(1L, "server");
            Player me = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player")).GetComponent<Player>();
            Player.m_localPlayer = me;
            GameObject wood = new GameObject("Wood"), stone = new GameObject("Stone");
            Inventory inv = me.GetInventory();
            void Give(GameObject prefab, int n, string stamp)
            {
                ItemDrop.ItemData it = new ItemDrop.ItemData { m_dropPrefab = prefab, m_stack = n };
                it.m_shared.m_maxStackSize = 50;
                // The provenance stamp is "1|<stamp>|Admin"; a stack without a stamp is never
                // taken back.
                if (stamp != null) it.m_customData["ap_prov"] = "1|" + stamp + "|Admin";
                inv.AddItem(it);
            }
            Give(wood, 3, "17.1"); Give(wood, 4, "17.2"); Give(wood, 5, "170.1"); Give(wood, 6, null); Give(stone, 2, "17.3");

            // Asks for 5 Wood from stamp "17": the 3-stack stamped 17.1 is taken whole and 2 come
            // from 17.2, while 170.1, the unstamped stack and Stone stay untouched.
            GameHost.Deliver(server.m_uid, "AP_W9TakeBack", Pkg(1, "Wood", "17", 5));
            ZPackage rep = TestWorld.Reply(server, "AP_SrvTakenBack");
            Assert.Equal("1 17 Wood 5 5", $"{rep.ReadInt()} {rep.ReadString()} {rep.ReadString()} {rep.ReadInt()} {rep.ReadInt()}");
            Assert.Equal(new[] { 2, 5, 6 }, inv.GetAllItems().FindAll(i => i.m_dropPrefab == wood).ConvertAll(i => i.m_stack).ToArray());
            Assert.Equal(2, inv.CountItems("Stone"));

            ObjectDB db = GameHost.Root.AddComponent<ObjectDB>();
            StatusEffect rested = ScriptableObject.CreateInstance<StatusEffect>();
            rested.name = "Rested";
            db.m_StatusEffects.Add(rested);
            int restedHash = rested.NameHash(), forged = "APForge_ab12".GetStableHashCode();
            // The player already has Rested before the server applies it, so the later removal
            // leaves it in place.
            me.GetSEMan().AddStatusEffect(restedHash);
            GameHost.Deliver(server.m_uid, "AP_ApplySE", restedHash);
            ZPackage sef = Pkg(1);
            new Wave9Sef.Def { Id = "ab12", Name = "Haste" }.Write(sef);
            GameHost.Deliver(server.m_uid, "AP_SefApply", sef);
            // The custom effect is applied under the hash of "APForge_" plus its id, and it is the
            // effect that AP_W9RemoveSE takes away.
            Assert.True(me.GetSEMan().HaveStatusEffect(forged));
            GameHost.Deliver(server.m_uid, "AP_W9RemoveSE", restedHash);
            GameHost.Deliver(server.m_uid, "AP_W9RemoveSE", forged);
            Assert.True(me.GetSEMan().HaveStatusEffect(restedHash));
            Assert.False(me.GetSEMan().HaveStatusEffect(forged));
        }
    }
}
