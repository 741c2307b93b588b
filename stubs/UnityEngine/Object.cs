// Stand-in for the game engine (UnityEngine): the base Object with the engine's null rules,
// destruction, instantiation (a copy like the engine's serialisation) and scene queries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = string.Empty;
        internal bool destroyed;

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        public HideFlags hideFlags { get; set; }

        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value ?? string.Empty;

        /// <summary>
        /// A destroyed object counts as null.
        /// </summary>
        private static bool IsNull(Object value) => ReferenceEquals(value, null) || value.destroyed;

        public static implicit operator bool(Object value) => !IsNull(value);

        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = IsNull(left);
            bool rightNull = IsNull(right);
            return leftNull || rightNull ? leftNull && rightNull : ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right) => !(left == right);

        /// <summary>
        /// Equals keeps plain reference equality here, so a destroyed object does not Equal null,
        /// unlike Unity, whose Equals follows the same null rule as ==.
        /// </summary>
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Takes effect at the end of the current frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target)
                EngineLoop.pendingDestroy.Add(target);
        }

        public static void DestroyImmediate(Object target)
        {
            if (target)
                target.DestroyNow();
        }

        internal virtual void DestroyNow() => destroyed = true;

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject clone = Copy(original, null);
            clone.name = original.name + "(Clone)";
            clone.transform.localPosition = position;
            clone.transform.localRotation = rotation;
            Lifecycle.RefreshActivation(clone);
            return clone;
        }

        /// <summary>
        /// Components of type T on live, active scene objects, disabled ones included.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Prefabs share this list with scene objects, so any active prefab's components are
            // returned too, unlike Unity, which leaves assets out.
            return GameObject.all.Where(gameObject => gameObject.activeInHierarchy)
                .SelectMany(gameObject => gameObject.components.OfType<T>()).ToArray();
        }

        /// <summary>
        /// Copies a hierarchy as the engine's serialisation does, without waking it: each
        /// component is constructed fresh, then its public and [SerializeField] fields are copied;
        /// references into the copied hierarchy point at the copies.
        /// </summary>
        internal static GameObject Copy(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyObjects(original, parent, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
            {
                if (pair.Key is Component source && !(source is Transform))
                    CopyFields(source, pair.Value, map);
            }
            return root;
        }

        private static GameObject CopyObjects(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name, parent) { layer = original.layer, hideFlags = original.hideFlags };
            copy.activeSelfValue = original.activeSelf;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (Component component in original.components.Where(component => !(component is Transform)))
            {
                var added = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(added);
                map[component] = added;
            }
            foreach (Transform child in original.transform.children)
                CopyObjects(child.gameObject, copy.transform, map);
            return copy;
        }

        internal static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (Type type = source.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsInitOnly &&
                        (field.IsPublic || field.IsDefined(typeof(SerializeField), false)) &&
                        IsSerializable(field.FieldType))
                    {
                        field.SetValue(target, CopyValue(field.GetValue(source), map));
                    }
                }
            }
        }

        private static bool IsSerializable(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type))
                return true;
            // Arrays and lists nested in arrays or lists pass this test, unlike Unity, whose
            // serialiser skips such fields.
            if (type.IsArray)
                return IsSerializable(type.GetElementType());
            if (type.IsGenericType)
                return type.GetGenericTypeDefinition() == typeof(List<>) && IsSerializable(type.GetGenericArguments()[0]);
            return type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type) &&
                type.Namespace?.StartsWith("System", StringComparison.Ordinal) != true;
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                // A null field of a [Serializable] class stays null in the copy, unlike Unity,
                // which gives such a field a new default instance.
                case null:
                case string _:
                    return value;
                case Object engineObject:
                    return map.TryGetValue(engineObject, out Object copy) ? copy : engineObject;
                case Array array:
                    Array arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int index = 0; index < array.Length; index++)
                        arrayCopy.SetValue(CopyValue(array.GetValue(index), map), index);
                    return arrayCopy;
                case IList list:
                    var listCopy = (IList)Activator.CreateInstance(list.GetType());
                    foreach (object item in list)
                        listCopy.Add(CopyValue(item, map));
                    return listCopy;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum)
                return value;
            object instance = Activator.CreateInstance(type, true);
            // Every field of a struct is copied here, private and unmarked ones included, unlike
            // Unity, which copies only the struct's serialised fields and leaves the rest at their
            // defaults.
            if (!type.IsValueType)
                CopyFields(value, instance, map);
            else
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    field.SetValue(instance, CopyValue(field.GetValue(value), map));
            return instance;
        }
    }
}
