// Stand-in for BepInEx (the plugin loader): a named log. Every line goes to Logger.LineLogged.
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; private set; }

        public void LogInfo(object data)
        {
            Logger.Write("Info", SourceName, data);
        }
    }
}
