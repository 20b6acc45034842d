/*
 * Hosts a list of named features and the helpers they share, and runs a time-budgeted scan of the
 * world's ZDOs. Init binds the budget setting, records each feature's init, RPC-registration and
 * tick callbacks, runs the inits, then patches ZNet.Awake so every Awake registers the features'
 * RPCs and drops scanner and re-assert state. Tick advances the running scan, then Wave9Pids,
 * Wave9Reassert and each feature tick, catching each failure separately. Wave9Scan holds one
 * running Job and up to four queued ones, walks sector buckets then a second list, or a flat
 * snapshot, and hands each finished or aborted job to its Done callback.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AdminPanelCompanion
{
    // ===================================================================
    // Feature host: registers each feature's init, RPC registration and
    // per-frame tick, and provides the shared helpers those features use.
    // ===================================================================

    internal static class Wave9
    {
        internal const int Ver = 1;
        /// <summary>
        /// Set by the first Init call, so later calls neither re-add features nor re-run their
        /// inits and the patch.
        /// </summary>
        private static bool _inited;
        private static ConfigEntry<int> _scanBudgetMs;
        /// <summary>
        /// _names caches prefab names for the ZNetScene object held in _namesScene; PrefabName
        /// swaps in a fresh dictionary whenever the current scene is a different object.
        /// </summary>
        private static Dictionary<int, string> _names;
        private static object _namesScene;

        /// <summary>
        /// One registry entry; any of Init, Register and Tick may be null and is then skipped.
        /// </summary>
        private sealed class Feature
        {
            public string Name;
            public Action Init;
            public Action<ZRoutedRpc> Register;
            public Action Tick;
        }

        /// <summary>
        /// The order of the Add calls in Init sets the order that inits, RPC registrations and
        /// ticks run in.
        /// </summary>
        private static readonly List<Feature> Features = new List<Feature>();
        /// <summary>
        /// Maps a log key to the unscaled time before which further messages with that key are
        /// dropped.
        /// </summary>
        private static readonly Dictionary<string, float> LogThrottle = new Dictionary<string, float>(StringComparer.Ordinal);

        internal static int ScanBudgetMs
        {
            // Falls back to 6 ms until Init has bound the setting; a configured 40 reads as 16 and
            // 0 reads as 1.
            get { return _scanBudgetMs == null ? 6 : Mathf.Clamp(_scanBudgetMs.Value, 1, 16); }
        }

        // --- Stable ZDO key hashes, derived with the engine's own hash function.
        internal static readonly int KeyCreator = "creator".GetStableHashCode();
        internal static readonly int KeyCreatorName = "creatorName".GetStableHashCode();
        internal static readonly int KeyPlayerId = "playerID".GetStableHashCode();
        internal static readonly int KeyPlayerName = "playerName".GetStableHashCode();
        internal static readonly int KeyItems = "items".GetStableHashCode();
        internal static readonly int KeyTamed = "tamed".GetStableHashCode();
        internal static readonly int KeyHealth = "health".GetStableHashCode();
        internal static readonly int KeyMaxHealth = "max_health".GetStableHashCode();
        internal static readonly int KeyLevel = "level".GetStableHashCode();
        internal static readonly int KeyEnabled = "enabled".GetStableHashCode();
        internal static readonly int KeyTag = "tag".GetStableHashCode();
        internal static readonly int KeyItemData = "itemData".GetStableHashCode();

        // Prefab classifier bits.
        internal const int KPiece = 1;
        /// <summary>
        /// Each kind is its own power of two, so KindOf can combine a prefab's kinds into one int,
        /// e.g. Piece plus ward gives 1 | 2 = 3; test with (kind &amp; KWard) != 0.
        /// </summary>
        internal const int KWard = 2;
        internal const int KPortal = 4;
        internal const int KShip = 8;
        internal const int KCart = 16;
        internal const int KCharacter = 32;
        internal const int KContainer = 64;
        internal const int KItemDrop = 128;
        internal const int KTombstone = 256;
        internal const int KPlayer = 512;
        internal const int KBed = 1024;

        // ZDO-instantiated prefabs carry no scene component, so the classifier goes through
        // actual prefab instances. Resolved on demand and cached by prefab hash for the life
        // of the scene only. A ZDO of an unresolvable prefab is simply left unclassified.
        private static readonly Dictionary<int, int> KindCache = new Dictionary<int, int>();
        /// <summary>
        /// The ZNetScene the KindCache entries were built for; KindOf clears the cache whenever the
        /// current scene is a different object.
        /// </summary>
        private static object _kindScene;
        /// <summary>
        /// Shared scratch list for ZdosInRadius, cleared before and after each use.
        /// </summary>
        private static readonly List<ZDO> BlockScratch = new List<ZDO>();

        // ===============================================================
        // Lifecycle
        // ===============================================================

        internal static void Init()
        {
            if (_inited) return;
            _inited = true;
            // Without a plugin instance the setting is never bound and ScanBudgetMs keeps its 6 ms
            // default.
            ConfigFile cfg = CompanionPlugin.Instance != null ? CompanionPlugin.Instance.Config : null;
            if (cfg != null)
                _scanBudgetMs = cfg.Bind("Features", "Round3ScanBudgetMs", 6,
                    "Milliseconds per frame the round-3 world scanner (ownership census, map overlays, provenance, base finder, location sweep) may spend. Lower = slower scans, smaller frame cost. Clamped to 1-16.");

            // Add only records callbacks; nothing runs until the init loop below.
            Add("zown", Wave9Zown.Init, Wave9Zown.Register, null);
            Add("overlays", Wave9Ovl.Init, Wave9Ovl.Register, null);
            Add("provenance", Wave9Prov.Init, Wave9Prov.Register, Wave9Prov.Tick);
            Add("progression", Wave9Prog.Init, Wave9Prog.Register, Wave9Prog.Tick);
            Add("worlddiff", Wave9Wdiff.Init, Wave9Wdiff.Register, Wave9Wdiff.Tick);
            Add("bases", Wave9Bases.Init, Wave9Bases.Register, null);
            Add("locations", Wave9Locr.Init, Wave9Locr.Register, null);
            Add("rulezones", Wave9Rzone.Init, Wave9Rzone.Register, Wave9Rzone.Tick);
            Add("triggers", Wave9Trig.Init, Wave9Trig.Register, Wave9Trig.Tick);
            Add("undo", Wave9Undo.Init, Wave9Undo.Register, null);
            Add("seforge", Wave9Sef.Init, Wave9Sef.Register, null);
            Add("encounters", Wave9Enc.Init, Wave9Enc.Register, Wave9Enc.Tick);
            Add("ccmd", Wave9Ccmd.Init, Wave9Ccmd.Register, null);

            // A feature whose init throws is logged but stays in the list, so its Register and
            // Tick are still called later.
            foreach (Feature f in Features)
            {
                if (f.Init == null) continue;
                try { f.Init(); }
                catch (Exception e) { CompanionPlugin.FeatureLog("Round 3 " + f.Name + " init failed (that feature is unavailable): " + e.Message); }
            }
            // RPCs are registered from the ZNet.Awake postfix rather than here, so registration
            // repeats for every ZNet that wakes. If this patch fails, no feature registers RPCs,
            // but ticks still run.
            ApplyPatch("Wave9RpcRegistration", typeof(Wave9RpcRegistration), "round-3 RPCs unavailable");
        }

        private static void Add(string name, Action init, Action<ZRoutedRpc> register, Action tick)
        {
            Features.Add(new Feature { Name = name, Init = init, Register = register, Tick = tick });
        }

        internal static void Tick()
        {
            // Does nothing until Init has run.
            if (!_inited) return;
            // The scanner step runs first. On a throw the running job is aborted, which completes
            // it as aborted and starts the next queued job, so the same failing job does not throw
            // again every frame.
            try { Wave9Scan.Step(); }
            catch (Exception e) { CompanionPlugin.FeatureLog("Round 3 scanner step failed: " + e.Message); Wave9Scan.Abort("internal error"); }
            // Failures of these two are swallowed without logging.
            try { Wave9Pids.Tick(); } catch (Exception) { }
            try { Wave9Reassert.Tick(); } catch (Exception) { }
            foreach (Feature f in Features)
            {
                if (f.Tick == null) continue;
                // A failing tick would otherwise log every frame, so its messages go through
                // ThrottledLog keyed by feature name: at most one a minute per feature.
                try { f.Tick(); }
                catch (Exception e) { ThrottledLog(f.Name, "Round 3 " + f.Name + " tick failed: " + e.Message); }
            }
        }

        internal static void ThrottledLog(string key, string msg)
        {
            float next;
            float now = Time.unscaledTime;
            // Example: a first call at t=5 logs and sets next to 65; a call at t=30 is dropped; a
            // call at t=65 logs again. Unscaled time keeps the window independent of the game's
            // time scale.
            if (LogThrottle.TryGetValue(key, out next) && now < next) return;
            LogThrottle[key] = now + 60f;
            CompanionPlugin.FeatureLog(msg);
        }

        internal static void ApplyPatch(string name, Type patchClass, string degradation)
        {
            bool ok = true;
            // Each patch class gets its own Harmony id, built from the plugin GUID and the patch
            // name.
            try { new Harmony(CompanionPlugin.PluginGuid + "." + name).CreateClassProcessor(patchClass).Patch(); }
            catch (Exception e) { ok = false; CompanionPlugin.FeatureLog(name + " failed (" + degradation + "): " + e.Message); }
            // The outcome is reported whether or not the patch applied; errors while reporting are
            // ignored.
            try { Wave2Ops.ReportPatch(name, ok); } catch { }
        }

        // ===============================================================
        // Common helpers
        // ===============================================================

        internal static bool IsServer
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        internal static bool Can(long sender, string action)
        {
            // Always false when not running as server, whatever the sender's permissions.
            return IsServer && CompanionPlugin.SenderCanFeature(sender, action);
        }

        internal static bool FromServer(long sender)
        {
            return Wave8Toolkit.SenderIsTrustedServer(sender);
        }

        internal static void Reply(long sender, string name, ZPackage pkg)
        {
            CompanionPlugin.ReplyTo(sender, name, pkg);
        }

        internal static void Tell(long sender, string text)
        {
            // Sender 0 and empty or null text are dropped silently.
            if (sender == 0L || string.IsNullOrEmpty(text)) return;
            CompanionPlugin.NotifySender(sender, text);
        }

        internal static Vector3 SenderPosition(long sender)
        {
            return Wave8Toolkit.SenderPosition(sender);
        }

        internal static string Clean(string s, int max)
        {
            return Wave8Toolkit.CleanText(s, max);
        }

        internal static string CleanName(string s, int max)
        {
            return Wave8Toolkit.CleanName(s, max);
        }

        internal static string F(float v)
        {
            // Whole number with invariant culture, e.g. 2.6 gives "3".
            return v.ToString("0", CultureInfo.InvariantCulture);
        }

        internal static string F1(float v)
        {
            // One decimal with invariant culture, so the separator is always '.', e.g. 3.14159
            // gives "3.1".
            return v.ToString("0.0", CultureInfo.InvariantCulture);
        }

        internal static string I(long v)
        {
            return v.ToString(CultureInfo.InvariantCulture);
        }

        internal static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsInfinity(v.x) &&
                   !float.IsNaN(v.y) && !float.IsInfinity(v.y) &&
                   !float.IsNaN(v.z) && !float.IsInfinity(v.z);
        }

        internal static float MapDist(Vector3 a, Vector3 b)
        {
            // Horizontal distance on x and z only; height is ignored, so (0,100,0) and (3,0,4) are
            // 5 apart.
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        internal static List<ZNetPeer> ReadyPeers()
        {
            // A new list on each call, so callers may keep or modify it.
            List<ZNetPeer> result = new List<ZNetPeer>();
            if (ZNet.instance == null) return result;
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                // Peers that are null, not ready or have uid 0 are left out.
                if (p == null || !p.IsReady() || p.m_uid == 0L) continue;
                result.Add(p);
            }
            return result;
        }

        internal static string PeerId(ZNetPeer p)
        {
            // Yields "?" when there is no socket or the host name is null.
            if (p == null || p.m_socket == null) return "?";
            return p.m_socket.GetHostName() ?? "?";
        }

        internal static int PeerPing(ZNetPeer p)
        {
            // -1 means unknown: either there is no socket, or the quality query threw.
            int ping = -1;
            try
            {
                if (p != null && p.m_socket != null)
                {
                    float remoteQuality, localQuality, jitter, loss;
                    p.m_socket.GetConnectionQuality(out remoteQuality, out localQuality, out ping, out jitter, out loss);
                }
            }
            catch (Exception) { ping = -1; }
            return ping;
        }

        internal static Vector3 PeerPos(ZNetPeer p)
        {
            if (p == null) return Vector3.zero;
            try
            {
                // The live position of the peer's character ZDO is preferred; no character, no ZDO
                // or an exception falls back to m_refPos.
                if (!p.m_characterID.IsNone() && ZDOMan.instance != null)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(p.m_characterID);
                    if (zdo != null) return zdo.GetPosition();
                }
            }
            catch (Exception) { }
            return p.m_refPos;
        }

        internal static long PeerPlayerId(ZNetPeer p)
        {
            if (p == null) return 0L;
            // The peer's own m_playerID wins. Only when it is 0 is the playerID value read from
            // the character ZDO, and 0 is returned when neither is available.
            if (p.m_playerID != 0L) return p.m_playerID;
            try
            {
                if (!p.m_characterID.IsNone() && ZDOMan.instance != null)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(p.m_characterID);
                    if (zdo != null) return zdo.GetLong(KeyPlayerId, 0L);
                }
            }
            catch (Exception) { }
            return 0L;
        }

        internal static ZNetPeer PeerByUid(long uid)
        {
            if (uid == 0L || ZNet.instance == null) return null;
            return ZNet.instance.GetPeer(uid);
        }

        internal static bool IsHostUid(long uid)
        {
            // True only on a server that is not dedicated, and only for the uid equal to this
            // process's own session id, i.e. the local host player.
            return uid != 0L && ZNet.instance != null && ZNet.instance.IsServer()
                   && !ZNet.instance.IsDedicated()
                   && uid == ZDOMan.GetSessionID();
        }

        // --- Prefab metadata (a null prefab never means "doesn't exist", and a live ZDO
        //     never gets auto-destroyed for a missing one).

        internal static string PrefabName(int hash)
        {
            ZNetScene scene = ZNetScene.instance;
            // Without a scene the result is "#" plus the hash, and nothing is cached.
            if (scene == null) return "#" + hash;
            // A different ZNetScene object means a different scene, so the old cache is discarded
            // rather than reused.
            if (!ReferenceEquals(scene, _namesScene) || _names == null)
            {
                _namesScene = scene;
                _names = new Dictionary<int, string>();
            }
            string cached;
            if (_names.TryGetValue(hash, out cached)) return cached;
            string result;
            try
            {
                GameObject prefab = scene.GetPrefab(hash);
                // An unresolved hash becomes "#" plus the hash, e.g. 12345 gives "#12345". Misses
                // are cached too, so a repeated miss costs one dictionary lookup.
                result = prefab != null ? prefab.name : ("#" + hash);
            }
            catch (Exception) { result = "#" + hash; }
            _names[hash] = result;
            return result;
        }

        internal static GameObject PrefabGo(int hash)
        {
            // Null when there is no scene or the lookup throws.
            try { return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null; }
            catch (Exception) { return null; }
        }

        internal static int KindOf(int hash)
        {
            ZNetScene scene = ZNetScene.instance;
            // The cache is also cleared when the scene becomes null, so entries never outlive the
            // scene they were built from.
            if (!ReferenceEquals(scene, _kindScene))
            {
                KindCache.Clear();
                _kindScene = scene;
            }
            int cached;
            if (KindCache.TryGetValue(hash, out cached)) return cached;
            int bits = 0;
            try
            {
                GameObject go = PrefabGo(hash);
                if (go != null)
                {
                    // Every matching component adds its bit; a prefab matched by both Character
                    // and Player gets 32 | 512 = 544.
                    if (go.GetComponent<Piece>() != null) bits |= KPiece;
                    if (go.GetComponent<PrivateArea>() != null) bits |= KWard;
                    if (go.GetComponent<TeleportWorld>() != null) bits |= KPortal;
                    if (go.GetComponent<Ship>() != null) bits |= KShip;
                    if (go.GetComponent<Vagon>() != null) bits |= KCart;
                    if (go.GetComponent<Character>() != null) bits |= KCharacter;
                    if (go.GetComponent<Player>() != null) bits |= KPlayer;
                    if (go.GetComponent<Container>() != null) bits |= KContainer;
                    if (go.GetComponent<ItemDrop>() != null) bits |= KItemDrop;
                    if (go.GetComponent<TombStone>() != null) bits |= KTombstone;
                    if (go.GetComponent<Bed>() != null) bits |= KBed;
                }
            }
            catch (Exception) { }
            // A prefab that is missing, or whose checks threw, is cached as 0 and is not retried
            // until the scene changes.
            KindCache[hash] = bits;
            return bits;
        }

        // --- Wire-format helpers. Every packed string keeps |, CR and LF out of its fields.

        internal static string Pack(params string[] parts)
        {
            // Writes the cleaned values back into parts, so an array passed in directly is
            // changed. Nulls become empty and '|' becomes '/', so Pack("a|b", null, "c") yields
            // "a/b||c" with exactly three fields.
            for (int i = 0; i < parts.Length; i++)
                parts[i] = (parts[i] ?? "").Replace('|', '/').Replace('\r', ' ').Replace('\n', ' ');
            return string.Join("|", parts);
        }

        internal static string[] Unpack(string s, int min)
        {
            // Null input splits into one empty field.
            string[] p = (s ?? "").Split('|');
            // Results at least min long are returned untouched; shorter ones are padded with "",
            // e.g. Unpack("x|y", 4) gives x, y, "", "".
            if (p.Length >= min) return p;
            string[] r = new string[min];
            for (int i = 0; i < min; i++) r[i] = i < p.Length ? p[i] : "";
            return r;
        }

        internal static long ParseLong(string s, long fallback)
        {
            long v;
            // Input is trimmed first; anything that does not parse as an invariant-culture
            // integer, including an out-of-range value, gives fallback.
            return long.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        internal static int ParseInt(string s, int fallback)
        {
            int v;
            return int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        internal static float ParseFloat(string s, float fallback)
        {
            float v;
            // A parse that yields NaN or Infinity also gives fallback.
            return float.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) &&
                   !float.IsNaN(v) && !float.IsInfinity(v) ? v : fallback;
        }

        internal static string Vec(Vector3 v)
        {
            // Up to two decimals with trailing zeros dropped, and ';' as the separator so the text
            // fits in one Pack field: (1.234, 5, -0.5) gives "1.23;5;-0.5".
            return string.Format(CultureInfo.InvariantCulture, "{0:0.##};{1:0.##};{2:0.##}", v.x, v.y, v.z);
        }

        internal static Vector3 ParseVec(string s)
        {
            string[] p = (s ?? "").Split(';');
            // Anything other than exactly three parts gives Vector3.zero; a single unparsable part
            // becomes 0 on its own.
            if (p.Length != 3) return Vector3.zero;
            return new Vector3(ParseFloat(p[0], 0f), ParseFloat(p[1], 0f), ParseFloat(p[2], 0f));
        }

        // --- Radius read through ZoneCompat.FindSectorObjects.

        internal static List<ZDO> ZdosInRadius(Vector3 center, float radius, List<ZDO> into)
        {
            // into is cleared first and then returned; with no ZDOMan or a failed sector read it
            // comes back empty.
            into.Clear();
            ZDOMan zdoMan = ZDOMan.instance;
            if (zdoMan == null) return into;
            // Radius is held to 1..192. The area passed on is ceil(radius / zone size), held to
            // 1..3: a radius of 2.5 zone sizes gives 3, and half a zone size gives 1.
            radius = Mathf.Clamp(radius, 1f, 192f);
            int area = Mathf.Clamp(Mathf.CeilToInt(radius / ZoneSystem.c_ZoneSize), 1, 3);
            BlockScratch.Clear();
            try { ZoneCompat.FindSectorObjects(zdoMan, ZoneSystem.GetZone(center), area, BlockScratch); }
            catch (Exception) { return into; }
            // A ZDO listed more than once is kept only once, and null or invalid ZDOs are skipped.
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            for (int i = 0; i < BlockScratch.Count; i++)
            {
                ZDO z = BlockScratch[i];
                if (z == null || !z.IsValid() || !seen.Add(z.m_uid)) continue;
                // Horizontal distance decides, so objects far above or below the centre still
                // count.
                if (MapDist(z.GetPosition(), center) <= radius) into.Add(z);
            }
            // Cleared again so the shared scratch holds no ZDO references between calls.
            BlockScratch.Clear();
            return into;
        }

        internal static bool DestroyZdo(ZDO zdo)
        {
            if (zdo == null || ZDOMan.instance == null) return false;
            try
            {
                ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                ZNetView zv = view != null ? view.GetComponent<ZNetView>() : null;
                // When a live instance is bound to this exact ZDO, ownership is claimed and it is
                // destroyed through its ZNetView. Otherwise ownership moves to this session and
                // the ZDO is destroyed directly.
                if (zv != null && ReferenceEquals(zv.GetZDO(), zdo))
                {
                    zv.ClaimOwnership();
                    zv.Destroy();
                    return true;
                }
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
                return true;
            }
            catch (Exception) { return false; }
        }

        internal static void Announce(string text)
        {
            Wave8Toolkit.AnnounceAll(text);
        }

        internal static void Center(long uid, string text)
        {
            if (uid == 0L || string.IsNullOrEmpty(text)) return;
            // For the host's own uid the text is shown on the local player's centre HUD instead of
            // being sent.
            if (IsHostUid(uid))
            {
                if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
                return;
            }
            Wave1Moderation.SendPlayerText(uid, text);
        }

        internal static void TopLeft(long uid, string text)
        {
            Wave8Toolkit.SendTopLeft(uid, text);
        }

        internal static bool TeleportPeer(long uid, Vector3 pos)
        {
            try
            {
                // The host player is moved locally and keeps its rotation. Anyone else gets
                // RPC_TeleportPlayer routed to their character ZDO with identity rotation.
                if (IsHostUid(uid) && Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.TeleportTo(pos, Player.m_localPlayer.transform.rotation, true);
                    return true;
                }
                ZNetPeer peer = PeerByUid(uid);
                // False when the uid has no peer or the peer has no character.
                if (peer == null || peer.m_characterID.IsNone()) return false;
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, peer.m_characterID, "RPC_TeleportPlayer", new object[] { pos, Quaternion.identity, true });
                return true;
            }
            catch (Exception) { return false; }
        }

        // ===============================================================
        // RPC registration on ZNet.Awake
        // ===============================================================

        [HarmonyPatch(typeof(ZNet), "Awake")]
        internal static class Wave9RpcRegistration
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                // Runs after every ZNet.Awake; with no routed RPC instance, nothing is registered
                // or reset.
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                if (rpc == null) return;
                foreach (Feature f in Features)
                {
                    if (f.Register == null) continue;
                    try { f.Register(rpc); }
                    catch (Exception e) { CompanionPlugin.FeatureLog("Round 3 " + f.Name + " RPC registration failed: " + e.Message); }
                }
                // The reset comes after registration and drops any scan or re-assert entry left
                // from the previous world.
                Wave9Scan.ResetForWorld();
                Wave9Reassert.Clear();
            }
        }
    }

    // ===================================================================
    // Bounded, incremental world scanner.
    //
    // Every feature that needs world data registers one Job; exactly one job runs at a
    // time, and each frame its ZDOs are visited within a Stopwatch budget
    // (Wave9.ScanBudgetMs). Further jobs wait in a small queue.
    // ===================================================================

    internal static class Wave9Scan
    {
        /// <summary>
        /// Sector-backed jobs go Sectors, then Portals, then Done; jobs on a flat snapshot go Flat,
        /// then Done.
        /// </summary>
        private const int PhaseSectors = 0;
        private const int PhasePortals = 1;
        private const int PhaseFlat = 2;
        private const int PhaseDone = 3;
        // Units of ZDO-visit work between Stopwatch reads.
        private const int WorkUnitsPerClockRead = 256;

        /// <summary>
        /// One scan request plus its resume position; the index fields persist between frames, so
        /// each Step continues where the last one stopped.
        /// </summary>
        internal sealed class Job
        {
            public string Label;
            public long Requester;
            public Action<ZDO> Visit;
            public Action<Job> Done;
            public bool Aborted;
            public string AbortReason = "";

            // working state
            public int Phase;
            /// <summary>
            /// SectorIndex and ListIndex point at the next ZDO to visit. SectorLen records the
            /// sector array size at Begin, so a resized array is recognised as a different world.
            /// </summary>
            public int SectorIndex, SectorLen, ListIndex;
            public List<ZDO> Portals;
            public int PortalIndex;
            public ZDO[] Flat;
            public int FlatIndex;
            /// <summary>
            /// Counts valid ZDOs handed to the visitor. Total is NrOfObjects at Start (0 if that
            /// threw), and here only Progress reads it.
            /// </summary>
            public int Scanned;
            public int Total;
            /// <summary>
            /// Started in Begin, not in Start, so Millis excludes the time a job spent queued.
            /// </summary>
            public readonly Stopwatch Watch = new Stopwatch();

            public long Millis
            {
                get { return Watch.ElapsedMilliseconds; }
            }
        }

        private static Job _job;
        private static readonly List<Job> Queue = new List<Job>();
        /// <summary>
        /// Up to four waiting jobs besides the running one.
        /// </summary>
        private const int QueueCap = 4;

        internal static bool Busy(string label)
        {
            // A label counts as busy whether its job is running or queued.
            if (_job != null && _job.Label == label) return true;
            foreach (Job j in Queue) if (j.Label == label) return true;
            return false;
        }

        internal static void Progress(string label, out bool running, out int scanned, out int total)
        {
            running = false;
            scanned = 0;
            total = 0;
            if (_job != null && _job.Label == label)
            {
                running = true;
                scanned = _job.Scanned;
                total = _job.Total;
                return;
            }
            foreach (Job j in Queue)
            {
                if (j.Label != label) continue;
                // A queued job reports itself as running with scanned 0.
                running = true;
                total = j.Total;
                return;
            }
        }

        internal static bool Start(string label, long requester, Action<ZDO> visit, Action<Job> done)
        {
            // A rejected request returns false and done is never called; only the busy and
            // queue-full rejections send the requester a message.
            if (ZDOMan.instance == null || visit == null) return false;
            if (Busy(label))
            {
                Wave9.Tell(requester, "That scan is already running - its result will arrive when it finishes.");
                return false;
            }
            if (Queue.Count >= QueueCap)
            {
                Wave9.Tell(requester, "The server is busy with other world scans - try again in a moment.");
                return false;
            }
            Job job = new Job { Label = label, Requester = requester, Visit = visit, Done = done };
            try { job.Total = ZDOMan.instance.NrOfObjects(); }
            catch (Exception) { job.Total = 0; }
            // With no running job the scan begins now; if Begin fails, Start returns false and
            // done is not called.
            if (_job == null) return Begin(job);
            Queue.Add(job);
            return true;
        }

        private static bool Begin(Job job)
        {
            ZDOMan zdoMan = ZDOMan.instance;
            // Sector buckets are preferred and a flat snapshot is the fallback; with neither, the
            // job is refused.
            List<ZDO>[] sectors = ZoneCompat.SectorArray(zdoMan);
            if (sectors != null)
            {
                job.Phase = PhaseSectors;
                job.SectorLen = sectors.Length;
            }
            else
            {
                ZDO[] flat = ZoneCompat.FlatSnapshot(zdoMan);
                if (flat == null)
                {
                    CompanionPlugin.FeatureLog("Round 3 world scan unavailable: neither ZDOMan.m_objectsBySector nor m_objectsByID could be read on this game build.");
                    Wave9.Tell(job.Requester, "World scanning is unavailable on this server build.");
                    return false;
                }
                job.Phase = PhaseFlat;
                job.Flat = flat;
            }
            job.Watch.Start();
            _job = job;
            return true;
        }

        // Called when a world loads - a half-finished scan must never render into the
        // next world's results.
        internal static void ResetForWorld()
        {
            // The queue is copied and cleared before the abort, because Abort calls Next, which
            // would otherwise start a queued job from the old world.
            Job[] dropped = Queue.ToArray();
            Queue.Clear();
            if (_job != null) Abort("world reloaded");
            foreach (Job j in dropped)
            {
                j.Aborted = true;
                j.AbortReason = "world reloaded";
                // Each dropped job still reaches its Done callback, flagged Aborted with the
                // reason set.
                SafeDone(j);
            }
        }

        internal static void Abort(string reason)
        {
            Job job = _job;
            // _job is cleared before Done runs, so a Done callback that calls Start finds no
            // running job and begins its scan at once.
            _job = null;
            if (job == null) return;
            job.Aborted = true;
            job.AbortReason = reason;
            job.Watch.Stop();
            CompanionPlugin.FeatureLog(string.Format("Round 3 scan '{0}' aborted ({1}) after {2} ZDOs.", job.Label, reason, job.Scanned));
            SafeDone(job);
            Next();
        }

        private static void SafeDone(Job job)
        {
            try { if (job.Done != null) job.Done(job); }
            catch (Exception e) { CompanionPlugin.FeatureLog("Round 3 scan '" + job.Label + "' completion failed: " + e.Message); }
        }

        private static void Next()
        {
            // A job that cannot begin is completed as aborted and the next one is tried, until one
            // runs or the queue is empty.
            while (_job == null && Queue.Count > 0)
            {
                Job next = Queue[0];
                Queue.RemoveAt(0);
                if (!Begin(next))
                {
                    next.Aborted = true;
                    next.AbortReason = "scanner unavailable";
                    SafeDone(next);
                }
            }
        }

        internal static void Step()
        {
            Job job = _job;
            if (job == null) return;
            ZDOMan zdoMan = ZDOMan.instance;
            if (zdoMan == null) { Abort("world unloaded"); return; }
            // A fresh stopwatch measures this frame's budget; job.Watch measures the whole scan.
            Stopwatch sw = Stopwatch.StartNew();
            int budget = Wave9.ScanBudgetMs;
            while (job.Phase != PhaseDone)
            {
                // The budget is checked before each phase call, and phase methods return mid-phase
                // when time runs out, keeping their indices for the next frame. A phase that
                // finishes with time left lets the loop go straight into the next phase.
                if (sw.ElapsedMilliseconds >= budget) break;
                switch (job.Phase)
                {
                    case PhaseSectors: RunSectors(job, sw, budget); break;
                    case PhasePortals: RunPortals(job, sw, budget); break;
                    case PhaseFlat: RunFlat(job, sw, budget); break;
                    default: job.Phase = PhaseDone; break;
                }
            }
            // Reaching Done also covers a RunSectors abort, which completes here with Aborted set
            // and no log line.
            if (job.Phase != PhaseDone) return;
            _job = null;
            job.Watch.Stop();
            SafeDone(job);
            Next();
        }

        private static void RunSectors(Job job, Stopwatch sw, int budget)
        {
            ZDOMan zdoMan = ZDOMan.instance;
            // Fetched again each frame; a null array, or a length different from the one recorded
            // at Begin, is treated as a reloaded world.
            List<ZDO>[] sectors = ZoneCompat.SectorArray(zdoMan);
            if (sectors == null || sectors.Length != job.SectorLen)
            {
                // World reloaded under the scan - never dereference a sector array of the
                // wrong size.
                job.Phase = PhaseDone;
                job.Aborted = true;
                job.AbortReason = "world reloaded";
                return;
            }
            int work = 0;
            while (job.SectorIndex < sectors.Length)
            {
                List<ZDO> list = sectors[job.SectorIndex];
                if (list != null)
                {
                    while (job.ListIndex < list.Count)
                    {
                        Visit(job, list[job.ListIndex++]);
                        // The clock is read every 256 work units, so a frame can overrun its
                        // budget by up to 255 more units.
                        if (++work >= WorkUnitsPerClockRead)
                        {
                            work = 0;
                            if (sw.ElapsedMilliseconds >= budget) return;
                        }
                    }
                }
                job.SectorIndex++;
                job.ListIndex = 0;
                // Moving to the next sector also counts as work, so long runs of empty or null
                // sectors still read the clock.
                if (++work >= WorkUnitsPerClockRead)
                {
                    work = 0;
                    if (sw.ElapsedMilliseconds >= budget) return;
                }
            }
            job.Phase = PhasePortals;
        }

        private static void RunPortals(Job job, Stopwatch sw, int budget)
        {
            if (job.Portals == null)
            {
                // The snapshot is taken once, on the phase's first frame, and kept in the job
                // until the phase ends.
                job.Portals = ZoneCompat.PortalsSnapshot(ZDOMan.instance) ?? new List<ZDO>();
                job.PortalIndex = 0;
            }
            List<ZDO>[] sectors = ZoneCompat.SectorArray(ZDOMan.instance);
            int work = 0;
            while (job.PortalIndex < job.Portals.Count)
            {
                ZDO zdo = job.Portals[job.PortalIndex++];
                // Only listed ZDOs that InSectorBucket reports absent from the sector buckets are
                // visited, so nothing already seen in the sector phase is visited twice.
                if (!ZoneCompat.InSectorBucket(sectors, zdo)) Visit(job, zdo);
                if (++work >= WorkUnitsPerClockRead)
                {
                    work = 0;
                    if (sw.ElapsedMilliseconds >= budget) return;
                }
            }
            // Dropping the list releases its references once the phase is done.
            job.Portals = null;
            job.Phase = PhaseDone;
        }

        private static void RunFlat(Job job, Stopwatch sw, int budget)
        {
            if (job.Flat == null) { job.Phase = PhaseDone; return; }
            int work = 0;
            while (job.FlatIndex < job.Flat.Length)
            {
                Visit(job, job.Flat[job.FlatIndex++]);
                if (++work >= WorkUnitsPerClockRead)
                {
                    work = 0;
                    if (sw.ElapsedMilliseconds >= budget) return;
                }
            }
            // Released once it has been fully visited.
            job.Flat = null;
            job.Phase = PhaseDone;
        }

        private static void Visit(Job job, ZDO zdo)
        {
            if (zdo == null) return;
            try
            {
                // Invalid ZDOs are not counted in Scanned.
                if (!zdo.IsValid()) return;
                // Counted before the visitor runs, so a visitor that throws still counts; its
                // exception is swallowed and the scan goes on.
                job.Scanned++;
                job.Visit(zdo);
            }
            catch (Exception) { }
        }
    }
}
