/*
 * Tests the records features: provenance stamps on granted items, the provenance scan, progression
 * records and forged status effects. Each test drives a simulated server or companion-client
 * session through RPC messages and checks the replies, shown texts, outboxes and feature-store
 * tables. Server starts a server world. Client starts a client world connected to server peer 1.
 * Relay replays messages taken from one session's outbox into the current session. Outboxes are
 * copied into lists before the next TestWorld.Start, because each world then sees the other's
 * traffic only through Relay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdminPanelCompanion;
using UnityEngine;
using Xunit;
using Def = AdminPanelCompanion.Wave9Sef.Def;
using ItemType = ItemDrop.SharedData.ItemType;

namespace AdminPanelCompanion.Tests
{
    public class RecordsTests
    {
        /// <summary>
        /// Extra peer uids. Client(Bob) also uses Bob as a client session's own uid, so its reports
        /// reach the server as Bob's.
        /// </summary>
        private const long Bob = 1002L, Carl = 1003L;

        /// <summary>
        /// Wood stacks to 50, so a 70 grant splits into two stacks. SwordIron stacks to 1, so each
        /// sword give adds one item. SwordSilver gets a recipe using Silver. gd_king's defeat key
        /// is defeated_gdking, which the progression test sets by RPC.
        /// </summary>
        private static void World()
        {
            ObjectDB db = GameHost.Root.AddComponent<ObjectDB>();
            Item(db, "Wood", 50, ItemType.Material);
            Item(db, "SwordIron", 1, ItemType.OneHandedWeapon);
            ItemDrop silver = Item(db, "Silver", 50, ItemType.Material);
            Recipe r = ScriptableObject.CreateInstance<Recipe>();
            r.m_item = Item(db, "SwordSilver", 1, ItemType.OneHandedWeapon);
            r.m_resources = new[] { new Piece.Requirement { m_resItem = silver } };
            db.m_recipes.Add(r);
            TestWorld.Prefab("piece_chest_wood", typeof(Container));
            TestWorld.Prefab("gd_king", typeof(Character)).GetComponent<Character>().m_defeatSetGlobalKey = "defeated_gdking";
        }

        /// <summary>
        /// The shared name equals the prefab name, so ledger lines and reports show the prefab
        /// name.
        /// </summary>
        private static ItemDrop Item(ObjectDB db, string name, int max, ItemType type)
        {
            ItemDrop d = TestWorld.Prefab(name, typeof(ItemDrop)).GetComponent<ItemDrop>();
            d.m_itemData.m_shared = new ItemDrop.SharedData { m_name = name, m_maxStackSize = max, m_itemType = type };
            db.AddItem(d.gameObject);
            return d;
        }

        /// <summary>
        /// AP_SrvHello from the admin registers the admin's session as a companion client. A peer
        /// that never sends it is refused forged effects (see the Bob case in the listen-host
        /// test).
        /// </summary>
        private static ZNetPeer Server(bool dedicated = true)
        {
            ZNetPeer admin = TestWorld.Start(World, dedicated);
            GameHost.Deliver(admin.m_uid, "AP_SrvHello");
            return admin;
        }

        // A companion client's session (uid), connected to server 1, with its own player.
        private static Player Client(long uid)
        {
            // The client world sees the server as peer 1, which is why Relay is called with from =
            // 1 on the client side.
            TestWorld.Start(World, server: false, uid: uid);
            ZNet.instance.AddServerPeer(1L, "server");
            return LocalPlayer();
        }

        private static Player LocalPlayer()
        {
            // Setting m_localPlayer makes this player the one whose inventory receives relayed
            // gives and whose SEMan receives forged effects.
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity);
            go.transform.SetParent(GameHost.Root.transform);
            return Player.m_localPlayer = go.GetComponent<Player>();
        }

        // What one session sent, as it arrives in this session from that peer.
        private static void Relay(IEnumerable<ZNetPeer.RoutedMessage> sent, long from)
        {
            // The source is copied first so it is not enumerated while the handlers add messages.
            // Each message's bytes are handled as if they arrived over the RPC of peer `from`.
            foreach (ZNetPeer.RoutedMessage m in sent.ToList())
                ZRoutedRpc.instance.RPC_RoutedRPC(ZNet.instance.GetPeer(from).m_rpc, new ZPackage(m.Bytes));
        }

        private static ZPackage Pkg(params object[] args)
        {
            // Arguments are serialized in order into one package, matching the field order the
            // server handlers read.
            ZPackage p = new ZPackage();
            RpcParams.Serialize(p, args);
            return p;
        }

        // A trigger rule with these actions, run by the admin's "test" button.
        private static void Grant(ZNetPeer admin, params string[] actions)
        {
            // Fixed rule fields, ending with the action count. The actions are appended after it,
            // so the count must equal actions.Length.
            List<object> rule = new List<object> { 1, 0, "", "kit", true, 4, "kit", 0, false, 0, actions.Length };
            rule.AddRange(actions);
            TestWorld.Send(admin, "AP_SrvTrigSet", Pkg(rule.ToArray()));
            // The reply lists the saved rules. After two leading ints comes the new rule's id,
            // which the test request needs.
            ZPackage list = TestWorld.Reply(admin, "AP_TrigData");
            list.ReadInt(); list.ReadInt();
            TestWorld.Send(admin, "AP_SrvTrigTest", list.ReadString());
        }

        private static string Stamp(ZNetPeer peer, string prefab)
        {
            // Each AP_ProvStamp package reads as int, prefab, int, stamp. Only the stamp of the
            // first message for the wanted prefab is returned, and First throws if no such stamp
            // was sent.
            return peer.m_outbox.Where(m => m.Method == "AP_ProvStamp").Select(m => m.GetPackageParameter())
                .Select(p => { p.ReadInt(); string f = p.ReadString(); p.ReadInt(); return f == prefab ? p.ReadString() : null; })
                .First(t => t != null);
        }

        private static string Mark(ItemDrop.ItemData d)
        {
            string v;
            // Null means the stack arrived without a provenance mark.
            return d.m_customData.TryGetValue(Wave9Prov.CustomKey, out v) ? v : null;
        }

        private static ItemDrop.ItemData Stack(string prefab, int n, string mark)
        {
            // The stack is cloned from the prefab, so stacks planted in chests, on the ground or
            // in inventories don't share item data with the prefab.
            ItemDrop.ItemData d = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            d.m_stack = n;
            d.m_customData[Wave9Prov.CustomKey] = mark;
            return d;
        }

        [Fact]
        public void ProvenanceStamp_TriggerGiveIsLedgeredAndStampsTheArrivingStacks()
        {
            ZNetPeer admin = Server();
            // Granting 70 Wood writes a ledger line and sends a stamp plus the give to the admin's
            // session.
            Grant(admin, "give~Wood:70");
            string stamp = Stamp(admin, "Wood");
            // Of the last ten w9_prov lines, exactly one starts with this stamp's serial. Fields 3
            // to 6 are player id, name, prefab and count, and the source comes last.
            string line = FeatureStore.Tail("w9_prov", 10).Single(l => l.StartsWith(Wave9Prov.SerialOf(stamp) + "|"));
            Assert.Equal(new[] { "Steam_76561198000000001", "Admin", "Wood", "70" }, line.Split('|').Skip(3).Take(4));
            Assert.EndsWith("|trigger", line);
            List<ZNetPeer.RoutedMessage> sent = admin.m_outbox.ToList();
            // The stamp must go out before the give, or the client would have no mark waiting when
            // the stacks arrive.
            Assert.True(sent.FindIndex(m => m.Method == "AP_ProvStamp") < sent.FindIndex(m => m.Method == "AP_GiveItem"));
            Player p = Client(TestWorld.AdminUid);
            Relay(sent, 1L);
            List<ItemDrop.ItemData> items = p.GetInventory().GetAllItems();
            // 70 Wood with a max stack of 50 arrives as 50 + 20. Each stack gets the stamp with
            // its own index, 1 and 2.
            Assert.Equal(new[] { 50, 20 }, items.Select(i => i.m_stack));
            Assert.Equal(new[] { Wave9Prov.WithIndex(stamp, 1), Wave9Prov.WithIndex(stamp, 2) }, items.Select(Mark));
            // the mark is used up: a later give of the same prefab arrives unstamped
            Relay(sent.Where(m => m.Method == "AP_GiveItem"), 1L);
            // The items list reflects the inventory live. A second 70 adds two more stacks, and
            // the last one carries no mark.
            Assert.Equal(4, items.Count);
            Assert.Null(Mark(items.Last()));
        }

        [Fact]
        public void ProvenanceStamp_OnlyFreshMarksFromTheServerStamp()
        {
            ZNetPeer admin = Server();
            // SwordIron stacks to 1, so each give below adds exactly one item in order.
            Grant(admin, "give~SwordIron:1");
            var stamp = admin.m_outbox.Where(m => m.Method == "AP_ProvStamp").ToList();
            var give = admin.m_outbox.Where(m => m.Method == "AP_GiveItem").ToList();
            Player p = Client(TestWorld.AdminUid);
            ZNet.instance.AddPeer(Carl, "Steam_3", "Carl", Vector3.zero);
            // A stamp coming from a non-server peer (Carl) is ignored. The first give therefore
            // arrives unmarked.
            GameHost.Deliver(Carl, "AP_ProvStamp", stamp[0].GetPackageParameter());
            Relay(give, 1L);
            Relay(stamp, 1L);
            // An 11 s wait makes the server's stamp stale, so the give after it is also unmarked.
            GameHost.Run(11f);
            Relay(give, 1L);
            // A fresh stamp followed directly by a give marks the third sword with index 1. The
            // expected list is therefore null, null, marked.
            Relay(stamp.Concat(give), 1L);
            Assert.Equal(new[] { null, null, Wave9Prov.WithIndex(Stamp(admin, "SwordIron"), 1) }, p.GetInventory().GetAllItems().Select(Mark));
        }

        [Fact]
        public void ProvenanceScan_ReportsCopiesOverGrantsUnrecordedAndUnknown()
        {
            Server();
            GameHost.AddPeer(Bob, "Steam_2", "Bob", Vector3.zero);
            // A grant is ledgered for Bob before the world is started again below.
            Wave9Prov.BeforeGrant(0L, Bob, "Wood", 1, "another world");
            ZNetPeer admin = Server();
            ZNetPeer bob = GameHost.AddPeer(Bob, "Steam_2", "Bob", new Vector3(30f, 0f, 0f));
            GameHost.AddPeer(Carl, "Steam_3", "Carl", new Vector3(40f, 0f, 0f));
            GameHost.Deliver(Bob, "AP_SrvHello");
            // The scan must see a granted Wood serial with indexes 1 and 2 and a SwordIron serial
            // with index 1.
            Grant(admin, "give~Wood:70", "give~SwordIron:1");
            string wood = Stamp(admin, "Wood"), sword = Stamp(admin, "SwordIron");
            ZDO box = TestWorld.Spawn("piece_chest_wood", new Vector3(100f, 0f, 100f));
            Inventory chest = ZNetScene.instance.FindInstance(box).GetComponent<Container>().GetInventory();
            // The chest holds a second copy of the sword's index 1, which the admin's inventory
            // also receives through the relayed give.
            chest.AddItem(Stack("SwordIron", 1, Wave9Prov.WithIndex(sword, 1)));
            // A Wood stack whose mark has a serial the ledger never granted.
            chest.AddItem(Stack("Wood", 3, "1|0123456789ab.1|queue|1"));
            // 20 Wood lying on the ground carries the Wood serial's index 2.
            ItemDrop.DropItem(Stack("Wood", 20, Wave9Prov.WithIndex(wood, 2)), 20, new Vector3(200f, 0f, 0f), Quaternion.identity);

            GameHost.Deliver(admin.m_uid, "AP_SrvProvScan");
            GameHost.Run(1f);
            // The server doesn't answer within 1 s, because it is still waiting for both companion
            // clients to report their inventories.
            Assert.Null(TestWorld.Reply(admin, "AP_ProvData"));
            List<ZNetPeer.RoutedMessage> toAdmin = admin.m_outbox.ToList(), toBob = bob.m_outbox.ToList();

            Client(TestWorld.AdminUid);
            Relay(toAdmin, 1L);
            List<ZNetPeer.RoutedMessage> fromAdmin = ZNet.instance.GetServerPeer().m_outbox.ToList();
            Player p = Client(Bob);
            // Bob's client holds 5 Wood with index 1. With the admin's 50 + 20 and the 20 on the
            // ground, that gives 95 units of a serial whose grant made 70.
            p.GetInventory().AddItem(Stack("Wood", 5, Wave9Prov.WithIndex(wood, 1)));
            Relay(toBob, 1L);
            List<ZNetPeer.RoutedMessage> fromBob = ZNet.instance.GetServerPeer().m_outbox.ToList();

            // back on the server, which still waits for both clients' reports
            admin = TestWorld.Start(World);
            GameHost.AddPeer(Bob, "Steam_2", "Bob", new Vector3(30f, 0f, 0f));
            Relay(fromAdmin.Where(m => m.Method == "AP_ProvInvData"), admin.m_uid);
            Relay(fromBob.Where(m => m.Method == "AP_ProvInvData"), Bob);
            GameHost.Run(1f);
            ZPackage r = TestWorld.Reply(admin, "AP_ProvData");
            r.ReadInt();
            r.ReadLong();
            // Summary counters come before the findings; five findings follow.
            Assert.Equal(new[] { 7, 2, 2, 1, 5, 5 }, Enumerable.Range(0, 6).Select(i => r.ReadInt()));
            var found = new List<string>();
            for (int i = 0; i < 5; i++)
            {
                byte kind = r.ReadByte();
                string s = r.ReadString(), prefab = r.ReadString(), where = r.ReadString();
                r.ReadVector3();
                string grant = r.ReadString();
                // Each finding becomes one comparable string of kind, prefab, serial, location and
                // grant text. The grant text loses its last 21 characters, and an empty grant
                // stays empty.
                found.Add(kind + " " + prefab + " " + s + " " + where + " " + (grant.Length > 0 ? grant.Substring(0, grant.Length - 21) : ""));
            }
            string w = Wave9Prov.SerialOf(wood), sw = Wave9Prov.SerialOf(sword);
            // Ordinal sorting makes the comparison independent of the order the server reports
            // findings in.
            Assert.Equal(new[] {
                "1 SwordIron " + sw + ".1 Admin (inventory, reported by their client) trigger by offline queue to Admin x1",
                "1 SwordIron " + sw + ".1 piece_chest_wood @ 100,100 trigger by offline queue to Admin x1",
                "2 Wood " + w + ".2 95 units carry this serial; the grant made 70 trigger by offline queue to Admin x70",
                "3 Wood " + w + ".1 Bob (inventory, reported by their client) trigger by offline queue to Admin x70",
                "4 Wood 0123456789ab.1 piece_chest_wood @ 100,100 " }, found.OrderBy(f => f, StringComparer.Ordinal));
            Assert.Equal(2, r.ReadInt());
        }

        [Fact]
        public void ProvenanceScan_WaitsForSilentClientsThenAnswersAlone()
        {
            ZNetPeer admin = Server();
            // With no other client to wait for, this first scan answers at once.
            TestWorld.Send(admin, "AP_SrvProvScan");
            ZPackage r = TestWorld.Reply(admin, "AP_ProvData");
            r.ReadInt();
            r.ReadLong();
            Assert.Equal(new[] { 0, 1, 0, 0, 0, 0 }, Enumerable.Range(0, 6).Select(i => r.ReadInt()));
            admin.m_outbox.Clear();
            GameHost.Deliver(admin.m_uid, "AP_SrvProvScan");
            // A second ask while a scan is pending gets the shown notice instead of a second scan.
            GameHost.Deliver(admin.m_uid, "AP_SrvProvScan");
            Assert.Contains("A provenance scan is already running - its result will arrive when it finishes.", TestWorld.Shown(admin));
            GameHost.Run(5f);
            // After 5 s the pending scan still waits for the silent client. By 10 s it answers on
            // its own.
            Assert.Null(TestWorld.Reply(admin, "AP_ProvData"));
            GameHost.Run(5f);
            Assert.NotNull(TestWorld.Reply(admin, "AP_ProvData"));
        }

        [Fact]
        public void ProgressionRecord_BossPresenceBiomesAndGearAreRecordedAndFlaggedToAdmins()
        {
            ZNetPeer admin = Server();
            ZNetPeer bob = GameHost.AddPeer(Bob, "Steam_2", "Bob", new Vector3(500f, 0f, 0f));
            var kills = new List<Wave9Prog.BossKill>();
            // The handler is subscribed only inside try/finally, so a failing test can't leave it
            // attached to the static event.
            Action<Wave9Prog.BossKill> seen = kills.Add;
            Wave9Prog.BossKilled += seen;
            try
            {
                // The first sample comes within 6 s, whenever the previous test left the sampling
                // clock.
                GameHost.Run(6f);   // one 5 s sample, wherever the sampling clock stands
                // The boss spawns near the admin at the origin area, while Bob stands 500 m away,
                // so only the admin is counted present.
                TestWorld.Spawn("gd_king", new Vector3(40f, 0f, 10f));
                // The key is delivered three times from two peers, but the kill is raised once.
                // defeated_foo matches no boss prefab, so it raises nothing.
                GameHost.Deliver(Bob, "SetGlobalKey", "defeated_gdking");
                GameHost.Deliver(admin.m_uid, "SetGlobalKey", "defeated_gdking");
                GameHost.Deliver(admin.m_uid, "SetGlobalKey", "defeated_gdking");
                GameHost.Deliver(admin.m_uid, "SetGlobalKey", "defeated_foo");
                // The admin's character data now shows SwordSilver in the right hand, and the move
                // to x = 5500 puts the admin in Mistlands for the next sample.
                ZDOMan.instance.GetZDO(admin.m_characterID).Set("RightItem", "SwordSilver".GetStableHashCode());
                ZNet.instance.MovePeer(admin.m_uid, new Vector3(5500f, 0f, 0f));
                GameHost.Run(6f);
            }
            finally { Wave9Prog.BossKilled -= seen; }
            Assert.True(ZoneSystem.instance.GetGlobalKey("defeated_gdking"));
            Assert.Equal("gdking", kills.Single().Boss);
            Assert.Equal(new[] { admin }, kills[0].Present);

            TestWorld.Send(admin, "AP_SrvProgReq", TestWorld.AdminId);
            ZPackage r = TestWorld.Reply(admin, "AP_ProgData");
            r.ReadInt();
            Assert.Equal(TestWorld.AdminId, r.ReadString());
            Assert.Equal("Admin", r.ReadString());
            r.ReadLong();
            // The time longs return no string, so Read leaves them out. The biome list thus reads
            // as its two ints.
            Assert.Equal("2: 1 512", Read(r, () => r.ReadInt() + "", () => r.ReadLong()));
            Assert.Equal("1: 4:SwordSilver", Read(r, () => r.ReadInt() + ":", () => r.ReadLong(), () => r.ReadString()));
            Assert.Equal("1: gdking", Read(r, () => r.ReadString(), () => r.ReadLong()));
            string[] flags = {
                "present at the gdking kill while eikthyr was never defeated in this world",
                "first entered Mistlands 0 min after first joining",
                "seen with tier-4 gear (SwordSilver) 0 min after first joining" };
            // All three flags are stored on the record and also shown to the admin as "Progression
            // flag" lines. Bob, who is no admin, sees nothing.
            Assert.Equal("3: " + string.Join(" ", flags), Read(r, () => r.ReadLong(), () => r.ReadString()));
            Assert.Equal(flags.Select(f => "Progression flag: Admin (" + TestWorld.AdminId + ") " + f), TestWorld.Shown(admin).Where(t => t.StartsWith("Progression")));
            Assert.Empty(TestWorld.Shown(bob));
        }

        // "count: entry entry ..." of a counted list; a field read as a non-string is left out.
        private static string Read(ZPackage p, params Func<object>[] fields)
        {
            // Every field lambda runs once per entry in the given order, so each wire field is
            // read even when it is dropped from the text.
            int n = p.ReadInt();
            var parts = new List<string>();
            for (int i = 0; i < n; i++)
                parts.Add(string.Concat(fields.Select(f => f()).OfType<string>()));
            return n + ": " + string.Join(" ", parts);
        }

        [Fact]
        public void ProgressionViews_ListStoredAndLivePlayersAndRefuseUnknownIds()
        {
            ZNetPeer admin = Server();
            ZNetPeer bob = GameHost.AddPeer(Bob, "Steam_2", "Bob", new Vector3(30f, 0f, 0f));
            ZNetPeer carl = GameHost.AddPeer(Carl, "Steam_3", "Carl", new Vector3(30f, 0f, 0f));
            // Stored rows for players who are not connected. Their string layout is the w9_prog
            // storage format read back by the handlers.
            FeatureStore.Table("w9_prog")["Steam_9"] = "v1|Olaf|5|1:6,2:7|3:8:SwordIron|eikthyr:9|10~early;11~rushed";
            FeatureStore.Table("w9_prog")["Steam_8"] = "v1|Aaron|5||||";
            // With the moderator role Bob may list progression. Carl has no role and gets no
            // reply.
            FeatureStore.Table("roles")["Steam_2"] = "moderator";
            GameHost.Run(6f);
            TestWorld.Send(bob, "AP_SrvProgList");
            TestWorld.Send(carl, "AP_SrvProgList");
            Assert.Null(TestWorld.Reply(carl, "AP_ProgList"));
            ZPackage l = TestWorld.Reply(bob, "AP_ProgList");
            l.ReadInt();
            Assert.Equal(5, l.ReadInt());
            // Stored and live players are merged into one list of five. The final bool is True for
            // the three connected peers and False for the two stored-only ones.
            Assert.Equal("5: Steam_9,Olaf,3,1,2,False Steam_76561198000000001,Admin,0,0,0,True Steam_2,Bob,0,0,0,True Steam_3,Carl,0,0,0,True Steam_8,Aaron,0,0,0,False",
                Read(l, () => l.ReadString(), () => "," + l.ReadString(), () => l.ReadLong(), () => "," + l.ReadInt(), () => "," + l.ReadInt(), () => "," + l.ReadInt(), () => "," + l.ReadBool()));

            TestWorld.Send(admin, "AP_SrvProgReq", "Steam_9");
            ZPackage r = TestWorld.Reply(admin, "AP_ProgData");
            r.ReadInt();
            // Requesting a stored-only id returns its record decoded from the stored string, field
            // by field.
            Assert.Equal("Steam_9 Olaf 5", r.ReadString() + " " + r.ReadString() + " " + r.ReadLong());
            Assert.Equal("2: 1:6 2:7", Read(r, () => r.ReadInt() + ":" + r.ReadLong()));
            Assert.Equal("1: 3:8:SwordIron", Read(r, () => r.ReadInt() + ":" + r.ReadLong() + ":" + r.ReadString()));
            Assert.Equal("1: eikthyr:9", Read(r, () => r.ReadString() + ":" + r.ReadLong()));
            Assert.Equal("2: 10~early 11~rushed", Read(r, () => r.ReadLong() + "~" + r.ReadString()));
            admin.m_outbox.Clear();
            // An id with neither a stored nor a live record gets no data, only the shown notice.
            TestWorld.Send(admin, "AP_SrvProgReq", "Steam_404");
            Assert.Null(TestWorld.Reply(admin, "AP_ProgData"));
            Assert.Equal(new[] { "No progression recorded for that player yet." }, TestWorld.Shown(admin));
        }

        [Fact]
        public void SefForge_SavedEffectGoesToACompanionClientAndIsNotedForUndo()
        {
            ZNetPeer admin = Server();
            // The second field 0 saves a new definition. The server assigns the id and returns the
            // whole list.
            TestWorld.Send(admin, "AP_SrvSefSet", Pkg(1, 0, "", "Haste", 60f, 25, 0, 0, 10, 100f, 6, "fast"));
            ZPackage d = TestWorld.Reply(admin, "AP_SefData");
            d.ReadInt();
            Assert.Equal(1, d.ReadInt());
            string id = d.ReadString();
            // The stored form keeps the fields in request order, with floats written with one
            // decimal.
            Assert.Equal("v1|Haste|60.0|25|0|0|10|100.0|6|fast", FeatureStore.Table("w9_sef")[id]);
            TestWorld.Send(admin, "AP_SrvSefApply", Pkg(1, id, TestWorld.AdminUid));
            // Applying the effect notes an undo entry naming the target and the effect.
            Assert.Contains(FeatureStore.Tail("w9_undo", 5), u => u.EndsWith("|effect|Admin|applied forged effect Haste"));
            var sent = admin.m_outbox.Where(m => m.Method == "AP_SefApply").ToList();

            Player p = Client(TestWorld.AdminUid);
            Relay(sent, 1L);
            // The client registers the effect under the hash of "APForge_" plus the id, so the
            // test can look it up by that hash.
            StatusEffect se = p.GetSEMan().GetStatusEffect(("APForge_" + id).GetStableHashCode());
            Assert.Equal("Haste", se.m_name);
            Assert.Equal(400f, p.GetMaxCarryWeight());
            float speed = 4f;
            p.GetSEMan().ApplyStatusEffectSpeedMods(ref speed);
            // A speed of 25 raises 4 by 25 %: 4 × 1.25 = 5.
            Assert.Equal(5f, speed);
        }

        [Fact]
        public void SefForge_CleansDefinitionsRefusesBadTargetsAndAppliesOnTheListenHost()
        {
            // On a listen host the server also has a local player, so an effect aimed at uid 1 is
            // applied there directly.
            ZNetPeer admin = Server(dedicated: false);
            Player host = LocalPlayer();
            GameHost.AddPeer(Bob, "Steam_2", "Bob", Vector3.zero);
            FeatureStore.Table("w9_sef")["abc"] = "v1|Old|30.0|5|0|0|0|0.0|0|t";
            // An empty name is refused with a shown notice and saves nothing.
            TestWorld.Send(admin, "AP_SrvSefSet", Pkg(1, 0, "x", "", 60f, 0, 0, 0, 0, 0f, 0, ""));
            // The NaN duration and out-of-range values are clamped as the next assertions show,
            // and the requested id is not kept for a new definition.
            TestWorld.Send(admin, "AP_SrvSefSet", Pkg(1, 0, "my-own-id", "Giant", float.NaN, 999, -500, 0, 0, 9999f, 0xFFFF, ""));
            ZPackage d = TestWorld.Reply(admin, "AP_SefData");
            d.ReadInt();
            Assert.Equal(2, d.ReadInt());
            // The list returns the pre-stored "abc" definition first, decoded from its stored
            // string, then the new one.
            Def old = Def.Read(d);
            Assert.Equal("abc Old 30 5", old.Id + " " + old.Name + " " + old.Duration + " " + old.Speed);
            Def g = Def.Read(d);
            Assert.NotEqual("my-own-id", g.Id);
            Assert.Equal("300 300 -90 2000 999", g.Duration + " " + g.Speed + " " + g.HpRegen + " " + g.Carry + " " + g.Resist);
            TestWorld.Send(admin, "AP_SrvSefApply", Pkg(1, "nope", Bob));
            // Lookup by name also matches "giant" for the definition named "Giant". It is refused
            // for Bob only because Bob never sent the hello.
            TestWorld.Send(admin, "AP_SrvSefApply", Pkg(1, "giant", Bob));
            TestWorld.Send(admin, "AP_SrvSefApply", Pkg(1, "giant", 4242L));
            // Uid 1 on this listen host is the host player. It is applied with no shown text,
            // which is why the list holds four refusals.
            TestWorld.Send(admin, "AP_SrvSefApply", Pkg(1, "giant", 1L));
            Assert.Equal(new[] { "A forged effect needs a name.", "Forged effect not applied: no forged effect with that id or name",
                "Forged effect not applied: that client does not run the companion", "Forged effect not applied: player not connected" },
                TestWorld.Shown(admin));
            Assert.DoesNotContain(ZNet.instance.GetPeer(Bob).m_outbox, m => m.Method == "AP_SefApply");
            SE_Stats se = (SE_Stats)host.GetSEMan().GetStatusEffect(("APForge_" + g.Id).GetStableHashCode());
            // A resist value of 999 yields eight Resistant damage modifiers on the host's effect.
            Assert.Equal(8, se.m_mods.Count(m => m.m_modifier == HitData.DamageModifier.Resistant));

            // Second field 1 with g's id removes that definition, leaving only "abc".
            TestWorld.Send(admin, "AP_SrvSefSet", Pkg(1, 1, g.Id, "", 0f, 0, 0, 0, 0, 0f, 0, ""));
            d = TestWorld.Reply(admin, "AP_SefData");
            d.ReadInt();
            d.ReadInt();
            Assert.Equal(new[] { "abc" }, FeatureStore.Table("w9_sef").Keys);
        }
    }
}
