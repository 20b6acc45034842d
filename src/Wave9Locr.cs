using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AdminPanelCompanion
{
    // LOCATION RESET. Locations are zone data, generated once and then left alone: the game does
    // not regenerate a location when its loot is gone. This gives the ruins back their loot
    // without moving the ruin. A reset is refused while any chest in the location still holds
    // items, and a type reset only touches zones a scan has recorded as looted.
    //
    // Tables:
    //   w9_locr: zone key -> ticks of the last LOOTED reading
    //
    // ZoneSystem.SpawnLocation re-places the location from the proxy's saved seed, then the old
    // pieces are destroyed.
    internal static class Wave9Locr
    {
        private const string Label = "locations";
        private const string Tbl = "w9_locr";
        // How many rows one reply carries.
        private const int RowCap = 120;
        // A type reset handles at most this many locations per request.
        private const int BulkCap = 20;
        // Dungeon interiors sit high above the world, above this height.
        private const float InteriorY = 1000f;
        private static Scan _scan;

        // ZoneSystem.SpawnLocation, looked up by name once, on first use.
        private static MethodInfo _spawnLocation;
        private static bool _spawnProbed;

        // How far a piece may sit from where the prefab puts it and still count as part of the
        // location.
        private const float ChildTolerance = 1.5f;

        internal static void Init()
        {
            CompanionPlugin.RegisterAuditedRpc("AP_SrvLocrScan", "moderator");
            CompanionPlugin.RegisterAuditedRpc("AP_SrvLocrReset", null);
        }

        internal static void Register(ZRoutedRpc r)
        {
            r.Register<ZPackage>("AP_SrvLocrScan", OnScan);
            r.Register<ZPackage>("AP_SrvLocrReset", OnReset);
        }

        private static int ProxyHash()
        {
            try
            {
                GameObject px = ZoneSystem.instance != null ? ZoneSystem.instance.m_locationProxyPrefab : null;
                // With no zone system or no proxy prefab, the hash of the plain name is used, so
                // scanning still recognises proxies.
                return px != null ? px.name.GetStableHashCode() : "LocationProxy".GetStableHashCode();
            }
            catch (Exception) { return "LocationProxy".GetStableHashCode(); }
        }

        private static bool Matches(string name, string filter)
        {
            if (string.IsNullOrEmpty(filter)) return true;
            // Any of comma, pipe or semicolon separates the terms. A name matches when it contains
            // any term, ignoring case, and an empty filter matches everything.
            foreach (string p in filter.Split(new char[] { ',', '|', ';' }))
            {
                string t = p.Trim();
                if (t.Length > 0 && name.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        // SCAN. Walks every ZDO and works out, per generated zone, how many chests it has and how
        // many of them are opened and empty. Scanning alone changes no world state.
        private static void OnScan(long sender, ZPackage pkg)
        {
            if (!Wave9.Can(sender, "AP_SrvLocrScan")) return;
            string filter;
            // Only format version 1 is accepted. A short or malformed package is dropped without a
            // reply.
            try { if (pkg.ReadInt() != 1) return; filter = Wave9.Clean(pkg.ReadString(), RowCap); }
            catch (Exception) { return; }
            // Only one location scan runs at a time, because _scan is the single slot that Done
            // clears.
            if (_scan != null) { Wave9.Tell(sender, "A location scan is already running."); return; }

            Scan s = new Scan
            {
                Requester = sender,
                Filter = filter,
                ProxyHash = ProxyHash(),
            };
            _scan = s;
            // When the walk cannot start, Done will never run, so the slot is cleared here.
            // Otherwise every later scan would be refused as already running.
            if (!Wave9Scan.Start(Label, sender, (ZDO z) => Visit(s, z), (Wave9Scan.Job job) => Done(s, job)))
                _scan = null;
        }

        private static void Visit(Scan s, ZDO zdo)
        {
            int ph = zdo.GetPrefab();
            if (ph == s.ProxyHash)
            {
                ZoneInfo zi = Info(s, ZoneSystem.GetZone(zdo.GetPosition()));
                zi.Proxy = zdo.m_uid;
                return;
            }
            if ((Wave9.KindOf(ph) & Wave9.KContainer) == 0) return;   // not a container
            // Player-built chests are not counted. Only generated containers decide whether a zone
            // is looted.
            if (zdo.GetLong(Wave9.KeyCreator, 0L) != 0L) return;        // built by a player

            ZoneInfo z = Info(s, ZoneSystem.GetZone(zdo.GetPosition()));
            z.Containers++;
            // A chest never opened still holds its default loot. It counts toward Containers but
            // never toward Looted.
            if (!zdo.GetBool(KeyAddedDefault, false)) { z.Untouched++; return; }
            if (IsEmpty(InvCodec.ReadBlob(zdo))) z.Looted++;
        }

        private static ZoneInfo Info(Scan s, Vector2s z)
        {
            ZoneInfo zi;
            if (!s.Zones.TryGetValue(z, out zi)) s.Zones[z] = zi = new ZoneInfo();
            return zi;
        }

        // A missing or zero-length blob counts as empty. A blob that does not parse is not
        // counted as empty.
        private static bool IsEmpty(byte[] blob)
        {
            // No blob means the chest has no stored inventory, and that is read as empty.
            if (blob == null || blob.Length == 0) return true;
            int v; int n;
            // Scratch is shared across calls and cleared after every parse, so records from one
            // chest never carry into the next.
            bool isEmpty = InvCodec.Parse(blob, out v, out n, Scratch) && Scratch.Count == 0;
            Scratch.Clear();
            return isEmpty;
        }

        private static void Done(Scan s, Wave9Scan.Job job)
        {
            // The slot is cleared before the abort check, so an aborted scan does not block the
            // next one.
            _scan = null;
            if (job.Aborted) { Wave9.Tell(s.Requester, "Location scan aborted: " + job.AbortReason); return; }

            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return;

            // Fold the live reading into the table: a zone with all its chests opened and empty
            // is stamped the first time it is seen so, and forgotten once it no longer is.
            Dictionary<string, string> tab = FeatureStore.Table(Tbl);
            long now = DateTime.UtcNow.Ticks;
            bool dirty = false;
            List<KeyValuePair<Vector2s, ZoneSystem.LocationInstance>> rows = new List<KeyValuePair<Vector2s, ZoneSystem.LocationInstance>>();
            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> kv in zs.m_locationInstances)
            {
                ZoneSystem.LocationInstance li = kv.Value;
                if (!li.m_placed || li.m_location == null) continue;
                string name = li.m_location.m_prefabName ?? "";

                ZoneInfo zinfo; s.Zones.TryGetValue(kv.Key, out zinfo);
                // Zone keys are "x,y", for example "-3,12". Reset builds the same string to find
                // rows.
                string k = kv.Key.x + "," + kv.Key.y;
                // A zone with no chests is never looted, so it never gets a stamp. Looted means
                // every chest in the zone is opened and empty.
                bool looted = zinfo != null && zinfo.Containers > 0 && zinfo.Looted == zinfo.Containers;
                // Only the first looted sighting is stamped. Later scans keep the earlier time, so
                // the looted-days count in a type reset runs from the first sighting.
                if (looted && !tab.ContainsKey(k)) { tab[k] = Wave9.I(now); dirty = true; }
                else if (!looted && tab.Remove(k)) dirty = true;

                if (Matches(name, s.Filter)) rows.Add(kv);
            }
            if (dirty) FeatureStore.SaveTable(Tbl);

            // Looted locations first: that is what a moderator comes here for.
            rows.Sort((a, b) => Status(s, b.Key).CompareTo(Status(s, a.Key)));

            ZPackage pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(job.Millis);
            // The full match count is sent before the capped count, so the client can tell the
            // list was cut at RowCap.
            pkg.Write(rows.Count);
            int n = Math.Min(rows.Count, RowCap);
            pkg.Write(n);
            for (int i = 0; i < n; i++)
            {
                KeyValuePair<Vector2s, ZoneSystem.LocationInstance> kv = rows[i];
                Vector2s z = kv.Key;
                ZoneSystem.LocationInstance li = kv.Value;
                ZoneInfo zi; s.Zones.TryGetValue(z, out zi);
                string stored; tab.TryGetValue(z.x + "," + z.y, out stored);
                pkg.Write(li.m_location.m_prefabName ?? "?");
                pkg.Write(li.m_position);
                pkg.Write((int)z.x);
                pkg.Write((int)z.y);
                pkg.Write(Status(s, z));
                pkg.Write(zi != null ? zi.Containers : 0);
                pkg.Write(zi != null ? zi.Looted : 0);
                pkg.Write(Wave9.ParseLong(stored, 0L));
                pkg.Write(PlayerNear(li));
            }
            Wave9.Reply(s.Requester, "AP_LocrData", pkg);
        }

        // 0 = no chests, 1 = none looted, 2 = some looted, 3 = all looted (reset due).
        private static int Status(Scan s, Vector2s z)
        {
            ZoneInfo zi;
            if (!s.Zones.TryGetValue(z, out zi) || zi.Containers == 0) return 0;
            if (zi.Looted == zi.Containers) return 3;
            if (zi.Looted <= 0) return 1;
            return 2;
        }

        private static float Radius(ZoneSystem.LocationInstance li)
        {
            float r = 16f;
            try { r = Mathf.Max(li.m_location.m_exteriorRadius, li.m_location.m_interiorRadius); }
            catch (Exception) { }
            // The radius is kept within 8 to 48. For example, a 60-unit location uses 48, giving a
            // reach of 64 with the margin below.
            return Mathf.Clamp(r, 8f, 48f);
        }

        private static bool PlayerNear(ZoneSystem.LocationInstance li)
        {
            float reach = Radius(li) + 16f;
            foreach (ZNetPeer peer in Wave9.ReadyPeers())
                if (Wave9.MapDist(Wave9.PeerPos(peer), li.m_position) < reach) return true;
            // On a listen server the host's own player is not among the peers, so it is checked
            // here. On a dedicated server this check is skipped.
            if (Player.m_localPlayer != null && ZNet.instance != null && !ZNet.instance.IsDedicated()
                && Wave9.MapDist(Player.m_localPlayer.transform.position, li.m_position) < reach) return true;
            return false;
        }

        // RESET. Deletes a location's pieces in its generated zone and re-spawns the location into
        // the same footprint. Refused while any of its chests still holds items.
        //
        // THIS DESTROYS WORLD STATE. The caller is audited, and a location is skipped while any
        // player stands within it.
        private static void OnReset(long sender, ZPackage pkg)
        {
            if (!Wave9.Can(sender, "AP_SrvLocrReset")) return;
            // mode 0 = one zone (zx,zy), mode 2 = every location of one prefab looted at least
            // `days` days ago.
            int mode, zx, zy, days;
            string prefab;
            try
            {
                if (pkg.ReadInt() != 1) return;
                mode = pkg.ReadInt(); zx = pkg.ReadInt(); zy = pkg.ReadInt();
                // An empty prefab after cleaning makes mode 2 match nothing, and the reply reports
                // no matching location.
                prefab = Wave9.CleanName(pkg.ReadString(), 64);
                // Days are held to 0–3650. With 0 days the cutoff is now, so any stamped zone
                // qualifies.
                days = Mathf.Clamp(pkg.ReadInt(), 0, 3650);
            }
            catch (Exception) { return; }

            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || ZDOMan.instance == null) return;

            List<KeyValuePair<Vector2s, ZoneSystem.LocationInstance>> targets =
                new List<KeyValuePair<Vector2s, ZoneSystem.LocationInstance>>();
            if (mode == 0)
            {
                Vector2s one = new Vector2s(zx, zy);
                ZoneSystem.LocationInstance li;
                // Only a placed instance is reset. An unplaced zone gives the empty-target message
                // instead.
                if (zs.m_locationInstances.TryGetValue(one, out li) && li.m_placed) targets.Add(new KeyValuePair<Vector2s, ZoneSystem.LocationInstance>(one, li));
            }
            else if (mode == 2 && prefab.Length > 0)
            {
                Dictionary<string, string> lootedSince = FeatureStore.Table(Tbl);
                // The cutoff is days back from now in UTC ticks, matching the UTC ticks the scan
                // stored.
                long cutoff = DateTime.UtcNow.AddDays(-days).Ticks;
                foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> kv in zs.m_locationInstances)
                {
                    if (!kv.Value.m_placed || kv.Value.m_location == null) continue;
                    if (!string.Equals(kv.Value.m_location.m_prefabName, prefab, StringComparison.OrdinalIgnoreCase)) continue;
                    string stamp;
                    if (!lootedSince.TryGetValue(kv.Key.x + "," + kv.Key.y, out stamp)) continue;
                    // A stamp that fails to parse reads as long.MaxValue, which is never at or
                    // before the cutoff, so an unreadable row is never picked up by a type reset.
                    if (Wave9.ParseLong(stamp, long.MaxValue) > cutoff) continue;
                    targets.Add(kv);
                    // The loop stops at BulkCap. Further matching zones wait for another request.
                    if (targets.Count >= BulkCap) break;
                }
            }
            if (targets.Count == 0)
            {
                Wave9.Tell(sender, "No matching location to reset (a type reset needs a scan that saw them looted).");
                return;
            }

            int done = 0, skipped = 0, refusedOpen = 0, failed = 0, deleted = 0;
            string firstRefusal = "";
            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> kv in targets)
            {
                if (PlayerNear(kv.Value)) { skipped++; continue; }
                int d; string refusal;
                if (ResetOne(kv.Key, kv.Value, mode == 2, out d, out refusal))
                {
                    done++; deleted += d;
                    // The zone is now as fresh as a never-opened one. Forgetting the old "looted at"
                    // stamp means a later type reset cannot pick it up again before a player has
                    // had a chance at its new loot.
                    FeatureStore.Table(Tbl).Remove(kv.Key.x + "," + kv.Key.y);
                }
                else if (refusal.Length > 0) { refusedOpen++; if (firstRefusal.Length == 0) firstRefusal = refusal; }
                else failed++;
            }
            // The table is saved even when nothing was reset. That is harmless, since no rows
            // changed.
            FeatureStore.SaveTable(Tbl);
            CompanionPlugin.SrvAudit(sender, "LocationReset",
                "mode " + mode + " " + prefab + " zone " + zx + "," + zy + ": reset " + done + ", skipped " + skipped +
                " (player near), refused " + refusedOpen + ", failed " + failed + ", " + deleted + " object(s) replaced");
            Wave9.Tell(sender, "Locations reset: " + done +
                (skipped > 0 ? ", " + skipped + " skipped (a player is there)" : "") +
                (refusedOpen > 0 ? ", " + refusedOpen + " refused (" + firstRefusal + ")" : "") +
                (failed > 0 ? ", " + failed + " failed (see the server log)" : "") + ".");
        }

        private static bool ResetOne(Vector2s zone, ZoneSystem.LocationInstance li, bool requireLooted,
                                     out int deleted, out string refusal)
        {
            deleted = 0; refusal = "";
            ZoneSystem zs = ZoneSystem.instance;
            ZDOMan zd = ZDOMan.instance;
            try
            {
                // The lookup runs once. A failed lookup is remembered, so later resets return
                // false at once without searching again.
                if (!_spawnProbed)
                {
                    _spawnProbed = true;
                    _spawnLocation = AccessTools.Method(typeof(ZoneSystem), "SpawnLocation");
                    if (_spawnLocation == null)
                        CompanionPlugin.FeatureLog("Location reset unavailable: ZoneSystem.SpawnLocation was not found on this game build.");
                }
                if (_spawnLocation == null) return false;

                // ZoneScratch is shared, so it is emptied before it is filled. The finally block
                // empties it again on every exit.
                ZoneScratch.Clear();
                ZoneCompat.FindSectorObjects(zd, zone, 0, ZoneScratch);
                int proxyHash = ProxyHash();
                int locHash = (li.m_location.m_prefabName ?? "").GetStableHashCode();
                ZDO proxy = null;
                foreach (ZDO z in ZoneScratch)
                {
                    if (z == null || !z.IsValid()) continue;
                    // GetInt falls back to locHash itself, so a proxy that carries no location key
                    // still matches. The first proxy in the zone wins.
                    if (z.GetPrefab() == proxyHash && z.GetInt(KeyLocation, locHash) == locHash) { proxy = z; break; }
                }
                Vector3 pos = proxy != null ? proxy.GetPosition() : li.m_position;
                Quaternion rot = proxy != null ? proxy.GetRotation() : Quaternion.identity;
                int seed = proxy != null ? proxy.GetInt(KeySeed, 0) : 0;
                // Without a proxy, or with a proxy seed of 0, the seed is derived from the zone.
                // For example, world seed 100 at zone (2,3) gives 100 + 8542 + 27561 = 36203.
                if (proxy == null || seed == 0)
                    // Deterministic rather than random, so repeated resets of one zone come out
                    // the same.
                    seed = WorldGenerator.instance.GetSeed() + zone.x * 4271 + zone.y * 9187;

                // Only pieces standing where the prefab puts its children (or inside the dungeon
                // interior) are removed, so nothing else in the zone is touched.
                List<KeyValuePair<int, Vector3>> expected = LocationChildren(li.m_location);
                if (expected == null || expected.Count == 0)
                {
                    CompanionPlugin.FeatureLog("Location reset of " + li.m_location.m_prefabName + " refused: its prefab contents could not be read on this build.");
                    return false;
                }
                Dictionary<int, List<Vector3>> byHash = new Dictionary<int, List<Vector3>>();
                foreach (KeyValuePair<int, Vector3> kv in expected)
                {
                    List<Vector3> spots;
                    if (!byHash.TryGetValue(kv.Key, out spots)) byHash[kv.Key] = spots = new List<Vector3>();
                    // Each prefab offset is turned into a world spot with the proxy's position and
                    // rotation. For example, with no rotation, offset (2,0,5) from a root at
                    // (100,30,200) is expected at (102,30,205).
                    spots.Add(pos + rot * kv.Value);
                }

                List<ZDO> doomed = new List<ZDO>();
                int opened = 0, nonEmpty = 0;
                foreach (ZDO z in ZoneScratch)
                {
                    if (z == null || z == proxy || !z.IsValid()) continue;
                    Vector3 p = z.GetPosition();
                    // Interior pieces are taken whatever their position, because the prefab
                    // offsets describe only the exterior layout.
                    bool interior = p.y > InteriorY;
                    int ph = z.GetPrefab();
                    // A piece not at a child spot is left standing, whatever its type.
                    if (!interior && !AtChildSpot(byHash, ph, p)) continue;
                    // Structural, player-built or tamed: not loot.
                    if (Protected(z, ph)) continue;

                    // Chests are counted while the doomed list is built. Any chest that parses
                    // with at least one record blocks the whole reset. A blob that does not parse
                    // does not block it.
                    if ((Wave9.KindOf(ph) & Wave9.KContainer) != 0)
                    {
                        if (z.GetBool(KeyAddedDefault, false)) opened++;
                        byte[] blob = InvCodec.ReadBlob(z);
                        ResetRecs.Clear();
                        int v, n;
                        if (blob != null && InvCodec.Parse(blob, out v, out n, ResetRecs) && ResetRecs.Count > 0)
                            nonEmpty++;
                        ResetRecs.Clear();
                    }
                    doomed.Add(z);
                }
                // Both refusals are checked before anything is destroyed, so a refused reset
                // leaves the zone exactly as it was.
                if (nonEmpty > 0)
                {
                    refusal = li.m_location.m_prefabName + " at zone " + zone.x + "," + zone.y + ": " + nonEmpty + " chest(s) still hold items - empty them first";
                    return false;
                }
                // Only a type reset needs at least one opened chest. That catches a zone restocked
                // or left untouched since the scan that stamped it. A single-zone reset goes ahead
                // on unopened chests too.
                if (requireLooted && opened == 0)
                {
                    refusal = li.m_location.m_prefabName + " at zone " + zone.x + "," + zone.y + " is no longer looted";
                    return false;
                }

                List<GameObject> kept = new List<GameObject>();
                // SpawnMode.Ghost with a list of kept objects. Every GameObject handed back is
                // destroyed right after, and only the count is logged. The spawn comes first, so
                // a spawn that throws leaves the old location standing.
                _spawnLocation.Invoke(zs, new object[] { li.m_location, seed, pos, rot, ZoneSystem.SpawnMode.Ghost, kept, false });

                // The old pieces go after the spawn; the doomed list holds only them.
                foreach (ZDO z in doomed) if (Wave9.DestroyZdo(z)) deleted++;
                // The proxy is destroyed separately, because the doomed loop skips it.
                // SpawnLocation has placed a fresh one.
                if (proxy != null) Wave9.DestroyZdo(proxy);
                foreach (GameObject g in kept)
                    if (g != null) UnityEngine.Object.Destroy(g);
                CompanionPlugin.FeatureLog("Location reset: " + li.m_location.m_prefabName + " in zone " + zone.x + "," + zone.y + " - " + deleted + " old object(s) removed, " + kept.Count + " re-spawned.");
                return true;
            }
            catch (Exception e) { CompanionPlugin.FeatureLog("Location reset of zone " + zone.x + "," + zone.y + " failed: " + (e.InnerException ?? e).Message); return false; }
            finally { ZoneScratch.Clear(); }
        }

        private static bool AtChildSpot(Dictionary<int, List<Vector3>> expected, int hash, Vector3 p)
        {
            List<Vector3> spots;
            if (!expected.TryGetValue(hash, out spots)) return false;
            foreach (Vector3 e in spots)
                if ((e - p).sqrMagnitude <= ChildTolerance * ChildTolerance) return true;
            return false;
        }

        private static bool Protected(ZDO z, int hash)
        {
            int kind = Wave9.KindOf(hash);
            if ((kind & 900) != 0) return true;
            if (z.GetLong(Wave9.KeyCreator, 0L) != 0L) return true;
            if ((kind & Wave9.KCharacter) != 0 && z.GetBool(Wave9.KeyTamed, false)) return true;
            return false;
        }

        // The prefab's networked children as (prefab hash, offset from the root in the root's
        // frame). Cached per location name; null when the prefab could not be read.
        private static List<KeyValuePair<int, Vector3>> LocationChildren(ZoneSystem.ZoneLocation loc)
        {
            string name = loc.m_prefabName ?? "";
            List<KeyValuePair<int, Vector3>> list;
            if (ChildrenCache.TryGetValue(name, out list)) return list;
            list = null;
            try
            {
                FieldInfo fi = AccessTools.Field(typeof(ZoneSystem.ZoneLocation), "m_prefab");
                object asset = fi != null ? fi.GetValue(loc) : null;
                if (asset != null)
                {
                    Type t = asset.GetType();
                    MethodInfo load = t.GetMethod("Load", Type.EmptyTypes);
                    // Load and Release are paired: the finally releases the asset even when
                    // reading its children throws.
                    if (load != null) load.Invoke(asset, null);
                    try
                    {
                        PropertyInfo ap = t.GetProperty("Asset");
                        GameObject root = ap != null ? ap.GetValue(asset, null) as GameObject : null;
                        if (root != null)
                        {
                            list = new List<KeyValuePair<int, Vector3>>();
                            Transform rt = root.transform;
                            foreach (ZNetView nv in root.GetComponentsInChildren<ZNetView>(true))
                            {
                                // The root itself is skipped. Its position is the location's
                                // anchor, not a piece to remove.
                                if (nv == null || nv.gameObject == root) continue;
                                list.Add(new KeyValuePair<int, Vector3>(
                                    Utils.GetPrefabName(nv.gameObject).GetStableHashCode(),
                                    Quaternion.Inverse(rt.rotation) * (nv.transform.position - rt.position)));
                            }
                        }
                    }
                    finally
                    {
                        MethodInfo release = t.GetMethod("Release", Type.EmptyTypes);
                        if (release != null) release.Invoke(asset, null);
                    }
                }
            }
            catch (Exception e)
            {
                Wave9.ThrottledLog("locr-prefab", "Location prefab read failed (" + name + "): " + e.Message);
                list = null;
            }
            // A failed read is cached as null too, so a broken prefab is not loaded again on every
            // reset. Its resets keep being refused until restart.
            ChildrenCache[name] = list;
            return list;
        }

        private static readonly int KeyAddedDefault = "addedDefaultItems".GetStableHashCode();
        private static readonly int KeySeed = "seed".GetStableHashCode();
        private static readonly int KeyLocation = "location".GetStableHashCode();
        private static readonly List<InvCodec.Rec> Scratch = new List<InvCodec.Rec>();
        private static readonly List<ZDO> ZoneScratch = new List<ZDO>();
        private static readonly List<InvCodec.Rec> ResetRecs = new List<InvCodec.Rec>();
        private static readonly Dictionary<string, List<KeyValuePair<int, Vector3>>> ChildrenCache =
            new Dictionary<string, List<KeyValuePair<int, Vector3>>>(StringComparer.Ordinal);

        private sealed class ZoneInfo
        {
            public int Containers;
            public int Looted;
            public int Untouched;
            public ZDOID Proxy = ZDOID.None;
        }

        private sealed class Scan
        {
            public long Requester;
            public string Filter;
            public int ProxyHash;
            public readonly Dictionary<Vector2s, ZoneInfo> Zones = new Dictionary<Vector2s, ZoneInfo>();
        }
    }
}
