/*
 * Integration tests for the boss-encounter and creature-command features, run against a simulated
 * world built by TestWorld and driven by GameHost. The private helpers build the admin requests: a
 * summon, an encounter-state request, owner damage reports and creature orders. Summon and State
 * clear the admin's outbox first, so that TestWorld.Shown and TestWorld.Reply see only that
 * request's replies. Each test starts a fresh world with Prefabs, delivers RPCs, advances time
 * with GameHost.Run and then checks ZDO fields, admin messages and the summaries read back from
 * AP_EncData.
 */
using System;
using System.Collections.Generic;
using System.Net;
using UnityEngine;
using Xunit;

namespace AdminPanelCompanion.Tests
{
    public class FightTests
    {
        /// <summary>
        /// Registers the prefabs every test needs. Eikthyr has 500 base health and a defeat global
        /// key that SetGlobalKey deliveries are checked against. wood_wall carries only a Piece and
        /// no Character, so summoning it tests the non-creature refusal.
        /// </summary>
        private static void Prefabs()
        {
            GameObject boss = TestWorld.Prefab("Eikthyr", typeof(Character), typeof(MonsterAI));
            boss.GetComponent<Character>().m_health = 500f;
            boss.GetComponent<Character>().m_defeatSetGlobalKey = "defeated_eikthyr";
            TestWorld.Prefab("Boar", typeof(Character), typeof(MonsterAI));
            TestWorld.Prefab("wood_wall", typeof(Piece));
        }

