/*
 * Answers moderator requests for map overlays of wards, portals, ships and carts, tames, recent
 * deaths and object density. OnReq checks permission, reads a six-bit layer mask and either
 * finishes at once or starts a shared scan that calls Visit for each object. Visit and Finish
 * collect capped points through Add. Finish sends one packed reply to every queued requester. Scan
 * state lives in static fields: it is reset per request and dropped after the reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace AdminPanelCompanion
{
    /// <summary>
    /// World-object overlays for the admin UI's map: wards, portals, boats/carts, tames,
    /// recent deaths read from the stored deaths table, or an object-density heat map
    /// built from per-zone object counts.
    ///
    /// Requests are gated by the audited RPC permission and only read world state.
    /// </summary>
    internal static class Wave9Ovl
    {
        private const string Label = "overlays";
        /// <summary>
        /// Add enforces this limit separately for each layer. Density and death points stay below
        /// it, since they are limited to 25 and 40.
        /// </summary>
        private const int PerLayerCap = 150;
        private const int DensityTop = 25;
        private const int DeathCap = 40;
        private const int LabelMax = 48;

        // Layer bits.
        internal const int LWards = 0, LPortals = 1, LVehicles = 2, LTames = 3, LDeaths = 4, LDensity = 5;
        /// <summary>
        /// Bit n of the mask turns on the layer with index n. For example, 0x11 turns on wards and
        /// deaths.
        /// </summary>
        private static int _mask;

        private static List<Pt> _pts;
        private static int[] _perLayer;
        private static Dictionary<Vector2s, int> _density;
        /// <summary>
        /// Caches each ward prefab hash's radius, including the 32 fallback, so each prefab's
        /// component is read at most once.
        /// </summary>
        private static readonly Dictionary<int, float> WardRadius = new Dictionary<int, float>(); // per session

        internal static void Init()
        {
            CompanionPlugin.RegisterAuditedRpc("AP_SrvOvlReq", "moderator");
        }

        internal static void Register(ZRoutedRpc r)
        {
            r.Register<ZPackage>("AP_SrvOvlReq", OnReq);
        }

        private static readonly int KeyTamedName = "TamedName".GetStableHashCode();

        /// <summary>
        /// Holds senders awaiting the next reply. A sender who asks while a scan is running stays
        /// queued and is answered by that scan's Finish.
        /// </summary>
        private static readonly List<long> Waiting = new List<long>();

        private static void OnReq(long sender, ZPackage pkg)
        {
            if (!Wave9.Can(sender, "AP_SrvOvlReq")) return;
            int mask;
            try
            {
                // Any protocol version other than 1, and any truncated package, is silently
                // dropped.
                if (pkg.ReadInt() != 1) return;
                // Masking keeps only the six defined layer bits.
                mask = pkg.ReadInt() & 0x3F;
            }
            catch (Exception) { return; }
            if (mask == 0) return;
            if (!Waiting.Contains(sender)) Waiting.Add(sender);

            // The running scan's mask, points and counters must not be reset here, so the new
            // request just waits for that scan's result.
            if (Wave9Scan.Busy(Label)) return;
            _mask = mask;
            _pts = new List<Pt>();
            _perLayer = new int[6];
            _density = new Dictionary<Vector2s, int>();
            // The deaths layer alone needs no pass over the loaded objects.
            if ((mask & ~(1 << LDeaths)) == 0) { Finish(0); return; }
            // If the scan cannot start, the sender is dequeued, because no Finish will come for
            // it.
            if (!Wave9Scan.Start(Label, sender, Visit, job => Finish(job.Aborted ? -1 : job.Millis)))
                Waiting.Remove(sender);
        }

        private static void Add(byte layer, Vector3 pos, float radius, string label)
        {
            // Once a layer holds PerLayerCap points, further points for that layer are dropped
            // without notice. The remaining points keep visit order.
            if (_perLayer[layer] >= PerLayerCap) return;
            _perLayer[layer]++;
            _pts.Add(new Pt { Layer = layer, Pos = pos, Radius = radius, Label = Wave9.Clean(label, LabelMax) });
        }

        private static bool On(int layer) { return (_mask & (1 << layer)) != 0; }

        private static void Visit(ZDO zdo)
        {
            // Density counts every visited object, before the kind filter below, grouped by the
            // zone that contains it.
            if (On(LDensity))
            {
                Vector2s z = ZoneSystem.GetZone(zdo.GetPosition());
                int n; _density.TryGetValue(z, out n); _density[z] = n + 1;
            }

            int prefab = zdo.GetPrefab();
            int kind = Wave9.KindOf(prefab);
            if (kind == 0) return;
            // An object goes to the first enabled layer it matches, checked in the order wards,
            // portals, vehicles, tames. If its layer is disabled, the object falls through to the
            // later checks.
            if ((kind & Wave9.KWard) != 0 && On(LWards))
            {
                bool en = zdo.GetBool(Wave9.KeyEnabled, false);
                string name = zdo.GetString(Wave9.KeyCreatorName, "");
                // The label is the creator name, or "?" when it is empty, prefixed with "(off) "
                // when the ward is disabled.
                Add(LWards, zdo.GetPosition(), WardRadiusOf(prefab), (en ? "" : "(off) ") + (name.Length > 0 ? name : "?"));
                return;
            }
            if ((kind & Wave9.KPortal) != 0 && On(LPortals))
            {
                string tag = zdo.GetString(Wave9.KeyTag, "");
                string dst = "";
                try
                {
                    ZDOID cd = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                    if (!cd.IsNone())
                    {
                        ZDO o = ZDOMan.instance.GetZDO(cd);
                        // The destination is known only if the linked object is loaded. Otherwise,
                        // or on error, the label ends in " (unlinked)".
                        if (o != null) dst = " > " + Wave9.F(o.GetPosition().x) + "," + Wave9.F(o.GetPosition().z);
                    }
                }
                catch (Exception) { }
                Add(LPortals, zdo.GetPosition(), 0f, (tag.Length > 0 ? tag : "(no tag)") + (dst.Length > 0 ? dst : " (unlinked)"));
                return;
            }
            if ((kind & (Wave9.KShip | Wave9.KCart)) != 0 && On(LVehicles))
            {
                Add(LVehicles, zdo.GetPosition(), 0f, Wave9.PrefabName(prefab));
                return;
            }
            // Players are excluded. Only characters whose tamed flag is set are shown, with their
            // given name in quotes when it has one.
            if ((kind & Wave9.KCharacter) != 0 && (kind & Wave9.KPlayer) == 0 && On(LTames)
                && zdo.GetBool(Wave9.KeyTamed, false))
            {
                string nm = zdo.GetString(KeyTamedName, "");
                Add(LTames, zdo.GetPosition(), 0f, Wave9.PrefabName(prefab) + (nm.Length > 0 ? " \"" + nm + "\"" : ""));
            }
        }

        // PrivateArea.m_radius is read from the prefab's component.
        // Cached per session; falls back to 32 when it cannot be read.
        private static float WardRadiusOf(int hash)
        {
            float r;
            if (WardRadius.TryGetValue(hash, out r)) return r;
            r = 32f;
            try
            {
                GameObject go = Wave9.PrefabGo(hash);
                PrivateArea pa = go != null ? go.GetComponent<PrivateArea>() : null;
                if (pa != null) r = pa.m_radius;
            }
            catch (Exception) { }
            WardRadius[hash] = r;
            return r;
        }

        private static void Finish(long ms)
        {
            // The queue is copied and cleared first, so anyone who asks after this point waits for
            // a fresh scan.
            List<long> waiting = new List<long>(Waiting);
            Waiting.Clear();
            // A negative time means the scan aborted. Requesters get a text notice instead of
            // data.
            if (ms < 0 || _pts == null)
            {
                foreach (long w in waiting) Wave9.Tell(w, "Map overlay scan aborted.");
                _pts = null;
                return;
            }

            if (On(LDensity))
            {
                List<KeyValuePair<Vector2s, int>> top = new List<KeyValuePair<Vector2s, int>>(_density);
                // Zones are sorted by object count in descending order. The 25 busiest become
                // points at the zone position with radius 32, labelled for example "1,204
                // objects".
                top.Sort(delegate (KeyValuePair<Vector2s, int> a, KeyValuePair<Vector2s, int> b) { return b.Value.CompareTo(a.Value); });
                for (int i = 0; i < top.Count && i < DensityTop; i++)
                    Add(LDensity, ZoneSystem.GetZonePos(top[i].Key), 32f,
                        top[i].Value.ToString("N0", CultureInfo.InvariantCulture) + " objects");
            }
            if (On(LDeaths)) AddDeaths();

            ZPackage resp = new ZPackage();
            // The reply layout is version 1, mask, scan milliseconds (at least 0) and point count,
            // then layer, position, radius and label for each point.
            resp.Write(1); resp.Write(_mask); resp.Write(Math.Max(0L, ms)); resp.Write(_pts.Count);
            foreach (Pt p in _pts)
            {
                resp.Write(p.Layer); resp.Write(p.Pos); resp.Write(p.Radius); resp.Write(p.Label ?? "");
            }
            foreach (long w in waiting) Wave9.Reply(w, "AP_OvlData", resp);
            _pts = null; _density = null;
        }

        private static void AddDeaths()
        {
            Dictionary<string, string> rows;
            try { rows = FeatureStore.Table("deaths"); }
            catch (Exception) { return; }
            // Only deaths from the last seven days count. Row keys are UTC tick counts, and keys
            // that do not parse are skipped.
            long since = DateTime.UtcNow.AddDays(-7).Ticks;
            List<KeyValuePair<long, string>> all = new List<KeyValuePair<long, string>>();
            foreach (KeyValuePair<string, string> kv in rows)
            {
                long t;
                if (long.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out t) && t >= since)
                    all.Add(new KeyValuePair<long, string>(t, kv.Value));
            }
            // Deaths are sorted newest first, and at most DeathCap are kept.
            all.Sort(delegate (KeyValuePair<long, string> a, KeyValuePair<long, string> b) { return b.Key.CompareTo(a.Key); });
            for (int i = 0; i < all.Count && i < DeathCap; i++)
            {
                string[] f = Wave9.Unpack(all[i].Value, 6);
                // Fields 2 to 4 give the position, defaulting to 0. Field 1 and the UTC time form
                // the label, and " (no grave)" is added unless field 5 is "1".
                Vector3 at = new Vector3(Wave9.ParseFloat(f[2], 0f), Wave9.ParseFloat(f[3], 0f), Wave9.ParseFloat(f[4], 0f));
                DateTime when = new DateTime(all[i].Key, DateTimeKind.Utc);
                Add(LDeaths, at, 0f, f[1] + " " + when.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture)
                    + (f[5] == "1" ? "" : " (no grave)"));
            }
        }

        /// <summary>
        /// A single overlay point: its layer index, world position, radius (0 when the point has
        /// none) and display label, cut to LabelMax.
        /// </summary>
        private sealed class Pt
        {
            public byte Layer;
            public Vector3 Pos;
            public float Radius;
            public string Label;
        }
    }
}
