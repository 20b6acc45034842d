// Stand-in for BepInEx (the plugin loader): the base class of a plugin. The loader puts the plugin on
// a GameObject (AddComponent runs its Awake); it brings a config file and a log named after the plugin.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile _config;
        private ManualLogSource _logger;

        // <Paths.ConfigPath>/<plugin GUID>.cfg, created on first use.
        public ConfigFile Config
        {
            get
            {
                if (_config == null)
                    _config = new ConfigFile(Path.Combine(Paths.ConfigPath, PluginInfo().GUID + ".cfg"));
                return _config;
            }
        }

        protected ManualLogSource Logger
        {
            get
            {
                if (_logger == null) _logger = new ManualLogSource(PluginInfo().Name);
                return _logger;
            }
        }

        private BepInPlugin PluginInfo()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (info == null) throw new InvalidOperationException(GetType().Name + " has no [BepInPlugin] attribute.");
            return info;
        }
    }
}
