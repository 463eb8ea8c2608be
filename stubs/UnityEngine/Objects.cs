// Stand-in for the Unity engine: the object tree, components, behaviours and the frame loop.
// Plain: stored values only, no rendering and no layout.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        private bool _destroyed;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// The copy's behaviours get no Awake, unlike Unity's Instantiate.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent) => original.CloneUnder(parent);

        /// <summary>Destroys at once: a GameObject with its children and components, or one component.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction happens at once, where Unity waits for the end of the frame.
            if (IsNull(obj))
            {
                return;
            }
            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null, false);
                gameObject.DestroyTree();
            }
            else if (obj is Component component)
            {
                component.gameObject.Components.Remove(component);
                component.MarkDestroyed();
            }
            else
            {
                obj._destroyed = true;
            }
        }

        internal virtual void MarkDestroyed() => _destroyed = true;
    }

    public sealed class GameObject : Object
    {
        internal List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            foreach (var type in components)
            {
                if (type != typeof(RectTransform))
                {
                    AddComponent(type);
                }
            }
            Engine.Objects.Add(this);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => _active;
        /// <summary>
        /// Only a flag: behaviours on an inactive object still get Update and LateUpdate, and no
        /// OnEnable or OnDisable runs, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T GetComponent<T>() where T : class
        {
            foreach (var component in Components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return null;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds the component; a behaviour gets its Awake, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            Attach(component);
            // No Start is ever called, unlike Unity, which calls it before a behaviour's first
            // Update.
            if (component is MonoBehaviour behaviour)
            {
                Engine.Behaviours.Add(behaviour);
                Engine.Call(behaviour, "Awake");
            }
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            if (component is Transform t)
            {
                transform = t;
            }
            Components.Add(component);
        }

        internal GameObject CloneUnder(Transform parent)
        {
            var copy = (GameObject)MemberwiseClone();
            copy.Components = new List<Component>();
            foreach (var component in Components)
            {
                var clone = component.CloneFor();
                copy.Attach(clone);
                if (clone is MonoBehaviour behaviour)
                {
                    Engine.Behaviours.Add(behaviour);
                }
            }
            foreach (var child in transform.Children.ToArray())
            {
                child.gameObject.CloneUnder(copy.transform);
            }
            copy.transform.SetParent(parent, false);
            Engine.Objects.Add(copy);
            return copy;
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.Children.ToArray())
            {
                child.gameObject.DestroyTree();
            }
            foreach (var component in Components)
            {
                component.MarkDestroyed();
            }
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        internal virtual Component CloneFor() => (Component)MemberwiseClone();

        internal override void MarkDestroyed()
        {
            base.MarkDestroyed();
            if (this is MonoBehaviour behaviour)
            {
                Engine.Call(behaviour, "OnDestroy");
            }
        }
    }

    /// <summary>Base of behaviours; the engine calls Awake, Update, LateUpdate and OnDestroy by name.</summary>
    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        internal List<Transform> Children = new List<Transform>();
        /// <summary>
        /// World position is a plain field, not derived from the parent, unlike Unity.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get; private set; }
        public Vector3 right => rotation * new Vector3(1f, 0f, 0f);
        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);

        /// <summary>
        /// worldPositionStays is ignored; nothing moves on reparenting.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }

        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        /// <summary>A direct child by name.</summary>
        public Transform Find(string childName) => Children.Find(c => c.gameObject.name == childName);

        internal override Component CloneFor()
        {
            var copy = (Transform)base.CloneFor();
            copy.Children = new List<Transform>();
            copy.parent = null;
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical
        }

        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 offsetMin;
        public Vector2 offsetMax;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;

        /// <summary>
        /// Size comes from sizeDelta alone; Unity also uses the anchors and the parent's size.
        /// </summary>
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal)
            {
                sizeDelta.x = size;
            }
            else
            {
                sizeDelta.y = size;
            }
        }
    }

    public class Camera : Component
    {
        /// <summary>
        /// Settable here; Unity's Camera.main is read-only and looks up the camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main;
        public float fieldOfView = 60f;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Time
    {
        public static float time;
        public static int frameCount;
    }

    /// <summary>The engine's own part that the start and the tests drive: frames, and a clean slate.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<GameObject> Objects = new List<GameObject>();

        /// <summary>One frame: time moves on, then every live behaviour's Update, then LateUpdate.</summary>
        public static void RunFrame(float deltaTime = 0.1f)
        {
            Time.time += deltaTime;
            Time.frameCount++;
            Behaviours.RemoveAll(b => b == null);
            foreach (var method in new[] { "Update", "LateUpdate" })
            {
                foreach (var behaviour in Behaviours.ToArray())
                {
                    if (behaviour != null)
                    {
                        Call(behaviour, method);
                    }
                }
            }
        }

        /// <summary>Destroys every object still alive and sets time back to zero.</summary>
        public static void Reset()
        {
            foreach (var gameObject in Objects.ToArray())
            {
                Object.Destroy(gameObject);
            }
            Objects.Clear();
            Behaviours.Clear();
            Time.time = 0f;
            Time.frameCount = 0;
        }

        internal static void Call(MonoBehaviour behaviour, string method)
        {
            behaviour.GetType()
                .GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(behaviour, null);
        }
    }
}
