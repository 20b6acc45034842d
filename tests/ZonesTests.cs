/*
 * Covers rule zones. Admins create, toggle, edit and delete them through AP_SrvRzoneSet, and the
 * server answers with the whole zone list. Zones and ZoneSet mirror the wire format: a leading 1,
 * then an action or count, then Zone records. Server-side tests check building, damage and heal
 * traffic against zone rules, and against the 64-zone protection limit shared with external zones.
 * The client test starts a non-server world and feeds it AP_RzoneDefs directly, then checks PvP,
 * tombstones, portals, dropping and speed inside and outside the zone.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Z = AdminPanelCompanion.Wave9Rzone;

namespace AdminPanelCompanion.Tests
{
    public class ZonesTests
    {
        internal static ZPackage ZoneSet(int action, Z.Zone z)
        {
            // Actions as used here: 0 creates or updates, 1 deletes, 2 toggles On for the zone
            // with the given Id.
            ZPackage p = new ZPackage(); p.Write(1); p.Write(action); z.Write(p);
            return p;
        }

        internal static List<Z.Zone> Zones(ZPackage p)
        {
            Assert.Equal(1, p.ReadInt());
            int n = p.ReadInt();
            List<Z.Zone> list = new List<Z.Zone>();
            for (int i = 0; i < n; i++) list.Add(Z.Zone.Read(p));
            return list;
        }

        static List<Z.Zone> Set(ZNetPeer admin, int action, Z.Zone z)
        {
            TestWorld.Send(admin, "AP_SrvRzoneSet", ZoneSet(action, z));
            ZPackage reply = TestWorld.Reply(admin, "AP_RzoneData");
            // A refused change sends no AP_RzoneData, so the result is null.
            return reply == null ? null : Zones(reply);
        }

        static bool Place(Vector3 pos)
        {
            // Spawns a fresh builder on every call.
            Player builder = ZNetScene.instance.FindInstance(TestWorld.Spawn("Player", Vector3.zero)).GetComponent<Player>();
            int before = ZDOMan.instance.m_objectsByID.Count;
            bool ok = builder.PlacePiece(ZNetScene.instance.GetPrefab("wood_wall").GetComponent<Piece>(), pos, Quaternion.identity);
            // Ties the placement result to object creation, so a refused placement must leave
            // nothing behind.
            Assert.Equal(ok, ZDOMan.instance.m_objectsByID.Count > before);
            return ok;
        }

        static void Walls() { TestWorld.Prefab("wood_wall", typeof(Piece), typeof(WearNTear)); }

        [Fact]
        public void RuleZoneEditRegistersProtection()
        {
            ZNetPeer admin = TestWorld.Start(Walls);
            // Centre (100,100), radius 30. The point (110,120) is about 22.4 m away, so it is
            // inside; (140,100) is 40 m away, so it is outside.
            Z.Zone z = Set(admin, 0, new Z.Zone { Name = "Keep", Cx = 100, Cz = 100, R = 30, Rules = Z.RNoBuild | Z.RMessage, Msg = "Hi" }).Single();
            Assert.Equal(8, z.Id.Length);
            Assert.Contains("Rule zone 'Keep' created.", TestWorld.Shown(admin));
            Assert.False(Place(new Vector3(110, 0, 120)));
            Assert.True(Place(new Vector3(140, 0, 100)));

            // Toggling off lifts no-build at once; the second toggle turns the zone back on.
            Assert.False(Set(admin, 2, new Z.Zone { Id = z.Id }).Single().On);
            Assert.True(Place(new Vector3(110, 0, 120)));
            Set(admin, 2, new Z.Zone { Id = z.Id });
            // Editing the same Id replaces the rules, so with only no-damage left, building at the
            // same point is allowed.
            z.Rules = Z.RNoDamage; z.R = 50;
            Assert.Equal(50f, Set(admin, 0, z).Single().R);
            Assert.True(Place(new Vector3(110, 0, 120)));

            // Deleting the last zone returns an empty list, and a separate list request agrees.
            Assert.Empty(Set(admin, 1, new Z.Zone { Id = z.Id }));
            admin.m_outbox.Clear();
            TestWorld.Send(admin, "AP_SrvRzoneList");
            Assert.Empty(Zones(TestWorld.Reply(admin, "AP_RzoneData")));
        }

        [Fact]
        public void RuleZonesOnTheServer()
        {
            ZNetPeer admin = TestWorld.Start();
            // Both peers start 500 m out, outside Arena's 20 m radius around the origin.
            ZNetPeer bob = GameHost.AddPeer(2002, "Steam_2", "Bob", new Vector3(500, 0, 0), 6002);
            ZNetPeer carl = GameHost.AddPeer(2003, "Steam_3", "Carl", new Vector3(500, 0, 0), 6003);
            // Only Bob says hello, so only Bob receives definitions and Carl gets none.
            GameHost.Deliver(2002, "AP_SrvHello");
            Set(admin, 0, new Z.Zone { Name = "Arena", R = 20, Rules = Z.RPvp | Z.RHeal | Z.RMessage, Heal = 7, Msg = "Fight!" });
            Set(admin, 0, new Z.Zone { Name = "Spa", Cx = 900, R = 20, Rules = Z.RHeal });
            // Spa's only rule is healing and it is not among the definitions sent, so the client
            // receives only Arena.
            Assert.Equal("Arena", Zones(TestWorld.Reply(bob, "AP_RzoneDefs")).Single().Name);
            Assert.Null(TestWorld.Last(carl, "AP_RzoneDefs"));
            Assert.Empty(TestWorld.Shown(bob));

            bob.m_outbox.Clear();
            // Entering the zone shows the message once and sends 4 or 5 heals of 7 to Bob's
            // character over 20 s; Carl, still outside, gets none.
            ZNet.instance.MovePeer(2002, new Vector3(5, 0, 5));
            GameHost.Run(20f);
            Assert.Equal(new[] { "Fight!" }, TestWorld.Shown(bob));
            var heals = bob.m_outbox.Where(m => m.Method == "RPC_Heal").ToList();
            Assert.InRange(heals.Count, 4, 5);
            Assert.Equal(bob.m_characterID, heals[0].TargetZDO);
            Assert.Equal(7f, heals[0].GetParameters().ReadSingle());
            Assert.DoesNotContain(carl.m_outbox, m => m.Method == "RPC_Heal");

            bob.m_outbox.Clear();
            // The check expects a single "Fight!" across the exit to 50 m and the re-entry.
            ZNet.instance.MovePeer(2002, new Vector3(50, 0, 0));
            GameHost.Run(2f);
            ZNet.instance.MovePeer(2002, new Vector3(0, 0, 0));
            GameHost.Run(2f);
            Assert.Equal(new[] { "Fight!" }, TestWorld.Shown(bob));
        }

        [Fact]
        public void RuleZonesOnAClient()
        {
            TestWorld.Start(() =>
            {
                TestWorld.Prefab("portal_wood", typeof(TeleportWorld));
                TestWorld.Prefab("Player_tombstone", typeof(Container), typeof(TombStone));
            }, server: false, uid: 50);
            // The client reports to this server peer; AP_SrvHello is expected on it once
            // definitions arrive.
            ZNetPeer server = ZNet.instance.AddServerPeer(1, "server");
            Player me = ZNetScene.instance.FindInstance(TestWorld.Spawn("Player", new Vector3(3, 0, 3))).GetComponent<Player>();
            Player.m_localPlayer = me;
            me.m_tombstone = ZNetScene.instance.GetPrefab("Player_tombstone");
            ItemDrop.ItemData stone = new ItemDrop.ItemData { m_stack = 5 };
            stone.m_shared.m_maxStackSize = 10;
            me.GetInventory().AddItem(stone);
            ZDO a = TestWorld.Spawn("portal_wood", new Vector3(0, 0, 30)), b = TestWorld.Spawn("portal_wood", new Vector3(800, 0, 0));
            a.SetConnection(ZDOExtraData.ConnectionType.Portal, b.m_uid);
            TeleportWorld portal = ZNetScene.instance.FindInstance(a).GetComponent<TeleportWorld>();

            ZPackage defs = new ZPackage(); defs.Write(1); defs.Write(1);
            // One zone at the origin, radius 20, covering the player at (3,0,3): forced PvP, kept
            // inventory, no portals, no dropping, and speed reduced by 50%.
            new Z.Zone { Name = "Arena", R = 20, Rules = Z.RPvp | Z.RKeepInv | Z.RNoPortal | Z.RNoDrop | Z.RSpeed, SpeedPct = -50 }.Write(defs);
            GameHost.Deliver(1, "AP_RzoneDefs", defs);
            GameHost.Run(1f);
            Assert.NotNull(TestWorld.Last(server, "AP_SrvHello"));
            Assert.True(me.IsPVPEnabled());
            me.SetPVP(false);
            // Turning PvP off is overridden while inside.
            Assert.True(me.IsPVPEnabled());
            int objects = ZDOMan.instance.m_objectsByID.Count;
            me.CreateTombStone();
            // No tombstone object is created, since the inventory is kept.
            Assert.Equal(objects, ZDOMan.instance.m_objectsByID.Count);
            portal.Teleport(me);
            Assert.Equal(new Vector3(3, 0, 3), me.transform.position);
            Assert.False(me.DropItem(me.GetInventory(), stone, 1));
            Assert.Equal(5, stone.m_stack);
            // Half of the 7 measured once outside the zone.
            Assert.Equal(3.5f, me.GetMoveSpeed(), 3);

            // At 300 m every rule lifts: the teleport reaches x=800, PvP reverts to off, full
            // speed returns, and the tombstone takes the inventory.
            me.SetPosition(new Vector3(300, 0, 0));
            GameHost.Run(1f);
            portal.Teleport(me);
            Assert.Equal(800f, me.transform.position.x, 0);
            Assert.False(me.IsPVPEnabled());
            Assert.Equal(7f, me.GetMoveSpeed(), 3);
            me.CreateTombStone();
            Assert.Equal(0, me.GetInventory().NrOfItems());
        }

        [Fact]
        public void ProtectionLimitsAndNoDamage()
        {
            ZNetPeer admin = TestWorld.Start(() => { Walls(); TestWorld.Prefab("Boar", typeof(Character)); });
            Assert.Null(Set(admin, 0, new Z.Zone { Name = "Big", R = 120, Rules = Z.RNoBuild }));
            // A box with half-extents 80 reaches sqrt(80² + 80²) ≈ 113 m at its corners, beyond
            // the 100 m limit.
            Assert.Null(Set(admin, 0, new Z.Zone { Name = "Box", Shape = 1, Hx = 80, Hz = 80, Rules = Z.RNoDamage }));
            List<string> shown = TestWorld.Shown(admin);
            Assert.StartsWith("No-build / no-damage cover at most 100 m around the centre; this zone reaches 120 m.", shown[0]);
            Assert.Contains("reaches 113 m (a rectangle counts to its corners)", shown[1]);
            // Safe is centred at (200,0) with radius 30. wallIn is 10 m away and boarIn about 14.1
            // m, so both take no damage. wallOut and boarOut are 40 m away and lose 5 each.
            Z.Zone safe = Set(admin, 0, new Z.Zone { Name = "Safe", Cx = 200, R = 30, Rules = Z.RNoDamage }).Single();
            ZDO wallIn = TestWorld.Spawn("wood_wall", new Vector3(210, 0, 0)), wallOut = TestWorld.Spawn("wood_wall", new Vector3(240, 0, 0));
            ZDO boarIn = TestWorld.Spawn("Boar", new Vector3(190, 0, 10)), boarOut = TestWorld.Spawn("Boar", new Vector3(200, 0, 40));
            foreach (ZDO z in new[] { wallIn, wallOut, boarIn, boarOut })
                GameHost.Deliver(TestWorld.AdminUid, 1L, z.m_uid, "RPC_Damage", new HitData { m_damage = { m_blunt = 5 } });
            Assert.Equal(100f, wallIn.GetFloat("health", 100f));
            Assert.Equal(95f, wallOut.GetFloat("health", 100f));
            Assert.Equal(10f, boarIn.GetFloat("health", 0f));
            Assert.Equal(5f, boarOut.GetFloat("health", 0f));
            // Only no-damage is set, so building inside is still allowed.
            Assert.True(Place(new Vector3(210, 0, 5)));

            // 63 external zones plus Safe fill the 64-zone limit, so a new protected zone is
            // refused.
            for (int i = 0; i < 63; i++) Wave5Area.UpsertExternalZone("ward" + i, new Vector3(i * 300, 0, 900), 10, 0);
            admin.m_outbox.Clear();
            Assert.Null(Set(admin, 0, new Z.Zone { Name = "More", Cx = 500, R = 10, Rules = Z.RNoBuild }));
            Assert.StartsWith("No-build / no-damage need a protection zone, and this world already has the maximum of 64.", TestWorld.Shown(admin).Single());
            // Editing Safe to add no-build reuses its existing slot, so it succeeds even at the
            // limit.
            safe.Rules = Z.RNoBuild | Z.RNoDamage;
            Assert.Equal(safe.Rules, Set(admin, 0, safe).Single().Rules);
            Assert.False(Place(new Vector3(210, 0, 5)));
        }

        [Fact]
        public void NoBuildRemovesARemotePlayersNewPiece()
        {
            ZNetPeer admin = TestWorld.Start(Walls);
            ZNetPeer bob = GameHost.AddPeer(2002, "Steam_2", "Bob", new Vector3(100, 0, 100), 6002);
            int wall = "wood_wall".GetStableHashCode();
            // Created before the zone exists, so it must survive.
            ZDO before = ZDOMan.instance.CreateNewZDO(new ZDOID(2002, 1), new Vector3(105, 0, 100), wall);
            Set(admin, 0, new Z.Zone { Name = "Keep", Cx = 100, Cz = 100, R = 30, Rules = Z.RNoBuild });
            ZDO inside = ZDOMan.instance.CreateNewZDO(new ZDOID(2002, 2), new Vector3(110, 0, 110), wall);
            ZDO outside = ZDOMan.instance.CreateNewZDO(new ZDOID(2002, 3), new Vector3(140, 0, 100), wall);
            // Within 0.3 s the piece inside is removed and the builder, Bob, is told why; earlier
            // and outside pieces stay.
            GameHost.Run(0.3f);
            Assert.Null(ZDOMan.instance.GetZDO(inside.m_uid));
            Assert.NotNull(ZDOMan.instance.GetZDO(outside.m_uid));
            Assert.NotNull(ZDOMan.instance.GetZDO(before.m_uid));
            Assert.Equal(new[] { "Building is not allowed in this protected area." }, TestWorld.Shown(bob));
        }

        [Fact]
        public void NoDamageDropsHitsRoutedToAnotherPlayersObject()
        {
            ZNetPeer admin = TestWorld.Start(Walls);
            ZNetPeer bob = GameHost.AddPeer(2002, "Steam_2", "Bob", new Vector3(500, 0, 0), 6002);
            Set(admin, 0, new Z.Zone { Name = "Safe", Cx = 200, R = 30, Rules = Z.RNoDamage });
            ZDO wallIn = TestWorld.Spawn("wood_wall", new Vector3(210, 0, 0)), wallOut = TestWorld.Spawn("wood_wall", new Vector3(240, 0, 0));
            foreach (ZDO z in new[] { wallIn, wallOut })
            {
                // Bob owns both walls, so the host forwards damage to him; only the hit outside
                // the zone is forwarded.
                z.SetOwner(2002);
                GameHost.Deliver(TestWorld.AdminUid, 2002, z.m_uid, "RPC_Damage", new HitData { m_damage = { m_blunt = 5 } });
            }
            Assert.Equal(new[] { wallOut.m_uid }, bob.m_outbox.Where(m => m.Method == "RPC_Damage").Select(m => m.TargetZDO));
        }
    }
}
