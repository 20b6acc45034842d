/*
 * Compares player-built objects between two backup sets, or between the live world and one set,
 * and lets a moderator undo the differences one zone at a time. A run request resolves the sets
 * and stores a single Job, then parses each set's chunk files on thread-pool tasks. For a live
 * side, Tick walks the world through Wave9Scan once B has been parsed. When both sides are done,
 * Tick hands the job to Finish, which matches objects by prefab and rounded position, files them
 * into added, removed and changed lists per zone, stores the Result under a run number and replies
 * with a zone summary. A later restore request must quote that run number within thirty minutes,
 * and it acts on one zone of the stored result, dropping that zone's list once handled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AdminPanelCompanion
{
    /// <summary>
    /// Attribute-level diff of two backup sets. Parses each set's chunk
    /// blobs and compares ZDOs by prefab + position; container contents
    /// are compared by decoded item multiset (InvCodec). Restore is a
    /// separate explicit action with its own audit line, never folded
    /// into the comparison.
    /// </summary>
    internal static class Wave9Wdiff
    {
        /// <summary>
        /// One decoded object, either parsed from a saved chunk or read from a live ZDO. Live
        /// objects fill only Prefab, Pos, Creator, Items and LiveId. Saved ones fill every field
        /// except LiveId.
        /// </summary>
        internal sealed class Obj
        {
            public int Prefab;
            public Vector3 Pos, Rot;
            public long Creator;
            public byte[] Items;          // resolved container blob (or null)
            public ZDOID LiveId;          // live ZDO id (null UserID for set objects)
            /// <summary>
            /// The raw flag word of the saved ZDO. Recreate reads the distant bit and the object
            /// type back out of it.
            /// </summary>
            public ushort Flags;
            // Every data section, decoded so an object recreated from a
            // backup equals the one that existed then (filled by ReadZdo;
            // null where the saved object had no such section).
            public List<KeyValuePair<int, float>> Floats;
            public List<KeyValuePair<int, Vector3>> Vec3s;
            public List<KeyValuePair<int, Quaternion>> Quats;
            public List<KeyValuePair<int, int>> Ints;
            public List<KeyValuePair<int, long>> Longs;
            public List<KeyValuePair<int, string>> Strings;
            public List<KeyValuePair<int, byte[]>> Bytes;
        }
        /// <summary>
        /// The one comparison in flight. BDone and ADone are volatile because the parse tasks set
        /// them while Tick polls them. Finish reads ObjsA and ObjsB only after both flags are up.
        /// </summary>
        private sealed class Job
        {
            public long Requester; public string A, B; public Vector3 Center; public float Radius;
            public long StartTicks; public volatile bool BDone, ADone;
            public Dictionary<string, Obj> ObjsA, ObjsB;
            /// <summary>
            /// Makes Tick start the live scan at most once per job.
            /// </summary>
            public bool LiveScanStarted;
            /// <summary>
            /// Starts empty so callers can test Length. Any non-empty value makes Finish send this
            /// message instead of a result.
            /// </summary>
            public string Error = "";
        }
        /// <summary>
        /// Differences grouped by zone, so the report and each restore work one zone at a time.
        /// </summary>
        private sealed class Result
        {
            public string A, B;
            public Dictionary<Vector2s, List<Obj>> Added = new Dictionary<Vector2s, List<Obj>>();     // in A, not B
            public Dictionary<Vector2s, List<Obj>> Removed = new Dictionary<Vector2s, List<Obj>>();   // in B, not A
            /// <summary>
            /// Each pair is (A object, B object). With a live A, Key carries the live id and Value
            /// carries the backup's item blob.
            /// </summary>
            public Dictionary<Vector2s, List<KeyValuePair<Obj, Obj>>> Changed =
                new Dictionary<Vector2s, List<KeyValuePair<Obj, Obj>>>();
        }

        /// <summary>
        /// Hashes of the data keys read from saved and live objects. The creator id marks an object
        /// as player-built, the items entry holds the container blob, and an InUse value of 1
        /// blocks a contents restore.
        /// </summary>
        private static readonly int KeyCreatorHash = "creator".GetStableHashCode();
        private static readonly int KeyItemsHash = "items".GetStableHashCode();
        private static readonly int KeyInUse = "InUse".GetStableHashCode();
        /// <summary>
        /// Decode buffer used only by OnRestore, which clears it after every parse.
        /// </summary>
        private static readonly List<InvCodec.Rec> ScratchRecs = new List<InvCodec.Rec>();
        /// <summary>
        /// Set name that stands for the live world; it is accepted only as side A.
        /// </summary>
        private const string Live = "live";
        private const string ScanLabel = "worlddiff";
        /// <summary>
        /// At most this many zones go into a report, heaviest first.
        /// </summary>
        private const int ZoneRowCap = 80;
        /// <summary>
        /// Applied by the recreate and remove restores; a contents restore has no count cap.
        /// </summary>
        private const int RestoreCap = 2000;     // per restore request
        /// <summary>
        /// Largest accepted radius in metres; larger requests are clamped down to it.
        /// </summary>
        private const float MaxRadius = 2000f;
        /// <summary>
        /// Per-side object limit. Live scanning records an error and stops adding objects, while
        /// set parsing throws.
        /// </summary>
        private const int ObjCap = 300000;
        // A stored result is retired this long after it was produced, so
        // a restore acting on it cannot stack days later.
        private const double ResultMinutes = 30;
        /// <summary>
        /// The only gate against concurrent runs. OnRun refuses while it is set, and Tick clears it
        /// just before Finish.
        /// </summary>
        private static Job _job;     // comparison in flight (one system-wide)
        private static Result _last; // last completed comparison
        /// <summary>
        /// Incremented once per successful result, so it is at least 1 whenever _last exists. A
        /// restore must quote it exactly.
        /// </summary>
        private static int _run;
        /// <summary>
        /// Time _last was stored; OnRestore measures the result's age against ResultMinutes from
        /// here.
        /// </summary>
        private static DateTime _lastAt;

        /// <summary>
        /// Registers the run and restore RPCs with the audit layer and grants set listing to
        /// moderators. Run is tied to the moderator role; restore is registered with no role named
        /// here.
        /// </summary>
        internal static void Init()
        {
            CompanionPlugin.RegisterAuditedRpc("AP_SrvWdiffRun", "moderator");
            CompanionPlugin.RegisterAuditedRpc("AP_SrvWdiffRestore", null);
            CompanionPlugin.GrantRole("AP_SrvWdiffSets", "moderator");
        }

        /// <summary>
        /// Binds the three server RPC names to their handlers. It also drops any stored result, so
        /// a restore cannot act on a comparison from an earlier world.
        /// </summary>
        internal static void Register(ZRoutedRpc r)
        {
            _last = null;     // a world switch starts a new server instance
            r.Register("AP_SrvWdiffSets", new Action<long>(OnSets));
            r.Register<ZPackage>("AP_SrvWdiffRun", OnRun);
            r.Register<ZPackage>("AP_SrvWdiffRestore", OnRestore);
        }

        /// <summary>
        /// Returns (set name, directory) for each subdirectory of the current backup parent that is
        /// not a .tmp directory and contains an apbackup.txt marker. An unset or missing parent
        /// gives an empty list.
        /// </summary>
        private static List<KeyValuePair<string, string>> ListSets()
        {
            List<KeyValuePair<string, string>> sets = new List<KeyValuePair<string, string>>();
            string parent = Wave2Backup.CurrentSetParent();
            if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
            {
                return sets;
            }
            foreach (string d in Directory.GetDirectories(parent))
            {
                string name = Path.GetFileName(d);
                if (name.EndsWith(".tmp", StringComparison.Ordinal))
                {
                    continue;
                }
                if (File.Exists(Path.Combine(d, "apbackup.txt")))
                {
                    sets.Add(new KeyValuePair<string, string>(name, d));
                }
            }
            // Newest first (set names are timestamps).
            sets.Sort((x, y) => string.CompareOrdinal(y.Key, x.Key));
            return sets;
        }

        /// <summary>
        /// Replies with up to 60 sets, newest first. The reply holds format version 1 and the
        /// count, then for each set its name, last-write ticks and the summed size of the files
        /// directly inside it; subdirectories are not counted.
        /// </summary>
        private static void OnSets(long sender)
        {
            if (!Wave9.Can(sender, "AP_SrvWdiffSets"))
            {
                return;
            }
            ZPackage p = new ZPackage();
            p.Write(1);
            List<KeyValuePair<string, string>> sets;
            // A listing failure still sends a reply, with an empty list.
            try { sets = ListSets(); }
            catch (Exception) { sets = new List<KeyValuePair<string, string>>(); }
            int n = Math.Min(sets.Count, 60);
            p.Write(n);
            for (int i = 0; i < n; i++)
            {
                long ticks = 0;
                long bytes = 0;
                // A stat error for one set leaves its ticks and size at zero instead of dropping
                // the entry.
                try
                {
                    ticks = Directory.GetLastWriteTimeUtc(sets[i].Value).Ticks;
                    foreach (string f in Directory.GetFiles(sets[i].Value))
                    {
                        bytes += new FileInfo(f).Length;
                    }
                }
                catch (Exception) { }
                p.Write(sets[i].Key);
                p.Write(ticks);
                p.Write(bytes);
            }
            Wave9.Reply(sender, "AP_WdiffSets", p);
        }

        /// <summary>
        /// Validates a run request, resolves both set names to directories and starts the
        /// comparison. Each refusal returns before _job is set, so a rejected request never blocks
        /// the next one.
        /// </summary>
        private static void OnRun(long sender, ZPackage pkg)
        {
            if (!Wave9.Can(sender, "AP_SrvWdiffRun"))
            {
                return;
            }
            string a, b;
            Vector3 center;
            float radius;
            try
            {
                // A format version other than 1, or a truncated package, is dropped silently.
                if (pkg.ReadInt() != 1) { return; }
                a = Wave9.CleanName(pkg.ReadString(), 64);
                b = Wave9.CleanName(pkg.ReadString(), 64);
                center = pkg.ReadVector3();
                radius = pkg.ReadSingle();
            }
            catch (Exception) { return; }

            // Only one comparison runs at a time across all requesters.
            if (_job != null)
            {
                Wave9.Tell(sender, "A backup comparison is already running.");
                return;
            }
            // NaN would turn the distance test into a whole-world
            // comparison with no cap.
            if (!Wave9.Finite(center) || float.IsNaN(radius))
            {
                return;
            }
            // Clamping maps infinity to 2000 and any negative radius to 0. A radius of 0 turns off
            // the distance filter in both LiveVisit and ParseSet, so the whole world is compared.
            // Example: 5000 becomes 2000, and -3 becomes 0.
            radius = Mathf.Clamp(radius, 0f, MaxRadius);

            // Resolve the sets before spending the scanner's single slot;
            // an unknown set is an immediate, clear answer.
            List<KeyValuePair<string, string>> sets = ListSets();
            string dirA = null, dirB = null;
            // Matching is exact and ordinal. The live world has no directory, so dirA stays null
            // when A is "live".
            foreach (KeyValuePair<string, string> s in sets)
            {
                if (s.Key == a) { dirA = s.Value; }
                if (s.Key == b) { dirB = s.Value; }
            }
            // B must resolve to a listed set, and it is checked before A.
            if (dirB == null)
            {
                Wave9.Tell(sender, "Backup B was not found (only complete chunked backup sets can be compared).");
                return;
            }
            if (a != Live && dirA == null)
            {
                Wave9.Tell(sender, "Backup A was not found.");
                return;
            }
            // Equal names are refused only after both have resolved, so an unknown-set answer
            // takes precedence.
            if (a == b)
            {
                Wave9.Tell(sender, "Pick two different snapshots.");
                return;
            }

            // The job is published before any task starts, so a second request arriving meanwhile
            // is already refused.
            Job job = new Job { Requester = sender, A = a, B = b, Center = center, Radius = radius,
                StartTicks = DateTime.UtcNow.Ticks };
            _job = job;
            // Each parse runs on the thread pool. An exception is kept as the job error with the
            // side named, and the done flag is set either way, so Tick never waits on a failed
            // side.
            Task.Run(() =>
            {
                try { job.ObjsB = ParseSet(dirB, center, radius); }
                catch (Exception e) { job.Error = "backup B: " + e.Message; }
                job.BDone = true;
            });
            // A live A gets no task here; Tick begins the live scan once B has finished.
            if (a != Live)
            {
                Task.Run(() =>
                {
                    try { job.ObjsA = ParseSet(dirA, center, radius); }
                    catch (Exception e) { job.Error = "backup A: " + e.Message; }
                    job.ADone = true;
                });
            }
            // This reply only acknowledges the start; the results arrive later through SendData.
            Wave9.Tell(sender, "Comparing " + (a == Live ? "the live world" : a) + " with " + b +
                (radius > 0 ? string.Format(" within {0:0} m", radius) : "") + " - this can take a minute on a big world.");
        }

        /// <summary>
        /// Polled repeatedly. It starts the live scan when due, and once both sides report done it
        /// clears _job and runs Finish, so Finish runs on the caller of Tick and never on a parse
        /// task.
        /// </summary>
        internal static void Tick()
        {
            Job job = _job;
            if (job == null)
            {
                return;
            }
            // The live scan waits for B, so a failed B costs no world walk.
            if (job.A == Live && !job.LiveScanStarted && job.BDone)
            {
                job.LiveScanStarted = true;
                // If B failed, A is marked done without a scan, and a later Tick finishes the job
                // with B's error.
                if (job.Error.Length > 0)
                {
                    job.ADone = true;     // B is unusable; nothing to compare
                    return;
                }
                // Walk the live world through Wave9Scan into A's map.
                job.ObjsA = new Dictionary<string, Obj>(StringComparer.Ordinal);
                // Wave9Scan calls LiveVisit for each ZDO and then the completion callback, and a
                // scan abort becomes the job error. If Start returns false, nothing was scheduled,
                // so A is marked done here.
                if (!Wave9Scan.Start(ScanLabel, job.Requester,
                    z => LiveVisit(job, z),
                    j =>
                    {
                        if (j.Aborted)
                        {
                            job.Error = "live scan aborted: " + j.AbortReason;
                        }
                        job.ADone = true;
                    }))
                {
                    job.Error = "the world scanner is busy";
                    job.ADone = true;
                }
            }
            // Both flags are required even after an error, so the job slot is freed only when both
            // sides have stopped.
            if (!job.ADone || !job.BDone)
            {
                return;
            }
            // Cleared before Finish, so a new run can be requested as soon as this result has been
            // sent.
            _job = null;
            Finish(job);
        }

        // Vehicles are never compared or restored: a ship/cart carries a
        // creator, and "recreate removed pieces" / "remove added pieces"
        // must never duplicate or delete one.
        private static bool IsVehicle(int prefab) { return (Wave9.KindOf(prefab) & (Wave9.KShip | Wave9.KCart)) != 0; }

        /// <summary>
        /// Adds one live ZDO to side A if it has a creator, lies within the radius and is not a
        /// ship or cart. Past ObjCap it records the error once and ignores further objects, and
        /// Finish then reports that error instead of a diff.
        /// </summary>
        private static void LiveVisit(Job job, ZDO zdo)
        {
            long creator = zdo.GetLong(KeyCreatorHash, 0);
            if (creator == 0)
            {
                return;     // player-built objects only
            }
            Vector3 p = zdo.GetPosition();
            if (job.Radius > 0 && Wave9.MapDist(p, job.Center) > job.Radius)
            {
                return;
            }
            if (IsVehicle(zdo.GetPrefab()))
            {
                return;     // ships/carts carry creators; not restorable here
            }
            if (job.ObjsA.Count >= ObjCap)
            {
                if (job.Error.Length == 0)
                {
                    job.Error = string.Format("more than {0} player-built objects - narrow the radius", ObjCap);
                }
                return;
            }
            // LiveId is kept so a restore can find this exact ZDO again. Rot, Flags and the data
            // sections stay empty for live objects.
            Obj o = new Obj { Prefab = zdo.GetPrefab(), Pos = p, Creator = creator, LiveId = zdo.m_uid };
            o.Items = InvCodec.ReadBlob(zdo);
            // Objects with the same key overwrite each other, so two objects of one prefab whose
            // positions round to the same decimetres count as one.
            job.ObjsA[KeyOf(o.Prefab, p)] = o;
        }

        /// <summary>
        /// Example: prefab 123 at (10.04, 2.54, -3.0) gives 100, 25 and -30 decimetres, so the key
        /// is 123:100:25:-30. An object moved by more than about a decimetre gets a new key and
        /// shows up as one removal plus one addition.
        /// </summary>
        private static string KeyOf(int prefab, Vector3 p)
        {
            // Rounded integer decimetres, so the key does not depend on a
            // culture-specific number format.
            return prefab + ":" + Mathf.RoundToInt(p.x * 10) + ":" + Mathf.RoundToInt(p.y * 10) +
                ":" + Mathf.RoundToInt(p.z * 10);
        }

        // Reads the newest complete generation of a chunked set: each
        // chunk file holds a version short, a ZDO count and the ZDOs.
        // Anything unreadable fails the whole set instead of yielding a
        // wrong diff.
        private static Dictionary<string, Obj> ParseSet(string dir, Vector3 center, float radius)
        {
            FeatureStore.ChunkedScan cs = FeatureStore.ScanChunkedSet(dir);
            // A negative Generation means the set holds no complete generation to read.
            if (cs.Generation < 0)
            {
                throw new IOException("no complete save generation in the set");
            }
            int gen = cs.Generation;
            // The chunk list comes from the generation's index file, _main.<generation>.chunks,
            // inside the set directory.
            List<string> files = FeatureStore.IndexedChunkFiles(Path.Combine(dir, "_main." + gen + ".chunks"));
            if (files == null)
            {
                // Null = the index is not in the expected format.
                throw new IOException("the chunk index has an unknown format");
            }
            Dictionary<string, Obj> map = new Dictionary<string, Obj>(StringComparer.Ordinal);
            foreach (string rel in files)
            {
                string full = Path.Combine(dir, rel);
                if (!File.Exists(full))
                {
                    throw new IOException("missing chunk " + rel);
                }
                // Each chunk is read whole. Its leading short is the save version, which ReadZdo
                // and NumItems use for every object in that chunk.
                ZPackage pkg = new ZPackage(File.ReadAllBytes(full));
                int ver = pkg.ReadShort();
                int num = pkg.ReadInt();
                // A negative count marks the chunk as unreadable; a zero count simply adds
                // nothing.
                if (num < 0)
                {
                    throw new IOException("bad chunk " + rel);
                }
                for (int i = 0; i < num; i++)
                {
                    Obj o = ReadZdo(pkg, ver);
                    // Objects without a creator come back null and are skipped. Vehicles are kept
                    // here and filtered later in Finish.
                    if (o == null)
                    {
                        continue;
                    }
                    if (radius > 0 && Wave9.MapDist(o.Pos, center) > radius)
                    {
                        continue;
                    }
                    // Unlike the live scan, a set over ObjCap throws, which fails that whole side.
                    if (map.Count >= ObjCap)
                    {
                        throw new IOException(string.Format("more than {0} player-built objects - narrow the radius", ObjCap));
                    }
                    map[KeyOf(o.Prefab, o.Pos)] = o;
                }
            }
            return map;
        }

        // Int-prefixed counts from version 33, a single byte before.
        private static int NumItems(ZPackage pkg, int ver) { return ver >= 33 ? pkg.ReadNumItems() : pkg.ReadByte(); }

        // Decodes one saved ZDO. Returns null for objects without a
        // creator unless allObjects is set.
        internal static Obj ReadZdo(ZPackage pkg, int ver, bool allObjects = false)
        {
            // From version 40 the leading quantised position is gone and rotation uses the compact
            // form. Older saves carry both the extra Vector2s and a full Euler Vector3.
            bool big = ver >= 40;
            ushort flags = pkg.ReadUShort();
            if (!big)
            {
                pkg.ReadVector2s();      // quantised position, discarded
            }
            Vector3 pos;
            // With flag 8192 the position is stored as a two-component Vector2s, so y comes back
            // as 0.
            if ((flags & 8192) != 0)
            {
                Vector2s v = pkg.ReadVector2s();
                pos = new Vector3(v.x, 0f, v.y);
            }
            else
            {
                pos = pkg.ReadVector3();
            }
            int prefab = pkg.ReadInt();
            Vector3 rot = Vector3.zero;
            // Rotation is present only when flag 4096 is set. Otherwise it stays zero, which
            // Recreate turns into the identity rotation.
            if ((flags & 4096) != 0)
            {
                if (big)
                {
                    rot = pkg.ReadSmallRotation();
                }
                else
                {
                    rot = pkg.ReadVector3();
                }
            }
            Obj o = new Obj { Prefab = prefab, Pos = pos, Rot = rot, Flags = flags };
            // The low eight bits say which data sections follow, in a fixed order. Every present
            // section must be read even if unused, or each later field would be misaligned.
            if ((flags & 0xFF) != 0)
            {
                if ((flags & 1) != 0)          // owner
                {
                    // The owner fields are read only to move past them.
                    pkg.ReadByte();
                    pkg.ReadInt();
                }
                if ((flags & 2) != 0)          // floats
                {
                    int n = NumItems(pkg, ver);
                    o.Floats = new List<KeyValuePair<int, float>>(n);
                    for (int j = 0; j < n; j++) { o.Floats.Add(new KeyValuePair<int, float>(pkg.ReadInt(), pkg.ReadSingle())); }
                }
                if ((flags & 4) != 0)          // vec3s
                {
                    int n = NumItems(pkg, ver);
                    o.Vec3s = new List<KeyValuePair<int, Vector3>>(n);
                    for (int j = 0; j < n; j++) { o.Vec3s.Add(new KeyValuePair<int, Vector3>(pkg.ReadInt(), pkg.ReadVector3())); }
                }
                if ((flags & 8) != 0)          // quats
                {
                    int n = NumItems(pkg, ver);
                    o.Quats = new List<KeyValuePair<int, Quaternion>>(n);
                    for (int j = 0; j < n; j++) { o.Quats.Add(new KeyValuePair<int, Quaternion>(pkg.ReadInt(), pkg.ReadQuaternion())); }
                }
                if ((flags & 16) != 0)         // ints
                {
                    int n = NumItems(pkg, ver);
                    o.Ints = new List<KeyValuePair<int, int>>(n);
                    for (int j = 0; j < n; j++) { o.Ints.Add(new KeyValuePair<int, int>(pkg.ReadInt(), pkg.ReadInt())); }
                }
                if ((flags & 32) != 0)         // longs
                {
                    int n = NumItems(pkg, ver);
                    o.Longs = new List<KeyValuePair<int, long>>(n);
                    for (int j = 0; j < n; j++)
                    {
                        int key = pkg.ReadInt();
                        long v = pkg.ReadLong();
                        o.Longs.Add(new KeyValuePair<int, long>(key, v));
                        // The creator is picked out of the longs while the full list is kept for
                        // Recreate.
                        if (key == KeyCreatorHash) { o.Creator = v; }
                    }
                }
                if ((flags & 64) != 0)         // strings (items may travel as a string container too)
                {
                    int n = NumItems(pkg, ver);
                    o.Strings = new List<KeyValuePair<int, string>>(n);
                    for (int j = 0; j < n; j++)
                    {
                        int key = pkg.ReadInt();
                        string v = pkg.ReadString();
                        o.Strings.Add(new KeyValuePair<int, string>(key, v));
                        // A string items entry is used only if Items is still empty. A payload
                        // that fails to decode is ignored and leaves Items null.
                        if (key == KeyItemsHash && !string.IsNullOrEmpty(v) && o.Items == null)
                        {
                            try { o.Items = new ZPackage(v).GetArray(); }
                            catch (Exception) { }
                        }
                    }
                }
                if ((flags & 128) != 0)        // byte arrays (modern item payloads)
                {
                    int n = NumItems(pkg, ver);
                    o.Bytes = new List<KeyValuePair<int, byte[]>>(n);
                    for (int j = 0; j < n; j++)
                    {
                        int key = pkg.ReadInt();
                        byte[] v = pkg.ReadByteArray();
                        o.Bytes.Add(new KeyValuePair<int, byte[]>(key, v));
                        // A non-empty byte items entry overwrites any value taken from the strings
                        // section, so the byte form wins when both exist.
                        if (key == KeyItemsHash && v != null && v.Length > 0) { o.Items = v; }
                    }
                }
            }
            // Example: a saved object with no creator long gives null to ParseSet, but an Obj when
            // allObjects is true.
            return (o.Creator != 0) || allObjects ? o : null;
        }

        /// <summary>
        /// Builds the diff from the two maps. Matched keys are compared only by container contents:
        /// pairs where neither side has items are equal, byte-identical blobs are equal, and
        /// otherwise the decoded item totals decide. Other data sections are not compared.
        /// </summary>
        private static void Finish(Job job)
        {
            // The elapsed time covers the whole job, including the wait for B before a live scan.
            long ms = (DateTime.UtcNow.Ticks - job.StartTicks) / TimeSpan.TicksPerMillisecond;
            // An error or a missing side yields a report with zero counts and the error text, and
            // leaves _last and _run untouched.
            if (job.Error.Length > 0 || job.ObjsA == null || job.ObjsB == null)
            {
                SendData(job.Requester, job.A, job.B, ms, null, job.Error.Length > 0 ? job.Error : "nothing to compare");
                return;
            }
            Result res = new Result { A = job.A, B = job.B };
            // Scratch lists shared across all candidate pairs.
            List<InvCodec.Rec> scratchA = new List<InvCodec.Rec>();
            List<InvCodec.Rec> scratchB = new List<InvCodec.Rec>();
            // Changed pairs are filed under A's zone. Vehicles are skipped on both passes, so they
            // never appear in any list.
            foreach (KeyValuePair<string, Obj> kv in job.ObjsA)
            {
                if (IsVehicle(kv.Value.Prefab))
                {
                    continue;
                }
                if (!job.ObjsB.TryGetValue(kv.Key, out Obj other))
                {
                    Bucket(res.Added, kv.Value);
                    continue;
                }
                if (kv.Value.Items == null && other.Items == null)
                {
                    continue;
                }
                // Blobs can be ordered differently: different bytes may
                // still hold the same items, so compare the decoded
                // multiset when the bytes differ.
                if (SameBytes(kv.Value.Items, other.Items) || SameContents(kv.Value.Items, other.Items, scratchA, scratchB))
                {
                    continue;
                }
                Vector2s z = ZoneSystem.GetZone(kv.Value.Pos);
                if (!res.Changed.TryGetValue(z, out List<KeyValuePair<Obj, Obj>> vs))
                {
                    res.Changed[z] = vs = new List<KeyValuePair<Obj, Obj>>();
                }
                vs.Add(new KeyValuePair<Obj, Obj>(kv.Value, other));
            }
            // This second pass finds B keys absent from A; with a live A, these are objects that
            // existed at backup time but not now.
            foreach (KeyValuePair<string, Obj> kv in job.ObjsB)
            {
                if (!IsVehicle(kv.Value.Prefab) && !job.ObjsA.ContainsKey(kv.Key))
                {
                    Bucket(res.Removed, kv.Value);
                }
            }
            // The maps are dropped once the result is built, and the Result keeps only the
            // differing objects.
            job.ObjsA = job.ObjsB = null;
            // _last and _lastAt are set before SendData increments _run, so the run id in the
            // reply belongs to the stored result.
            _last = res;
            _lastAt = DateTime.UtcNow;
            SendData(job.Requester, job.A, job.B, ms, res, "");
            // Example audit text: "live vs setB: +3 -1 ~2" for three added, one removed and two
            // changed.
            CompanionPlugin.SrvAudit(job.Requester, "WorldDiff",
                string.Format("{0} vs {1}: +{2} -{3} ~{4}", job.A, job.B, Count(res.Added), Count(res.Removed), CountPairs(res.Changed)));
        }

        /// <summary>
        /// Appends the object to the list for its zone, creating the list on first use.
        /// </summary>
        private static void Bucket(Dictionary<Vector2s, List<Obj>> into, Obj o)
        {
            Vector2s z = ZoneSystem.GetZone(o.Pos);
            if (!into.TryGetValue(z, out List<Obj> l))
            {
                into[z] = l = new List<Obj>();
            }
            l.Add(o);
        }

        /// <summary>
        /// Total objects across all zones; CountPairs does the same for changed pairs.
        /// </summary>
        private static int Count(Dictionary<Vector2s, List<Obj>> d)
        {
            int n = 0;
            foreach (KeyValuePair<Vector2s, List<Obj>> kv in d) { n += kv.Value.Count; }
            return n;
        }

        private static int CountPairs(Dictionary<Vector2s, List<KeyValuePair<Obj, Obj>>> d)
        {
            int n = 0;
            foreach (KeyValuePair<Vector2s, List<KeyValuePair<Obj, Obj>>> kv in d) { n += kv.Value.Count; }
            return n;
        }

        /// <summary>
        /// Reference-equal arrays, including two nulls, are equal. One null, or a length mismatch,
        /// is not.
        /// </summary>
        private static bool SameBytes(byte[] a, byte[] b)
        {
            if (a == b) { return true; }
            if (a == null || b == null || a.Length != b.Length) { return false; }
            for (int i = 0; i < a.Length; i++) { if (a[i] != b[i]) { return false; } }
            return true;
        }

        /// <summary>
        /// Returns false when either blob fails to decode or the record counts differ. Otherwise it
        /// nets the stacks per prefab hash and quality, with A adding and B subtracting; any
        /// non-zero total means a difference.
        /// </summary>
        private static bool SameContents(byte[] a, byte[] b, List<InvCodec.Rec> sa, List<InvCodec.Rec> sb)
        {
            // Decodes into the caller-owned scratch lists.
            int pa, la, pb, lb;
            if (!InvCodec.Parse(a, out pa, out la, sa) || !InvCodec.Parse(b, out pb, out lb, sb))
            {
                return false;
            }
            if (sa.Count != sb.Count)
            {
                return false;
            }
            // Example: A holds wood q1 x10 and stone q1 x5, and B holds the same two records in
            // the opposite order. The totals net to 0 and 0, so the container counts as unchanged
            // although its bytes differ. Splitting 5 wood into a third slot gives three records
            // against two and reports a change.
            Dictionary<string, int> m = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (InvCodec.Rec r in sa)
            {
                string k = r.PrefabHash + "/" + r.Quality;
                m.TryGetValue(k, out int c);
                m[k] = c + r.Stack;
            }
            foreach (InvCodec.Rec r in sb)
            {
                string k = r.PrefabHash + "/" + r.Quality;
                m.TryGetValue(k, out int c);
                m[k] = c - r.Stack;
            }
            foreach (KeyValuePair<string, int> kv in m)
            {
                if (kv.Value != 0) { return false; }
            }
            return true;
        }

        // -------------------------------------------------- report + restore

        private static string TopPrefabs(List<Obj> list)
        {
            // Summarises objects as the four most frequent prefabs with counts, plus "+N" for any
            // further distinct prefabs; ties come out in no fixed order. Example: six distinct
            // prefabs yield four entries and "+2".
            if (list == null || list.Count == 0)
            {
                return "";
            }
            Dictionary<int, int> c = new Dictionary<int, int>();
            foreach (Obj o in list)
            {
                c.TryGetValue(o.Prefab, out int n);
                c[o.Prefab] = n + 1;
            }
            List<KeyValuePair<int, int>> pairs = new List<KeyValuePair<int, int>>(c);
            pairs.Sort((x, y) => y.Value.CompareTo(x.Value));
            List<string> parts = new List<string>();
            for (int i = 0; i < pairs.Count && i < 4; i++)
            {
                parts.Add(Wave9.PrefabName(pairs[i].Key) + " x" + pairs[i].Value);
            }
            if (pairs.Count > 4)
            {
                parts.Add("+" + (pairs.Count - 4));
            }
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// The reply holds version 1, run id, both names, elapsed ms, the added, removed and
        /// changed totals and the error text, then a zone row count and the rows. An error reply
        /// carries run id 0 and zero rows.
        /// </summary>
        private static void SendData(long to, string a, string b, long ms, Result r, string error)
        {
            ZPackage p = new ZPackage();
            p.Write(1);
            // The run id advances only for a real result, so the id sent matches the _run that
            // OnRestore checks.
            p.Write(r != null ? ++_run : 0);
            p.Write(a ?? "");
            p.Write(b ?? "");
            p.Write(ms);
            p.Write(r != null ? Count(r.Added) : 0);
            p.Write(r != null ? Count(r.Removed) : 0);
            p.Write(r != null ? CountPairs(r.Changed) : 0);
            p.Write(error ?? "");
            if (r == null)
            {
                p.Write(0);
                Wave9.Reply(to, "AP_WdiffData", p);
                return;
            }
            HashSet<Vector2s> zs = new HashSet<Vector2s>();
            foreach (Vector2s z in r.Added.Keys) { zs.Add(z); }
            foreach (Vector2s z in r.Removed.Keys) { zs.Add(z); }
            foreach (Vector2s z in r.Changed.Keys) { zs.Add(z); }
            List<Vector2s> ordered = new List<Vector2s>(zs);
            // Zones are sorted by Weight, heaviest first, and only the first ZoneRowCap are sent.
            // The totals above still cover every zone.
            ordered.Sort((x, y) => Weight(r, y).CompareTo(Weight(r, x)));
            Dictionary<long, ZNetPeer> online = Wave9Pids.OnlineByPid();
            int rows = Math.Min(ordered.Count, ZoneRowCap);
            p.Write(rows);
            for (int i = 0; i < rows; i++)
            {
                Vector2s z = ordered[i];
                r.Added.TryGetValue(z, out List<Obj> add);
                r.Removed.TryGetValue(z, out List<Obj> rem);
                r.Changed.TryGetValue(z, out List<KeyValuePair<Obj, Obj>> chg);
                // Creators are counted over added and removed objects only; changed containers
                // name nobody.
                Dictionary<long, int> creators = new Dictionary<long, int>();
                if (add != null) { foreach (Obj o in add) { creators.TryGetValue(o.Creator, out int n); creators[o.Creator] = n + 1; } }
                if (rem != null) { foreach (Obj o in rem) { creators.TryGetValue(o.Creator, out int n); creators[o.Creator] = n + 1; } }
                List<KeyValuePair<long, int>> who = new List<KeyValuePair<long, int>>(creators);
                who.Sort((x, y) => y.Value.CompareTo(x.Value));
                List<string> names = new List<string>();
                for (int j = 0; j < who.Count && j < 3; j++)
                {
                    // The three most frequent creators are named, falling back to "#" plus the id
                    // when no name is known.
                    Wave9Pids.Who w = Wave9Pids.Lookup(who[j].Key, online);
                    names.Add(w.Name.Length > 0 ? w.Name : "#" + who[j].Key);
                }
                // The zone position identifies the row; OnRestore maps any position back to its
                // zone with GetZone.
                p.Write(ZoneSystem.GetZonePos(z));
                p.Write(add != null ? add.Count : 0);
                p.Write(rem != null ? rem.Count : 0);
                p.Write(chg != null ? chg.Count : 0);
                p.Write(string.Join(", ", names.ToArray()));
                p.Write(TopPrefabs(add));
                p.Write(TopPrefabs(rem));
            }
            Wave9.Reply(to, "AP_WdiffData", p);
        }

        /// <summary>
        /// Changed containers weigh five times as much as an added or removed object. Example: 3
        /// added, 1 removed and 2 changed give 3 + 1 + 10 = 14.
        /// </summary>
        private static int Weight(Result r, Vector2s z)
        {
            int w = 0;
            if (r.Added.TryGetValue(z, out List<Obj> a)) { w += a.Count; }
            if (r.Removed.TryGetValue(z, out a)) { w += a.Count; }
            if (r.Changed.TryGetValue(z, out List<KeyValuePair<Obj, Obj>> c)) { w += c.Count * 5; }
            return w;
        }

        /// <summary>
        /// Applies one kind of restore to the zone containing the given point, using the stored
        /// result. The request must name the current run id, the result must be within
        /// ResultMinutes, and A must be the live world, because only live objects carry ids.
        /// </summary>
        private static void OnRestore(long sender, ZPackage pkg)
        {
            if (!Wave9.Can(sender, "AP_SrvWdiffRestore"))
            {
                return;
            }
            Vector3 at;
            int restoreKind;
            int runId;
            try
            {
                if (pkg.ReadInt() != 1) { return; }
                runId = pkg.ReadInt();
                at = pkg.ReadVector3();
                restoreKind = pkg.ReadInt();
            }
            catch (Exception) { return; }
            // Reading _last once keeps every later step on the same Result.
            Result res = _last;
            if (res == null)
            {
                Wave9.Tell(sender, "Run a comparison first.");
                return;
            }
            if (runId != _run)
            {
                // A newer comparison has replaced the result this report
                // is for.
                Wave9.Tell(sender, "Another comparison has replaced the one you are looking at - compare again.");
                return;
            }
            TimeSpan age = DateTime.UtcNow - _lastAt;
            if (age.TotalMinutes > ResultMinutes)
            {
                Wave9.Tell(sender, string.Format("That comparison is more than {0:0} minutes old and the world has moved on - compare again.", ResultMinutes));
                return;
            }
            if (res.A != Live)
            {
                Wave9.Tell(sender, "Restoring needs the live world as side A.");
                return;
            }
            // Any point inside a zone selects the whole zone. The zone's entry is removed after
            // processing, so repeating the request finds nothing and reports zero.
            Vector2s z = ZoneSystem.GetZone(at);
            ZDOMan man = ZDOMan.instance;
            if (man == null) { return; }
            int done = 0, skipped = 0, kept = 0;
            string what;
            switch (restoreKind)
            {
                case 1:     // recreate objects removed since the backup
                    what = "recreated removed pieces";
                    if (res.Removed.TryGetValue(z, out List<Obj> gone))
                    {
                        List<ZDO> scan = new List<ZDO>();
                        foreach (Obj o in gone)
                        {
                            if (done >= RestoreCap) { break; }
                            // An object of the same prefab within 0.2 m (squared distance under
                            // 0.04) counts as already present and is skipped, so repeated restores
                            // do not duplicate it.
                            Wave9.ZdosInRadius(o.Pos, 0.3f, scan);
                            bool stillThere = scan.Exists(x => x.GetPrefab() == o.Prefab && (x.GetPosition() - o.Pos).sqrMagnitude < 0.04f);
                            scan.Clear();
                            if (stillThere)
                            {
                                skipped++;
                                continue;
                            }
                            if (Recreate(man, o))
                            {
                                done++;
                            }
                        }
                        res.Removed.Remove(z);
                    }
                    break;
                // Contents are written back for every changed pair in the zone, with no count cap.
                // RestoreItems refuses containers marked in use.
                case 2:     // restore altered container contents from the backup
                    what = "restored container contents";
                    if (res.Changed.TryGetValue(z, out List<KeyValuePair<Obj, Obj>> altered))
                    {
                        foreach (KeyValuePair<Obj, Obj> pair in altered)
                        {
                            if (RestoreItems(man, pair.Key, pair.Value))
                            {
                                done++;
                            }
                        }
                        res.Changed.Remove(z);
                    }
                    break;
                case 3:     // destroy objects added since the backup (nothing carried away)
                    what = "removed pieces added since the backup";
                    if (res.Added.TryGetValue(z, out List<Obj> added))
                    {
                        foreach (Obj o in added)
                        {
                            if (done >= RestoreCap) { break; }
                            // The live object is looked up by its id. A missing one, a different
                            // prefab, or a move of more than 0.2 m since the comparison counts as
                            // skipped.
                            ZDO zdo = man.GetZDO(o.LiveId);
                            if (zdo == null || zdo.GetPrefab() != o.Prefab || (zdo.GetPosition() - o.Pos).sqrMagnitude > 0.04f)
                            {
                                skipped++;          // gone or changed since the comparison
                                continue;
                            }
                            // Never delete a container that holds items -
                            // a stale comparison must not turn into item
                            // loss.
                            byte[] bytes = InvCodec.ReadBlob(zdo);
                            int pv, lt;
                            if ((Wave9.KindOf(o.Prefab) & Wave9.KContainer) != 0 && bytes != null &&
                                InvCodec.Parse(bytes, out pv, out lt, ScratchRecs) && ScratchRecs.Count > 0)
                            {
                                // ScratchRecs is cleared on both paths, so the next object's parse
                                // starts empty.
                                ScratchRecs.Clear();
                                kept++;
                                continue;
                            }
                            ScratchRecs.Clear();
                            if (Wave9.DestroyZdo(zdo))
                            {
                                done++;
                            }
                        }
                        res.Added.Remove(z);
                    }
                    break;
                // An unknown kind is dropped without an audit line or reply.
                default:
                    return;
            }
            // Example: 2 skipped and 1 kept gives "; 2 skipped (changed since the comparison); 1
            // container(s) holding items kept".
            string note = (skipped > 0 ? string.Format("; {0} skipped (changed since the comparison)", skipped) : "") +
                (kept > 0 ? string.Format("; {0} container(s) holding items kept", kept) : "");
            // The audit line names the zone, the backup set B and the number of objects actually
            // handled.
            CompanionPlugin.SrvAudit(sender, "WorldDiffRestore",
                string.Format("{0} in zone {1},{2} from {3}: {4} object(s){5}", what, z.x, z.y, res.B, done, note));
            Wave9.Tell(sender, string.Format("Backup diff: {0} - {1} object(s) in zone around {2},{3}{4}.",
                what, done, Wave9.F(at.x), Wave9.F(at.z), note));
        }

        /// <summary>
        /// Creates a new persistent ZDO at the saved position. It writes back the saved prefab
        /// hash, the distant flag and type from the flags, the rotation and every data section
        /// under its original keys. Any exception is logged under a throttled key and returns
        /// false.
        /// </summary>
        internal static bool Recreate(ZDOMan man, Obj o)
        {
            try
            {
                ZDO zdo = man.CreateNewZDO(o.Pos, o.Prefab);
                zdo.SetPrefab(o.Prefab);        // the exact saved hash, no name round-trip
                zdo.Persistent = true;
                // Distant and Type straight from the saved flags.
                zdo.Distant = (o.Flags & 512) != 0;
                // Bits 10 and 11 of the flags hold the type. Example: flags 0x0A00 has bit 9 set,
                // so Distant is true, and (0x0A00 >> 10) & 3 gives type 2.
                zdo.Type = (ZDO.ObjectType)((o.Flags >> 10) & 3);
                // Euler angles are turned back into a quaternion; a zero rotation gives the
                // identity.
                zdo.SetRotation(Quaternion.Euler(o.Rot));
                // Restore the whole saved snapshot, not just the container
                // blob: every data section under the same keys.
                if (o.Floats != null) { foreach (KeyValuePair<int, float> kv in o.Floats) { zdo.Set(kv.Key, kv.Value); } }
                if (o.Vec3s != null) { foreach (KeyValuePair<int, Vector3> kv in o.Vec3s) { zdo.Set(kv.Key, kv.Value); } }
                if (o.Quats != null) { foreach (KeyValuePair<int, Quaternion> kv in o.Quats) { zdo.Set(kv.Key, kv.Value); } }
                if (o.Ints != null) { foreach (KeyValuePair<int, int> kv in o.Ints) { zdo.Set(kv.Key, kv.Value, false); } }
                if (o.Longs != null) { foreach (KeyValuePair<int, long> kv in o.Longs) { zdo.Set(kv.Key, kv.Value); } }
                if (o.Strings != null) { foreach (KeyValuePair<int, string> kv in o.Strings) { zdo.Set(kv.Key, kv.Value ?? ""); } }
                if (o.Bytes != null) { foreach (KeyValuePair<int, byte[]> kv in o.Bytes) { zdo.Set(kv.Key, kv.Value); } }
                return true;
            }
            catch (Exception e)
            {
                Wave9.ThrottledLog("wdiff-recreate", "Backup diff: recreating " + Wave9.PrefabName(o.Prefab) + " failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes B's container blob onto the live ZDO found by A's id. Returns false when that ZDO
        /// is gone, its InUse value is 1, or the write throws.
        /// </summary>
        private static bool RestoreItems(ZDOMan man, Obj live, Obj backup)
        {
            try
            {
                ZDO zdo = man.GetZDO(live.LiveId);
                if (zdo == null || zdo.GetInt(KeyInUse, 0) == 1)
                {
                    return false;
                }
                Wave8Objects.WriteContainerBlob(zdo, backup.Items);
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
