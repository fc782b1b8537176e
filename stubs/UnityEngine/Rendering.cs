// Stand-in for Unity's rendering objects: renderers, materials, shaders, textures, lights, cameras (state only, no pixels).
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Only Off and On exist in this stub; Unity's ShadowCastingMode also has TwoSided and
    /// ShadowsOnly.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        private Material _material;
        private bool _ownsMaterial;

        // The box the renderer covers: at its transform, sized by lossyScale.
        public virtual Bounds bounds => new Bounds(transform.position, transform.lossyScale);

        // This renderer's own material; the first read copies the shared one.
        public Material material
        {
            get
            {
                if (!_ownsMaterial)
                {
                    var src = _material ?? Material.Default;
                    _material = new Material(src) { name = src.name + " (Instance)" };
                    _ownsMaterial = true;
                }
                return _material;
            }
            set { _material = value; _ownsMaterial = true; }
        }

        // The material in use, without copying (null until one is set or read).
        public Material sharedMaterial => _material;

        // A clone gets its own copy of an owned material.
        internal override void OnCloned()
        {
            if (_ownsMaterial && _material != null) _material = new Material(_material);
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public bool updateWhenOffscreen; }
    public class ParticleSystemRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        public float startWidth = 1f, endWidth = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public bool useWorldSpace = true;
        private Vector3[] _positions = new Vector3[0];

        public int positionCount
        {
            get => _positions.Length;
            set { var p = new Vector3[value]; System.Array.Copy(_positions, p, System.Math.Min(value, _positions.Length)); _positions = p; }
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];

        // Encloses the line's points.
        public override Bounds bounds
        {
            get
            {
                var pts = _positions.Select(p => useWorldSpace ? p : transform.TransformPoint(p)).ToArray();
                var b = new Bounds(pts.Length > 0 ? pts[0] : transform.position, Vector3.zero);
                foreach (var p in pts) b.Encapsulate(p);
                return b;
            }
        }
    }

    public class MeshFilter : Component { }

    public class LODGroup : Component { }

    /// <summary>
    /// Only Point exists in this stub; Unity's LightType also has Spot, Directional and Area, among
    /// others.
    /// </summary>
    public enum LightType { Point }
    public enum LightShadows { None }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f;
        public LightShadows shadows;
    }

    public class Shader : Object
    {
        private static readonly string[] Shipped = { "Standard", "Sprites/Default", "Unlit/Color", "Unlit/Texture", "Hidden/Internal-Colored", "UI/Default" };
        private static readonly Shader[] Made = new Shader[Shipped.Length];

        private Shader() { }

        // A shader that ships with Unity (one object per name), or null for an unknown name.
        public static Shader Find(string name)
        {
            // Only these six names resolve in this stub, while Unity's Shader.Find also finds any
            // other shader included in the build and gives null only when none matches.
            int i = System.Array.IndexOf(Shipped, name);
            return i < 0 ? null : Made[i] ?? (Made[i] = new Shader { name = name });
        }
    }

    public class Material : Object
    {
        private static Material _default;
        internal static Material Default => _default ?? (_default = new Material(Shader.Find("Standard")) { name = "Default-Material" });

        public Shader shader;
        public Color color = Color.white;

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; color = source.color; name = source.name; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;
        private readonly Color[] _pixels;

        public Texture2D(int width, int height) { this.width = width; this.height = height; _pixels = new Color[width * height]; }

        // A 4x4 white texture.
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4) { name = "UnityWhite" };
                for (int i = 0; i < 16; i++) _white._pixels[i] = Color.white;
                return _white;
            }
        }

        // Out-of-range coordinates clamp to the edge.
        public void SetPixel(int x, int y, Color c) => _pixels[Index(x, y)] = c;
        /// <summary>
        /// Does nothing in this stub, whereas Unity uploads the pixels set so far to the GPU.
        /// </summary>
        public void Apply() { }
        private int Index(int x, int y) => Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1);
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPostRender;

        public float fieldOfView = 60f;
        /// <summary>
        /// Always the full screen size in this stub, while Unity gives the size of the camera's own
        /// pixel rectangle.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        // Enabled cameras on active objects, oldest first; main is the first tagged "MainCamera".
        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();
        public static Camera main => allCameras.FirstOrDefault(c => c.CompareTag("MainCamera"));

        // Perspective projection: pixels from the bottom-left, z = depth along the view direction.
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float f = pixelHeight * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = System.Math.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3(pixelWidth * 0.5f + local.x * f / z, pixelHeight * 0.5f + local.y * f / z, local.z);
        }
    }
}
