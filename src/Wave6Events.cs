using System;
using System.Collections.Generic;
using UnityEngine;

namespace AdminPanelCompanion
{
    // Named warps, in table "warps": name -> Pack(Vec(pos), armed "1"/"0").
    internal static class Wave6Events
    {
        // The name is matched in any case; false when there is no such warp.
        internal static bool TryGetWarp(string name, out Vector3 pos, out bool armed)
        {
            pos = Vector3.zero;
            armed = false;
            if (string.IsNullOrEmpty(name)) return false;
            foreach (KeyValuePair<string, string> kv in FeatureStore.Table("warps"))
            {
                if (!string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) continue;
                string[] f = Wave9.Unpack(kv.Value, 2);
                pos = Wave9.ParseVec(f[0]);
                armed = f[1] == "1";
                return true;
            }
            return false;
        }
    }
}
