using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;
using BepInEx;

namespace AdminPanelCompanion
{
    // Per-player record of what equipment tier a player has been
    // seen wearing, which boss kills they were present at, and when they first entered
    // each biome, measured against when the account was first seen.
    // Strictly observational: this never grants, teleports, rewrites or damages anything
    // in the player's save.
    //
    // A boss kill is detected from the global key "defeated_<boss>" being set on the
    // server. The setter must be near a living boss of that type; every ready player
    // within 150 m of the killer (plus the host when standing there) is recorded as
    // present. Biomes and equipped items are sampled from the player ZDOs every 5 s, so
    // first-entry times are only as precise as that sample. Records are stored through
    // FeatureStore in the "w9_prog" table.
    internal static class Wave9Prog
    {
        private const string Tbl = "w9_prog";
        private const float SamplePeriod = 5f, SavePeriod = 30f, PresentRadius = 150f;
        private const int FlagCap = 20, ListCap = 200;
        internal static readonly string[] BossOrder = { "eikthyr", "gdking", "bonemass", "dragon", "goblinking", "queen", "fader" };
        private static readonly int[] EquipKeys = {
            "RightItem".GetStableHashCode(), "LeftItem".GetStableHashCode(), "ChestItem".GetStableHashCode(),
            "LegItem".GetStableHashCode(), "HelmetItem".GetStableHashCode(), "ShoulderItem".GetStableHashCode(),
            "UtilityItem".GetStableHashCode(), "TrinketItem".GetStableHashCode() };

        private sealed class Rec
        {
            public string Name = "";
            public long First;                                        // account first-seen baseline
            public readonly Dictionary<int, long> Biomes = new Dictionary<int, long>();          // biome → tick first entered
            public readonly Dictionary<int, KeyValuePair<long, string>> Tiers = new Dictionary<int, KeyValuePair<long, string>>();  // tier → tick, item name seen
            public readonly Dictionary<string, long> Bosses = new Dictionary<string, long>(StringComparer.Ordinal); // boss → tick this player was present
            public readonly List<KeyValuePair<long, string>> Flags = new List<KeyValuePair<long, string>>();       // tick, text
        }
        private static readonly Dictionary<string, Rec> Cache = new Dictionary<string, Rec>(StringComparer.Ordinal);
        // Boss-prefab sets per global key, rebuilt whenever the scene instance changes.
        private static readonly Dictionary<string, HashSet<int>> BossPrefabs = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<ZDO> BossScratch = new List<ZDO>();
        private static object _bossScene;
        internal static event Action<BossKill> BossKilled;

        private static HashSet<int> PrefabsSetting(string key)
        {
            var scene = ZNetScene.instance;
            // Prefab sets belong to one ZNetScene instance; when the instance changes, every
            // cached set is dropped and rebuilt lazily on the next lookup. A null scene yields and
            // caches an empty set until a scene appears.
            if (!ReferenceEquals(scene, _bossScene)) { BossPrefabs.Clear(); _bossScene = scene; }
            HashSet<int> set;
            if (BossPrefabs.TryGetValue(key, out set)) return set;
            set = new HashSet<int>();
            if (scene != null)
                foreach (GameObject prefab in scene.m_prefabs)
                    if (prefab != null)
                    {
                        var character = prefab.GetComponent<Character>();
                        if (character != null && string.Equals(character.m_defeatSetGlobalKey, key, StringComparison.OrdinalIgnoreCase))
                            set.Add(prefab.name.GetStableHashCode());   // ZDO prefab hash = GetStableHashCode of the asset name
                    }
            BossPrefabs[key] = set;
            return set;
        }

        // Is a boss of this type (by prefab hash) within radius of pos?
        private static bool BossNear(string key, Vector3 pos)
        {
            var want = PrefabsSetting(key);
            // An empty set means no prefab in the current scene declares this key, so the answer
            // is always false and the key set is treated as not a kill.
            if (want.Count == 0) return false;   // no prefab sets this key — never proven from nowhere
            Wave9.ZdosInRadius(pos, PresentRadius, BossScratch);
            bool found = BossScratch.Exists(delegate(ZDO z) { return want.Contains(z.GetPrefab()); });
            // BossScratch is shared and is cleared after every query so the next call starts
            // empty.
            BossScratch.Clear();
            return found;
        }

        // ---- boss-kill source (server, global-key RPC patch) ----
        private static readonly Dictionary<string, float> LastKeyEvent = new Dictionary<string, float>(StringComparer.Ordinal);

