// Stand-in for Unity (UnityEngine.Component): a part of a GameObject.

namespace UnityEngine
{
    public class Component : Object
    {
        private GameObject _gameObject;
        internal bool _awoken;

        public GameObject gameObject
        {
            get { return _gameObject; }
        }

        public Transform transform
        {
            get { return !ReferenceEquals(_gameObject, null) ? _gameObject.transform : null; }
        }

        // A component carries the name of its GameObject.
        public override string name
        {
            get { return !ReferenceEquals(_gameObject, null) ? _gameObject.name : base.name; }
            set { if (!ReferenceEquals(_gameObject, null)) _gameObject.name = value; else base.name = value; }
        }

        internal void Bind(GameObject go)
        {
            _gameObject = go;
        }

        internal void RunAwake()
        {
            if (_awoken) return;
            _awoken = true;
            CallMessage(this, "Awake");
        }

        // Called on a copy made by Object.Instantiate, after the copy is bound to its new GameObject
        // and before its Awake runs. A component that must not share state with the original
        // (for example an id it owns) resets it here.
        protected internal virtual void OnInstantiated(Component original)
        {
        }

        public T GetComponent<T>()
        {
            return !ReferenceEquals(_gameObject, null) ? _gameObject.GetComponent<T>() : default(T);
        }
    }
}
