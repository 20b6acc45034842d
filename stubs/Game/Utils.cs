// Stand-in for the game: Utils, small helpers.
using UnityEngine;

public static class Utils
{
    // The prefab name of an object: its name without a copy suffix such as "(Clone)" or " (1)".
    public static string GetPrefabName(GameObject gameObject)
    {
        return gameObject != null ? GetPrefabName(gameObject.name) : "";
    }

    public static string GetPrefabName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        int cut = name.IndexOf('(');
        if (cut >= 0) name = name.Substring(0, cut);
        return name.TrimEnd();
    }
}
