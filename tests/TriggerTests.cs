/*
 * Drives trigger rules through the panel RPCs: AP_SrvTrigSet creates, edits, disables and deletes
 * rules, AP_SrvTrigTest runs one rule on demand, and detectors for join, zone, boss, death, chat
 * and time fire rules as the host simulates frames. Rule builds a request, Rules decodes the
 * AP_TrigData reply, and Add and Guarded route through Set so that each returns the id of the rule
 * it just created. Results are read from what each peer was shown, from their outboxes and from
 * the plugin log.
 */
using System.Collections.Generic;
using System.Net;
using System.Linq;
using UnityEngine;
using Xunit;

namespace AdminPanelCompanion.Tests
{
    public class TriggerTests
    {
        /// <summary>
        /// Trigger kind codes, as written into a rule package.
        /// </summary>
        const int TJoin = 0, TZone = 1, TBoss = 2, TDeath = 3, TChat = 4, TTime = 5;

        /// <summary>
        /// Layout: version 1, op, id, name, enabled (always true here), trigger kind, parameter,
        /// role, first-only, cooldown seconds, action count, then the actions. As the tests use it,
        /// op 0 with an empty id creates a rule, op 0 with an existing id edits it, op 1 deletes
        /// and op 2 leaves the rule disabled.
        /// </summary>
        static ZPackage Rule(int op, string id, string name, int trig, string param, int role, bool first, int cd, params string[] acts)
        {
            ZPackage p = new ZPackage();
            p.Write(1); p.Write(op);
            p.Write(id); p.Write(name); p.Write(true); p.Write(trig); p.Write(param);
            p.Write(role); p.Write(first); p.Write(cd); p.Write(acts.Length);
            foreach (string a in acts) p.Write(a);
            return p;
        }

        // Each rule as "id name on fired".
        static List<string[]> Rules(ZPackage p)
        {
            // The reply starts with version 1 and the rule count; each rule's fields follow, and
            // after all the rules comes one long per rule, in the same order.
            Assert.Equal(1, p.ReadInt());
            int n = p.ReadInt();
            List<string[]> rules = new List<string[]>();
            for (int i = 0; i < n; i++)
            {
                string[] r = { p.ReadString(), p.ReadString(), p.ReadBool().ToString(), "" };
                // Skips trigger kind, parameter, role, first-only and cooldown; only the action
                // strings remain, and they are skipped next.
                p.ReadInt(); p.ReadString(); p.ReadInt(); p.ReadBool(); p.ReadInt();
                int acts = p.ReadInt();
                for (int j = 0; j < acts; j++) p.ReadString();
                rules.Add(r);
            }
            // The longs after the rule list fill the fourth slot in list order; once a rule has
            // been edited, this reads "0".
            foreach (string[] r in rules) r[3] = p.ReadLong().ToString();
            return rules;
        }

        static string Add(ZNetPeer admin, string name, int trig, string param, params string[] acts)
        {
            return Guarded(admin, name, trig, param, 0, false, 0, acts);
        }

        static string Guarded(ZNetPeer admin, string name, int trig, string param, int role, bool first, int cd, params string[] acts)
        {
            // Picks the new rule by name, so two rules with the same name would make Single throw.
            return Set(admin, Rule(0, "", name, trig, param, role, first, cd, acts)).Single(r => r[1] == name)[0];
        }

        static List<string[]> Set(ZNetPeer admin, ZPackage rule)
        {
            TestWorld.Send(admin, "AP_SrvTrigSet", rule);
            return Rules(TestWorld.Reply(admin, "AP_TrigData"));
        }

