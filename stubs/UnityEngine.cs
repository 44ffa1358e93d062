// Stand-in for the game's Unity engine (UnityEngine and TMPro): not the engine, only a plain scene of
// objects, components and a frame loop, with the members the plug-in and its host player call.
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static int nextInstanceId;
        private int instanceId = ++nextInstanceId;
        internal bool destroyed;

        public Object() { }

        public Object(IntPtr pointer) : base(pointer) { }

        public int GetInstanceID() => instanceId;

        /// <summary>Like the engine: a destroyed object equals null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => instanceId;

        /// <summary>Copies the object with its components and children, under the parent.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copies = new Dictionary<Object, Object>();
            GameObject copy = original.CopyTree(copies);
            foreach (Object made in copies.Values)
                made.PointAt(copies);
            copy.transform.parent = parent;
            return copy;
        }

        /// <summary>
        /// Destruction here happens at once: the tree is detached and flagged immediately. Unity
        /// defers Destroy until after the current frame's updates.
        /// </summary>
        public static void DestroyObject(Object obj)
        {
            if (obj is GameObject gameObject)
                gameObject.DestroyTree();
            else if (obj is Component component && component.gameObject != null)
                component.gameObject.Detach(component);
            if (obj is not null)
                obj.destroyed = true;
        }

        internal Object CopyObject()
        {
            var copy = (Object)MemberwiseClone();
            copy.instanceId = ++nextInstanceId;
            copy.TakeNewPointer();
            return copy;
        }

        /// <summary>Points the copy's references to originals that were copied with it at their copies.</summary>
        private void PointAt(Dictionary<Object, Object> copies)
        {
            for (Type type = GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.GetValue(this) is Object target && copies.TryGetValue(target, out Object copy))
                        field.SetValue(this, copy);
                }
            }
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new();
        private bool active = true;

        public GameObject()
        {
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; private set; }

        public bool activeSelf => active;

        public bool activeInHierarchy =>
            !destroyed && active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes in this stub. Unity would also call OnDisable or OnEnable on the
        /// object's behaviours.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component
        {
            // An injected type must be registered on the IL2CPP side first, as in the real runtime.
            if (typeof(T).Assembly != typeof(GameObject).Assembly && !ClassInjector.IsRegistered(typeof(T)))
                throw new InvalidOperationException(typeof(T).FullName + " is not registered in IL2CPP.");
            // No Awake or OnEnable runs on the new component here, unlike Unity, which calls Awake
            // from AddComponent when the object is active.
            ConstructorInfo withPointer = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            T component = withPointer != null
                ? (T)withPointer.Invoke(new object[] { IntPtr.Zero })
                : Activator.CreateInstance<T>();
            Attach(component);
            return component;
        }

        internal IEnumerable<T> GetComponentsInChildren<T>() =>
            components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>()));

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
                EngineLoop.Behaviours.Add(behaviour);
        }

        internal void Detach(Component component)
        {
            components.Remove(component);
            component.destroyed = true;
            if (component is MonoBehaviour behaviour)
                EngineLoop.Behaviours.Remove(behaviour);
        }

        internal GameObject CopyTree(Dictionary<Object, Object> copies)
        {
            var copy = new GameObject { active = active };
            copies[this] = copy;
            copies[transform] = copy.transform;
            copy.transform.localPosition = transform.localPosition;
            foreach (Component component in components.Where(c => c != transform))
            {
                var componentCopy = (Component)component.CopyObject();
                copies[component] = componentCopy;
                copy.Attach(componentCopy);
            }
            foreach (Transform child in transform.children)
                child.gameObject.CopyTree(copies).transform.parent = copy.transform;
            return copy;
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToList())
                child.gameObject.DestroyTree();
            foreach (Component component in components.ToList())
                Detach(component);
            transform.parent = null;
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public Component() { }

        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component
    {
        public Behaviour() { }

        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }

        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new();

        public Transform parent
        {
            get => parentTransform;
            // The child keeps its localPosition, so its world position moves with the new parent.
            // Unity's parent setter keeps the world position instead.
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public Vector3 localPosition { get; set; }

        /// <summary>
        /// This only adds up local positions. Unity's position also applies each parent's rotation
        /// and scale.
        /// </summary>
        public Vector3 position => parentTransform is null ? localPosition : parentTransform.position + localPosition;

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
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

        public static Vector3 zero => default;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; }
        public Vector3 size { get; }
    }

    public class BoxCollider2D : Behaviour
    {
        public Vector2 size { get; set; }

        public Bounds bounds => new(transform.position, new Vector3(size.x, size.y, 0f));

        /// <summary>A disabled or inactive collider is hit by nothing.</summary>
        public bool OverlapPoint(Vector2 point)
        {
            Vector3 center = transform.position;
            return isActiveAndEnabled
                && Math.Abs(point.x - center.x) <= size.x / 2f
                && Math.Abs(point.y - center.y) <= size.y / 2f;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Both values advance only by the seconds passed to RunFrame, not with the real clock as
        /// in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    /// <summary>The engine's frame loop; only a host calls it.</summary>
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new();

        /// <summary>Advances Time and calls Update, by name, on every live, active and enabled MonoBehaviour.</summary>
        public static void RunFrame(float deltaSeconds)
        {
            Time.unscaledDeltaTime = deltaSeconds;
            Time.realtimeSinceStartup += deltaSeconds;
            // Only Update is called. Unlike Unity, Start never runs before a behaviour's first
            // Update, and LateUpdate never runs.
            foreach (MonoBehaviour behaviour in Behaviours.ToList())
            {
                if (behaviour == null || !behaviour.isActiveAndEnabled)
                    continue;
                MethodInfo update = FindUpdate(behaviour.GetType());
                update?.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
        }

        private static MethodInfo FindUpdate(Type type)
        {
            for (; type != null; type = type.BaseType)
            {
                MethodInfo update = type.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (update != null)
                    return update;
            }
            return null;
        }
    }
}

namespace UnityEngine.Events
{
    /// <summary>The serialized press wiring of a button; the stand-in holds no listeners.</summary>
    public class UnityEvent
    {
        public void RemoveAllListeners() { }
    }
}

namespace TMPro
{
    public class TextMeshPro : UnityEngine.Behaviour
    {
        public string text { get; set; } = "";

        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
    }
}
