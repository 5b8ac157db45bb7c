// Stand-in for UnityEngine's Transform and value types: a hierarchy of parents and children with
// local positions; no rendering.
using System.Collections;
using System.Globalization;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Transform parent_;
        internal readonly List<Transform> children = new();

        public Transform() { }
        public Transform(nint pointer) : base(pointer) { }

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        /// <summary>
        /// Rotation is not composed with the parents' here: rotation is simply localRotation,
        /// unlike Unity, where it is the world rotation.
        /// </summary>
        public Quaternion rotation { get => localRotation; set => localRotation = value; }
        public Vector3 localEulerAngles { get; set; }
        /// <summary>
        /// Likewise eulerAngles is just localEulerAngles, and neither is kept in step with the
        /// rotation quaternions, which Unity keeps linked.
        /// </summary>
        public Vector3 eulerAngles { get => localEulerAngles; set => localEulerAngles = value; }

        public virtual Vector3 position
        {
            // World position here only scales and offsets by the parents and ignores their
            // rotation, which Unity also applies. Example: a parent at (1,0,0) with scale 2 and a
            // child at local (1,0,0) gives world (3,0,0).
            get => parent_ == null ? localPosition : parent_.position + Vector3.Scale(localPosition, parent_.lossyScale);
            set => localPosition = parent_ == null ? value : Vector3.Divide(value - parent_.position, parent_.lossyScale);
        }

        public Vector3 lossyScale => parent_ == null ? localScale : Vector3.Scale(localScale, parent_.lossyScale);

        public Transform parent { get => parent_; set => SetParent(value); }
        public Transform root => parent_ == null ? this : parent_.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public virtual void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parent_?.children.RemoveReference(this);
            parent_ = newParent;
            newParent?.children.Add(this);
            // Only position is kept when worldPositionStays is true; Unity keeps world rotation
            // and scale as well.
            if (worldPositionStays) position = world;
        }

        /// <summary>
        /// A root gives 0 here and SetSiblingIndex does nothing for it, whereas Unity orders root
        /// objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => parent_?.children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            if (parent_ == null) return;
            parent_.children.RemoveReference(this);
            parent_.children.Insert(Math.Clamp(index, 0, parent_.children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent_)
                if (t == other) return true;
            return false;
        }

        /// A child by name, or a path of names separated by '/'.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal virtual void TakeOver(Transform old)
        {
            gameObject_ = old.gameObject_;
            localPosition = old.localPosition;
            localScale = old.localScale;
            parent_ = old.parent_;
            if (parent_ != null) parent_.children[parent_.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (Transform child in children) child.parent_ = this;
        }
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 one => new(1, 1);
        public static Vector2 up => new(0, 1);
        public static Vector2 right => new(1, 0);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float s) => new(a.x * s, a.y * s);
        public static Vector2 operator *(float s, Vector2 a) => a * s;
        public static Vector2 operator /(Vector2 a, float s) => new(a.x / s, a.y / s);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        /// <summary>
        /// Exact comparison here; Unity's == on vectors treats values closer than a small tolerance
        /// as equal.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
        public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public bool Equals(Vector2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is Vector2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0) { }
        public static Vector3 zero => default;
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float s) => new(a.x * s, a.y * s, a.z * s);
        public static Vector3 operator *(float s, Vector3 a) => a * s;
        public static Vector3 operator /(Vector3 a, float s) => new(a.x / s, a.y / s, a.z / s);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        internal static Vector3 Divide(Vector3 a, Vector3 b) => new(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        /// <summary>
        /// Exact too, unlike Unity's tolerant Vector3 comparison.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);
        public static implicit operator Unity.Mathematics.float3(Vector3 v) => new(v.x, v.y, v.z);
        public static implicit operator Vector3(Unity.Mathematics.float3 v) => new(v.x, v.y, v.z);
        public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public partial struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => default;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2}, {3:F2})", x, y, z, w);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        /// <summary>
        /// Always gives identity and ignores the angles, whereas Unity builds the rotation from
        /// them.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) => identity;
        public static implicit operator Unity.Mathematics.quaternion(Quaternion q) => new(q.x, q.y, q.z, q.w);
        public static implicit operator Quaternion(Unity.Mathematics.quaternion q) => new(q.value.x, q.value.y, q.value.z, q.value.w);
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public static Color clear => new(0, 0, 0, 0);
        public static Color red => new(1, 0, 0);
        public static Color green => new(0, 1, 0);
        public static Color yellow => new(1, 0.92f, 0.016f);
        public static Color gray => new(0.5f, 0.5f, 0.5f);
        public static Color grey => gray;
        public static Color Lerp(Color x, Color y, float t) { t = Math.Clamp(t, 0, 1); return new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t); }
        public static Color operator *(Color c, float s) => new(c.r * s, c.g * s, c.b * s, c.a * s);
        public static bool operator ==(Color x, Color y) => x.Equals(y);
        public static bool operator !=(Color x, Color y) => !x.Equals(y);
        public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 size => new(width, height);
        public Vector2 position => new(x, y);
        public Vector2 center => new(x + width / 2, y + height / 2);
        public Vector2 min => new(x, y);
        public Vector2 max => new(xMax, yMax);
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
    }
}
