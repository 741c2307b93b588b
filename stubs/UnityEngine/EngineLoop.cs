// Stand-in for the game engine (UnityEngine): the component lifecycle, the frame loop that the
// host steps, time and key input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The host's frame step: a frame advances time, runs Start, Update, coroutines and
    /// LateUpdate on enabled behaviours of active objects, then ends pending destructions.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<Behaviour> enabledBehaviours = new List<Behaviour>();
        internal static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> coroutines = new List<(MonoBehaviour, IEnumerator)>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly HashSet<KeyCode> pressedForNextFrame = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        /// <summary>
        /// The key is down during the next frame only.
        /// </summary>
        public static void PressKey(KeyCode key) => pressedForNextFrame.Add(key);

        public static void RunFrame(float deltaTime)
        {
            // There is no time scale, so time and unscaledTime always advance together, which
            // Unity does only at a scale of 1.
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            keysDown.UnionWith(pressedForNextFrame);
            pressedForNextFrame.Clear();

            foreach (Behaviour behaviour in enabledBehaviours.ToArray())
            {
                if (behaviour.enabledState && !behaviour.started)
                {
                    behaviour.started = true;
                    Lifecycle.Send(behaviour, "Start");
                }
            }
            foreach (Behaviour behaviour in enabledBehaviours.ToArray())
            {
                if (behaviour.enabledState)
                    Lifecycle.Send(behaviour, "Update");
            }
            // Any yielded value, WaitForSeconds included, waits exactly one frame here, unlike
            // Unity, which honours the yield instruction's wait.
            foreach ((MonoBehaviour Owner, IEnumerator Routine) coroutine in coroutines.ToArray())
            {
                // Only a destroyed owner ends a coroutine here, unlike Unity, which also stops an
                // owner's coroutines when its game object is deactivated.
                if (!coroutine.Owner || !Lifecycle.Step(coroutine.Routine))
                    coroutines.Remove(coroutine);
            }
            foreach (Behaviour behaviour in enabledBehaviours.ToArray())
            {
                if (behaviour.enabledState)
                    Lifecycle.Send(behaviour, "LateUpdate");
            }

            // What OnDestroy destroys in turn ends in this frame too.
            while (pendingDestroy.Count > 0)
            {
                Object[] targets = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object target in targets)
                    Object.DestroyImmediate(target);
            }
            keysDown.Clear();
        }
    }

    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Wakes the components of every object in the subtree that is now active in hierarchy,
        /// then brings OnEnable/OnDisable up to date.
        /// </summary>
        internal static void RefreshActivation(GameObject root)
        {
            foreach (GameObject gameObject in root.SelfAndDescendants().ToList())
                foreach (Component component in gameObject.components.ToArray())
                    RefreshComponent(component);
        }

        internal static void RefreshComponent(Component component)
        {
            if (!component.awoken && !component.destroyed && component.gameObject.activeInHierarchy)
            {
                component.awoken = true;
                Send(component, "Awake");
            }
            if (!(component is Behaviour behaviour))
                return;
            bool enable = behaviour.awoken && !behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy;
            if (enable == behaviour.enabledState)
                return;
            behaviour.enabledState = enable;
            if (enable)
                EngineLoop.enabledBehaviours.Add(behaviour);
            else
                EngineLoop.enabledBehaviours.Remove(behaviour);
            Send(behaviour, enable ? "OnEnable" : "OnDisable");
        }

        /// <summary>
        /// Calls the component's own message method, private or not, and logs what it throws.
        /// </summary>
        internal static void Send(Component component, string message)
        {
            Type type = component.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type current = type; method == null && current != null && current != typeof(Component); current = current.BaseType)
                    method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null)
                return;
            try
            {
                method.Invoke(component, null);
            }
            catch (TargetInvocationException exception)
            {
                LogException(exception.InnerException);
            }
        }

        internal static bool Step(IEnumerator routine)
        {
            try
            {
                return routine.MoveNext();
            }
            catch (Exception exception)
            {
                LogException(exception);
                return false;
            }
        }

        private static void LogException(Exception exception) => Console.WriteLine("[Error: Unity] " + exception);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => EngineLoop.keysDown.Contains(key);
    }

    /// <summary>
    /// Members are numbered from zero here, unlike Unity's KeyCode values, so casts between int and
    /// KeyCode give other results.
    /// </summary>
    public enum KeyCode
    {
        R,
        UpArrow,
        DownArrow,
        RightArrow,
        LeftArrow,
        RightControl
    }

    public enum HideFlags
    {
        None,
        HideAndDontSave
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
