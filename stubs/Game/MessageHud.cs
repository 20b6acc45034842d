// Stand-in for the game: MessageHud, the on-screen messages of the local player. Another
// process shows a message here with the routed RPC "ShowMessage" (int type, string text).
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public const string ShowMessageRpc = "ShowMessage";

    public static MessageHud instance;

    public class Shown
    {
        public MessageType m_type;
        public string m_text;
    }

    // Every message shown here, oldest first.
    public readonly List<Shown> m_shown = new List<Shown>();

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
        rpc.Register<int, string>(ShowMessageRpc, RPC_ShowMessage);
    }

    public void ShowMessage(MessageType type, string text)
    {
        m_shown.Add(new Shown { m_type = type, m_text = text ?? "" });
    }

    private void RPC_ShowMessage(long sender, int type, string text)
    {
        ShowMessage((MessageType)type, text);
    }
}