        // A peer whose character is loaded here (a Player object on its ZDO, owned by the peer).
        private static Player Join(long uid, string name, Vector3 pos)
        {
            // The same value, uid + 4000, goes to the peer as its last argument and to the Player
            // as its ID.
            ZNetPeer peer = GameHost.AddPeer(uid, "Steam_" + uid, name, pos, uid + 4000L);
            // Drops the character ZDO that AddPeer made, so the peer's character ID can point at a
            // real Player instance instead.
            ZDOMan.instance.DestroyZDO(ZDOMan.instance.GetZDO(peer.m_characterID));
            Player p = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), pos, Quaternion.identity).GetComponent<Player>();
            p.SetPlayerID(uid + 4000L, name);
            // The peer must own its character ZDO, as a joined client would.
            p.GetComponent<ZNetView>().GetZDO().SetOwner(uid);
            peer.m_characterID = p.GetZDOID();
            return p;
        }

        /// <summary>
        /// Returns the new encounter ZDO, or null when the server refuses the summon.
        /// </summary>
        private static ZDO Summon(ZNetPeer admin, string prefab, Vector3 pos, int level, float hpPerPlayer, float mult, float dmg, int minutes, float enrage)
        {
            ZPackage p = new ZPackage();
            // Field order must match what AP_SrvEncSummon reads: version 1, prefab, position,
            // level, HP per player, multiplier, damage multiplier, minutes, enrage factor.
            p.Write(1); p.Write(prefab); p.Write(pos); p.Write(level);
            p.Write(hpPerPlayer); p.Write(mult); p.Write(dmg); p.Write(minutes); p.Write(enrage);
            admin.m_outbox.Clear();
            // Snapshots the existing ZDO IDs so the summoned boss can be told apart as a new ZDO
            // with KeyEnc above zero.
            HashSet<ZDOID> before = new HashSet<ZDOID>(ZDOMan.instance.m_objectsByID.Keys);
            TestWorld.Send(admin, "AP_SrvEncSummon", p);
            foreach (ZDO z in ZDOMan.instance.m_objectsByID.Values)
                if (!before.Contains(z.m_uid) && z.GetFloat(Wave9Enc.KeyEnc, 0f) > 0f) return z;
            return null;
        }

        /// <summary>
        /// A hit carrying only blunt damage, so that scaled and credited amounts can be compared as
        /// single numbers.
        /// </summary>
        private static HitData Hit(ZDOID attacker, float blunt)
        {
            HitData h = new HitData();
            h.m_damage.m_blunt = blunt;
            h.m_attacker = attacker;
            return h;
        }

        /// <summary>
        /// One finished-fight record from AP_EncData. The float between Killed and Players is read
        /// but not kept.
        /// </summary>
        private sealed class Summary { public int Id; public string Prefab, Top, Text; public bool Killed; public int Players, Deaths; }

        // AP_EncData as the panel reads it: the active fights' health fractions, then the summaries.
        private static List<Summary> State(ZNetPeer admin, out List<float> activeHp)
        {
            // Clearing the outbox first makes Reply find this request's AP_EncData rather than an
            // older one.
            admin.m_outbox.Clear();
            TestWorld.Send(admin, "AP_SrvEncReq");
            ZPackage r = TestWorld.Reply(admin, "AP_EncData");
            Assert.Equal(1, r.ReadInt());
            activeHp = new List<float>();
            for (int n = r.ReadInt(); n > 0; n--)
            {
                // Each active fight is an int, a string, three floats and a bool. Only the second
                // float, the health fraction, is kept. Every field must still be read to stay
                // aligned with the next record.
                r.ReadInt(); r.ReadString(); r.ReadSingle(); activeHp.Add(r.ReadSingle()); r.ReadSingle(); r.ReadBool();
            }
            List<Summary> done = new List<Summary>();
            for (int n = r.ReadInt(); n > 0; n--)
            {
                Summary s = new Summary { Id = r.ReadInt(), Prefab = r.ReadString(), Killed = r.ReadBool() };
                r.ReadSingle();
                s.Players = r.ReadInt(); s.Top = r.ReadString(); s.Deaths = r.ReadInt(); s.Text = r.ReadString();
                done.Add(s);
            }
            return done;
        }

        [Fact]
        public void Encounter_ScalesHealth_TracksFighters_Enrages_AndSumsUpTheKill()
        {
            ZNetPeer admin = TestWorld.Start(Prefabs);
            Player bob = Join(1002L, "Bob", new Vector3(20f, 0f, 20f));
            Vector3 at = new Vector3(30f, 0f, 30f);
            ZDO boss = Summon(admin, "Eikthyr", at, 0, 2f, 0.5f, 2f, 1, 3f);
            Assert.NotNull(boss);
            // base 500, two players near: 500 * 2 * (1 + 0.5 * 1)
            Assert.Equal(1500f, boss.GetFloat(Wave9.KeyMaxHealth, 0f));
            Assert.Contains(TestWorld.Shown(admin), t => t.Contains("Eikthyr summoned with 1500 HP (2 player(s) near)"));

            // Bob's peer routes a 300-blunt hit to the server (uid 1) on the boss. The server
            // credits this hit to Bob.
            GameHost.Deliver(1002L, 1L, boss.m_uid, "RPC_Damage", Hit(bob.GetZDOID(), 300f));
            // Marking Bob's character dead is what the summary later counts under Deaths.
            ZDOMan.instance.GetZDO(bob.GetZDOID()).Set("dead", true);
            GameHost.Run(46f);
            Assert.Equal(1199f, boss.GetFloat(Wave9.KeyHealth, 0f));
            // The damage multiplier 2 times the enrage factor 3 gives 6 once the fight enrages.
            Assert.Equal(6f, boss.GetFloat(Wave9Enc.KeyEncDmg, 0f));
            Assert.Contains("Eikthyr is ENRAGED!", TestWorld.Shown(admin));
            // Resetting the multiplier by hand shows that the enraged value is put back within 2
            // s.
            boss.Set(Wave9Enc.KeyEncDmg, 2f);
            GameHost.Run(2f);
            Assert.Equal(6f, boss.GetFloat(Wave9Enc.KeyEncDmg, 0f));

            // The defeat key arrives just before the boss ZDO disappears, so the fight ends as a
            // kill rather than a despawn.
            GameHost.Deliver(1002L, "SetGlobalKey", "defeated_eikthyr");
            ZDOMan.instance.DestroyZDO(boss);
            GameHost.Run(2f);
            List<float> hp;
            Summary s = State(admin, out hp)[0];
            // No active fights are left, and the fight now appears only as a summary.
            Assert.Empty(hp);
            Assert.True(s.Killed);
            Assert.Equal("Eikthyr", s.Prefab);
            Assert.Equal(1, s.Players);
            Assert.Equal("Bob 300", s.Top);
            Assert.Equal(1, s.Deaths);
            Assert.StartsWith("Killed after 1m 0", s.Text);
            Assert.Contains("(enraged). HP 1500, damage x6. Damage: Bob 300. Deaths: Bob.", s.Text);
        }

        [Fact]
        public void Encounter_RefusesNonCreatures_CountsLevels_KeyEngagedPlayers_AndOnlyARecentKillNearby()
        {
            ZNetPeer admin = TestWorld.Start(Prefabs);
            Join(1005L, "Dave", new Vector3(20f, 0f, 20f));
            GameHost.AddPeer(1006L, "Steam_1006", "Carl", new Vector3(600f, 0f, 600f), 5006L);
            // wood_wall has no Character, so no encounter ZDO appears and the admin sees only the
            // refusal.
            Assert.Null(Summon(admin, "wood_wall", new Vector3(30f, 0f, 30f), 0, 1f, 0f, 1f, 0, 1f));
            Assert.Equal(new List<string> { "'wood_wall' is not a creature on this server." }, TestWorld.Shown(admin));
            // level 1 is the game's level 2 (base 1000); Carl is too far to count
            ZDO boss = Summon(admin, "Eikthyr", new Vector3(30f, 0f, 30f), 1, 1f, 1f, 1f, 0, 1f);
            Assert.Equal(2000f, boss.GetFloat(Wave9.KeyMaxHealth, 0f));
            // Owned by the admin here, so the peers' clients do not count as the boss's owner.
            boss.SetOwner(TestWorld.AdminUid);
            // Builds the key from s_attackers plus the player name, flagging Carl as engaged with
            // the boss. Carl is still not counted, as Players = 1 shows.
            boss.Set(ZDOVars.s_attackers.ToString(System.Globalization.CultureInfo.InvariantCulture) + "Carl", true);
            ZDOMan.instance.GetZDO(ZNet.instance.GetPeer(1006L).m_characterID).Set("dead", true);
            // The defeat key arrives 20 s before the boss despawns, and the summary below records
            // no kill.
            GameHost.Deliver(1005L, "SetGlobalKey", "defeated_eikthyr");
            GameHost.Run(20f);
            ZDOMan.instance.DestroyZDO(boss);
            GameHost.Run(2f);
            List<float> hp;
            Summary s = State(admin, out hp)[0];
            Assert.False(s.Killed);
            Assert.Equal(1, s.Players);
            Assert.Equal(0, s.Deaths);
            Assert.Contains("by 1 player(s). HP 2000, damage x1.", s.Text);
        }

        private static HitData SentHit(ZNetPeer peer)
        {
            ZPackage p = TestWorld.Last(peer, "RPC_Damage");
            HitData h = new HitData();
            h.Deserialize(ref p);
            return h;
        }

        private static ZPackage Report(ZDOID boss, params object[] rows)
        {
            ZPackage p = new ZPackage();
            p.Write(1); p.Write(boss); p.Write(rows.Length / 2);
            for (int i = 0; i < rows.Length; i += 2) { p.Write((string)rows[i]); p.Write((float)rows[i + 1]); }
            return p;
        }

        [Fact]
        public void EncounterDamage_RoutedHitsAndOwnerReports_CreditPlayers_AndBossHitsOnPlayersAreScaled()
        {
            ZNetPeer admin = TestWorld.Start(Prefabs);
            Player bob = Join(1002L, "Bob", new Vector3(20f, 0f, 20f));
            ZNetPeer bobPeer = ZNet.instance.GetPeer(1002L);
            ZDO boss = Summon(admin, "Eikthyr", new Vector3(30f, 0f, 30f), 0, 1f, 0f, 2f, 0, 1f);
            boss.SetOwner(TestWorld.AdminUid);
            ZDO boar = TestWorld.Spawn("Boar", new Vector3(25f, 0f, 25f));
            boar.SetOwner(1002L);

            // The boss owner's hit on Bob reaches Bob's peer scaled by the damage multiplier: 10 ×
            // 2 = 20.
            GameHost.Deliver(TestWorld.AdminUid, 1002L, bob.GetZDOID(), "RPC_Damage", Hit(boss.m_uid, 10f));
            Assert.Equal(20f, SentHit(bobPeer).m_damage.m_blunt);
            // The same boss hit on the boar, which is not a player, passes through unscaled at 10.
            GameHost.Deliver(TestWorld.AdminUid, 1002L, boar.m_uid, "RPC_Damage", Hit(boss.m_uid, 10f));
            Assert.Equal(10f, SentHit(bobPeer).m_damage.m_blunt);

            // Hits on the boss pass unscaled to its owner; only a player's are credited.
            GameHost.Deliver(1002L, TestWorld.AdminUid, boss.m_uid, "RPC_Damage", Hit(bob.GetZDOID(), 50f));
            Assert.Equal(50f, SentHit(admin).m_damage.m_blunt);
            // A hit from the boar is forwarded but is not credited, so Bob's total stays at 50
            // from the routed hit.
            GameHost.Deliver(1002L, TestWorld.AdminUid, boss.m_uid, "RPC_Damage", Hit(boar.m_uid, 70f));

            // Owner report. Only the 40 for Bob counts, making 50 + 40 = 90. The unknown name and
            // the negative and NaN rows add no player, as Players = 1 shows.
            GameHost.Deliver(TestWorld.AdminUid, "AP_EncDmg", Report(boss.m_uid, "Bob", 40f, "Mallory", 99f, "Admin", -5f, "Admin", float.NaN));
            // The same report from Bob's peer, which does not own the boss, adds nothing.
            GameHost.Deliver(1002L, "AP_EncDmg", Report(boss.m_uid, "Bob", 1000f));
            // 33 rows of 1000 each. None of them reaches Bob's total, so an oversized report is
            // dropped whole.
            object[] tooMany = new object[66];
            for (int i = 0; i < 66; i += 2) { tooMany[i] = "Bob"; tooMany[i + 1] = 1000f; }
            GameHost.Deliver(TestWorld.AdminUid, "AP_EncDmg", Report(boss.m_uid, tooMany));

            ZDOMan.instance.DestroyZDO(boss);
            GameHost.Run(2f);
            List<float> hp;
            Summary s = State(admin, out hp)[0];
            Assert.False(s.Killed);
            Assert.Equal("Bob 90", s.Top);
            Assert.Equal(1, s.Players);
            // No defeat key arrived, so the fight is summed up as a despawn.
            Assert.StartsWith("Despawned", s.Text);
        }

        [Fact]
        public void EncounterDamage_OnTheBossOwnersClient_ReportsItsPlayersHits_AndScalesBossHitsOnIt()
        {
            // Runs as a client with uid 50 that owns the boss, while the server is a separate peer
            // with uid 1.
            TestWorld.Start(Prefabs, server: false, uid: 50L);
            ZNetPeer server = ZNet.instance.AddServerPeer(1L, "server");
            Player carl = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity).GetComponent<Player>();
            carl.SetPlayerID(77L, "Carl");
            carl.SetMaxHealth(100f); carl.SetHealth(100f);
            Player.m_localPlayer = carl;
            ZDO boss = TestWorld.Spawn("Eikthyr", new Vector3(50f, 0f, 50f));
            // Marks the locally spawned boss as an encounter with damage multiplier 2, as a summon
            // would.
            boss.Set(Wave9Enc.KeyEnc, 1f);
            boss.Set(Wave9Enc.KeyEncDmg, 2f);
            Character bossCh = ZNetScene.instance.FindInstance(boss).GetComponent<Character>();

            // Hits by the local player on the locally owned boss are what this client reports to
            // the server.
            bossCh.Damage(Hit(carl.GetZDOID(), 30f));
            bossCh.Damage(Hit(carl.GetZDOID(), 5f));
            bossCh.Damage(Hit(carl.GetZDOID(), 7f));
            // A hit routed in from the server is applied but not reported again, so it does not
            // show up in the reported amounts.
            GameHost.Deliver(1L, 50L, boss.m_uid, "RPC_Damage", Hit(carl.GetZDOID(), 100f));
            // The boss's 10 damage on Carl is scaled to 20, leaving 100 − 20 = 80 health.
            carl.Damage(Hit(boss.m_uid, 10f));
            GameHost.Run(3f);
            Assert.Equal(80f, carl.GetHealth());
            // The first hit is reported at once, the next two summed in one report 2 s later.
            List<float> reported = new List<float>();
            // Each AP_EncDmg report is version 1, the boss ID, a row count, then name and amount
            // pairs. Here every report holds one row for Carl.
            foreach (ZNetPeer.RoutedMessage m in server.m_outbox)
            {
                if (m.Method != "AP_EncDmg") continue;
                ZPackage r = m.GetPackageParameter();
                Assert.Equal(1, r.ReadInt());
                Assert.Equal(boss.m_uid, r.ReadZDOID());
                Assert.Equal(1, r.ReadInt());
                Assert.Equal("Carl", r.ReadString());
                reported.Add(r.ReadSingle());
            }
            Assert.Equal(new List<float> { 30f, 12f }, reported);
        }

        [Fact]
        public void EncounterDamage_OnAListenHost_ScalesItsBossHitsOnPeers_AndCreditsTheHostsOwnHits()
        {
            // A listen host: the server (uid 1) also has its own local player.
            ZNetPeer admin = TestWorld.Start(Prefabs, dedicated: false);
            Player host = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(-40f, 0f, -40f), Quaternion.identity).GetComponent<Player>();
            host.SetPlayerID(1L, "Hostess");
            Player.m_localPlayer = host;
            Player bob = Join(1002L, "Bob", new Vector3(100f, 0f, 100f));
            ZDO boss = Summon(admin, "Eikthyr", new Vector3(101f, 0f, 101f), 0, 1f, 0f, 3f, 0, 1f);
            // With attack damage 10 and damage multiplier 3, the hit that reaches Bob's peer is 10
            // × 3 = 30.
            ZNetScene.instance.FindInstance(boss).GetComponent<MonsterAI>().m_attackDamage = 10f;
            Assert.Equal(30f, SentHit(ZNet.instance.GetPeer(1002L)).m_damage.m_blunt);

            // The host's own hit on the boss is local and never goes through RPC_Damage. It is
            // still credited under the host player's name.
            ZNetScene.instance.FindInstance(boss).GetComponent<Character>().Damage(Hit(host.GetZDOID(), 25f));
            ZDOMan.instance.DestroyZDO(boss);
            GameHost.Run(3f);
            List<float> hp;
            Assert.Equal("Hostess 25", State(admin, out hp)[0].Top);
        }
            [Fact]
        public void EncounterView_ShowsHealthLeft_AndPostsTheSummaryToTheWebhook_OrRefusesWithoutOne()
        {
            ZNetPeer admin = TestWorld.Start(Prefabs);
            Player bob = Join(1002L, "Bob", new Vector3(20f, 0f, 20f));
            ZDO boss = Summon(admin, "Eikthyr", new Vector3(30f, 0f, 30f), 0, 1f, 0f, 1f, 0, 1f);
            // 124 blunt damage against the 500 HP of a level-0 boss with one player near.
            GameHost.Deliver(1002L, 1L, boss.m_uid, "RPC_Damage", Hit(bob.GetZDOID(), 124f));
            List<float> hp;
            State(admin, out hp);
            Assert.Equal(new List<float> { 0.75f }, hp);
            ZDOMan.instance.DestroyZDO(boss);
            GameHost.Run(2f);
            Summary s = State(admin, out hp)[0];

            admin.m_outbox.Clear();
            // Without a configured webhook, the post is refused with a message.
            TestWorld.Send(admin, "AP_SrvEncPost", s.Id);
            Assert.Equal(new List<string> { "No Discord webhook is configured on the server." }, TestWorld.Shown(admin));

            using (HttpListener hook = TestWorld.Webhook())
            {
                admin.m_outbox.Clear();
                // An unknown summary ID gets no reply at all.
                TestWorld.Send(admin, "AP_SrvEncPost", s.Id + 1000);
                Assert.Empty(TestWorld.Shown(admin));
                TestWorld.Send(admin, "AP_SrvEncPost", s.Id);
                Assert.Equal(new List<string> { "Encounter summary queued for Discord." }, TestWorld.Shown(admin));
                // The embed description is exactly the summary text, with the boss prefab in the
                // title.
                Assert.Equal("{\"embeds\":[{\"title\":\"Boss encounter: Eikthyr\",\"description\":\"" + s.Text + "\",\"color\":16426522}]}", TestWorld.NextPost(hook));
            }
        }

        /// <summary>
        /// Sends an AP_SrvCcmd order and runs 1 s so the reply is shown. Fields: version 1, mode,
        /// scope, area centre, a fixed 10, target creature ID, player name, patrol point, patrol
        /// range.
        /// </summary>
        private static void Order(ZNetPeer admin, int mode, int scope, Vector3 at, ZDOID id, string target, Vector3 point, float range)
        {
            ZPackage p = new ZPackage();
            p.Write(1); p.Write(mode); p.Write(scope); p.Write(at); p.Write(10f);
            p.Write(id); p.Write(target); p.Write(point); p.Write(range);
            admin.m_outbox.Clear();
            GameHost.Deliver(admin.m_uid, "AP_SrvCcmd", p);
            // Clearing the outbox before delivery keeps Shown limited to this order's reply.
            GameHost.Run(1f);
        }

        [Fact]
        public void CreatureCommands_AreSetAndReasserted_AndTheOwnersAiObeysAndReverts()
        {
            ZNetPeer admin = TestWorld.Start(Prefabs);
            Player bob = Join(1002L, "Bob", new Vector3(20f, 0f, 20f));
            Player carl = Join(1003L, "Carl", new Vector3(20f, 0f, 60f));
            Vector3 at = new Vector3(25f, 0f, 25f);
            ZDO boarZ = TestWorld.Spawn("Boar", at);
            TestWorld.Spawn("wood_wall", new Vector3(26f, 0f, 26f));
            MonsterAI ai = ZNetScene.instance.FindInstance(boarZ).GetComponent<MonsterAI>();
            Character boar = ai.GetComponent<Character>();

            // Scope 0 orders every creature around the given point. Only the boar counts, and the
            // wall is skipped. Mode 3 is reported as passive.
            Order(admin, 3, 0, at, ZDOID.None, "", Vector3.zero, 0f);
            Assert.Equal(new List<string> { "1 creature(s) ordered: passive." }, TestWorld.Shown(admin));
            GameHost.Run(4f);
            Assert.Equal(at, boarZ.GetPosition());
            // Clearing the stored command shows that it is put back to 3 within 2 s.
            boarZ.Set(Wave9Ccmd.KeyCmd, 0);
            GameHost.Run(2f);
            Assert.Equal(3, boarZ.GetInt(Wave9Ccmd.KeyCmd, 0));
            Assert.Null(ai.GetTargetCreature());

            // Scope 1 orders a single creature by its ID. Mode 1 needs a player name, and an empty
            // one is refused.
            Order(admin, 1, 1, Vector3.zero, boarZ.m_uid, "", Vector3.zero, 0f);
            Assert.Equal(new List<string> { "Pick a player for that order." }, TestWorld.Shown(admin));
            // The lowercase "carl" still finds Carl.
            Order(admin, 1, 1, Vector3.zero, boarZ.m_uid, "carl", Vector3.zero, 0f);
            GameHost.Run(10f);
            Assert.Same(carl.gameObject, ai.GetFollowTarget());
            Assert.True(Vector3.Distance(boarZ.GetPosition(), carl.transform.position) <= 3.01f);

            Vector3 post = new Vector3(-30f, 0f, 40f);
            carl.SetPosition(new Vector3(300f, 0f, 300f));
            // Mode 2 with a point and range sets the patrol flag, patrol point and random move
            // range. Carl is moved far away first, and the boar then stops following.
            Order(admin, 2, 1, Vector3.zero, boarZ.m_uid, "", post, 5f);
            Assert.True(boarZ.GetBool(ZDOVars.s_patrol, false));
            Assert.Equal(post, boarZ.GetVec3(ZDOVars.s_patrolPoint, Vector3.zero));
            Assert.Equal(5f, ai.m_randomMoveRange);
            Assert.False(boar.m_aiCannotTargetOthers);
            GameHost.Run(20f);
            Assert.Null(ai.GetFollowTarget());
            Assert.True(Vector3.Distance(boarZ.GetPosition(), post) <= 5.01f);

            // Mode 4 makes Bob the boar's target and stops it from targeting anything else.
            Order(admin, 4, 1, Vector3.zero, boarZ.m_uid, "Bob", Vector3.zero, 0f);
            Assert.Same(bob, ai.GetTargetCreature());
            Assert.True(boar.m_aiCannotTargetOthers);

            // Mode 0 reverts everything: no patrol, random move range back to 20, targeting
            // allowed again and no follow target.
            Order(admin, 0, 1, Vector3.zero, boarZ.m_uid, "", Vector3.zero, 0f);
            Assert.False(boarZ.GetBool(ZDOVars.s_patrol, true));
            Assert.Equal(20f, ai.m_randomMoveRange);
            Assert.False(boar.m_aiCannotTargetOthers);
            Assert.Null(ai.GetFollowTarget());

            Order(admin, 1, 1, Vector3.zero, boarZ.m_uid, "Bob", Vector3.zero, 0f);
            Assert.Same(bob.gameObject, ai.GetFollowTarget());
            // Switching from follow to passive clears the follow target.
            Order(admin, 3, 1, Vector3.zero, boarZ.m_uid, "", Vector3.zero, 0f);
            Assert.Null(ai.GetFollowTarget());

            // An area order with no creatures nearby is answered with a refusal.
            Order(admin, 3, 0, new Vector3(500f, 0f, 500f), ZDOID.None, "", Vector3.zero, 0f);
            Assert.Equal(new List<string> { "No creatures found for that order." }, TestWorld.Shown(admin));
        }
    }
}
