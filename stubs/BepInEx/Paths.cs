// Stand-in for BepInEx (the plugin loader): where the loader keeps its folders. The host sets them.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string _configPath;

        // The folder holding plugin config files; set by the host (default: ./BepInEx/config).
        public static string ConfigPath
        {
            get { return _configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); }
            set { _configPath = value; }
        }
    }
}
