// Stand-in for the game: EnvMan, the day cycle. The time of day follows the world clock
// (ZNet.GetTimeSeconds, else Time.time): a day lasts m_dayLengthSec seconds and starts at midnight.
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1800L;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // 0 at midnight, 0.5 at noon.
    public float GetDayFraction()
    {
        double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        double len = m_dayLengthSec > 0 ? m_dayLengthSec : 1800.0;
        double f = (t % len) / len;
        if (f < 0) f += 1.0;
        return (float)f;
    }
}
