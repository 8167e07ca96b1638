// Stand-in for the Unity engine (UnityEngine): the scene's objects and components, kept in memory.
// There is no renderer, physics or editor here; the example plays the host and calls the player loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }

    public enum Space
    {
        World,
        Self
    }

    public enum KeyCode
    {
        A,
        B
    }

    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Only a null reference is false here; in Unity, an object that has been destroyed also
        /// converts to false.
        /// </summary>
        public static implicit operator bool(Object exists)
        {
            return !ReferenceEquals(exists, null);
        }

        /// <summary>
        /// Returns matching components of every object created since the last LoadScene, inactive
        /// or not, in creation order; Unity's version skips inactive objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>()
        {
            return GameObject.Live.SelectMany(g => g.GetComponents<T>()).ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        private readonly List<Component> _components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Live.Add(this);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            // No Awake or OnEnable is called here, unlike Unity, which calls them as the component
            // is added to an active object.
            var component = new T { gameObject = this };
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return _components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>()
        {
            return _components.OfType<T>().ToArray();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponents<T>().Concat(transform.Children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();
        }

        // Calls the named method on each enabled behaviour of the object, as the player loop does.
        public void SendMessage(string methodName)
        {
            // An object with no matching method is skipped silently here, whereas Unity's
            // SendMessage by default logs an error when there is no receiver.
            foreach (var behaviour in GetComponents<MonoBehaviour>().Where(b => b.enabled))
            {
                for (var type = behaviour.GetType(); type != null; type = type.BaseType)
                {
                    var method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                    if (method != null)
                    {
                        method.Invoke(behaviour, null);
                        break;
                    }
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            return gameObject.GetComponents<T>();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();

        public Transform parent { get; private set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public void SetParent(Transform newParent)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }

        public void Rotate(Vector3 eulers)
        {
            rotation = rotation * Quaternion.Euler(eulers.x, eulers.y, eulers.z);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public static void print(object message)
        {
            Debug.Log(message);
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class Collider : Component
    {
        public PhysicMaterial sharedMaterial { get; set; }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    public class Animator : Component
    {
        private readonly Dictionary<string, float> _floats = new();

        public void SetFloat(string parameter, float value)
        {
            _floats[parameter] = value;
        }

        public float GetFloat(string parameter)
        {
            return _floats.GetValueOrDefault(parameter);
        }
    }

    public class PhysicMaterial : Object
    {
        public float dynamicFriction;

        public PhysicMaterial()
        {
        }

        public PhysicMaterial(string name)
        {
            this.name = name;
        }
    }

    public static class Time
    {
        public static float deltaTime;
        public static float fixedDeltaTime;
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("ERROR " + message);
        }
    }

    // No keyboard is attached here: no key is ever pressed.
    public static class Input
    {
        public static bool GetKeyDown(KeyCode key)
        {
            return false;
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    // Reads Resources/<path>.json from the program's folder: a TextAsset holds its text, any other asset
    // takes its fields from it; null when there is none, as Unity gives.
    public static class Resources
    {
        private static readonly JsonSerializerOptions Options = new() { IncludeFields = true };

        public static T Load<T>(string path) where T : Object
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".json");
            if (!File.Exists(file))
            {
                return null;
            }

            var json = File.ReadAllText(file);
            return typeof(T) == typeof(TextAsset) ? new TextAsset(json) as T : JsonSerializer.Deserialize<T>(json, Options);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // The host builds the scene in code: loading one only forgets every object of the last.
        public static void LoadScene(string sceneName)
        {
            GameObject.Live.Clear();
        }
    }
}