        [Fact]
        public void TriggerRulesEdit()
        {
            ZNetPeer admin = TestWorld.Start();
            // Bob stands far from the admin at x = 500, yet he still receives the broadcast, so
            // broadcasts are not limited by distance.
            ZNetPeer bob = GameHost.AddPeer(2002, "Steam_2", "Bob", new Vector3(500, 0, 0), 6002);
            string id = Add(admin, "Hello", TChat, "!hi", "message~Hi {player}", "broadcast~Welcome", "dance~x");
            // New rules get an eight-character id.
            Assert.Equal(8, id.Length);
            Assert.Contains("Trigger rule 'Hello' created.", TestWorld.Shown(admin));

            admin.m_outbox.Clear(); bob.m_outbox.Clear();
            TestWorld.Send(admin, "AP_SrvTrigTest", id);
            // A test run is sent to the admin as the player, so {player} becomes "Admin". The
            // unknown "dance" action is reported while the other actions still run.
            Assert.Equal(new[] { "Hi Admin", "Welcome", "Test of 'Hello': message:ok, broadcast:ok, dance:unknown action" }, TestWorld.Shown(admin));
            Assert.Equal(new[] { "Welcome" }, TestWorld.Shown(bob));

            admin.m_outbox.Clear();
            // An empty name and actions that are only whitespace are each refused with a message
            // and no rule is stored.
            TestWorld.Send(admin, "AP_SrvTrigSet", Rule(0, "", "", TJoin, "", 0, false, 0, "message~x"));
            TestWorld.Send(admin, "AP_SrvTrigSet", Rule(0, "", "Empty", TJoin, "", 0, false, 0, " ", "\n"));
            Assert.Equal(new[] { "A trigger rule needs a name.", "A trigger rule needs at least one action." }, TestWorld.Shown(admin));
            Assert.Equal("False", Set(admin, Rule(2, id, "", 0, "", 0, false, 0)).Single()[2]);
            // Editing by id keeps that id, takes the new name and enabled flag, and resets the
            // last count to 0.
            Assert.Equal(new[] { id, "Hello2", "True", "0" }, Set(admin, Rule(0, id, "Hello2", TChat, "!hi", 0, false, 0, "message~x")).Single());
            Assert.Empty(Set(admin, Rule(1, id, "", 0, "", 0, false, 0)));
            admin.m_outbox.Clear();
            TestWorld.Send(admin, "AP_SrvTrigList");
            Assert.Empty(Rules(TestWorld.Reply(admin, "AP_TrigData")));
        }

        static void Say(ZNetPeer p, string text)
        {
            // Sends the text as the peer's chat, then runs half a second so the chat detector sees
            // it before the test goes on.
            GameHost.Deliver(p.m_uid, 0L, ZDOID.None, "ChatMessage", Vector3.zero, 1, p.m_playerName, text);
            GameHost.Run(0.5f);
        }

        [Fact]
        public void TriggersFireOnEveryDetector()
        {
            // The boss prefab sets the "defeated_eikthyr" key, which the boss trigger's "eikthyr"
            // parameter is expected to match.
            ZNetPeer admin = TestWorld.Start(() => TestWorld.Prefab("Eikthyr", typeof(Character)).GetComponent<Character>().m_defeatSetGlobalKey = "defeated_eikthyr");
            Add(admin, "J", TJoin, "", "message~Hi {player}");
            Add(admin, "Z", TZone, "aren", "message~In {zone}");
            Add(admin, "B", TBoss, "eikthyr", "broadcast~{boss} down");
            Add(admin, "D", TDeath, "", "broadcast~{player} died");
            Add(admin, "C", TChat, "!help", "message~Ask");
            Add(admin, "T", TTime, "06:00", "broadcast~Morning");
            // Zone "Arena" is centred at x = 300 with radius 10; Bob starts at x = 200, outside
            // it.
            TestWorld.Send(admin, "AP_SrvRzoneSet", ZonesTests.ZoneSet(0, new Wave9Rzone.Zone { Name = "Arena", Cx = 300, R = 10 }));
            ZNetPeer bob = GameHost.AddPeer(2002, "Steam_2", "Bob", new Vector3(200, 0, 0), 6002);
            // Bob announces a companion, and his join message arrives within the following three
            // seconds.
            GameHost.Deliver(2002, "AP_SrvHello");
            GameHost.Run(3f);
            ZNetPeer carl = GameHost.AddPeer(2003, "Steam_3", "Carl", new Vector3(200, 0, 0), 6003);
            GameHost.Run(6f);
            Assert.Equal(new[] { "Hi Bob" }, TestWorld.Shown(bob));
            // Carl never sends AP_SrvHello; after six seconds he has been shown nothing, and the
            // final check expects his join message only after the further run.
            Assert.Empty(TestWorld.Shown(carl));
            GameHost.Run(6f);

            // Moving to x = 300 places Bob inside Arena, so only he is shown the zone message.
            ZNet.instance.MovePeer(2002, new Vector3(300, 0, 0));
            GameHost.Run(2f);
            TestWorld.Spawn("Eikthyr", new Vector3(210, 0, 0));
            GameHost.Deliver(2002, "SetGlobalKey", "defeated_eikthyr");
            ZDOMan.instance.GetZDO(bob.m_characterID).Set("dead", true);
            Say(carl, "nothing");
            // "nothing" does not fire the rule, while "need !HELP" does, so the match ignores case
            // and may sit anywhere in the text. The reply goes only to the speaker.
            Say(carl, "need !HELP");
            // Shifts the net time start against Time.time so the world clock reaches 06:00 within
            // the next run, as the "Morning" line expected below shows.
            ZNet.instance.m_netTimeStart = 447 - Time.time;
            GameHost.Run(6f);
            Assert.Equal(new[] { "Hi Bob", "In Arena", "eikthyr down", "Bob died", "Morning" }, TestWorld.Shown(bob));
            Assert.Equal(new[] { "Hi Carl", "eikthyr down", "Bob died", "Ask", "Morning" }, TestWorld.Shown(carl));
        }

