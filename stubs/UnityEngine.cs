// Stand-in for the Unity engine, with Unity UI's Image and TextMesh Pro's TMP_Text as plain components.
// One Engine is one copy of the app on one device: its objects, its clock and its frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Engine
    {
        public static Engine current;
        public readonly string name;
        internal float time;
        internal float deltaTime;
        internal readonly List<Component> components = new List<Component>();
        internal readonly List<MonoBehaviour> added = new List<MonoBehaviour>();
        private readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private readonly List<(IEnumerator routine, float wake)> coroutines = new List<(IEnumerator, float)>();
        private readonly Dictionary<Type, object> state = new Dictionary<Type, object>();

        public Engine(string name)
        {
            this.name = name;
            current = this;
        }

        // The one T of this engine, made on first use.
        public T Get<T>() where T : new()
        {
            object value;
            if (!state.TryGetValue(typeof(T), out value))
            {
                state[typeof(T)] = value = new T();
            }
            return (T)value;
        }

        public void Frame(float deltaTime)
        {
            current = this;
            this.deltaTime = deltaTime;
            time += deltaTime;
            var waiting = coroutines.ToArray();
            var starting = added.ToArray();
            added.Clear();
            // Awake and Start of a new behaviour both wait for the engine's next Frame, unlike
            // Unity, which calls Awake as soon as AddComponent adds it.
            Send(starting, "Awake");
            Send(starting, "Start");
            behaviours.AddRange(starting);
            Send(behaviours.ToArray(), "Update");
            foreach (var coroutine in waiting.Where(c => time >= c.wake))
            {
                coroutines.Remove(coroutine);
                Resume(coroutine.routine);
            }
        }

        public void Quit()
        {
            current = this;
            Send(behaviours.ToArray(), "OnDestroy");
        }

        internal void Resume(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                var wait = routine.Current as WaitForSeconds;
                coroutines.Add((routine, time + (wait == null ? 0 : wait.seconds)));
            }
        }

        private static void Send(MonoBehaviour[] targets, string message)
        {
            foreach (var target in targets)
            {
                var method = target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null)
                {
                    method.Invoke(target, null);
                }
            }
        }
    }

    public class Object
    {
        /// <summary>
        /// Inactive objects are found too, unlike Unity, which leaves them out by default.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Engine.current.components.OfType<T>().ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly Engine engine = Engine.current;
        internal readonly List<Component> components = new List<Component>();

        /// <summary>
        /// The name is dropped, unlike Unity, where it becomes the object's name.
        /// </summary>
        public GameObject(string name)
        {
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            engine.components.Add(component);
            if (component is MonoBehaviour)
            {
                engine.added.Add(component as MonoBehaviour);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Only the flag changes: the object's behaviours still get Update and appear in
        /// FindObjectsOfType, unlike Unity, where an inactive object's components stop updating.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    }

    public class Transform : Component
    {
        public Vector3 position;
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine)
        {
            gameObject.engine.Resume(routine);
        }
    }

    public record WaitForSeconds(float seconds);

    public static class Time
    {
        public static float time { get { return Engine.current.time; } }
        public static float deltaTime { get { return Engine.current.deltaTime; } }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine("[{0}] {1}", Engine.current.name, message);
        }

        public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
        public static void LogErrorFormat(string format, params object[] args) { Log("ERROR: " + string.Format(format, args)); }
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;

        public float magnitude { get { return MathF.Sqrt(x * x + y * y + z * z); } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 Min(Vector3 a, Vector3 b) { return new Vector3(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z)); }
        public static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z)); }

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            var distance = (target - current).magnitude;
            return distance <= maxDistanceDelta ? target : current + (target - current) * (maxDistanceDelta / distance);
        }

        public override string ToString()
        {
            return string.Format("({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    public static class Mathf
    {
        public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        public static int Range(int min, int max) { return random.Next(min, max); }
    }

    public enum LogType { Log }
    public enum StackTraceLogType { None }

    public static class Application
    {
        /// <summary>
        /// Does nothing here, unlike Unity, where it sets how much stack trace each log of that
        /// type carries.
        /// </summary>
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) { }
    }

    public class Material { }
    public class SerializeField : Attribute { }
    public class ExecuteInEditMode : Attribute { }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }
}

namespace UnityEngine.UI
{
    public class Image : Component
    {
        public float fillAmount;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Component
    {
        public string text;
    }
}
