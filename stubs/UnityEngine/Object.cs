/*
 * Stand-in for the Unity engine's object model: Object, GameObject, Component, MonoBehaviour,
 * ScriptableObject and Transform. A GameObject holds components; scene objects get Unity's
 * messages (Awake on AddComponent or Instantiate, Start and FixedUpdate from the fixed-step loop in
 * Time.cs, OnDestroy on Destroy), found by name as Unity finds them, private ones included. Asset
 * objects (prefabs) get no messages, as in Unity, and Instantiate copies one into the scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
        internal bool destroyed;

        /// <summary>False for null and for a destroyed object, as Unity's bool test is.</summary>
        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        /// <summary>Destroys at once: a GameObject with all its components, or one component.</summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (var c in go.components.ToArray()) Destroy(c);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour b && !c.gameObject.asset) Messages.Send(b, "OnDestroy");
                c.gameObject.components.Remove(c);
                Messages.live.Remove(c as MonoBehaviour);
            }
            obj.destroyed = true;
        }

        /// <summary>A scene copy of a GameObject with copies of all its components; references between
        /// them point at the copies, references to assets stay shared. Each copy gets Awake.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            var copy = new GameObject(original.name + "(Clone)");
            var map = new Dictionary<object, object> { [original] = copy };
            copy.components.Clear();
            foreach (var c in original.components)
            {
                var clone = (Component)c.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
                map[c] = clone;
            }
            copy.transform = (Transform)map[original.transform];
            foreach (var clone in copy.components)
            {
                for (var type = clone.GetType(); type != typeof(Object); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var value = field.GetValue(clone);
                        if (value != null && map.TryGetValue(value, out var mapped))
                            field.SetValue(clone, mapped);
                        else if (value is Component[] array)
                        {
                            var copied = (Array)array.Clone();
                            for (int i = 0; i < array.Length; i++)
                                if (array[i] != null && map.TryGetValue(array[i], out var element)) copied.SetValue(element, i);
                            field.SetValue(clone, copied);
                        }
                    }
                }
            }
            foreach (var clone in copy.components.OfType<MonoBehaviour>().ToArray()) Messages.Awaken(clone);
            return copy;
        }

        /// <summary>Every live component of type T on a scene object.</summary>
        public static T[] FindObjectsOfType<T>() where T : Component =>
            Messages.live.OfType<T>().Where(c => c).ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        /// <summary>True for a prefab: it is not in the scene and its behaviours get no messages.</summary>
        internal bool asset;

        public Transform transform { get; internal set; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour && !asset) Messages.Awaken(behaviour);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 forward = new Vector3(0f, 0f, 1f);
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
    }

    public class ScriptableObject : Object
    {
    }

    /// <summary>Unity's message sending: live scene behaviours and their methods found by name.</summary>
    internal static class Messages
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> found = new Dictionary<(Type, string), MethodInfo>();

        internal static void Awaken(MonoBehaviour behaviour)
        {
            live.Add(behaviour);
            Send(behaviour, "Awake");
        }

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            var key = (behaviour.GetType(), message);
            if (!found.TryGetValue(key, out var method))
            {
                for (var type = behaviour.GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                found[key] = method;
            }
            method?.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }
}
