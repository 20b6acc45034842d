/*
 * Keeps a list of builder-authored stat effects on the server, stores it in a feature-store table
 * and turns entries into live status effects on players. Requests to list, save, delete or apply
 * arrive as routed RPCs, and each package starts with version 1. OnSet clamps the def and saves
 * it. OnApply resolves the def through ApplyTo, which builds the effect directly for the host or
 * sends the def to the target's AP_SefApply handler. That handler rebuilds the effect with
 * Register(Def) and adds it to the local player. Defs is loaded lazily and reset whenever the RPCs
 * are registered again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace AdminPanelCompanion
{
    // Status Effect Forge. Builder roles author status effects server-side (duration, movement,
    // regen, stamina, damage bonus, carry weight, damage taken) and apply them to a player.
    // Effects are host-invented (registered under a distinct name hash), persisted, and gated behind the
    // rich-client mod check.
    internal static class Wave9Sef
    {
        // defs + persistence
        internal sealed class Def
        {
            public string Id = ""; public string Name = ""; public string Tooltip = "";
            public float Duration = 300f; public int Speed; public int HpRegen; public int StRegen; public int Damage;
            public float Carry; public int Resist;
            /// <summary>
            /// The field order here must match Read exactly, because the package carries no field
            /// names.
            /// </summary>
            public void Write(ZPackage p) { p.Write(Id); p.Write(Name); p.Write(Duration); p.Write(Speed); p.Write(HpRegen); p.Write(StRegen); p.Write(Damage); p.Write(Carry); p.Write(Resist); p.Write(Tooltip); }
            /// <summary>
            /// Mirrors the order used by Write, and turns null strings into empty ones.
            /// </summary>
            public static Def Read(ZPackage p) { return new Def { Id = p.ReadString() ?? "", Name = p.ReadString() ?? "", Duration = p.ReadSingle(), Speed = p.ReadInt(), HpRegen = p.ReadInt(), StRegen = p.ReadInt(), Damage = p.ReadInt(), Carry = p.ReadSingle(), Resist = p.ReadInt(), Tooltip = p.ReadString() ?? "" }; }
            public void Clamp()
            {
                Id = Wave9.CleanName(Id, 12); Name = Wave9.Clean(Name, 40); Tooltip = Wave9.Clean(Tooltip, 160);
                // A NaN duration falls back to 300 before it is clamped to 5–86400 seconds.
                Duration = Mathf.Clamp(float.IsNaN(Duration) ? 300f : Duration, 5f, 86400f);
                Speed = Mathf.Clamp(Speed, -90, 300); HpRegen = Mathf.Clamp(HpRegen, -90, 1000); StRegen = Mathf.Clamp(StRegen, -90, 1000);
                // Resist is a bit mask that Register tests against damage-type values, and the AND
                // keeps only the bits that are set in 999.
                Damage = Mathf.Clamp(Damage, -90, 500); Carry = Mathf.Clamp(float.IsNaN(Carry) ? 0f : Carry, -300f, 2000f); Resist &= 999;
            }
        }
        /// <summary>
        /// Prefix plus Id gives the effect's name, and the stable hash of that name identifies the
        /// effect in ObjectDB and in undo notes.
        /// </summary>
        internal const string Prefix = "APForge_";
        /// <summary>
        /// MaxDefs limits only the creation of new defs, not updates.
        /// </summary>
        private const string Tbl = "w9_sef"; private const int MaxDefs = 40;
        private static readonly List<Def> Defs = new List<Def>();
        private static bool _loaded;

        // host registration
        internal static void Init()
        {
            // Save and apply are audited builder RPCs, while listing only grants the role.
            CompanionPlugin.RegisterAuditedRpc("AP_SrvSefSet", "builder");
            CompanionPlugin.GrantRole("AP_SrvSefList", "builder");
            CompanionPlugin.RegisterAuditedRpc("AP_SrvSefApply", "builder");
        }

        // handlers
        // Registers the server receivers and the client apply, and clears cached state on session changes.
        internal static void Register(ZRoutedRpc r)
        {
            r.Register("AP_SrvSefList", OnList);
            r.Register<ZPackage>("AP_SrvSefSet", OnSet);
            r.Register<ZPackage>("AP_SrvSefApply", OnApply);
            r.Register<ZPackage>("AP_SefApply", OnSefApply);
            // Resetting the flag makes the next call to Load read the store again for the new
            // session.
            Defs.Clear(); _loaded = false;
        }
        private static void Load()
        {
            // When the store is not ready, Load returns without setting _loaded, so a later call
            // tries again; until then Defs is empty.
            if (_loaded || !FeatureStore.Ready) return;
            _loaded = true; Defs.Clear();
            foreach (KeyValuePair<string, string> kv in FeatureStore.Table(Tbl))
            {
                // Rows whose first packed field is not "v1" are skipped, and the table key becomes
                // the Id.
                string[] f = Wave9.Unpack(kv.Value, 10); if (f[0] != "v1") continue;
                Defs.Add(new Def { Id = kv.Key, Name = f[1], Duration = Wave9.ParseFloat(f[2], 300f), Speed = Wave9.ParseInt(f[3], 0),
                    HpRegen = Wave9.ParseInt(f[4], 0), StRegen = Wave9.ParseInt(f[5], 0), Damage = Wave9.ParseInt(f[6], 0), Carry = Wave9.ParseFloat(f[7], 0f), Resist = Wave9.ParseInt(f[8], 0), Tooltip = f[9] });
            }
        }
        private static void Save()
        {
            // Rewrites the whole table from Defs, so deleted ids disappear from storage.
            Dictionary<string, string> t = FeatureStore.Table(Tbl); t.Clear();
            foreach (Def d in Defs) t[d.Id] = Wave9.Pack("v1", d.Name, Wave9.F1(d.Duration), Wave9.I(d.Speed), Wave9.I(d.HpRegen), Wave9.I(d.StRegen), Wave9.I(d.Damage), Wave9.F1(d.Carry), Wave9.I(d.Resist), d.Tooltip);
            FeatureStore.SaveTable(Tbl);
        }
        /// <summary>
        /// The reply holds version 1, the def count, and then each def in list order.
        /// </summary>
        private static ZPackage ListPkg() { ZPackage p = new ZPackage(); p.Write(1); p.Write(Defs.Count); foreach (Def d in Defs) d.Write(p); return p; }
        private static void OnList(long sender) { if (!Wave9.Can(sender, "AP_SrvSefList")) return; Load(); Wave9.Reply(sender, "AP_SefData", ListPkg()); }
        // req = op(1 delete, otherwise save) + def
        private static void OnSet(long sender, ZPackage pkg)
        {
            if (!Wave9.Can(sender, "AP_SrvSefSet")) return;
            Load();
            int op; Def d;
            // A version mismatch or a read failure drops the request without replying.
            try { if (pkg.ReadInt() != 1) return; op = pkg.ReadInt(); d = Def.Read(pkg); }
            catch (Exception) { return; }
            // Clamping first normalises the Id, so it can match stored ids.
            d.Clamp();
            Def existing = Defs.Find(x => x.Id == d.Id);
            string what;
            if (op == 1)
            {
                // Deleting an unknown id does nothing and writes no audit entry.
                if (existing == null) return;
                Defs.Remove(existing); what = "deleted";
            }
            else
            {
                if (d.Name.Length == 0) { Wave9.Tell(sender, "A forged effect needs a name."); return; }
                // An id from the client that matches nothing always creates a new entry, and the
                // new entry gets a fresh id.
                if (existing == null)
                {
                    if (Defs.Count >= MaxDefs) { Wave9.Tell(sender, "Forged effect limit reached (" + MaxDefs + ")."); return; }
                    // The new id is the first 8 hex characters of a GUID, so any id the client
                    // sent is replaced.
                    d.Id = Guid.NewGuid().ToString("N").Substring(0, 8); Defs.Add(d); what = "saved";
                }
                else { Defs[Defs.IndexOf(existing)] = d; what = "updated"; }
            }
            // Save, audit and the refreshed list reply happen only after a real change.
            Save();
            CompanionPlugin.SrvAudit(sender, "SeForge", what + " '" + d.Name + "' (" + d.Duration.ToString("0") + " s, speed " + d.Speed.ToString() + "%, dmg " + d.Damage.ToString() + "%, carry " + d.Carry.ToString("0") + ")");
            Wave9.Reply(sender, "AP_SefData", ListPkg());
        }
        // apply = idOrName + target uid
        private static void OnApply(long sender, ZPackage pkg)
        {
            if (!Wave9.Can(sender, "AP_SrvSefApply")) return;
            Load();
            string idName; long uid;
            try { if (pkg.ReadInt() != 1) return; idName = pkg.ReadString(); uid = pkg.ReadLong(); }
            catch (Exception) { return; }
            string why;
            if (!ApplyTo(uid, idName, out why)) { Wave9.Tell(sender, "Forged effect not applied: " + why); return; }
            // The def is looked up again only to name it in the audit, and the raw input is used
            // if the lookup fails.
            Def d = Find(idName);
            CompanionPlugin.SrvAudit(sender, "SeForgeApply", "'" + (d != null ? d.Name : idName) + "' -> " + uid.ToString());
            // The undo key is the decimal invariant string of the same Prefix+Id hash that
            // Register gives the effect.
            Wave9Undo.Note(sender, "effect", uid, (Prefix + (d != null ? d.Id : idName)).GetStableHashCode().ToString(CultureInfo.InvariantCulture), "applied forged effect " + (d != null ? d.Name : idName));
        }

        // Resolve by stable ID first, then by name (case-insensitive) for chat use.
        private static Def Find(string idOrName)
        {
            Load(); string k = (idOrName ?? "").Trim();
            // An exact Id match wins; otherwise the first def whose name matches
            // case-insensitively is returned.
            return Defs.Find(x => x.Id == k) ?? Defs.Find(x => string.Equals(x.Name, k, StringComparison.OrdinalIgnoreCase));
        }
        // runs: AP_SefApply  params: op(1) + def  effect: applies the host-invented SE to the local player.
        private static void OnSefApply(long sender, ZPackage pkg)
        {
            // Packets from anyone other than the server are ignored.
            if (!Wave9.FromServer(sender) || Player.m_localPlayer == null) return;
            // The def is clamped again here because these values come over the network.
            try { if (pkg.ReadInt() != 1) return; Def d = Def.Read(pkg); d.Clamp(); ApplyLocal(d); }
            catch (Exception ex) { CompanionPlugin.FeatureLog("Forged effect could not be applied: " + ex.Message); }
        }

        #region Client effect
        // Registers/refreshes the host-invented SE and applies it to the local player (client: no-op on dedi, applies on host/listen).
        private static void ApplyLocal(Def d)
        {
            Player p = Player.m_localPlayer; if (p == null || ObjectDB.instance == null) return;
            SE_Stats se = Register(d); if (se == null) return;
            // The undo hooks surround AddStatusEffect, and the replaced flag from before the add
            // is passed on to after.
            bool replaced; Wave9Undo.NoteEffectApplying(p.GetSEMan(), se.NameHash(), out replaced);
            // Passing true resets the effect, so applying it again restarts its duration.
            p.GetSEMan().AddStatusEffect(se.NameHash(), true, 0, 0f, -1);
            Wave9Undo.NoteEffectApplied(se.NameHash(), replaced);
            p.Message(MessageHud.MessageType.Center, d.Name, 0, null, false);
        }
        // Shared builder: registers or refreshes the host-invented SE in the ObjectDB.
        internal static SE_Stats Register(Def d)
        {
            ObjectDB ob = ObjectDB.instance; if (ob == null) return null;
            string cname = Prefix + d.Id; int hash = cname.GetStableHashCode();
            // Destroys earlier instances with this hash, so registering again refreshes the values
            // instead of adding a duplicate; the RemoveAll below also removes null entries.
            foreach (StatusEffect old in ob.m_StatusEffects.FindAll(s => s != null && s.NameHash() == hash)) UnityEngine.Object.Destroy(old);
            ob.m_StatusEffects.RemoveAll(s => s == null || s.NameHash() == hash);
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = cname; se.m_name = d.Name; se.m_tooltip = d.Tooltip; se.m_ttl = d.Duration;
            // Borrows the Rested icon when that effect exists, and otherwise leaves the icon
            // unset.
            StatusEffect rested = ob.GetStatusEffect("Rested".GetStableHashCode());
            if (rested != null) se.m_icon = rested.m_icon;
            // Percent becomes a fraction, so Speed 25 gives 0.25.
            se.m_speedModifier = d.Speed / 100f;            // run/walk speed %
            // Regen is a multiplier, so HpRegen 0 gives 1.0 and -90 gives 0.1.
            se.m_healthRegenMultiplier = 1f + d.HpRegen / 100f;
            se.m_staminaRegenMultiplier = 1f + d.StRegen / 100f;
            se.m_modifyAttackSkill = Skills.SkillType.All; // damage bonus applies to attacks with every skill
            se.m_damageModifier = 1f + d.Damage / 100f;
            se.m_addMaxCarryWeight = d.Carry;
            se.m_mods = new List<HitData.DamageModPair>();
            HitData.DamageType[] kinds = { HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce, HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning, HitData.DamageType.Poison, HitData.DamageType.Spirit };
            // Each listed type whose bit is set in Resist is made Resistant, and types whose bit
            // is clear are left unchanged.
            foreach (HitData.DamageType t in kinds) if ((d.Resist & (int)t) != 0) se.m_mods.Add(new HitData.DamageModPair { m_type = t, m_modifier = HitData.DamageModifier.Resistant });
            ob.m_StatusEffects.Add(se); return se;
        }
        #endregion

        #region Apply entry
        // Applies a forged status effect to any online player uid (host or remote) through the AP_SefApply channel.
        // Returns false and `why` when the effect is unknown or the target is gone/offline.
        internal static bool ApplyTo(long uid, string idOrName, out string why)
        {
            why = "";
            // Checks run in order: unknown effect, then missing target, then host, then
            // connection, then mod support.
            Def d = Find(idOrName); if (d == null) { why = "no forged effect with that id or name"; return false; }
            if (uid == 0) { why = "no target"; return false; }
            // A host target gets the effect directly, with no RPC.
            if (Wave9.IsHostUid(uid)) { ApplyLocal(d); return true; }
            if (Wave9.PeerByUid(uid) == null) { why = "player not connected"; return false; }
            // Only an explicit true from HasMod allows sending; both null and false refuse, with
            // CapReason giving the reason.
            if (Wave34Core.HasMod(uid) != true) { why = Wave34Core.CapReason(uid); return false; }
            // The package layout, version 1 followed by the def, matches what OnSefApply reads.
            ZPackage q = new ZPackage(); q.Write(1); d.Write(q); ZRoutedRpc.instance.InvokeRoutedRPC(uid, "AP_SefApply", q);
            return true;
        }
        #endregion
    }
}
