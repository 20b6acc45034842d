using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AdminPanelCompanion
{
    // =====================================================================================
    // Creature commands: follow / guard / passive for wild, untamed creatures in an area or a single
    // aimed creature, plus a forced attack on a specific player and a full revert.
    //
    // The server sets ZDO keys; the owning client's MonsterAI acts on them in its AI tick.
    //
    //   - follow a player: m_aiCannotTargetOthers=true + SetFollowTarget(player) + both target fields
    //     cleared every tick.
    //   - guard a point: the patrol point is set to the sent position and m_randomMoveRange to the
    //     sent range.
    //   - passive: m_aiCannotTargetOthers=true and both target fields cleared every tick.
    //   - force attack: the creature target is set to the player every tick.
    //
    // The original values are recorded per instance so that the revert restores them exactly. The ZDO
    // keys are re-asserted for a short while after the order is sent.
    // =====================================================================================
    internal static class Wave9Ccmd
    {
        private const int Cap = 100;
        private static readonly List<ZDO> Scratch = new List<ZDO>();
        /// <summary>
        /// Keyed by Unity instance id, which is only meaningful on the client that simulates the
        /// creature; the server never fills this.
        /// </summary>
        private static readonly Dictionary<int, Orig> Originals = new Dictionary<int, Orig>();
        internal static readonly int KeyCmd = "ap_cmd".GetStableHashCode();
        internal static readonly int KeyTarget = "ap_cmd_t".GetStableHashCode();
        internal static readonly int KeyRadius = "ap_cmd_r".GetStableHashCode();

        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> NView = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<BaseAI, Character> CharacterRef = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> TargetStatic = AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");

        private sealed class Orig { public bool CannotTarget; public float MoveRange; public MonsterAI Ai; }

        internal static void Init()
        {
            CompanionPlugin.RegisterAuditedRpc("AP_SrvCcmd", "builder");
            Wave9.ApplyPatch("Wave9CreatureCommand", typeof(AiPatch), "creature follow / passive / attack orders are not carried out by creatures this client simulates");
        }

        internal static void Register(ZRoutedRpc r)
        {
            r.Register<ZPackage>("AP_SrvCcmd", OnCmd);
        }

        private static void OnCmd(long sender, ZPackage pkg)
        {
            // Permission is checked before the package is read, so unauthorised senders cannot
            // trigger any parse work.
            if (!Wave9.Can(sender, "AP_SrvCcmd")) { return; }
            int mode; int scope; Vector3 at; float radius; ZDOID id; string target; Vector3 point; float moveRange;
            try
            {
                // Package format version; any other value is ignored silently.
                if (pkg.ReadInt() != 1) { return; }
                // Mode 0 normal, 1 follow, 2 guard, 3 passive, 4 attack; out-of-range values clamp
                // rather than reject.
                mode = Mathf.Clamp(pkg.ReadInt(), 0, 4);
                scope = pkg.ReadInt();
                at = pkg.ReadVector3();
                // Area radius is clamped to 2-64 m, bounding the area search whatever the sender
                // asks for.
                radius = Mathf.Clamp(pkg.ReadSingle(), 2f, 64f);
                id = pkg.ReadZDOID();
                target = Wave9.Clean(pkg.ReadString(), 40);
                point = pkg.ReadVector3();
                moveRange = Mathf.Clamp(pkg.ReadSingle(), 0f, 60f);
            }
            catch (Exception) { return; }
            // Non-finite vectors are rejected after parsing because Clamp does not guard Vector3
            // components.
            if (!Wave9.Finite(at) || !Wave9.Finite(point)) { return; }
            // Follow and attack need a named player; the other modes ignore the target string.
            if (mode == 1 || mode == 4) { if (target.Length == 0) { Wave9.Tell(sender, "Pick a player for that order."); return; } }
            List<ZDO> list = new List<ZDO>();
            if (scope == 1)
            {
                ZDO one = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                if (one != null) { list.Add(one); }
            }
            else
            {
                // Scratch is shared and cleared right after copying, so the search results never
                // leak into a later order.
                Wave9.ZdosInRadius(at, radius, Scratch);
                list.AddRange(Scratch);
                Scratch.Clear();
            }
            int n = 0;
            foreach (ZDO z in list)
            {
                int kind = Wave9.KindOf(z.GetPrefab());
                // Kind bits: only entries with bit 32 and without bit 512 are accepted as
                // creatures for orders.
                if ((kind & Wave9.KCharacter) == 0 || (kind & Wave9.KPlayer) != 0) { continue; }
                // At most Cap (100) creatures are ordered per request; the rest in range are left
                // untouched.
                if (n >= Cap) { break; }
                // Loop values are copied into locals so each deferred apply and check sees this
                // order's values.
                int m = mode; string t = target; float range = moveRange; Vector3 pt = point;
                Action<ZDO> apply = zz =>
                {
                    zz.Set(KeyCmd, m);
                    zz.Set(KeyTarget, t);
                    zz.Set(KeyRadius, range);
                    // Guard turns on the game's own patrol at the sent point; normal turns patrol
                    // off again.
                    if (m == 2) { zz.Set(ZDOVars.s_patrolPoint, pt); zz.Set(ZDOVars.s_patrol, true); }
                    else if (m == 0) { zz.Set(ZDOVars.s_patrol, false); }
                };
                apply(z);
                // Pushes the change immediately to the owning client instead of waiting for normal
                // sync.
                try { ZDOMan.instance.ForceSendZDO(z.m_uid); } catch (Exception) { }
                // For 10 s the keys are re-applied whenever the ZDO no longer carries this mode
                // and target, covering ownership changes or overwrites.
                Wave9Reassert.Add(z.m_uid, zz => zz.GetInt(KeyCmd, 0) == m && zz.GetString(KeyTarget, "") == t, apply, 10f);
                n++;
            }
            string what = mode == 1 ? "follow " + target : mode == 2 ? "guard" : mode == 3 ? "passive" : mode == 4 ? "attack " + target : "normal";
            CompanionPlugin.SrvAudit(sender, "CreatureCommand", string.Format("{0}: {1} creature(s) {2}",
                what, n, scope == 1 ? "(aimed)" : string.Format("within {0:0} m of {1}", radius, Wave9.Vec(at))));
            Wave9.Tell(sender, n == 0 ? "No creatures found for that order." : string.Format("{0} creature(s) ordered: {1}.", n, what));
        }

        // A creature that died or despawned never gets a chance to revert, so the restore record is kept
        // per instance and swept on a size bound rather than only on an explicit reset.
        private static void PruneOriginals()
        {
            List<int> dead = new List<int>();
            // A destroyed MonsterAI compares equal to null under Unity's overloaded operator,
            // which is how dead creatures are found here.
            foreach (KeyValuePair<int, Orig> kv in Originals) { if (kv.Value.Ai == null) { dead.Add(kv.Key); } }
            foreach (int k in dead) { Originals.Remove(k); }
        }

        private static Player FindPlayer(string name)
        {
            if (string.IsNullOrEmpty(name)) { return null; }
            foreach (Player p in Player.GetAllPlayers())
            {
                // First player with a case-insensitive name match wins, so two players sharing a
                // name resolve to whichever is listed first.
                if (p != null && string.Equals(p.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase)) { return p; }
            }
            return null;
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class AiPatch
        {
            // Runs on the owning client before the game's own tick.
            [HarmonyPrefix]
            static void Prefix(MonsterAI __instance)
            {
                try
                {
                    ZNetView nv = NView.Invoke(__instance);
                    // Only the owner changes AI state, so each creature is driven by exactly one
                    // client.
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) { return; }
                    ZDO zdo = nv.GetZDO();
                    int cmd = zdo.GetInt(KeyCmd, 0);
                    int instance = __instance.GetInstanceID();
                    Orig o;
                    if (cmd == 0)
                    {
                        // A revert only restores what we changed - a creature without a record is
                        // already untouched.
                        if (Originals.TryGetValue(instance, out o))
                        {
                            Character c = CharacterRef.Invoke(__instance);
                            if (c != null) { c.m_aiCannotTargetOthers = o.CannotTarget; }
                            __instance.m_randomMoveRange = o.MoveRange;
                            // Follow is cleared only for untamed creatures so a tame's real follow
                            // target is not dropped.
                            if (c != null && __instance.GetFollowTarget() != null && !c.IsTamed()) { __instance.SetFollowTarget(null); }
                            Originals.Remove(instance);
                        }
                        return;
                    }
                    Character character = CharacterRef.Invoke(__instance);
                    if (character == null) { return; }
                    if (!Originals.TryGetValue(instance, out o))
                    {
                        // Pruning only when 2000 records exist keeps the sweep off the per-tick
                        // path.
                        if (Originals.Count >= 2000) { PruneOriginals(); }
                        // Originals are captured on the first commanded tick only, so later ticks
                        // never record our own changes as originals.
                        o = new Orig { CannotTarget = character.m_aiCannotTargetOthers, MoveRange = __instance.m_randomMoveRange, Ai = __instance };
                        Originals[instance] = o;
                    }
                    switch (cmd)
                    {
                        case 1: // follow target player
                            Player follow = FindPlayer(zdo.GetString(KeyTarget, ""));
                            // SetFollowTarget is called only when the target differs, avoiding a
                            // reset every tick.
                            if (follow != null && __instance.GetFollowTarget() != follow.gameObject) { __instance.SetFollowTarget(follow.gameObject); }
                            character.m_aiCannotTargetOthers = true;
                            TargetCreature.Invoke(__instance) = null; TargetStatic.Invoke(__instance) = null;
                            break;
                        case 2: // guard the patrol point
                            float range = zdo.GetFloat(KeyRadius, 0f);
                            // A range of 0 means none was sent, so the creature's recorded
                            // original range is kept.
                            __instance.m_randomMoveRange = range > 0f ? range : o.MoveRange;
                            // Guard restores normal targeting in case an earlier follow or passive
                            // order switched it off, and drops an untamed creature's follow target.
                            character.m_aiCannotTargetOthers = o.CannotTarget;
                            if (__instance.GetFollowTarget() != null && !character.IsTamed()) { __instance.SetFollowTarget(null); }
                            break;
                        case 3: // passive
                            character.m_aiCannotTargetOthers = true;
                            TargetCreature.Invoke(__instance) = null; TargetStatic.Invoke(__instance) = null;
                            // An untamed creature's follow target from an earlier follow order is dropped.
                            if (__instance.GetFollowTarget() != null && !character.IsTamed()) { __instance.SetFollowTarget(null); }
                            break;
                        case 4: // attack target player
                            Player hit = FindPlayer(zdo.GetString(KeyTarget, ""));
                            character.m_aiCannotTargetOthers = true;
                            // A dead or absent player leaves the current target alone instead of
                            // clearing it.
                            if (hit != null && !hit.IsDead()) { TargetCreature.Invoke(__instance) = hit; TargetStatic.Invoke(__instance) = null; }
                            break;
                    }
                }
                catch (Exception) { }
            }
        }
    }
}
