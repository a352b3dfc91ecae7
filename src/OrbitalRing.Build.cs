/*
 * Builds the procedural geometry of one planet's orbital station and tears it down again. Build
 * sizes everything from the planet's radius and creates a tilted root under the planet with a
 * "spin" child. It fills that child with ring chunks, deck, plaza buildings, node meshes, an
 * effects layer, drones and a weld flash, most of them inactive at first, and gathers their
 * handles into an Entry. BuildDataCore and BuildCar write MeshBuilder slot indices that resolve
 * through the renderer's material arrays, and ScreenTex caches one shared texture in _screenTex.
 * Kill removes an Entry from Entries and destroys its hierarchy, and Once uses Said to log each
 * key only once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ResonanceCore
{
    internal static partial class OrbitalRing
    {
        // 数据管理塔：底座 + 四角支撑墩 + 桁架电梯井 + 三层悬挑观景台 + 穹顶座/球顶/天线 +
        // 全息雷达 + 两层数据屏 + 三层全息环。
        // anchor/plazaRot/bandW 决定整塔的位置、朝向与尺度。
        private static GameObject BuildDataCore(Transform root, Vector3 anchor, Quaternion plazaRot, float bandW,
            int planetId, out Transform[] holos, out Material screenMat, out Transform radar)
        {
            // ruRot tilts the plaza frame by 90° about x, so local up maps onto plazaRot *
            // forward, which Build treats as the plaza's up. The tower therefore rises along that
            // axis.
            float B = bandW; Vector3 tc = anchor; Quaternion ruRot = plazaRot * Quaternion.Euler(90f, 0f, 0f);
            // At takes a height along the tower axis (ed) and two sideways offsets (es, et), then
            // rotates them into the tower frame around anchor tc. Every hull part below is placed
            // through it, so moving anchor or plazaRot moves the whole tower.
            Vector3 At(float ed, float es, float et) { return tc + ruRot * new Vector3(es, ed, et); }
            // --- 构筑部件（材质槽：0 外壳 / 1 发光 / 2 桁架 / 4 屏面）---
            MeshBuilder hullB = new MeshBuilder();
            // 塔基三层台
            hullB.Box(2, At(B * 0.06f, 0f, 0f), new Vector3(B * 1.05f, B * 0.12f, B * 1.05f), ruRot);
            // The three plinth tiers stack from 0 to about 0.33B and narrow from 1.05B to 0.66B.
            // With B = 10, the top tier spans heights 2.3 to 3.3 and is 6.6 wide.
            hullB.Box(0, At(B * 0.17f, 0f, 0f), new Vector3(B * 0.84f, B * 0.12f, B * 0.84f), ruRot);
            hullB.Box(0, At(B * 0.28f, 0f, 0f), new Vector3(B * 0.66f, B * 0.10f, B * 0.66f), ruRot);
            // The glow ring sits at 0.34B, just above the top face of the third tier at 0.33B.
            hullB.TorusAt(1, At(B * 0.34f, 0f, 0f), B * 0.34f, Mathf.Max(0.05f, B * 0.014f), 0f, 0f, Mathf.PI * 2f, segV: 4, normalOverride: ruRot);
            // 四角支撑墩
            for (int i = 0; i < 4; i++)
            {
                // The piers sit at 45°, 135°, 225° and 315°, which are the plinth corners. Each is
                // pushed 0.46B outward along its own rotated z axis.
                Quaternion pr = ruRot * Quaternion.Euler(0f, i * 90f + 45f, 0f);
                hullB.Box(0, At(B * 0.16f, 0f, 0f) + pr * new Vector3(0f, 0f, B * 0.46f), new Vector3(B * 0.30f, B * 0.22f, B * 0.26f), pr);
            }
            // 电梯井桁架：12 根竖杆 + 4 道环箍 + 斜撑。
            const float StructureAngle = 0.13f;
            // The shaft starts at 0.34B and is 3.4B tall, and its poles stand on a circle of
            // radius 0.26B. With B = 10 it runs from height 3.4 to 37.4.
            float structureSx = B * 0.34f;
            float structureSy = B * 3.40f;
            float structureR = B * 0.26f;
            for (int i = 0; i < 12; i++)
            {
                // The 12 poles are 30° apart and turned by the fixed 0.13 rad offset. The
                // diagonals below reuse the same offset so their ends land on the poles.
                float ang = Mathf.PI * 2f * i / 12f + StructureAngle;
                float y = Mathf.Cos(ang) * structureR;
                float z = Mathf.Sin(ang) * structureR;
                // Poles with i = 0, 3, 6 and 9 are drawn thicker (0.030B) than the other eight
                // (0.020B). The Mathf.Max floors keep thin parts visible when B is small.
                float radius = (i % 3 == 0) ? B * 0.030f : B * 0.020f;
                hullB.Tube(2, At(structureSx, y, z), At(structureSx + structureSy, y, z), Mathf.Max(0.05f, radius));
            }
            for (int level = 1; level <= 4; level++)
            {
                // The hoops sit at 1/4, 2/4, 3/4 and 4/4 of the shaft height. No hoop is placed at
                // the shaft's base.
                hullB.TorusAt(2, At(structureSx + structureSy * level / 4f, 0f, 0f), structureR,
                    Mathf.Max(0.040f, B * 0.016f), 0f, 0f, Mathf.PI * 2f, segV: 4, normalOverride: ruRot);
            }
            for (int level = 0; level < 4; level++)
            {
                for (int lon = 0; lon < 12; lon++)
                {
                    float ang = Mathf.PI * 2f * lon / 12f + StructureAngle;
                    // Each brace climbs one quarter of the shaft while advancing π/6 (30°), which
                    // is exactly one pole. It therefore runs from one pole to the next pole's
                    // position one level higher, and the 48 braces form a helix.
                    float next = ang + Mathf.PI / 6f;
                    Vector3 a = At(structureSx + structureSy * level / 4f, Mathf.Cos(ang) * structureR, Mathf.Sin(ang) * structureR);
                    Vector3 b = At(structureSx + structureSy * (level + 1) / 4f, Mathf.Cos(next) * structureR, Mathf.Sin(next) * structureR);
                    hullB.Tube(2, a, b, Mathf.Max(0.03f, B * 0.009f));
                }
            }
            // 三层悬挑观景台
            for (int le = 0; le < 3; le++)
            {
                // The decks sit at 0.28, 0.52 and 0.76 of the shaft height, and their radii grow
                // from 0.56B by 0.04B per level. With B = 10 the lowest deck is at 3.4 + 34 × 0.28
                // = 12.92 with radius 5.6.
                float w = structureSx + structureSy * (0.28f + le * 0.24f);
                float dR = B * (0.56f + le * 0.04f);
                hullB.TorusAt(0, At(w, 0f, 0f), dR, Mathf.Max(0.090f, B * 0.026f), 0f, 0f, Mathf.PI * 2f, segV: 6, normalOverride: ruRot);
                for (int lon = 0; lon < 8; lon++)
                {
                    float lA = Mathf.PI * 2f * lon / 8f;
                    // Eight spokes run just under the deck (0.03B lower), from the shaft radius
                    // out to the deck radius, to carry the deck torus.
                    hullB.Tube(2, At(w - B * 0.030f, Mathf.Cos(lA) * structureR, Mathf.Sin(lA) * structureR),
                        At(w - B * 0.030f, Mathf.Cos(lA) * dR, Mathf.Sin(lA) * dR), Mathf.Max(0.040f, B * 0.012f));
                }
                // A thin glow ring and 12 posts spanning 0.01B to 0.09B above the deck form the
                // railing. The glow ring caps the posts.
                hullB.TorusAt(1, At(w + B * 0.09f, 0f, 0f), dR, Mathf.Max(0.030f, B * 0.007f), 0f, 0f, Mathf.PI * 2f, segV: 4, normalOverride: ruRot);
                for (int lon = 0; lon < 12; lon++)
                {
                    float lA = Mathf.PI * 2f * lon / 12f;
                    hullB.Tube(2, At(w + B * 0.010f, Mathf.Cos(lA) * dR, Mathf.Sin(lA) * dR),
                        At(w + B * 0.090f, Mathf.Cos(lA) * dR, Mathf.Sin(lA) * dR), Mathf.Max(0.030f, B * 0.008f));
                }
            }
            // 穹顶座 + 球顶
            float domeX = structureSx + structureSy;
            // The dome base box is centred 0.12B above the shaft top and 0.18B tall, so its top
            // face is at about domeX + 0.21B.
            hullB.Box(0, At(domeX + B * 0.12f, 0f, 0f), new Vector3(B * 0.62f, B * 0.18f, B * 0.62f), ruRot);
            for (int fin = 0; fin < 8; fin++)
            {
                Quaternion pn = ruRot * Quaternion.Euler(0f, fin * 45f, 0f);
                // Eight fins at 45° steps stand 0.26B out from the axis. Each is tilted by -26°
                // about its own x axis.
                hullB.Box(2, At(domeX + B * 0.30f, 0f, 0f) + pn * new Vector3(0f, 0f, B * 0.26f), new Vector3(B * 0.22f, B * 0.20f, B * 0.04f), pn * Quaternion.Euler(-26f, 0f, 0f));
            }
            // The sphere cap sits at domeX + 0.46B, and the antenna tube starts at the sphere's
            // centre and reaches 1.55B above the shaft top.
            hullB.Sphere(1, At(domeX + B * 0.46f, 0f, 0f), B * 0.09f, latSeg: 4, lonSeg: 8);
            hullB.Tube(1, At(domeX + B * 0.46f, 0f, 0f), At(domeX + B * 1.55f, 0f, 0f), Mathf.Max(0.060f, B * 0.018f), seg: 5);
            // All hull, glow and truss parts so far are combined into one mesh and one part. The
            // radar, screens and holo rings are then attached under this part.
            GameObject corePart = MakePart(root, "data-core-" + planetId, hullB.ToMesh("resonance-core-" + planetId));
            // 全息雷达（穹顶座上）
            MeshBuilder radB = new MeshBuilder();
            // The radar is built around the origin so it can be positioned and turned as its own
            // GameObject. Its four arms are 90° apart and each is centred 0.20B out with length
            // 0.40B, so each spans from the hub to the 0.40B ring.
            radB.TorusAt(2, Vector3.zero, B * 0.40f, Mathf.Max(0.05f, B * 0.010f), 0f, 0f, Mathf.PI * 2f, segV: 5);
            for (int arm = 0; arm < 4; arm++)
            {
                Quaternion qa = Quaternion.Euler(0f, arm * 90f, 0f); radB.Box(2, qa * new Vector3(0f, 0f, B * 0.20f), new Vector3(B * 0.06f, B * 0.030f, B * 0.40f), qa);
            }
            radB.Sphere(1, Vector3.zero, Mathf.Max(0.14f, B * 0.034f), latSeg: 4, lonSeg: 8);
            GameObject rad = new GameObject("data-radar-" + planetId);
            // The radar is placed 0.2B above the shaft top, near the top face of the dome base.
            // Its base rotation is ruRot, the same value Build stores as CoreRadarBase.
            rad.layer = root.gameObject.layer; rad.transform.SetParent(corePart.transform, false); rad.transform.localPosition = At(domeX + B * 0.2f, 0f, 0f); rad.transform.localRotation = ruRot;
            rad.AddComponent<MeshFilter>().sharedMesh = radB.ToMesh("resonance-radar-" + planetId);
            MeshRenderer rr = rad.AddComponent<MeshRenderer>();
            Material radM = MakeFade("resonance-radar", new Color(0.62f, 0.95f, 1.00f, 1.00f), 2990);
            // Six copies of one fade material fill every slot index the builder used (1 and 2
            // here), so the whole radar renders with that one material. The same pattern is used
            // for the screens and the holo rings.
            rr.sharedMaterials = new[] { radM, radM, radM, radM, radM, radM }; rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; rr.receiveShadows = false; rr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off; rr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off; radar = rad.transform;
            // --- 数据屏面板：两层各四面屏板，绕塔身 45° 错位排布，承载全息贴图 ---
            MeshBuilder panB = new MeshBuilder();
            for (int ke = 0; ke < 2; ke++)
            {
                // The two screen tiers sit at 0.42 and 0.72 of the shaft height, 0.30B and 0.32B
                // from the axis. That is just outside the 0.26B pole circle.
                float l = structureSx + structureSy * (0.42f + ke * 0.30f);
                float aw = B * (0.30f + ke * 0.02f);
                for (int p10 = 0; p10 < 4; p10++)
                {
                    // The panels use the same 45° + 90°·i angles as the plinth piers. Each box is
                    // rotated so its thin 0.02B side faces outward, which makes 8 panels in all.
                    Quaternion ad = ruRot * Quaternion.Euler(0f, p10 * 90f + 45f, 0f);
                    Vector3 me = At(l, 0f, 0f) + ad * new Vector3(0f, 0f, aw);
                    panB.Box(4, me, new Vector3(B * 0.46f, B * 0.34f, B * 0.02f), ad);
                }
            }
            // 屏板挂在主塔层级下。
            GameObject panHost = new GameObject("data-screen-" + planetId) { layer = root.gameObject.layer };
            panHost.transform.SetParent(corePart.transform, false);
            panHost.transform.localPosition = Vector3.zero;
            panHost.AddComponent<MeshFilter>().sharedMesh = panB.ToMesh("resonance-screen-" + planetId);
            // screenMat is also handed to the caller as an out value, so changes the caller makes
            // to it reach all eight panels.
            screenMat = MakeFade("resonance-screen", new Color(0.55f, 0.95f, 1.00f, 1.00f), 2990);
            // The procedural texture is applied only if the fade shader exposes _MainTex;
            // otherwise the panels show the plain tint.
            if (screenMat.HasProperty("_MainTex")) screenMat.SetTexture("_MainTex", ScreenTex());
            MeshRenderer sr = panHost.AddComponent<MeshRenderer>();
            sr.sharedMaterials = new[] { screenMat, screenMat, screenMat, screenMat, screenMat, screenMat }; sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; sr.receiveShadows = false; sr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off; sr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // --- 全息环：塔身中段三层嵌套的环，共用一份网格 ---
            MeshBuilder holB = new MeshBuilder();
            // All three rings go into one mesh at the origin, with radii 0.78B, 0.60B and 0.46B.
            // The fifth argument differs per ring (0, 0.12B, -0.1B).
            holB.TorusAt(4, Vector3.zero, B * 0.78f, Mathf.Max(0.050f, B * 0.009f), 0f, 0f, Mathf.PI * 2f, segV: 4);
            holB.TorusAt(4, Vector3.zero, B * 0.60f, Mathf.Max(0.040f, B * 0.007f), B * 0.12f, 0f, Mathf.PI * 2f, segV: 4);
            holB.TorusAt(4, Vector3.zero, B * 0.46f, Mathf.Max(0.040f, B * 0.006f), -B * 0.1f, 0f, Mathf.PI * 2f, segV: 4);
            Mesh hmesh = holB.ToMesh("resonance-holo-" + planetId);
            holos = new Transform[3];
            // hroot sits at 0.66 of the shaft height with rotation ruRot, and the holo children
            // sit at its origin.
            GameObject hroot = new GameObject("holo-root-" + planetId); hroot.layer = root.gameObject.layer; hroot.transform.SetParent(corePart.transform, false); hroot.transform.localPosition = At(structureSx + structureSy * 0.66f, 0f, 0f); hroot.transform.localRotation = ruRot;
            for (int h = 0; h < 3; h++)
            {
                // The three holo children share hmesh, but each gets its own Transform and its own
                // material named by index. This lets each be turned or faded on its own through
                // the returned holos array.
                GameObject hp = new GameObject("holo-" + planetId + "-" + h); hp.layer = root.gameObject.layer; hp.transform.SetParent(hroot.transform, false); hp.transform.localPosition = Vector3.zero;
                hp.AddComponent<MeshFilter>().sharedMesh = hmesh;
                MeshRenderer mr = hp.AddComponent<MeshRenderer>();
                // The holo material uses alpha 0.40 and 3040 as its third argument, while the
                // radar and screens use alpha 1 and 2990.
                Material hm = MakeFade("resonance-holo-" + h, new Color(0.50f, 0.92f, 1.00f, 0.40f), 3040);
                mr.sharedMaterials = new[] { hm, hm, hm, hm, hm, hm }; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false; mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off; mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off; holos[h] = hp.transform;
            }
            // The logged height is the shaft height plus 1.6B. With B = 10 that is 34 + 16 = 50.0.
            Plugin.Log.LogInfo("[空间站] 行星 " + planetId + " 数据管理中心已生成: 塔高 " + (structureSy + B * 1.6f).ToString("0.0") + " m · 三层观景台 · 8 面屏 · 3 全息环");
            return corePart;
        }

        // 数据屏贴图：栅格横线 + K 线矩形柱 + 数据曲线（程序化生成、单例）。

        private static Texture2D ScreenTex()
        {
            // The texture is built once and reused for every planet. Later calls return the cached
            // _screenTex.
            if (_screenTex != null) return _screenTex;
            const int s = 256; Color32[] pix = new Color32[s * s];
            // The fixed seed gives the same bar layout on every run. There are 32 bars, each with
            // a start column from 0 to 255 and a width from 6 to 33.
            System.Random rng = new System.Random(77213); int[] bs = new int[32]; int[] bws = new int[32];
            for (int ci = 0; ci < 32; ci++) { bs[ci] = rng.Next(256); bws[ci] = rng.Next(6, 34); }
            for (int y = 0; y < s; y++)
            {
                // Each band of 8 rows uses one bar, and the 256 rows give exactly 32 bands. For
                // example, y = 100 gives 100 >> 3 = 12, so it uses bar 12.
                int col = (y >> 3) & 31;
                for (int x = 0; x < s; x++)
                {
                    float r = 0.02f, g = 0.07f, b = 0.08f;
                    // Every 16th row is a grid line.
                    if ((y & 15) == 0) { r = 0.05f; g = 0.30f; b = 0.32f; } // 数据栅格横线
                    // The first two rows of each 8-row band are left out, which leaves gaps
                    // between bars. A bar starting near 255 is cut off at the right edge because x
                    // stops at 255.
                    bool barv = ((y & 7) > 1) && (x >= bs[col]) && (x < bs[col] + bws[col]);
                    if (barv) { r = 0.30f; g = 0.88f; b = 0.92f; }         // K 线矩形柱
                    // The curve is centred on row 128 with amplitudes of about 41 and 15 rows, so
                    // it stays within roughly rows 72 to 184. Pixels within 1.6 rows of it are
                    // drawn brightest. Later checks overwrite earlier ones, so the curve beats
                    // bars and bars beat grid lines.
                    float curve = 128f + Mathf.Sin(x * 0.055f) * 256f * 0.16f + Mathf.Sin(x * 0.017f + 1.3f) * 256f * 0.06f; // 缓慢起伏的数据曲线
                    if (Mathf.Abs(y - curve) < 1.6f) { r = 0.55f; g = 1.00f; b = 1.00f; }
                    pix[y * s + x] = new Color32((byte)(Mathf.Clamp01(r) * 255f), (byte)(Mathf.Clamp01(g) * 255f), (byte)(Mathf.Clamp01(b) * 255f), 255);
                }
            }
            // The texture is created with mipmaps. Apply(true, false) regenerates them and leaves
            // the pixels readable.
            Texture2D t2 = new Texture2D(s, s, TextureFormat.RGBA32, true);
            t2.name = "resonance-data-screen";
            t2.wrapMode = TextureWrapMode.Repeat;
            t2.filterMode = FilterMode.Bilinear;
            t2.SetPixels32(pix);
            t2.Apply(true, false);
            _screenTex = t2;
            return t2;
        }

        // 为指定星球构建一整条轨道环。
        private static Entry Build(PlanetData planet)
        {
            float planetR = planet.realRadius;
            // A radius of 1 or less makes Build return null. The skip is logged only once per
            // planet through the "|r" key.
            if (planetR <= 1f)
            {
                Once(planet.id + "|r", "轨道环跳过: 行星 " + planet.id + " 半径异常 " + planetR);
                return null;
            }
            // Every size follows from the planet radius within clamps. For R = 200: ringR = 300,
            // bandW = 11, thick = 2.6, nodeSize = 15. For R = 1000 the band hits its 40 cap.
            float ringR = planetR * 1.5f;
            float bandW = Mathf.Clamp(planetR * 0.055f, 5f, 40f);
            float thick = Mathf.Clamp(planetR * 0.013f, 1.4f, 7f);
            float nodeSize = Mathf.Clamp(planetR * 0.075f, 7f, 55f);
            GameObject root = new GameObject("resonance-orbit-" + planet.id);
            root.layer = planet.gameObject.layer;
            root.transform.SetParent(planet.gameObject.transform, false);
            root.transform.localPosition = Vector3.zero;
            // The tilt lives on root while spin stays at identity, so turning spin later rotates
            // the whole station inside the tilted plane.
            root.transform.localRotation = Quaternion.Euler(TiltX, 0f, TiltZ);
            root.transform.localScale = Vector3.one;
            Transform spin = new GameObject("spin").transform;
            spin.gameObject.layer = root.layer;
            spin.SetParent(root.transform, false);
            spin.localPosition = Vector3.zero;
            spin.localRotation = Quaternion.identity;
            spin.localScale = Vector3.one;
            // 环带分段：每段独立网格，按建造进度逐段激活。
            GameObject[] chunks = new GameObject[ChunkCount];
            int verts = 0;
            for (int ci = 0; ci < ChunkCount; ci++)
            {
                MeshBuilder cb = new MeshBuilder();
                // Each chunk covers an equal arc from a0 to a1. Its band segment range uses the
                // same rounding expression as the next chunk's start, so neighbouring chunks meet
                // with no gap or overlap.
                float a0 = Mathf.PI * 2f * ci / ChunkCount;
                float a1 = Mathf.PI * 2f * (ci + 1) / ChunkCount;
                AppendBand(cb, ringR, bandW, thick, Mathf.RoundToInt(BandSeg * ci / (float)ChunkCount), Mathf.RoundToInt(BandSeg * (ci + 1) / (float)ChunkCount));
                AppendRails(cb, ringR, bandW, thick, a0, a1);
                AppendRimLights(cb, ringR, bandW, thick, a0, a1);
                // verts counts chunk and node vertices only and is used just for the log line.
                verts += cb.VertexCount;
                chunks[ci] = MakePart(spin, "chunk-" + ci, cb.ToMesh("resonance-orbit-" + planet.id + "-c" + ci));
                // Chunks start inactive, and the Entry's Chunks array is what later code uses to
                // enable them one by one.
                chunks[ci].SetActive(false);
            }
            // 甲板、广场与广场上的建筑群
            float deckR = ringR + bandW * 0.78f;
            GameObject deck = BuildDeck(spin, deckR, bandW, planet.id);
            deck.SetActive(false);
            GameObject plaza = BuildPlaza(spin, deckR, bandW, planet.id, out Vector3 plazaCenter, out Quaternion plazaRot, out float plazaSize);
            plaza.SetActive(false);
            float plazaTh = Mathf.Clamp(bandW * 0.22f, 1.6f, 3.2f);
            // The hub is lifted by half the plaza thickness along plazaRot * forward. That
            // thickness uses the same clamp that is passed to BuildConverter.
            Vector3 hubPos = plazaCenter + plazaRot * new Vector3(0f, 0f, plazaTh * 0.5f);
            GameObject hubTower = BuildHubTower(spin, hubPos, plazaRot, plazaSize, planet.id);
            hubTower.SetActive(false);
            // The station core is shifted by -0.1 of the plaza size along the plaza's local x
            // axis, relative to the hub.
            Vector3 stationPos = hubPos + plazaRot * new Vector3(plazaSize * -0.1f, 0f, 0f);
            GameObject stationCore = BuildStationCore(spin, stationPos, plazaRot, plazaSize, planet.id);
            stationCore.SetActive(false);
            BuildConverter(plaza.transform, plazaCenter, plazaRot, plazaSize, Mathf.Clamp(bandW * 0.22f, 1.6f, 3.2f), planet.id, out Transform convRings);
            Vector3 plazaUp = plazaRot * Vector3.forward;
            Vector3 dataPos = plazaCenter + plazaRot * new Vector3(plazaSize * 0.28f, 0f, 0f);
            // After the sideways shift of 0.28 plaza sizes, the point moves along plazaUp by the
            // gap between deckR + 0.15 and its current distance from the centre. For example, with
            // deckR = 310 and |dataPos| = 310.4, it moves down by 0.25.
            dataPos += plazaUp * (deckR + 0.1f - dataPos.magnitude + 0.05f);
            GameObject dataCore = BuildDataCore(spin, dataPos, plazaRot, bandW, planet.id, out Transform[] coreHolos, out Material coreScreen, out Transform coreRadar);
            dataCore.SetActive(false);
            // 节点：能源中心、物流中心、力场束、护盾连杆、喷口
            float coreSize = nodeSize * 0.72f;
            // The energy and logistics centres sit 0.45 node sizes inside the ring radius.
            // BuildCoreHalo uses the same coreR and coreSize so the halo lines up with them.
            float coreR = ringR - nodeSize * 0.45f;
            MeshBuilder nodesB = new MeshBuilder();
            AppendEnergyCenter(nodesB, coreR, coreSize);
            AppendLogisticsCenter(nodesB, coreR, coreSize);
            AppendFieldBeams(nodesB, ringR, planetR, nodeSize);
            // linkA and linkB return the endpoints of the shield links, and BuildLinkDots and the
            // Entry use them below.
            AppendShieldLinks(nodesB, ringR, bandW, planetR, thick, out Vector3[] linkA, out Vector3[] linkB);
            AppendVentNozzles(nodesB, ringR, bandW);
            GameObject nodes = MakePart(spin, "nodes", nodesB.ToMesh("resonance-orbit-" + planet.id + "-nodes"));
            nodes.SetActive(false);
            verts += nodesB.VertexCount;
            // 动效层
            Transform fx = new GameObject("fx").transform;
            fx.gameObject.layer = root.layer;
            fx.SetParent(spin, false);
            fx.localPosition = Vector3.zero;
            fx.localRotation = Quaternion.identity;
            fx.localScale = Vector3.one;
            GameObject carA = BuildCar(fx, bandW, planet.id, "a");
            GameObject carB = BuildCar(fx, bandW, planet.id, "b");
            Transform[] pulses = BuildPulses(fx, ringR, thick, planet.id);
            Transform coreSpin = BuildCoreHalo(fx, coreR, coreSize, planet.id);
            float ventH = Mathf.Max(7f, bandW * 2.15f);
            Transform[] vents = BuildEnergyVents(fx, ringR, bandW, thick, ventH, planet.id, out Material[] ventMats, out float ventY,
                out Transform[] ventCores, out Material[] ventCoreMats, out Transform[] ventShocks, out Material[] ventShockMats);
            // One plume position is made per vent material, and none if ventMats is null. The
            // positions lie on the ring radius at height ventY, in 45° steps starting at 0.17 rad.
            Vector3[] ventPos = new Vector3[ventMats != null ? ventMats.Length : 0];
            for (int vi = 0; vi < ventPos.Length; vi++)
            {
                float va = Mathf.PI * 2f * vi / 8f + 0.17f;
                ventPos[vi] = new Vector3(Mathf.Cos(va) * ringR, ventY, Mathf.Sin(va) * ringR);
            }
            // The plume receives the vent positions, the height and the shared blob texture. Kill
            // calls its Release before destroying the hierarchy.
            VentPlume plume = new VentPlume(fx, ventPos, ventH, PlumeBlobTex(), planet.id);
            Transform mist = BuildRingMist(fx, ringR, bandW, thick, planet.id, out Material mistMat, out Transform mist2, out Material mist2Mat);
            Transform[] linkDots = BuildLinkDots(fx, linkA, linkB, bandW, planet.id, out Material linkDotMat);
            float rippleBase = Mathf.Max(8f, bandW * 1.5f);
            Transform[] ripples = BuildShieldRipples(fx, ringR, bandW, planetR, rippleBase, planet.id, out Material[] rippleMats);
            // The whole effects layer is hidden at once through its parent. The children built
            // above stay active underneath it.
            fx.gameObject.SetActive(false);
            // 施工无人机、导轨与焊光
            float droneSize = Mathf.Clamp(bandW * 0.78f, 8f, 34f);
            Transform[] drones = BuildDrones(spin, droneSize, planet.id);
            Transform[] beams = new Transform[drones.Length];
            for (int di = 0; di < drones.Length; di++)
            {
                // Each beam is looked up as a child named "beam". A null drone or a missing child
                // leaves a null entry, so the arrays keep the same length as drones.
                beams[di] = drones[di] != null ? drones[di].Find("beam") : null;
            }
            GameObject guide = BuildGuideRail(spin, ringR, thick, planet.id);
            float weldSize = Mathf.Clamp(droneSize * 0.55f, 4f, 12f);
            GameObject weldFlash = BuildWeldFlash(spin, weldSize, planet.id);
            // The Entry holds every handle later code needs to move, show or free this station.
            Entry entry = new Entry
            {
                Root = root,
                Spin = spin,
                Parent = planet.gameObject.transform,
                Angle = 0f,
                CarA = carA != null ? carA.transform : null,
                CarB = carB != null ? carB.transform : null,
                CarAngleA = 20f,
                CarAngleB = 200f,
                RingR = ringR,
                BandW = bandW,
                Thick = thick,
                Pulses = pulses,
                PulseT = 0f,
                CoreSpin = coreSpin,
                Vents = vents,
                Plume = plume,
                VentMats = ventMats,
                VentT = 0f,
                VentH = ventH,
                VentY = ventY,
                VentCores = ventCores,
                VentCoreMats = ventCoreMats,
                VentShocks = ventShocks,
                VentShockMats = ventShockMats,
                LinkDots = linkDots,
                LinkA = linkA,
                LinkB = linkB,
                LinkDotMat = linkDotMat,
                Mist = mist,
                MistMat = mistMat,
                Mist2 = mist2,
                Mist2Mat = mist2Mat,
                Deck = deck,
                DeckR = deckR,
                Plaza = plaza,
                HubTower = hubTower,
                StationCore = stationCore,
                PlazaCenter = plazaCenter,
                PlazaRot = plazaRot,
                PlazaSize = plazaSize,
                PlazaTopR = deckR + 0.1f,
                CoreTower = dataCore,
                CoreHolos = coreHolos,
                CoreRadar = coreRadar,
                CoreRadarBase = plazaRot * Quaternion.Euler(90f, 0f, 0f),
                CoreScreen = coreScreen,
                ConvRings = convRings,
                ConvRingsBase = convRings != null ? convRings.localRotation : Quaternion.identity,
                Ripples = ripples,
                RippleMats = rippleMats,
                RippleT = 0f,
                RippleBase = rippleBase,
                Chunks = chunks,
                Nodes = nodes,
                Fx = fx.gameObject,
                Drones = drones,
                Beams = beams,
                DroneAng = new float[drones.Length],
                DronesRoot = drones.Length != 0 && drones[0] != null ? drones[0].parent : null,
                Guide = guide,
                WeldFlash = weldFlash,
                WeldSize = weldSize,
                DroneSize = droneSize
            };
            // The cars start 180° apart (20° and 200°) and get opposite signs, 1 and -1. MoveCar
            // and MovePulses run once with a last argument of 0 before the entry is returned.
            MoveCar(entry, entry.CarA, ref entry.CarAngleA, 1, 0f);
            MoveCar(entry, entry.CarB, ref entry.CarAngleB, -1, 0f);
            MovePulses(entry, 0f);
            // The log shows "无" when _panelTex has not been created.
            Plugin.Log.LogInfo("轨道环已生成: 行星 " + planet.id + "（" + planet.displayName + "）半径 " + ringR.ToString("0") + " m 顶点=" + verts
                + " 分段=" + ChunkCount + " 层=" + root.layer + " 装甲材质=" + ShaderName(HullMat())
                + " 贴图=" + (_panelTex != null ? _panelTex.width + "x" + _panelTex.height : "无") + "（按建造进度逐段激活）");
            return entry;
        }

        // 沿环运行的小车：车头 + 车身 + 车尾 + 顶罩 + 底板 + 侧灯条。
        private static GameObject BuildCar(Transform parent, float bandW, int planetId, string tag)
        {
            // All car sizes scale with the band width. With w = 10 the body is 4 × 2.6 × 2.4, and
            // the nose and tail sit 3.4 to either side along x.
            float w = bandW;
            MeshBuilder mb = new MeshBuilder();
            mb.Box(2, new Vector3(-w * 0.34f, 0f, 0f), new Vector3(w * 0.30f, w * 0.22f, w * 0.20f), Quaternion.identity);
            mb.Box(0, Vector3.zero, new Vector3(w * 0.40f, w * 0.26f, w * 0.24f), Quaternion.identity);
            mb.Box(2, new Vector3(w * 0.34f, 0f, 0f), new Vector3(w * 0.28f, w * 0.20f, w * 0.18f), Quaternion.identity);
            mb.Box(2, new Vector3(0f, w * 0.17f, 0f), new Vector3(w * 0.16f, w * 0.10f, w * 0.08f), Quaternion.identity);
            mb.Box(2, new Vector3(0f, -w * 0.15f, 0f), new Vector3(w * 0.36f, w * 0.05f, w * 0.16f), Quaternion.identity);
            mb.Box(1, new Vector3(0f, 0f, w * 0.13f), new Vector3(w * 0.18f, w * 0.05f, w * 0.02f), Quaternion.identity);
            for (int side = -1; side <= 1; side += 2)
            {
                // The loop runs only for side = -1 and side = 1, which places two light strips
                // 0.125w to either side in z.
                mb.Box(1, new Vector3(0f, w * 0.02f, side * w * 0.125f), new Vector3(w * 0.30f, w * 0.02f, w * 0.01f), Quaternion.identity);
            }
            Mesh mesh = mb.ToMesh("resonance-orbit-car-" + planetId + "-" + tag);
            GameObject car = new GameObject("resonance-car-" + tag);
            car.layer = parent.gameObject.layer;
            car.transform.SetParent(parent, false);
            car.transform.localScale = Vector3.one;
            car.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = car.AddComponent<MeshRenderer>();
            // The array order decides which material each slot uses: 0 hull, 1 glow, 2 truss, 3
            // solar, 4 fx, 5 deck. The boxes above use slots 0, 1 and 2.
            mr.sharedMaterials = new[] { HullMat(), GlowMat(), TrussMat(), SolarMat(), FxMat(), DeckMat() };
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return car;
        }

        private static void Kill(int planetId)
        {
            // An unknown planet id does nothing.
            if (!Entries.TryGetValue(planetId, out Entry entry)) return;
            // The entry is removed from Entries before its objects are released.
            Entries.Remove(planetId);
            if (entry.Plume != null) entry.Plume.Release();
            // Object.Destroy takes effect at the end of the frame and also removes every child
            // under Root. The meshes and materials made for this planet go with it; the getters'
            // shared materials stay for the other planets.
            if (entry.Root != null)
            {
                var shared = new HashSet<Material> { _hull, _glow, _truss, _solar, _fx, _plume, _deck, _hubHull, _hubFrame, _weldMat, _beamMat, _guideMat };
                foreach (var mf in entry.Root.GetComponentsInChildren<MeshFilter>(true)) Object.Destroy(mf.sharedMesh);
                foreach (var r in entry.Root.GetComponentsInChildren<Renderer>(true))
                    foreach (var m in r.sharedMaterials) if (!shared.Contains(m)) Object.Destroy(m);
                Object.Destroy(entry.Root);
            }
        }

        private static PlanetData PlanetById(int planetId)
        {
            GameData data = GameMain.data;
            if (data == null || data.galaxy == null) return null;
            // This returns null while game data or the galaxy is not loaded, and for ids of zero
            // or less.
            if (planetId <= 0) return null;
            return data.galaxy.PlanetById(planetId);
        }

        // 同一 key 只记录一次日志。
        private static void Once(string key, string msg)
        {
            // HashSet.Add returns false for a key already present, so a repeated key is not logged
            // again.
            if (Said.Add(key)) Plugin.Log.LogInfo(msg);
        }

        private static Vector3 RingP(float radius, float ang, float upOffset)
        {
            // This gives a point on the ring's flat XZ circle at angle ang (in radians), raised by
            // upOffset along y. ang = 0 gives (radius, upOffset, 0), and ang = π/2 gives about (0,
            // upOffset, radius).
            return new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * radius + Vector3.up * upOffset;
        }
    }
}
