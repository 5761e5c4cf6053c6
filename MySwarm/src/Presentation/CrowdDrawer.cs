/*
 * Buffers creature instances and submits them in batches. Begin picks the mesh and its triangle
 * count from a CrowdModel and sets bounds and shadows. Add stores a matrix, animation vector and
 * tint per creature and flushes itself when the buffers fill. End submits what is left. Calls must
 * run Begin, then Add, then End, or the last partial batch is never drawn. Drawn and Triangles
 * keep adding up across batches until ResetStats.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MySwarm.Presentation
{
    // Draws one set of CrowdModel instances, flushing every CrowdDrawer.BatchSize.
    public sealed class CrowdDrawer
    {
        /// <summary>
        /// The buffers hold this many instances; Add flushes on reaching it, so the count never
        /// passes it.
        /// </summary>
        public const int BatchSize = 1023;
        public const int HordeTriangleBudget = 450000;
        public const int HordeSize = 400;

        readonly Matrix4x4[] _matrices = new Matrix4x4[BatchSize];
        readonly Vector4[] _anim = new Vector4[BatchSize];
        readonly Vector4[] _tint = new Vector4[BatchSize];
        readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        /// <summary>
        /// Reused for every creature on the non-instanced path, set just before each RenderMesh
        /// call.
        /// </summary>
        readonly MaterialPropertyBlock _single = new MaterialPropertyBlock();

        // Without instancing the batch goes down as one RenderMesh per creature.
        readonly bool _instancing = SystemInfo.supportsInstancing;
        static readonly int InstAnimId = Shader.PropertyToID("_InstAnim");
        static readonly int InstTintId = Shader.PropertyToID("_InstTint");
        static readonly int AnimId = Shader.PropertyToID("_Anim");
        static readonly int TintId = Shader.PropertyToID("_Tint");

        CrowdModel _model;
        Mesh _mesh;
        int _triangles;
        Bounds _bounds;
        bool _castShadows;
        int _count;

        public int Drawn { get; private set; }
        public int Triangles { get; private set; }

        public void ResetStats()
        {
            Drawn = 0;
            Triangles = 0;
        }

        // light draws the model's light mesh where it has one, else its full mesh.
        public void Begin(CrowdModel model, Bounds bounds, bool castShadows, bool light = false)
        {
            _model = model;
            bool l = light && model != null && model.Light != null;
            // A null model leaves the mesh null and the triangle count zero, so End draws nothing.
            _mesh = model == null ? null : (l ? model.Light : model.Mesh);
            _triangles = model == null ? 0 : (l ? model.LightTriangles : model.Triangles);
            _bounds = bounds;
            _castShadows = castShadows;
            // Instances added but not flushed before a new Begin are dropped.
            _count = 0;
        }

        public void Add(in Matrix4x4 matrix, Vector4 anim, Vector4 tint)
        {
            _matrices[_count] = matrix;
            _anim[_count] = anim;
            _tint[_count] = tint;
            _count++;
            if (_count == BatchSize) End();
        }

        public void End()
        {
            int n = _count;
            // The count is cleared before the early return, so buffered instances are discarded
            // even when nothing can be drawn.
            _count = 0;
            if (n == 0 || _model == null || _mesh == null) return;

            Drawn += n;
            // Triangles counts per instance: 1023 instances of a 500-triangle mesh add 511,500.
            Triangles += n * _triangles;

            var rp = new RenderParams(_model.Material)
            {
                worldBounds = _bounds,
                shadowCastingMode = _castShadows ? ShadowCastingMode.On : ShadowCastingMode.Off,
                receiveShadows = true
            };
            if (_instancing)
            {
                // The full buffers are uploaded, entries past n left from earlier batches
                // included, but only the first n instances are drawn.
                _block.SetVectorArray(InstAnimId, _anim);
                _block.SetVectorArray(InstTintId, _tint);
                rp.matProps = _block;
                Graphics.RenderMeshInstanced(rp, _mesh, 0, _matrices, n);
            }
            else
            {
                rp.matProps = _single;
                for (int i = 0; i < n; i++)
                {
                    // This path writes single vectors under _Anim and _Tint, not the _InstAnim and
                    // _InstTint arrays the instanced path uses.
                    _single.SetVector(AnimId, _anim[i]);
                    _single.SetVector(TintId, _tint[i]);
                    Graphics.RenderMesh(rp, _mesh, 0, _matrices[i]);
                }
            }
        }
    }
}
