// Stand-in for Unity's UI (UnityEngine.UI), its event system (UnityEngine.EventSystems) and events
// (UnityEngine.Events): components that keep their fields, buttons that run their listeners on a
// click, colour tints that land at once. Nothing is drawn; layout groups place their children
// (Layout.cs).
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    /// Il2Cpp's delegate class for a listener; a System.Action converts to it.
    public sealed class UnityAction
    {
        readonly Action action;
        public UnityAction(Action action) => this.action = action;
        public static implicit operator UnityAction(Action action) => new(action);
        public void Invoke() => action();
    }

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray()) call.Invoke();
        }
        /// Listeners set in the editor; those added at run time are not counted, as in the engine.
        public int GetPersistentEventCount() => 0;
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public UIBehaviour() { }
        public UIBehaviour(nint pointer) : base(pointer) { }
    }

    public sealed class EventSystem : UIBehaviour
    {
        public EventSystem() { }
        public EventSystem(nint pointer) : base(pointer) { }
        public static EventSystem current => FindObjectOfType<EventSystem>();
    }

    public sealed class PointerEventData
    {
        /// <summary>
        /// The event system passed in is not kept, while Unity's event data stores it; position is
        /// all this stub keeps.
        /// </summary>
        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 position { get; set; }
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public CanvasScaler() { }
        public CanvasScaler(nint pointer) : base(pointer) { }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new(800, 600);
        public float matchWidthOrHeight { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
    }

    public sealed class GraphicRaycaster : UIBehaviour
    {
        public GraphicRaycaster() { }
        public GraphicRaycaster(nint pointer) : base(pointer) { }
    }

    /// Anything drawn on a canvas: it sits on a RectTransform, and its tint is the CanvasRenderer's colour.
    public class Graphic : UIBehaviour
    {
        public Graphic() { }
        public Graphic(nint pointer) : base(pointer) { }

        Color color_ = Color.white;
        public virtual Color color { get => color_; set => color_ = value; }
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform => (RectTransform)transform;
        /// <summary>
        /// Unity adds the CanvasRenderer together with the Graphic because of the component it
        /// requires; this stub adds one only the first time this property is read on an object that
        /// has none.
        /// </summary>
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();

        /// The tint lands at once: nothing is animated here.
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => canvasRenderer.SetColor(targetColor);

        internal override void Attached()
        {
            gameObject.AddComponentInternal(typeof(RectTransform));
            base.Attached();
        }
    }

    public class MaskableGraphic : Graphic
    {
        public MaskableGraphic() { }
        public MaskableGraphic(nint pointer) : base(pointer) { }
    }

    public sealed class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Image() { }
        public Image(nint pointer) : base(pointer) { }
        public Sprite sprite { get; set; }
        Sprite overrideSprite_;
        /// The sprite shown: the override when one is set, the sprite otherwise.
        public Sprite overrideSprite { get => overrideSprite_ ?? sprite; set => overrideSprite_ = value; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public sealed class RawImage : MaskableGraphic
    {
        public RawImage() { }
        public RawImage(nint pointer) : base(pointer) { }
        public Texture texture { get; set; }
    }

    public sealed class RectMask2D : UIBehaviour
    {
        public RectMask2D() { }
        public RectMask2D(nint pointer) : base(pointer) { }
    }

    public class Shadow : UIBehaviour
    {
        public Shadow() { }
        public Shadow(nint pointer) : base(pointer) { }
        public Color effectColor { get; set; } = new(0, 0, 0, 0.5f);
        public Vector2 effectDistance { get; set; } = new(1, -1);
    }

    public sealed class Outline : Shadow
    {
        public Outline() { }
        public Outline(nint pointer) : base(pointer) { }
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = Color.white, highlightedColor = new(0.96f, 0.96f, 0.96f), pressedColor = new(0.78f, 0.78f, 0.78f),
            selectedColor = new(0.96f, 0.96f, 0.96f), disabledColor = new(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f,
        };
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }
        public Selectable() { }
        public Selectable(nint pointer) : base(pointer) { }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
        public Graphic targetGraphic { get; set; }
    }

    /// Runs its listeners on a click while it is active and interactable.
    public sealed class Button : Selectable
    {
        public sealed class ButtonClickedEvent : UnityEvent { }
        public Button() { }
        public Button(nint pointer) : base(pointer) { }
        public ButtonClickedEvent onClick { get; set; } = new();

        /// <summary>
        /// Unity also ignores clicks of any button but the left one; this stub's PointerEventData
        /// carries no button, so every click reaches the listeners.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && interactable) onClick.Invoke();
        }

        /// A copy starts without listeners: those added at run time are not copied, as in the engine.
        internal override void CopyFieldsFrom(Component source, Dictionary<Object, Object> map)
        {
            base.CopyFieldsFrom(source, map);
            onClick = new();
        }
    }

    public sealed class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public ScrollRect() { }
        public ScrollRect(nint pointer) : base(pointer) { }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        /// 1 at the top of the content, 0 at its bottom: moves the content over its scrollable range.
        public float verticalNormalizedPosition
        {
            get { float range = Range; return range <= 0 ? 1 : 1 - content.anchoredPosition.y / range; }
            set { Vector2 p = content.anchoredPosition; p.y = (1 - Mathf.Clamp01(value)) * Math.Max(0, Range); content.anchoredPosition = p; }
        }

        float Range => content.rect.height - (viewport != null ? viewport : (RectTransform)transform).rect.height;
    }

    public sealed class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        protected LayoutGroup() { }
        protected LayoutGroup(nint pointer) : base(pointer) { }
        public RectOffset padding { get; set; } = new();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        protected HorizontalOrVerticalLayoutGroup() { }
        protected HorizontalOrVerticalLayoutGroup(nint pointer) : base(pointer) { }
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public sealed class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public HorizontalLayoutGroup() { }
        public HorizontalLayoutGroup(nint pointer) : base(pointer) { }
    }

    public sealed class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public VerticalLayoutGroup() { }
        public VerticalLayoutGroup(nint pointer) : base(pointer) { }
    }

    public sealed class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public GridLayoutGroup() { }
        public GridLayoutGroup(nint pointer) : base(pointer) { }
        public Vector2 cellSize { get; set; } = new(100, 100);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    public sealed class LayoutElement : UIBehaviour
    {
        public LayoutElement() { }
        public LayoutElement(nint pointer) : base(pointer) { }
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
        public bool ignoreLayout { get; set; }
    }

    public sealed class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public ContentSizeFitter() { }
        public ContentSizeFitter(nint pointer) : base(pointer) { }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }
}
