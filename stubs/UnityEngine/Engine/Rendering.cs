// Stand-in for Unity (headless .NET build): not the engine. Materials, meshes, textures, lights, fonts and draw calls
// are plain holders; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode
    {
        Bilinear = 1,
    }

    public enum TextureWrapMode
    {
        Clamp = 1,
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum FogMode
    {
        Linear = 1,
    }

    public enum LightType
    {
        Directional = 1,
    }

    public enum LightShadows
    {
        Soft = 2,
    }

    public enum FontStyle
    {
        Normal = 0,
    }

    /// <summary>Matériau : garde ce qui lui est donné ; les paramètres de shader sont ignorés.</summary>
    public class Material : Object
    {
        /// A blank material (the host's placeholders for missing art).
        internal Material()
        {
        }

        /// A copy of source.
        public Material(Material source)
        {
            name = source.name;
            mainTexture = source.mainTexture;
            enableInstancing = source.enableInstancing;
            renderQueue = source.renderQueue;
        }

        public Texture mainTexture { get; set; }
        public bool enableInstancing { get; set; }
        public int renderQueue { get; set; } = -1;

        public void SetFloat(string name, float value)
        {
        }

        public void SetTexture(string name, Texture value)
        {
        }

        public void SetVectorArray(string name, Vector4[] values)
        {
        }
    }

    /// <summary>Paramètres de dessin par objet : ignorés.</summary>
    public sealed class MaterialPropertyBlock
    {
        public void SetColor(int nameID, Color value)
        {
        }

        public void SetFloat(int nameID, float value)
        {
        }

        public void SetVector(int nameID, Vector4 value)
        {
        }

        public void SetVectorArray(int nameID, Vector4[] values)
        {
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        /// The same name always gives the same number.
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>Texture dont les pixels sont gardés (ligne 0 en bas) ; Apply n'envoie rien.</summary>
    public sealed class Texture2D : Texture
    {
        readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain)
        {
        }

        /// Coordinates outside the texture are clamped or wrapped by wrapMode.
        public void SetPixel(int x, int y, Color color) => _pixels[Index(x, y)] = color;

        public Color GetPixel(int x, int y) => _pixels[Index(x, y)];

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < _pixels.Length && i < colors.Length; i++) _pixels[i] = colors[i];
        }

        public void Apply()
        {
        }

        /// <summary>
        /// The pixels stay readable even when makeNoLongerReadable is true; Unity frees its CPU
        /// copy in that case, and later GetPixel calls fail.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp)
            {
                x = Mathf.Clamp(x, 0, width - 1);
                y = Mathf.Clamp(y, 0, height - 1);
            }
            else
            {
                x = ((x % width) + width) % width;
                y = ((y % height) + height) % height;
            }
            return y * width + x;
        }
    }

    /// <summary>Maillage : garde sommets, triangles (par sous-maillage), UV, normales, tangentes et boîte.</summary>
    public sealed class Mesh : Object
    {
        readonly List<int[]> _submeshes = new List<int[]> { new int[0] };

        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }

        public int subMeshCount
        {
            get => _submeshes.Count;
            set
            {
                while (_submeshes.Count < value) _submeshes.Add(new int[0]);
                if (_submeshes.Count > value) _submeshes.RemoveRange(value, _submeshes.Count - value);
            }
        }

        /// Every submesh's triangles; setting them leaves one submesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in _submeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                // Indices are not checked against the vertex count here, whereas Unity rejects
                // triangles that point past the vertices and logs an error.
                _submeshes[0] = value;
                RecalculateBounds();
            }
        }

        public int[] GetTriangles(int submesh) => (int[])_submeshes[submesh].Clone();

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();

        public void SetVertices(Vector3[] inVertices, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) =>
            vertices = Slice(inVertices, start, length);

        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();

        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents.ToArray();

        /// Only channel 0 is kept.
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Unity stores UV channels 0 to 7; here any other channel is dropped without notice.
            if (channel == 0) uv = uvs.ToArray();
        }

        public void SetUVs(int channel, Vector2[] uvs, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (channel == 0) uv = Slice(uvs, start, length);
        }

        public void SetColors(Color32[] inColors, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) =>
            colors32 = Slice(inColors, start, length);

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetTriangles(triangles.ToArray(), 0, triangles.Count, submesh, calculateBounds, baseVertex);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetTriangles(triangles, 0, triangles.Length, submesh, calculateBounds, baseVertex);

        public void SetTriangles(int[] triangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            var t = Slice(triangles, trianglesStart, trianglesLength);
            for (int i = 0; i < t.Length; i++) t[i] += baseVertex;
            // A submesh index past the end grows subMeshCount here; Unity instead refuses the call
            // and logs an error, so there subMeshCount must be raised first.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            _submeshes[submesh] = t;
            if (calculateBounds) RecalculateBounds();
        }

        /// The box around the vertices (an empty box at the origin without any).
        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            bounds = b;
        }

        /// No blend shapes here.
        public int GetBlendShapeIndex(string blendShapeName) => -1;

        public void Clear()
        {
            vertices = new Vector3[0];
            normals = new Vector3[0];
            tangents = new Vector4[0];
            uv = new Vector2[0];
            colors32 = new Color32[0];
            subMeshCount = 1;
            _submeshes[0] = new int[0];
        }

        public void MarkDynamic()
        {
        }

        /// <summary>
        /// The mesh data stays readable even when markNoLongerReadable is true; Unity drops its CPU
        /// copy in that case, and reading vertices afterwards fails.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
        }

        static T[] Slice<T>(T[] source, int start, int length)
        {
            var part = new T[length];
            Array.Copy(source, start, part, 0, length);
            return part;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public bool updateWhenOffscreen { get; set; }

        /// <summary>
        /// The given mesh is left untouched; Unity writes the renderer's current skinned pose into
        /// it.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
        }

        public void SetBlendShapeWeight(int index, float value)
        {
        }
    }

    /// <summary>Réglages d'un dessin immédiat ; gardés, jamais lus.</summary>
    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat;
            worldBounds = new Bounds();
            matProps = null;
            shadowCastingMode = ShadowCastingMode.On;
            receiveShadows = true;
        }

        public Material material { get; set; }
        public Bounds worldBounds { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }

    /// <summary>Dessins immédiats : rien n'est dessiné.</summary>
    public static class Graphics
    {
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null)
        {
        }

        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0)
            where T : unmanaged
        {
        }
    }

    /// <summary>Brouillard de la scène : gardé tel que réglé.</summary>
    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; }
        public static Color fogColor { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    /// <summary>Tests de visibilité : tout est visible.</summary>
    public static class GeometryUtility
    {
        /// <summary>
        /// The planes array keeps whatever it held before; Unity fills its six entries from the
        /// camera's frustum.
        /// </summary>
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds) => true;
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }

    public struct CharacterInfo
    {
        public int advance { get; set; }
        public int minX { get; set; }
        public int maxX { get; set; }
        public int minY { get; set; }
        public int maxY { get; set; }
        public Vector2 uvBottomLeft { get; set; }
        public Vector2 uvBottomRight { get; set; }
        public Vector2 uvTopLeft { get; set; }
        public Vector2 uvTopRight { get; set; }
    }

    /// <summary>Police : aucune glyphe n'est rendue ; GetCharacterInfo échoue toujours.</summary>
    public sealed class Font : Object
    {
        /// Never raised: no glyph texture is ever rebuilt.
        public static event Action<Font> textureRebuilt
        {
            add
            {
            }
            remove
            {
            }
        }

        public Material material { get; set; }

        /// <summary>
        /// No glyphs are added, so GetCharacterInfo still returns false afterwards; in Unity the
        /// requested characters would then be found.
        /// </summary>
        public void RequestCharactersInTexture(string characters, int size, FontStyle style)
        {
        }

        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            info = default;
            return false;
        }
    }
}
