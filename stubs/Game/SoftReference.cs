// Stand-in for the game: a reference to an asset that is loaded on demand. Asset is
// there only between Load and the matching Release. A GameObject asset is kept as an inactive
// object without ZDOs (it is a prefab, not a world object).
using UnityEngine;

public class SoftReference<T> where T : Object
{
    private readonly T m_asset;
    private int m_loads;

    public SoftReference(T asset)
    {
        m_asset = asset;
        GameObject go = asset as GameObject;
        if (go != null) ZNetScene.MakeAsset(go);
    }

    public T Asset
    {
        get { return m_loads > 0 ? m_asset : null; }
    }

    public void Load()
    {
        m_loads++;
    }

    public void Release()
    {
        if (m_loads > 0) m_loads--;
    }
}
