// Stand-in for the game: RandEventSystem, the world's random events (raids). An event
// started by name runs at a point for its duration of world time.
using System.Collections.Generic;
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    public List<RandomEvent> m_events = new List<RandomEvent>();
    private RandomEvent m_activeEvent;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Starts the event of that name (its own entry, enabled or not) at pos.
    public void SetRandomEventByName(string name, Vector3 pos)
    {
        foreach (RandomEvent ev in m_events)
        {
            if (ev == null || ev.m_name != name) continue;
            RandomEvent run = ev.Clone();
            run.m_pos = pos;
            run.m_startedAt = Time.time;
            m_activeEvent = run;
            return;
        }
    }

    // The running event, or null when none runs (or it has run its time).
    public RandomEvent GetActiveEvent()
    {
        if (m_activeEvent != null && m_activeEvent.m_duration > 0f && Time.time - m_activeEvent.m_startedAt >= m_activeEvent.m_duration)
            m_activeEvent = null;
        return m_activeEvent;
    }
}

public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public float m_duration = 60f;
    public Vector3 m_pos;
    internal float m_startedAt;

    public RandomEvent Clone()
    {
        return (RandomEvent)MemberwiseClone();
    }
}
