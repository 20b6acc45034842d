/*
 * Keeps a server-side table of rule zones and applies each zone's rules to players. Admin RPCs
 * validate edits to the table, save it to FeatureStore and mirror the no-build and no-damage rules
 * into Wave5Area external zones. On the server, Tick sends zone definitions to modded peers every
 * 5 s, checks every player's position each second to fire entry messages and the ZoneEntered
 * event, and heals every 5 s. On every machine, ClientTick turns the zones around the local player
 * into a rule mask and a speed twice a second, and the Harmony patches read that mask. Register
 * resets all state, so it must run for each session before Tick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace AdminPanelCompanion
{
    // Rule zones — separate from Wave5Area's owned/shared/public Area Tools. One
    // zone can stack several rules: PvP, keep inventory on death, no portals,
    // no drops, a speed change, healing, an entry message, no building, and
    // no damage.
    //
    // The last two reuse the Wave5Area protection engine as external zones
    // rather than duplicating it — so a rule zone that asks for no-build /
    // no-damage cannot exceed Wave5Area's maximum external radius, and ticking
    // the rule is refused when it would.
    //
    // The rest are client-side modifications: every client needing one needs
    // the Companion. The local player's own position is evaluated against the
    // zones the server last relayed.
    // Side: both (server owns the zone table; the zone patches run locally).
    internal static class Wave9Rzone
    {
        const string Tbl = "w9_rzones";
        /// <summary>
        /// Caps both how many zones OnSet will create and how many zones OnDefs will accept from
        /// the server.
        /// </summary>
        const int MaxZones = 48;

        // Rule bits.
        internal const int RPvp = 1 << 0;
        internal const int RKeepInv = 1 << 1;
        internal const int RNoPortal = 1 << 2;
        internal const int RNoDrop = 1 << 3;
        internal const int RSpeed = 1 << 4;
        internal const int RHeal = 1 << 5;
        internal const int RMessage = 1 << 6;
        internal const int RNoBuild = 1 << 7;
        /// <summary>
        /// The nine rules use bits 0 through 8, which is exactly the 0x1FF mask that OnSet keeps.
        /// </summary>
        internal const int RNoDamage = 1 << 8;

        /// <summary>
        /// One rule zone, with the same fields in the same order in the saved record, the admin
        /// package and the client definitions.
        /// </summary>
        internal sealed class Zone
        {
            public string Id = ""; public string Name = "";
            public int Shape; // 0 circle, 1 rectangle
            public float Cx, Cz;
            public float R = 20f;            // circle radius
            public float Hx = 20f, Hz = 20f; // rectangle half extents
            public int Rules;
            public int SpeedPct = 25;        // only with the speed rule
            public float Heal = 5f;          // only with the heal rule
            public string Msg = "";          // only with the message rule
            public bool On = true;

            /// <summary>
            /// Needs On as well as the bit, so a disabled zone reports no rule at all.
            /// </summary>
            public bool Has(int rule) { return On && (Rules & rule) != 0; }

            // Farthest distance from the centre that the zone covers; a
            // rectangle counts to its corners.
            public float Enclosing
            {
                // Example: a rectangle with Hx 30 and Hz 40 reaches 50 m, because that is the
                // distance to its corner.
                get { return Shape != 0 ? Mathf.Sqrt(Hx * Hx + Hz * Hz) : R; }
            }

            public bool Contains(Vector3 p)
            {
                float dx = p.x - Cx, dz = p.z - Cz;
                // The rectangle is aligned to the x and z axes, height is ignored, and points on
                // the edge count as inside.
                if (Shape != 0) return Math.Abs(dx) <= Hx && Math.Abs(dz) <= Hz;
                // Compares squared distances, so no square root is needed.
                return dx * dx + dz * dz <= R * R;
            }

            public void Write(ZPackage p)
            {
                // The order here must match Read field for field; callers write the package
                // version before the zones.
                p.Write(Id); p.Write(Name); p.Write(Shape);
                p.Write(Cx); p.Write(Cz); p.Write(R); p.Write(Hx); p.Write(Hz);
                p.Write(Rules); p.Write(SpeedPct); p.Write(Heal); p.Write(Msg); p.Write(On);
            }
            public static Zone Read(ZPackage p)
            {
                // Null strings become empty, but nothing is range-checked here; OnSet clamps the
                // values afterwards.
                return new Zone
                {
                    Id = p.ReadString() ?? "", Name = p.ReadString() ?? "", Shape = p.ReadInt(),
                    Cx = p.ReadSingle(), Cz = p.ReadSingle(), R = p.ReadSingle(),
                    Hx = p.ReadSingle(), Hz = p.ReadSingle(), Rules = p.ReadInt(),
                    SpeedPct = p.ReadInt(), Heal = p.ReadSingle(), Msg = p.ReadString() ?? "",
                    On = p.ReadBool()
                };
            }
        }

        /// <summary>
        /// Zones is the authoritative server list; ClientZones is what the local player is tested
        /// against, filled by OnDefs or on a host by ApplyDefsLocally.
        /// </summary>
        static readonly List<Zone> Zones = new List<Zone>();
        static readonly List<Zone> ClientZones = new List<Zone>();
        /// <summary>
        /// For each player uid, the ids of the zones they were inside at the last check, so an
        /// entry fires only once until they leave.
        /// </summary>
        static readonly Dictionary<long, HashSet<string>> Inside = new Dictionary<long, HashSet<string>>();
        /// <summary>
        /// Peers that already hold the current definitions; clearing it makes the next tick send to
        /// every peer again.
        /// </summary>
        static readonly HashSet<long> DefsSent = new HashSet<long>();
        static bool _loaded;
        static float _nextCheck, _nextHeal, _nextDefs, _nextClient;

        // The local player's own rule state, refreshed twice a second.
        static int _localRules, _localSpeedPct;
        /// <summary>
        /// _pvpBefore is the player's own PvP setting from before a zone forced PvP on, so it can
        /// be restored later.
        /// </summary>
        static bool _pvpForced, _pvpBefore;

        // Other features can react to a player entering a rule zone.
        // The server fires it.
        internal static event Action<long, string, Zone> ZoneEntered;

        internal static void Init()
        {
            CompanionPlugin.RegisterAuditedRpc("AP_SrvRzoneSet", "builder");
            CompanionPlugin.GrantRole("AP_SrvRzoneList", "builder");
            CompanionPlugin.GrantRole("AP_SrvRzoneList", "moderator");
            Wave9.ApplyPatch("Wave9RzoneClientRules", typeof(ClientRulePatches),
                "rule zones' client-side rules (PvP, keep inventory, portals, drops, speed) are not enforced on this client");
        }

        internal static void Register(ZRoutedRpc r)
        {
            r.Register("AP_SrvRzoneList", new Action<long>(OnList));
            r.Register<ZPackage>("AP_SrvRzoneSet", OnSet);
            r.Register<ZPackage>("AP_RzoneDefs", OnDefs);
            // _loaded is reset so the next Load reads the store again for the new session.
            Zones.Clear(); ClientZones.Clear(); Inside.Clear(); DefsSent.Clear(); _loaded = false;
        }

        static void Load()
        {
            // Does nothing until FeatureStore is ready; the flag is set before parsing, so the
            // table is read once per session.
            if (_loaded || !FeatureStore.Ready) return;
            _loaded = true;
            Zones.Clear();
            foreach (KeyValuePair<string, string> kv in FeatureStore.Table(Tbl))
            {
                // Each record has 13 packed fields, and the first is a version tag; records with
                // any other tag are skipped, and values that fail to parse fall back to the
                // defaults below.
                string[] f = Wave9.Unpack(kv.Value, 13);
                if (f[0] != "v1") continue;
                Zones.Add(new Zone
                {
                    Id = kv.Key, Name = f[1], Shape = Wave9.ParseInt(f[2], 0),
                    Cx = Wave9.ParseFloat(f[3], 0f), Cz = Wave9.ParseFloat(f[4], 0f),
                    R = Wave9.ParseFloat(f[5], 20f), Hx = Wave9.ParseFloat(f[6], 20f),
                    Hz = Wave9.ParseFloat(f[7], 20f), Rules = Wave9.ParseInt(f[8], 0),
                    SpeedPct = Wave9.ParseInt(f[9], 25), Heal = Wave9.ParseFloat(f[10], 5f),
                    Msg = f[11], On = f[12] != "0"
                });
            }
        }

        static void Save()
        {
            // Rewrites the whole table from Zones, so the ids of deleted zones disappear from the
            // store.
            Dictionary<string, string> t = FeatureStore.Table(Tbl);
            t.Clear();
            foreach (Zone z in Zones)
            {
                t[z.Id] = Wave9.Pack("v1", z.Name, Wave9.I(z.Shape), F(z.Cx), F(z.Cz),
                    F(z.R), F(z.Hx), F(z.Hz), Wave9.I(z.Rules), Wave9.I(z.SpeedPct),
                    F(z.Heal), z.Msg, z.On ? "1" : "0");
            }
            FeatureStore.SaveTable(Tbl);
        }

        /// <summary>
        /// Invariant culture with at most two decimals: 3.14159 is stored as "3.14" and 20 as "20".
        /// </summary>
        static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        // No-build / no-damage ride the Wave5Area engine as external zones.
        static void SyncProtection(Zone z, bool removed)
        {
            // The "rz:" prefix gives each rule zone its own key among Wave5Area's external zones.
            string key = "rz:" + z.Id;
            try
            {
                // 0 no-build, 1 no-damage, 2 both
                int flags = (z.Rules & RNoBuild) != 0 && (z.Rules & RNoDamage) != 0 ? 2
                    : (z.Rules & RNoBuild) != 0 ? 0
                    : (z.Rules & RNoDamage) != 0 ? 1 : -1;
                // A deleted zone, a disabled zone, or a zone with neither rule loses its
                // protection entry.
                if (removed || !z.On || flags < 0) { Wave5Area.RemoveExternalZone(key); return; }
                float groundY = 0f;
                // The protection centre sits at the ground height under the zone's centre; if the
                // lookup fails, the height stays at 0.
                try { if (ZoneSystem.instance != null) groundY = ZoneSystem.instance.GetGroundHeight(new Vector3(z.Cx, 0f, z.Cz)); }
                catch (Exception) { }
                // Protection is always a circle of radius Enclosing, so a rectangle is protected
                // out to the circle through its corners.
                Wave5Area.UpsertExternalZone(key, new Vector3(z.Cx, groundY, z.Cz), z.Enclosing, flags);
            }
            catch (Exception ex) { CompanionPlugin.FeatureLog("Rule zone " + z.Name + ": protection sync failed: " + ex.Message); }
        }

        // ---------------- admin rpcs ----------------

        static void OnList(long sender)
        {
            if (!Wave9.Can(sender, "AP_SrvRzoneList")) return;
            Load();
            Wave9.Reply(sender, "AP_RzoneData", ListPkg());
        }
        static ZPackage ListPkg()
        {
            // Version 1, then the count, then every zone, including disabled ones.
            ZPackage p = new ZPackage(); p.Write(1); p.Write(Zones.Count);
            foreach (Zone z in Zones) z.Write(p);
            return p;
        }

        /// <summary>
        /// Action 1 deletes a zone, action 2 toggles it on or off, and any other value creates or
        /// updates one.
        /// </summary>
        static void OnSet(long sender, ZPackage pkg)
        {
            if (!Wave9.Can(sender, "AP_SrvRzoneSet")) return;
            Load();
            int action; Zone z;
            try
            {
                // A package with an unknown version or a truncated package is dropped without a
                // reply.
                if (pkg.ReadInt() != 1) return;
                action = pkg.ReadInt(); z = Zone.Read(pkg);
            }
            catch (Exception) { return; }
            z.Name = Wave9.Clean(z.Name, 32); z.Msg = Wave9.Clean(z.Msg, 160);
            // The cleaned id is what gets matched against existing zones.
            z.Id = Wave9.CleanName(z.Id, 12);

            Zone existing = Zones.Find(x => x.Id == z.Id);
            string verb;
            if (action == 1)
            {
                if (existing == null) return;
                Zones.Remove(existing); SyncProtection(existing, true); verb = "deleted";
            }
            else if (action == 2)
            {
                if (existing == null) return;
                existing.On = !existing.On; SyncProtection(existing, false);
                // For a toggle, only the id in the package matters; z becomes the stored zone so
                // the audit reports the zone that was toggled.
                verb = existing.On ? "enabled" : "disabled"; z = existing;
            }
            else
            {
                if (z.Name.Length == 0) { Wave9.Tell(sender, "A rule zone needs a name."); return; }
                // A centre that is NaN or infinite is rejected without a reply.
                if (float.IsNaN(z.Cx) || float.IsNaN(z.Cz) || float.IsInfinity(z.Cx) || float.IsInfinity(z.Cz)) return;
                z.Shape = Mathf.Clamp(z.Shape, 0, 1);
                // NaN becomes the default, then the value is clamped to 2–1000 m; infinity clamps
                // to 1000.
                z.R = Mathf.Clamp(float.IsNaN(z.R) ? 20f : z.R, 2f, 1000f);
                z.Hx = Mathf.Clamp(float.IsNaN(z.Hx) ? 20f : z.Hx, 2f, 1000f);
                z.Hz = Mathf.Clamp(float.IsNaN(z.Hz) ? 20f : z.Hz, 2f, 1000f);
                // -50 halves the player's speed and 200 triples it.
                z.SpeedPct = Mathf.Clamp(z.SpeedPct, -50, 200);
                z.Heal = Mathf.Clamp(float.IsNaN(z.Heal) ? 5f : z.Heal, 0f, 200f);
                z.Rules &= 0x1FF;
                if ((z.Rules & (RNoBuild | RNoDamage)) != 0)
                {
                    // Example: a 30 by 40 half-extent rectangle reaches 50 m; if ExternalMaxRadius
                    // is smaller, the edit is refused.
                    if (z.Enclosing > Wave5Area.ExternalMaxRadius)
                    {
                        Wave9.Tell(sender, string.Format(
                            "No-build / no-damage cover at most {0:0} m around the centre; this zone reaches {1:0} m",
                            Wave5Area.ExternalMaxRadius, z.Enclosing)
                            + (z.Shape == 1 ? " (a rectangle counts to its corners)" : "") + ". Make it smaller or untick those two rules.");
                        return;
                    }
                    // Passes the key of the zone being edited, or "rz:" for a new zone, so
                    // Wave5Area can count the zone's own slot.
                    if (!Wave5Area.CanAddExternalZone("rz:" + (existing != null ? existing.Id : "")))
                    { Wave9.Tell(sender, "No-build / no-damage need a protection zone, and this world already has the maximum of 64. Remove one in Area Tools first."); return; }
                }
                if (existing == null)
                {
                    // The limit is checked only when creating; updates are not counted against it.
                    if (Zones.Count >= MaxZones)
                    { Wave9.Tell(sender, string.Format("Rule zone limit reached ({0}).", MaxZones)); return; }
                    // A new zone always gets a fresh 8-character hex id, and any id the sender
                    // supplied is discarded.
                    z.Id = Guid.NewGuid().ToString("N").Substring(0, 8);
                    Zones.Add(z); verb = "created";
                }
                else { Zones[Zones.IndexOf(existing)] = z; verb = "updated"; }
                SyncProtection(z, false);
            }
            // BroadcastDefs clears DefsSent, so the next server tick sends the new definitions to
            // every peer.
            Save(); BroadcastDefs();
            CompanionPlugin.SrvAudit(sender, "RuleZone",
                string.Format("{0} '{1}' rules={2} shape={3} at {4},{5}", verb, z.Name, z.Rules, z.Shape, F(z.Cx), F(z.Cz)));
            Wave9.Tell(sender, "Rule zone '" + z.Name + "' " + verb + ".");
            Wave9.Reply(sender, "AP_RzoneData", ListPkg());
        }

        // ---------------- client rule distribution ----------------

        static ZPackage DefsPkg()
        {
            ZPackage p = new ZPackage(); p.Write(1);
            // Clients receive only enabled zones that carry a client-side rule; messages, healing
            // and protection are handled on the server.
            List<Zone> active = Zones.FindAll(x => x.On && (x.Rules & (RPvp | RKeepInv | RNoPortal | RNoDrop | RSpeed)) != 0);
            p.Write(active.Count);
            foreach (Zone z in active) z.Write(p);
            return p;
        }

        /// <summary>
        /// Setting _nextDefs to 0 makes the next server tick send at once.
        /// </summary>
        static void BroadcastDefs() { DefsSent.Clear(); _nextDefs = 0f; ApplyDefsLocally(); }

        static void ApplyDefsLocally()
        {
            // A dedicated server has no local player; a host copies every enabled zone straight
            // into ClientZones.
            if (ZNet.instance == null || ZNet.instance.IsDedicated()) return;
            ClientZones.Clear();
            foreach (Zone z in Zones) if (z.On) ClientZones.Add(z);
        }

        internal static void Tick()
        {
            // Unscaled time, so game pauses and time-scale changes do not delay these timers.
            float now = Time.unscaledTime;
            if (Wave9.IsServer)
            {
                Load();
                if (now >= _nextDefs)
                {
                    _nextDefs = now + 5f;
                    // An empty DefsSent means a broadcast is pending or this is the first run, so
                    // the host refreshes its own copy as well.
                    if (DefsSent.Count == 0) ApplyDefsLocally();
                    foreach (ZNetPeer peer in Wave9.ReadyPeers())
                    {
                        if (DefsSent.Contains(peer.m_uid)) continue;
                        // Peers whose HasMod result is not true are not marked as sent, so they
                        // are checked again every 5 s.
                        if (Wave34Core.HasMod(peer.m_uid) != true) continue;
                        // A peer is marked only after a send that did not throw; after a failure,
                        // the send is retried on the next round.
                        try { ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "AP_RzoneDefs", DefsPkg()); DefsSent.Add(peer.m_uid); }
                        catch (Exception) { }
                    }
                }
                if (Zones.Count > 0 && now >= _nextCheck)
                {
                    _nextCheck = now + 1f;
                    // With checks every 1 s and healing every 5 s, about one check in five also
                    // heals.
                    bool heal = now >= _nextHeal; // heal every 5 s, detect every second
                    if (heal) _nextHeal = now + 5f;
                    CheckPeers(heal);
                }
            }
            if (now >= _nextClient)
            {
                _nextClient = now + 0.5f;
                ClientTick();
            }
        }

        static void CheckPeers(bool heal)
        {
            HashSet<long> alive = new HashSet<long>();
            foreach (ZNetPeer peer in Wave9.ReadyPeers())
            {
                // A peer with no character is left out of alive, so its Inside entry is dropped
                // below and its next entry message fires again.
                if (peer.m_characterID.IsNone()) continue;
                alive.Add(peer.m_uid);
                CheckOne(peer.m_uid, peer.m_playerName, Wave9.PeerPos(peer), heal, peer.m_characterID);
            }
            // A listen host is not a peer — cover the host as a pseudo peer
            // so its entries and healing still register.
            if (Player.m_localPlayer != null && ZNet.instance != null && !ZNet.instance.IsDedicated())
            {
                long hostUid = ZDOMan.GetSessionID();
                alive.Add(hostUid);
                ZNetView view = Player.m_localPlayer.GetComponent<ZNetView>();
                CheckOne(hostUid, Player.m_localPlayer.GetPlayerName(), Player.m_localPlayer.transform.position, heal,
                    view != null && view.GetZDO() != null ? view.GetZDO().m_uid : ZDOID.None);
            }
            List<long> stale = new List<long>();
            // Stale uids are collected first because the dictionary cannot change while it is
            // being enumerated.
            foreach (long uid in Inside.Keys) if (!alive.Contains(uid)) stale.Add(uid);
            foreach (long uid in stale) Inside.Remove(uid);
        }

        static void CheckOne(long uid, string name, Vector3 pos, bool heal, ZDOID character)
        {
            HashSet<string> inside;
            if (!Inside.TryGetValue(uid, out inside)) Inside[uid] = inside = new HashSet<string>();
            foreach (Zone z in Zones)
            {
                // A disabled zone forgets who was inside it, so enabling it again fires entries
                // anew.
                if (!z.On) { inside.Remove(z.Id); continue; }
                bool has = z.Contains(pos);
                // HashSet.Add is true only for an id not yet in the set, so the message and the
                // event fire once for each entry.
                if (has && inside.Add(z.Id))
                {
                    if ((z.Rules & RMessage) != 0 && z.Msg.Length > 0) Wave9.Center(uid, z.Msg);
                    Action<long, string, Zone> h = ZoneEntered;
                    // A failing subscriber is logged, and the remaining zones are still checked.
                    if (h != null) try { h(uid, name, z); } catch (Exception ex) { CompanionPlugin.FeatureLog("Zone-enter subscriber failed: " + ex.Message); }
                }
                else if (!has) inside.Remove(z.Id);
                // Healing repeats on every heal tick while the player stays inside, and
                // overlapping heal zones each heal, so their amounts add up.
                if (has && heal && (z.Rules & RHeal) != 0 && z.Heal > 0f && !character.IsNone())
                {
                    try { ZRoutedRpc.instance.InvokeRoutedRPC(uid, character, "RPC_Heal", z.Heal, true); }
                    catch (Exception) { }
                }
            }
        }

        // ---- client: apply the relayed rules to the local player ----

        static void OnDefs(long sender, ZPackage pkg)
        {
            // Only packages that come from the server are accepted.
            if (!Wave9.FromServer(sender)) return;
            try
            {
                if (pkg.ReadInt() != 1) return;
                int n = pkg.ReadInt();
                // A count outside 0 to MaxZones leaves the previous list in place.
                if (n < 0 || n > MaxZones) return;
                List<Zone> read = new List<Zone>(n);
                for (int i = 0; i < n; i++) read.Add(Zone.Read(pkg));
                // The list is replaced only after the whole package has been read, so a read that
                // fails partway keeps the old zones.
                ClientZones.Clear(); ClientZones.AddRange(read);
            }
            catch (Exception) { }
        }

        static void ClientTick()
        {
            Player local = Player.m_localPlayer;
            // With no player or no zones, the rule state is cleared and any PvP that a zone forced
            // on is undone.
            if (local == null || ClientZones.Count == 0)
            {
                _localRules = 0; _localSpeedPct = 0; ReleasePvp(local); return;
            }
            Vector3 pos = local.transform.position;
            int rules = 0, speed = 0;
            foreach (Zone z in ClientZones)
            {
                if (!z.On || !z.Contains(pos)) continue;
                // Rules from overlapping zones are combined; for speed, the value with the largest
                // magnitude wins, so zones with +25 and -40 give -40, and on a tie the first zone
                // is kept.
                rules |= z.Rules;
                if ((z.Rules & RSpeed) != 0 && Math.Abs(z.SpeedPct) > Math.Abs(speed)) speed = z.SpeedPct;
            }
            _localRules = rules; _localSpeedPct = speed;

            if ((rules & RPvp) != 0)
            {
                // The player's prior PvP setting is recorded only on the first tick of forcing.
                if (!_pvpForced) { _pvpForced = true; _pvpBefore = local.IsPVPEnabled(); }
                if (!local.IsPVPEnabled()) local.SetPVP(true);
            }
            else ReleasePvp(local);
        }

        static void ReleasePvp(Player p)
        {
            // Only undoes what this code forced: if PvP was already on before the zone, it is left
            // on.
            if (!_pvpForced) return;
            _pvpForced = false;
            // This runs after _localRules lost the PvP bit, so the ForcePvp patch lets this
            // SetPVP(false) through.
            try { if (p != null && !_pvpBefore) p.SetPVP(false); } catch (Exception) { }
        }

        /// <summary>
        /// LocalHas reads the mask from the last ClientTick, which can be up to 0.5 s old; PointHas
        /// tests a position against the zones right now.
        /// </summary>
        static bool LocalHas(int rule) { return (_localRules & rule) != 0; }

        static bool PointHas(Vector3 pos, int rule)
        {
            foreach (Zone z in ClientZones) if (z.Has(rule) && z.Contains(pos)) return true;
            return false;
        }

        [HarmonyPatch]
        static class ClientRulePatches
        {
            [HarmonyPatch(typeof(Player), "CreateTombStone")]
            [HarmonyPrefix]
            static bool KeepInventory(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return true;
                if (!PointHas(__instance.transform.position, RKeepInv)) return true;
                __instance.Message(MessageHud.MessageType.TopLeft, "Rule zone: you keep your inventory here.");
                // Returning false skips the original method.
                return false; // no tombstone, nothing is dropped
            }

            [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
            [HarmonyPrefix]
            static bool NoPortal(TeleportWorld __instance, Player player)
            {
                if (player == null || player != Player.m_localPlayer) return true;
                // The teleport is blocked if either the player or the portal stands in a no-portal
                // zone.
                if (!PointHas(player.transform.position, RNoPortal) &&
                    !PointHas(__instance.transform.position, RNoPortal)) return true;
                player.Message(MessageHud.MessageType.Center, "Portals are disabled in this zone.");
                return false;
            }

            [HarmonyPatch(typeof(Humanoid), "DropItem")]
            [HarmonyPrefix]
            static bool NoDrop(Humanoid __instance, ref bool __result)
            {
                if (__instance != Player.m_localPlayer || !LocalHas(RNoDrop)) return true;
                __instance.Message(MessageHud.MessageType.Center, "Dropping items is disabled in this zone.");
                // Callers of DropItem see false, as if the drop had failed.
                __result = false;
                return false;
            }

            // Multiplies, so it stacks with other speed modifiers.
            [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
            [HarmonyPostfix]
            static void Speed(Character ___m_character, ref float speed)
            {
                // Example: a SpeedPct of 25 multiplies speed by 1.25, and -50 multiplies it by
                // 0.5.
                if (_localSpeedPct == 0 || ___m_character == null || ___m_character != Player.m_localPlayer) return;
                if (!LocalHas(RSpeed)) return;
                speed *= 1f + _localSpeedPct / 100f;
            }

            // Keep PvP on while inside a PvP zone.
            [HarmonyPatch(typeof(Player), "SetPVP")]
            [HarmonyPrefix]
            static void ForcePvp(Player __instance, ref bool enabled)
            {
                // Turning PvP off from any caller is changed into turning it on while the cached
                // mask holds the PvP rule.
                if (__instance == Player.m_localPlayer && !enabled && LocalHas(RPvp)) enabled = true;
            }
        }
    }
}
