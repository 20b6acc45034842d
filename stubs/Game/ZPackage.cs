// Stand-in for the game: ZPackage, the game's byte package. Values are written one after
// another and read back in the same order; strings are length-prefixed UTF-8, arrays and nested
// packages are an int length and the bytes.
using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Reads and writes values on one memory stream, with a BinaryWriter and a BinaryReader sharing its
/// position, so a read starts wherever the last write, Load or SetPos left it. Load, Clear,
/// GetArray and SetPos flush the writer before they touch the stream.
/// </summary>
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    // A package given as base64 text (the form packages take inside strings).
    public ZPackage(string base64) : this()
    {
        if (!string.IsNullOrEmpty(base64)) Load(Convert.FromBase64String(base64));
    }

    public void Load(byte[] data)
    {
        Clear();
        if (data != null) m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public int GetPos()
    {
        return (int)m_stream.Position;
    }

    public void SetPos(int pos)
    {
        m_writer.Flush();
        m_stream.Position = pos;
    }

    // ---- writing ----

    public void Write(int data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(byte data) { m_writer.Write(data); }
    public void Write(short data) { m_writer.Write(data); }
    public void Write(ushort data) { m_writer.Write(data); }

    public void Write(string data)
    {
        m_writer.Write(data ?? "");
    }

    public void Write(byte[] array)
    {
        if (array == null) array = new byte[0];
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    // A nested package travels as its bytes.
    public void Write(ZPackage pkg)
    {
        Write(pkg != null ? pkg.GetArray() : new byte[0]);
    }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    // The count that precedes a list of entries.
    public void WriteNumItems(int count)
    {
        m_writer.Write(count);
    }

    // A rotation in little space: its euler angles in 1/90 degree steps, three shorts.
    public void WriteSmallRotation(Quaternion q)
    {
        Vector3 e = q.eulerAngles;
        m_writer.Write(SmallAngle(e.x));
        m_writer.Write(SmallAngle(e.y));
        m_writer.Write(SmallAngle(e.z));
    }

    private static short SmallAngle(float degrees)
    {
        float d = degrees % 360f;
        if (d < 0f) d += 360f;
        int v = (int)Math.Round(d * 90f);
        if (v >= 360 * 90) v -= 360 * 90;
        return (short)v;
    }

    // ---- reading ----

    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public byte ReadByte() { return m_reader.ReadByte(); }
    public short ReadShort() { return m_reader.ReadInt16(); }
    public ushort ReadUShort() { return m_reader.ReadUInt16(); }
    public string ReadString() { return m_reader.ReadString(); }

    public byte[] ReadByteArray()
    {
        int n = m_reader.ReadInt32();
        if (n < 0 || n > m_stream.Length - m_stream.Position) throw new EndOfStreamException("bad array length " + n);
        return m_reader.ReadBytes(n);
    }

    public ZPackage ReadPackage()
    {
        return new ZPackage(ReadByteArray());
    }

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public Quaternion ReadQuaternion()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        float w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }

    public Vector2i ReadVector2i()
    {
        int x = m_reader.ReadInt32();
        int y = m_reader.ReadInt32();
        return new Vector2i(x, y);
    }

    public Vector2s ReadVector2s()
    {
        short x = m_reader.ReadInt16();
        short y = m_reader.ReadInt16();
        return new Vector2s(x, y);
    }

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(user, id);
    }

    public int ReadNumItems()
    {
        return m_reader.ReadInt32();
    }

    // The euler angles written by WriteSmallRotation, in degrees.
    public Vector3 ReadSmallRotation()
    {
        float x = m_reader.ReadInt16() / 90f;
        float y = m_reader.ReadInt16() / 90f;
        float z = m_reader.ReadInt16() / 90f;
        return new Vector3(x, y, z);
    }
}
