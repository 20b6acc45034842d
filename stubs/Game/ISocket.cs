// Stand-in for the game: ISocket, a peer's connection: its host name (the platform id,
// e.g. "Steam_76561198000000000") and its connection quality. HostSocket is the connection the
// host gives each peer it adds.
public interface ISocket
{
    string GetHostName();

    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
}

public class HostSocket : ISocket
{
    private readonly string m_hostName;
    // Round trip in milliseconds, as the host sets it.
    public int m_ping = 50;

    public HostSocket(string hostName)
    {
        m_hostName = hostName;
    }

    public string GetHostName()
    {
        return m_hostName;
    }

    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = 1f;
        remoteQuality = 1f;
        ping = m_ping;
        outByteSec = 0f;
        inByteSec = 0f;
    }
}
