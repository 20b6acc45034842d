// Stand-in for BepInEx (the plugin loader): the loader's log sink. The host subscribes to LineLogged
// to print or collect the lines; with no subscriber they go to standard error.
using System;

namespace BepInEx.Logging
{
    public static class Logger
    {
        // (level, text): level is Info; text is "[source] message".
        public static event Action<string, string> LineLogged;

        internal static void Write(string level, string source, object data)
        {
            string text = "[" + source + "] " + (data != null ? data.ToString() : "");
            Action<string, string> handler = LineLogged;
            if (handler != null) handler(level, text);
            else Console.Error.WriteLine(level + " " + text);
        }
    }
}
