/*
 * Stand-in for the Unity engine, not the engine itself: only the members that LanviTor, the game's
 * stand-in and the host here call. There is no player loop: the host sets Time.unscaledTime and
 * sends "Update" to the plug-ins' GameObjects once a frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// Runs OnDestroy on each behaviour of a GameObject at once, not at the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject;
            if (go != null) go.SendMessage("OnDestroy");
        }
    }

    public sealed class GameObject : Object
    {
        public readonly Transform transform = new Transform();
        private readonly List<Component> _components = new List<Component>();
        private readonly List<Component> _asleep = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// As in Unity, the new component's Awake runs at once on an active object, and on an
        /// inactive one when it is activated, so a host can set its fields first.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            _components.Add(c);
            if (_active) Call(c, "Awake");
            else _asleep.Add(c);
            return c;
        }

        public void SetActive(bool value)
        {
            _active = value;
            if (!value) return;
            foreach (Component c in _asleep) Call(c, "Awake");
            _asleep.Clear();
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in _components)
                if (c is T) return (T)c;
            return null;
        }

        /// <summary>
        /// Runs the method of that name, public or not, on every behaviour that has one.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (Component c in _components.ToArray()) Call(c, methodName);
        }

        private static void Call(Component c, string methodName)
        {
            MethodInfo m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m != null) m.Invoke(c, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class Transform
    {
        public Vector3 position;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator *(Vector3 v, float f)
        {
            return new Vector3(v.x * f, v.y * f, v.z * f);
        }
    }

    public static class Mathf
    {
        public static bool Approximately(float a, float b)
        {
            return Math.Abs(a - b) < 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
        }

        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Abs(float f) { return Math.Abs(f); }
    }

    public static class Time
    {
        /// <summary>
        /// Seconds since the start; the host advances it each frame.
        /// </summary>
        public static float unscaledTime;
    }

    public static class Random
    {
        /// <summary>
        /// A new number in [0, 1) on every read.
        /// </summary>
        public static float value { get { return System.Random.Shared.NextSingle(); } }
    }
}
