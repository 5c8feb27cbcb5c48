// Stand-in for the game engine (UnityEngine and its Events, Rendering and HighDefinition parts).
// Only the members the plug-in and the example call, doing their plain work: maths, objects with the
// engine's null rule, a transform hierarchy, box-collider physics, layers, time and a frame step.
// Meshes, textures, materials and audio keep their data; nothing is drawn or heard.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        /// <summary>Approximate, as the engine's is: closer than 1e-5 counts as equal.</summary>
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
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

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            float h = degrees * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
            var n = axis.normalized;
            return new Quaternion(n.x * s, n.y * s, n.z * s, MathF.Cos(h));
        }

        /// <summary>Z, then X, then Y, as the engine applies Euler angles.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            var f = forward.normalized;
            if (f.sqrMagnitude == 0) return identity;
            var r = Vector3.Cross(up, f).normalized;
            if (r.sqrMagnitude == 0) r = Vector3.Cross(Vector3.forward, f).normalized;
            var u = Vector3.Cross(f, r);
            // The rotation matrix's columns are r, u and f.
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
            float tr = m00 + m11 + m22;
            if (tr > 0) { float s = MathF.Sqrt(tr + 1) * 2; return new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s); }
            if (m00 > m11 && m00 > m22) { float s = MathF.Sqrt(1 + m00 - m11 - m22) * 2; return new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
            if (m11 > m22) { float s = MathF.Sqrt(1 + m11 - m00 - m22) * 2; return new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s); }
            { float s = MathF.Sqrt(1 + m22 - m00 - m11) * 2; return new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s); }
        }

        public Vector3 eulerAngles
        {
            get
            {
                var f = this * Vector3.forward; var r = this * Vector3.right; var u = this * Vector3.up;
                float ex = MathF.Asin(Mathf.Clamp(-f.y, -1, 1)), ey = MathF.Atan2(f.x, f.z), ez = MathF.Atan2(r.y, u.y);
                static float Deg(float a) { float d = a * Mathf.Rad2Deg % 360f; return d < 0 ? d + 360f : d; }
                return new Vector3(Deg(ex), Deg(ey), Deg(ez));
            }
        }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI, Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Exp(float f) => MathF.Exp(f);
        public static float Abs(float f) => MathF.Abs(f);
        public static float Sign(float f) => f >= 0 ? 1f : -1f;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = -2f * t * t * t + 3f * t * t; return to * t + from * (1f - t); }
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
        public static float PingPong(float t, float length) => length - Abs(Repeat(t, length * 2f) - length);
        public static float MoveTowards(float cur, float target, float maxDelta) => Abs(target - cur) <= maxDelta ? target : cur + Sign(target - cur) * maxDelta;
        public static float LinearToGammaSpace(float v) => v <= 0.0031308f ? 12.92f * v : 1.055f * MathF.Pow(v, 1f / 2.4f) - 0.055f;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0, 0, 0);
        public static Color white => new Color(1, 1, 1);
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public override string ToString() => $"RGBA({r:0.000}, {g:0.000}, {b:0.000}, {a:0.000})";
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Expand(float amount) { extents += Vector3.one * (amount * 0.5f); }
        internal static Bounds Around(IEnumerable<Vector3> points)
        {
            var lo = points.Aggregate((a, b) => new Vector3(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z)));
            var hi = points.Aggregate((a, b) => new Vector3(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z)));
            return new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        public bool Contains(Vector3 p) =>
            p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
    }

    /// <summary>
    /// The frame loop: the host steps it, and it runs Update on the active behaviours, then destroys
    /// what was destroyed during the frame.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Object> Doomed = new List<Object>();

        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            foreach (var b in Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<MonoBehaviour>().ToList())
                if (!b.destroyed && b.enabled && b.gameObject.activeInHierarchy) b.Call("Update");
            var doomed = Doomed.ToList(); Doomed.Clear();
            foreach (var o in doomed) o.Kill();
        }

        /// <summary>A fresh world: every object goes at once. The clock runs on, as it does for a process.</summary>
        public static void Reset()
        {
            foreach (var g in Objects.ToList()) g.Kill();
            Objects.Clear(); Doomed.Clear();
        }

        internal static void Doom(Object o) { if (o != null && !Doomed.Contains(o)) Doomed.Add(o); }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public class Object
    {
        public string name;
        internal bool destroyed;

        /// <summary>The engine's null rule: a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>Deferred to the end of the frame, as the engine does.</summary>
        public static void Destroy(Object o) => Engine.Doom(o);

        internal virtual void Kill() { destroyed = true; }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().Where(c => c != null).ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable runs on the new instance, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Sprite : Object { }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public int layer;
        public string tag = "Untagged";
        public bool activeSelf = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
            Engine.Objects.Add(this);
        }

        public GameObject gameObject => this;
        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Runs the component's Awake, as the engine does.</summary>
        public Component AddComponent(Type t)
        {
            var c = Attach((Component)Activator.CreateInstance(t, true));
            // Only Awake is called, while Unity also calls OnEnable on an active, enabled
            // behaviour.
            if (c is MonoBehaviour b) b.Call("Awake");
            return c;
        }

        private Component Attach(Component c) { c.gameObject = this; c.name = name; Components.Add(c); return c; }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Matches the exact name only. Unity's Find also accepts a slash-separated path.
        /// </summary>
        public static GameObject Find(string name) => Engine.Objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal override void Kill()
        {
            if (destroyed) return;
            foreach (var c in transform.children.ToList()) c.gameObject.Kill();
            foreach (var b in Components.OfType<MonoBehaviour>()) b.Call("OnDestroy");
            foreach (var c in Components) c.destroyed = true;
            transform.SetParent(null);
            destroyed = true;
            Engine.Objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T c) return c;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var all = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                all.AddRange(t.gameObject.Components.OfType<T>());
                foreach (var c in t.children) Walk(c);
            }
            Walk(transform);
            return all.ToArray();
        }

        internal override void Kill() { destroyed = true; gameObject.Components.Remove(this); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal void Call(string message)
        {
            var key = (GetType(), message);
            if (!Methods.TryGetValue(key, out var m))
                Methods[key] = m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            m?.Invoke(this, null);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        /// <summary>
        /// Looks only at direct children by exact name. Unity's Transform.Find also takes a
        /// slash-separated path.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);

        public bool IsChildOf(Transform t)
        {
            for (var c = this; c != null; c = c.parent) if (ReferenceEquals(c, t)) return true;
            return false;
        }

        /// <summary>
        /// No scale exists here, so points are only rotated and moved. Unity's TransformPoint also
        /// applies scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }

    // --- physics ---------------------------------------------------------------------------

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>The world axis-aligned box around the rotated box.</summary>
        public Bounds bounds
        {
            get
            {
                var r = transform.rotation; var e = size * 0.5f;
                Vector3 ax = r * new Vector3(e.x, 0, 0), ay = r * new Vector3(0, e.y, 0), az = r * new Vector3(0, 0, e.z);
                var ext = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                    Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y), Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
                return new Bounds(transform.TransformPoint(center), ext * 2f);
            }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public static class LayerMask
    {
        /// <summary>The fixed layer table of the layers the plug-in names.</summary>
        private static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["Props"] = 6, ["Room"] = 8, ["InteractableObject"] = 9, ["Colliders"] = 11,
            ["PlaceableShipObjects"] = 26, ["PlacementBlocker"] = 27, ["Railing"] = 28,
        };
        public static int NameToLayer(string name) => Layers.TryGetValue(name, out int l) ? l : -1;
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public static class Physics
    {
        private static IEnumerable<BoxCollider> Candidates(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<BoxCollider>().Where(c => c.enabled && (mask & 1 << c.gameObject.layer) != 0
                && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        /// <summary>Nearest hit first. A collider the ray starts inside is not hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default; hit.distance = float.PositiveInfinity;
            var dir = direction.normalized;
            foreach (var c in Candidates(layerMask, q))
            {
                var rot = c.transform.rotation; var inv = Quaternion.Inverse(rot);
                Vector3 o = inv * (origin - c.transform.TransformPoint(c.center)), d = inv * dir, e = c.size * 0.5f;
                float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1;
                for (int i = 0; i < 3; i++)
                {
                    float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z, ei = i == 0 ? e.x : i == 1 ? e.y : e.z;
                    if (MathF.Abs(di) < 1e-9f) { if (oi < -ei || oi > ei) { tmin = float.PositiveInfinity; break; } continue; }
                    float t1 = (-ei - oi) / di, t2 = (ei - oi) / di;
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > tmin) { tmin = t1; axis = i; }
                    tmax = MathF.Min(tmax, t2);
                }
                if (axis < 0 || tmin > tmax || tmin < 0 || tmin > maxDistance || tmin >= hit.distance) continue;
                float sd = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                var n = new Vector3(axis == 0 ? -MathF.Sign(sd) : 0, axis == 1 ? -MathF.Sign(sd) : 0, axis == 2 ? -MathF.Sign(sd) : 0);
                hit = new RaycastHit { point = origin + dir * tmin, normal = rot * n, distance = tmin, collider = c };
            }
            return hit.collider != null;
        }

        /// <summary>Separating-axis test of the query box against each box; touching does not count.</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q)
        {
            var a = Axes(orientation);
            var found = new List<Collider>();
            foreach (var c in Candidates(layerMask, q))
            {
                var b = Axes(c.transform.rotation);
                var eb = c.size * 0.5f;
                var t = c.transform.TransformPoint(c.center) - center;
                var tests = new List<Vector3>(a.Concat(b));
                foreach (var u in a) foreach (var v in b) { var x = Vector3.Cross(u, v); if (x.sqrMagnitude > 1e-8f) tests.Add(x.normalized); }
                bool apart = tests.Any(ax =>
                    MathF.Abs(Vector3.Dot(t, ax)) > Radius(a, halfExtents, ax) + Radius(b, eb, ax) - 1e-5f);
                if (!apart) found.Add(c);
            }
            return found.ToArray();
        }

        private static Vector3[] Axes(Quaternion r) => new[] { r * Vector3.right, r * Vector3.up, r * Vector3.forward };

        private static float Radius(Vector3[] axes, Vector3 e, Vector3 ax) =>
            e.x * MathF.Abs(Vector3.Dot(axes[0], ax)) + e.y * MathF.Abs(Vector3.Dot(axes[1], ax)) + e.z * MathF.Abs(Vector3.Dot(axes[2], ax));
    }

    // --- meshes, textures, materials ------------------------------------------------------

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private int[] _triangles = new int[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Bounds bounds;
        public bool isReadable { get; private set; } = true;

        public Vector3[] vertices { get => _vertices; set => _vertices = value; }

        /// <summary>Every index must name an existing vertex, as the engine checks.</summary>
        public int[] triangles
        {
            get => _triangles;
            set
            {
                if (value.Any(i => i < 0 || i >= _vertices.Length)) throw new ArgumentException("Mesh.triangles: an index is out of range of the vertices");
                _triangles = value;
            }
        }

        public void SetVertices(List<Vector3> v) => _vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetUVs(int channel, List<Vector2> u) => uv = u.ToArray();

        public void RecalculateBounds()
        {
            bounds = _vertices.Length == 0 ? default : Bounds.Around(_vertices);
        }

        /// <summary>Tangents only shade; nothing is drawn here.</summary>
        public void RecalculateTangents() { }
        /// <summary>
        /// Only clears the flag, and the vertices stay readable afterwards. In Unity, a
        /// non-readable mesh's data can no longer be read from script.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        /// <summary>The world box of the mesh, or an empty box at the object without one.</summary>
        public Bounds bounds
        {
            get
            {
                var m = GetComponent<MeshFilter>()?.sharedMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                var corners = new List<Vector3>();
                foreach (int sx in new[] { -1, 1 }) foreach (int sy in new[] { -1, 1 }) foreach (int sz in new[] { -1, 1 })
                    corners.Add(transform.TransformPoint(m.bounds.center + Vector3.Scale(m.bounds.extents, new Vector3(sx, sy, sz))));
                return Bounds.Around(corners);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width, height, anisoLevel;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }

        /// <summary>Takes the PNG's size from its header; false when the data is no PNG.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            // Only PNG is recognised here, while Unity also decodes JPG. No pixels are kept, and
            // markNonReadable is ignored.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Shader : Object
    {
        /// <summary>The shaders the ship has, with the properties each declares.</summary>
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["HDRP/Lit"] = new[] { "_BaseColor", "_BaseColorMap", "_NormalMap", "_MaskMap", "_DetailMap", "_EmissiveColor",
                "_EmissiveColorMap", "_BentNormalMap", "_HeightMap", "_Metallic", "_Smoothness", "_SurfaceType", "_BlendMode",
                "_AlphaCutoffEnable", "_DoubleSidedEnable", "_TransparentZWrite", "_EnableFogOnTransparent" },
            ["HDRP/Unlit"] = new[] { "_UnlitColor", "_UnlitColorMap", "_SurfaceType" },
        };
        internal string[] Properties;
        public static Shader Find(string name) => Known.TryGetValue(name, out var p) ? new Shader { name = name, Properties = p } : null;
    }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            name = shader.name;
        }

        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }

        public bool HasProperty(string p) => shader.Properties.Contains(p);
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public void SetFloat(string p, float v) => _values[p] = v;
        public void SetColor(string p, Color v) => _values[p] = v;
        public void SetTexture(string p, Texture v) => _values[p] = v;
        /// <summary>
        /// A property that was never set reads 0 here, and GetColor gives all zeros, where Unity
        /// gives the shader's default. With _SurfaceType unset, ValidateMaterial treats the
        /// material as opaque.
        /// </summary>
        public float GetFloat(string p) => _values.TryGetValue(p, out var v) ? (float)v : 0f;
        public Color GetColor(string p) => _values.TryGetValue(p, out var v) ? (Color)v : default;
    }

    // --- audio ---------------------------------------------------------------------------

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;
        private float[] _data;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offset) { Array.Copy(data, 0, _data, offset, Math.Min(data.Length, _data.Length - offset)); return true; }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        /// <summary>
        /// playOnAwake has no effect here: nothing plays until Play is called, whereas Unity starts
        /// the clip when the source wakes.
        /// </summary>
        public bool loop, playOnAwake = true;
        public float volume = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        private float _startedAt = float.NaN;
        /// <summary>The one-shots played, with their volumes, newest last.</summary>
        public readonly List<(AudioClip clip, float volume)> OneShots = new List<(AudioClip, float)>();

        public bool isPlaying => !float.IsNaN(_startedAt) && clip != null && (loop || Time.time < _startedAt + clip.length);
        public void Play() => _startedAt = Time.time;
        public void Stop() => _startedAt = float.NaN;
        public void PlayOneShot(AudioClip c, float volumeScale) => OneShots.Add((c, volumeScale));
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        private UnityAction _calls;
        public void AddListener(UnityAction a) => _calls += a;
        public void Invoke() => _calls?.Invoke();
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private UnityAction<T0> _calls;
        public void AddListener(UnityAction<T0> a) => _calls += a;
        public void Invoke(T0 arg) => _calls?.Invoke(arg);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, Transparent = 3000, Overlay = 4000 }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum SurfaceType { Opaque, Transparent }

    public static class HDMaterial
    {
        /// <summary>Sets the keyword and queue that go with the material's surface type.</summary>
        public static bool ValidateMaterial(Material m)
        {
            // Touches only the transparent-surface keyword and the render queue. HDRP's version
            // sets all of the material's keywords and passes from its properties.
            bool transparent = m.GetFloat("_SurfaceType") == (float)SurfaceType.Transparent;
            if (transparent) m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); else m.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = (int)(transparent ? RenderQueue.Transparent : RenderQueue.Geometry);
            return true;
        }
    }
}
