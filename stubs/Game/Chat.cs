// Stand-in for the game: Chat. A chat line travels as the routed RPC "ChatMessage"
// (position, type, sender's name, text) to everybody; each process that has a Chat handles it in
// RPC_ChatMessage and keeps it in its history.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Chat : MonoBehaviour
{
    public enum Type
    {
        Whisper = 0,
        Normal = 1,
        Shout = 2,
        Ping = 3
    }

    public const string ChatMessageRpc = "ChatMessage";

    public static Chat instance;

    public class Line
    {
        public long m_sender;
        public Vector3 m_position;
        public Type m_type;
        public string m_name;
        public string m_text;
    }

    // Every chat line this process received, oldest first.
    public readonly List<Line> m_history = new List<Line>();

    private void Awake()
    {
        instance = this;
        if (ZRoutedRpc.instance != null) RegisterRpcs(ZRoutedRpc.instance);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    internal void RegisterRpcs(ZRoutedRpc rpc)
    {
        rpc.Register<Vector3, int, string, string>(ChatMessageRpc, RPC_ChatMessage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_ChatMessage(long sender, Vector3 position, int type, string name, string text)
    {
        m_history.Add(new Line { m_sender = sender, m_position = position, m_type = (Type)type, m_name = name, m_text = text });
    }
}
