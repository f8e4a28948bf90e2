// Stand-in for the Unity engine (the game's host, not rebuilt): GameObject, Component and
// MonoBehaviour with coroutines, the few value types the plug-in touches, and the main loop
// that the host steps each frame (queued main-thread calls, then every coroutine).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        public Transform transform = new Transform();

        public GameObject(string name = "") { this.name = name; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Como na Unity: o componente é criado e Awake é chamado por reflexão.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            _components.Add(component);
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
    }

    public class Transform
    {
        public Vector3 position;
        public Vector3 forward = Vector3.forward;
    }

    public class Sprite : Object { }

    public class Coroutine { }

    public class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine) => MainLoop.Start(routine);
    }

    // O laço principal: o host chama Step a cada quadro com o tempo passado desde o anterior.
    public static class MainLoop
    {
        private sealed class Running : Coroutine
        {
            public IEnumerator Routine;
            public double ResumeAt;
        }

        private static readonly List<Running> _running = new List<Running>();
        private static readonly ConcurrentQueue<Action> _queued = new ConcurrentQueue<Action>();
        private static double _time;

        // Chamadas de outras threads que devem rodar na thread principal.
        public static void Post(Action call) => _queued.Enqueue(call);

        internal static Coroutine Start(IEnumerator routine)
        {
            var running = new Running { Routine = routine };
            _running.Add(running);
            Advance(running); // como na Unity, roda até o primeiro yield
            return running;
        }

        public static void Step(float deltaTime)
        {
            _time += deltaTime;
            while (_queued.TryDequeue(out Action call))
                call();
            foreach (Running running in _running.ToList())
                if (running.ResumeAt <= _time)
                    Advance(running);
        }

        private static void Advance(Running running)
        {
            if (!running.Routine.MoveNext())
            {
                _running.Remove(running);
                return;
            }
            // yield return null: próximo quadro; WaitForSeconds: os seus segundos.
            running.ResumeAt = _time + (running.Routine.Current is WaitForSeconds wait ? wait.Seconds : 0);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
    }
}
