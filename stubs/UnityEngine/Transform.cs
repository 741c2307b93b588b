// Stand-in for the game engine (UnityEngine): the transform hierarchy and its math through the
// whole parent chain.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform parentValue;
        /// <summary>
        /// Children can be reached only through this internal list here; Unity's childCount and
        /// GetChild are absent.
        /// </summary>
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform()
        {
        }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => parentValue;

        public Vector3 position
        {
            get => parentValue ? parentValue.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentValue ? parentValue.InverseTransformPoint(value) : value;
        }

        /// <summary>
        /// Rotation is read-only here; in Unity, rotation, eulerAngles and up can also be set.
        /// </summary>
        public Quaternion rotation => parentValue ? parentValue.rotation * localRotation : localRotation;
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => parentValue ? Vector3.Scale(parentValue.lossyScale, localScale) : localScale;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentValue ? parentValue.TransformPoint(inParent) : inParent;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parentValue ? parentValue.InverseTransformPoint(point) : point;
            Vector3 unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(Divide(unrotated.x, localScale.x), Divide(unrotated.y, localScale.y), Divide(unrotated.z, localScale.z));
        }

        private static float Divide(float value, float scale) => scale != 0f ? value / scale : 0f;

        /// <summary>
        /// Only the two-argument SetParent exists here; Unity also has SetParent(Transform), which
        /// keeps the world position.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            Attach(parent);
            if (worldPositionStays)
            {
                localPosition = parent ? parent.InverseTransformPoint(worldPosition) : worldPosition;
                localRotation = parent ? Quaternion.Inverse(parent.rotation) * worldRotation : worldRotation;
                Vector3 parentScale = parent ? parent.lossyScale : Vector3.one;
                localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }
            Lifecycle.RefreshActivation(gameObject);
        }

        internal void Attach(Transform parent)
        {
            parentValue?.children.Remove(this);
            parentValue = parent;
            parent?.children.Add(this);
        }

        /// <summary>
        /// Finds a child by name, or by a "child/grandchild" path.
        /// </summary>
        public Transform Find(string name)
        {
            Transform current = this;
            foreach (string part in name.Split('/'))
            {
                current = current.children.Find(child => child.name == part);
                if (!current)
                    return null;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform current = this; current; current = current.parentValue)
            {
                if (current == parent)
                    return true;
            }
            return false;
        }
    }
}
