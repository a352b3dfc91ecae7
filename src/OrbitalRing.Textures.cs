/*
 * Builds the ring's procedural look and geometry: hull albedo, emission, normal and solar-cell
 * textures, the code that pushes textures and surface values into materials, and a mesh builder
 * that turns boxes, tori, discs and curtains into quads. Each texture generator fills its pixels
 * once, caches the result in a static field and returns the cached object on later calls, so the
 * 512-pixel loops run only once. The hull albedo, emission and normal maps all sample the same
 * height field, so seams, glow and bumps line up when the maps are tiled together. The Apply
 * methods probe materials by property name, so one call can serve different shaders; failures are
 * caught and reported through Once instead of being thrown. MeshBuilder gives every face a UV span
 * of edge length divided by Tile, so texture density stays even across shapes of any size.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ResonanceCore {
    internal static partial class OrbitalRing {
        /// <summary>
        /// Per-ring state keyed by an int; it starts with room for four rings.
        /// </summary>
        private static readonly Dictionary<int, Entry> Entries = new Dictionary<int, Entry>(4);
        private static readonly HashSet<string> Said = new HashSet<string>();
        private static readonly List<int> Tmp = new List<int>(8);

        /// <summary>
        /// Mutable state for one ring: its root and spinning transforms, animated parts with their
        /// materials, timers such as PulseT, VentT, RippleT, DroneT and WeldT, and the sizes the
        /// ring was built with.
        /// </summary>
        private sealed class Entry {
            public GameObject Root;
            public Transform Spin;
            public Transform Parent;
            public float Angle;
            public Transform CarA, CarB;
            public float CarAngleA, CarAngleB;
            public float RingR, BandW, Thick;
            public Transform[] Pulses;
            public float PulseT;
            public Transform CoreSpin;
            public Transform[] Vents;
            public Material[] VentMats;
            public float VentT;
            public float VentH, VentY;
            public Transform[] VentCores;
            public Material[] VentCoreMats;
            public VentPlume Plume;
            public Transform[] VentShocks;
            public Material[] VentShockMats;
            public Transform[] LinkDots;
            public Material LinkDotMat;
            public Vector3[] LinkA;
            public Vector3[] LinkB;
            public Transform Mist, Mist2;
            public Material MistMat, Mist2Mat;
            public Transform[] Ripples;
            public Material[] RippleMats;
            public float RippleT;
            public float RippleBase;
            public GameObject Deck;
            public float DeckR;
            public GameObject Plaza, HubTower, StationCore;
            public Vector3 PlazaCenter;
            public Quaternion PlazaRot;
            public float PlazaSize, PlazaTopR;
            public GameObject CoreTower;
            public Transform[] CoreHolos;
            public Transform CoreRadar;
            public Quaternion CoreRadarBase;
            public Material CoreScreen;
            public Transform ConvRings;
            public Quaternion ConvRingsBase;
            public GameObject[] Chunks;
            public GameObject Nodes, Fx;
            public int Shown;
            public Transform DronesRoot;
            public Transform[] Drones;
            public Transform[] Beams;
            public float[] DroneAng;
            public float DroneT;
            public GameObject Guide;
            public GameObject WeldFlash;
            public float WeldSize;
            public float DroneSize;
            public float WeldT = 9f;
        }

        // ===== 程序化工业贴图 =====
        private static Texture2D PanelTex() {
            // Returns the cached texture when one exists, so the generation loop below runs once
            // per session.
            if (_panelTex != null) return _panelTex;
            const int S = 512;
            float[] hp = PanelHeight(S);
            Color32[] px = new Color32[S * S];
            for (int y = 0; y < S; y++) {
                for (int x = 0; x < S; x++) {
                    float hgt = hp[y * S + x];
                    int mi = (((x >> 7) & 3) + ((y >> 7) & 3) * 4); // 16 种模块
                    bool accent = mi == 2 || mi == 7 || mi == 13;
                    bool steel = mi == 5 || mi == 11;
                    float z = 0.9f + (mi % 5) * 0.02f;                                                  // 模块间色差, 打破"大面积同色"观感
                    float na = Mathf.PerlinNoise(x * 0.012f, y * 0.012f);
                    float nb = Mathf.PerlinNoise(x * 0.045f + 13.7f, y * 0.045f + 5.1f);
                    // Base brightness rises with panel height and is scaled by the per-module
                    // factor z; two Perlin octaves, centred on zero by the -0.5, add broad and
                    // fine mottling.
                    float mm = (0.42f + hgt * 0.68f) * z + (na - 0.5f) * 0.13f + (nb - 0.5f) * 0.05f;
                    // 板块边缘: 暗缝 + 亮边
                    int dx = x & 255, dy = y & 255;
                    // Distance in pixels to the nearest edge of the 256-pixel tile. For dx=2 the
                    // value is 2 (<4), so the pixel is darkened to 0.52 as a seam; for dx=6 it is
                    // brightened by 1.12 as a lit bevel; from 9 inward it is left unchanged.
                    int beveled = Mathf.Min(Mathf.Min(dx, dy), Mathf.Min(255 - dx, 255 - dy));
                    if (beveled < 4) mm *= 0.52f; else if (beveled < 9) mm *= 1.12f;
                    mm = Mathf.Clamp01(mm);
                    // Picks the module tint: x=200, y=200 gives mi = 1 + 1*4 = 5, which is the
                    // steel colour; indices outside both lists fall through to the pale default.
                    Color c = accent ? new Color(0.62f, 0.46f, 0.19f) : steel ? new Color(0.52f, 0.56f, 0.61f) : new Color(0.93f, 0.96f, 1f);
                    // Clamps again because tint times brightness can still exceed 1; alpha is
                    // fully opaque.
                    px[y * S + x] = new Color32((byte)(Mathf.Clamp01(c.r * mm) * 255), (byte)(Mathf.Clamp01(c.g * mm) * 255), (byte)(Mathf.Clamp01(c.b * mm) * 255), 255);
                }
            }
            // Mipmaps are enabled, and with anisotropic filtering at 8 the tiled hull stays sharp
            // at grazing angles.
            var t = new Texture2D(S, S, TextureFormat.RGBA32, true);
            t.name = "resonance-hull-panel";
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            t.anisoLevel = 8;
            // Apply(true, false) rebuilds the mip chain and keeps the texture CPU-readable, which
            // GetPixels32 in TintedEmission needs when this family of textures is used as a
            // source.
            t.SetPixels32(px); t.Apply(true, false);
            _panelTex = t;
            return t;
        }

        // 灰度自发光贴图, 亮度随板面高度变化.
        private static Texture2D PanelEmissionTex() {
            if (_panelEms != null) return _panelEms;
            const int S = 512;
            float[] hp = PanelHeight(S);
            Color32[] px = new Color32[S * S];
            for (int y = 0; y < S; y++) {
                for (int x = 0; x < S; x++) {
                    float hgt = hp[y * S + x];
                    float na = Mathf.PerlinNoise(x * 0.23f + 1.7f, y * 0.23f + 4.3f);
                    // Glow follows the same height field as the albedo, so seams (low height) stay
                    // dark and raised plates glow; fine noise varies the level by only ±3%.
                    float lvl = Mathf.Clamp01((0.2f + hgt * 1.05f) * (1f + (na - 0.5f) * 0.06f));
                    byte v = (byte)(lvl * 255f);
                    px[y * S + x] = new Color32(v, v, v, 255);
                }
            }
            var t = new Texture2D(S, S, TextureFormat.RGBA32, true);
            t.name = "resonance-hull-emission";
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            t.anisoLevel = 8;
            t.SetPixels32(px); t.Apply(true, false);
            _panelEms = t;
            return t;
        }

        // 板缝变成真正的凹槽: 纹理的高度经梯度得到表面法线, 烘成 _BumpMap.
        private static Texture2D PanelNormalTex() {
            if (_panelNrm != null) return _panelNrm;
            const int S = 512;
            float[] hp = PanelHeight(S);
            Color32[] px = new Color32[S * S];
            for (int y = 0; y < S; y++) {
                for (int x = 0; x < S; x++) {
                    // Neighbour indices wrap with &511 (valid because S is 512): x=0 reads column
                    // 511, so the normal map tiles without a seam.
                    float hl = hp[y * S + ((x - 1) & 511)], hr = hp[y * S + ((x + 1) & 511)];
                    float hd = hp[((y - 1) & 511) * S + x], hu = hp[((y + 1) & 511) * S + x];
                    // Central-difference slope scaled by 9 to deepen the relief. A flat spot gives
                    // (0,0,1), which encodes below to (127,127,255).
                    Vector3 n = new Vector3((hl - hr) * 9f, (hd - hu) * 9f, 1f);
                    n.Normalize();
                    px[y * S + x] = new Color32(
                        (byte)((n.x * 0.5f + 0.5f) * 255), (byte)((n.y * 0.5f + 0.5f) * 255), (byte)((n.z * 0.5f + 0.5f) * 255), 255);
                }
            }
            var t = new Texture2D(S, S, TextureFormat.RGBA32, true, linear: true); // 法线贴图要线性存, 不能 sRGB
            t.name = "resonance-hull-normal";
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            t.anisoLevel = 8;
            t.SetPixels32(px); t.Apply(true, false);
            _panelNrm = t;
            return t;
        }

        /// <summary>
        /// Puts the shared panel normal map into every normal slot the material's shader exposes
        /// and writes the bump strength into every known strength property; bumped records only
        /// whether a texture slot was found.
        /// </summary>
        private static void ApplyPanelDetail(Material m, float bumpScale) {
            if (m == null) return;
            try {
                var nrm = PanelNormalTex(); bool bumped = false;
                // _BumpMap and _NormalMap also get the _NORMALMAP keyword, which switches normal
                // mapping on in shaders that use that keyword; _NormalTex gets only the texture.
                if (m.HasProperty("_BumpMap")) { m.SetTexture("_BumpMap", nrm); m.EnableKeyword("_NORMALMAP"); bumped = true; }
                if (m.HasProperty("_NormalMap")) { m.SetTexture("_NormalMap", nrm); m.EnableKeyword("_NORMALMAP"); bumped = true; }
                if (m.HasProperty("_NormalTex")) { m.SetTexture("_NormalTex", nrm); bumped = true; }
                if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", bumpScale);
                if (m.HasProperty("_NormalScale")) m.SetFloat("_NormalScale", bumpScale);
                if (m.HasProperty("_NormalMultiplier")) m.SetFloat("_NormalMultiplier", bumpScale);
                Once("vfx|normal|" + m.name, "[视觉] " + m.name + " 法线贴图: " + (bumped ? "已挂上（板缝与铆钉有起伏）" : "着色器 " + ShaderName(m) + " 不接受法线槽"));
            } catch (Exception e) { Once("vfx|nrmex", "[视觉] 法线贴图挂载失败（表面只用 albedo）: " + e.Message); }
        }
        /// <summary>
        /// Same slot probing as ApplyPanelDetail, but with the hexagonal hub normal texture and its
        /// own log keys.
        /// </summary>
        private static void ApplyHubDetail(Material m, float bumpScale) {
            if (m == null) return;
            try {
                var nrm = HubNormalTex(); bool bumped = false;
                if (m.HasProperty("_BumpMap")) { m.SetTexture("_BumpMap", nrm); m.EnableKeyword("_NORMALMAP"); bumped = true; }
                if (m.HasProperty("_NormalMap")) { m.SetTexture("_NormalMap", nrm); m.EnableKeyword("_NORMALMAP"); bumped = true; }
                if (m.HasProperty("_NormalTex")) { m.SetTexture("_NormalTex", nrm); bumped = true; }
                if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", bumpScale);
                if (m.HasProperty("_NormalScale")) m.SetFloat("_NormalScale", bumpScale);
                if (m.HasProperty("_NormalMultiplier")) m.SetFloat("_NormalMultiplier", bumpScale);
                Once("vfx|hubnrm|" + m.name, "[视觉] " + m.name + " 六边法线贴图: " + (bumped ? "已挂上" : "着色器 " + ShaderName(m) + " 不接受法线槽"));
            } catch (Exception e) { Once("vfx|hubnrmex", "[视觉] 六边法线贴图挂载失败: " + e.Message); }
        }

        // 金属度 / 光滑度: Standard 用 _Metallic + _Glossiness, 其它着色器用 _*Multiplier.
        private static void ApplySurface(Material m, float metallic, float smooth) {
            // Each value is written under every name the shader happens to have, so one call
            // covers Standard-style and multiplier-style shaders; a missing property is skipped
            // silently.
            if (m == null) return;
            try {
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
                if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", smooth);
                if (m.HasProperty("_MetallicMultiplier")) m.SetFloat("_MetallicMultiplier", metallic);
                if (m.HasProperty("_SmoothMultiplier")) m.SetFloat("_SmoothMultiplier", smooth);
                // _ToggleVerta and _AlphaClip are forced to 0 on any material that has them.
                if (m.HasProperty("_ToggleVerta")) m.SetFloat("_ToggleVerta", 0f);
                if (m.HasProperty("_AlphaClip")) m.SetFloat("_AlphaClip", 0);
                Once("vfx|surface|" + m.name, "[视觉] " + m.name + " 表面: 金属 " + metallic.ToString("0.00") + " · 光滑 " + smooth.ToString("0.00"));
            } catch (Exception e) { Once("vfx|surfaceex", "[视觉] 表面参数写入失败: " + e.Message); }
        }

        // linear -> sRGB
        private static float LinToSrgb(float c) {
            // Standard sRGB encoding curve: linear below the 0.0031308 knee, power 1/2.4 above it.
            // For example, 0.5 linear encodes to about 0.735.
            c = Mathf.Clamp01(c);
            return c <= 0.0031308f ? 12.92f * c : 1.055f * Mathf.Pow(c, 1f / 2.4f) - 0.055f;
        }

        /// <summary>
        /// Tinted emission textures by key (tag plus material name); entries whose texture has been
        /// destroyed count as missing.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _emsTint = new Dictionary<string, Texture2D>();

        /// <summary>源 emission 按平均亮度归一后乘以目标色; 每个 key 单独烘成一张自发光贴图并缓存.</summary>
        private static Texture2D TintedEmission(Texture2D src, Color flatLinear, string key) {
            // Returns the cached texture for a known key without checking flatLinear, so a second
            // call with the same key but a new colour still gets the first colour.
            if (src == null) return null;
            if (_emsTint.TryGetValue(key, out Texture2D cached) && cached != null) return cached;

            Color32[] p = src.GetPixels32();
            double meanD = 0d;
            // Mean brightness over all pixels, each pixel's r+g+b divided by 765 to land in 0..1.
            for (int i = 0; i < p.Length; i++) meanD += (p[i].r + p[i].g + p[i].b) / 765d;
            float mean = (float)(meanD / Mathf.Max(1, p.Length));
            // A floor of 0.05 keeps a nearly black source from producing huge gain factors.
            if (mean < 0.05f) mean = 0.05f;

            // The gain maps the source's average brightness onto the target colour. The target is
            // converted to sRGB because the new texture is created as sRGB. Example: flat r=0.5
            // gives 0.735; with mean 0.5, er≈1.47, so a source value of 128 becomes
            // 0.502*1.47*255+0.5 ≈ 188.
            float er = LinToSrgb(flatLinear.r) / mean;
            float eg = LinToSrgb(flatLinear.g) / mean;
            float eb = LinToSrgb(flatLinear.b) / mean;

            Color32[] o = new Color32[p.Length];
            for (int i = 0; i < p.Length; i++) {
                // The +.5 rounds to the nearest byte instead of truncating; alpha is copied from
                // the source unchanged.
                o[i] = new Color32(
                    (byte)(Mathf.Clamp01(p[i].r / 255f * er) * 255f + .5f),
                    (byte)(Mathf.Clamp01(p[i].g / 255f * eg) * 255f + .5f),
                    (byte)(Mathf.Clamp01(p[i].b / 255f * eb) * 255f + .5f),
                    p[i].a
                );
            }
            var t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true);
            t.name = "resonance-emission-" + key;
            t.wrapModeU = src.wrapModeU; t.wrapModeV = src.wrapModeV;
            t.filterMode = FilterMode.Bilinear; t.anisoLevel = 8;
            t.SetPixels32(o); t.Apply(true, false);
            _emsTint[key] = t;
            return t;
        }

        /// <summary>
        /// Tries three emission routes in priority order and uses only the first that fits: a baked
        /// tinted texture in _EmissionTex, the raw map in _EmissionMap multiplied by mapColor, or
        /// flatColor alone in _EmissionColor.
        /// </summary>
        private static void ApplyEmissionMap(Material m, Texture2D map, Color mapColor, Color flatColor, string tag) {
            if (m == null) return;
            try {
                bool done = false;
                // The tint is baked into the texture, so the mask, colour and multiplier are set
                // to neutral white or 1 and the texture alone decides hue and brightness.
                if (m.HasProperty("_EmissionTex") && map != null) {
                    var tinted = TintedEmission(map, flatColor, tag + "|" + m.name);
                    m.SetTexture("_EmissionTex", tinted);
                    if (m.HasProperty("_EmissionMask")) m.SetColor("_EmissionMask", Color.white);
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.white);
                    if (m.HasProperty("_EmissionMultiplier")) m.SetFloat("_EmissionMultiplier", 1f);
                    if (m.HasProperty("_EmissionSwitch")) m.SetFloat("_EmissionSwitch", 1f);
                    // Power scaling, jitter and mip bias are zeroed on shaders that have them.
                    if (m.HasProperty("_EmissionUsePower")) m.SetFloat("_EmissionUsePower", 0f);
                    if (m.HasProperty("_EmissionJitter")) m.SetFloat("_EmissionJitter", 0f);
                    if (m.HasProperty("_EmissionMipBias")) m.SetFloat("_EmissionMipBias", 0f);
                    m.EnableKeyword("_EMISSION");
                    done = true;
                }
                if (!done && m.HasProperty("_EmissionMap") && map != null) {
                    m.SetTexture("_EmissionMap", map);
                    m.EnableKeyword("_EMISSION");
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", mapColor);
                    done = true;
                }
                if (!done && m.HasProperty("_EmissionColor")) {     // 没有纹理槽时,
                    m.EnableKeyword("_EMISSION");                  // 就只用颜色.
                    m.SetColor("_EmissionColor", flatColor);
                    done = true;
                }
                Once("vfx|ems|" + m.name, "[视觉] " + m.name + " 自发光: " + (done ? "按贴图分布（" + tag + "）" : "未挂上（着色器无自发光槽）"));
                if (!done) {                                       // 只有真挂不上才要看属性名, 方便对症
                    // Collects the shader's property names, comma-separated, for the report;
                    // errors while reading them are swallowed so the report is still written.
                    string names = "";
                    try {
                        var sh = m.shader;
                        if (sh != null) {
                            int cnt = sh.GetPropertyCount();
                            for (int i = 0; i < cnt; i++) {
                                string pn = sh.GetPropertyName(i);
                                names += (i > 0 ? "," : "") + pn;
                            }
                        }
                    } catch { }
                    // Keyed by shader name rather than material name, so each shader's property
                    // list gets its own key.
                    Once("vfx|emsp|" + ShaderName(m), "[视觉] " + ShaderName(m) + " 属性列表: " + names);
                }
            } catch (Exception e) { Once("vfx|emsex", "[视觉] 自发光贴图挂载失败: " + e.Message); }
        }

        // 太阳能电池板: 深蓝底色, 32px 大格 + 8px 细格.
        private static Texture2D SolarTex() {
            if (_solarTex != null) return _solarTex;
            const int K = 256; Color32[] px = new Color32[K * K];
            for (int y = 0; y < K; y++) for (int x = 0; x < K; x++) {
                // Cell brightness multiplier: each 32-pixel cell border (cx or cy 0) is a dark
                // 0.55 groove, every 8th pixel inside is a 0.78 fine line, and the pixel just
                // after a border (cx or cy 1) is a 1.22 highlight.
                float panel = 1f;
                int cx = x & 31, cy = y & 31;
                if (cx == 0 || cy == 0) panel = 0.55f;
                else if ((cx & 7) == 0 || (cy & 7) == 0) panel = 0.78f;
                else if (cx < 2 || cy < 2) panel = 1.22f;
                float na = Mathf.PerlinNoise(x * 0.03f, y * 0.03f);
                // Perlin noise scales each cell by between 0.9 and 1.08, so large areas don't look
                // uniform.
                panel *= 0.9f + na * 0.18f;
                float r = 0.1f * panel, g = 0.17f * panel, b = 0.36f * panel;
                px[y * K + x] = new Color32((byte)(Mathf.Clamp01(r) * 255), (byte)(Mathf.Clamp01(g) * 255), (byte)(Mathf.Clamp01(b) * 255), 255);
            }
            var t = new Texture2D(K, K, TextureFormat.RGBA32, true);
            t.name = "resonance-solar-cells";
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            t.anisoLevel = 8;
            t.SetPixels32(px); t.Apply(true, false);
            _solarTex = t;
            return t;
        }

        private static readonly bool WeldFlashEnabled = true;
        // ===== 网格构建 =====
        private sealed partial class MeshBuilder {
            /// <summary>
            /// World units per texture repeat: an edge 4.8 long gets UVs 0 to 2, so the texture
            /// repeats twice along it.
            /// </summary>
            public const float Tile = 2.4f;
            public int VertexCount { get { return _v.Count; } }

            /// <summary>
            /// Appends four vertices that all share normal n and UVs spanning 0..uScale and
            /// 0..vScale, then adds two triangles to the index list of submesh mat.
            /// </summary>
            private void Quad(int mat, Vector3 a, Vector3 c, Vector3 d, Vector3 e, Vector3 n, float uScale, float vScale) {
                // An out-of-range material index is clamped to the first or last submesh list, so
                // a bad index reuses a neighbouring material.
                if (mat < 0) mat = 0; if (mat >= _t.Length) mat = _t.Length - 1;
                int b = _v.Count; _v.Add(a); _v.Add(c); _v.Add(d); _v.Add(e);
                for (int i = 0; i < 4; i++) _n.Add(n);
                _uv.Add(new Vector2(0, 0)); _uv.Add(new Vector2(uScale, 0)); _uv.Add(new Vector2(uScale, vScale)); _uv.Add(new Vector2(0, vScale));
                // If the winding normal of a, c, d points away from n, both triangles are emitted
                // in reverse order. Callers can therefore pass corners in either rotation and the
                // faces still look toward n.
                var t = _t[mat]; bool flip = Vector3.Dot(Vector3.Cross(c - a, d - a), n) < 0f;
                if (!flip) { t.Add(b); t.Add(b + 1); t.Add(b + 2); t.Add(b); t.Add(b + 2); t.Add(b + 3); }
                else { t.Add(b); t.Add(b + 2); t.Add(b + 1); t.Add(b); t.Add(b + 3); t.Add(b + 2); }
            }
            private void QuadAuto(int mat, Vector3 a, Vector3 c, Vector3 d, Vector3 e, Vector3 n) {
                // 每一条边按实际长度做平铺
                float uS = UnityEngine.Mathf.Max(0.05f, (c - a).magnitude / Tile), vS = UnityEngine.Mathf.Max(0.05f, (e - a).magnitude / Tile);
                Quad(mat, a, c, d, e, n, uS, vS);
            }

            public void Box(int mat, Vector3 center, Vector3 size, Quaternion rot) {
                var h = size * 0.5f; var p = new Vector3[8];
                // Bits of i choose the corner: bit 0 picks ±x, bit 1 ±y, bit 2 ±z. For example,
                // p[3] is (+x,+y,-z); the offset is rotated and then moved to center.
                for (int i = 0; i < 8; i++) { var o = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z); p[i] = center + rot * o; }
                var X = rot * Vector3.right; var Y = rot * Vector3.up; var Z = rot * Vector3.forward;
                // Six flat faces with their own vertices and one normal each, so edges render
                // hard; QuadAuto corrects the winding from the normal given.
                QuadAuto(mat, p[0], p[1], p[3], p[2], -Z);   // 前
                QuadAuto(mat, p[4], p[6], p[7], p[5], Z);    // 后
                QuadAuto(mat, p[0], p[4], p[5], p[1], -X);   // 左
                QuadAuto(mat, p[2], p[3], p[7], p[6], X);    // 右
                QuadAuto(mat, p[0], p[2], p[6], p[4], -Y);   // 下
                QuadAuto(mat, p[1], p[5], p[7], p[3], Y);    // 上
            }
            // 环 (major=环半径, tube=截面半径, minorSeg=截面边数)
            public void Torus(int mat, float major, float tube, float yOffset, float a0, float a1, int minorSeg, Quaternion? extra = null) {
                TorusAt(mat, Vector3.zero, major, tube, yOffset, a0, a1, minorSeg, extra);
            }
            // 环心可偏移
            public void TorusAt(int mat, Vector3 center, float major, float tube, float yOffset, float a0, float a1, int segV, Quaternion? normalOverride = null) {
                var rot = normalOverride ?? Quaternion.identity;
                // Segment count scales with the swept angle at 144 per full turn (a quarter turn
                // gives 36), and is never below 4, even for tiny arcs.
                int majorSeg = UnityEngine.Mathf.Max(4, UnityEngine.Mathf.CeilToInt((a1 - a0) / (UnityEngine.Mathf.PI * 2f) * 144f));
                for (int i = 0; i < majorSeg; i++) {
                    float u0 = UnityEngine.Mathf.Lerp(a0, a1, i / (float)majorSeg), u1 = UnityEngine.Mathf.Lerp(a0, a1, (i + 1) / (float)majorSeg);
                    for (int j = 0; j < segV; j++) {
                        float v0 = j * UnityEngine.Mathf.PI * 2f / segV, v1 = (j + 1) * UnityEngine.Mathf.PI * 2f / segV;
                        var p00 = center + TorusP(major, tube, u0, v0, yOffset, rot); var p10 = center + TorusP(major, tube, u1, v0, yOffset, rot);
                        var p11 = center + TorusP(major, tube, u1, v1, yOffset, rot); var p01 = center + TorusP(major, tube, u0, v1, yOffset, rot);
                        var n00 = TorusN(u0, v0, rot); var n10 = TorusN(u1, v0, rot); var n11 = TorusN(u1, v1, rot); var n01 = TorusN(u0, v1, rot);
                        // 环向与截面方向都按实际弧长平铺
                        float lenU = (major + tube * UnityEngine.Mathf.Cos(v0)) * UnityEngine.Mathf.Abs(u1 - u0), lenV = tube * UnityEngine.Mathf.Abs(v1 - v0);
                        // Unlike Box, each corner gets its own smooth normal, so the tube shades
                        // as a continuous curved surface.
                        QuadN(mat, p00, p10, p11, p01, n00, n10, n11, n01, 0f, UnityEngine.Mathf.Max(0.05f, lenU / Tile), 0f, UnityEngine.Mathf.Max(0.05f, lenV / Tile));
                    }
                }
            }
            private static Vector3 TorusP(float major, float tube, float u, float v, float y, Quaternion rot) {
                float cu = UnityEngine.Mathf.Cos(u), su = UnityEngine.Mathf.Sin(u), cv = UnityEngine.Mathf.Cos(v), sv = UnityEngine.Mathf.Sin(v);
                float rr = major + tube * cv;
                // The rotation applies to the offset from the local origin, yOffset included,
                // before center is added by the caller, so center itself is never rotated.
                return rot * new Vector3(cu * rr, y + tube * sv, su * rr);
            }
            private static Vector3 TorusN(float u, float v, Quaternion rot) {
                // Unit direction from the tube's centre circle to the surface point, independent
                // of the two radii, then rotated like the positions.
                return rot * new Vector3(UnityEngine.Mathf.Cos(u) * UnityEngine.Mathf.Cos(v), UnityEngine.Mathf.Sin(v), UnityEngine.Mathf.Sin(u) * UnityEngine.Mathf.Cos(v));
            }
            // 环形厚片 (内半径 0 = 实心圆柱)
            public void Annulus(int mat, Vector3 center, Quaternion rot, float rIn, float rOut, float thick, int seg) {
                // Guards keep the shape valid: at least 8 segments, outer radius at least 0.05,
                // and inner radius held between 0 and 0.02 below the outer one.
                seg = UnityEngine.Mathf.Max(8, seg); rOut = UnityEngine.Mathf.Max(0.05f, rOut); rIn = UnityEngine.Mathf.Clamp(rIn, 0f, UnityEngine.Mathf.Max(0f, rOut - 0.02f));
                float hh = UnityEngine.Mathf.Max(0.01f, thick) * 0.5f;
                var n = rot * Vector3.up;
                for (int i = 0; i < seg; i++) {
                    float a0 = UnityEngine.Mathf.PI * 2f * i / seg, a1 = UnityEngine.Mathf.PI * 2f * (i + 1) / seg;
                    var d0 = new Vector3(UnityEngine.Mathf.Cos(a0), 0, UnityEngine.Mathf.Sin(a0));
                    var d1 = new Vector3(UnityEngine.Mathf.Cos(a1), 0, UnityEngine.Mathf.Sin(a1));
                    // The side normal uses the segment's middle angle, so each outer or inner wall
                    // segment is flat-shaded.
                    var an = rot * (d0 + d1).normalized;
                    var o0 = center + rot * (d0 * rOut) - n * hh; var o1 = center + rot * (d1 * rOut) - n * hh;
                    var t0 = center + rot * (d0 * rOut) + n * hh; var t1 = center + rot * (d1 * rOut) + n * hh;
                    QuadAuto(mat, o0, o1, t1, t0, an);
                    // With a real hole the segment gets an inner wall facing inward plus top and
                    // bottom ring faces; otherwise the caps are filled as triangles.
                    if (rIn > 0.02f) {
                        var i0 = center + rot * (d0 * rIn) - n * hh; var i1 = center + rot * (d1 * rIn) - n * hh;
                        var u0 = center + rot * (d0 * rIn) + n * hh; var u1 = center + rot * (d1 * rIn) + n * hh;
                        QuadAuto(mat, i0, u0, u1, i1, -an);
                        QuadAuto(mat, t0, t1, u1, u0, n);
                        QuadAuto(mat, o0, i0, i1, o1, -n);
                    } else {
                        var tc = center + n * hh; var bc = center - n * hh;
                        // Passing t1 twice makes the quad's last two corners coincide, so it
                        // collapses into one triangle fanned from the cap centre; the bottom uses
                        // o0 the same way.
                        QuadAuto(mat, tc, t0, t1, t1, n);
                        QuadAuto(mat, bc, o1, o0, o0, -n);
                    }
                }
            }
            // 竖直平板幕帘
            public void Curtain(int mat, Vector3 bottom, Quaternion rot, float width, float height, float uRep) {
                // The panel is centred on bottom along the rotated right axis, rises along the
                // rotated up axis and faces rot*back.
                var axis = rot * Vector3.right; var up = rot * Vector3.up;
                var a = bottom - axis * (width * 0.5f); var b = bottom + axis * (width * 0.5f);
                var c = b + up * height; var d = a + up * height;
                // U repeats uRep times across the width, with a floor of 0.05, while V spans the
                // full height once regardless of height.
                Quad(mat, a, b, c, d, rot * Vector3.back, Mathf.Max(0.05f, uRep), 1f);
            }
        }
    }
}
