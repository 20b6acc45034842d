// The host around the plugin, on the game's stand-ins: a dedicated server with a small world and two
// connected players; requests read from standard input are delivered as routed RPCs from a player.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using AdminPanelCompanion;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Invariant culture for every number read from a request, so f:1.5 means one and a half
    /// whatever the machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static int Main(string[] args)
    {
        // The config folder is the first argument, or example-data under the working directory,
        // made absolute and created if missing.
        string dir = Path.GetFullPath(args.Length > 0 ? args[0] : "example-data");
        Directory.CreateDirectory(dir);
        // Set before the plugin component is added below, so the folder is in place from the
        // plugin's start.
        BepInEx.Paths.ConfigPath = dir;
        // Every line the logger emits is echoed, indented, between a request and its results.
        BepInEx.Logging.Logger.LineLogged += (level, text) => Console.WriteLine("  log " + text);
        Console.WriteLine("Config folder: " + dir);

        GameHost.CreateWorld("example");
        Prefabs();
        // The plugin sits on a GameObject named BepInEx and is registered for updates before the
        // network wakes and the peers join.
        CompanionPlugin plugin = new GameObject("BepInEx").AddComponent<CompanionPlugin>();
        GameHost.AddUpdater(plugin);
        GameHost.WakeNet();
        // Only Alice's platform id goes on the admin list, so admin and non-admin requests can be
        // compared.
        ZNet.instance.m_adminList.Add("Steam_76561198000000001");
        // Each peer gets a uid, platform id, name, position and a second id; 5002 is also the
        // creator that Spawn records on Bob's pieces.
        List<ZNetPeer> peers = new List<ZNetPeer>
        {
            GameHost.AddPeer(1001L, "Steam_76561198000000001", "Alice", new Vector3(12f, 0f, 8f), 5001L),
            GameHost.AddPeer(1002L, "Steam_76561198000000002", "Bob", new Vector3(40f, 0f, 30f), 5002L),
        };
        World();
        Console.WriteLine("World 'example': " + ZDOMan.instance.m_objectsByID.Count + " objects; peers 1001 Alice (admin), 1002 Bob");
        // One second of game time passes before the first request is read.
        GameHost.Run(1f);

        string line;
        // Each line is one request: sender uid, RPC name, then typed arguments; for example, 1001
        // AP_SrvHello delivers a hello from Alice with no arguments.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            Console.WriteLine("> " + line);
            // A parse error or an exception during delivery prints a bad-request line and skips
            // the rest, so neither time nor outboxes advance for that line.
            try
            {
                List<string> tokens = Tokens(line);
                if (tokens.Count < 2) throw new FormatException("expected <sender uid> <rpc> [args]");
                long sender = long.Parse(tokens[0], Inv);
                // Arguments start after the sender and the RPC name.
                int at = 2;
                List<object> values = Args(tokens, ref at, false);
                GameHost.Deliver(sender, tokens[1], values.ToArray());
            }
            catch (Exception e) { Console.WriteLine("  bad request: " + e.Message); continue; }
            // Fifteen seconds pass after each request, more than the 10 s hello wait in
            // Wave34Core.HasMod, so by the second request a peer that never sent a hello counts as
            // not running the companion.
            GameHost.Run(15f);
            foreach (ZNetPeer p in peers)
            {
                // Everything routed to a peer during this request and its 15 s is printed, shown
                // HUD messages as type and text and the rest as method and size, then cleared so
                // nothing prints twice.
                foreach (ZNetPeer.RoutedMessage m in p.m_outbox)
                {
                    MessageHud.MessageType type;
                    string text;
                    if (m.TryGetShownMessage(out type, out text)) Console.WriteLine("  to " + p.m_playerName + ": " + type + " \"" + text + "\"");
                    else Console.WriteLine("  to " + p.m_playerName + ": " + m.Method + " (" + m.Size + " bytes)");
                }
                p.m_outbox.Clear();
            }
        }
        GameHost.Shutdown();
        return 0;
    }

    /// <summary>
    /// Registers a named prefab carrying a ZNetView, which Spawn reads the ZDO from, plus the given
    /// components.
    /// </summary>
    private static GameObject Prefab(string name, params Type[] components)
    {
        GameObject go = ZNetScene.instance.CreatePrefab(name);
        go.AddComponent<ZNetView>();
        foreach (Type t in components) go.AddComponent(t);
        return go;
    }

    private static void Prefabs()
    {
        Prefab("Player", typeof(Player));
        Prefab("wood_wall", typeof(Piece), typeof(WearNTear));
        Prefab("piece_chest_wood", typeof(Piece), typeof(Container));
        Prefab("portal_wood", typeof(Piece), typeof(TeleportWorld));
        Prefab("guard_stone", typeof(Piece), typeof(PrivateArea));
        Prefab("Cart", typeof(Vagon));
        Prefab("Wolf", typeof(Character), typeof(Tameable));
        // ObjectDB has to exist before the item loop, which registers each item through
        // ObjectDB.instance.
        GameHost.Root.AddComponent<ObjectDB>();
        foreach (string item in new[] { "Wood", "Coins" })
        {
            ItemDrop drop = Prefab(item, typeof(ItemDrop)).GetComponent<ItemDrop>();
            // The names become $item_wood and $item_coins; with a stack size of 50, the chest's 40
            // Wood and 25 Coins each fit in one stack.
            drop.m_itemData.m_shared.m_name = "$item_" + item.ToLowerInvariant();
            drop.m_itemData.m_shared.m_maxStackSize = 50;
            ObjectDB.instance.AddItem(drop.gameObject);
        }
    }

    private static GameObject Spawn(string name, float x, float z, long owner = 1002L)
    {
        GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(name), new Vector3(x, 0f, z), Quaternion.identity);
        // Ownership defaults to uid 1002, Bob's peer.
        go.GetComponent<ZNetView>().GetZDO().SetOwner(owner);
        Piece piece = go.GetComponent<Piece>();
        if (piece != null) piece.SetCreator(5002L);        // built by Bob
        return go;
    }

    // Bob's hut: walls, a chest with items, a ward, a portal pair, a cart and his tame wolf.
    private static void World()
    {
        // Four walls along z = 28, at x = 36, 38, 40 and 42.
        for (int i = 0; i < 4; i++) Spawn("wood_wall", 36f + 2f * i, 28f);
        Inventory chest = Spawn("piece_chest_wood", 38f, 30f).GetComponent<Container>().GetInventory();
        chest.AddItem("Wood", 40, 1, 0, 0L, "");
        chest.AddItem("Coins", 25, 1, 0, 0L, "");
        PrivateArea ward = Spawn("guard_stone", 40f, 32f).GetComponent<PrivateArea>();
        ward.Setup("Bob");
        ward.SetEnabled(true);
        ZDO a = Spawn("portal_wood", 44f, 30f).GetComponent<ZNetView>().GetZDO();
        // The far portal, like the cart below, is owned by uid 1, which is neither connected peer.
        ZDO b = Spawn("portal_wood", 900f, -400f, 1L).GetComponent<ZNetView>().GetZDO();
        // Both portals share the tag home, and each is connected to the other, so the link holds
        // from either side.
        a.Set("tag", "home");
        b.Set("tag", "home");
        a.SetConnection(ZDOExtraData.ConnectionType.Portal, b.m_uid);
        b.SetConnection(ZDOExtraData.ConnectionType.Portal, a.m_uid);
        Spawn("Cart", 34f, 34f, 1L);
        GameObject wolf = Spawn("Wolf", 42f, 36f);
        // The wolf is tamed first, then named Fenrir.
        wolf.GetComponent<Tameable>().Tame();
        wolf.GetComponent<Tameable>().SetName("Fenrir");
    }

    // Words separated by blanks; "..." keeps blanks inside one word; [ and ] stand alone.
    private static List<string> Tokens(string line)
    {
        // A trace: 1002 X "a b" [i:1] gives the tokens 1002, X, a b, [, i:1 and ].
        List<string> tokens = new List<string>();
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        // quoted flips at each double quote; any marks that a word has begun, so a bare "" still
        // yields an empty token.
        bool quoted = false, any = false;
        foreach (char c in line)
        {
            // Quotes may sit inside a word: s:"a b" becomes the single token s:a b.
            if (c == '"') { quoted = !quoted; any = true; continue; }
            if (!quoted && (char.IsWhiteSpace(c) || c == '[' || c == ']'))
            {
                if (any) tokens.Add(sb.ToString());
                sb.Clear();
                any = false;
                // Outside quotes, brackets end the current word and become tokens of their own, so
                // [i:1] splits into [, i:1 and ].
                if (c == '[' || c == ']') tokens.Add(c.ToString());
                continue;
            }
            sb.Append(c);
            any = true;
        }
        // A quote left open at the end of the line is an error.
        if (quoted) throw new FormatException("unclosed quote");
        if (any) tokens.Add(sb.ToString());
        return tokens;
    }

    // Typed args up to the end (or the ']' closing a package): i: l: f: b: s: v:x,y,z z:user:id, [ ... ].
    private static List<object> Args(List<string> tokens, ref int at, bool inPackage)
    {
        List<object> values = new List<object>();
        // at is shared with nested calls, so when a package returns it already points just past
        // its ].
        while (at < tokens.Count)
        {
            string t = tokens[at++];
            if (t == "]")
            {
                // A ] at top level, with no package open, is an error.
                if (!inPackage) throw new FormatException("']' without '['");
                return values;
            }
            if (t == "[")
            {
                ZPackage pkg = new ZPackage();
                // The nested values become one ZPackage argument: s:x [ i:1 b:1 ] f:2.5 yields x,
                // a package holding 1 and true, and 2.5.
                RpcParams.Serialize(pkg, Args(tokens, ref at, true).ToArray());   // as the game writes RPC args
                values.Add(pkg);
                continue;
            }
            int colon = t.IndexOf(':');
            // The type is the text before the first colon and the value is everything after it, so
            // s:a:b is the string a:b.
            if (colon < 0) throw new FormatException("untyped argument '" + t + "'");
            string s = t.Substring(colon + 1);
            switch (t.Substring(0, colon))
            {
                case "i": values.Add(int.Parse(s, Inv)); break;
                case "l": values.Add(long.Parse(s, Inv)); break;
                case "f": values.Add(float.Parse(s, Inv)); break;
                // Only b:1 is true; b:true and b:0 both give false.
                case "b": values.Add(s == "1"); break;
                case "s": values.Add(s); break;
                case "v":
                    // v:x,y,z needs three parts; fewer throw an index error, which Main reports as
                    // a bad request.
                    string[] p = s.Split(',');
                    values.Add(new Vector3(float.Parse(p[0], Inv), float.Parse(p[1], Inv), float.Parse(p[2], Inv)));
                    break;
                case "z":
                    // z:user:id builds a ZDOID from a long user id and an unsigned id, for example
                    // z:1002:7.
                    string[] z = s.Split(':');
                    values.Add(new ZDOID(long.Parse(z[0], Inv), uint.Parse(z[1], Inv)));
                    break;
                default: throw new FormatException("unknown type in '" + t + "'");
            }
        }
        // Running out of tokens inside a package means a [ was never closed.
        if (inPackage) throw new FormatException("'[' without ']'");
        return values;
    }
}
