using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace AdminPanelCompanion
{
    // The protection engine's external zones: circles other features register by key, each
    // no-build (0), no-damage (1) or both (2). Kept in table "w5_external" (key ->
    // Pack(Vec(center), radius, flags)) so that they outlive a restart. Inside a no-build zone
    // placing a piece is refused; inside a no-damage zone a hit on a piece or a character is
    // dropped. The server also acts for remote players: a piece another session made inside a
    // no-build zone is removed when it reaches the server, and a hit routed through the server to
    // another player's object inside a no-damage zone is not passed on.
    internal static class Wave5Area
    {
        internal const float ExternalMaxRadius = 100f;
        private const int MaxExternal = 64;
        private const string Tbl = "w5_external";
        private const string NoBuildText = "Building is not allowed in this protected area.";
        private static readonly int DamageHash = "RPC_Damage".GetStableHashCode();
        // Objects other sessions made inside a no-build zone, removed on the next tick.
        private static readonly List<ZDOID> Arrived = new List<ZDOID>();

        private sealed class Ext
        {
            public Vector3 Center;
            public float Radius;
            public int Flags;
        }

        private static readonly List<Ext> Parsed = new List<Ext>();
        private static Dictionary<string, string> _parsedFrom;

        internal static bool CanAddExternalZone(string key)
        {
            Dictionary<string, string> t = FeatureStore.Table(Tbl);
            return t.ContainsKey(key ?? "") || t.Count < MaxExternal;
        }

        internal static void UpsertExternalZone(string key, Vector3 center, float radius, int flags)
        {
            FeatureStore.Table(Tbl)[key] = Wave9.Pack(Wave9.Vec(center),
                radius.ToString("0.##", CultureInfo.InvariantCulture), Wave9.I(flags));
            FeatureStore.SaveTable(Tbl);
            _parsedFrom = null;
        }

        internal static void RemoveExternalZone(string key)
        {
            if (!FeatureStore.Table(Tbl).Remove(key ?? "")) return;
            FeatureStore.SaveTable(Tbl);
            _parsedFrom = null;
        }

        // build: a no-build zone covers the point; otherwise a no-damage zone does.
        internal static bool Blocked(Vector3 pos, bool build)
        {
            Dictionary<string, string> t = FeatureStore.Table(Tbl);
            if (!ReferenceEquals(t, _parsedFrom))
            {
                Parsed.Clear();
                foreach (string raw in t.Values)
                {
                    string[] f = Wave9.Unpack(raw, 3);
                    Parsed.Add(new Ext { Center = Wave9.ParseVec(f[0]), Radius = Wave9.ParseFloat(f[1], 0f), Flags = Wave9.ParseInt(f[2], 0) });
                }
                _parsedFrom = t;
            }
            foreach (Ext e in Parsed)
            {
                bool covers = build ? e.Flags == 0 || e.Flags == 2 : e.Flags == 1 || e.Flags == 2;
                if (covers && Wave9.MapDist(pos, e.Center) <= e.Radius) return true;
            }
            return false;
        }

        internal static void Tick()
        {
            if (Arrived.Count == 0) return;
            foreach (ZDOID id in Arrived)
            {
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                if (zdo == null || (Wave9.KindOf(zdo.GetPrefab()) & Wave9.KPiece) == 0) continue;
                if (Wave9.DestroyZdo(zdo)) Wave1Moderation.SendPlayerText(id.UserID, NoBuildText);
            }
            Arrived.Clear();
        }

        [HarmonyPatch]
        internal static class Protection
        {
            [HarmonyPatch(typeof(Player), "PlacePiece")]
            [HarmonyPrefix]
            private static bool NoBuild(Player __instance, Vector3 pos, ref bool __result)
            {
                try
                {
                    if (!Blocked(pos, true)) return true;
                    __instance.Message(MessageHud.MessageType.Center, NoBuildText);
                    __result = false;
                    return false;
                }
                catch (Exception) { return true; }
            }

            [HarmonyPatch(typeof(ZDOMan), "CreateNewZDO", new[] { typeof(ZDOID), typeof(Vector3), typeof(int) })]
            [HarmonyPostfix]
            private static void NoBuildRemote(ZDO __result)
            {
                try
                {
                    if (Wave9.IsServer && __result.m_uid.UserID != ZDOMan.GetSessionID() && Blocked(__result.GetPosition(), true))
                        Arrived.Add(__result.m_uid);
                }
                catch (Exception) { }
            }

            // A routed hit passing through the server to the owner of an object inside a
            // no-damage zone is dropped here (header: msg id, sender, target peer, target ZDOID,
            // then the method hash at byte 36).
            [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
            [HarmonyPrefix]
            private static bool NoDamageRouted(ZPackage pkg)
            {
                int savedPos = pkg.GetPos();
                try
                {
                    if (!Wave9.IsServer || ZDOMan.instance == null) return true;
                    pkg.SetPos(36);
                    if (pkg.ReadInt() != DamageHash) return true;
                    pkg.SetPos(16);
                    if (pkg.ReadLong() == ZNet.instance.GetUID()) return true;
                    ZDO zdo = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
                    return zdo == null || !Blocked(zdo.GetPosition(), false);
                }
                catch (Exception) { return true; }
                finally { pkg.SetPos(savedPos); }
            }

            [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
            [HarmonyPrefix]
            private static bool NoDamagePiece(WearNTear __instance)
            {
                try { return !Blocked(__instance.transform.position, false); }
                catch (Exception) { return true; }
            }

            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            [HarmonyPrefix]
            private static bool NoDamageCharacter(Character __instance)
            {
                try { return !Blocked(__instance.transform.position, false); }
                catch (Exception) { return true; }
            }
        }
    }
}
