// Stand-in for Unity (UnityEngine.Time): the engine clock. Nothing advances it here except the host,
// which sets these values as it runs its frames.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; set; }

        public static float unscaledTime { get; set; }

        public static int frameCount { get; set; }
    }
}
