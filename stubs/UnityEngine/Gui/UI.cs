// Stand-in for the Unity engine's UI: the canvas and the graphics drawn on it (RawImage shows a texture).
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        private static Material s_defaultGraphicMaterial;
        private Material m_material;

        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

        /// <summary>The shared UI material used while none is set (made again once a new run has destroyed it).</summary>
        public static Material defaultGraphicMaterial
        {
            get
            {
                if (s_defaultGraphicMaterial == null) s_defaultGraphicMaterial = new Material(Shader.Find("UI/Default"));
                return s_defaultGraphicMaterial;
            }
        }

        public virtual Material defaultMaterial => defaultGraphicMaterial;

        /// <summary>The material set on the graphic, or the default one when none is.</summary>
        public virtual Material material
        {
            get => m_material != null ? m_material : defaultMaterial;
            set => m_material = value;
        }

        /// <summary>The canvas the graphic is drawn on: the nearest one up the hierarchy.</summary>
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }

        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }
}
