/*
 * Collects vertices, normals, UVs and six triangle lists, then packs them into one Unity mesh with
 * one submesh per list. Cone, Tube and Sphere cut their surfaces into quads and pass each quad to
 * QuadUV or QuadN. QuadUV gives all four corners one normal, and QuadN takes a normal per corner.
 * Both append four unshared vertices and two triangles wound to face along that normal. Every
 * shape call must come before ToMesh, which reads whatever the lists hold at that moment.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Logging;

namespace ResonanceCore
{
    internal static partial class OrbitalRing
    {
        // ═════════════════ 网格生成 ═════════════════

        private sealed partial class MeshBuilder
        {
            private readonly List<Vector3> _v = new List<Vector3>(20000);
            private readonly List<Vector3> _n = new List<Vector3>(20000);
            private readonly List<Vector2> _uv = new List<Vector2>(20000);
            /// <summary>
            /// One triangle list per submesh, chosen by the material index. ToMesh emits all six
            /// submeshes, including empty ones, and the capacities only presize the lists.
            /// </summary>
            private readonly List<int>[] _t = { new List<int>(24000), new List<int>(4096), new List<int>(16000), new List<int>(2048), new List<int>(1024), new List<int>(8192) };

            /// <summary>
            /// Lathes a surface around the local Y axis of rot, starting at baseCenter. The radius
            /// follows ConeR from r0 at the base, through r1, to r2 at the top. U wraps uRep times
            /// around and V runs from 0 to 1 up the height. Floors of 2 rings and 6 sides mean each
            /// call emits at least 12 quads.
            /// </summary>
            public void Cone(int mat, Vector3 baseCenter, Quaternion rot,
                             float r0, float r1, float r2, float height, int segAlong, int segAround, float uRep)
            {
                segAlong = Mathf.Max(2, segAlong);
                segAround = Mathf.Max(6, segAround);
                height = Mathf.Max(0.1f, height);
                for (int a = 0; a < segAlong; a++)
                {
                    float s0 = (float)a / segAlong;
                    float s1 = (float)(a + 1) / segAlong;
                    float rA = ConeR(r0, r1, r2, s0);
                    float rB = ConeR(r0, r1, r2, s1);
                    float hA = height * s0;
                    float hB = height * s1;
                    for (int b = 0; b < segAround; b++)
                    {
                        float a0 = 2f * Mathf.PI * b / segAround;
                        float a1 = 2f * Mathf.PI * (b + 1) / segAround;

                        // The 0.22 Y component only tilts the face normal upward. The positions
                        // below read just x and z, so the surface itself is not skewed.
                        Vector3 ln0 = new Vector3(Mathf.Cos(a0), 0.22f, Mathf.Sin(a0));
                        Vector3 ln1 = new Vector3(Mathf.Cos(a1), 0.22f, Mathf.Sin(a1));
                        Vector3 v00 = baseCenter + rot * new Vector3(ln0.x * rA, hA, ln0.z * rA);
                        Vector3 v01 = baseCenter + rot * new Vector3(ln1.x * rA, hA, ln1.z * rA);
                        Vector3 v11 = baseCenter + rot * new Vector3(ln1.x * rB, hB, ln1.z * rB);
                        Vector3 v10 = baseCenter + rot * new Vector3(ln0.x * rB, hB, ln0.z * rB);
                        // One normal per quad, from the mid-angle direction, so shading is faceted
                        // quad by quad.
                        Vector3 n = rot * ((ln0 + ln1) * 0.5f).normalized;

                        float u0 = (float)b / segAround * uRep;
                        float u1 = (float)(b + 1) / segAround * uRep;
                        QuadUV(mat, v00, v01, v11, v10, n, u0, u1, s0, s1);
                    }
                }
            }

            /// <summary>
            /// Up to s = 0.42 the radius is a smoothstep from r0 to r1, and after that an ease-in
            /// quadratic from r1 to r2. Both branches give r1 at 0.42, so there is no step. For
            /// example, s = 0.21 gives q = 0.5, the midpoint of r0 and r1. s = 0.71 gives t = 0.5,
            /// squared to 0.25, so the radius is r1 + 0.25·(r2 − r1).
            /// </summary>
            private static float ConeR(float r0, float r1, float r2, float s)
            {
                if (s <= 0.42f)
                {
                    float q = s / 0.42f;
                    q = q * q * (3f - 2f * q);
                    return Mathf.Lerp(r0, r1, q);
                }
                float t = (s - 0.42f) / (1f - 0.42f);
                t = t * t;
                return Mathf.Lerp(r1, r2, t);
            }

            private void QuadUV(int mat, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n,
                                float uA, float uB, float vA, float vB)
            {
                // An out-of-range material index is clamped into 0..5, not rejected.
                if (mat < 0) mat = 0;
                if (mat >= _t.Length) mat = _t.Length - 1;
                int i = _v.Count;
                _v.Add(a); _v.Add(b); _v.Add(c); _v.Add(d);
                for (int k = 0; k < 4; k++) _n.Add(n);
                _uv.Add(new Vector2(uA, vA));
                _uv.Add(new Vector2(uB, vA));
                _uv.Add(new Vector2(uB, vB));
                _uv.Add(new Vector2(uA, vB));
                var tri = _t[mat];
                // If triangle a-b-c faces against n, the index order is reversed, so the front
                // face points along the normal whatever corner order the caller used. A degenerate
                // triangle gives a dot of zero and keeps the default order.
                if (!(Vector3.Dot(Vector3.Cross(b - a, c - a), n) < 0f))
                {
                    tri.Add(i); tri.Add(i + 1); tri.Add(i + 2);
                    tri.Add(i); tri.Add(i + 2); tri.Add(i + 3);
                }
                else
                {
                    tri.Add(i); tri.Add(i + 2); tri.Add(i + 1);
                    tri.Add(i); tri.Add(i + 3); tri.Add(i + 2);
                }
            }

            private void QuadN(int mat, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                               Vector3 na, Vector3 nb, Vector3 nc, Vector3 nd, float u0, float u1, float v0, float v1)
            {
                if (mat < 0) mat = 0;
                if (mat >= _t.Length) mat = _t.Length - 1;
                int i = _v.Count;
                _v.Add(a); _v.Add(b); _v.Add(c); _v.Add(d);
                _n.Add(na); _n.Add(nb); _n.Add(nc); _n.Add(nd);
                _uv.Add(new Vector2(u0, v0));
                _uv.Add(new Vector2(u1, v0));
                _uv.Add(new Vector2(u1, v1));
                _uv.Add(new Vector2(u0, v1));
                // The sum of the corner normals serves as the quad's facing direction for the
                // winding test.
                Vector3 n = na + nb + nc + nd;
                var tri = _t[mat];
                if (!(Vector3.Dot(Vector3.Cross(b - a, c - a), n) < 0f))
                {
                    tri.Add(i); tri.Add(i + 1); tri.Add(i + 2);
                    tri.Add(i); tri.Add(i + 2); tri.Add(i + 3);
                }
                else
                {
                    tri.Add(i); tri.Add(i + 2); tri.Add(i + 1);
                    tri.Add(i); tri.Add(i + 3); tri.Add(i + 2);
                }
            }

            // 圆柱管：中心线 from→to，半径 radius，周向分段 = seg
            public void Tube(int mat, Vector3 from, Vector3 to, float radius, int seg = 6)
            {
                Vector3 dir = (to - from);
                if (dir.sqrMagnitude < 1e-8f) return;
                dir.Normalize();
                // LookRotation is ill-defined when the up hint is parallel to the direction, so a
                // nearly vertical tube uses forward as its hint.
                Vector3 up = Mathf.Abs(dir.y) > 0.98f ? Vector3.forward : Vector3.up;
                Quaternion rot = Quaternion.LookRotation(dir, up);
                seg = Mathf.Max(3, seg);
                float len = (to - from).magnitude;
                float circ = 2f * Mathf.PI * radius;
                for (int i = 0; i < seg; i++)
                {
                    float a0 = 2f * Mathf.PI * i / seg;
                    float a1 = 2f * Mathf.PI * (i + 1) / seg;
                    // LookRotation maps local Z onto dir, so these directions lie across the tube
                    // and double as outward smooth normals.
                    Vector3 n0 = rot * new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0f);
                    Vector3 n1 = rot * new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0f);
                    Vector3 p0 = from + n0 * radius;
                    Vector3 p1 = from + n1 * radius;
                    // Each side strip's UVs restart at 0. U spans the strip's width and V the tube
                    // length, both in world units divided by Tile and never below 0.05.
                    QuadN(mat, p0, p1, to + n1 * radius, to + n0 * radius, n0, n1, n1, n0,
                          0f, Mathf.Max(0.05f, circ / seg / Tile), 0f, Mathf.Max(0.05f, len / Tile));
                }
            }

            // UV 球面
            public void Sphere(int mat, Vector3 center, float radius, int latSeg, int lonSeg)
            {
                // Rows run from the +Y pole at angle 0 to the −Y pole at π. In the pole rows two
                // corners of each quad coincide, so those quads are triangles in effect.
                latSeg = Mathf.Max(3, latSeg);
                lonSeg = Mathf.Max(6, lonSeg);
                for (int i = 0; i < latSeg; i++)
                {
                    float ph0 = Mathf.PI * i / latSeg;
                    float ph1 = Mathf.PI * (i + 1) / latSeg;
                    float srcArc = Mathf.Max(0.05f, Mathf.Sin((ph0 + ph1) * 0.5f)); // 当前纬线圈相对赤道的比例
                    // The U span follows the row's mid-latitude circumference, so texels keep a
                    // similar world size toward the poles. For example, on a row at the equator,
                    // radius 10 with 24 columns gives 2π·10/24 ≈ 2.62 before dividing by Tile.
                    float uRepeat = Mathf.Max(0.05f, (2f * Mathf.PI * radius * srcArc) / lonSeg / Tile);
                    float vRepeat = Mathf.Max(0.05f, (Mathf.PI * radius) / latSeg / Tile);
                    for (int j = 0; j < lonSeg; j++)
                    {
                        float th0 = 2f * Mathf.PI * j / lonSeg;
                        float th1 = 2f * Mathf.PI * (j + 1) / lonSeg;
                        Vector3 p00 = center + SphPoint(radius, ph0, th0);
                        Vector3 p01 = center + SphPoint(radius, ph0, th1);
                        Vector3 p11 = center + SphPoint(radius, ph1, th1);
                        Vector3 p10 = center + SphPoint(radius, ph1, th0);
                        Vector3 n00 = (p00 - center).normalized;
                        Vector3 n01 = (p01 - center).normalized;
                        Vector3 n11 = (p11 - center).normalized;
                        Vector3 n10 = (p10 - center).normalized;
                        QuadN(mat, p00, p01, p11, p10, n00, n01, n11, n10, 0f, uRepeat, 0f, vRepeat);
                    }
                }
            }

            /// <summary>
            /// The first angle is measured from +Y and the second around Y, from +X toward +Z. The
            /// result is relative to the centre.
            /// </summary>
            private static Vector3 SphPoint(float r, float theta, float phi)
            {
                float st = Mathf.Sin(theta);
                return new Vector3(st * Mathf.Cos(phi), Mathf.Cos(theta), st * Mathf.Sin(phi)) * r;
            }

            public Mesh ToMesh(string name)
            {
                var m = new Mesh { name = name };
                // 16-bit indices stop at 65535, so larger meshes switch to 32-bit.
                if (_v.Count > 65000)
                {
                    m.indexFormat = IndexFormat.UInt32;
                }
                m.SetVertices(_v);
                m.SetNormals(_n);
                m.SetUVs(0, _uv);
                m.subMeshCount = _t.Length;
                // Bounds are skipped per submesh and recalculated once at the end. A failed
                // tangent rebuild is only logged, and the mesh is still returned.
                for (int i = 0; i < _t.Length; i++) m.SetTriangles(_t[i], i, false);
                try { m.RecalculateTangents(); }
                catch (Exception ex) { Plugin.Log.LogWarning("[网格] 切线重建失败（法线贴图可能无效）: " + ex.Message); }
                m.RecalculateBounds();
                return m;
            }
        }
    }
}
