// Stand-in for Unity (UnityEngine.Transform): position and rotation of a GameObject in a hierarchy
// (no scale). Local values are kept; world values are worked out through the parents.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a local position and rotation for each transform and gets world values by composing
    /// them up the parent chain. This stub has no scale, so a parent's scale never enters these
    /// results, unlike Unity, where a scaled parent also scales its children's world positions.
    /// </summary>
    public sealed class Transform : Component
    {
        private Vector3 _localPosition = Vector3.zero;
        private Quaternion _localRotation = Quaternion.identity;
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();

        internal Transform()
        {
        }

        public Vector3 localPosition
        {
            get { return _localPosition; }
            set { _localPosition = value; }
        }

        public Quaternion localRotation
        {
            get { return _localRotation; }
            set { _localRotation = value; }
        }

        public Vector3 position
        {
            get { return ReferenceEquals(_parent, null) ? _localPosition : _parent.position + _parent.rotation * _localPosition; }
            set { _localPosition = ReferenceEquals(_parent, null) ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position); }
        }

        public Quaternion rotation
        {
            get { return ReferenceEquals(_parent, null) ? _localRotation : _parent.rotation * _localRotation; }
            set { _localRotation = ReferenceEquals(_parent, null) ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Transform parent
        {
            get { return _parent; }
            set { SetParent(value); }
        }

        public int childCount
        {
            get { return _children.Count; }
        }

        public Transform GetChild(int index)
        {
            return _children[index];
        }

        // Re-parents this transform; its world position and rotation stay as they are.
        public void SetParent(Transform newParent)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            SetParentLocal(newParent);
            position = p;
            rotation = r;
        }

        // Re-parents keeping the local values (used when a hierarchy is copied).
        internal void SetParentLocal(Transform newParent)
        {
            for (Transform t = newParent; !ReferenceEquals(t, null); t = t._parent)
                if (ReferenceEquals(t, this)) throw new System.InvalidOperationException("A transform cannot be its own ancestor.");
            if (!ReferenceEquals(_parent, null)) _parent._children.Remove(this);
            _parent = newParent;
            if (!ReferenceEquals(newParent, null)) newParent._children.Add(this);
        }

        internal void DetachFromParent()
        {
            SetParent(null);
        }
    }
}