        /// <summary>
        /// Registers a Wood item and a Rested effect, then adds Bob at x = 200, who sends
        /// AP_SrvHello, and Carl at x = -200, who does not.
        /// </summary>
        static ZNetPeer Items(out ZNetPeer bob, out ZNetPeer carl)
        {
            ZNetPeer admin = TestWorld.Start();
            ObjectDB db = GameHost.Root.AddComponent<ObjectDB>();
            GameObject wood = new GameObject("Wood"); wood.AddComponent<ItemDrop>(); db.AddItem(wood);
            StatusEffect rested = ScriptableObject.CreateInstance<SE_Stats>(); rested.name = "Rested"; db.m_StatusEffects.Add(rested);
            bob = GameHost.AddPeer(2002, "Steam_2", "Bob", new Vector3(200, 0, 0), 6002);
            carl = GameHost.AddPeer(2003, "Steam_3", "Carl", new Vector3(-200, 0, 0), 6003);
            GameHost.Deliver(2002, "AP_SrvHello");
            return admin;
        }

        [Fact]
        public void TriggerActions()
        {
            ZNetPeer bob, carl, admin = Items(out bob, out carl);
            // The event is registered in lower case, but the rule names it in upper case, and it
            // still starts.
            RandEventSystem.instance.m_events.Add(new RandomEvent { m_name = "army_eikthyr" });
            FeatureStore.Table("warps")["Home"] = Wave9.Pack(Wave9.Vec(new Vector3(7, 8, 9)), "1");
            HttpListener hook = TestWorld.Webhook();
            Add(admin, "Go", TChat, "!go", "teleport~100,5,200", "event~ARMY_EIKTHYR", "give~Wood:5", "effect~Rested");
            Add(admin, "Home", TChat, "!home", "teleport~home", "discord~{player} went \"home\"", "teleport~nowhere");
            Say(bob, "!go"); Say(carl, "!go"); Say(bob, "!home");

            // Bob gets two teleports in order: first the coordinates from "!go", then the "Home"
            // warp from "!home".
            var tp = bob.m_outbox.Where(m => m.Method == "RPC_TeleportPlayer").ToList();
            Assert.Equal(bob.m_characterID, tp[0].TargetZDO);
            Assert.Equal(new Vector3(100, 5, 200), tp[0].GetParameters().ReadVector3());
            Assert.Equal(new Vector3(7, 8, 9), tp[1].GetParameters().ReadVector3());
            RandomEvent ev = RandEventSystem.instance.GetActiveEvent();
            // The active event sits at Carl's x = -200, because his "!go" was the last to start
            // it.
            Assert.Equal(("army_eikthyr", -200f), (ev.m_name, ev.m_pos.x));
            ZPackage give = TestWorld.Last(bob, "AP_GiveItem");
            Assert.Equal(new object[] { "Wood", 5, 1 }, new object[] { give.ReadString(), give.ReadInt(), give.ReadInt() });
            Assert.Equal("Rested".GetStableHashCode(), TestWorld.Last(bob, "AP_ApplySE").ReadInt());
            // Carl has no companion, so give and effect are reported as undeliverable while
            // teleport and event still succeed.
            Assert.Contains(TestWorld.Log, l => l.EndsWith("'Go' fired for Carl (Steam_3): teleport:ok, event:ok, give:no companion on that client, effect:no companion on that client"));
            // The warp lookup finds "Home" from "home"; an unknown warp fails only its own action.
            Assert.Contains(TestWorld.Log, l => l.EndsWith("'Home' fired for Bob (Steam_2): teleport:ok, discord:queued, teleport:unknown warp"));
            // The discord action posts an embed titled "Trigger" to the webhook, with the quotes
            // in the rendered text escaped in the JSON.
            Assert.Equal("{\"embeds\":[{\"title\":\"Trigger\",\"description\":\"Bob went \\\"home\\\"\",\"color\":5793266}]}",
                TestWorld.NextPost(hook));
            hook.Stop();
        }

