// Stand-in for Unity (UnityEngine.GameObject): a named holder of components, always with a Transform.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private readonly Transform _transform;
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            _transform.Bind(this);
            _components.Add(_transform);
        }

        public Transform transform
        {
            get { return _transform; }
        }

        internal List<Component> ComponentList
        {
            get { return _components; }
        }

        public bool activeSelf
        {
            get { return _active; }
        }

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = _transform; !ReferenceEquals(t, null); t = t.parent)
                    if (!t.gameObject._active) return false;
                return true;
            }
        }

        // Activating an object wakes (Awake) the components in its hierarchy that have not woken yet.
        public void SetActive(bool value)
        {
            _active = value;
            if (value && activeInHierarchy) AwakeTree();
        }

        internal void SetActiveRaw(bool value)
        {
            _active = value;
        }

        private void AwakeTree()
        {
            foreach (Component c in _components.ToArray())
                if (!c._awoken && !c._destroyed) c.RunAwake();
            for (int i = 0; i < _transform.childCount; i++)
            {
                GameObject child = _transform.GetChild(i).gameObject;
                if (child._active) child.AwakeTree();
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type == typeof(Transform))
                throw new ArgumentException("Cannot add a component of type " + type.Name);
            Component c = (Component)Activator.CreateInstance(type, true);
            c.Bind(this);
            _components.Add(c);
            if (activeInHierarchy) c.RunAwake();
            return c;
        }

        internal void AddExisting(Component c)
        {
            _components.Add(c);
        }

        internal void RemoveComponent(Component c)
        {
            _components.Remove(c);
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
                if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> all = new List<T>();
            Collect(all, includeInactive);
            return all.ToArray();
        }

        private void Collect<T>(List<T> into, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in _components)
            {
                if (c._destroyed || !(c is T)) continue;
                into.Add((T)(object)c);
            }
            for (int i = 0; i < _transform.childCount; i++)
                _transform.GetChild(i).gameObject.Collect(into, includeInactive);
        }

        // Destroys the object, its components and its children, and takes it out of its parent.
        internal void DestroyTree()
        {
            if (_destroyed) return;
            if (!ReferenceEquals(_transform.parent, null)) _transform.DetachFromParent();
            DestroyMarked();
        }

        private void DestroyMarked()
        {
            _destroyed = true;
            for (int i = 0; i < _transform.childCount; i++) _transform.GetChild(i).gameObject.DestroyMarked();
            foreach (Component c in _components.ToArray())
            {
                if (c._destroyed) continue;
                c._destroyed = true;
                CallMessage(c, "OnDestroy");
            }
        }
    }
}