        private static void OnBossKey(long sender, string key)
        {
            // The Prefix only calls this for names starting with "defeated_", so the Substring
            // cannot run past the end. Example: "defeated_GDKing" gives "gdking".
            string boss = key.Substring("defeated_".Length).ToLowerInvariant();
            if (Array.IndexOf(BossOrder, boss) < 0) return;            // only the real boss keys
            ZNetPeer killerPeer = Wave9.PeerByUid(sender);
            // A sender with no peer counts only when it is the host's uid on a non-dedicated
            // server; any other unknown sender is ignored.
            bool hostUid = killerPeer == null && Wave9.IsHostUid(sender) && ZNet.instance != null && !ZNet.instance.IsDedicated();
            if (killerPeer == null && !hostUid) return;
            // The boss key is a world-wide "ever defeated" marker, so it is not required to be
            // new. Instead: throttle per sender and boss, and require the sender to be near a
            // boss of that type — no such boss nearby means this key set is not a kill.
            string dedupe = sender + "|" + boss;
            float ts;
            // The key stays set after the first defeat, so repeats cannot be told from new kills
            // by the key alone; a second set by the same sender for the same boss within
            // SavePeriod (30 s) is dropped. The stamp is written only after the nearby-boss check
            // passes, so a rejected set never suppresses a later real one.
            if (LastKeyEvent.TryGetValue(dedupe, out ts) && Time.unscaledTime - ts < SavePeriod) return;  // same kill announced again
            var kill = new BossKill { Key = key, Boss = boss, KillerUid = sender, Ticks = DateTime.UtcNow.Ticks };
            if (killerPeer != null) kill.Pos = Wave9.PeerPos(killerPeer);
            else if (Player.m_localPlayer != null) kill.Pos = Player.m_localPlayer.transform.position;
            // A host sender with no local player keeps Pos at its default (the world origin), so
            // the check then only passes if a matching boss stands within 150 m of the origin.
            if (!BossNear(key, kill.Pos))
            {
                Wave9.ThrottledLog("prog-forged", string.Format("Ignored {0} from {1}: no {2} within {3:0} m of them (not a kill)",
                    key, killerPeer != null ? killerPeer.m_playerName : "host", boss, PresentRadius));
                return;
            }
            LastKeyEvent[dedupe] = Time.unscaledTime;
            foreach (ZNetPeer r in Wave9.ReadyPeers())
                if (r.m_uid == sender || Wave9.MapDist(Wave9.PeerPos(r), kill.Pos) <= PresentRadius) kill.Present.Add(r);
            foreach (ZNetPeer r in kill.Present) RecordBoss(Wave9.PeerId(r), r.m_playerName, r.m_uid, kill.Boss, kill.Ticks, Wave9.PeerPos(r));
            // The host is recorded as "HOST" when it set the key itself, or when a local player on
            // a listen server stands within 150 m of the kill.
            if (Wave9.IsHostUid(sender) || (Player.m_localPlayer != null && ZNet.instance != null && !ZNet.instance.IsDedicated()
                && Wave9.MapDist(Player.m_localPlayer.transform.position, kill.Pos) <= PresentRadius))
                RecordBoss("HOST", Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "host", ZDOMan.GetSessionID(), kill.Boss, kill.Ticks, kill.Pos);
            Action<BossKill> h = BossKilled;
            // Each subscriber is invoked separately so one throwing handler does not stop the rest
            // from seeing the kill.
            if (h != null) foreach (Delegate d in h.GetInvocationList())
            {
                try { ((Action<BossKill>)d)(kill); }
                catch (Exception ex) { CompanionPlugin.FeatureLog("Boss-kill subscriber failed: " + ex.Message); }
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey")]  // global keys only: boss kills set defeated_<name>
        private static class SetGlobalKeyWatch
        {
            [HarmonyPrefix]
            static void Prefix(long sender, string name)
            {
                // Runs before the game handles the RPC and only on the server; any exception is
                // logged and swallowed so the game's own key handling still runs.
                try { if (Wave9.IsServer && !string.IsNullOrEmpty(name) && name.StartsWith("defeated_", StringComparison.OrdinalIgnoreCase)) OnBossKey(sender, name); }
                catch (Exception ex) { Wave9.ThrottledLog("prog-boss", "Boss-kill watch failed: " + ex.Message); }
            }
        }

        internal static void Init()
        {
            CompanionPlugin.RegisterAuditedRpc("AP_SrvProgReq", "moderator");
            CompanionPlugin.GrantRole("AP_SrvProgList", "moderator");
            Wave9.ApplyPatch("Wave9ProgBossWatch", typeof(SetGlobalKeyWatch), "boss kills are not recorded (progression, encounter summaries, boss triggers)");
        }

        internal static void Register(ZRoutedRpc r)
        {
            r.Register("AP_SrvProgList", new Action<long>(OnList));
            r.Register<string>("AP_SrvProgReq", OnReq);
            Cache.Clear();
        }

        internal static void Tick()
        {
            if (!Wave9.IsServer || !FeatureStore.Ready) return;
            float now = Time.unscaledTime;
            if (now >= _nextSample) { _nextSample = now + SamplePeriod; Sample(); }
            if (_dirty && now >= _nextSave) { _nextSave = now + SavePeriod; Save(); }
        }
        private static void Sample()
        {
            // WorldGenerator.GetBiome only reads the world generator; nothing in the save is changed.
            WorldGenerator gen = WorldGenerator.instance;
            foreach (ZNetPeer r in Wave9.ReadyPeers())
            {
                if (r.m_characterID.IsNone()) continue;
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(r.m_characterID) : null;
                if (zdo == null) continue;                                  // character ZDO not available right now
                string id = Wave9.PeerId(r);
                if (id == "?") continue;
                SampleOne(id, r.m_playerName, r.m_uid, zdo.GetPosition(), zdo, gen);
            }
            if (Player.m_localPlayer != null && ZNet.instance != null && !ZNet.instance.IsDedicated())
            {
                Player l = Player.m_localPlayer;
                ZNetView v = l.GetComponent<ZNetView>();
                if (v != null && v.GetZDO() != null)
                    SampleOne("HOST", l.GetPlayerName(), ZDOMan.GetSessionID(), l.transform.position, v.GetZDO(), gen);
            }
        }
        private static void SampleOne(string id, string name, long uid, Vector3 pos, ZDO zdo, WorldGenerator gen)
        {
            Rec rec = Get(id, name); long now = DateTime.UtcNow.Ticks;
            if (gen != null)
            {
                int biome = (int)gen.GetBiome(pos);
                // Biome 0 is skipped, and only the first entry into each biome is stored, so later
                // visits never move the tick.
                if (biome != 0 && !rec.Biomes.ContainsKey(biome))
                {
                    rec.Biomes[biome] = now; _dirty = true;
                    // Reaching the Mistlands, Ashlands or Deep North within 15 minutes of first
                    // joining is flagged.
                    if ((biome == (int)Heightmap.Biome.Mistlands || biome == (int)Heightmap.Biome.AshLands || biome == (int)Heightmap.Biome.DeepNorth) && now - rec.First < 15L * TimeSpan.TicksPerMinute)
                        Flag(rec, id, uid, pos, string.Format("first entered {0} {1} min after first joining", (Heightmap.Biome)biome, Minutes(now - rec.First)));
                }
            }
            foreach (int key in EquipKeys)
            {
                int itemHash = zdo.GetInt(key, 0);
                // Zero means the slot is empty.
                if (itemHash == 0) continue;
                string itemName; int tier = TierOf(itemHash, out itemName);
                // Tiers below 2 (no metal) are not tracked; each tier keeps only the first item
                // and tick it was seen with.
                if (tier >= 2 && !rec.Tiers.ContainsKey(tier))
                {
                    rec.Tiers[tier] = new KeyValuePair<long, string>(now, itemName); _dirty = true;
                    // Tier 4 or higher gear within 30 minutes of first joining is flagged.
                    if (tier >= 4 && now - rec.First < 30L * TimeSpan.TicksPerMinute)
                        Flag(rec, id, uid, pos, string.Format("seen with tier-{0} gear ({1}) {2} min after first joining", tier, itemName, Minutes(now - rec.First)));
                }
            }
        }

        // Tier of a crafting material; anything not listed has no tier.
        private static int MaterialTier(string mat)
        {
            switch (mat)
            {
                case "Bronze": return 2;
                case "Iron": return 3;
                case "Silver": return 4;
                case "BlackMetal": return 5;
                // Several materials share one tier, so both names map to the same number.
                case "Eitr": case "Carapace": return 6;
                case "Flametal": case "FlametalNew": return 7;
                default: return 0;
            }
        }
        private static readonly Dictionary<int, KeyValuePair<int, string>> TierCache = new Dictionary<int, KeyValuePair<int, string>>();
        private static object _tierDb;
        // Item → highest material tier among its own recipe's resources (null-safe, cached
        // per ObjectDB instance). Read-only.
        private static int TierOf(int itemHash, out string itemName)
        {
            ObjectDB db = ObjectDB.instance;
            // Results belong to one ObjectDB instance; a new instance clears the cache. The
            // outcome is cached even when it is 0 or the lookup throws, so a failing item is tried
            // only once per ObjectDB.
            if (!ReferenceEquals(db, _tierDb)) { TierCache.Clear(); _tierDb = db; }
            KeyValuePair<int, string> hit;
            if (TierCache.TryGetValue(itemHash, out hit)) { itemName = hit.Value; return hit.Key; }
            int tier = 0; itemName = "#" + itemHash;
            try
            {
                GameObject prefab = db != null ? db.GetItemPrefab(itemHash) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null)
                {
                    itemName = prefab.name;
                    Recipe rec = db.GetRecipe(drop.m_itemData);
                    if (rec != null && rec.m_resources != null)
                        foreach (Piece.Requirement req in rec.m_resources)
                            if (req != null && req.m_resItem != null)
                                tier = Math.Max(tier, MaterialTier(req.m_resItem.name));
                }
            }
            catch (Exception) { }    // odd mod item: unknown tier, no flag
            TierCache[itemHash] = new KeyValuePair<int, string>(tier, itemName);
            return tier;
        }

        // First-seen baseline = the earliest presence record for the player; without one,
        // the time of this first recording stands in.
        private static Rec Get(string id, string name)
        {
            Rec r; if (Cache.TryGetValue(id, out r)) { if (!string.IsNullOrEmpty(name)) r.Name = name; return r; }
            // A stored record whose first field is not "v1" parses to an empty Rec, which then
            // gets a fresh baseline below.
            string raw; r = FeatureStore.Table(Tbl).TryGetValue(id, out raw) ? Parse(raw) : new Rec();
            if (!string.IsNullOrEmpty(name)) r.Name = name;
            if (r.First == 0)
            {
                long proven = PresenceFirst(id);
                // Without a presence record, First becomes the moment of this first recording, so
                // the 15- and 30-minute windows count from when this feature first saw the player.
                r.First = proven > 0 ? proven : DateTime.UtcNow.Ticks;
                _dirty = true;
            }
            Cache[id] = r; return r;
        }
        private static long PresenceFirst(string id)
        {
            try
            {
                Dictionary<string, string> presence = FeatureStore.Table("presence");
                // Tries the full id first, then the bare form of the same id.
                string raw; if (!presence.TryGetValue(id, out raw) && !presence.TryGetValue(CompanionPlugin.FeatureBareId(id), out raw)) return 0;
                string[] a = (raw ?? "").Split('|');
                // The presence row's first '|' field is the first-seen tick; a missing or
                // unparsable value gives 0, which the caller reads as "no record".
                return a.Length > 0 ? Wave9.ParseLong(a[0], 0) : 0;
            }
            catch (Exception) { return 0; }
        }

        private static bool _dirty;
        private static float _nextSample, _nextSave;

        // Records that this player was present at a boss kill at the given tick.
        private static void RecordBoss(string id, string name, long uid, string boss, long ticks, Vector3 pos)
        {
            if (string.IsNullOrEmpty(id) || id == "?") return;
            Rec r = Get(id, name);
            // Being present at boss N+1 without having been present at boss N, while boss N
            // was never defeated in this world, is flagged.
            int i = Array.IndexOf(BossOrder, boss);
            // Flags only the first presence at this boss (the entry is added after the check), and
            // only when the previous boss in BossOrder is absent from both this player's record
            // and the world keys. The first boss (i == 0) is never flagged.
            if (i > 0 && !r.Bosses.ContainsKey(BossOrder[i - 1]) && !r.Bosses.ContainsKey(boss) && !WorldDefeated(BossOrder[i - 1]))
                Flag(r, id, uid, pos, "present at the " + boss + " kill while " + BossOrder[i - 1] + " was never defeated in this world");
            if (!r.Bosses.ContainsKey(boss)) r.Bosses[boss] = ticks;
            _dirty = true;
        }

        // The defeated_<x> global keys stay set once a boss is defeated.
        private static bool WorldDefeated(string boss)
        {
            try { return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("defeated_" + boss); }
            catch (Exception) { return true; }   // can't read the global keys — never flag a kill whose truth is unreadable
        }
        private static int Minutes(long ticks) { return (int)Math.Max(0, ticks / TimeSpan.TicksPerMinute); }

        private static void Flag(Rec r, string id, long uid, Vector3 pos, string text)
        {
            // '|', ';' and '~' separate fields and flags in the persisted format, so they are
            // replaced before storing.
            text = (text ?? "").Replace('|', '/').Replace(';', ',').Replace('~', '-');
            r.Flags.Add(new KeyValuePair<long, string>(DateTime.UtcNow.Ticks, text));
            while (r.Flags.Count > FlagCap) r.Flags.RemoveAt(0);
            _dirty = true;
            // Host flags are stored but never forwarded.
            if (id == "HOST") return;
            try { Wave7Guard.ProgressionFlag(id, uid, text, pos); }
            catch (Exception) { try { Wave1Moderation.NotifyOnlineAdmins("Progression flag: " + r.Name + " (" + id + ") " + text); } catch (Exception) { } }
        }

        // ---- persisted copy (FeatureStore table) ----
        // v1|name|first|biomes 'int:tick,…'|tiers 'int:tick:item,…'|bosses 'key:tick,…'|flags 'tick~text;tick~text'
        private static Rec Parse(string raw)
        {
            var r = new Rec(); string[] f = Wave9.Unpack(raw, 7);
            if (f[0] != "v1") return r;
            r.Name = f[1]; r.First = Wave9.ParseLong(f[2], 0);
            // Entries with the wrong number of ':' parts are skipped; an empty field splits to one
            // empty entry, which is skipped the same way.
            foreach (string b in f[3].Split(',')) { string[] a = b.Split(':'); if (a.Length == 2) r.Biomes[Wave9.ParseInt(a[0], 0)] = Wave9.ParseLong(a[1], 0); }
            foreach (string b in f[4].Split(',')) { string[] a = b.Split(':'); if (a.Length == 3) r.Tiers[Wave9.ParseInt(a[0], 0)] = new KeyValuePair<long, string>(Wave9.ParseLong(a[1], 0), a[2]); }
            foreach (string b in f[5].Split(',')) { string[] a = b.Split(':'); if (a.Length == 2 && a[0].Length > 0) r.Bosses[a[0]] = Wave9.ParseLong(a[1], 0); }
            // A flag needs a '~' after at least one character, which drops empty entries. The text
            // after the first '~' is kept whole, which is why Flag replaces '~' in the text.
            foreach (string b in f[6].Split(';')) { int cut = b.IndexOf('~'); if (cut > 0) r.Flags.Add(new KeyValuePair<long, string>(Wave9.ParseLong(b.Substring(0, cut), 0), b.Substring(cut + 1))); }
            return r;
        }
        private static string Serialize(Rec r)
        {
            var b = new StringBuilder();
            foreach (KeyValuePair<int, long> kv in r.Biomes) { b.Append(b.Length > 0 ? "," : "").Append(kv.Key).Append(':').Append(kv.Value); }
            string biomes = b.ToString(); b.Length = 0;
            // The item name is the third ':' part and a ',' ends the entry, so both are replaced
            // by '_'.
            foreach (KeyValuePair<int, KeyValuePair<long, string>> kv in r.Tiers) { b.Append(b.Length > 0 ? "," : "").Append(kv.Key).Append(':').Append(kv.Value.Key).Append(':').Append((kv.Value.Value ?? "").Replace(':', '_').Replace(',', '_')); }
            string tiers = b.ToString(); b.Length = 0;
            foreach (KeyValuePair<string, long> kv in r.Bosses) { b.Append(b.Length > 0 ? "," : "").Append(kv.Key).Append(':').Append(kv.Value); }
            string bosses = b.ToString(); b.Length = 0;
            foreach (KeyValuePair<long, string> kv in r.Flags) { b.Append(b.Length > 0 ? ";" : "").Append(kv.Key).Append('~').Append(kv.Value); }
            return Wave9.Pack("v1", r.Name, Wave9.I(r.First), biomes, tiers, bosses, b.ToString());
        }
        private static void Save()
        {
            // Cleared before writing, so a change made while the save runs marks the cache dirty
            // again.
            _dirty = false;
            Dictionary<string, string> table = FeatureStore.Table(Tbl);
            // Every cached record is rewritten, not only the changed ones.
            foreach (KeyValuePair<string, Rec> kv in Cache) table[kv.Key] = Serialize(kv.Value);
            FeatureStore.SaveTable(Tbl);
        }

        // ---- Pulse view (read-only; AP_SrvProgReq/AP_SrvProgList, moderator role set at Init) ----
        private static void OnList(long sender)
        {
            if (!Wave9.Can(sender, "AP_SrvProgList")) return;
            // Pending changes are saved first so the table read below matches the cache.
            if (_dirty) Save();
            var online = new HashSet<string>(StringComparer.Ordinal);
            foreach (ZNetPeer r in Wave9.ReadyPeers()) online.Add(Wave9.PeerId(r));
            var all = new List<KeyValuePair<string, Rec>>();
            foreach (KeyValuePair<string, string> kv in FeatureStore.Table(Tbl))
            {
                // The cached Rec is preferred because it may hold changes newer than the stored
                // string.
                Rec r; if (!Cache.TryGetValue(kv.Key, out r)) r = Parse(kv.Value);   // stored but not yet cached
                all.Add(new KeyValuePair<string, Rec>(kv.Key, r));
            }
            // Order: most flags first, then online before offline, then name ignoring case.
            all.Sort(delegate(KeyValuePair<string, Rec> a, KeyValuePair<string, Rec> b) { int c = b.Value.Flags.Count.CompareTo(a.Value.Flags.Count); return c != 0 ? c : (online.Contains(b.Key).CompareTo(online.Contains(a.Key)) != 0 ? online.Contains(b.Key).CompareTo(online.Contains(a.Key)) : string.Compare(a.Value.Name, b.Value.Name, StringComparison.OrdinalIgnoreCase)); });
            // The total count is sent before the capped count, so the client can tell that the
            // list was cut at ListCap (200).
            var p = new ZPackage(); p.Write(1); int cap = Math.Min(all.Count, ListCap); p.Write(all.Count); p.Write(cap);
            for (int i = 0; i < cap; i++)
            {
                Rec r = all[i].Value; int topTier = 0;
                foreach (int t in r.Tiers.Keys) topTier = Math.Max(topTier, t);
                p.Write(all[i].Key); p.Write(r.Name ?? ""); p.Write(r.First); p.Write(topTier);
                p.Write(r.Bosses.Count); p.Write(r.Flags.Count); p.Write(online.Contains(all[i].Key));
            }
            Wave9.Reply(sender, "AP_ProgList", p);
        }
        private static void OnReq(long sender, string id)
        {
            if (!Wave9.Can(sender, "AP_SrvProgReq")) return;
            id = Wave9.CleanName(id, 64);
            if (id.Length == 0) return;
            // An unknown id gets a text reply instead of a data package.
            Rec r; if (!Cache.TryGetValue(id, out r)) { string raw; if (!FeatureStore.Table(Tbl).TryGetValue(id, out raw)) { Wave9.Tell(sender, "No progression recorded for that player yet."); return; } r = Parse(raw); }
            var p = new ZPackage();
            p.Write(1); p.Write(id); p.Write(r.Name ?? ""); p.Write(r.First);
            p.Write(r.Biomes.Count); foreach (KeyValuePair<int, long> kv in r.Biomes) { p.Write(kv.Key); p.Write(kv.Value); }
            p.Write(r.Tiers.Count); foreach (KeyValuePair<int, KeyValuePair<long, string>> kv in r.Tiers) { p.Write(kv.Key); p.Write(kv.Value.Key); p.Write(kv.Value.Value ?? ""); }
            p.Write(r.Bosses.Count); foreach (KeyValuePair<string, long> kv in r.Bosses) { p.Write(kv.Key); p.Write(kv.Value); }
            p.Write(r.Flags.Count); foreach (KeyValuePair<long, string> kv in r.Flags) { p.Write(kv.Key); p.Write(kv.Value ?? ""); }
            Wave9.Reply(sender, "AP_ProgData", p);
        }

        internal sealed class BossKill
        {
            public string Key, Boss;
            /// <summary>
            /// UTC ticks taken when the server handled the key set.
            /// </summary>
            public long KillerUid, Ticks;                   // Ticks: UTC time of the kill
            public Vector3 Pos;
            public readonly List<ZNetPeer> Present = new List<ZNetPeer>();
        }
    }
}
