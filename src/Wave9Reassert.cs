/*
 * Keeps a capped list of ZDO changes and, for a set time after each is added, checks once a second
 * whether the ZDO still holds the change, re-applying it and force-sending the ZDO when it does
 * not.
 */
#nullable disable
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AdminPanelCompanion
{
    // A change that must outlive the engine's own writers: for a while after it is
    // applied, re-apply it once a second whenever the object no longer holds it.
    internal static class Wave9Reassert
    {
        private sealed class Item
        {
            public ZDOID Id;
            public Func<ZDO, bool> Holds;
            public Action<ZDO> Apply;
            public float Until;
        }

        private const int Cap = 2000;
        private static readonly List<Item> Items = new List<Item>();
        private static float _next;

        internal static void Add(ZDOID id, Func<ZDO, bool> holds, Action<ZDO> apply, float seconds = 10f)
        {
            if (id.IsNone() || holds == null || apply == null) return;
            // One entry per ZDO: a new Add replaces the old entry, and at 2000 entries the oldest
            // is dropped.
            Items.RemoveAll(delegate (Item i) { return i.Id == id; });
            if (Items.Count >= Cap) Items.RemoveAt(0);
            Items.Add(new Item { Id = id, Holds = holds, Apply = apply, Until = Time.unscaledTime + seconds });
        }

        internal static void Clear()
        {
            Items.Clear();
        }

        internal static void Tick()
        {
            // Runs at most once per second of unscaled time.
            if (Items.Count == 0 || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            ZDOMan zdoMan = ZDOMan.instance;
            for (int idx = Items.Count - 1; idx >= 0; idx--)
            {
                Item item = Items[idx];
                ZDO zdo = zdoMan != null ? zdoMan.GetZDO(item.Id) : null;
                // An entry is removed when its ZDO is gone, its time is up, or a callback throws;
                // iterating backwards keeps the remaining indices valid after RemoveAt.
                if (zdo == null || Time.unscaledTime > item.Until) { Items.RemoveAt(idx); continue; }
                try
                {
                    if (item.Holds(zdo)) continue;
                    item.Apply(zdo);
                    zdoMan.ForceSendZDO(item.Id);
                }
                catch (Exception) { Items.RemoveAt(idx); }
            }
        }
    }
}
