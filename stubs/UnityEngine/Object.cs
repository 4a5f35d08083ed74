// Stand-in for Unity's UnityEngine assembly: objects, components, scenes and the frame loop. A plain stand-in
// that lets the plug-in's code run outside the engine; Engine.Frame is its own entry for the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        public string name { get; set; }

        public static void Destroy(Object obj)
        {
            if (obj != null) { obj.OnDestroyed(); }
        }

        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void OnDestroyed() { _destroyed = true; }

        private static bool IsAlive(Object obj) { return !ReferenceEquals(obj, null) && !obj._destroyed; }

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b) { return IsAlive(a) ? ReferenceEquals(a, b) : !IsAlive(b); }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public override bool Equals(object other) { return ReferenceEquals(this, other); }

        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name) { this.name = name; activeSelf = true; }

        public bool activeSelf { get; private set; }

        public bool activeInHierarchy { get { return activeSelf; } }

        public void SetActive(bool value) { activeSelf = value; }

        /// <summary>Creates the component and, as Unity does, calls its Awake at once.</summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            _components.Add(component);
            var behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                Engine.Behaviours.Add(behaviour);
                behaviour.SendMessage("Awake");
            }
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            return _components.Where(component => component != null).OfType<T>().FirstOrDefault();
        }

        internal override void OnDestroyed()
        {
            foreach (var component in _components.ToArray()) { Destroy(component); }
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
    }

    public class MonoBehaviour : Component
    {
        internal void SendMessage(string method)
        {
            for (var type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) { found.Invoke(this, null); return; }
            }
        }

        internal override void OnDestroyed()
        {
            Engine.Behaviours.Remove(this);
            SendMessage("OnDestroy");
            base.OnDestroyed();
        }
    }

    /// <summary>
    /// The host's entry into the stand-in: each call to Frame is one frame.
    /// </summary>
    public static class Engine
    {
        /// <summary>Seconds of engine clock that one frame advances.</summary>
        public const float FrameStep = 0.05f;

        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        public static float Clock { get; private set; }

        /// <summary>Each label drawn in the latest repaint, with its text and screen rect.</summary>
        public static readonly List<KeyValuePair<string, Rect>> Labels = new List<KeyValuePair<string, Rect>>();

        /// <summary>
        /// Advances the clock, calls Update on every live behaviour, then OnGUI on each for every input event the
        /// host gives (mouse positions in screen pixels) and once more for a repaint.
        /// </summary>
        public static void Frame(params Event[] input)
        {
            Clock += FrameStep;
            Send("Update");
            foreach (var e in input) { Send("OnGUI", e); }
            Labels.Clear();
            Send("OnGUI", new Event { type = EventType.Repaint });
        }

        private static void Send(string message, Event e = null)
        {
            foreach (var behaviour in Behaviours.ToArray())
            {
                if (behaviour == null) { continue; }
                Event.current = e;
                GUI.Reset();
                behaviour.SendMessage(message);
            }
        }
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        public static int Range(int minInclusive, int maxExclusive) { return Source.Next(minInclusive, maxExclusive); }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static string _activeScene = string.Empty;

        public static Scene GetActiveScene() { return new Scene { name = _activeScene }; }

        public static void LoadScene(string sceneName) { _activeScene = sceneName; }
    }
}
