/*
 * Exercises the companion plugin's startup and its permission gate against a simulated game host.
 * A module initializer hooks the logger before any test runs, so every line the plugin logs in
 * this process is collected, and the config path in force when the first registration patch
 * reports is remembered. Each test starts a TestWorld, adds peers, writes roles.tsv or the admin
 * list, sends panel RPCs, and then checks replies, the audit log or stored tables to see who was
 * served and who was refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;
using Xunit;

namespace AdminPanelCompanion.Tests
{
    public class StartTests
    {
        // The loader creates the plugin once per process: its config entries and patches come with the
        // first start, so every line logged in this process is kept, with the first plugin's config path.
        private static readonly List<string> Ever = new List<string>();
        /// <summary>
        /// Set only once, from the log handler, so the start test can read the first plugin's cfg
        /// even after later starts have moved Paths.ConfigPath.
        /// </summary>
        private static string _firstConfigDir;

        /// <summary>
        /// A module initializer runs when the assembly loads, ahead of every test, so the startup
        /// lines of the first plugin are never missed.
        /// </summary>
        [ModuleInitializer]
        internal static void WatchLog()
        {
            BepInEx.Logging.Logger.LineLogged += (level, text) =>
            {
                // The handler fills the list while the start test takes a snapshot of it at the
                // same lock, so neither one sees a half-updated list.
                lock (Ever)
                {
                    if (_firstConfigDir == null && text.Contains("Patch CompanionRpcRegistration")) _firstConfigDir = Paths.ConfigPath;
                    Ever.Add(text);
                }
            };
        }

        /// <summary>
        /// Every route the start test expects registered after startup; a route left out of this
        /// array simply goes unchecked.
        /// </summary>
        private static readonly string[] PanelRpcs =
        {
            "AP_SrvZownReq", "AP_SrvZownMove", "AP_SrvOvlReq", "AP_SrvProvScan", "AP_SrvProgList", "AP_SrvProgReq",
            "AP_SrvWdiffSets", "AP_SrvWdiffRun", "AP_SrvWdiffRestore", "AP_SrvBasesScan", "AP_SrvBasesAct",
            "AP_SrvBasesSnaps", "AP_SrvBasesRestore", "AP_SrvLocrScan", "AP_SrvLocrReset", "AP_SrvRzoneList",
            "AP_SrvRzoneSet", "AP_SrvTrigList", "AP_SrvTrigSet", "AP_SrvTrigTest", "AP_SrvUndoList", "AP_SrvUndoDo",
            "AP_SrvJournal", "AP_SrvTakenBack", "AP_SrvSefList", "AP_SrvSefSet", "AP_SrvSefApply", "AP_SrvEncSummon",
            "AP_SrvEncReq", "AP_SrvEncPost", "AP_SrvCcmd", "AP_SrvHello", "AP_GiveItem", "AP_ApplySE",
        };

        /// <summary>
        /// The character stands at (20, 0, 20) and its id is uid + 4000, so the death row later
        /// reads "20|0|20" for this position.
        /// </summary>
        private static ZNetPeer Peer(long uid, string id, string name)
        {
            return GameHost.AddPeer(uid, id, name, new Vector3(20f, 0f, 20f), uid + 4000L);
        }

        /// <summary>
        /// Overwrites roles.tsv outright with tab-separated "id, roles" rows, so whatever a test
        /// wrote earlier is dropped.
        /// </summary>
        private static void Roles(string rows)
        {
            Directory.CreateDirectory(FeatureStore.DataDir);
            File.WriteAllText(Path.Combine(FeatureStore.DataDir, "roles.tsv"), rows);
        }

        private static string[] Audit()
        {
            string path = Path.Combine(FeatureStore.DataDir, "audit.log");
            // A missing audit.log counts as no lines, so a test where nothing was audited still
            // gets an array to assert on.
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        [Fact]
        public void Start_BindsConfigAppliesPatchesRegistersRpcsAndTicksEachFrame()
        {
            // One wood_wall prefab with a Piece component is registered and one is spawned, which
            // is what the census reply is later checked against.
            ZNetPeer admin = TestWorld.Start(() => TestWorld.Prefab("wood_wall", typeof(Piece)));
            TestWorld.Spawn("wood_wall", new Vector3(5f, 0f, 5f));

            Assert.Contains("WebhookUrl", File.ReadAllText(Path.Combine(Paths.ConfigPath, "AdminPanelCompanion.cfg")));
            // Defaults are read from the first plugin's cfg, because the config entries were bound
            // only when the plugin first started.
            string first = File.ReadAllText(Path.Combine(_firstConfigDir, "AdminPanelCompanion.cfg"));
            Assert.Contains("Round3ScanBudgetMs = 6", first);
            Assert.Contains("EnableItemProvenance = true", first);
            List<string> ever;
            lock (Ever) ever = new List<string>(Ever);
            foreach (string patch in new[] { "CompanionRpcRegistration", "Wave9RpcRegistration", "Wave1ChatWatch", "Wave5AreaProtection", "Wave9RzoneClientRules" })
                Assert.Contains(ever, l => l.EndsWith("Patch " + patch + ": active."));
            // Scans the whole process log, so a failed patch or registration from any earlier
            // start also fails this test.
            Assert.DoesNotContain(ever, l => l.Contains("NOT active") || l.Contains("init failed") || l.Contains("registration failed"));
            foreach (string rpc in PanelRpcs) Assert.True(ZRoutedRpc.instance.IsRegistered(rpc), rpc);

            // the census runs in the frames' scanner steps, not in the request
            GameHost.Deliver(admin.m_uid, "AP_SrvZownReq");
            // No reply yet right after the request; the census is built in the scanner steps, and
            // only the one-second run lets those frames happen.
            Assert.Null(TestWorld.Reply(admin, "AP_ZownData"));
            GameHost.Run(1f);
            ZPackage census = TestWorld.Reply(admin, "AP_ZownData");
            Assert.NotNull(census);
            // The reply's first int is expected to be 1 in this world of a single spawned wall.
            Assert.Equal(1, census.ReadInt());

            // the core tick watches deaths: a peer's character turning dead is stored on the next frame
            ZNetPeer bob = Peer(1002L, "Steam_2", "Bob");
            // Marks the character's ZDO as dead; one 0.1 s frame is enough for the core tick to
            // record the death.
            ZDOMan.instance.GetZDO(bob.m_characterID).Set("dead", true);
            GameHost.Frame(0.1f);
            string deaths = File.ReadAllText(Path.Combine(FeatureStore.DataDir, "deaths.tsv"));
            Assert.Contains("Steam_2|Bob|20|0|20|0", deaths);
        }

        [Fact]
        public void Builder_IsRefusedModeratorActionAndGrantedBuilderOne()
        {
            ZNetPeer admin = TestWorld.Start();
            ZNetPeer bob = Peer(1002L, "Steam_2", "Bob");
            // The builder role lacks the zone-ownership request but may list restricted zones.
            Roles("Steam_2\tbuilder\n");

            TestWorld.Send(bob, "AP_SrvZownReq");
            // A refused request sends the peer nothing at all, while still writing a Refused line
            // to the audit.
            Assert.Empty(bob.m_outbox);
            Assert.Contains(Audit(), l => l.EndsWith("|Steam_2|Bob|Refused|AP_SrvZownReq"));
            TestWorld.Send(admin, "AP_SrvZownReq");
            Assert.NotNull(TestWorld.Reply(admin, "AP_ZownData"));

            TestWorld.Send(bob, "AP_SrvRzoneList");
            ZPackage zones = TestWorld.Reply(bob, "AP_RzoneData");
            Assert.NotNull(zones);
            // The zone list reply starts with 1, then a count of 0, since no zones have been set.
            Assert.Equal(1, zones.ReadInt());
            Assert.Equal(0, zones.ReadInt());
        }

        [Fact]
        public void Stranger_GetsNothingAndOnlyAuditedRefusalsAreLogged()
        {
            TestWorld.Start();
            ZNetPeer eve = Peer(1003L, "Steam_3", "Eve");
            TestWorld.Send(eve, "AP_SrvRzoneList");
            // Both requests are refused, but only AP_SrvOvlReq is audited, so the audit log holds
            // exactly one line.
            TestWorld.Send(eve, "AP_SrvOvlReq", Pkg(1, 63));
            Assert.Empty(eve.m_outbox);
            string[] audit = Audit();
            Assert.Single(audit);
            Assert.EndsWith("|Steam_3|Eve|Refused|AP_SrvOvlReq", audit[0]);
        }

        [Fact]
        public void Permissions_AdminByBareIdOrAsListenHost_RolesByBareIdCommaSeparated()
        {
            TestWorld.Start();
            // The admin list holds the bare id while the peer's id carries the "Steam_" prefix,
            // and access is still expected to be granted.
            ZNet.instance.m_adminList.Add("76561198000000009");
            ZNetPeer bare = Peer(1009L, "Steam_76561198000000009", "Bare");
            ZNetPeer both = Peer(1010L, "Steam_76561198000000010", "Both");
            // Spaces around the comma are expected to be trimmed, so both roles apply, and
            // together they grant the zone and trigger lists.
            Roles("76561198000000010\t moderator , builder\n");
            TestWorld.Send(bare, "AP_SrvZownReq");
            Assert.NotNull(TestWorld.Reply(bare, "AP_ZownData"));
            TestWorld.Send(both, "AP_SrvZownReq");
            TestWorld.Send(both, "AP_SrvTrigList");
            Assert.NotNull(TestWorld.Reply(both, "AP_ZownData"));
            Assert.NotNull(TestWorld.Reply(both, "AP_TrigData"));

            // the listen host's own panel calls the server in its own process
            TestWorld.Start(dedicated: false);
            ZPackage got = null;
            ZRoutedRpc.instance.Register<ZPackage>("AP_RzoneData", (s, p) => got = p);
            ZRoutedRpc.instance.InvokeRoutedRPC("AP_SrvRzoneList");
            Assert.NotNull(got);
        }

        /// <summary>
        /// Writes each value as an int, in argument order.
        /// </summary>
        private static ZPackage Pkg(params int[] values)
        {
            ZPackage p = new ZPackage();
            foreach (int v in values) p.Write(v);
            return p;
        }
    }
}
