// Stand-in for the Unity engine: game objects with components and a transform hierarchy, the
// vector maths (handed on to System.Numerics), input, time and the frame step
// that calls Update, plays the animators and calls LateUpdate.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppInterop.Runtime.Injection;
using N = System.Numerics;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }
    public enum KeyCode { F4 }
    public enum HumanBodyBones { LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand }

    public class Object
    {
        public virtual string name { get; set; }
        public HideFlags hideFlags;

        /// <summary>Like the engine, skips objects that are hidden and not saved.</summary>
        public static T FindObjectOfType<T>() where T : Object =>
            GameObject.All.Where(go => go.activeInHierarchy && go.hideFlags != HideFlags.HideAndDontSave)
                .SelectMany(go => go.Components.OfType<T>()).FirstOrDefault();

        // The stand-in loads no scenes, so every object already lasts the whole session.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        public readonly Transform transform;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            All.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// When this changes, Unity calls OnEnable or OnDisable on the object's behaviours. This
        /// stub only sets the flag, and the same holds for Behaviour.enabled.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>An injected MonoBehaviour is created through its IntPtr constructor, once registered.</summary>
        public T AddComponent<T>() where T : Component
        {
            T component;
            if (typeof(MonoBehaviour).IsAssignableFrom(typeof(T)))
            {
                if (typeof(T).Assembly != typeof(GameObject).Assembly && !ClassInjector.Registered.Contains(typeof(T)))
                    throw new InvalidOperationException($"{typeof(T)} is not registered in IL2CPP");
                // On an active object, Unity calls Awake and OnEnable during AddComponent, and
                // Start before the first Update. This stub calls none of them.
                component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            }
            else component = (T)Activator.CreateInstance(typeof(T));
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            void Visit(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.Components.OfType<T>());
                foreach (var child in t.children) Visit(child);
            }
            Visit(transform);
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour(IntPtr ptr) { }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        /// <summary>
        /// Unity's SetParent(parent) keeps the world position by recomputing the local one. This
        /// stub keeps localPosition and localRotation, so the world pose moves with the new parent.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public Vector3 position => parent == null ? localPosition : parent.position + parent.rotation * localPosition;

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : new Quaternion(N.Quaternion.Inverse(parent.rotation.q) * value.q);
        }

        public Vector3 up => rotation * new Vector3(0, 1, 0);
        public Vector3 right => rotation * new Vector3(1, 0, 0);
        public Vector3 forward => rotation * new Vector3(0, 0, 1);
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
    }

    /// <summary>The humanoid bones are those mapped on it, as an avatar maps them.</summary>
    public class Animator : Behaviour
    {
        public readonly Dictionary<HumanBodyBones, Transform> HumanBones = new Dictionary<HumanBodyBones, Transform>();
        // The local rotations that its one clip holds the bones in, written in each frame's animation pass.
        public readonly Dictionary<Transform, Quaternion> Clip = new Dictionary<Transform, Quaternion>();
        public bool isHuman => HumanBones.Count > 0;
        public Transform GetBoneTransform(HumanBodyBones bone) => HumanBones.TryGetValue(bone, out var t) ? t : null;
    }

    public struct Vector3
    {
        internal N.Vector3 v;

        public Vector3(float x, float y, float z) => v = new N.Vector3(x, y, z);
        internal Vector3(N.Vector3 v) => this.v = v;

        public float x => v.X;
        public float y => v.Y;
        public float z => v.Z;
        public static Vector3 zero => default;
        public float sqrMagnitude => v.LengthSquared();
        public Vector3 normalized => v.LengthSquared() > 1e-10f ? new Vector3(N.Vector3.Normalize(v)) : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.v + b.v);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.v - b.v);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.v);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.v * d);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        internal N.Quaternion q;

        internal Quaternion(N.Quaternion q) => this.q = q;

        public static Quaternion identity => new Quaternion(N.Quaternion.Identity);

        public static Quaternion AngleAxis(float angle, Vector3 axis) =>
            new Quaternion(N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis.v), angle * MathF.PI / 180f));

        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            var f = N.Vector3.Normalize(from.v);
            var t = N.Vector3.Normalize(to.v);
            float dot = N.Vector3.Dot(f, t);
            if (dot < -0.999999f)
            {
                // Opposite directions: half a turn about any axis square to them.
                var axis = N.Vector3.Cross(f, N.Vector3.UnitX);
                if (axis.LengthSquared() < 1e-6f) axis = N.Vector3.Cross(f, N.Vector3.UnitY);
                return new Quaternion(N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis), MathF.PI));
            }
            var c = N.Vector3.Cross(f, t);
            return new Quaternion(N.Quaternion.Normalize(new N.Quaternion(c, 1 + dot)));
        }

        // As in the engine, a * b turns by b first, then by a.
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.q * b.q);
        public static Vector3 operator *(Quaternion a, Vector3 p) => new Vector3(N.Vector3.Transform(p.v, a.q));
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>(), Pressed = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /// <summary>The key counts as pressed down in the next frame only.</summary>
        public static void Press(KeyCode key) => Pressed.Add(key);
    }

    /// <summary>The engine's frame step: Update, the animation pass, then LateUpdate.</summary>
    public static class EngineLoop
    {
        /// <summary>An empty world: no objects, time zero, no keys.</summary>
        public static void Reset()
        {
            GameObject.All.Clear();
            Input.Pressed.Clear();
            Time.time = 0f;
        }

        /// <summary>Advances time, then calls Update on each enabled MonoBehaviour of each active object, lets
        /// each such animator write its clip, and calls LateUpdate.</summary>
        public static void Step(float deltaTime)
        {
            Input.Down.UnionWith(Input.Pressed);
            Input.Pressed.Clear();
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            IEnumerable<Behaviour> Enabled() => GameObject.All.ToList().Where(go => go.activeInHierarchy)
                .SelectMany(go => go.Components.OfType<Behaviour>().ToList()).Where(b => b.enabled);
            // Type.GetMethod(string) finds only public methods, so a private Update or LateUpdate
            // is never called here. Unity calls them whatever their access.
            foreach (var mb in Enabled().OfType<MonoBehaviour>()) mb.GetType().GetMethod("Update")?.Invoke(mb, null);
            foreach (var anim in Enabled().OfType<Animator>())
            {
                foreach (var bone in anim.Clip) bone.Key.localRotation = bone.Value;
            }
            foreach (var mb in Enabled().OfType<MonoBehaviour>()) mb.GetType().GetMethod("LateUpdate")?.Invoke(mb, null);
            Input.Down.Clear();
        }
    }
}
