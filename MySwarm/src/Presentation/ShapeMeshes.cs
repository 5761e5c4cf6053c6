/*
 * Builds Unity meshes procedurally: each public factory fills vertex, normal and index lists and
 * hands them to a new Mesh. Sphere and Capsule share Revolve, which stacks the latitude rings of
 * two hemispheres. Revolve and Cube emit triangles in a fixed index pattern, then let FaceOutward
 * flip any that face the origin; Cylinder runs its own axis-based check instead. Every factory
 * except Platform ends in Finish, so those meshes lose their CPU-readable copy once built.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MySwarm.Presentation;

/// <summary>
/// Procedural meshes. Sphere and capsule come from one revolved profile without UVs; the flat slab
/// carries UVs, and the cylinder carries tangents.
/// </summary>
public static class ShapeMeshes
{
    public static Mesh Sphere(int segments = 24, int rings = 16) => Revolve("Sphere", segments, rings, 0f);

    /// <summary>
    /// halfGap 0.5 centres the upper hemisphere at y = 0.5 and the lower at y = -0.5, so the
    /// capsule spans y -1 to 1 with a straight band 1 unit tall; Sphere passes 0, so both halves
    /// meet at the equator.
    /// </summary>
    public static Mesh Capsule(int segments = 24, int rings = 16) => Revolve("Capsule", segments, rings, 0.5f);

    /// Flat terrace block: 2 * half wide on XZ, from -depth up to 0 on Y. Top and four sides, no bottom.
    public static Mesh Platform(float half, float depth)
    {
        var verts = new List<Vector3>(12);
        var normals = new List<Vector3>(12);
        var tris = new List<int>(18);

        // Each face gets its own four vertices so its normals stay flat and its edges hard; the
        // quad splits along its a-c diagonal into (a, b, c) and (a, c, d).
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
        {
            // i is the index a will get, read before the adds, so the triangle indices point at
            // the four vertices just appended.
            int i = verts.Count;
            verts.Add(a); verts.Add(b); verts.Add(c); verts.Add(d);
            normals.Add(normal); normals.Add(normal); normals.Add(normal); normals.Add(normal);
            tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
            tris.Add(i); tris.Add(i + 2); tris.Add(i + 3);
        }
        float h = half, bot = -depth;
        Quad(new(-h, 0, -h), new(-h, 0, h), new(h, 0, h), new(h, 0, -h), Vector3.up);
        Quad(new(-h, bot, -h), new(-h, 0, -h), new(h, 0, -h), new(h, bot, -h), Vector3.back);
        Quad(new(h, bot, h), new(h, 0, h), new(-h, 0, h), new(-h, bot, h), Vector3.forward);
        Quad(new(h, bot, -h), new(h, 0, -h), new(h, 0, h), new(h, bot, h), Vector3.right);
        Quad(new(-h, bot, h), new(-h, 0, h), new(-h, 0, -h), new(-h, bot, -h), Vector3.left);
        // Unlike the other factories this skips Finish, so the mesh stays readable and only its
        // bounds are recomputed.
        var mesh = new Mesh { name = "Terrasse" };
        mesh.SetVertices(verts);
        mesh.SetNormals(normals);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// Flat 1x1 quad on XZ facing up: corners at (±0.5, 0, ±0.5), with UVs.
    public static Mesh Slab()
    {
        var mesh = new Mesh { name = "Slab" };
        mesh.SetVertices(new List<Vector3> { new(-.5f, 0, -.5f), new(.5f, 0, -.5f), new(-.5f, 0, .5f), new(.5f, 0, .5f) });
        mesh.SetNormals(new List<Vector3> { Vector3.up, Vector3.up, Vector3.up, Vector3.up });
        // u follows x and v follows z, so corner (-0.5, -0.5) maps to (0, 0) and (0.5, 0.5) to (1,
        // 1).
        mesh.SetUVs(0, new List<Vector2> { new(0, 0), new(1, 0), new(0, 1), new(1, 1) });
        mesh.SetTriangles(new[] { 0, 2, 1, 2, 3, 1 }, 0);
        return Finish(mesh);
    }

    public static Mesh Cylinder(int segments = 32)
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var tangents = new List<Vector4>();
        var tris = new List<int>();
        // sides: segments + 1 columns of a bottom and a top vertex, the seam column duplicated
        for (int i = 0; i <= segments; i++)
        {
            float theta = 2 * Mathf.PI * i / segments;
            var d = new Vector3(Mathf.Cos(theta), 0, Mathf.Sin(theta));
            for (int y = 0; y < 2; y++)
            {
                // Vertex 2i is the bottom (y 0) and 2i + 1 the top (y 1) of column i, on radius
                // 0.5.
                verts.Add(d * 0.5f + Vector3.up * y);
                normals.Add(d);
                var t = (d + Vector3.up * (y == 0 ? -0.6f : 0.6f)).normalized;
                tangents.Add(new Vector4(t.x, t.y, t.z, 1));
            }
        }
        for (int i = 0; i < segments; i++)
        {
            int v = i * 2;
            // Each pair of neighbouring columns forms a quad of two triangles; the pass below
            // settles their final winding.
            tris.AddRange(new[] { v, v + 1, v + 2, v + 2, v + 1, v + 3 });
        }
        // wind every side triangle to face away from the axis
        for (int i = 0, n = tris.Count; i < n; i += 3)
        {
            var p0 = verts[tris[i]];
            var p1 = verts[tris[i + 1]];
            var p2 = verts[tris[i + 2]];
            var center = (p0 + p1 + p2) / 3f;
            // The cylinder spans y 0 to 1 rather than being centred on the origin, so the outward
            // direction is the centroid with its height dropped, not the full centroid FaceOutward
            // would use; swapping the last two indices reverses the winding.
            if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), new Vector3(center.x, 0, center.z)) < 0)
            {
                (tris[i + 1], tris[i + 2]) = (tris[i + 2], tris[i + 1]);
            }
        }
        // top cap fan; there is no bottom cap
        int cap = verts.Count;
        // The cap builds its own ring of vertices with upward normals instead of reusing the side
        // vertices, whose normals point outward.
        verts.Add(Vector3.up);
        normals.Add(Vector3.up);
        tangents.Add(new Vector4(0, 1, 0, 1));
        for (int i = 0; i <= segments; i++)
        {
            float theta = 2 * Mathf.PI * i / segments;
            var d = new Vector3(Mathf.Cos(theta), 0, Mathf.Sin(theta));
            verts.Add(d * 0.5f + Vector3.up);
            normals.Add(Vector3.up);
            var t = (d + Vector3.up * 0.6f).normalized;
            tangents.Add(new Vector4(t.x, t.y, t.z, 1));
        }
        for (int i = 0; i < segments; i++)
        {
            int c = cap;
            int s = cap + 1 + i;
            int n = cap + 2 + i;
            // emit each fan triangle by its actual geometric facing
            bool sContinues = Vector3.Cross(verts[s] - verts[c], verts[n] - verts[c]).y > 0;
            // With s at angle theta_s and n one step further on, the cross product's y is 0.25 *
            // sin(theta_s - theta_n); for 32 segments that is about -0.049, so the triangle is
            // emitted as (c, n, s).
            tris.AddRange(sContinues ? new[] { c, s, n } : new[] { c, n, s });
        }
        var mesh = new Mesh { name = "Cylinder" };
        mesh.SetVertices(verts);
        mesh.SetNormals(normals);
        mesh.SetTangents(tangents);
        mesh.SetTriangles(tris, 0);
        return Finish(mesh);
    }

    /// Axis-aligned unit cube centred on the origin, winding turned outward
    public static Mesh Cube()
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var tris = new List<int>();
        var axes = new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        foreach (var n in axes)
        {
            // Faces whose normal is vertical take right and the others take up, so u is never
            // parallel to n and w = n x u is never zero.
            var u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
            var w = Vector3.Cross(n, u);
            int i = verts.Count;
            // Corners are (n +/- u +/- w) / 2; for n = right, u = up and w = forward they are the
            // four points with x 0.5 and y, z at +/-0.5.
            verts.Add((n - u - w) * 0.5f);
            verts.Add((n + u - w) * 0.5f);
            verts.Add((n - u + w) * 0.5f);
            verts.Add((n + u + w) * 0.5f);
            for (int k = 0; k < 4; k++)
            {
                normals.Add(n);
            }
            tris.AddRange(new[] { i, i + 1, i + 2, i + 2, i + 1, i + 3 });
        }
        var mesh = new Mesh { name = "Cube" };
        mesh.SetVertices(verts);
        mesh.SetNormals(normals);
        // FaceOutward rewrites tris in place, so it has to run before the indices go to
        // SetTriangles.
        FaceOutward(verts, tris);
        mesh.SetTriangles(tris, 0);
        return Finish(mesh);
    }

    /// Two hemispheres of radius 0.5, the upper raised and the lower lowered by halfGap, joined by a
    /// band at the equator
    private static Mesh Revolve(string name, int segments, int rings, float halfGap)
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var tris = new List<int>();
        // Ring half is generated twice, once closing the upper band and once opening the lower
        // one; with halfGap set, the two copies sit 2 * halfGap apart and the strip between them
        // forms the straight side.
        int half = rings / 2;
        int ringCount = 0;
        for (int band = 0; band < 2; band++)
        {
            int from = band == 0 ? 0 : half;
            int to = band == 0 ? half : rings;
            float offset = band == 0 ? halfGap : -halfGap;
            for (int y = from; y <= to; y++)
            {
                // phi runs from 0 at the top pole to pi at the bottom, with cos giving the ring
                // height and sin its radius; with 16 rings, y = 8 gives phi = pi/2, height 0 and
                // full radius 0.5.
                float phi = Mathf.PI * y / rings, sp = Mathf.Cos(phi), sr = Mathf.Sin(phi);
                for (int i = 0; i <= segments; i++)
                {
                    float theta = 2 * Mathf.PI * i / segments;
                    var d = new Vector3(Mathf.Cos(theta) * sr, sp, Mathf.Sin(theta) * sr);
                    verts.Add(d * 0.5f + new Vector3(0, offset, 0));
                    // Normals are the unit direction taken before the offset, so the band between
                    // the two equator rings gets horizontal normals.
                    normals.Add(d);
                }
                ringCount++;
            }
        }
        // Each ring holds segments + 1 vertices because the seam column repeats; with 16 rings,
        // ringCount is 9 + 9 = 18, which gives 17 strips.
        int stride = segments + 1;
        for (int y = 0; y < ringCount - 1; y++)
        {
            for (int i = 0; i < segments; i++)
            {
                int v = y * stride + i;
                tris.AddRange(new[] { v, v + 1, v + stride, v + 1, v + stride + 1, v + stride });
            }
        }
        var mesh = new Mesh { name = name };
        mesh.SetVertices(verts);
        mesh.SetNormals(normals);
        FaceOutward(verts, tris);
        mesh.SetTriangles(tris, 0);
        return Finish(mesh);
    }

    /// Flips every triangle whose winding faces the origin; the shapes using this are centred on it
    private static void FaceOutward(List<Vector3> verts, List<int> tris)
    {
        for (int i = 0; i < tris.Count; i += 3)
        {
            var a = verts[tris[i]];
            var b = verts[tris[i + 1]];
            var c = verts[tris[i + 2]];
            // a + b + c is three times the centroid, so the sign shows whether the face normal
            // points toward or away from the origin.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), a + b + c) < 0)
            {
                (tris[i + 1], tris[i + 2]) = (tris[i + 2], tris[i + 1]);
            }
        }
    }

    private static Mesh Finish(Mesh m)
    {
        m.RecalculateBounds();
        // Bounds are computed first, while the vertex data is still readable; passing true then
        // releases the CPU-side copy, so callers can't read or edit the mesh afterwards.
        m.UploadMeshData(true);
        return m;
    }
}
