// Stand-in for UnityEngine: just what PvpOverhaul and the host calls, not Unity's code.
// The frame loop (FrameLoop.Step) plays the engine's part: time, FixedUpdate, Update and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> s_all = new List<Object>();

        public Object()
        {
            lock (s_all)
                s_all.Add(this);
        }

        public string name { get; set; } = "";
    }

    public class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
        }

        public Transform transform { get; } = new Transform();

        // Host: creates the component, calls its Awake and enrols it in the frame loop.
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            component.name = name;
            m_components.Add(component);
            // Only Awake is called; Unity also calls OnEnable, and Start before the first Update,
            // neither of which this frame loop ever calls.
            FrameLoop.Call(component, "Awake");
            if (component is MonoBehaviour behaviour)
                FrameLoop.s_behaviours.Add(behaviour);
            return component;
        }

        internal Component AddComponent(Type type)
        {
            MethodInfo add = typeof(GameObject).GetMethod(nameof(AddComponent), Type.EmptyTypes).MakeGenericMethod(type);
            return (Component)add.Invoke(this, null);
        }

        public T GetComponent<T>()
        {
            return m_components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponentInParent<T>()
        {
            // Only this GameObject is searched, as there is no parent hierarchy; Unity also walks
            // up the object's parents.
            return gameObject.GetComponent<T>();
        }
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
    }

    public class Collider : Component
    {
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { m_routine = routine };
            FrameLoop.s_coroutines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }
    }

    public class Coroutine
    {
        internal IEnumerator m_routine;
        internal float m_resumeAt;
        internal bool m_done;

        internal void Advance()
        {
            if (!m_routine.MoveNext())
            {
                m_done = true;
                return;
            }

            // Any yield other than WaitForSeconds, a nested IEnumerator or Coroutine included,
            // resumes on the next step; Unity waits for a nested routine to finish.
            m_resumeAt = m_routine.Current is WaitForSeconds wait ? Time.time + wait.m_seconds : Time.time;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }

    public class Sprite : Object
    {
    }

    public static class Time
    {
        public static float time { get; internal set; }

        internal static float deltaTime;
    }

    // Host: the engine's frame loop.
    public static class FrameLoop
    {
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        // One frame: advances Time.time, calls FixedUpdate then Update on every behaviour, steps coroutines.
        public static void Step(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;

            MonoBehaviour[] behaviours = s_behaviours.ToArray();
            foreach (MonoBehaviour behaviour in behaviours)
                Call(behaviour, "FixedUpdate");
            foreach (MonoBehaviour behaviour in behaviours)
                Call(behaviour, "Update");

            foreach (Coroutine coroutine in s_coroutines.ToArray())
            {
                if (!coroutine.m_done && Time.time >= coroutine.m_resumeAt)
                    coroutine.Advance();
            }

            s_coroutines.RemoveAll(c => c.m_done);
        }

        internal static void Call(object target, string methodName)
        {
            MethodInfo method = target.GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            method?.Invoke(target, null);
        }
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public Vector3 normalized => magnitude > 1E-05f ? this * (1f / magnitude) : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        /// <summary>
        /// Equality is exact here; Unity's == also treats vectors closer than a small tolerance as
        /// equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);

        public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is Vector3 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            System.Console.WriteLine(message);
        }
    }

    public static class Application
    {
        public static string productName => "Valheim";

        // Host sets true to play a dedicated server.
        public static bool isBatchMode { get; set; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            lock (Object.s_all)
                return Object.s_all.OfType<T>().ToArray();
        }
    }
}
