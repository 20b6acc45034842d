using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using AdminPanelCompanion;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdminPanelCompanion.Tests
{
    // The host around the plugin, as the example runs it: a dedicated server on a fresh world and
    // config folder, the plugin created as the loader does, ZNet woken, peers and frames.
    internal static class TestWorld
    {
        internal const long AdminUid = 1001L;
        internal const string AdminId = "Steam_76561198000000001";
        internal static CompanionPlugin Plugin;
        internal static readonly List<string> Log = new List<string>();
        private static int _worlds;

        static TestWorld()
        {
            BepInEx.Logging.Logger.LineLogged += (level, text) => { lock (Log) Log.Add(text); };
        }

        // A dedicated server (or a listen host / client) on a new world, with a "Player" prefab and
        // one admin peer; prefabs are added by `prefabs` before the plugin starts.
        internal static ZNetPeer Start(Action prefabs = null, bool dedicated = true, bool server = true, long uid = 1L)
        {
            string dir = Path.Combine(Path.GetTempPath(), "apc-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Paths.ConfigPath = dir;
            lock (Log) Log.Clear();
            GameHost.CreateWorld("world" + (++_worlds), server, dedicated, uid);
            Prefab("Player", typeof(Player));
            if (prefabs != null) prefabs();
            Plugin = new GameObject("BepInEx").AddComponent<CompanionPlugin>();
            GameHost.AddUpdater(Plugin);
            GameHost.WakeNet();
            if (!server) return null;
            ZNet.instance.m_adminList.Add(AdminId);
            return GameHost.AddPeer(AdminUid, AdminId, "Admin", new Vector3(10f, 0f, 10f), 5001L);
        }

        // A network prefab: ZNetView first, then the given components.
        internal static GameObject Prefab(string name, params Type[] components)
        {
            GameObject go = ZNetScene.instance.CreatePrefab(name);
            go.AddComponent<ZNetView>();
            foreach (Type t in components) go.AddComponent(t);
            return go;
        }

        // A live copy of a registered prefab at pos; its ZDO.
        internal static ZDO Spawn(string name, Vector3 pos)
        {
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(name), pos, Quaternion.identity);
            return go.GetComponent<ZNetView>().GetZDO();
        }

        // The parameters of the last routed RPC `method` sent to that peer, null when none.
        internal static ZPackage Last(ZNetPeer peer, string method)
        {
            for (int i = peer.m_outbox.Count - 1; i >= 0; i--)
                if (peer.m_outbox[i].Method == method) return peer.m_outbox[i].GetParameters();
            return null;
        }

        // The first package parameter of the last `method` reply to that peer, null when none.
        internal static ZPackage Reply(ZNetPeer peer, string method)
        {
            for (int i = peer.m_outbox.Count - 1; i >= 0; i--)
                if (peer.m_outbox[i].Method == method) return peer.m_outbox[i].GetPackageParameter();
            return null;
        }

        // Every text shown to that peer.
        internal static List<string> Shown(ZNetPeer peer)
        {
            List<string> texts = new List<string>();
            foreach (ZNetPeer.RoutedMessage m in peer.m_outbox)
            {
                MessageHud.MessageType type;
                string text;
                if (m.TryGetShownMessage(out type, out text)) texts.Add(text);
            }
            return texts;
        }

        // A listener on this machine that the plugin's webhook setting points at.
        internal static HttpListener Webhook()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/hook/";
            free.Stop();
            HttpListener hook = new HttpListener();
            hook.Prefixes.Add(url);
            hook.Start();
            Plugin.Config.Bind("Discord", "WebhookUrl", "", "").Value = url;
            return hook;
        }

        // The body of the next post the webhook listener receives.
        internal static string NextPost(HttpListener hook)
        {
            System.Threading.Tasks.Task<HttpListenerContext> got = hook.GetContextAsync();
            Assert.True(got.Wait(10000));
            Assert.Equal("POST", got.Result.Request.HttpMethod);
            string body = new StreamReader(got.Result.Request.InputStream).ReadToEnd();
            got.Result.Response.Close();
            return body;
        }

        // Requests from that peer, then frames until the plugin has answered.
        internal static void Send(ZNetPeer from, string method, params object[] args)
        {
            GameHost.Deliver(from.m_uid, method, args);
            GameHost.Run(15f);
        }
    }
}
