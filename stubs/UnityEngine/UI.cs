// Stand-in for uGUI (not the real one): RectTransform layout values, Canvas, Graphic/Image holding what is set.

namespace UnityEngine
{
    // A transform with a rect: its size, centred anchors and pivot.
    public class RectTransform : Transform
    {
        internal RectTransform() { }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // The rect in local space, the pivot at the origin.
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                return new Rect(-0.5f * size.x, -0.5f * size.y, size.x, size.y);
            }
        }
    }

    public sealed class Canvas : Behaviour
    {
        internal override void OnAttached() => gameObject.AddComponent<RectTransform>();
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        internal override void OnAttached() => gameObject.AddComponent<RectTransform>();
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }
}
