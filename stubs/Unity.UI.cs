// Stand-in for Unity's UI (RectTransform, UnityEngine.UI components, TextMeshPro text): plain components
// that hold their values; RectTransform works out its rect from its anchors, pivot, sizeDelta and its
// parent's rect. Nothing is drawn.
namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 anchoredPosition { get; set; }

        /// <summary>The rectangle in local space: size = sizeDelta + the anchors' share of the parent's size.</summary>
        public Rect rect
        {
            get
            {
                var parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
                var size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, parentSize);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : EventSystems.UIBehaviour
    {
        public Color color { get; set; } = Color.white;

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }
    }

    public partial class MaskableGraphic : Graphic
    {
    }

    public partial class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public partial class Selectable : EventSystems.UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public partial class Toggle : Selectable
    {
        public bool isOn { get; set; }
    }

    public abstract partial class LayoutGroup : EventSystems.UIBehaviour
    {
    }

    public partial class ContentSizeFitter : EventSystems.UIBehaviour
    {
    }

    public partial class AspectRatioFitter : EventSystems.UIBehaviour
    {
    }
}

namespace TMPro
{
    public partial class TMP_FontAsset : UnityEngine.Object
    {
    }

    public abstract partial class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";

        public TMP_FontAsset font { get; set; }
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }
}
