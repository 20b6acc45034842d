// Stand-in for Unity (UnityEngine.ScriptableObject): a data asset that lives outside any GameObject.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T so = (T)Activator.CreateInstance(typeof(T), true);
            CallMessage(so, "Awake");
            return so;
        }
    }
}
