// Stand-in for the Unity engine (UnityEngine): not the real one. It holds only what the plug-in, the
// example and the tests call, and runs frames when the host asks (Engine.RunFrame).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#pragma warning disable CS0660, CS0661
namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> LiveObjects = new List<Object>();
        private static int lastInstanceId;
        private readonly int instanceId = ++lastInstanceId;
        private bool destroyed;

        public string name { get; set; }

        public Object() => LiveObjects.Add(this);

        public int GetInstanceID() => instanceId;

        /// <summary>
        /// Unity defers this to the end of the frame; here it happens at once.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                obj.OnDestroyed();
                obj.destroyed = true;
                LiveObjects.Remove(obj);
            }
        }

        private protected virtual void OnDestroyed()
        {
        }

        /// <summary>
        /// Returns every live object of the type, inactive ones included, unlike Unity, whose
        /// FindObjectsOfType skips inactive objects.
        /// </summary>
        public static Object[] FindObjectsOfType(Type type) => LiveObjects.Where(type.IsInstanceOfType).ToArray();

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object left, Object right)
        {
            if ((object)right == null)
            {
                return (object)left == null || left.destroyed;
            }

            return (object)left == null ? right.destroyed : ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right) => !(left == right);
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private readonly List<GameObject> children = new List<GameObject>();
        private bool active = true;

        public GameObject(string name, GameObject parent = null)
        {
            this.name = name;
            parent?.children.Add(this);
        }

        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// As in Unity, a MonoBehaviour gets Awake as soon as it is added.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            // The name is copied when the component is added, whereas in Unity a component's name
            // is its GameObject's name and follows later changes.
            component.name = name;
            components.Add(component);
            (component as MonoBehaviour)?.SendMessage("Awake");
            return component;
        }

        internal void CollectComponents<T>(bool includeInactive, List<T> found)
        {
            if (includeInactive || active)
            {
                found.AddRange(components.Where(component => component != null).OfType<T>());
                children.ForEach(child => child.CollectComponents(includeInactive, found));
            }
        }

        private protected override void OnDestroyed()
        {
            components.ForEach(Destroy);
            children.ForEach(Destroy);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            gameObject.CollectComponents(includeInactive, found);
            return found.ToArray();
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// As Unity does, this finds the message method also when it is private or declared on a base class.
        /// </summary>
        internal void SendMessage(string methodName)
        {
            // Only this behaviour receives the message, unlike Unity's SendMessage, which calls
            // the method on every MonoBehaviour of the GameObject.
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }

        private protected override void OnDestroyed() => SendMessage("OnDestroy");
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors;
        private readonly HashSet<string> keywords;

        /// <summary>
        /// Not in Unity, where a shader gives a material its properties: an original with these colour properties.
        /// </summary>
        public Material(string name, params string[] colorProperties)
        {
            this.name = name;
            colors = colorProperties.ToDictionary(property => property, property => new Color(1f, 1f, 1f));
            keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
            keywords = new HashSet<string>(source.keywords);
        }

        public bool HasProperty(string propertyName) => colors.ContainsKey(propertyName);

        public Color GetColor(string propertyName) => colors.TryGetValue(propertyName, out Color color) ? color : default;

        public void SetColor(string propertyName, Color color)
        {
            if (HasProperty(propertyName))
            {
                colors[propertyName] = color;
            }
        }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    /// <summary>
    /// Has no alpha channel, unlike Unity's Color, which has r, g, b and a.
    /// </summary>
    public struct Color
    {
        public float r, g, b;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        public static Color operator *(Color color, float factor) => new Color(color.r * factor, color.g * factor, color.b * factor);

        public override string ToString() => FormattableString.Invariant($"({r}, {g}, {b})");
    }

    public enum KeyCode
    {
        /// <summary>
        /// Only a few keys exist here, and their numeric values are not Unity's, where Return, for
        /// example, is 13.
        /// </summary>
        None, Return, Escape, Space, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        internal static KeyCode[] KeysDown = new KeyCode[0];

        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    /// <summary>
    /// Not part of Unity: the host's call that runs one frame.
    /// </summary>
    public static class Engine
    {
        public static void RunFrame(float deltaTime, params KeyCode[] keysDown)
        {
            Time.time += deltaTime;
            Input.KeysDown = keysDown;
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType(typeof(MonoBehaviour)))
            {
                if (behaviour != null)
                {
                    behaviour.SendMessage("Update");
                }
            }

            Input.KeysDown = new KeyCode[0];
        }
    }
}
