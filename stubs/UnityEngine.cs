// Stand-in for the game engine (UnityEngine): a plain scene of GameObjects with components, only
// the members that the plug-in, the game stand-in and the start use. Not the engine itself.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public class Transform
    {
        public Vector3 position;
        public Transform parent;
        internal GameObject gameObject;
    }

    public class GameObject
    {
        // Every GameObject made is in the one scene that Physics looks through.
        internal static readonly List<GameObject> scene = new List<GameObject>();
        private readonly List<Component> components = new List<Component>();
        public string name;
        public readonly Transform transform = new Transform();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform.gameObject = this;
            scene.Add(this);
        }

        // As the engine does: the component is created on this object and its Awake runs at once.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var component in components)
            {
                if (component is T found) return found;
            }
            return null;
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Collider : Component { }

    public static class Physics
    {
        // The colliders of the scene's objects whose position lies within the radius.
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            var hits = new List<Collider>();
            foreach (var go in GameObject.scene)
            {
                var p = go.transform.position;
                float dx = p.x - position.x, dy = p.y - position.y, dz = p.z - position.z;
                var collider = go.GetComponent<Collider>();
                if (collider != null && dx * dx + dy * dy + dz * dz <= radius * radius) hits.Add(collider);
            }
            return hits.ToArray();
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine($"[Warning: Unity] {message}");

        public static void LogError(object message) => Console.WriteLine($"[Error  : Unity] {message}");
    }
}
