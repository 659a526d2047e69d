// Stand-in for the Unity engine (UnityEngine): objects in a hierarchy of plain translations, behaviours with Awake,
// Update, OnDestroy and coroutines, and Engine.Frame, which runs one frame. Not Unity: nothing is drawn or laid out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, Object has no == overload, so a destroyed object doesn't compare equal to
    /// null.
    /// </summary>
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        /// <summary>Destroys a GameObject: detaches and deactivates it, and calls OnDestroy on its behaviours and those below.</summary>
        public static void Destroy(Object obj)
        {
            // Unlike Unity, where Destroy also takes a component and destruction waits until the
            // end of the frame, a component passed here fails the cast, and a GameObject is
            // detached and deactivated at once.
            var gameObject = (GameObject)obj;
            gameObject.transform.SetParent(null, false);
            gameObject.SetActive(false);
            foreach (MonoBehaviour behaviour in gameObject.transform.GetComponentsInChildren<MonoBehaviour>(true))
            {
                behaviour.destroyed = true;
                if (Engine.behaviours.Remove(behaviour)) Engine.Call(behaviour, "OnDestroy");
            }
        }

        /// <summary>Copies the component's object and all below it under parent; fields that referred inside the original refer to the copies.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Component
        {
            var copies = new Dictionary<Object, Object>();
            GameObject copy = Copy(original.gameObject, copies);
            foreach (Object each in copies.Values)
                for (Type type = each.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(each) is Object value && copies.TryGetValue(value, out Object to)) field.SetValue(each, to);
            copy.transform.SetParent(parent, false);
            return (T)copies[original];
        }

        static GameObject Copy(GameObject source, Dictionary<Object, Object> copies)
        {
            var gameObject = (GameObject)source.MemberwiseClone();
            copies[source] = gameObject;
            gameObject.components = new List<Component>();
            foreach (Component component in source.components)
            {
                var copy = (Component)component.MemberwiseClone();
                copy.gameObject = gameObject;
                gameObject.components.Add(copy);
                copies[component] = copy;
                // Copies are registered without the Awake call that Unity makes on instantiated
                // behaviours, and the root keeps its name, where Unity adds "(Clone)".
                if (copy is MonoBehaviour behaviour) Engine.behaviours.Add(behaviour);
            }
            gameObject.transform.children = new List<Transform>();
            foreach (Transform child in source.transform.children) Copy(child.gameObject, copies).transform.SetParent(gameObject.transform, false);
            return gameObject;
        }

        /// <summary>The first active behaviour of type T, or null.</summary>
        public static T FindObjectOfType<T>() where T : Object => Engine.behaviours.Where(b => b.isActiveAndEnabled).OfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            if (!components.Any(typeof(Transform).IsAssignableFrom)) AddComponent(typeof(Transform));
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// No OnEnable or OnDisable is called, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => active = value;
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                Engine.behaviours.Add(behaviour);
                // Awake runs even when the GameObject is inactive; Unity waits until it is
                // activated.
                Engine.Call(behaviour, "Awake");
            }
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is T found) return found;
            return default;
        }

        /// <summary>Depth first, this object first; without includeInactive, inactive objects and all below them are left out.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeSelf) return new T[0];
            return gameObject.components.OfType<T>().Concat(transform.children.SelectMany(c => c.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class MonoBehaviour : Component
    {
        public bool isActiveAndEnabled => !destroyed && gameObject.activeInHierarchy;

        /// <summary>Runs the routine to its first yield now, then a step each frame while this behaviour is active.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // Unlike Unity, this starts even on an inactive GameObject, where Unity refuses and
            // logs an error.
            if (routine.MoveNext()) Engine.coroutines.Add((this, routine));
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }
        public int childCount => children.Count;
        /// <summary>
        /// Only translations add up: rotation and scale are ignored, unlike Unity.
        /// </summary>
        public Vector3 position => parent == null ? localPosition : parent.position + localPosition;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // worldPositionStays is ignored, so localPosition is always kept; Unity with true
            // adjusts it to keep the world position.
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        public Transform GetChild(int index) => children[index];
        public Vector3 InverseTransformPoint(Vector3 position) => position - this.position;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    /// <summary>Pivot in the middle: rect and corners are centred on the position.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, sizeDelta;

        public Rect rect => new Rect(-sizeDelta.x / 2, -sizeDelta.y / 2, sizeDelta.x, sizeDelta.y);

        /// <summary>Bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Vector3 p = position;
            corners[0] = p + new Vector3(r.x, r.y, 0f);
            corners[1] = p + new Vector3(r.x, r.y + r.height, 0f);
            corners[2] = p + new Vector3(r.x + r.width, r.y + r.height, 0f);
            corners[3] = p + new Vector3(r.x + r.width, r.y, 0f);
        }
    }

    /// <summary>The host's frame loop.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> coroutines = new List<(MonoBehaviour, IEnumerator)>();

        /// <summary>Runs one frame: advances Time, calls Update on every active behaviour, then steps the coroutines started before it.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            var running = coroutines.ToArray();
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
                if (behaviour.isActiveAndEnabled) Call(behaviour, "Update");
            foreach (var coroutine in running)
                if (!coroutine.owner.isActiveAndEnabled || !coroutine.routine.MoveNext()) coroutines.Remove(coroutine);
        }

        internal static void Call(MonoBehaviour behaviour, string method) =>
            behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color) => string.Concat(new[] { color.r, color.g, color.b }.Select(c => ((int)Math.Round(c * 255f)).ToString("X2")));
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
    }

    public class Material : Object { }
}
