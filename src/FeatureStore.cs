using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;

namespace AdminPanelCompanion
{
    // The companion's data for the current world, in <config path>/AdminPanelCompanion/<world>:
    //   <name>.tsv   a table, one "key<TAB>value" line a row, read once and written back whole
    //   <log>.log    an append-only log, one line an entry
    //   backups/     backup sets (read by the world diff; layout in the README)
    internal static class FeatureStore
    {
        internal sealed class ChunkedScan
        {
            // The newest complete generation, -1 when none.
            public int Generation = -1;
        }

        private static readonly Dictionary<string, Dictionary<string, string>> Tables =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        private static string _tablesDir;

        // Null until the server's world is known.
        internal static string DataDir
        {
            get
            {
                ZNet net = ZNet.instance;
                if (net == null || !net.IsServer()) return null;
                string world = net.GetWorldName();
                if (string.IsNullOrEmpty(world)) return null;
                foreach (char c in Path.GetInvalidFileNameChars()) world = world.Replace(c, '_');
                return Path.Combine(Paths.ConfigPath, "AdminPanelCompanion", world);
            }
        }

        internal static bool Ready
        {
            get { return DataDir != null; }
        }

        // The same instance on every call until the world changes. Before the world is known a
        // table is an empty one in memory only.
        internal static Dictionary<string, string> Table(string name)
        {
            string dir = DataDir;
            if (!string.Equals(dir, _tablesDir, StringComparison.Ordinal))
            {
                Tables.Clear();
                _tablesDir = dir;
            }
            Dictionary<string, string> t;
            if (Tables.TryGetValue(name, out t)) return t;
            t = new Dictionary<string, string>(StringComparer.Ordinal);
            if (dir != null)
            {
                string path = Path.Combine(dir, name + ".tsv");
                if (File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab < 0) continue;
                        t[line.Substring(0, tab)] = line.Substring(tab + 1);
                    }
                }
            }
            Tables[name] = t;
            return t;
        }

        // Writes the table back whole: a temp file, then moved over the old one.
        internal static void SaveTable(string name)
        {
            string dir = DataDir;
            Dictionary<string, string> t;
            if (dir == null || !string.Equals(dir, _tablesDir, StringComparison.Ordinal) || !Tables.TryGetValue(name, out t)) return;
            Directory.CreateDirectory(dir);
            List<string> lines = new List<string>(t.Count);
            foreach (KeyValuePair<string, string> kv in t)
                lines.Add(OneLine(kv.Key).Replace('\t', ' ') + "\t" + OneLine(kv.Value));
            string path = Path.Combine(dir, name + ".tsv");
            string tmp = path + ".tmp";
            File.WriteAllLines(tmp, lines);
            File.Move(tmp, path, true);
        }

        internal static void Append(string log, string line)
        {
            string dir = DataDir;
            if (dir == null) return;
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, log + ".log"), OneLine(line) + "\n");
        }

        // The last n lines of a log, oldest first; empty when there is none.
        internal static List<string> Tail(string log, int n)
        {
            List<string> result = new List<string>();
            string dir = DataDir;
            if (dir == null || n <= 0) return result;
            string path = Path.Combine(dir, log + ".log");
            if (!File.Exists(path)) return result;
            foreach (string line in File.ReadAllLines(path))
                if (line.Length > 0) result.Add(line);
            if (result.Count > n) result.RemoveRange(0, result.Count - n);
            return result;
        }

        private static string OneLine(string s)
        {
            return (s ?? "").Replace('\r', ' ').Replace('\n', ' ');
        }

        // ---- backup sets ----

        // A generation g is complete when its index _main.<g>.chunks exists and reads.
        internal static ChunkedScan ScanChunkedSet(string dir)
        {
            ChunkedScan cs = new ChunkedScan();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return cs;
            foreach (string f in Directory.GetFiles(dir, "_main.*.chunks"))
            {
                string n = Path.GetFileName(f);
                // "_main." is 6 characters, ".chunks" 7.
                if (n.Length <= 13) continue;
                int g;
                if (!int.TryParse(n.Substring(6, n.Length - 13), NumberStyles.None, CultureInfo.InvariantCulture, out g)) continue;
                if (g > cs.Generation && IndexedChunkFiles(f) != null) cs.Generation = g;
            }
            return cs;
        }

        // The chunk files an index lists (relative to the set): first line "chunks 1", then one
        // file name a line. Null when the index does not read or is not in this format.
        internal static List<string> IndexedChunkFiles(string index)
        {
            string[] lines;
            try { lines = File.ReadAllLines(index); }
            catch (Exception) { return null; }
            if (lines.Length == 0 || lines[0].Trim() != "chunks 1") return null;
            List<string> files = new List<string>();
            for (int i = 1; i < lines.Length; i++)
            {
                string s = lines[i].Trim();
                if (s.Length > 0) files.Add(s);
            }
            return files;
        }
    }
}
