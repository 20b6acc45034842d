/*
 * Converts between the item list stored under a ZDO's "items" key and a list of Rec objects.
 * ReadBlob fetches the raw bytes, either directly or by decoding the base64 string form. Parse
 * reads a leading version int and sends each entry to ReadOld or ReadCompact. Serialize writes
 * entries back in the compact layout, and WriteBlob stores the result. Compact entries carry only
 * a prefab hash, so NameOf turns hashes into names through ObjectDB and keeps them in a static
 * cache that is tied to one ObjectDB instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AdminPanelCompanion
{
    /// <summary>
    /// Codec for a container's "items" blob. Versions below 108 use the older per-item layout
    /// (prefab name, stack, durability, position, ...); from 108 on a compact layout is used
    /// (u16 count, then per item durability, position, world level, a flags byte, optional
    /// fields and the prefab hash).
    /// </summary>
    internal static class InvCodec
    {
        /// <summary>
        /// One key hash serves both the byte-array form and the string form of the blob.
        /// </summary>
        private static readonly int KeyItems = "items".GetStableHashCode();

        /// <summary>
        /// Highest version Parse accepts and the upper clamp in Serialize; only at this version
        /// does the Cheated bit of the trailing flags byte count.
        /// </summary>
        internal const int MaxKnown = 110;
        private const int Smaller = 108;
        /// <summary>
        /// From this version on, each compact entry ends with a flags byte; Serialize clamps up to
        /// it, so its output always has that byte.
        /// </summary>
        private const int ChunksNCheats = 109;
        /// <summary>
        /// Only this exact old-layout version stores a Cheated bool.
        /// </summary>
        private const int AbandonedDN = 107;
        private const int ItemCap = 4096;
        private const int CustomCap = 256;

        /// <summary>
        /// Caches hash-to-name results, including "" for unresolved hashes, so a failed lookup is
        /// not repeated.
        /// </summary>
        private static readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        /// <summary>
        /// The ObjectDB the cache was filled from, compared by reference.
        /// </summary>
        private static object _namesDb;

        /// <summary>
        /// Items blob of a container: the byte[] form if present, otherwise the base64 string form.
        /// Null when the container holds no item.
        /// </summary>
        internal static byte[] ReadBlob(ZDO zdo)
        {
            if (zdo == null) return null;
            // A non-empty byte array takes priority over the string form.
            byte[] blob = zdo.GetByteArray(KeyItems);
            if (blob != null && blob.Length > 0) return blob;
            string b64 = zdo.GetString(KeyItems, "");
            if (string.IsNullOrEmpty(b64)) return null;
            // A string that fails to decode is treated the same as no items.
            try { return new ZPackage(b64).GetArray(); } catch (Exception) {}
            return null;
        }

        /// <summary>After edits we write the byte[] form; the stale string form is removed.</summary>
        internal static void WriteBlob(ZDO zdo, byte[] data)
        {
            if (zdo == null) return;
            // A null blob is written as an empty array. ReadBlob treats an empty array as absent
            // and falls back to the string form.
            zdo.Set(KeyItems, data ?? new byte[0]);
            // Without this, writing an empty array would make ReadBlob fall back to the old string
            // and bring the old items back.
            try { zdo.RemoveString(KeyItems); } catch (Exception) {}
        }

        /// <summary>
        /// A null or empty string reaches the byte overload as null, which returns true with no
        /// items; only a base64 decode failure returns false here.
        /// </summary>
        internal static bool Parse(string b64, out int version, out int declared,
            List<Rec> items)
        {
            byte[] blob = null;
            if (!string.IsNullOrEmpty(b64))
            {
                try { blob = new ZPackage(b64).GetArray(); }
                catch (Exception) { version = 0; declared = 0; items.Clear(); return false; }
            }
            return Parse(blob, out version, out declared, items);
        }
        internal static bool Parse(byte[] data, out int version, out int declared,
            List<Rec> items)
        {
            version = 0;
            declared = 0;
            items.Clear();
            if (data == null || data.Length == 0) return true; // empty container = no items, not broken
            // Any read past the end, or a FormatException from a custom-data count, lands in the
            // catch below; it returns false with items cleared, while version and declared keep
            // what was already read.
            try
            {
                ZPackage pkg = new ZPackage(data);
                version = pkg.ReadInt();
                // Versions newer than the known layouts are rejected rather than misread.
                if (version > MaxKnown) return false;
                if (version >= Smaller)
                {
                    // The compact count is an unsigned 16-bit value, so it lies between 0 and
                    // 65535.
                    declared = pkg.ReadUShort();
                    for (int i = 0; i < declared; i++)
                    {
                        Rec r = ReadCompact(pkg, version);
                        // Entries with hash 0 are still read, which keeps the stream aligned, but
                        // they are dropped; declared can therefore exceed items.Count.
                        if (r.PrefabHash != 0) items.Add(r);
                    }
                }
                else
                {
                    declared = pkg.ReadInt();
                    // The old count is a signed int, so it is range-checked before looping.
                    if (declared < 0 || declared > ItemCap) return false;
                    for (int i = 0; i < declared; i++)
                    {
                        Rec r = ReadOld(pkg, version);
                        // Entries with an empty prefab name are read and dropped in the same way.
                        if (r.Prefab.Length > 0) items.Add(r);
                    }
                }
                return true;
            }
            catch (Exception) { items.Clear(); return false; }
        }

        /// <summary>
        /// Each newer version appends fields in a fixed order; for example, version 105 reads
        /// everything through WorldLevel but not PickedUp.
        /// </summary>
        private static Rec ReadOld(ZPackage pkg, int version)
        {
            Rec r = new Rec();
            r.Prefab = pkg.ReadString() ?? "";
            // The hash is derived from the name so that HashOf can re-emit it when the item is
            // serialized in the compact layout.
            r.PrefabHash = r.Prefab.Length > 0 ? r.Prefab.GetStableHashCode() : 0;
            r.Stack = pkg.ReadInt();
            r.Durability = pkg.ReadSingle();
            r.Pos = pkg.ReadVector2i();
            r.Equipped = pkg.ReadBool();
            if (version >= 101) r.Quality = pkg.ReadInt();
            if (version >= 102) r.Variant = pkg.ReadInt();
            if (version >= 103)
            {
                r.CrafterId = pkg.ReadLong();
                r.CrafterName = pkg.ReadString() ?? "";
            }
            if (version >= 104)
            {
                int n = pkg.ReadInt();
                // Throwing here aborts the whole Parse through its catch.
                if (n < 0 || n > CustomCap) throw new FormatException("custom data count");
                if (n > 0)
                {
                    r.Custom = new List<KeyValuePair<string, string>>(n);
                    for (int i = 0; i < n; i++)
                        r.Custom.Add(new KeyValuePair<string, string>(
                            pkg.ReadString() ?? "", pkg.ReadString() ?? ""));
                }
            }
            if (version >= 105) r.WorldLevel = pkg.ReadInt();
            if (version >= 106) r.PickedUp = pkg.ReadBool();
            if (version == AbandonedDN) r.Cheated = pkg.ReadBool();
            return r;
        }

        /// <summary>
        /// Fields whose flag bit is clear keep their defaults: quality 1, stack 1, variant 0 and
        /// hash 0.
        /// </summary>
        private static Rec ReadCompact(ZPackage pkg, int version)
        {
            Rec r = new Rec();
            // Durability is stored as an int in hundredths, so a stored 2550 becomes 25.5.
            r.Durability = pkg.ReadInt() * 0.01f;
            r.Pos = new Vector2i(pkg.ReadByte(), pkg.ReadByte());
            r.WorldLevel = pkg.ReadByte();
            // The bits mean: 1 picked up, 2 equipped, 4 quality present, 8 stack present, 16
            // variant present, 32 crafter present, 64 hash present and 128 custom data present.
            byte pack = pkg.ReadByte();
            r.PickedUp = (pack & 1) != 0;
            r.Equipped = (pack & 2) != 0;
            r.Quality = (pack & 4) != 0 ? pkg.ReadUShort() : 1;
            r.Stack = (pack & 8) != 0 ? pkg.ReadUShort() : 1;
            r.Variant = (pack & 16) != 0 ? pkg.ReadInt() : 0;
            if ((pack & 32) != 0)
            {
                r.CrafterId = pkg.ReadLong();
                r.CrafterName = pkg.ReadString() ?? "";
            }
            r.PrefabHash = (pack & 64) != 0 ? pkg.ReadInt() : 0;
            // This count uses ReadNumItems, which Serialize mirrors with WriteNumItems.
            int n = (pack & 128) != 0 ? pkg.ReadNumItems() : 0;
            if (n < 0 || n > CustomCap) throw new FormatException("custom data count");
            if (n > 0)
            {
                r.Custom = new List<KeyValuePair<string, string>>(n);
                for (int i = 0; i < n; i++)
                    r.Custom.Add(new KeyValuePair<string, string>(
                        pkg.ReadString() ?? "", pkg.ReadString() ?? ""));
            }
            if (version >= ChunksNCheats)
            {
                byte flags = pkg.ReadByte();
                // At version 109 the byte is consumed but Cheated stays false.
                r.Cheated = version >= MaxKnown && (flags & 1) != 0;
            }
            // Yields "" for an unknown hash, so Name falls back to "#hash".
            r.Prefab = NameOf(r.PrefabHash);
            return r;
        }
        // ------------------------------------------------------------------
        // encoding

        /// <summary>
        /// Writes the compact layout, with the version clamped to 109..110. Items without a
        /// resolvable prefab hash are skipped.
        /// </summary>
        internal static byte[] Serialize(List<Rec> items, int version)
        {
            // Old versions are rewritten in the compact layout; for example, 100 becomes 109 and
            // 120 becomes 110.
            if (version < ChunksNCheats) version = ChunksNCheats;
            if (version > MaxKnown) version = MaxKnown;
            ZPackage pkg = new ZPackage();
            pkg.Write(version);
            // Filtering first keeps the written count consistent with the entries written after
            // it.
            List<Rec> packable = new List<Rec>(items.Count);
            foreach (Rec r in items)
                if (r != null && HashOf(r) != 0) packable.Add(r);
            pkg.Write((ushort)Math.Min(packable.Count, 65535));
            foreach (Rec r in packable)
            {
                int hash = HashOf(r);
                int cn = r.Custom != null ? r.Custom.Count : 0;
                int pack = 0;
                if (r.PickedUp) pack |= 1;
                if (r.Equipped) pack |= 2;
                // Fields equal to ReadCompact's defaults are left out, so a round trip restores
                // the same values.
                if (r.Quality != 1) pack |= 4;
                if (r.Stack != 1) pack |= 8;
                if (r.Variant != 0) pack |= 16;
                if (r.CrafterId != 0) pack |= 32;
                // A missing hash would read back as 0, and Parse would drop the entry.
                pack |= 64; // hash always explicit
                if (cn != 0) pack |= 128;
                // This is the inverse of ReadCompact, so 25.5 is written as 2550.
                pkg.Write(Mathf.RoundToInt(r.Durability * 100f));
                // Position components are clamped to a byte, so x = 300 is written as 255 and x =
                // -1 as 0.
                pkg.Write((byte)Mathf.Clamp(r.Pos.x, 0, 255));
                pkg.Write((byte)Mathf.Clamp(r.Pos.y, 0, 255));
                pkg.Write((byte)Mathf.Clamp(r.WorldLevel, 0, 255));
                pkg.Write((byte)pack);
                if ((pack & 4) != 0) pkg.Write((ushort)Mathf.Clamp(r.Quality, 0, 65535));
                if ((pack & 8) != 0) pkg.Write((ushort)Mathf.Clamp(r.Stack, 0, 65535));
                if ((pack & 16) != 0) pkg.Write(r.Variant);
                if ((pack & 32) != 0)
                {
                    pkg.Write(r.CrafterId);
                    pkg.Write(r.CrafterName ?? "");
                }
                pkg.Write(hash);
                if ((pack & 128) != 0)
                {
                    pkg.WriteNumItems(cn);
                    foreach (KeyValuePair<string, string> kv in r.Custom)
                    {
                        pkg.Write(kv.Key ?? "");
                        pkg.Write(kv.Value ?? "");
                    }
                }
                // This matches the flags byte ReadCompact expects from version 109 on; at 109 it
                // is always 0.
                pkg.Write((byte)(version >= MaxKnown && r.Cheated ? 1 : 0));
            }
            return pkg.GetArray();
        }

        /// <summary>
        /// Prefers the stored hash, otherwise hashes the name; a result of 0 marks the item as
        /// unpackable.
        /// </summary>
        private static int HashOf(Rec r)
        {
            if (r.PrefabHash != 0) return r.PrefabHash;
            if (!string.IsNullOrEmpty(r.Prefab)) return r.Prefab.GetStableHashCode();
            return 0;
        }

        // ------------------------------------------------------------------
        // hash -> prefab name, cached per ObjectDB instance

        internal static string NameOf(int hash)
        {
            // Hash 0 means no prefab and skips both the lookup and the cache.
            if (hash == 0) return "";
            ObjectDB objectDb;
            // If reading the instance throws, it is treated like having no database.
            try { objectDb = ObjectDB.instance; }
            catch (Exception) { return ""; }
            if (objectDb == null) return "";
            // A different ObjectDB instance invalidates every cached name.
            if (!ReferenceEquals(objectDb, _namesDb))
            {
                _names.Clear();   // per-session database swap can never serve stale names
                _namesDb = objectDb;
            }
            string name;
            if (_names.TryGetValue(hash, out name)) return name;
            try
            {
                // A hash that is not an item prefab gives a null prefab and so caches "".
                GameObject prefab = objectDb.GetItemPrefab(hash);
                name = prefab != null ? prefab.name : "";
            }
            catch (Exception) { name = ""; }
            _names[hash] = name;
            return name;
        }

        // ------------------------------------------------------------------
        internal sealed class Rec
        {
            /// <summary>
            /// 0 means no known prefab; Parse drops entries with hash 0 in the compact layout.
            /// </summary>
            public int PrefabHash;
            public string Prefab = "";
            /// <summary>
            /// These defaults match the values that the compact layout leaves out.
            /// </summary>
            public int Stack = 1;
            public float Durability = 100f;
            public Vector2i Pos;
            public bool Equipped;
            public int Quality = 1;
            public int Variant;
            public long CrafterId;
            public string CrafterName = "";
            public List<KeyValuePair<string, string>> Custom;
            public int WorldLevel;
            public bool PickedUp;
            public bool Cheated;

            /// <summary>
            /// Linear search where the first matching key wins; returns null when there is no
            /// custom data or no match.
            /// </summary>
            public string CustomValue(string key)
            {
                if (Custom == null) return null;
                for (int i = 0; i < Custom.Count; i++)
                    if (Custom[i].Key == key) return Custom[i].Value;
                return null;
            }

            public string Name
            {
                get
                {
                    // Example: an unresolved hash 123 gives "#123"; with no name and no hash the
                    // result is "?".
                    if (Prefab.Length > 0) return Prefab;
                    return PrefabHash != 0 ? "#" + PrefabHash : "?";
                }
            }
        }
    }
}
