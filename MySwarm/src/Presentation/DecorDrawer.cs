/*
 * Bakes decor placements into combined static meshes and draws them. The constructor looks up each
 * placement's piece in the kit, reads each distinct mesh and submesh pair once through Read, and
 * Append transforms its vertices into a Chunk keyed by material index and ground cell. Each chunk
 * then becomes one uploaded Mesh, with its material index kept in a parallel list. Draw issues one
 * RenderMesh call per mesh, and Dispose destroys the meshes.
 */
using System.Collections.Generic;
using MySwarm.App;
using MySwarm.Meta;
using UnityEngine;
using UnityEngine.Rendering;

namespace MySwarm.Presentation
{
    /// <summary>Rend les objets de décor. Les placements sont cuits une fois en meshes
    /// regroupés par matériau et par cellule de sol, puis dessinés d'un appel par mesh.
    /// Triangles, Placed, Missing et Chunks mesurent ce qui a été construit.</summary>
    public sealed class DecorDrawer
    {
        /// <summary>
        /// Cell indices come from the position shifted by DecorLayout.Extent and divided by this
        /// size, so with X + Extent = 45 the cell column is 2.
        /// </summary>
        public const float ChunkSize = 20f;
        public const int TriangleBudget = 900000;

        public int Triangles { get; private set; }
        public int Placed { get; private set; }
        public int Missing { get; private set; }
        /// <summary>
        /// One baked mesh per non-empty pair of material and cell.
        /// </summary>
        public int Chunks => _meshes.Count;

        readonly Material[] _materials;
        readonly bool[] _shadows;
        readonly List<Mesh> _meshes = new List<Mesh>();
        /// <summary>
        /// Parallel to _meshes: entry i is the material index of _meshes[i].
        /// </summary>
        readonly List<int> _materialOf = new List<int>();   // matériau de chaque mesh fabriqué.

        sealed class Source { public Vector3[] V, N; public Vector4[] T; public Vector2[] UV; public int[] I; public Vector3 Center; }

        sealed class Chunk
        {
            public readonly List<Vector3> V = new List<Vector3>(8192);
            public readonly List<Vector3> N = new List<Vector3>(8192);
            public readonly List<Vector4> T = new List<Vector4>(8192);
            public readonly List<Vector2> UV = new List<Vector2>(8192);
            public readonly List<int> I = new List<int>(16384);
        }

        /// <param name="placements">lecture seule : le drawer n'en détient pas la liste.</param>
        public DecorDrawer(DecorKit kit, List<DecorPlacement> placements)
        {
            // On null input the drawer stays empty: _materials remains null, so Draw returns at
            // once and Dispose finds no meshes.
            if (kit == null || kit.Materials == null || placements == null) return;
            _materials = kit.Materials;
            _shadows = kit.Shadows;
            // Lit d'abord chaque source distincte (mesh, sous-mesh) une seule fois, puis
            // regroupe les sommets transformés par matériau et par cellule de sol.
            var built = new Dictionary<long, Source>();
            var chunks = new SortedDictionary<long, Chunk>();   // ordre stable.
            var meshToIndex = new Dictionary<Mesh, int>();
            for (int i = 0; i < placements.Count; i++)
            {
                var p = placements[i];
                var piece = kit.Find(p.Id);
                if (piece == null || piece.Parts == null) { Missing++; continue; }
                int cx = Mathf.FloorToInt((p.X + DecorLayout.Extent) / ChunkSize);
                int cy = Mathf.FloorToInt((p.Y + DecorLayout.Extent) / ChunkSize);
                // A ScaleY of zero or less falls back to the uniform Scale.
                float sy = p.ScaleY > 0f ? p.ScaleY : p.Scale;
                var owner = GroundMath.ToWorld(p.X, p.Y) + Vector3.up * p.Z;
                var obj = Matrix4x4.TRS(owner, Quaternion.Euler(0f, p.Yaw, 0f), new Vector3(p.Scale, sy, p.Scale));
                foreach (var part in piece.Parts)
                {
                    if (part.Mesh == null || part.Material < 0 || part.Material >= _materials.Length) continue;
                    if (!meshToIndex.TryGetValue(part.Mesh, out int mi)) { mi = meshToIndex.Count; meshToIndex.Add(part.Mesh, mi); }
                    // The source key packs mesh index and submesh, so it stays unambiguous only
                    // while SubMesh is below 64.
                    long sk = (long)mi * 64 + part.SubMesh;
                    if (!built.TryGetValue(sk, out var src)) { src = Read(part.Mesh, part.SubMesh); built.Add(sk, src); }
                    long key = ((long)part.Material * 1024 + cx) * 1024 + cy;
                    if (!chunks.TryGetValue(key, out var c)) { c = new Chunk(); chunks.Add(key, c); }
                    Append(c, src, obj * part.Local, part.Normals);
                }
                // Counts placements whose piece was found, even when every part was skipped.
                Placed++;
            }
            foreach (var kv in chunks)
            {
                var c = kv.Value;
                var mesh = new Mesh { name = "Decor" };
                // 16-bit indices reach only 65535 vertices, so larger chunks switch to 32-bit.
                mesh.indexFormat = c.V.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                mesh.SetVertices(c.V); mesh.SetNormals(c.N); mesh.SetTangents(c.T); mesh.SetUVs(0, c.UV);
                mesh.SetTriangles(c.I, 0, calculateBounds: true);
                // Passing true frees the CPU-side copy, so the mesh is no longer readable from
                // script.
                mesh.UploadMeshData(true);
                _meshes.Add(mesh);
                _materialOf.Add((int)(kv.Key / (1024 * 1024)));
                Triangles += c.I.Count / 3;
            }
        }

