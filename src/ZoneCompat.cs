using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AdminPanelCompanion
{
    // The game's ZDO indexes, read by field name so that a build without them degrades to null:
    //   ZDOMan.m_objectsBySector  List<ZDO>[], a square array of sectors (width W, W * W lists),
    //                             sector (x, y) at index (y + W/2) * W + (x + W/2)
    //   ZDOMan.m_objectsByID      Dictionary<ZDOID, ZDO>
    //   ZDOMan.m_portalObjects    List<ZDO>
    internal static class ZoneCompat
    {
        private static readonly FieldInfo SectorsField = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");
        private static readonly FieldInfo ByIdField = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        private static readonly FieldInfo PortalsField = AccessTools.Field(typeof(ZDOMan), "m_portalObjects");

        internal static List<ZDO>[] SectorArray(ZDOMan zdoMan)
        {
            if (zdoMan == null || SectorsField == null) return null;
            try { return SectorsField.GetValue(zdoMan) as List<ZDO>[]; }
            catch (Exception) { return null; }
        }

        internal static ZDO[] FlatSnapshot(ZDOMan zdoMan)
        {
            if (zdoMan == null || ByIdField == null) return null;
            try
            {
                Dictionary<ZDOID, ZDO> all = ByIdField.GetValue(zdoMan) as Dictionary<ZDOID, ZDO>;
                if (all == null) return null;
                ZDO[] copy = new ZDO[all.Count];
                all.Values.CopyTo(copy, 0);
                return copy;
            }
            catch (Exception) { return null; }
        }

        internal static List<ZDO> PortalsSnapshot(ZDOMan zdoMan)
        {
            if (zdoMan == null || PortalsField == null) return null;
            try
            {
                List<ZDO> portals = PortalsField.GetValue(zdoMan) as List<ZDO>;
                return portals != null ? new List<ZDO>(portals) : null;
            }
            catch (Exception) { return null; }
        }

        // Index of a sector in the square array, -1 when it lies outside.
        private static int SectorIndex(List<ZDO>[] sectors, int x, int y)
        {
            int w = (int)Math.Sqrt(sectors.Length);
            int half = w / 2;
            int ix = x + half, iy = y + half;
            if (ix < 0 || iy < 0 || ix >= w || iy >= w) return -1;
            int idx = iy * w + ix;
            return idx < sectors.Length ? idx : -1;
        }

        internal static bool InSectorBucket(List<ZDO>[] sectors, ZDO zdo)
        {
            if (sectors == null || zdo == null) return false;
            Vector2s s = ZoneSystem.GetZone(zdo.GetPosition());
            int idx = SectorIndex(sectors, s.x, s.y);
            return idx >= 0 && sectors[idx] != null && sectors[idx].Contains(zdo);
        }

        // Every ZDO in the sectors within `area` of `zone` (0 = that sector alone). Without the
        // sector array the by-id index is filtered instead.
        internal static void FindSectorObjects(ZDOMan zdoMan, Vector2s zone, int area, List<ZDO> into)
        {
            List<ZDO>[] sectors = SectorArray(zdoMan);
            if (sectors != null)
            {
                for (int y = zone.y - area; y <= zone.y + area; y++)
                {
                    for (int x = zone.x - area; x <= zone.x + area; x++)
                    {
                        int idx = SectorIndex(sectors, x, y);
                        if (idx >= 0 && sectors[idx] != null) into.AddRange(sectors[idx]);
                    }
                }
                return;
            }
            ZDO[] flat = FlatSnapshot(zdoMan);
            if (flat == null) return;
            foreach (ZDO z in flat)
            {
                if (z == null) continue;
                Vector2s s = ZoneSystem.GetZone(z.GetPosition());
                if (Math.Abs(s.x - zone.x) <= area && Math.Abs(s.y - zone.y) <= area) into.Add(z);
            }
        }
    }
}
