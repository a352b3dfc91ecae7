/*
 * Builds, once per cached static field, the ring's materials and the procedural textures they
 * sample. Each material getter returns its cached instance if one exists. Otherwise it picks a
 * shader through fallback chains and sets only the properties that shader exposes. PickOpaque
 * tries named shaders, then a local-planet renderer's shader, then the internal error shader;
 * PickUnlit and PickAdditive end in PickOpaque. The hub's colour, normal and emission maps all
 * read the one cached HubHeight field and recompute HubHex per pixel, so grooves, bosses and cell
 * colours line up across the three maps.
 */
using System;
using UnityEngine;

namespace ResonanceCore
{
    // 轨道环的材质与程序化纹理：球核六角面板（主贴图 / 法线 / 自发光）、桁架与甲板、太阳能板、
    // 能量羽流，以及焊接光、工作射流、轨迹引导等加色材质。
    internal static partial class OrbitalRing
    {
        /// <summary>
        /// Lazily creates the deck material: a blue-grey tint over PanelTex, panel detail at 0.7,
        /// and emission colours about 3.6 times the truss's (0.223 against 0.062 in red), so the
        /// deck reads brighter than the truss around it.
        /// </summary>
        private static Material DeckMat()
        {
            // Returns the cached instance so repeated calls share one Material instead of
            // allocating a new one per mesh.
            if (_deck != null) return _deck;
            _deck = new Material(PickOpaque()) { name = "resonance-ring-deck" };
            // The HasProperty guards matter because the fallback shaders differ, e.g. Unlit/Color
            // exposes _Color but not _MainTex.
            if (_deck.HasProperty("_Color")) _deck.SetColor("_Color", new Color(0.33f, 0.38f, 0.46f, 1f));
            if (_deck.HasProperty("_MainTex")) _deck.SetTexture("_MainTex", PanelTex());
            ApplyPanelDetail(_deck, 0.7f);
            ApplySurface(_deck, 0.22f, 0.52f);
            ApplyEmissionMap(_deck, PanelEmissionTex(),
                new Color(0.223f, 0.27f, 0.345f), new Color(0.165f, 0.2f, 0.255f), "deck");
            return _deck;
        }

        // 桁架：方块面板贴图
        private static Material TrussMat()
        {
            // Same construction as the deck, with a lighter grey tint, stronger panel detail
            // (0.85) and much dimmer emission.
            if (_truss != null) return _truss;
            _truss = new Material(PickOpaque()) { name = "resonance-ring-truss" };
            if (_truss.HasProperty("_Color")) _truss.SetColor("_Color", new Color(0.4f, 0.43f, 0.47f, 1f));
            if (_truss.HasProperty("_MainTex")) _truss.SetTexture("_MainTex", PanelTex());
            ApplyPanelDetail(_truss, 0.85f);
            ApplySurface(_truss, 0.55f, 0.26f);
            ApplyEmissionMap(_truss, PanelEmissionTex(),
                new Color(0.062f, 0.073f, 0.095f), new Color(0.046f, 0.054f, 0.07f), "truss");
            return _truss;
        }

        // 球核外壳：六角机械面板贴图 + 法线细节 + 自发光
        private static Material HubHullMat()
        {
            // The hull uses the hex texture, the strongest hub detail (1.15) and the brightest hub
            // emission pair.
            if (_hubHull != null) return _hubHull;
            _hubHull = new Material(PickOpaque()) { name = "resonance-hub-hull" };
            if (_hubHull.HasProperty("_Color"))
                _hubHull.SetColor("_Color", new Color(0.42f, 0.56f, 0.68f, 1f));
            if (_hubHull.HasProperty("_MainTex"))
                _hubHull.SetTexture("_MainTex", HubTex());
            ApplyHubDetail(_hubHull, 1.15f);
            ApplySurface(_hubHull, 0.30f, 0.46f);
            ApplyEmissionMap(_hubHull, HubEmissionTex(),
                new Color(0.135f, 0.212f, 0.3f),
                new Color(0.048f, 0.075f, 0.105f),
                "hub-hull");
            return _hubHull;
        }