        static Source Read(Mesh mesh, int subMesh)
        {
            var s = new Source { V = mesh.vertices, N = mesh.normals, T = mesh.tangents, UV = mesh.uv, I = mesh.GetTriangles(subMesh) };
            // Missing or mismatched channels get defaults: normals point up, UVs are zero, and
            // tangents copy the normal with w set to 1.
            if (s.N == null || s.N.Length != s.V.Length) { s.N = new Vector3[s.V.Length]; for (int i = 0; i < s.N.Length; i++) s.N[i] = Vector3.up; }
            if (s.UV == null || s.UV.Length != s.V.Length) s.UV = new Vector2[s.V.Length];
            if (s.T == null || s.T.Length != s.V.Length)
            {
                s.T = new Vector4[s.V.Length];
                for (int i = 0; i < s.T.Length; i++) s.T[i] = new Vector4(s.N[i].x, s.N[i].y, s.N[i].z, 1f);
            }
            // Centre des normales radiales : milieu de la boîte englobante, abaissé un peu
            // vers le sol.
            var lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var hi = -lo;
            // The box covers only vertices referenced by this submesh's indices. Example: lo.y 0
            // and hi.y 2 put the center at height 1 - 0.3 = 0.7.
            for (int i = 0; i < s.I.Length; i++) { var v = s.V[s.I[i]]; lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            // With no indices the center stays at zero.
            if (s.I.Length > 0) s.Center = (lo + hi) * 0.5f - Vector3.up * (hi.y - lo.y) * 0.15f;
            return s;
        }

        static void Append(Chunk c, Source s, Matrix4x4 m, DecorNormals normals)
        {
            // The inverse-transpose keeps normals and tangents perpendicular to surfaces under
            // non-uniform scale, such as ScaleY differing from Scale.
            var normalMatrix = m.inverse.transpose;
            // Every source vertex is appended, so source indices are shifted by the chunk's vertex
            // count before this call.
            int baseV = c.V.Count;
            for (int i = 0; i < s.V.Length; i++)
            {
                c.V.Add(m.MultiplyPoint3x4(s.V[i]));
                Vector3 n = s.N[i];
                if (normals == DecorNormals.Radial)
                {
                    var radial = s.V[i] - s.Center;
                    // Radial normals lean 85% toward the direction from the source center, keeping
                    // the original normal for a vertex sitting on that center.
                    n = Vector3.Lerp(n, radial.sqrMagnitude > 1e-6f ? radial.normalized : n, 0.85f);
                }
                else if (normals == DecorNormals.Up) n = Vector3.up;
                c.N.Add(normalMatrix.MultiplyVector(n).normalized);
                var t = normalMatrix.MultiplyVector(new Vector3(s.T[i].x, s.T[i].y, s.T[i].z)).normalized;
                c.T.Add(new Vector4(t.x, t.y, t.z, s.T[i].w));
                c.UV.Add(s.UV[i]);
            }
            // A negative determinant means a mirroring scale, which reverses winding; swapping the
            // second and third index keeps triangles facing outward.
            bool flip = m.determinant < 0f;
            for (int i = 0; i < s.I.Length; i += 3)
            {
                c.I.Add(baseV + s.I[i]);
                c.I.Add(baseV + s.I[flip ? i + 2 : i + 1]);
                c.I.Add(baseV + s.I[flip ? i + 1 : i + 2]);
            }
        }

        public void Draw(bool shadows)
        {
            if (_materials == null) return;
            for (int i = 0; i < _meshes.Count; i++)
            {
                int mi = _materialOf[i];
                var mat = _materials[mi];
                if (mat == null) continue;
                // Un matériau marqué sans ombre ne projette rien, même quand les ombres sont actives.
                var rp = new RenderParams(mat)
                {
                    worldBounds = _meshes[i].bounds,
                    shadowCastingMode = shadows && (_shadows == null || mi >= _shadows.Length || _shadows[mi]) ? ShadowCastingMode.On : ShadowCastingMode.Off,
                    receiveShadows = true,
                };
                Graphics.RenderMesh(in rp, _meshes[i], 0, Matrix4x4.identity);
            }
        }

        // Les meshes créés ici ne sont pas détruits avec la scène : on les libère soi-même.
        public void Dispose()
        {
            for (int i = 0; i < _meshes.Count; i++)
            {
                // Outside play mode a deferred Destroy is not allowed, hence DestroyImmediate.
                if (Application.isPlaying) Object.Destroy(_meshes[i]);
                else Object.DestroyImmediate(_meshes[i]);
            }
            // Emptying the lists stops Draw from using destroyed meshes and makes a second Dispose
            // do nothing.
            _meshes.Clear();
            _materialOf.Clear();
        }
    }
}
