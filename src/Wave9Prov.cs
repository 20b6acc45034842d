/*
 * Stamps each item the admin panel hands out with a serial backed by a grant ledger, and later
 * searches the world for suspicious holdings of those serials. On the server, BeforeGrant and
 * StampServerDrop call Record, which appends a ledger line and returns a stamp string. BeforeGrant
 * sends that stamp to the receiving client, where OnStamp queues it so ApplyPending can write it
 * into the next matching item. A scan request starts a Wave9Scan walk through Visit and asks
 * modded clients for their stamped items through OnInvReq and OnInvData, all feeding one shared
 * ScanState. Tick calls FinishScan once the walk is done and the clients have answered or run out
 * of time; FinishScan turns the holdings into findings and replies to the requester.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace AdminPanelCompanion
{
    // Item provenance.
    //
    // Every item the panel creates - give, item set, bulk pack, item forge, offline grant, or
    // an Items-tab drop - is stamped with a serial that is written into the item's own custom
    // data, and the grant goes into a ledger.
    //
    // The serial rides in custom data under a key the companion reserves; the human-readable
    // provenance stays on the grant record in the ledger.
    //
    // The scan that reads the marks back is Wave9Scan (one budgeted walk of every loaded record)
    // plus one reply RPC per modded client, which reports the same key from its inventory.
    // It reports findings, not verdicts:
    //   - a non-stackable item whose serial is held more than once,
    //   - a serial with more units in the world than its recorded grant amount,
    //   - a player holding a serial no admin recorded handing to them,
    //   - a serial the ledger does not know.
    internal static class Wave9Prov
    {
        /// <summary>
        /// Reserved custom-data key. Its value is a stamp of the form version|serial|adminId|ticks,
        /// and the serial may carry a per-item suffix such as abc123def456.2.
        /// </summary>
        internal const string CustomKey = "ap_prov";

        private const string Log = "w9_prov";
        private const string Label = "provenance";

        /// <summary>
        /// Maximum number of trailing ledger lines read on load; reaching it marks the ledger as
        /// truncated.
        /// </summary>
        private const int LedgerLoad = 20000;
        /// <summary>
        /// Seconds a pending stamp waits on the client for a matching item before PrunePending
        /// drops it.
        /// </summary>
        private const float PendingSeconds = 10f;
        /// <summary>
        /// Seconds the scan waits for client replies after the world walk finishes.
        /// </summary>
        private const float ClientWaitSeconds = 8f;
        /// <summary>
        /// FindingCap limits the findings written to the reply, whose full count is still sent.
        /// PrefabCap limits the prefab list, and ClientItemCap limits the items one client reports.
        /// </summary>
        private const int FindingCap = 120;
        private const int PrefabCap = 200;
        private const int ClientItemCap = 400;

        /// <summary>
        /// Finding kinds are sent to the panel as a byte, one for each rule in FinishScan: copy,
        /// over-grant, unrecorded holder and unknown serial.
        /// </summary>
        private const byte FindCopy = 1;
        private const byte FindOverGrant = 2;
        private const byte FindUnrecorded = 3;
        private const byte FindUnknown = 4;

        /// <summary>
        /// Stays null until Init binds it, and StampingOn treats null as enabled.
        /// </summary>
        private static ConfigEntry<bool> _enabled;

        /// <summary>
        /// Grants keyed by serial, rebuilt from the log by EnsureLedger and extended by Record; a
        /// later line for the same serial replaces the earlier one.
        /// </summary>
        private static Dictionary<string, Grant> _ledger;
        /// <summary>
        /// Data directory the ledger was loaded for; when it changes, the ledger is reloaded.
        /// </summary>
        private static string _ledgerDir;
        private static HashSet<string> _grantTargets;   // recorded receivers, both the full and the bare id
        /// <summary>
        /// Smallest nonzero grant time among loaded grants, or long.MaxValue when there is none.
        /// Together with _ledgerTruncated, it lets FinishScan skip serials older than the loaded
        /// tail.
        /// </summary>
        private static long _ledgerOldest;
        private static bool _ledgerTruncated;

        /// <summary>
        /// The scan in progress, or null; only one scan exists at a time.
        /// </summary>
        private static ScanState _scan;
        /// <summary>
        /// Incremented for each scan and echoed back by clients, so a reply carrying another scan's
        /// token is dropped.
        /// </summary>
        private static int _token;

        internal static void Init()
        {
            ConfigFile cfg = CompanionPlugin.Instance != null ? CompanionPlugin.Instance.Config : null;
            if (cfg != null)
            {
                _enabled = cfg.Bind("Features", "EnableItemProvenance", true,
                    "Stamp every item the admin panel creates (give, kits, bulk packs, item forge, offline grants, Items-tab drops) with a serial in the item's custom data, and keep a grant ledger, so the Provenance scan can find duplicates. Metadata only: vanilla ignores it.");
            }
            // Registers the scan RPC name with the role string moderator; OnScanReq checks the
            // sender with Wave9.Can under the same name.
            CompanionPlugin.RegisterAuditedRpc("AP_SrvProvScan", "moderator");
        }

        internal static void Register(ZRoutedRpc r)
        {
            // The scan request carries no payload; the other three RPCs carry packages that start
            // with version 1.
            r.Register("AP_SrvProvScan", new Action<long>(OnScanReq));
            r.Register<ZPackage>("AP_ProvStamp", new Action<long, ZPackage>(OnStamp));
            r.Register<ZPackage>("AP_ProvInvReq", new Action<long, ZPackage>(OnInvReq));
            r.Register<ZPackage>("AP_ProvInvData", new Action<long, ZPackage>(OnInvData));
        }

        /// <summary>
        /// Expires pending stamps on every call. The scan finishes only after the walk callback has
        /// set WorldDone, and then only once every asked client has answered or ClientDeadline has
        /// passed.
        /// </summary>
        internal static void Tick()
        {
            PrunePending();
            if (_scan != null && _scan.WorldDone)
            {
                if (Time.unscaledTime >= _scan.ClientDeadline || _scan.Answered >= _scan.Asked)
                    FinishScan();
            }
        }

        private static bool StampingOn
        {
            get { return _enabled == null || _enabled.Value; }
        }

        // ----------------------------------------------------------------- ledger

        // The ledger is read once per world and appended to thereafter.
        private static void EnsureLedger()
        {
            // The ledger is assigned before the read, so a failed read leaves an empty ledger that
            // is not retried for this world.
            if (_ledger != null && _ledgerDir == FeatureStore.DataDir) return;
            _ledgerDir = FeatureStore.DataDir;
            _ledger = new Dictionary<string, Grant>(StringComparer.Ordinal);
            _grantTargets = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // Reads at most the last LedgerLoad lines. Getting exactly that many is taken as
                // truncation, because older lines may exist before the tail.
                List<string> lines = FeatureStore.Tail(Log, LedgerLoad);
                for (int i = 0; i < lines.Count; i++) AddLedgerLine(lines[i]);
                _ledgerTruncated = lines.Count >= LedgerLoad;
                // Stays long.MaxValue when no grant has a positive tick count.
                _ledgerOldest = long.MaxValue;
                foreach (Grant g in _ledger.Values)
                    if (g.Ticks > 0 && g.Ticks < _ledgerOldest) _ledgerOldest = g.Ticks;
            }
            catch (Exception e)
            {
                CompanionPlugin.FeatureLog("Provenance ledger could not be read: " + e.Message);
            }
        }

        private static void AddLedgerLine(string line)
        {
            // Splits a packed line into nine columns, in the order Record writes them. A line
            // without a serial is ignored, and an amount or tick value that is not a number parses
            // to 0.
            string[] cols = Wave9.Unpack(line, 9);
            if (cols[0].Length == 0) return;
            Grant g = new Grant
            {
                Serial = cols[0], AdminId = cols[1], AdminName = cols[2], TargetId = cols[3],
                TargetName = cols[4], Prefab = cols[5], Amount = Wave9.ParseInt(cols[6], 0),
                Ticks = Wave9.ParseLong(cols[7], 0), Source = cols[8]
            };
            _ledger[g.Serial] = g;
            // Keeps both the full and the bare receiver id, so a holder id in either form matches
            // in FinishScan. Ground drops add the literal ground, and host grants add HOST.
            if (g.TargetId.Length > 0)
            {
                _grantTargets.Add(g.TargetId);
                _grantTargets.Add(CompanionPlugin.FeatureBareId(g.TargetId));
            }
        }

        private static string Record(long sender, string adminName, string targetId, string targetName,
            string prefab, int amount, string source)
        {
            EnsureLedger();
            // The serial is the first 12 hex digits of a new GUID in N format, which has no
            // hyphens.
            string serial = Guid.NewGuid().ToString("N").Substring(0, 12);
            // A zero sender means the offline queue issued the grant, so the admin id is the
            // literal queue.
            string adminId = sender != 0 ? CompanionPlugin.SenderPlatformId(sender) : "queue";
            long ticks = DateTime.UtcNow.Ticks;
            string line = Wave9.Pack(serial, adminId, adminName, targetId, targetName,
                prefab, Wave9.I(amount), Wave9.I(ticks), source);
            // A failed append is ignored. The grant still enters the in-memory ledger below, but
            // it will be absent after the next reload.
            try { FeatureStore.Append(Log, line); } catch (Exception) { }
            AddLedgerLine(line);
            // The stamp format is version|serial|adminId|ticks. SerialOf, WithIndex and StampTicks
            // read fields 1 and 3 by position, so this order must stay.
            return "1|" + serial + "|" + adminId + "|" + Wave9.I(ticks);
        }

        // ------------------------------------------------------ stamping sources

        // Server side, called by every panel grant before the item is sent. Records the grant,
        // pushes the stamp to the receiving client and returns the serial, or "" when the
        // feature is off or the target is neither a connected peer nor the host.
        internal static string BeforeGrant(long sender, long targetUid, string prefab, int amount, string source)
        {
            // Returns no serial on clients, and for a zero target, an empty prefab or a
            // nonpositive amount, so nothing is recorded in those cases.
            if (!StampingOn || !Wave9.IsServer || targetUid == 0 || string.IsNullOrEmpty(prefab) || amount <= 0)
                return "";
            try
            {
                ZNetPeer peer = Wave9.PeerByUid(targetUid);
                string targetId, targetName;
                if (peer != null)
                {
                    targetId = Wave9.PeerId(peer);
                    targetName = peer.m_playerName ?? "?";
                }
                else if (Wave9.IsHostUid(targetUid))
                {
                    // Host grants are recorded under the fixed id HOST, which FinishScan exempts
                    // from the unrecorded-holder rule.
                    targetId = "HOST";
                    targetName = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "host";
                }
                else
                {
                    return "";
                }
                string who = sender != 0 ? CompanionPlugin.SenderDisplayName(sender) : "offline queue";
                string record = Record(sender, who, targetId, targetName, prefab, amount, source);
                // The payload is version 1, prefab, amount and stamp, matching the read order in
                // OnStamp.
                ZPackage pkg = new ZPackage();
                pkg.Write(1);
                pkg.Write(prefab);
                pkg.Write(amount);
                pkg.Write(record);
                ZRoutedRpc.instance.InvokeRoutedRPC(targetUid, "AP_ProvStamp", pkg);
                // Returns the bare serial, without the per-item index that the client appends.
                return SerialOf(record);
            }
            catch (Exception e)
            {
                Wave9.ThrottledLog("prov-before", "Provenance stamp for " + prefab + " failed (the grant still goes out): " + e.Message);
                return "";
            }
        }

        internal static string SerialOf(string stamp)
        {
            // Returns field 1 of the stamp, or empty for null or for a stamp without a separator.
            string[] f = (stamp ?? "").Split(new char[] { '|' });
            if (f.Length < 2) return "";
            return f[1];
        }

        /// <summary>
        /// Appends .k to the serial field: with k = 2, 1|abc|id|t becomes 1|abc.2|id|t. A stamp
        /// without a separator comes back unchanged.
        /// </summary>
        internal static string WithIndex(string stamp, int k)
        {
            string[] f = (stamp ?? "").Split(new char[] { '|' });
            if (f.Length < 2) return stamp;
            f[1] = f[1] + "." + k.ToString(CultureInfo.InvariantCulture);
            return string.Join("|", f);
        }

        // Server side, for Items-tab "Drop here": the item exists only now, so it can be stamped
        // without waiting for anything.
        internal static void StampServerDrop(long sender, ItemDrop.ItemData data, string prefab)
        {
            if (!StampingOn || data == null) return;
            try
            {
                // The target is the literal ground and the amount is the dropped stack, at least
                // 1. The index is 1 because this single item is the only holder.
                string record = Record(sender, CompanionPlugin.SenderDisplayName(sender), "ground", "ground",
                    prefab, Math.Max(1, data.m_stack), "drop");
                if (data.m_customData == null) data.m_customData = new Dictionary<string, string>();
                data.m_customData[CustomKey] = WithIndex(record, 1);
            }
            catch (Exception) { }
        }

        // ------------------------------------------------------------- client side

        // Pending marks from the server, matched by prefab against items this client receives.
        // Expiring rather than unlimited keeps a grant that never arrived from marking an
        // unrelated later pickup.
        private static readonly List<Pending> PendingStamps = new List<Pending>();

        /// <summary>
        /// Remaining counts the units still expected for this mark, Index is the last per-item
        /// suffix handed out, and Expires is an unscaledTime deadline.
        /// </summary>
        private sealed class Pending
        {
            public string Prefab;
            public string Stamp;
            public int Remaining;
            public int Index;
            public float Expires;
        }

        private static void OnStamp(long sender, ZPackage pkg)
        {
            // Only stamps sent by the server are accepted.
            if (!Wave9.FromServer(sender)) return;
            try
            {
                if (pkg.ReadInt() != 1) return;
                string prefab = pkg.ReadString();
                int amount = pkg.ReadInt();
                string stamp = pkg.ReadString();
                if (string.IsNullOrEmpty(prefab) || string.IsNullOrEmpty(stamp) || amount <= 0) return;
                // At 64 pending marks, the oldest is dropped to make room.
                if (PendingStamps.Count >= 64) PendingStamps.RemoveAt(0);
                PendingStamps.Add(new Pending { Prefab = prefab, Stamp = Wave9.Clean(stamp, 96),
                    Remaining = amount, Expires = Time.unscaledTime + PendingSeconds });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Removes marks that are expired or used up. ApplyPending also skips such marks, so
        /// pruning only keeps the list short.
        /// </summary>
        private static void PrunePending()
        {
            if (PendingStamps.Count == 0) return;
            float now = Time.unscaledTime;
            PendingStamps.RemoveAll(delegate(Pending p) { return p.Expires < now || p.Remaining <= 0; });
        }

        // Stamps a received item with the first matching pending mark; harmless when nothing
        // matches.
        internal static void ApplyPending(ItemDrop.ItemData data)
        {
            if (data == null || PendingStamps.Count == 0 || data.m_dropPrefab == null) return;
            try
            {
                string prefab = Utils.GetPrefabName(data.m_dropPrefab);
                float now = Time.unscaledTime;
                for (int i = 0; i < PendingStamps.Count; i++)
                {
                    Pending p = PendingStamps[i];
                    // The first live mark for the same prefab name wins; marks for other prefabs
                    // stay queued.
                    if (p.Remaining <= 0 || p.Expires < now || p.Prefab != prefab) continue;
                    if (data.m_customData == null) data.m_customData = new Dictionary<string, string>();
                    // Each matched item gets the next index, so three single swords from one grant
                    // carry .1, .2 and .3 and stay distinct in FinishScan.
                    data.m_customData[CustomKey] = WithIndex(p.Stamp, ++p.Index);
                    // A whole stack consumes its size. A grant of 50 that arrives as one stack of
                    // 50 brings Remaining to 0, and the mark is removed at once.
                    p.Remaining -= Math.Max(1, data.m_stack);
                    if (p.Remaining <= 0) PendingStamps.RemoveAt(i);
                    return;
                }
            }
            catch (Exception) { }
        }

        // ---------------------------------------------- client inventory report

        // Server asked this client for its stamped inventory items. The panel's finding text
        // says the report came from the client.
        private static void OnInvReq(long sender, ZPackage pkg)
        {
            if (!Wave9.FromServer(sender)) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            int token;
            try
            {
                // Reads the version and the scan token. If either read fails, no reply is sent,
                // and the server then waits for its deadline.
                if (pkg.ReadInt() != 1) return;
                token = pkg.ReadInt();
            }
            catch (Exception) { return; }
            List<ItemDrop.ItemData> found = new List<ItemDrop.ItemData>();
            int considered = 0;
            try
            {
                List<ItemDrop.ItemData> all = p.GetInventory().GetAllItems();
                for (int i = 0; i < all.Count; i++)
                {
                    // Counts every slot, null ones included; the server reads this number but does
                    // not use it.
                    considered++;
                    ItemDrop.ItemData d = all[i];
                    if (d != null && d.m_customData != null && d.m_customData.ContainsKey(CustomKey))
                        found.Add(d);
                }
            }
            catch (Exception) { }
            ZPackage r = new ZPackage();
            r.Write(1);
            r.Write(token);
            r.Write(considered);
            // Reports at most ClientItemCap stamped items; the server rejects any count above that
            // cap.
            int n = Math.Min(found.Count, ClientItemCap);
            r.Write(n);
            for (int i = 0; i < n; i++)
            {
                ItemDrop.ItemData d = found[i];
                r.Write(d.m_dropPrefab != null ? Utils.GetPrefabName(d.m_dropPrefab) : "?");
                r.Write(d.m_customData[CustomKey] ?? "");
                r.Write(d.m_stack);
                // Max stack is reported so the server can tell stackable items from non-stackable
                // ones; missing shared data reports 1.
                r.Write(d.m_shared != null ? d.m_shared.m_maxStackSize : 1);
            }
            // The reply goes to the sender, which FromServer has confirmed is the server.
            try { ZRoutedRpc.instance.InvokeRoutedRPC(sender, "AP_ProvInvData", r); }
            catch (Exception) { }
        }

        // ------------------------------------------------------------ scan

        private static void OnScanReq(long sender)
        {
            // Only callers allowed this RPC can start a scan.
            if (!Wave9.Can(sender, "AP_SrvProvScan")) return;
            if (_scan != null)
            {
                Wave9.Tell(sender, "A provenance scan is already running - its result will arrive when it finishes.");
                return;
            }
            // Loads the ledger before the scan, so FinishScan and Make can read _ledger and
            // _grantTargets.
            EnsureLedger();
            // The state is published before any request goes out, so replies can already find
            // _scan.
            ScanState s = new ScanState { Requester = sender, Token = ++_token };
            _scan = s;
            foreach (ZNetPeer peer in Wave9.ReadyPeers())
            {
                // Peers without the companion, or whose mod state is unknown, cannot report and
                // are counted as unreadable.
                if (Wave34Core.HasMod(peer.m_uid) != true) { s.Unreadable++; continue; }
                ZPackage pkg = new ZPackage();
                pkg.Write(1);
                pkg.Write(s.Token);
                try
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "AP_ProvInvReq", pkg);
                    // Asked and AskedUids grow only when the send did not throw; OnInvData removes
                    // the uid on reply, so each client counts once.
                    s.Asked++;
                    s.AskedUids.Add(peer.m_uid);
                }
                catch (Exception) { s.Unreadable++; }
            }
            // A dedicated server has no local player, so a host inventory is added only on a
            // non-dedicated server.
            if (Player.m_localPlayer != null && ZNet.instance != null && !ZNet.instance.IsDedicated())
                AddHostInventory(s);
            // Visit runs for each walked record. The completion callback sets WorldDone and opens
            // the client wait window that Tick watches.
            if (!Wave9Scan.Start(Label, sender, Visit, delegate(Wave9Scan.Job job)
            {
                // Ignores a completion that arrives after _scan has been cleared.
                if (_scan == null) return;
                _scan.WorldDone = true;
                // FinishScan reports an aborted walk without any findings.
                _scan.Aborted = job.Aborted;
                _scan.WorldMs = job.Millis;
                _scan.ClientDeadline = Time.unscaledTime + ClientWaitSeconds;
            }))
            {
                // Wave9Scan runs one walk at a time.
                _scan = null;
                return;
            }
            Wave9.Tell(sender, string.Format(CultureInfo.InvariantCulture,
                "Provenance scan started: walking the world and asking {0} modded client(s) for their stamped items.",
                s.Asked));
        }

        // The host's own inventory is read directly instead of over the RPC.
        private static void AddHostInventory(ScanState s)
        {
            try
            {
                Player p = Player.m_localPlayer;
                List<ItemDrop.ItemData> all = p.GetInventory().GetAllItems();
                for (int i = 0; i < all.Count; i++)
                {
                    ItemDrop.ItemData d = all[i];
                    string stamp;
                    if (d == null || d.m_customData == null || !d.m_customData.TryGetValue(CustomKey, out stamp)) continue;
                    AddHolding(s, stamp, d.m_dropPrefab != null ? Utils.GetPrefabName(d.m_dropPrefab) : "?",
                        d.m_stack, d.m_shared != null ? d.m_shared.m_maxStackSize : 1,
                        p.GetPlayerName() + " (host)", "HOST", p.transform.position);
                }
            }
            catch (Exception) { }
        }

        // Two kinds of record carry the key: containers, whose saved inventory is parsed with
        // InvCodec, and free ground drops, whose ZDO data is the item.
        private static void Visit(ZDO zdo)
        {
            // Reads _scan for each record and returns once the scan has been cleared.
            ScanState s = _scan;
            if (s == null) return;
            int hash = zdo.GetPrefab();
            // Kind bits come from the prefab hash, and containers are checked before ground drops.
            int kind = Wave9.KindOf(hash);
            if ((kind & Wave9.KContainer) != 0)
            {
                byte[] blob = InvCodec.ReadBlob(zdo);
                if (blob == null) return;
                int version, count;
                // Parse fills the shared Scratch list, which is cleared after use so the next
                // container starts empty.
                if (!InvCodec.Parse(blob, out version, out count, s.Scratch)) return;
                for (int i = 0; i < s.Scratch.Count; i++)
                {
                    InvCodec.Rec rec = s.Scratch[i];
                    string mark = rec.CustomValue(CustomKey);
                    if (mark == null) continue;
                    Vector3 pos = zdo.GetPosition();
                    // Container holdings get no holder id, so FinishScan never reports them as
                    // unrecorded. Max stack comes from the item's own prefab hash.
                    AddHolding(s, mark, rec.Name, rec.Stack, MaxStackOf(rec.PrefabHash),
                        Wave9.PrefabName(hash) + " @ " + Wave9.F(pos.x) + "," + Wave9.F(pos.z), "", pos);
                }
                s.Scratch.Clear();
                return;
            }
            if ((kind & Wave9.KItemDrop) != 0)
            {
                byte[] blob = zdo.GetByteArray(Wave9.KeyItemData, null);
                // A missing or very short item blob leaves nothing to load.
                if (blob == null || blob.Length < 3) return;
                ItemDrop.ItemData data = new ItemDrop.ItemData();
                // Loads into a fresh ItemData, so no scene object is involved.
                ItemDrop.LoadFromZDO(data, zdo, -1);
                string mark;
                if (data.m_customData == null || !data.m_customData.TryGetValue(CustomKey, out mark)) return;
                Vector3 pos = zdo.GetPosition();
                AddHolding(s, mark, Wave9.PrefabName(hash), data.m_stack, MaxStackOf(hash),
                    "ground @ " + Wave9.F(pos.x) + "," + Wave9.F(pos.z), "", pos);
            }
        }

        // maxstack is read once per prefab, not once per record.
        private static readonly Dictionary<int, int> MaxStackCache = new Dictionary<int, int>();

        private static int MaxStackOf(int hash)
        {
            int v;
            // Caches results per hash, including the fallback of 1 used when ObjectDB, the prefab
            // or its ItemDrop is unavailable.
            if (MaxStackCache.TryGetValue(hash, out v)) return v;
            v = 1;
            try
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null) v = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            }
            catch (Exception) { }
            MaxStackCache[hash] = v;
            return v;
        }

        /// <summary>
        /// Returns field 3 of the stamp, or 0 when it is missing or not a number; 0 counts as older
        /// than any loaded grant.
        /// </summary>
        private static long StampTicks(string stamp)
        {
            string[] f = (stamp ?? "").Split(new char[] { '|' });
            if (f.Length < 4) return 0;
            return Wave9.ParseLong(f[3], 0);
        }

        private static void AddHolding(ScanState s, string stamp, string prefab, int stack, int maxStack,
            string where, string holderId, Vector3 pos)
        {
            string[] f = (stamp ?? "").Split(new char[] { '|' });
            // Stamps without a serial field are dropped and never reach the findings.
            if (f.Length < 2 || f[1].Length == 0) return;
            string serial = f[1];
            // The base serial strips the last .index suffix, so abc.2 groups with abc under its
            // grant; a serial that starts with a dot keeps its full text.
            int dot = serial.LastIndexOf('.');
            s.Holdings.Add(new Holding
            {
                Stamp = stamp,
                Serial = serial,
                BaseSerial = dot > 0 ? serial.Substring(0, dot) : serial,
                Prefab = prefab ?? "?",
                Stack = Math.Max(1, stack),
                MaxStack = Math.Max(1, maxStack),
                Where = where,
                HolderId = holderId ?? "",
                Pos = pos
            });
        }

        private static void OnInvData(long sender, ZPackage pkg)
        {
            ScanState s = _scan;
            // Accepts one reply per asked uid. The uid is removed first, so a repeated or unasked
            // reply is ignored.
            if (s == null || !Wave9.IsServer || !s.AskedUids.Remove(sender)) return;
            ZNetPeer peer = Wave9.PeerByUid(sender);
            if (peer == null) return;
            try
            {
                if (pkg.ReadInt() != 1) return;
                // A reply with another scan's token is dropped after its uid has already been
                // removed.
                if (pkg.ReadInt() != s.Token) return;
                pkg.ReadInt(); // considered count, unused
                int n = pkg.ReadInt();
                if (n < 0 || n > ClientItemCap) return;
                // Every reported item is placed at the player's current position.
                Vector3 pos = Wave9.PeerPos(peer);
                for (int i = 0; i < n; i++)
                {
                    string prefab = Wave9.CleanName(pkg.ReadString(), 64);
                    // A client-supplied stamp is cut to 120 characters before it is parsed.
                    string stamp = Wave9.Clean(pkg.ReadString(), 120);
                    // Client-supplied counts are clamped to the range 1..100000 before they enter
                    // unit sums.
                    int stack = Mathf.Clamp(pkg.ReadInt(), 1, 100000);
                    int max = Mathf.Clamp(pkg.ReadInt(), 1, 100000);
                    AddHolding(s, stamp, prefab, stack, max,
                        (peer.m_playerName ?? "?") + " (inventory, reported by their client)", Wave9.PeerId(peer), pos);
                }
                // Counted as answered only after the whole list has parsed; once Answered reaches
                // Asked, Tick can finish early.
                s.Answered++;
            }
            catch (Exception) { }
        }

        private static void FinishScan()
        {
            ScanState s = _scan;
            // _scan is cleared first, so a new scan may start and any late replies are ignored.
            _scan = null;
            if (s == null) return;
            if (s.Aborted)
            {
                Wave9.Tell(s.Requester, "Provenance scan aborted (world changed).");
                return;
            }
            List<Finding> findings = new List<Finding>();
            HashSet<string> prefabs = new HashSet<string>(StringComparer.Ordinal);
            // serial -> holdings, both by exact and by base serial
            Dictionary<string, List<Holding>> bySerial = new Dictionary<string, List<Holding>>(StringComparer.Ordinal);
            Dictionary<string, List<Holding>> byBase = new Dictionary<string, List<Holding>>(StringComparer.Ordinal);
            // Each holding is indexed twice: by exact serial for the copy rule, and by base serial
            // for grant totals.
            for (int i = 0; i < s.Holdings.Count; i++)
            {
                Holding h = s.Holdings[i];
                prefabs.Add(h.Prefab);
                List<Holding> list;
                if (!bySerial.TryGetValue(h.Serial, out list)) bySerial[h.Serial] = list = new List<Holding>();
                list.Add(h);
                if (!byBase.TryGetValue(h.BaseSerial, out list)) byBase[h.BaseSerial] = list = new List<Holding>();
                list.Add(h);
            }
            // copies: a non-stackable item whose exact serial is held more than once
            foreach (KeyValuePair<string, List<Holding>> kv in bySerial)
            {
                List<Holding> hs = kv.Value;
                // The first holding's max stack decides. Two holdings of a sword serial abc.1 give
                // two copy findings.
                if (hs.Count < 2 || hs[0].MaxStack > 1) continue;
                for (int i = 0; i < hs.Count; i++) findings.Add(Make(FindCopy, hs[i]));
            }
            foreach (KeyValuePair<string, List<Holding>> kv in byBase)
            {
                Grant g;
                long units = 0;
                // Sums the stacks across every holding of one grant: a grant of 50 seen as stacks
                // of 40 and 30 gives 70 units.
                for (int i = 0; i < kv.Value.Count; i++) units += kv.Value[i].Stack;
                // a serial missing from the ledger is skipped when it predates a truncated ledger
                if (!_ledger.TryGetValue(kv.Key, out g))
                {
                    if (_ledgerTruncated && StampTicks(kv.Value[0].Stamp) < _ledgerOldest) continue;
                    // Only the first holding of an unknown base serial is reported, and its
                    // holders are not checked further.
                    findings.Add(Make(FindUnknown, kv.Value[0]));
                    continue;
                }
                // split copies keep the base serial; more units in the world than the grant made
                // is a duplication path whichever form it took.
                if (g.Amount > 0 && units > g.Amount && kv.Value[0].MaxStack > 1)
                {
                    Finding f = Make(FindOverGrant, kv.Value[0]);
                    f.Where = string.Format(CultureInfo.InvariantCulture, "{0} units carry this serial; the grant made {1}", units, g.Amount);
                    findings.Add(f);
                }
                // The holder check uses the set of every recorded receiver, so a player who
                // received any grant at all is not reported here, whichever serial it was. World
                // holdings and the host are skipped.
                for (int i = 0; i < kv.Value.Count; i++)
                {
                    Holding h = kv.Value[i];
                    if (h.HolderId.Length == 0 || h.HolderId == "HOST") continue;
                    if (_grantTargets.Contains(h.HolderId) || _grantTargets.Contains(CompanionPlugin.FeatureBareId(h.HolderId))) continue;
                    findings.Add(Make(FindUnrecorded, h));
                }
            }
            // Reply layout: version, walk time, holding count, asked, answered, unreadable, total
            // findings, the sent findings with their fields, then the sorted prefab list.
            ZPackage r = new ZPackage();
            r.Write(1);
            r.Write(s.WorldMs);
            r.Write(s.Holdings.Count);
            r.Write(s.Asked);
            r.Write(s.Answered);
            r.Write(s.Unreadable);
            int n = Math.Min(findings.Count, FindingCap);
            r.Write(findings.Count);
            r.Write(n);
            for (int i = 0; i < n; i++)
            {
                Finding f = findings[i];
                r.Write(f.Kind);
                r.Write(f.Serial ?? "");
                r.Write(f.Prefab ?? "");
                r.Write(f.Where ?? "");
                r.Write(f.Pos);
                r.Write(f.Grant ?? "");
            }
            // Prefab names are sorted ordinally before the cap is applied, so the same world
            // yields the same list.
            List<string> distinct = new List<string>(prefabs);
            distinct.Sort(StringComparer.Ordinal);
            int pn = Math.Min(distinct.Count, PrefabCap);
            r.Write(pn);
            for (int i = 0; i < pn; i++) r.Write(distinct[i]);
            Wave9.Reply(s.Requester, "AP_ProvData", r);
            CompanionPlugin.SrvAudit(s.Requester, "ProvScan", string.Format(CultureInfo.InvariantCulture,
                "{0} stamped stack(s), {1} finding(s), {2}/{3} clients answered, {4} unreadable",
                s.Holdings.Count, findings.Count, s.Answered, s.Asked, s.Unreadable));
        }

        private static Finding Make(byte kind, Holding h)
        {
            Grant g;
            string prov = "";
            // The provenance text comes from the grant of the base serial, formatted as source by
            // admin to target xAmount plus a UTC time to the minute. It stays empty when the
            // ledger lacks that serial.
            if (_ledger != null && _ledger.TryGetValue(h.BaseSerial, out g))
                prov = g.Source + " by " + g.AdminName + " to " + g.TargetName + " x" + g.Amount + " " +
                    new DateTime(g.Ticks, DateTimeKind.Utc).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC";
            return new Finding { Kind = kind, Serial = h.Serial, Prefab = h.Prefab, Where = h.Where, Pos = h.Pos, Grant = prov };
        }

        // ------------------------------------------------------------ shapes

        private sealed class Grant
        {
            public string Serial;
            public string AdminId;
            public string AdminName;
            public string TargetId;
            public string TargetName;
            public string Prefab;
            public string Source;
            /// <summary>
            /// 0 when the amount was not a number, in which case the over-grant rule skips the
            /// serial.
            /// </summary>
            public int Amount;
            /// <summary>
            /// UTC DateTime ticks, or 0 when the value was not a number.
            /// </summary>
            public long Ticks;
        }

        /// <summary>
        /// One stamped stack found by the scan, either in the world or in a reported inventory;
        /// HolderId is empty for world records.
        /// </summary>
        private sealed class Holding
        {
            public string Stamp;
            public string Serial;
            public string BaseSerial;
            public string Prefab;
            public int Stack;
            public int MaxStack;
            public string Where;
            public string HolderId;
            public Vector3 Pos;
        }

        /// <summary>
        /// Shared by OnScanReq, Visit, OnInvData, Tick and FinishScan for a single scan. Unreadable
        /// counts peers that could not be asked.
        /// </summary>
        private sealed class ScanState
        {
            public long Requester;
            public int Token;
            public bool WorldDone;
            public bool Aborted;
            public long WorldMs;
            public float ClientDeadline;
            public int Asked;
            public int Answered;
            public int Unreadable;
            public readonly HashSet<long> AskedUids = new HashSet<long>();
            public readonly List<Holding> Holdings = new List<Holding>();
            /// <summary>
            /// Reusable buffer for parsed container records.
            /// </summary>
            public readonly List<InvCodec.Rec> Scratch = new List<InvCodec.Rec>();
        }

        /// <summary>
        /// One row of the reply; Grant holds the provenance text built by Make.
        /// </summary>
        private sealed class Finding
        {
            public byte Kind;
            public string Serial;
            public string Prefab;
            public string Where;
            public string Grant;
            public Vector3 Pos;
        }
    }
}
