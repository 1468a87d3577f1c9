// Stand-in for the Unity engine (UnityEngine, UnityEngine.Audio): not the real engine. It holds
// only what the mod calls: real vector and rotation math, a transform tree, components on game
// objects, bodies, joints and colliders that keep their state, and physics queries answered from
// the colliders that exist. There is no physics engine and no renderer: the host moves bodies.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Supplies the engine types the mod touches, computed in managed code: vector, quaternion and
    /// Mathf math, a transform tree that composes local position, rotation and scale up through the
    /// parents, and game objects holding component lists in a static scene list. Components, bodies
    /// and joints only store what is set on them, while the host advances Time and moves bodies.
    /// Collider and renderer bounds are world boxes around transformed local boxes, and the physics
    /// queries work on those boxes, not on the true shapes.
    /// </summary>
    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float this[int i]
        {
            get => i == 0 ? x : i == 1 ? y : z;
            set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
        }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 right => new(1, 0, 0);
        public static Vector3 left => new(-1, 0, 0);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 back => new(0, 0, -1);
        public static Vector3 positiveInfinity => new(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        public static Vector3 negativeInfinity => new(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() { this = normalized; }
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => a + (b - a) * t;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));
        public static Vector3 ClampMagnitude(Vector3 v, float max) { float m = v.magnitude; return m > max ? v * (max / m) : v; }
        public static Vector3 Project(Vector3 v, Vector3 n) { float s = n.sqrMagnitude; return s < 1e-12f ? zero : n * (Dot(v, n) / s); }
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 n) => v - Project(v, n);
        public static float Angle(Vector3 a, Vector3 b)
        {
            float d = MathF.Sqrt(a.sqrMagnitude * b.sqrMagnitude);
            if (d < 1e-15f) return 0f;
            return MathF.Acos(Mathf.Clamp(Dot(a, b) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float s) => new(a.x * s, a.y * s, a.z * s);
        public static Vector3 operator *(float s, Vector3 a) => a * s;
        public static Vector3 operator /(Vector3 a, float s) => new(a.x / s, a.y / s, a.z / s);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
        public string ToString(string f) => $"({x.ToString(f)}, {y.ToString(f)}, {z.ToString(f)})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static Quaternion Inverse(Quaternion q)
        {
            float n = Dot(q, q);
            return n < 1e-12f ? identity : new(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }
        public Quaternion normalized
        {
            get { float n = MathF.Sqrt(Dot(this, this)); return n < 1e-6f ? identity : new(x / n, y / n, z / n, w / n); }
        }
        public Vector3 eulerAngles
        {
            get
            {
                // Unity's order: z, then x, then y.
                var q = normalized;
                float sx = 2f * (q.w * q.x - q.y * q.z);
                float ex = MathF.Asin(Mathf.Clamp(sx, -1f, 1f));
                float ey = MathF.Atan2(2f * (q.w * q.y + q.x * q.z), 1f - 2f * (q.x * q.x + q.y * q.y));
                float ez = MathF.Atan2(2f * (q.w * q.z + q.x * q.y), 1f - 2f * (q.x * q.x + q.z * q.z));
                static float D(float r) { float d = r * Mathf.Rad2Deg; return d < 0 ? d + 360f : d; }
                return new Vector3(D(ex), D(ey), D(ez));
            }
        }
        public static Quaternion Euler(float ex, float ey, float ez) =>
            AngleAxis(ey, Vector3.up) * AngleAxis(ex, Vector3.right) * AngleAxis(ez, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public static Quaternion AngleAxis(float deg, Vector3 axis)
        {
            var n = axis.normalized;
            if (n.sqrMagnitude < 1e-12f) return identity;
            float h = deg * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
            return new(n.x * s, n.y * s, n.z * s, MathF.Cos(h));
        }
        public void ToAngleAxis(out float angle, out Vector3 axis)
        {
            var q = normalized;
            if (q.w < 0) q = new(-q.x, -q.y, -q.z, -q.w);
            angle = 2f * MathF.Acos(Mathf.Clamp(q.w, -1f, 1f)) * Mathf.Rad2Deg;
            float s = MathF.Sqrt(MathF.Max(0f, 1f - q.w * q.w));
            axis = s < 1e-5f ? Vector3.right : new Vector3(q.x / s, q.y / s, q.z / s);
        }
        public static float Angle(Quaternion a, Quaternion b)
        {
            float d = MathF.Min(MathF.Abs(Dot(a.normalized, b.normalized)), 1f);
            return d > 0.999999f ? 0f : 2f * MathF.Acos(d) * Mathf.Rad2Deg;
        }
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            var a = from.normalized; var b = to.normalized;
            float d = Vector3.Dot(a, b);
            if (d > 0.999999f) return identity;
            if (d < -0.999999f)
            {
                var axis = Vector3.Cross(Vector3.right, a);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
                return AngleAxis(180f, axis);
            }
            var c = Vector3.Cross(a, b);
            return new Quaternion(c.x, c.y, c.z, 1f + d).normalized;
        }
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            var f = forward.normalized;
            if (f.sqrMagnitude < 1e-12f) return identity;
            var r = Vector3.Cross(up, f).normalized;
            if (r.sqrMagnitude < 1e-12f) return FromToRotation(Vector3.forward, f);
            var u = Vector3.Cross(f, r);
            // Rotation matrix with columns r, u, f to a quaternion.
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
            float tr = m00 + m11 + m22;
            Quaternion q;
            if (tr > 0f) { float s = MathF.Sqrt(tr + 1f) * 2f; q = new((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s); }
            else if (m00 > m11 && m00 > m22) { float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f; q = new(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
            else if (m11 > m22) { float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f; q = new((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s); }
            else { float s = MathF.Sqrt(1f + m22 - m00 - m11) * 2f; q = new((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s); }
            return q.normalized;
        }
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float d = Dot(a, b);
            if (d < 0f) { b = new(-b.x, -b.y, -b.z, -b.w); d = -d; }
            if (d > 0.9995f)
                return new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t).normalized;
            float th = MathF.Acos(d), s = MathF.Sin(th);
            float wa = MathF.Sin((1f - t) * th) / s, wb = MathF.Sin(t * th) / s;
            return new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb).normalized;
        }
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));
        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDeg)
        {
            float a = Angle(from, to);
            return a < 1e-4f ? to : SlerpUnclamped(from, to, MathF.Min(1f, maxDeg / a));
        }
        public override string ToString() => $"({x:F3}, {y:F3}, {z:F3}, {w:F3})";
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Infinity = float.PositiveInfinity;
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Abs(float v) => MathF.Abs(v);
        public static int Abs(int v) => Math.Abs(v);
        public static float Max(float a, float b) => a > b ? a : b;
        /// <summary>
        /// An empty argument list throws here, because v[0] is read first; Unity's Mathf.Max, and
        /// likewise Mathf.Min below, return 0 for an empty list.
        /// </summary>
        public static float Max(params float[] v) { float m = v[0]; foreach (var f in v) if (f > m) m = f; return m; }
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Min(params float[] v) { float m = v[0]; foreach (var f in v) if (f < m) m = f; return m; }
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Round(float v) => MathF.Round(v, MidpointRounding.ToEven);
        public static int RoundToInt(float v) => (int)Round(v);
        public static int CeilToInt(float v) => (int)MathF.Ceiling(v);
        public static int FloorToInt(float v) => (int)MathF.Floor(v);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float v) => a == b ? 0f : Clamp01((v - a) / (b - a));
        public static float MoveTowards(float a, float b, float d) => MathF.Abs(b - a) <= d ? b : a + MathF.Sign(b - a) * d;
        public static float SmoothStep(float a, float b, float t) { t = Clamp01(t); t = t * t * (3f - 2f * t); return a + (b - a) * t; }
        public static float Sqrt(float v) => MathF.Sqrt(v);
        public static float Exp(float v) => MathF.Exp(v);
        public static float Acos(float v) => MathF.Acos(v);
        public static float Sin(float v) => MathF.Sin(v);
        public static float Cos(float v) => MathF.Cos(v);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Sign(float v) => v >= 0f ? 1f : -1f;
        public static float Pow(float a, float b) => MathF.Pow(a, b);
        public static bool Approximately(float a, float b) =>
            MathF.Abs(b - a) < MathF.Max(1e-6f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), float.Epsilon * 8f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color red => new(1, 0, 0);
        public static Color yellow => new(1, 0.92f, 0.016f);
        public static Color cyan => new(0, 1, 1);
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 p) { var lo = Vector3.Min(min, p); var hi = Vector3.Max(max, p); center = (lo + hi) * 0.5f; extents = (hi - lo) * 0.5f; }
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Max(min, Vector3.Min(max, p));
        public float SqrDistance(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude;
        public bool Contains(Vector3 p) => SqrDistance(p) == 0f;
        public bool Intersects(Bounds b) => min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
    }

    public static class Time
    {
        // Set by the host loop.
        public static float time, deltaTime, unscaledTime, unscaledDeltaTime, fixedTime;
        public static float fixedDeltaTime = 0.02f, timeScale = 1f;
        public static int frameCount;
    }

    public enum HideFlags { None = 0 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }

    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        static int _nextId;
        readonly int _id = --_nextId;
        internal bool _destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override T TryCast<T>() where T : class => _destroyed ? null : base.TryCast<T>();
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a._destroyed, bn = b is null || b._destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object u && this == u;
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        /// <summary>
        /// Destruction happens at once here: the object reads as null straight away and no script
        /// messages run, whereas Unity's Destroy takes effect at the end of the current frame.
        /// </summary>
        public static void Destroy(Object o) { if (o is null) return; o.OnDestroy(); }
        /// <summary>
        /// The delay is ignored and the object goes at once; Unity waits that many seconds.
        /// </summary>
        public static void Destroy(Object o, float delay) => Destroy(o);
        public static void DestroyImmediate(Object o) => Destroy(o);
        internal virtual void OnDestroy() { _destroyed = true; }

        public static T[] FindObjectsOfType<T>() where T : Object => Scene.Find<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Scene.Find<T>(includeInactive);
    }

    /// <summary>Every game object that exists; the stand-in's scene.</summary>
    public static class Scene
    {
        public static readonly List<GameObject> All = new();
        internal static T[] Find<T>(bool inactive) where T : Object
        {
            var r = new List<T>();
            foreach (var g in All.ToArray())
            {
                if (g == null || (!inactive && !g.activeInHierarchy)) continue;
                if (g is T t) r.Add(t);
                foreach (var c in g._comps) if (c is T ct && (inactive || !(c is Behaviour b) || b.enabled)) r.Add(ct);
            }
            return r.ToArray();
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Only game objects in the scene list and their components are searched, inactive ones
        /// included; Unity's version also returns assets and other loaded objects that are in no
        /// scene.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Scene.Find<T>(true);
    }

    public struct SceneRef { public string name; public bool IsValid() => name != null; }

    public class GameObject : Object
    {
        internal readonly List<Component> _comps = new();
        bool _active = true;
        public GameObject() : this("GameObject") { }
        public GameObject(string name)
        {
            this.name = name;
            Scene.All.Add(this);
            _comps.Add(new Transform { _go = this });
        }
        public Transform transform => (Transform)_comps[0];
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; Unity would also send enable and disable messages to the
        /// object's scripts.
        /// </summary>
        public void SetActive(bool on) { _active = on; }
        public int layer { get; set; }
        /// <summary>
        /// Every game object reports the same scene name, unlike Unity, where the name is that of
        /// the loaded scene holding the object.
        /// </summary>
        public SceneRef scene => new SceneRef { name = "Scene" };
        public T AddComponent<T>() where T : Component, new()
        {
            // Only the internal Awake hook runs here; Unity would also call OnEnable and, later,
            // Start on a script.
            var c = new T();
            c._go = this;
            _comps.Add(c);
            c.Awake();
            return c;
        }
        public T GetComponent<T>() where T : class { foreach (var c in _comps) if (c is T t && !c._destroyed) return t; return null; }
        public T[] GetComponents<T>() where T : class { var r = new List<T>(); foreach (var c in _comps) if (c is T t && !c._destroyed) r.Add(t); return r.ToArray(); }
        public T GetComponentInChildren<T>() where T : class => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool inactive) where T : class { var a = GetComponentsInChildren<T>(inactive); return a.Length > 0 ? a[0] : null; }
        public T[] GetComponentsInChildren<T>() where T : class => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool inactive) where T : class
        {
            var r = new List<T>();
            void Walk(Transform t)
            {
                if (!inactive && !t.gameObject.activeInHierarchy) return;
                r.AddRange(t.gameObject.GetComponents<T>());
                foreach (var ch in t._children.ToArray()) Walk(ch);
            }
            Walk(transform);
            return r.ToArray();
        }
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return null;
        }
        public T[] GetComponentsInParent<T>() where T : class
        {
            var r = new List<T>();
            for (var t = transform; t != null; t = t.parent) r.AddRange(t.gameObject.GetComponents<T>());
            return r.ToArray();
        }
        internal override void OnDestroy()
        {
            if (_destroyed) return;
            foreach (var ch in transform._children.ToArray()) ch.gameObject.OnDestroy();
            foreach (var c in _comps.ToArray()) c._destroyed = true;
            transform.SetParent(null);
            base.OnDestroy();
            Scene.All.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;
        public new string name { get => _go?.name; set { if (_go != null) _go.name = value; } }
        internal virtual void Awake() { }
        public T GetComponent<T>() where T : class => _go.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => _go.GetComponents<T>();
        public T GetComponentInChildren<T>() where T : class => _go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool inactive) where T : class => _go.GetComponentInChildren<T>(inactive);
        public T[] GetComponentsInChildren<T>() where T : class => _go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool inactive) where T : class => _go.GetComponentsInChildren<T>(inactive);
        public T GetComponentInParent<T>() where T : class => _go.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() where T : class => _go.GetComponentsInParent<T>();
        internal override void OnDestroy()
        {
            // Destroying a Transform takes the whole game object with it here; Unity refuses to
            // destroy a Transform and logs an error instead.
            if (this is Transform) { _go?.OnDestroy(); return; }
            base.OnDestroy();
            _go?._comps.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new();
        Vector3 _lp, _ls = Vector3.one;
        Quaternion _lr = Quaternion.identity;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int i) => _children[i];
        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// Nothing stops a transform from becoming its own parent or a child of one of its
        /// descendants, while Unity rejects such a parent with an error. World position and
        /// rotation are kept, but scale is not recomputed against the new parent as Unity does.
        /// </summary>
        public void SetParent(Transform p, bool keepWorld)
        {
            var pos = position; var rot = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (keepWorld) { position = pos; rotation = rot; }
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        /// <summary>
        /// Only a direct child with exactly that name matches; Unity also accepts a slash-separated
        /// path such as "Arm/Hand" and walks it down the tree.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (var c in _children) if (c.name == n) return c;
            return null;
        }

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value.normalized; }
        public Vector3 localScale { get => _ls; set => _ls = value; }
        public Vector3 localEulerAngles { get => _lr.eulerAngles; set => _lr = Quaternion.Euler(value); }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Quaternion rotation
        {
            get => _parent == null ? _lr : _parent.rotation * _lr;
            set => _lr = (_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
        }
        public Vector3 position
        {
            get => _parent == null ? _lp : _parent.TransformPoint(_lp);
            set => _lp = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Vector3 lossyScale => _parent == null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void GetPositionAndRotation(out Vector3 p, out Quaternion r) { p = position; r = rotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = _lr * Vector3.Scale(_ls, p) + _lp;
            return _parent == null ? v : _parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(_lr) * (p - _lp);
            return new Vector3(Div(v.x, _ls.x), Div(v.y, _ls.y), Div(v.z, _ls.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);
    }

    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// The body is placed at once here; Unity moves it there during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public Vector3 GetPointVelocity(Vector3 p) => velocity + Vector3.Cross(angularVelocity, p - worldCenterOfMass);
        /// <summary>
        /// The force becomes a velocity change at once, using fixedDeltaTime for Force and
        /// Acceleration, while Unity applies it during the next physics step. For example, mass 2,
        /// a Force of (10,0,0) and the default step of 0.02 add 10 × 0.02 / 2 = 0.1 to velocity.x.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode m = ForceMode.Force)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime;
            velocity += m switch { ForceMode.Impulse => f / mass, ForceMode.VelocityChange => f, ForceMode.Acceleration => f * dt, _ => f * dt / mass };
        }
        /// <summary>
        /// Bodies never sleep here, so WakeUp does nothing and IsSleeping is always false; Unity
        /// puts resting bodies to sleep.
        /// </summary>
        public void WakeUp() { }
        public bool IsSleeping() => false;
    }

    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum RotationDriveMode { XYAndZ, Slerp }
    public enum JointProjectionMode { None, PositionAndRotation }

    public struct SoftJointLimit { public float limit, bounciness, contactDistance; }
    public struct SoftJointLimitSpring { public float spring, damper; }
    public struct JointDrive { public float positionSpring, positionDamper, maximumForce; public bool useAcceleration; }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        /// <summary>
        /// Nothing checks these limits here, so a joint never breaks; Unity breaks the joint once
        /// force or torque passes them.
        /// </summary>
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public float massScale { get; set; } = 1f;
        public float connectedMassScale { get; set; } = 1f;
    }

    public class FixedJoint : Joint { }

    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimitSpring linearLimitSpring { get; set; }
        public JointDrive xDrive { get; set; }
        public JointDrive yDrive { get; set; }
        public JointDrive zDrive { get; set; }
        public JointDrive slerpDrive { get; set; }
        public JointDrive angularXDrive { get; set; }
        public JointDrive angularYZDrive { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
        public Vector3 targetPosition { get; set; }
        public Vector3 targetVelocity { get; set; }
        public Quaternion targetRotation { get; set; } = Quaternion.identity;
        public JointProjectionMode projectionMode { get; set; }
        public bool configuredInWorldSpace { get; set; }
        /// <summary>No physics engine: the force is what the host sets.</summary>
        public Vector3 currentForce { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>The collider's box in local space; each shape sets it.</summary>
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);
        /// <summary>
        /// The world box encloses the eight transformed corners of the local box, so a rotated
        /// sphere gets a larger box than the sphere needs. A sphere of radius 0.5 turned 45° about
        /// y spans about 1.41 in x and z here, where Unity's sphere bounds stay 1.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                var lb = LocalBox; var t = transform;
                var b = new Bounds(t.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var c = new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
                    b.Encapsulate(t.TransformPoint(lb.center + Vector3.Scale(lb.extents, c)));
                }
                return b;
            }
        }
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * (2f * radius));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBox
        {
            get
            {
                var s = Vector3.one * (2f * radius);
                s[direction] = Mathf.Max(height, 2f * radius);
                return new Bounds(center, s);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBox => sharedMesh == null ? base.LocalBox : sharedMesh.bounds;
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    public static class Physics
    {
        // Pairs of colliders told to ignore each other, by instance id.
        static readonly HashSet<(int, int)> _ignored = new();
        static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (a == null || b == null) return;
            if (ignore) _ignored.Add(Key(a, b)); else _ignored.Remove(Key(a, b));
        }
        public static bool GetIgnoreCollision(Collider a, Collider b) => a != null && b != null && _ignored.Contains(Key(a, b));

        /// <summary>Box overlap of the two colliders' world bounds, along the least deep axis.</summary>
        public static bool ComputePenetration(Collider a, Vector3 posA, Quaternion rotA, Collider b, Vector3 posB, Quaternion rotB,
            out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if (a == null || b == null) return false;
            var ba = a.bounds; ba.center += posA - a.transform.position;
            var bb = b.bounds; bb.center += posB - b.transform.position;
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float over = Mathf.Min(ba.max[i], bb.max[i]) - Mathf.Max(ba.min[i], bb.min[i]);
                if (over <= 0f) return false;
                if (over < best)
                {
                    best = over;
                    var d = Vector3.zero; d[i] = ba.center[i] >= bb.center[i] ? 1f : -1f;
                    direction = d;
                }
            }
            distance = best;
            return true;
        }

        /// <summary>
        /// The test uses each collider's world box, so a point beyond the real shape but near a box
        /// corner still counts. No layer mask is taken into account, and colliders that are
        /// disabled or on inactive objects are left out.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 p, float r)
        {
            var res = new List<Collider>();
            foreach (var c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && c.bounds.SqrDistance(p) <= r * r) res.Add(c);
            return res.ToArray();
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Bounds localBounds { get; set; }
        public Bounds bounds
        {
            get
            {
                var t = transform; var b = new Bounds(t.TransformPoint(localBounds.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var c = new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
                    b.Encapsulate(t.TransformPoint(localBounds.center + Vector3.Scale(localBounds.extents, c)));
                }
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class AudioClip : Object
    {
        /// <summary>
        /// Clips here hold no audio data; the length is a fixed default that the host can set,
        /// while in Unity it comes from the clip.
        /// </summary>
        public float length { get; set; } = 0.1f;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// No sound plays, and isPlaying stays true once set, while Unity clears it when the clip
        /// ends; PlayOneShot also ignores its volume argument.
        /// </summary>
        public void Play() { isPlaying = clip != null; }
        public void PlayOneShot(AudioClip c, float v = 1f) { isPlaying = c != null; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : UnityEngine.Object { }
}
