// Stand-in for Unity (UnityEngine.Debug): the engine's log, written to standard error.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogError(object message)
        {
            Console.Error.WriteLine("[Unity error] " + message);
        }
    }
}
