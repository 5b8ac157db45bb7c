// Stand-in for UnityEngine's 2D side that the client plug-in uses: RectTransform geometry on a
// 1920x1080 screen, canvases, sprites, textures and materials, screen capture, Mathf. Nothing is
// drawn; a captured screen is a blank image.
using System.IO.Compression;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public partial class Object
    {
        /// Il2CppInterop's checked cast: null when the object is not a T.
        public T TryCast<T>() where T : class => this as T;
    }

    public partial class Component
    {
        public Component[] GetComponents<T>() => gameObject_.GetComponents<T>();
    }

    public partial class Transform
    {
        /// A copy keeps the parent it was put under: the source's parent is not part of the copied tree.
        internal override void CopyFieldsFrom(Component source, Dictionary<Object, Object> map)
        {
            Transform parent = parent_;
            base.CopyFieldsFrom(source, map);
            parent_ = parent;
        }
    }

    public partial struct Vector4 : IEquatable<Vector4>
    {
        /// <summary>
        /// Two vectors are equal here only when every component matches exactly, unlike Unity's
        /// Vector4 ==, which also counts them equal when the squared length of their difference is
        /// below a tiny epsilon.
        /// </summary>
        public static bool operator ==(Vector4 a, Vector4 b) => a.Equals(b);
        public static bool operator !=(Vector4 a, Vector4 b) => !a.Equals(b);
        public bool Equals(Vector4 o) => x == o.x && y == o.y && z == o.z && w == o.w;
        public override bool Equals(object o) => o is Vector4 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    }

    public static class Screen
    {
        /// <summary>
        /// This stub fixes the screen at 1920 by 1080, unlike Unity, where Screen.width and
        /// Screen.height report the current size of the game window in pixels.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    /// A rectangle laid out in its parent's rectangle by anchors, pivot and offsets, as in the engine.
    /// A root canvas covers the screen, in screen pixels, its origin at the bottom left.
    public sealed class RectTransform : Transform
    {
        public RectTransform() { }
        public RectTransform(nint pointer) : base(pointer) { }

        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100, 100);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        bool RootCanvas => parent_ is not RectTransform && gameObject_ != null && gameObject_.GetComponent<Canvas>() != null;

        /// The rectangle in local space, around the pivot.
        public Rect rect
        {
            get
            {
                // A root canvas here always covers the full 1920 by 1080 screen, whatever its
                // render mode or scaler. In Unity, a scaled overlay canvas's rect is the screen
                // size divided by its scale factor, and its local scale carries that factor.
                if (RootCanvas) return new Rect(-Screen.width / 2f, -Screen.height / 2f, Screen.width, Screen.height);
                Vector2 parentSize = parent_ is RectTransform p ? p.rect.size : Vector2.zero;
                Vector2 size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// The pivot in the parent's local space: the anchors' reference point plus anchoredPosition.
        Vector2 LocalPivot
        {
            get
            {
                if (parent_ is not RectTransform p) return anchoredPosition;
                Rect r = p.rect;
                Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return r.min + Vector2.Scale(r.size, anchor) + anchoredPosition;
            }
        }

        public override Vector3 position
        {
            get
            {
                if (RootCanvas) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
                Vector2 p = LocalPivot;
                Vector3 local = new(p.x, p.y, localPosition.z);
                return parent_ == null ? local : parent_.position + Vector3.Scale(local, parent_.lossyScale);
            }
            set
            {
                if (RootCanvas) return;
                Vector3 local = parent_ == null ? value : Vector3.Divide(value - parent_.position, parent_.lossyScale);
                anchoredPosition += (Vector2)local - LocalPivot;
            }
        }

        /// Bottom left, top left, top right, bottom right, in world space (screen pixels under an overlay canvas).
        public void GetWorldCorners(Il2CppStructArray<Vector3> corners)
        {
            Rect r = rect;
            Vector3 p = position, s = lossyScale;
            corners[0] = p + Vector3.Scale(new Vector3(r.xMin, r.yMin), s);
            corners[1] = p + Vector3.Scale(new Vector3(r.xMin, r.yMax), s);
            corners[2] = p + Vector3.Scale(new Vector3(r.xMax, r.yMax), s);
            corners[3] = p + Vector3.Scale(new Vector3(r.xMax, r.yMin), s);
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            Il2CppStructArray<Vector3> c = new(4);
            rect.GetWorldCorners(c);
            return screenPoint.x >= c[0].x && screenPoint.x <= c[2].x && screenPoint.y >= c[0].y && screenPoint.y <= c[2].y;
        }
    }

    /// A canvas gives its object a RectTransform; a root one covers the screen.
    public sealed class Canvas : Behaviour
    {
        public Canvas() { }
        public Canvas(nint pointer) : base(pointer) { }

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public string sortingLayerName { get; set; } = "Default";

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is { } c) root = c;
                return root;
            }
        }

        /// The CanvasScaler's factor: the screen against its reference resolution.
        public float scaleFactor
        {
            get
            {
                var scaler = rootCanvas.GetComponent<UI.CanvasScaler>();
                if (scaler == null || scaler.uiScaleMode != UI.CanvasScaler.ScaleMode.ScaleWithScreenSize) return 1f;
                float w = MathF.Log2(Screen.width / scaler.referenceResolution.x), h = MathF.Log2(Screen.height / scaler.referenceResolution.y);
                return MathF.Pow(2, w + (h - w) * scaler.matchWidthOrHeight);
            }
        }

        internal override void Attached() => gameObject.AddComponentInternal(typeof(RectTransform));

        /// Lays out every active root canvas, as the engine does before it draws them each frame.
        public static void ForceUpdateCanvases()
        {
            foreach (Canvas canvas in FindObjectsOfType<Canvas>())
                if (canvas.transform.parent == null) UI.LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)canvas.transform);
        }
    }

    public sealed class CanvasRenderer : Component
    {
        public CanvasRenderer() { }
        public CanvasRenderer(nint pointer) : base(pointer) { }
        Color color = Color.white;
        public Color GetColor() => color;
        public void SetColor(Color value) => color = value;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public CanvasGroup() { }
        public CanvasGroup(nint pointer) : base(pointer) { }
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class Texture : Object
    {
        public Texture() { }
        public Texture(nint pointer) : base(pointer) { }
        public int width { get; set; }
        public int height { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        /// A blank (black) image of the texture's size: nothing is drawn here.
        public byte[] EncodeToPNG()
        {
            using MemoryStream png = new();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            byte[] header = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8; header[9] = 2;   // 8 bits, RGB
            Chunk(png, "IHDR", header);
            using MemoryStream pixels = new();
            using (ZLibStream z = new(pixels, CompressionLevel.Fastest, true))
            {
                byte[] row = new byte[1 + width * 3];   // filter byte, then black pixels
                for (int y = 0; y < height; y++) z.Write(row);
            }
            Chunk(png, "IDAT", pixels.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void Chunk(Stream png, string type, byte[] data)
        {
            byte[] head = new byte[8];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            png.Write(head);
            png.Write(data);
            byte[] crc = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(crc, Crc(head.AsSpan(4), data));
            png.Write(crc);
        }

        static uint Crc(ReadOnlySpan<byte> type, byte[] data)
        {
            uint c = 0xFFFFFFFF;
            void Add(ReadOnlySpan<byte> bytes)
            {
                foreach (byte b in bytes)
                {
                    c ^= b;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
            }
            Add(type);
            Add(data);
            return ~c;
        }
    }

    /// A sprite of a texture; the game's art is missing here, so sprites are blank placeholders.
    public sealed class Sprite : Object
    {
        public Sprite() { }
        public Sprite(nint pointer) : base(pointer) { }
        public Texture2D texture { get; set; }
        public Rect rect { get; set; }
        public float pixelsPerUnit { get; set; } = 100f;
        public Vector4 border { get; set; }
    }

    public sealed class Material : Object
    {
        public Material() { }
        public Material(nint pointer) : base(pointer) { }
    }

    public static class Resources
    {
        /// Every live object of the type, inactive ones included.
        public static Il2CppReferenceArray<T> FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// This only makes a texture of the screen's size with no pixels captured, so its PNG comes
        /// out all black, unlike Unity, which captures the rendered frame.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture() => new(Screen.width, Screen.height);
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)MathF.Round(f, MidpointRounding.ToEven);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
    }
}