        [Fact]
        public void TriggerGuards()
        {
            ZNetPeer bob, carl, admin = Items(out bob, out carl);
            // Role 1 rules answer only the admin and role 2 rules answer only other players, as
            // the shown texts checked at the end prove.
            Guarded(admin, "Adm", TChat, "!a", 1, false, 0, "message~admin");
            Guarded(admin, "Pl", TChat, "!a", 2, false, 0, "message~player");
            Guarded(admin, "Cd", TChat, "!c", 0, false, 60, "message~cd");
            Guarded(admin, "Once", TChat, "!o", 0, true, 0, "message~once");
            // A first-only give to Carl, who has no companion yet, does not use up his one fire:
            // the give is sent after he says hello.
            Guarded(admin, "Gift", TChat, "!g", 0, true, 0, "give~Wood");
            Add(admin, "Dd", TDeath, "", "message~ouch");
            Say(admin, "!a"); Say(bob, "!a");
            Say(bob, "!c"); Say(bob, "!c"); Say(bob, "!o"); Say(carl, "!g");
            ZDO body = ZDOMan.instance.GetZDO(bob.m_characterID);
            // Seventy frames that alternate dead and alive make 35 deaths, more than the
            // 30-per-minute limit, so the rest are dropped and logged.
            for (int i = 0; i < 70; i++) { body.Set("dead", i % 2 == 0); GameHost.Frame(0.1f); }
            Assert.Contains(TestWorld.Log, l => l.EndsWith("Trigger 'Dd' hit its 30/minute limit - further fires dropped."));
            // After the minute has passed, the 60 s cooldown and the death limit are free again,
            // but the first-only rule stays spent.
            GameHost.Run(61f);
            GameHost.Deliver(2003, "AP_SrvHello");
            Say(bob, "!c"); Say(bob, "!o"); Say(carl, "!g");
            body.Set("dead", true); GameHost.Frame(0.1f);
            GameHost.Run(31f);
            Say(carl, "!g");
            Assert.Equal(new[] { "admin" }, TestWorld.Shown(admin).Where(t => t == "admin" || t == "player"));
            List<string> shown = TestWorld.Shown(bob);
            Assert.Equal(new[] { "player", "cd", "once", "cd" }, shown.Where(t => t != "ouch"));
            // Thirty deaths from the first minute, plus one after the wait.
            Assert.Equal(31, shown.Count(t => t == "ouch"));
            // Only one give ever reaches Carl, even though he says "!g" again.
            Assert.Single(carl.m_outbox, m => m.Method == "AP_GiveItem");
        }
    }
}
