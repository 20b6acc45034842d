// Stand-in for Unity (UnityEngine.Object): the base of every engine object. No engine runs here;
// the host creates objects, and Destroy / Instantiate do their work at once.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        private string _name;
        internal bool _destroyed;

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a._destroyed;
            bool bNull = ReferenceEquals(b, null) || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            if (other == null) return this == null;
            Object o = other as Object;
            return !ReferenceEquals(o, null) && this == o;
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }

        // A number unique to this object for the life of the process (a copy gets its own).
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Object, object> s_instanceIds =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Object, object>();
        private static int s_nextInstanceId;

        public int GetInstanceID()
        {
            return (int)s_instanceIds.GetValue(this, o => System.Threading.Interlocked.Increment(ref s_nextInstanceId));
        }

        // Marks the object destroyed at once (a GameObject takes its components and children along);
        // OnDestroy runs on each component that has one.
        public static void Destroy(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj._destroyed) return;
            GameObject go = obj as GameObject;
            if (go != null)
            {
                go.DestroyTree();
                return;
            }
            Component c = obj as Component;
            if (c != null)
            {
                if (c is Transform) return;   // a GameObject always keeps its Transform
                c._destroyed = true;
                if (!ReferenceEquals(c.gameObject, null)) c.gameObject.RemoveComponent(c);
                CallMessage(c, "OnDestroy");
                return;
            }
            obj._destroyed = true;
            CallMessage(obj, "OnDestroy");
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)CloneObject(original, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)CloneObject(original, new Pose(position, rotation));
        }

        private sealed class Pose
        {
            public readonly Vector3 Position;
            public readonly Quaternion Rotation;
            public Pose(Vector3 p, Quaternion r) { Position = p; Rotation = r; }
        }

        private static Object CloneObject(Object original, Pose pose)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject go = original as GameObject;
            Component comp = original as Component;
            if (go == null && comp == null)
            {
                // Plain assets (ScriptableObject and the like): a shallow copy.
                Object copy = (Object)original.MemberwiseClone();
                copy._destroyed = false;
                CallMessage(copy, "Awake");
                return copy;
            }
            GameObject srcRoot = go ?? comp.gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceComparer.Instance);
            List<KeyValuePair<Component, Component>> made = new List<KeyValuePair<Component, Component>>();
            GameObject root = CloneTree(srcRoot, map, made);
            if (pose != null)
            {
                root.transform.position = pose.Position;
                root.transform.rotation = pose.Rotation;
            }
            // References from a copied component to objects inside the copied hierarchy point to
            // their copies.
            foreach (KeyValuePair<Component, Component> kv in made) RemapFields(kv.Value, map);
            foreach (KeyValuePair<Component, Component> kv in made) kv.Value.OnInstantiated(kv.Key);
            foreach (KeyValuePair<Component, Component> kv in made)
            {
                Component c = kv.Value;
                if (!c._destroyed && c.gameObject.activeInHierarchy) c.RunAwake();
            }
            if (go != null) return root;
            Object result;
            return map.TryGetValue(comp, out result) ? result : null;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> made)
        {
            GameObject copy = new GameObject(src.name);
            copy.SetActiveRaw(src.activeSelf);
            map[src] = copy;
            map[src.transform] = copy.transform;
            copy.transform.localPosition = src.transform.localPosition;
            copy.transform.localRotation = src.transform.localRotation;
            foreach (Component c in src.ComponentList)
            {
                if (c is Transform || c._destroyed) continue;
                Component cc = (Component)c.MemberwiseClone();
                cc._destroyed = false;
                cc._awoken = false;
                cc.Bind(copy);
                copy.AddExisting(cc);
                map[c] = cc;
                made.Add(new KeyValuePair<Component, Component>(c, cc));
            }
            for (int i = 0; i < src.transform.childCount; i++)
            {
                GameObject child = CloneTree(src.transform.GetChild(i).gameObject, map, made);
                child.transform.SetParentLocal(copy.transform);
            }
            return copy;
        }

        private static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                    object v = f.GetValue(c);
                    Object mapped;
                    if (v != null && map.TryGetValue((Object)v, out mapped) && f.FieldType.IsInstanceOfType(mapped))
                        f.SetValue(c, mapped);
                }
            }
        }

        // Runs the engine message `method` (no parameters, any visibility) the way the engine does:
        // the most derived declaration is the one called. Exceptions reach the caller unwrapped.
        internal static bool CallMessage(object target, string method)
        {
            for (Type t = target.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(target, null); }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                return true;
            }
            return false;
        }

        private sealed class ReferenceComparer : IEqualityComparer<Object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(Object a, Object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(Object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }
    }
}
