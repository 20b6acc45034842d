using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AdminPanelCompanion
{
    // The loader's plugin class. The loader creates it and calls Awake; the engine then calls
    // Update every frame. It holds the permission model (admins, roles granted per action), the
    // audit log and the reply helpers every feature uses, and registers the companion's own
    // handlers (handshake, item give, status effect) on ZNet.Awake.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class CompanionPlugin : BaseUnityPlugin
    {
        internal const string PluginGuid = "AdminPanelCompanion";
        internal const string PluginName = "Admin Panel Companion";
        internal const string PluginVersion = "1.0.0";
        private const string RolesTable = "roles";
        private const string AuditLog = "audit";

        internal static CompanionPlugin Instance { get; private set; }

        // action -> roles that may use it
        private static readonly Dictionary<string, HashSet<string>> Grants = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // rpcs whose refused calls go to the audit log
        private static readonly HashSet<string> Audited = new HashSet<string>(StringComparer.Ordinal);
        private static bool _patched;

        private void Awake()
        {
            Instance = this;
            Wave34Core.Init(Config);
            Wave9.Init();
            // The patches are applied once per process, so a second plugin instance does not
            // register the hooks twice.
            if (_patched) return;
            _patched = true;
            Wave9.ApplyPatch("CompanionRpcRegistration", typeof(CompanionRpcRegistration), "companion handshake, item and effect handlers unavailable");
            Wave9.ApplyPatch("Wave1ChatWatch", typeof(Wave1Chat.ChatWatch), "chat triggers do not fire");
            Wave9.ApplyPatch("Wave5AreaProtection", typeof(Wave5Area.Protection), "no-build / no-damage zones are not enforced");
        }

        private void Update()
        {
            Wave9.Tick();
            Wave34Core.Tick();
            Wave5Area.Tick();
        }

        internal static void FeatureLog(string msg)
        {
            if (Instance != null) Instance.Logger.LogInfo(msg);
        }

        // ---- permissions ----

        internal static void GrantRole(string action, string role)
        {
            if (string.IsNullOrEmpty(action) || string.IsNullOrEmpty(role)) return;
            HashSet<string> roles;
            if (!Grants.TryGetValue(action, out roles)) Grants[action] = roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            roles.Add(role);
        }

        // A null role leaves the rpc to admins only.
        internal static void RegisterAuditedRpc(string rpc, string role)
        {
            if (role != null) GrantRole(rpc, role);
            Audited.Add(rpc);
        }

        internal static bool SenderCanFeature(long sender, string action)
        {
            string id = SenderPlatformId(sender);
            if (FeatureIsAdminId(id)) return true;
            HashSet<string> granted;
            if (action != null && Grants.TryGetValue(action, out granted))
            {
                foreach (string role in RolesOf(id))
                    if (granted.Contains(role)) return true;
            }
            if (action != null && Audited.Contains(action)) SrvAudit(sender, "Refused", action);
            return false;
        }

        // The player's roles from table "roles" (platform id -> comma separated roles), looked up
        // by the full id, then by the bare id.
        private static List<string> RolesOf(string id)
        {
            List<string> roles = new List<string>();
            if (string.IsNullOrEmpty(id) || id == "?") return roles;
            Dictionary<string, string> t = FeatureStore.Table(RolesTable);
            string raw;
            if (!t.TryGetValue(id, out raw) && !t.TryGetValue(FeatureBareId(id), out raw)) return roles;
            foreach (string r in (raw ?? "").Split(','))
            {
                string role = r.Trim();
                if (role.Length > 0) roles.Add(role);
            }
            return roles;
        }

        internal static bool FeatureIsAdminId(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            if (id == "HOST") return true;
            if (id == "?" || ZNet.instance == null) return false;
            return ZNet.instance.m_adminList.Contains(id) || ZNet.instance.m_adminList.Contains(FeatureBareId(id));
        }

        // "Steam_123" -> "123"; an id without a platform prefix is returned as given.
        internal static string FeatureBareId(string id)
        {
            if (string.IsNullOrEmpty(id)) return id;
            int u = id.IndexOf('_');
            return u > 0 && u < id.Length - 1 ? id.Substring(u + 1) : id;
        }

        // ---- senders ----

        internal static string SenderPlatformId(long sender)
        {
            if (Wave9.IsHostUid(sender)) return "HOST";
            ZNetPeer peer = Wave9.PeerByUid(sender);
            return peer != null ? Wave9.PeerId(peer) : "?";
        }

        internal static string SenderDisplayName(long sender)
        {
            if (Wave9.IsHostUid(sender)) return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "host";
            ZNetPeer peer = Wave9.PeerByUid(sender);
            return peer != null ? (peer.m_playerName ?? "?") : "?";
        }

        internal static void ReplyTo(long sender, string name, ZPackage pkg)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, name, pkg);
        }

        internal static void NotifySender(long sender, string text)
        {
            Wave8Toolkit.SendTopLeft(sender, text);
        }

        // One line in log "audit": time, sender id, name, action, detail. Sender 0 is the server
        // itself.
        internal static void SrvAudit(long sender, string action, string detail)
        {
            string id = sender == 0L ? "server" : SenderPlatformId(sender);
            string name = sender == 0L ? "server" : SenderDisplayName(sender);
            string line = Wave9.Pack(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                id, name, action, detail);
            try { FeatureStore.Append(AuditLog, line); }
            catch (Exception e) { FeatureLog("Audit log write failed: " + e.Message); }
            FeatureLog("Audit: " + line);
        }

        internal static void FeatureUnban(long by, string id)
        {
            if (ZNet.instance != null && !string.IsNullOrEmpty(id))
            {
                ZNet.instance.Unban(id);
                ZNet.instance.Unban(FeatureBareId(id));
            }
            SrvAudit(by, "Unban", id);
        }

        // ---- the companion's own handlers ----

        // Client side: the server gives the local player items. Each new stack is offered to the
        // provenance stamps the server sent ahead of the grant.
        private static void OnGiveItem(long sender, string prefab, int amount, int quality, string crafter)
        {
            if (!Wave9.FromServer(sender)) return;
            Player p = Player.m_localPlayer;
            if (p == null || ObjectDB.instance == null || string.IsNullOrEmpty(prefab) || amount <= 0) return;
            try
            {
                GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null) return;
                int max = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                Inventory inv = p.GetInventory();
                // Units the game stacks onto stacks the player already had are not new stacks,
                // so only stacks that were not there before are offered to the stamps.
                HashSet<ItemDrop.ItemData> known = new HashSet<ItemDrop.ItemData>(inv.GetAllItems(), ReferenceEqualityComparer.Instance);
                int left = amount;
                while (left > 0)
                {
                    int n = Math.Min(left, max);
                    if (inv.AddItem(prefab, n, Math.Max(1, quality), 0, 0L, crafter ?? "") == null) break; // inventory full
                    foreach (ItemDrop.ItemData it in inv.GetAllItems())
                        if (known.Add(it)) Wave9Prov.ApplyPending(it);
                    left -= n;
                }
                if (left > 0) p.Message(MessageHud.MessageType.Center, "Inventory full: " + left + " " + prefab + " not received.");
            }
            catch (Exception e) { FeatureLog("Give item failed: " + e.Message); }
        }

        // Client side: the server adds a status effect to the local player.
        private static void OnApplySE(long sender, int hash)
        {
            if (!Wave9.FromServer(sender)) return;
            Player p = Player.m_localPlayer;
            if (p == null || hash == 0) return;
            try
            {
                bool had;
                Wave9Undo.NoteEffectApplying(p.GetSEMan(), hash, out had);
                p.GetSEMan().AddStatusEffect(hash, true);
                Wave9Undo.NoteEffectApplied(hash, had);
            }
            catch (Exception e) { FeatureLog("Status effect could not be applied: " + e.Message); }
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        internal static class CompanionRpcRegistration
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                if (rpc == null) return;
                Wave34Core.ResetSession();
                rpc.Register("AP_SrvHello", new Action<long>(Wave34Core.OnHello));
                rpc.Register<string, int, int, string>("AP_GiveItem", new Action<long, string, int, int, string>(OnGiveItem));
                rpc.Register<int>("AP_ApplySE", new Action<long, int>(OnApplySE));
            }
        }
    }
}
