// Stand-in for the game engine (UnityEngine): meshes, renderers, materials, textures, sprites,
// LOD groups, colliders and particle components. Nothing is drawn; the data is real.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] vertexData = new Vector3[0];

        public Bounds bounds { get; set; }
        public int vertexCount => vertexData.Length;

        /// <summary>
        /// Vertices here can only be set, and only from inside this assembly; Unity's Mesh.vertices
        /// is public and also has a getter that returns a copy.
        /// </summary>
        internal Vector3[] vertices
        {
            set => vertexData = (Vector3[])value.Clone();
        }

        internal void RecalculateBounds()
        {
            if (vertexData.Length == 0)
            {
                bounds = default;
                return;
            }
            var result = new Bounds(vertexData[0], Vector3.zero);
            foreach (Vector3 vertex in vertexData)
                result.Encapsulate(vertex);
            bounds = result;
        }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        [SerializeField] private ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] private bool m_ReceiveShadows = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public bool receiveShadows { get => m_ReceiveShadows; set => m_ReceiveShadows = value; }
        public Material sharedMaterial => m_Materials.FirstOrDefault();

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = (Material[])value.Clone();
        }

        internal virtual Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;

        /// <summary>
        /// World-space box around the drawn mesh's bounds.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = DrawnMesh;
                Bounds local = mesh ? mesh.bounds : default;
                var world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int corner = 1; corner < 8; corner++)
                {
                    world.Encapsulate(transform.TransformPoint(new Vector3(
                        (corner & 1) == 0 ? local.min.x : local.max.x,
                        (corner & 2) == 0 ? local.min.y : local.max.y,
                        (corner & 4) == 0 ? local.min.z : local.max.z)));
                }
                return world;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh m_Mesh;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        internal override Mesh DrawnMesh => m_Mesh;
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    /// <summary>
    /// ParticleSystem is empty here, while Unity's exposes playback methods and modules such as
    /// main and emission.
    /// </summary>
    public sealed class ParticleSystem : Component
    {
    }

    /// <summary>
    /// Only two flags exist here; Unity's enum also has BakedEmissive, AnyEmissive and
    /// EmissiveIsBlack.
    /// </summary>
    public enum MaterialGlobalIlluminationFlags
    {
        None,
        RealtimeEmissive
    }

    /// <summary>
    /// A material knows only the properties it was made with; setting any other is ignored.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> properties;
        private readonly HashSet<string> keywords = new HashSet<string>(StringComparer.Ordinal);

        internal Material(string name, Dictionary<string, object> properties)
        {
            this.name = name;
            this.properties = new Dictionary<string, object>(properties, StringComparer.Ordinal);
        }

        public Material(Material source) : this(source.name, source.properties)
        {
            keywords.UnionWith(source.keywords);
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public bool HasProperty(string name) => properties.ContainsKey(name);
        public Color GetColor(string name) => properties.TryGetValue(name, out object value) && value is Color color ? color : default;
        public float GetFloat(string name) => properties.TryGetValue(name, out object value) && value is float number ? number : 0f;
        public Texture GetTexture(string name) => properties.TryGetValue(name, out object value) ? value as Texture : null;
        public void SetColor(string name, Color value) => Set(name, value);
        public void SetFloat(string name, float value) => Set(name, value);
        public void SetTexture(string name, Texture value) => Set(name, value);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        private void Set(string name, object value)
        {
            if (properties.ContainsKey(name))
                properties[name] = value;
        }
    }

    public class Texture : Object
    {
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// The white texture here is just a named object with no size or pixels; in Unity it is a
        /// small texture of white pixels.
        /// </summary>
        public static Texture2D whiteTexture { get; } = new Texture2D { name = "white" };
    }

    public sealed class Sprite : Object
    {
        internal Sprite(string name)
        {
            this.name = name;
        }
    }

    /// <summary>
    /// LOD holds only its renderers here; Unity's also carries screenRelativeTransitionHeight and
    /// fadeTransitionWidth.
    /// </summary>
    [Serializable]
    public struct LOD
    {
        public Renderer[] renderers;
    }

    public sealed class LODGroup : Component
    {
        [SerializeField] private LOD[] m_LODs = new LOD[0];

        public LOD[] GetLODs() => (LOD[])m_LODs.Clone();
    }

    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    }

    public sealed class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private Vector3 m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Unity's ShadowCastingMode also has TwoSided and ShadowsOnly, which this stub lacks.
    /// </summary>
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}