        // 球核骨架：同一张六角贴图，更暗的底色
        private static Material HubFrameMat()
        {
            // Shares every hub texture with the hull; only the darker tint, weaker detail and
            // emission change.
            if (_hubFrame != null) return _hubFrame;
            _hubFrame = new Material(PickOpaque()) { name = "resonance-hub-frame" };
            if (_hubFrame.HasProperty("_Color"))
                _hubFrame.SetColor("_Color", new Color(0.115f, 0.135f, 0.17f, 1f));
            if (_hubFrame.HasProperty("_MainTex"))
                _hubFrame.SetTexture("_MainTex", HubTex());
            ApplyHubDetail(_hubFrame, 0.75f);
            ApplySurface(_hubFrame, 0.6f, 0.28f);
            // The frame's first emission colour is one third of the hull's (0.045 against 0.135 in
            // red).
            ApplyEmissionMap(_hubFrame, HubEmissionTex(),
                new Color(0.045f, 0.062f, 0.09f),
                new Color(0.016f, 0.022f, 0.032f),
                "hub-frame");
            return _hubFrame;
        }

        // ---------- 球核六角面板纹理 ----------
        // 周期性六角格：横向周期 N/7，纵向周期 N/8；按格中心位置求哈希，决定格子种类
        private static void HubHex(int N, int x, int y,
            out float dist, out float edge, out float seam, out int kind, out float hash)
        {
            // For N = 512 a ≈ 73.14 and b = 64 pixels, giving 7 cells across and 8 rows down.
            // Because the row count is even, the half-cell shear per row adds up to exactly 4
            // whole cells at y = N, so the pattern wraps at the texture edge.
            float a = (float)N / HubHexNX, b = (float)N / HubHexNY;
            float q = y / b;
            float fq = x / a - q * 0.5f;
            float fr = -fq - q;                                 // 立方坐标 q+r+s=0
            // Rounds each cube coordinate, then rebuilds whichever one had the largest rounding
            // error from the other two, so the rounded cell still satisfies q + r + s = 0.
            float rq = Mathf.Round(fq), rr = Mathf.Round(q), rs = Mathf.Round(fr);
            float dq = Mathf.Abs(rq - fq), dr = Mathf.Abs(rr - q), ds = Mathf.Abs(rs - fr);
            if (dq > dr && dq > ds) rq = -rr - rs; else if (dr > ds) rr = -rq - rs; else rs = -rq - rr;
            // dist is 0 at a cell centre, 0.5 at the middle of a side and 2/3 at a corner.
            dist = (Mathf.Abs(fq - rq) + Mathf.Abs(q - rr) + Mathf.Abs(fr - rs)) * 0.5f;   // 到格中心的六角距离
            // Example at dist 0.47: edge = smoothstep(0.88) ≈ 0.96, while the narrower seam =
            // smoothstep(0.53) ≈ 0.55.
            edge = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.36f, 0.485f, dist));
            seam = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.445f, 0.492f, dist));
            // Cell centre in pixels. It is wrapped into [0, N) so that a cell cut by the texture
            // edge gets the same hash on both sides.
            float px = a * (rq + rr * 0.5f), py = b * rr;
            // C# % keeps the dividend's sign, so negative centres need the two corrections below.
            int ix = Mathf.RoundToInt(px) % N, iy = Mathf.RoundToInt(py) % N;
            if (ix < 0) ix += N;
            if (iy < 0) iy += N;
            // Sine-fraction hash of the wrapped centre; hash lies in [0, 1) and is the same for
            // every pixel of a cell.
            float rnd = Mathf.Sin(ix * 12.9898f + iy * 78.233f) * 43758.5453f;
            hash = rnd - Mathf.Floor(rnd);
            // kind runs from 0 to 10; the Min keeps float rounding of hash * 11 from producing 11.
            kind = Mathf.Min(10, Mathf.FloorToInt(hash * 11));
        }

        // 球核高度图：格内起伏 + 中心凸台/孔 + 缝隙下凹 + 随机划痕
        private static float[] HubHeight(int N)
        {
            // The cached array is returned whatever N is passed, so the first caller fixes its
            // size; every caller in this file passes 512.
            if (_hubH != null) return _hubH;
            float[] h = new float[N * N];
            // A fixed seed makes the scratches identical on every run.
            var rng = new System.Random(20261215);
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    HubHex(N, x, y, out float dist, out float edge, out float seam, out int kind, out float hash);
                    // 基色
                    float v = 0.54f + (hash - 0.5f) * 0.08f;
                    v += (1f - edge) * 0.05f;
                    v -= seam * 0.62f;
                    // The boss covers dist < 0.04; a recessed ring from 0.04 to 0.078 surrounds
                    // it.
                    if (dist < 0.04f) v += 0.17f;                      // 中心凸台
                    else if (dist < 0.078f) v -= 0.10f;                 // 中心孔
                    float n = Mathf.PerlinNoise((x + 19) * 0.085f, (y + 53) * 0.085f);
                    v += (n - 0.5f) * 0.055f;
                    h[y * N + x] = Mathf.Clamp01(v);
                }
            }
            // 随机划痕
            for (int j = 0; j < 48; j++)
            {
                int sx = rng.Next(N), sy = rng.Next(N),
                    len = rng.Next(10, 48);
                float ang = (float)(rng.NextDouble() * Math.PI);
                float dxn = Mathf.Cos(ang), dyn = Mathf.Sin(ang);
                float depth = 0.04f + (float)rng.NextDouble() * 0.05f;
                for (int s = 0; s < len; s++)
                {
                    // The cast truncates toward zero and & (N − 1) wraps negatives too, e.g. −3
                    // becomes 509. This needs N to be a power of two.
                    int px = ((int)(sx + dxn * s)) & (N - 1);
                    int py = ((int)(sy + dyn * s)) & (N - 1);
                    h[py * N + px] = Mathf.Clamp01(h[py * N + px] - depth);
                }
            }
            _hubH = h;
            return h;
        }

        // 球核主贴图
        private static Texture2D HubTex()
        {
            if (_hubTex != null) return _hubTex;
            const int N = 512;
            float[] h = HubHeight(N);
            var px = new Color32[N * N];
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    HubHex(N, x, y, out float dist, out float edge, out float seam, out int kind, out float hash);
                    float v = h[y * N + x];
                    // 不同种类的格子用不同底色
                    Color col = (kind == 6 || kind == 7) ? new Color(1.0f, 0.72f, 0.38f)
                              : (kind == 8 || kind == 9) ? new Color(0.42f, 0.50f, 0.60f)
                                                         : new Color(0.80f, 0.91f, 1.00f);
                    float microN = Mathf.PerlinNoise((x + 7) * 0.012f, (y + 31) * 0.012f);
                    float fineN = Mathf.PerlinNoise(x * 0.062f + 7.3f, y * 0.062f + 3.1f);
                    // A height of 0 gives 0.38 and a height of 1 gives 1.10 before clamping; the
                    // cell hash then scales that by ±7%.
                    float bright = (0.38f + v * 0.72f) * (0.94f + (hash - 0.5f) * 0.14f);
                    bright *= 0.90f + (microN - 0.5f) * 0.16f + (fineN - 0.5f) * 0.06f;
                    // Lightens a band just inside each cell border (dist 0.34–0.46) but not the
                    // seam itself, which is then darkened by up to 34%.
                    float ledges = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.34f, 0.46f, dist)) * (1f - seam);
                    bright += ledges * 0.075f;
                    bright *= 1f - seam * 0.34f;
                    bright = Mathf.Clamp01(bright);
                    // At full seam tube is 0.24, adding about 0.067 red, 0.197 green and 0.24 blue
                    // after the clamp, so seams show a cyan line.
                    float tube = seam * seam * 0.24f;       // 缝隙细光
                    px[y * N + x] = new Color32(
                        (byte)(Mathf.Clamp01(col.r * bright + tube * 0.28f) * 255),
                        (byte)(Mathf.Clamp01(col.g * bright + tube * 0.82f) * 255),
                        (byte)(Mathf.Clamp01(col.b * bright + tube * 1.00f) * 255),
                        255);
                }
            }
            // Mipmapped, default sRGB colour texture with Repeat wrap, so the hex pattern tiles.
            var t = new Texture2D(N, N, TextureFormat.RGBA32, true)
            {
                name = "resonance-hub-hexpanel",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                anisoLevel = 8
            };
            t.SetPixels32(px);
            // Builds the mip chain and keeps the texture readable on the CPU.
            t.Apply(true, false);
            _hubTex = t;
            return t;
        }

        // 法线贴图：由球核高度图差分得到
        private static Texture2D HubNormalTex()
        {
            // Central differences of the shared height field. Neighbours wrap with & (N − 1), so
            // the normals match across the tile edge.
            if (_hubNrm != null) return _hubNrm;
            const int N = 512;
            float[] h = HubHeight(N);
            var px = new Color32[N * N];
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    // 周期取邻点
                    float l = h[y * N + ((x - 1) & (N - 1))], r = h[y * N + ((x + 1) & (N - 1))];
                    float d = h[((y - 1) & (N - 1)) * N + x], u = h[((y + 1) & (N - 1)) * N + x];
                    // Height gradient scaled by 11 against z = 1. Example: l = 0.6, r = 0.4 gives
                    // (2.2, 0, 1), which normalises to about (0.91, 0, 0.41) and stores as bytes
                    // (243, 127, 180).
                    var n = new Vector3((l - r) * 11f, (d - u) * 11f, 1f);
                    n.Normalize();
                    px[y * N + x] = new Color32(
                        (byte)((n.x * 0.5f + 0.5f) * 255),
                        (byte)((n.y * 0.5f + 0.5f) * 255),
                        (byte)((n.z * 0.5f + 0.5f) * 255),
                        255);
                }
            }
            // The fifth argument creates the texture as linear data, which a normal map requires.
            var t = new Texture2D(N, N, TextureFormat.RGBA32, true, true)
            {
                name = "resonance-hub-normal",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                anisoLevel = 8
            };
            t.SetPixels32(px);
            t.Apply(true, false);   // 法线贴图不带 sRGB 转换
            _hubNrm = t;
            return t;
        }

        // 自发光贴图：弱底光 + 缝隙光 + 中心光点 + 暖色格子微光
        private static Texture2D HubEmissionTex()
        {
            // Recomputes HubHex per pixel rather than storing it, so this map agrees with HubTex
            // cell for cell.
            if (_hubEms != null) return _hubEms;
            const int N = 512;
            float[] h = HubHeight(N);
            var px = new Color32[N * N];
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    HubHex(N, x, y, out float dist, out float edge, out float seam, out int kind, out float hash);
                    float v = h[y * N + x];
                    float wob = 1f + (Mathf.PerlinNoise(x * 0.21f + 3.3f, y * 0.21f + 9.1f) - 0.5f) * 0.06f;
                    // Base glow of 0.3–0.4 grey, taken from height, with ±3% noise and a slight
                    // blue lift.
                    float wave = (0.3f + v * 0.1f) * wob;
                    Color col = new Color(wave, wave, wave * 1.06f);
                    float ledges = seam * seam;
                    // At a full seam this adds about (0.37, 0.60, 0.72). On top of a 0.3 base that
                    // gives roughly (0.67, 0.90, 1.0) after clamping.
                    col += new Color(0.52f, 0.84f, 1.00f) * (ledges * 0.72f);
                    // The dot sits inside the 0.04 boss radius used by HubHeight.
                    if (dist < 0.036f) col += new Color(0.40f, 0.78f, 1.00f) * 0.28f;
                    if (kind == 6 || kind == 7) col += new Color(1.0f, 0.60f, 0.24f) * 0.10f;
                    px[y * N + x] = new Color32(
                        (byte)(Mathf.Clamp01(col.r) * 255),
                        (byte)(Mathf.Clamp01(col.g) * 255),
                        (byte)(Mathf.Clamp01(col.b) * 255),
                        255);
                }
            }
            var t = new Texture2D(N, N, TextureFormat.RGBA32, true)
            {
                name = "resonance-hub-emission",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                anisoLevel = 8
            };
            t.SetPixels32(px);
            t.Apply(true, false);
            _hubEms = t;
            return t;
        }

        // 太阳能板：白色底色，贴图原样显示
        private static Material SolarMat()
        {
            // Only a surface setting is applied; no detail or emission map.
            if (_solar != null) return _solar;
            _solar = new Material(PickOpaque()) { name = "resonance-ring-solar" };
            if (_solar.HasProperty("_Color")) _solar.SetColor("_Color", new Color(1f, 1f, 1f, 1f));
            if (_solar.HasProperty("_MainTex")) _solar.SetTexture("_MainTex", SolarTex());
            ApplySurface(_solar, 0.12f, 0.62f);
            return _solar;
        }

        // 能量羽流专用材质（优先加色粒子着色器）
        private static Material PlumeMat()
        {
            if (_plume != null) return _plume;
            Shader sh = null;
            string[] cand = { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Sprites/Default", "Unlit/Transparent" };
            // Takes the first shader found in list order; only the first two candidates are
            // additive.
            for (int i = 0; i < cand.Length && sh == null; i++) sh = Shader.Find(cand[i]);
            if (sh == null) sh = PickUnlit();

            _plume = new Material(sh) { name = "resonance-ring-plume" };
            var shName = sh.name ?? "";
            Plugin.Log.LogInfo("[视觉] 能量羽流着色器: " + shName +
                               (shName.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0 ? "（加色叠加）" : "（普通透明）"));
            if (_plume.HasProperty("_MainTex")) _plume.SetTexture("_MainTex", PlumeTex());
            var pc = new Color(0.62f, 0.94f, 1f, 0.62f);
            if (_plume.HasProperty("_Color")) _plume.SetColor("_Color", pc);
            // Particle shaders read _TintColor while sprite and unlit shaders read _Color, so both
            // are set.
            if (_plume.HasProperty("_TintColor")) _plume.SetColor("_TintColor", pc);
            // Queue 3050 draws the plume after the fx layer (3000) and the guide (2990), level
            // with the beam (3050) and before the weld (3060).
            _plume.renderQueue = 3050;
            return _plume;
        }

        // 程序化的射流贴图：u 绕周长一圈，v 沿射流方向由白热核心渐变到青蓝并淡出
        private static Texture2D PlumeTex()
        {
            if (_plumeTex != null) return _plumeTex;
            const int H = 256, U = 128;
            var px = new Color32[H * U];
            var cTop = new Color(0.9f, 0.99f, 1f);            // 射流核心：白热
            var cBot = new Color(0.2f, 0.5f, 1f);             // 射流末端：青蓝
            for (int y = 0; y < H; y++)
            {
                // fade is (1 − v)^2.1, e.g. 0.23 at v = 0.5. The colour reaches full cyan at v =
                // 1/1.22 ≈ 0.82.
                float v = y / (float)(H - 1);
                float fade = Mathf.Pow(1f - v, 2.1f);
                Color baseCol = Color.Lerp(cTop, cBot, Mathf.Pow(Mathf.Clamp01(v * 1.22f), 1.35f));
                for (int u = 0; u < U; u++)
                {
                    // The angle spans 0 to 2π across the row, so the first and last columns sample
                    // the same circle point.
                    float a = (u / (float)(U - 1)) * Mathf.PI * 2f;
                    float cx = Mathf.Cos(a), cy = Mathf.Sin(a);
                    // 在圆上取样 Perlin，使 u 方向首尾无缝
                    float n1 = Mathf.PerlinNoise(cx * 2.3f + 5.1f, cy * 2.3f + v * 0.85f + 1.7f);
                    float n2 = Mathf.PerlinNoise(cx * 6.4f + 11.3f, cy * 6.4f + v * 2.6f + 7.9f);
                    float n3 = Mathf.PerlinNoise(cx * 13.7f + 21.7f, cy * 13.7f + v * 5.4f + 3.3f);
                    // Each noise octave adds only above a threshold: n1 above 0.33, n2 above 0.475
                    // and n3 above 0.6, which leaves separated streaks.
                    float fil = Mathf.Clamp01(n1 * 2f - 0.66f) * 0.85f + Mathf.Clamp01(n2 * 2f - 0.95f) * 0.62f
                              + Mathf.Clamp01(n3 * 2f - 1.2f) * 0.4f;
                    // The 0.12 floor keeps a faint haze where there are no streaks, e.g. alpha
                    // byte 30 at v = 0.
                    float a2 = Mathf.Clamp01(0.12f + fil * 1.05f) * fade;
                    px[y * U + u] = new Color32(
                        (byte)(Mathf.Clamp01(baseCol.r) * 255),
                        (byte)(Mathf.Clamp01(baseCol.g) * 255),
                        (byte)(Mathf.Clamp01(baseCol.b) * 255),
                        (byte)(a2 * 255));
                }
            }
            var t = new Texture2D(U, H, TextureFormat.RGBA32, true)
            {
                name = "resonance-plume",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear
            };
            // The initializer set both axes to Repeat; V is then switched to Mirror, so sampling
            // past v = 1 reflects back into the faded tail instead of jumping to the bright core.
            t.wrapModeU = TextureWrapMode.Repeat;
            t.wrapModeV = TextureWrapMode.Mirror;
            t.SetPixels32(px);
            t.Apply(true, false);
            _plumeTex = t;
            return t;
        }

        // 羽流球形辉光的放射状渐变贴图
        private static Texture2D PlumeBlobTex()
        {
            if (_plumeBlob != null) return _plumeBlob;
            // Small 64×64 sprite with no mipmaps and Clamp wrap, so the transparent rim never
            // repeats.
            const int S = 64;
            var px = new Color32[S * S];
            var n = new float[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // Precomputes two noise octaves, weighted 0.62 and 0.38, which modulate the
                    // glow below.
                    n[y * S + x] = Mathf.PerlinNoise(x * 0.22f + 3.7f, y * 0.22f + 9.1f) * 0.62f
                                 + Mathf.PerlinNoise(x * 0.55f + 17.3f, y * 0.55f + 1.9f) * 0.38f;
                }
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    // Maps pixel centres to [−1, 1], so r is 0 at the middle and 1 at the edge
                    // midpoints.
                    float fx = (x + 0.5f) / S * 2f - 1f;
                    float fy = (y + 0.5f) / S * 2f - 1f;
                    float r = Mathf.Sqrt(fx * fx + fy * fy);      // 到中心的归一化距离
                    float core = Mathf.Clamp01(1f - r);
                    // Example r = 0.5: core = 0.25 × 0.975 ≈ 0.24; with cloud 0.9, alpha is about
                    // 0.20. Corners (r > 1) end at zero alpha.
                    core = core * core * (0.55f + 0.85f * core);
                    float cloud = 0.55f + 0.75f * n[y * S + x];
                    float a = Mathf.Clamp01(core * cloud - 0.02f);
                    float rn = Mathf.Clamp01(r);
                    byte r0 = (byte)(Mathf.Lerp(1f, 0.62f, rn) * 255);   // 中心白，边缘偏青
                    byte g0 = (byte)(Mathf.Lerp(1f, 0.92f, rn) * 255);
                    byte b0 = 255;
                    px[y * S + x] = new Color32(r0, g0, b0, (byte)(a * 255));
                }
            }
            var t = new Texture2D(S, S, TextureFormat.RGBA32, false)
            {
                name = "resonance-plume-blob",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            t.SetPixels32(px);
            t.Apply(false, false);
            _plumeBlob = t;
            return t;
        }

        private static Material FxMat()
        {
            if (_fx != null) return _fx;
            // 加色光层
            _fx = new Material(PickAdditive()) { name = "resonance-ring-fx" };
            // Very faint additive layer: alpha 0.12 at queue 3000.
            var fc = new Color(0.42f, 0.86f, 1f, 0.12f);
            if (_fx.HasProperty("_Color")) _fx.SetColor("_Color", fc);
            if (_fx.HasProperty("_TintColor")) _fx.SetColor("_TintColor", fc);
            _fx.renderQueue = 3000;
            return _fx;
        }

        // 半透明材质
        private static Material MakeFade(string name, Color c, int queue)
        {
            // Creates a new, uncached material on each call, so the caller owns it. Only the named
            // shader list differs from MakeAdditive.
            Shader sh = null;
            string[] cand = { "Sprites/Default", "Unlit/Transparent", "Legacy Shaders/Transparent/Diffuse" };
            for (int i = 0; i < cand.Length && sh == null; i++) sh = Shader.Find(cand[i]);
            if (sh == null) sh = PickUnlit();
            var m = new Material(sh) { name = name };
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
            m.renderQueue = queue;
            return m;
        }

        // 加色着色器，找不到时退回不受光着色器
        private static Shader PickAdditive()
        {
            // Sprites/Default and Unlit/Transparent are alpha-blended, so the last two fallbacks
            // render with normal blending, not additive.
            string[] cand = { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Mobile/Particles/Additive", "Sprites/Default", "Unlit/Transparent" };
            foreach (var n in cand) { var sh = Shader.Find(n); if (sh != null) return sh; }
            return PickUnlit();
        }

        // 加色材质
        private static Material MakeAdditive(string name, Color c, int queue)
        {
            // Each call makes a new material; the weld, beam and guide getters cache theirs.
            var m = new Material(PickAdditive()) { name = name };
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
            m.renderQueue = queue;
            return m;
        }

        private static Material WeldMat()
        {
            // Queue 3060 draws the weld after every other effect in this file.
            if (_weldMat == null)
                _weldMat = MakeAdditive("resonance-weld", new Color(0.86f, 1f, 1f, 1f), 3060);
            return _weldMat;
        }

        private static Material BeamMat()
        {
            if (_beamMat == null)
                _beamMat = MakeAdditive("resonance-weld-beam", new Color(0.58f, 0.95f, 1f, 0.26f), 3050);
            return _beamMat;
        }

        // 轨迹引导光
        private static Material GuideMat()
        {
            // Queue 2990 draws the guide before the queue-3000 transparents.
            if (_guideMat == null)
                _guideMat = MakeAdditive("resonance-guide", new Color(0.3f, 0.72f, 1f, 0.16f), 2990);
            return _guideMat;
        }

        // 设置焊接光的透明度
        private static void SetWeldAlpha(float a)
        {
            // Changes the shared weld material, so every renderer using it fades together. It also
            // replaces the initial tint: a = 1 gives alpha 0.42, and a is clamped to [0, 1].
            var m = WeldMat();
            var c = new Color(0.62f, 0.94f, 1f, Mathf.Clamp01(a) * 0.42f);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
        }

        // 普通发光材质
        private static Material GlowMat()
        {
            if (_glow != null) return _glow;
            // Unlit with a full-opacity tint, and the shader's own render queue is kept.
            _glow = new Material(PickUnlit()) { name = "resonance-ring-glow" };
            var gc = new Color(0.35f, 0.82f, 1f, 1f);
            if (_glow.HasProperty("_Color")) _glow.SetColor("_Color", gc);
            if (_glow.HasProperty("_TintColor")) _glow.SetColor("_TintColor", gc);
            return _glow;
        }

        // 不透明着色器：优先游戏自带 PBR，其次内置着色器，最后借用当前星球渲染器的着色器
        private static Shader PickOpaque()
        {
            // Returns the first named shader found. After that it falls back to the shader of a
            // renderer on the local planet, then logs an error and returns the internal error
            // shader.
            string[] vf = { "VF Shaders/Forward/PBR Standard", "VF Shaders/Forward/PBR", "Standard", "Legacy Shaders/Diffuse", "Unlit/Color" };
            foreach (var n in vf) { var sh = Shader.Find(n); if (sh != null) return sh; }
            var r = BorrowedRenderer();
            if (r != null && r.sharedMaterial != null) return r.sharedMaterial.shader;
            Plugin.Log.LogError("找不到任何可用着色器，轨道环可能不可见");
            return Shader.Find("Hidden/InternalErrorShader");
        }

        // 不受光着色器，找不到时退回不透明着色器
        private static Shader PickUnlit()
        {
            string[] vf = { "Unlit/Color", "Sprites/Default", "VF Shaders/Forward/PBR Standard", "Standard" };
            foreach (var n in vf) { var sh = Shader.Find(n); if (sh != null) return sh; }
            // PickOpaque never calls PickUnlit, so this fallback cannot loop.
            return PickOpaque();
        }

        // 借用当前星球上的一个渲染器
        private static Renderer BorrowedRenderer()
        {
            try
            {
                // Every link is null-checked and any exception is swallowed, so a missing planet
                // leads on to the error path in PickOpaque.
                if (GameMain.data != null && GameMain.data.localPlanet != null && GameMain.data.localPlanet.gameObject != null)
                    return GameMain.data.localPlanet.gameObject.GetComponentInChildren<Renderer>();
            }
            catch { }
            return null;
        }

        // 方块面板高度图：大板边框槽 + 小板分格槽 + 铆钉 + 检修面板 + 随机划痕
        private static float[] PanelHeight(int N)
        {
            // Like HubHeight, the cached array is returned regardless of N. The & masks tile the
            // pattern every 256 pixels and wrap scratches, which needs a power-of-two N.
            if (_panelH != null) return _panelH;
            float[] h = new float[N * N];
            var rng = new System.Random(20261212);
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    // ① 底面轻微起伏
                    float v = 0.5f + (Mathf.PerlinNoise((x + 71) * 0.085f, (y + 37) * 0.085f) - 0.5f) * 0.1f;
                    // ② 大板边框槽
                    int cx = x & 255, cy = y & 255;
                    // e is the distance to the nearest border of the 256-pixel panel. Under 4
                    // pixels is a deep groove, 4–7 a bevel, and beyond that a gentle dip reaching
                    // 0.035 at e ≥ 110.
                    int e = Mathf.Min(Mathf.Min(cx, cy), Mathf.Min(255 - cx, 255 - cy));
                    if (e < 4) v -= 0.66f;
                    else if (e < 8) v -= 0.17f;
                    else v -= Mathf.Clamp01(e / 110f) * 0.035f;
                    // ③ 小板分格槽
                    int qx = cx & 127, qy = cy & 127;
                    // Sub-grooves split each panel into four 128-pixel squares; they are skipped
                    // where e < 8 so they don't cut through the border groove.
                    int q = Mathf.Min(Mathf.Min(qx, qy), Mathf.Min(127 - qx, 127 - qy));
                    if (e >= 8)
                    {
                        if (q < 2) v -= 0.32f;
                        else if (q < 5) v -= 0.08f;
                    }
                    // ④ 沿槽边的铆钉
                    float md = 99f;
                    // Rivets appear only near grooves. Their grid has a 32-pixel pitch centred on
                    // multiples of 32, e.g. x = 33, y = 0 gives md = 1, a raised head; 1.6–3.2
                    // pixels out is a sunken ring.
                    if (q < 6 || e < 10)
                    {
                        int ox = ((x + 16) & 31) - 16, oy = ((y + 16) & 31) - 16;
                        md = Mathf.Sqrt(ox * ox + oy * oy);
                    }
                    if (md < 1.6f) v += 0.55f;
                    else if (md < 3.2f) v -= 0.22f;
                    // ⑤ 检修面板
                    int dx = (x & 255) - 176, dy = (y & 255) - 96;
                    if (dx > 0 && dx < 96 && dy > 0 && dy < 64)
                    {
                        int d = Mathf.Min(Mathf.Min(dx, dy), Mathf.Min(96 - dx, 64 - dy));
                        if (d < 2) v -= 0.42f;
                        else if (d < 5) v -= 0.10f;
                        else v += 0.05f;
                        float ax = Mathf.Min(dx, 96 - dx) - 10f, ay = Mathf.Min(dy, 64 - dy) - 10f;
                        if (Mathf.Abs(ax) < 2.2f && Mathf.Abs(ay) < 2.2f) v += 0.42f;
                    }
                    h[y * N + x] = Mathf.Clamp01(v);
                }
            }
            // 随机划痕
            for (int j = 0; j < 64; j++)
            {
                int sx = rng.Next(N), sy = rng.Next(N),
                    len = rng.Next(12, 60);
                float ang = (float)(rng.NextDouble() * Math.PI);
                float dxn = Mathf.Cos(ang), dyn = Mathf.Sin(ang);
                float depth = 0.05f + (float)rng.NextDouble() * 0.06f;
                for (int s = 0; s < len; s++)
                {
                    int px = ((int)(sx + dxn * s)) & (N - 1);
                    int py = ((int)(sy + dyn * s)) & (N - 1);
                    h[py * N + px] = Mathf.Clamp01(h[py * N + px] - depth);
                }
            }
            _panelH = h;
            return h;
        }
    }
}
