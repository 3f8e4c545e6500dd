// Stand-in for uGUI (not the real one): RectTransform layout values, Canvas, Graphic/Image holding what is set.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    // A transform with a rect: size, anchors and pivot in its parent's rect.
    public class RectTransform : Transform
    {
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f);
        internal RectTransform() { }

        private Rect ParentRect => _parent is RectTransform p ? p.rect : default;
        // The anchor reference point in the parent's rect, which anchoredPosition is measured from.
        private Vector2 AnchorRef
        {
            get { Rect pr = ParentRect; return pr.position + Vector2.Scale(pr.size, Vector2.Scale(_anchorMax - _anchorMin, _pivot) + _anchorMin); }
        }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchorMin { get => _anchorMin; set { Vector2 ap = anchoredPosition; _anchorMin = value; anchoredPosition = ap; } }
        public Vector2 anchorMax { get => _anchorMax; set { Vector2 ap = anchoredPosition; _anchorMax = value; anchoredPosition = ap; } }
        public Vector2 pivot { get => _pivot; set { Vector2 ap = anchoredPosition; _pivot = value; anchoredPosition = ap; } }
        public Vector2 anchoredPosition
        {
            get => (Vector2)_localPosition - AnchorRef;
            set { Vector2 r = AnchorRef + value; _localPosition = new Vector3(r.x, r.y, _localPosition.z); }
        }

        // The rect in local space, the pivot at the origin.
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta + Vector2.Scale(_anchorMax - _anchorMin, ParentRect.size);
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        internal override void OnAttached() => gameObject.AddComponent<RectTransform>();
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);
        internal override void OnAttached() => gameObject.AddComponent<RectTransform>();
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }
}
