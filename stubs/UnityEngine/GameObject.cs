// Stand-in for the game engine (UnityEngine): game objects, components and behaviours, with
// activation and the component queries the plugin uses.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        /// <summary>
        /// Every live game object, prefabs included, in creation order.
        /// </summary>
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        private readonly Transform transformValue = new Transform();

        public GameObject(string name) : this(name, null)
        {
        }

        internal GameObject(string name, Transform parent)
        {
            this.name = name;
            all.Add(this);
            Attach(transformValue);
            transformValue.Attach(parent);
        }

        public Transform transform => transformValue;
        public int layer { get; set; }
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value)
                return;
            activeSelfValue = value;
            Lifecycle.RefreshActivation(this);
        }

        internal void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            Lifecycle.RefreshComponent(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>
        /// Without includeInactive, an object is skipped when it, or an object between it and
        /// this one, is inactive itself; this object's own ancestors do not count.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !gameObject.activeSelf)
                return;
            found.AddRange(gameObject.components.OfType<T>());
            foreach (Transform child in gameObject.transform.children)
                Collect(child.gameObject, includeInactive, found);
        }

        /// <summary>
        /// Activity is not checked here, unlike Unity, whose GetComponentInParent skips inactive
        /// objects unless includeInactive is passed.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current; current = current.parent)
            {
                T component = current.gameObject.GetComponent<T>();
                if (component != null)
                    return component;
            }
            return default;
        }

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (Transform child in transform.children.ToArray())
                foreach (GameObject descendant in child.gameObject.SelfAndDescendants())
                    yield return descendant;
        }

        internal override void DestroyNow()
        {
            List<GameObject> doomed = SelfAndDescendants().ToList();
            foreach (GameObject gameObject in doomed)
                foreach (Component component in gameObject.components.ToArray())
                    component.DestroyNow();
            transform.Attach(null);
            foreach (GameObject gameObject in doomed)
            {
                gameObject.destroyed = true;
                all.Remove(gameObject);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken;
        internal bool started;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;

        internal override string GetName() => owner.name;
        internal override void SetName(string value) => owner.name = value;

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        /// <summary>
        /// A component that had woken gets OnDisable, when it was enabled, then OnDestroy.
        /// </summary>
        internal override void DestroyNow()
        {
            destroyed = true;
            Lifecycle.RefreshComponent(this);
            if (awoken)
                Lifecycle.Send(this, "OnDestroy");
            owner.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;
        internal bool enabledState;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                m_Enabled = value;
                Lifecycle.RefreshComponent(this);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Runs the routine to its first yield now; each later step runs once a frame.
        /// </summary>
        public void StartCoroutine(System.Collections.IEnumerator routine)
        {
            // Returns nothing and runs even on an inactive object, unlike Unity, which returns a
            // Coroutine handle and refuses, with an error, to start one on an inactive object.
            if (Lifecycle.Step(routine))
                EngineLoop.coroutines.Add((this, routine));
        }
    }
}
