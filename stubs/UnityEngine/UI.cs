// Stand-in for the Unity UI package (graphics, selectables, scroll views, layout components): not
// Unity UI. Graphics build their mesh in the canvas pass into their CanvasRenderer; there is no
// renderer and no layout engine, so layout components only hold their settings.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Mimics Unity UI. CanvasUpdateRegistry.PerformUpdate first polls rect sizes for
    /// OnRectTransformDimensionsChange. It then has each changed graphic fill a VertexHelper and
    /// copy the result into its CanvasRenderer. Selectables handle clicks, toggling and explicit
    /// navigation.
    /// </summary>
    [Serializable]
    public struct UIVertex
    {
        public Vector3 position;
        public Color color;
        public Vector2 uv0;
        public static UIVertex simpleVert => new UIVertex { color = Color.white };
    }

    public class VertexHelper
    {
        internal readonly List<UIVertex> Vertices = new List<UIVertex>();
        internal readonly List<int> Indices = new List<int>();
        public int currentVertCount => Vertices.Count;
        public void Clear() { Vertices.Clear(); Indices.Clear(); }
        public void AddVert(Vector3 position, Color color, Vector2 uv0) => Vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddTriangle(int index0, int index1, int index2) => Indices.AddRange(new[] { index0, index1, index2 });

        public void AddUIVertexQuad(UIVertex[] quad)
        {
            int start = Vertices.Count;
            Vertices.AddRange(quad);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }
    }

    /// <summary>Keeps the last mesh a graphic built, and its alpha.</summary>
    public class CanvasRenderer
    {
        public List<UIVertex> vertices { get; } = new List<UIVertex>();
        public List<int> triangles { get; } = new List<int>();
        private float m_alpha = 1f;
        public void SetAlpha(float alpha) => m_alpha = alpha;
        public float GetAlpha() => m_alpha;

        internal void SetMesh(VertexHelper mesh)
        {
            vertices.Clear();
            vertices.AddRange(mesh.Vertices);
            triangles.Clear();
            triangles.AddRange(mesh.Indices);
        }
    }

    /// <summary>The canvas pass: rect changes (layout), then text layout and meshes (graphics).</summary>
    public static class CanvasUpdateRegistry
    {
        private static bool s_layout, s_graphics;
        public static bool IsRebuildingLayout() => s_layout;
        public static bool IsRebuildingGraphics() => s_graphics;

        internal static void PerformUpdate()
        {
            List<Behaviour> behaviours = Frame.ActiveBehaviours().ToList();
            s_layout = true;
            try
            {
                // Sizes are polled on every pass, and only a change from the previous pass sends
                // the message; in Unity the engine sends it itself.
                foreach (Behaviour behaviour in behaviours.Where(b => Lifecycle.Find(b.GetType(), "OnRectTransformDimensionsChange") != null))
                {
                    if (!behaviour || behaviour.transform is not RectTransform rect) continue;
                    Vector2 size = rect.rect.size;
                    bool changed = behaviour.m_lastRectSize is Vector2 last && last != size;
                    behaviour.m_lastRectSize = size;
                    if (changed) Lifecycle.Send(behaviour, "OnRectTransformDimensionsChange");
                }
            }
            finally { s_layout = false; }
            s_graphics = true;
            try
            {
                foreach (Graphic graphic in behaviours.OfType<Graphic>())
                    if (graphic && graphic.isActiveAndEnabled) graphic.RebuildIfChanged();
            }
            finally { s_graphics = false; }
        }
    }

    public abstract class Graphic : UIBehaviour
    {
        private Color m_Color = Color.white;
        private Material m_Material;
        public bool raycastTarget = true;
        [NonSerialized] private CanvasRenderer m_CanvasRenderer;
        [NonSerialized] private bool m_VerticesDirty = true;
        [NonSerialized] private Vector2 m_LastSize;

        public virtual Color color { get => m_Color; set { m_Color = value; SetVerticesDirty(); } }
        public virtual Material material { get => m_Material; set { m_Material = value; SetVerticesDirty(); } }
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// Made on first use and not attached to the game object, unlike Unity, where this is the
        /// object's CanvasRenderer component.
        /// </summary>
        public CanvasRenderer canvasRenderer => m_CanvasRenderer ??= new CanvasRenderer();

        public virtual void SetVerticesDirty() => m_VerticesDirty = true;
        protected override void OnEnable() => SetVerticesDirty();

        /// <summary>A quad over the rect.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect rect = rectTransform.rect;
            vh.AddUIVertexQuad(new[]
            {
                new UIVertex { position = new Vector3(rect.xMin, rect.yMin), color = color },
                new UIVertex { position = new Vector3(rect.xMin, rect.yMax), color = color },
                new UIVertex { position = new Vector3(rect.xMax, rect.yMax), color = color },
                new UIVertex { position = new Vector3(rect.xMax, rect.yMin), color = color }
            });
        }

        internal void RebuildIfChanged()
        {
            Vector2 size = rectTransform ? rectTransform.rect.size : Vector2.zero;
            if (!m_VerticesDirty && size == m_LastSize) return;
            m_VerticesDirty = false;
            m_LastSize = size;
            Rebuild();
        }

        internal virtual void Rebuild()
        {
            var mesh = new VertexHelper();
            OnPopulateMesh(mesh);
            canvasRenderer.SetMesh(mesh);
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    /// <summary>
    /// Image draws only the base quad without UVs, so its sprite and settings never reach the mesh
    /// as they do in Unity.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public class RectMask2D : UIBehaviour { }

    public class Outline : UIBehaviour
    {
        public Color effectColor = Color.black;
        public Vector2 effectDistance = new Vector2(1f, -1f);
        public bool useGraphicAlpha = true;
    }

    [Serializable]
    public struct Navigation
    {
        public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
    }

    [Serializable]
    public struct SpriteState
    {
        public Sprite highlightedSprite, pressedSprite, selectedSprite, disabledSprite;
    }

    public class Selectable : UIBehaviour, IMoveHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        private Navigation m_Navigation = new Navigation { mode = Navigation.Mode.Automatic };
        private bool m_Interactable = true;
        public Transition transition = Transition.ColorTint;
        /// <summary>
        /// Colors and sprites are never applied to targetGraphic here; Unity tints or swaps it as
        /// the state changes.
        /// </summary>
        public ColorBlock colors = new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.white, colorMultiplier = 1f, fadeDuration = .1f };
        public SpriteState spriteState;
        public Graphic targetGraphic;

        public Navigation navigation { get => m_Navigation; set => m_Navigation = value; }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public virtual bool IsInteractable() => m_Interactable;

        public virtual void Select()
        {
            if (EventSystem.current && !EventSystem.current.alreadySelecting) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }

        /// <summary>Follows explicit navigation to an active, interactable target.</summary>
        public virtual void OnMove(AxisEventData eventData)
        {
            // Only explicit navigation is followed; Unity also finds neighbours in the other
            // modes.
            if (m_Navigation.mode != Navigation.Mode.Explicit) return;
            Selectable target = eventData.moveDir switch
            {
                MoveDirection.Left => m_Navigation.selectOnLeft,
                MoveDirection.Right => m_Navigation.selectOnRight,
                MoveDirection.Up => m_Navigation.selectOnUp,
                MoveDirection.Down => m_Navigation.selectOnDown,
                _ => null
            };
            if (!target || !target.IsActive() || !target.IsInteractable()) return;
            target.Select();
            eventData.Use();
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public enum ToggleTransition { None, Fade }
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        private bool m_IsOn;
        public ToggleTransition toggleTransition = ToggleTransition.Fade;
        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        private void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            // The alpha changes at once whatever toggleTransition is; under Fade, Unity
            // cross-fades the graphic instead.
            if (graphic) graphic.canvasRenderer.SetAlpha(m_IsOn ? 1f : 0f);
            if (notify) onValueChanged.Invoke(m_IsOn);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) isOn = !isOn;
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        private float m_Value, m_Size = .2f;
        public RectTransform handleRect;
        public Direction direction;

        public float value { get => m_Value; set { m_Value = Mathf.Clamp01(value); UpdateHandle(); } }
        public float size { get => m_Size; set { m_Size = Mathf.Clamp01(value); UpdateHandle(); } }

        /// <summary>The handle spans size of the track, placed along it by value.</summary>
        private void UpdateHandle()
        {
            if (!handleRect) return;
            // Reversed directions are placed like forward ones, unlike Unity, which mirrors the
            // handle; this stub also has no onValueChanged.
            float start = m_Value * (1f - m_Size);
            bool vertical = direction == Direction.BottomToTop || direction == Direction.TopToBottom;
            handleRect.anchorMin = vertical ? new Vector2(0f, start) : new Vector2(start, 0f);
            handleRect.anchorMax = vertical ? new Vector2(1f, start + m_Size) : new Vector2(start + m_Size, 1f);
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }
        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true, inertia = true;
        public float scrollSensitivity = 1f;
        public MovementType movementType = MovementType.Elastic;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
        public ScrollRectEvent onValueChanged = new ScrollRectEvent();
        [NonSerialized] private Vector2 m_PreviousPosition;

        /// <summary>1 at the top of a top-anchored content, 0 at its end.</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                // Derived from the anchored y rather than from content and view bounds as in
                // Unity, and it has no setter.
                float range = content.rect.height - (viewport ? viewport : (RectTransform)transform).rect.height;
                return range <= 0f ? 1f : 1f - Mathf.Clamp01(content.anchoredPosition.y / range);
            }
        }

        /// <summary>Raises onValueChanged when the content has moved since the last frame.</summary>
        protected virtual void LateUpdate()
        {
            // Only reports movement: unlike Unity, the content is never moved, clamped or given
            // inertia, and the reported x is always 0.
            if (!content || content.anchoredPosition == m_PreviousPosition) return;
            m_PreviousPosition = content.anchoredPosition;
            if (verticalScrollbar) verticalScrollbar.value = verticalNormalizedPosition;
            onValueChanged.Invoke(new Vector2(0f, verticalNormalizedPosition));
        }
    }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth = -1f, minHeight = -1f, preferredWidth = -1f, preferredHeight = -1f, flexibleWidth = -1f, flexibleHeight = -1f;
        public bool ignoreLayout;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset();
        public TextAnchor childAlignment;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true, childControlWidth = true, childControlHeight = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize = new Vector2(100f, 100f), spacing;
        public Constraint constraint;
        public int constraintCount = 2;
    }
}
