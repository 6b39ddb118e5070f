// Stand-in for the Unity engine: the object model (objects, game objects, components, transforms),
// written from what the game calls. Transforms compose for real; destruction is deferred as in Unity.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Base of everything the engine owns; a destroyed object compares equal to null.</summary>
    public class Object
    {
        // Destroy was called: the object goes at the end of the frame, and until then still compares non-null.
        internal bool _doomed;
        // Gone: compares equal to null from now on.
        internal bool _dead;

        public virtual string name { get; set; }

        public static void Destroy(Object obj)
        {
            if (obj != null && !obj._doomed)
            {
                obj._doomed = true;
                Host.Doom(obj);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go._keep = true;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = (object)a == null || a._dead, bn = (object)b == null || b._dead;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object other ? this == other : o == null && _dead;
        public override int GetHashCode() => base.GetHashCode();
    }

    /// <summary>A thing in the scene: a transform plus the components added to it.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        // Marked by DontDestroyOnLoad: survives a scene load with its children.
        internal bool _keep;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Host._objects.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T));
            c.gameObject = this;
            _components.Add(c);
            if (c is MonoBehaviour b) Host.Added(b);
            return c;
        }

        // The first component that is a T, subclasses included.
        public T GetComponent<T>()
        {
            foreach (var c in _components)
                if (c is T t) return t;
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            go.AddComponent<Collider>();
            return go;
        }
    }

    /// <summary>Something attached to a game object.</summary>
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    /// <summary>A component that can be switched off.</summary>
    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>Base of the game's scripts; the host calls their Awake, Start, Update, LateUpdate, OnGUI and OnDestroy.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool _started;
        // The script's own message methods, found once per type.
        internal MethodInfo[] _calls;
    }

    /// <summary>A physics shape; there is no physics here, so it only sits on the object.</summary>
    public class Collider : Component
    {
    }

    /// <summary>Position, rotation and scale, local to the parent; world values are composed from the chain.</summary>
    public class Transform : Component
    {
        Transform _parent;
        readonly List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;


        public Transform Find(string name)
        {
            foreach (var c in _children)
                if (c.name == name) return c;
            return null;
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.ToWorld(localPosition);
            set => localPosition = _parent == null ? value : _parent.ToLocal(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;

        // A point in this transform's space to world space: scale, rotate, offset, then up the chain.
        Vector3 ToWorld(Vector3 p)
        {
            p = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? p : _parent.ToWorld(p);
        }

        Vector3 ToLocal(Vector3 p)
        {
            if (_parent != null) p = _parent.ToLocal(p);
            p = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = parent == null ? Vector3.one : parent.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self) => Rotate(new Vector3(x, y, z), relativeTo);

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }

        // Taken out of the parent's list when the object is destroyed.
        internal void Detach() => _parent?._children.Remove(this);
        internal Transform[] Children => _children.ToArray();
    }

    /// <summary>Which axes Rotate turns about.</summary>
    public enum Space { World, Self }

    /// <summary>The built-in shapes of CreatePrimitive.</summary>
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    /// <summary>When a RuntimeInitializeOnLoadMethod runs, relative to the first scene.</summary>
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    /// <summary>Marks a static method that the player runs at start-up.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) => this.loadType = loadType;
        public RuntimeInitializeLoadType loadType { get; }
    }
}
