// Stand-in for the Unity engine (UnityEngine): canvas, rect transforms and UI components as plain data, no renderer.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public enum HorizontalWrapMode
    {
        Wrap,
        Overflow
    }

    public enum VerticalWrapMode
    {
        Truncate,
        Overflow
    }

    /// <summary>Its object's rect is the whole screen.</summary>
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    /// <summary>UI transform laid out from anchors, pivot, size and offset inside its parent's rect.</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>Local rect around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Rect s = ScreenRect();
                return new Rect(-pivot.x * s.width, -pivot.y * s.height, s.width, s.height);
            }
        }

        /// <summary>Rect in screen pixels (origin bottom-left), rotation ignored.</summary>
        internal Rect ScreenRect()
        {
            var screen = new Rect(0f, 0f, Screen.width, Screen.height);
            // An object that carries a Canvas always spans the whole screen here, whatever its
            // render mode or CanvasScaler factor. In Unity, a scaled canvas's rect is the screen
            // size divided by that factor.
            if (gameObject.GetComponent(typeof(Canvas)) != null) return screen;
            Rect p = parent is RectTransform pr ? pr.ScreenRect() : screen;
            float x0 = p.x + p.width * anchorMin.x, x1 = p.x + p.width * anchorMax.x;
            float y0 = p.y + p.height * anchorMin.y, y1 = p.y + p.height * anchorMax.y;
            float w = x1 - x0 + sizeDelta.x, h = y1 - y0 + sizeDelta.y;
            float px = x0 + (x1 - x0) * pivot.x + anchoredPosition.x;
            float py = y0 + (y1 - y0) * pivot.y + anchoredPosition.y;
            return new Rect(px - pivot.x * w, py - pivot.y * h, w, h);
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            Rect r = rect.ScreenRect();
            return screenPoint.x >= r.x && screenPoint.x < r.x + r.width && screenPoint.y >= r.y && screenPoint.y < r.y + r.height;
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Drawable UI element; its object has a RectTransform.</summary>
    public abstract class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        public enum FillMethod
        {
            Horizontal,
            Vertical,
            Radial90,
            Radial180,
            Radial360
        }

        public enum Origin360
        {
            Bottom,
            Right,
            Top,
            Left
        }

        public enum OriginHorizontal
        {
            Left,
            Right
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public float fillAmount { get; set; } = 1f;
        public bool preserveAspect { get; set; }
    }

    public class Text : Graphic
    {
        public Font font { get; set; }
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize
        }

        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }

    public class GraphicRaycaster : Behaviour
    {
    }
}

namespace UnityEngine.SceneManagement
{
    // 仅让命名空间存在 / only so the namespace exists for the plug-in's using
    public struct Scene
    {
    }
}

namespace UnityEngine.Events
{
    // 仅让命名空间存在 / only so the namespace exists for the plug-in's using
    public delegate void UnityAction();
}
