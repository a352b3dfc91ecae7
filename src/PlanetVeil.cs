/*
 * Draws a concentric set of child objects under each planet that is ignited, at Phase 2 or higher,
 * and in the local star system: a translucent sphere shell, a rotating latitude/longitude grid and
 * a two-ring scan band, plus lightning lines and a thin glow shell once shield cover is complete.
 * SyncAll is the per-frame entry point. It advances a shared clock and creates or removes Entry
 * records from CoreLogic state. It then sets the shared material colours and updates each entry's
 * spin, scale, scan ring and bolts. All planets share one material per layer, so colour settings
 * reflect the brightest or last-updated planet; per-planet variation comes from geometry, scale
 * and line colours. Materials are created lazily by Ensure and released by Destroy, which also
 * clears the bolt-shader failure latch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ResonanceCore
{
    /// <summary>本星系行星的「时空膜」。核心点火且 Phase≥2 的行星外叠一层与行星同心的半透明球壳、旋转经纬网和扫描波；
    /// 护盾覆盖完成后再接入雷电丝线。</summary>
    internal static class PlanetVeil
    {
        /// <summary>
        /// Shared animation clock in seconds. It advances a fixed 1/60 per SyncAll call, not by
        /// real frame time, so animation speed follows the call rate.
        /// </summary>
        private static float _t;
        /// <summary>
        /// At 60 calls per second the clock reaches this wrap value after 100000 s, about 27.8
        /// hours.
        /// </summary>
        private const float TClockWrap = 100000f;

        /// <summary>
        /// One Entry per planet id that currently has a veil; only Ensure adds to it and only Kill,
        /// Destroy and Hide remove from it.
        /// </summary>
        private static readonly Dictionary<int, Entry> Entries = new Dictionary<int, Entry>(4);
        /// <summary>
        /// Keys already logged by Once, made of a planet id plus a suffix. The set is never cleared
        /// here, so each such message is written once per planet for the life of the process.
        /// </summary>
        private static readonly HashSet<string> Said = new HashSet<string>();
        /// <summary>
        /// Scratch list reused by SyncAll to collect ids for removal, because Entries cannot be
        /// modified while it is being enumerated.
        /// </summary>
        private static readonly List<int> Tmp = new List<int>(8);

        // ====== 着色器 ======
        private static Material _mat;
        /// <summary>
        /// These four materials are shared by every planet's veil. SyncAll and UpdateScan rewrite
        /// their colours each frame, so one planet's values apply to all.
        /// </summary>
        private static Material _gridMat;
        private static Material _scanMat;
        private static Material _glowMat;

        /// <summary>
        /// The shell radius is realRadius × 1.3; for example, realRadius 200 gives r = 260.
        /// </summary>
        internal const float RadiusScale = 1.3f;
        /// <summary>
        /// Segment count for each scan ring and for each latitude circle in BuildGrid; the scan
        /// mesh holds 2 × (96 + 1) = 194 vertices.
        /// </summary>
        private const int ScanSeg = 96;

        /// <summary>
        /// Only the RGB part of these colours survives per frame; SyncAll and UpdateScan overwrite
        /// the alpha.
        /// </summary>
        private static readonly Color VeilColor = new Color(0.26f, 0.72f, 1f, 0.085f);
        private static readonly Color GridColor = new Color(0.44f, 0.88f, 1f, 0.22f);
        private static readonly Color ScanColor = new Color(0.72f, 0.98f, 1f, 0f);
        /// <summary>
        /// Head and tail colours are applied to the start and end of each bolt LineRenderer, with
        /// alpha replaced every frame in UpdateBolts.
        /// </summary>
        private static readonly Color BoltHead = new Color(1f, 0.99f, 1f, 0.85f);
        private static readonly Color BoltTail = new Color(0.48f, 0.64f, 1f, 0.85f);

        // ===== 每帧同步 =====
        public static void SyncAll()
        {
            _t += 1f / 60f;
            if (_t > TClockWrap) _t -= TClockWrap; // 防止时间过大导致 sin 精度下降

            foreach (var info in CoreLogic.All)
            {
                // Planets that fail any condition lose their veil at once. Planets that pass go to
                // Ensure, which reuses or rebuilds the entry.
                if (!info.Ignited || info.Phase < C.PhaseShield || !CoreLogic.InLocalStar(info.PlanetId))
                {
                    if (Entries.ContainsKey(info.PlanetId)) Kill(info.PlanetId);
                    continue;
                }
                try
                {
                    var e = Ensure(info.PlanetId);
                    if (e != null)
                    {
                        // Phase 2 means cover is still in progress. Any later phase forces Cover
                        // to 1, which is exactly what turns the bolts on further down.
                        e.Covering = info.Phase == C.PhaseShield;
                        e.Cover = e.Covering ? Mathf.Clamp01(info.ShieldCover) : 1f;
                    }
                }
                catch (Exception ex)
                {
                    // A failed build is logged only once per planet, and the partial entry is
                    // dropped. The next SyncAll calls Ensure again while the planet still
                    // qualifies.
                    Once(info.PlanetId + "|ex", "时空膜构建失败(行星 " + info.PlanetId + "): " + ex);
                    Kill(info.PlanetId);
                }
            }

            if (Entries.Count > 0)
            {
                // This second pass removes entries whose planet CoreLogic.Get no longer returns.
                // The first loop only visits planets still in CoreLogic.All, so it cannot catch
                // those.
                Tmp.Clear();
                foreach (var kv in Entries)
                    if (CoreLogic.Get(kv.Key) == null) Tmp.Add(kv.Key);
                for (int i = 0; i < Tmp.Count; i++) Kill(Tmp[i]);
            }

            if (Entries.Count == 0) return;

            // —— 下文的全部绘制只在有场可画时执行 ——
            float cover = 0f;
            // The shared veil and grid materials follow the highest cover among all entries.
            foreach (var kv in Entries) if (kv.Value.Cover > cover) cover = kv.Value.Cover;
            // Pulse stays in [0,1] with a period of 2π / 1.15 ≈ 5.46 s on the shared clock.
            float pulse = 0.5f + 0.5f * Mathf.Sin(_t * 1.15f);

            // 雷电活动度：任一星护盾刚建成（Surge>0）则时空膜整体变亮
            float actSurge = 0f;
            foreach (var kv in Entries) if (kv.Value.Surge > actSurge) actSurge = kv.Value.Surge;
            // actK runs from 1 with no surge to 2.35 at full surge.
            float actK = 1f + 1.35f * actSurge;

            // —— 主膜 ——
            if (_mat != null && _mat.HasProperty("_Color"))
            {
                var c = VeilColor;
                // With cover 1, pulse 1 and no surge, alpha is 0.085 × 1 = 0.085. With cover 0 and
                // pulse 0 it is 0.014 × 0.62 ≈ 0.0087. A full surge multiplies either value by
                // 2.35.
                float alpha = 0.014f + 0.071f * cover;
                alpha *= 0.62f + 0.38f * pulse;
                alpha *= actK; // 活动时时空膜变亮
                c.a = Mathf.Clamp01(alpha);
                // The RGB is blended up to 85% toward near-white during a surge; the target colour
                // carries c.a, so the computed alpha is kept.
                if (actSurge > 0f) c = Color.Lerp(c, new Color(0.86f, 0.98f, 1f, c.a), actSurge * 0.85f);
                _mat.SetColor("_Color", c);
            }
            if (_gridMat != null && _gridMat.HasProperty("_Color"))
            {
                var c = GridColor;
                // Example: cover 0.5 with no surge gives 0.22 × (0.22 + 0.39) ≈ 0.134.
                c.a = Mathf.Clamp01(GridColor.a * (0.22f + 0.78f * cover) * actK);
                _gridMat.SetColor("_Color", c);
            }

            // —— 各星同步 ——
            foreach (var kv in Entries)
            {
                var e = kv.Value;
                if (e.Root == null) continue;
                // The grid turns 3.2° per clock second about the planet's local Y axis, one full
                // turn every 112.5 s.
                if (e.Spin != null) e.Spin.localRotation = Quaternion.Euler(0f, _t * 3.2f, 0f);
                // 覆盖进度推进时，外壳从 0.93 逐渐撑开到 1
                float fill = Mathf.Lerp(0.93f, 1f, Mathf.Clamp01(e.Cover));
                // Scaling the root also scales the shell, grid, scan ring, glow and bolts, since
                // all of them are children of it.
                e.Root.transform.localScale = new Vector3(fill, fill, fill);
                // ScanT advances 0.32 rad per 60 calls. The idle sweep uses sin(ScanT), so one
                // back-and-forth takes about 19.6 s.
                e.ScanT += 1f / 187.5f;
                UpdateScan(e, e.ScanT);
                // Bolts run only when the phase is past 2 and cover is at least 0.999. Because
                // SyncAll forces Cover to 1 outside phase 2, this means any phase of 3 or higher.
                UpdateBolts(e, 1f / 60f,
                    e.Covering == false && e.Cover >= 0.999f);
            }

            // The glow material is shared, so its tint alpha is the largest GlowWant of any
            // planet.
            float glow = 0f;
            foreach (var kv in Entries) if (kv.Value.GlowWant > glow) glow = kv.Value.GlowWant;
            foreach (var kv in Entries)
            {
                if (kv.Value.GlowGo == null) continue;
                var mr = kv.Value.GlowGo.GetComponent<MeshRenderer>();
                // Each planet's glow renderer is shown only while its own GlowWant is above a tiny
                // threshold; UpdateBolts zeroes GlowWant when bolts are off.
                if (mr != null) mr.enabled = kv.Value.GlowWant > 0.0004f;
            }
            if (_glowMat != null && _glowMat.HasProperty("_TintColor"))
                _glowMat.SetColor("_TintColor", new Color(0.55f, 0.72f, 1f, glow));
        }

        public static void SyncLocal() => SyncAll();           // 保留旧呼叫点
        /// <summary>
        /// Hide removes all entries and their objects but keeps the materials. It copies the keys
        /// first because Kill changes the dictionary.
        /// </summary>
        public static void Hide() { foreach (var key in new List<int>(Entries.Keys)) Kill(key); }
        public static void Destroy()
        {
            // Destroying each root also takes its shell, grid, scan, glow and bolt children with
            // it.
            foreach (var kv in Entries) if (kv.Value.Root != null) UnityEngine.Object.Destroy(kv.Value.Root);
            Entries.Clear();
            FreeMat(ref _mat); FreeMat(ref _gridMat); FreeMat(ref _scanMat); FreeMat(ref _boltMat); FreeMat(ref _glowMat);
            // Clearing the latch lets the next BoltMat call search for a bolt shader again.
            _boltFailed = false;                              // 熔断：场结束后重置
        }

        /// <summary>
        /// Nulling the field after Destroy makes the lazy getters such as Mat and GridMat build a
        /// fresh material on their next call.
        /// </summary>
        private static void FreeMat(ref Material m) { if (m != null) UnityEngine.Object.Destroy(m); m = null; }

        // ===== 生成/卸载 =====
        private static Entry Ensure(int planetId)
        {
            // An existing entry is reused only if its root is still alive and still parented to
            // the planet's current game object. If the planet object was replaced, the old veil is
            // killed and built again below.
            if (Entries.TryGetValue(planetId, out var existing))
            {
                var planet = PlanetById(planetId);
                if (existing.Root != null && planet != null && planet.gameObject != null
                    && existing.Parent == planet.gameObject.transform)
                {
                    if (!existing.Root.activeSelf) existing.Root.SetActive(true);
                    return existing;
                }
                Kill(planetId);                                 // 残旧 → 下方重建
            }

            var pd = PlanetById(planetId);
            // Each of these early returns leaves no entry behind, so SyncAll tries again on its
            // next call, while Once keeps the log to one line per planet and reason.
            if (pd == null) { Once(planetId + "|nodata", "时空膜跳过: 行星 " + planetId + " 没有星图数据"); return null; }
            if (pd.gameObject == null) { Once(planetId + "|nogo", "时空膜跳过: 行星 " + planetId + "（" + pd.displayName + "）的渲染对象未生成 —— 该星不在当前视野"); return null; }
            float r = pd.realRadius * RadiusScale;
            // This rejects radii that would give degenerate meshes; it needs realRadius above
            // about 0.77.
            if (r <= 1f) { Once(planetId + "|r", "时空膜跳过: 行星 " + planetId + " 半径异常 " + r); return null; }

            var root = new GameObject("resonance-veil-" + pd.id);
            // The veil uses the planet's layer, so any camera culling that includes the planet
            // also includes the veil.
            root.layer = pd.gameObject.layer;                 // 与星球同层
            // Parenting with worldPositionStays false and zeroing the local transform keeps every
            // layer concentric with the planet as it moves and turns.
            root.transform.SetParent(pd.gameObject.transform, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one;

            // 静态球壳
            MakeShell(root.transform, "shell", BuildSphere(r, 56, 28), Mat());

            // 经纬网随时间旋转
            var spin = new GameObject("grid-spin").transform;
            spin.gameObject.layer = root.layer;
            spin.SetParent(root.transform, false);
            spin.localPosition = Vector3.zero;
            spin.localRotation = Quaternion.identity;
            spin.localScale = Vector3.one;
            // The layers sit at slightly increasing radii: shell r, grid 1.0015r, scan 1.004r,
            // glow 1.006r. The grid uses BoltSeg (24) meridians and 12 latitude bands, which gives
            // 11 circles, with line width r × 0.0042.
            MakeShell(spin, "grid", BuildGrid(r * 1.0015f, BoltSeg, 12, r * 0.0042f), GridMat());

            // 扫描波
            var mesh = BuildScanRing(r * 1.004f);
            MakeShell(root.transform, "scan", mesh, ScanMat());

            // 充电光膜：极薄外壳，初始隐藏
            GameObject glowGo = null;
            var gm = GlowMat();
            if (gm != null)
            {
                // The glow shell starts hidden; SyncAll enables its renderer once UpdateBolts
                // raises GlowWant.
                glowGo = MakeShell(root.transform, "glow", BuildSphere(r * 1.006f, 40, 20), gm);
                var mr = glowGo.GetComponent<MeshRenderer>();
                if (mr != null) mr.enabled = false;
            }

            // Radius holds the scan radius, r × 1.004. Retarget later places bolt points at Radius
            // × 0.998, about r × 1.002.
            var entry = new Entry
            {
                Root = root, Parent = pd.gameObject.transform, Spin = spin, ScanMesh = mesh,
                ScanVerts = new Vector3[ScanSeg * 2 + 2], ScanT = 0f, Radius = r * 1.004f
            };
            // Surged starts true, so a veil built when the shield is already complete shows no
            // surge flash. UpdateBolts clears it while bolts are off, so the flash fires only on
            // an off-to-on change seen after creation.
            entry.Surged = true; entry.Surge = 0f;
            entry.GlowGo = glowGo; entry.Seed = pd.id * 7919 + 104729;
            Entries[pd.id] = entry;
            // Gives the scan ring a valid shape before the first per-frame update; 0.6 is only
            // used on the idle sweep branch.
            UpdateScan(entry, 0.6f);
            Plugin.Log.LogInfo("时空膜已生成: 星球 " + pd.id + "（" + pd.displayName + "）半径 " + r.ToString("0") + " m 层=" + root.layer
                + " 着色器=" + (Mat().shader != null ? Mat().shader.name : "无")
                + " 主膜+经纬网+扫描波（覆盖进度驱动）");
            return entry;
        }

        /// <summary>
        /// Creates a zero-offset child with a MeshRenderer that shares the given mesh and material,
        /// with shadows and probes off. It returns the object so the caller can reach its renderer.
        /// </summary>
        private static GameObject MakeShell(Transform parent, string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return go;
        }

        /// <summary>
        /// The entry is removed before its root is destroyed. Unity destroys at end of frame, so
        /// the objects may still exist briefly, but Entries no longer refers to them.
        /// </summary>
        private static void Kill(int planetId)
        {
            if (!Entries.TryGetValue(planetId, out var e)) return;
            Entries.Remove(planetId);
            // The meshes built for this veil go with it; the materials are shared by all planets.
            if (e.Root != null)
            {
                foreach (var mf in e.Root.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.Destroy(mf.sharedMesh);
                UnityEngine.Object.Destroy(e.Root);
            }
        }

        // ===== 工具 =====

        private static PlanetData PlanetById(int planetId)
        {
            var gameData = GameMain.data;
            if (gameData == null || gameData.galaxy == null) return null;
            // Ids of zero or below are rejected before the galaxy lookup.
            if (planetId <= 0) return null;
            return gameData.galaxy.PlanetById(planetId);
        }

        private static void Once(string key, string msg)
        {
            // HashSet.Add returns false for a key already present, so repeated calls with the same
            // key log nothing.
            if (Said.Add(key)) Plugin.Log.LogInfo(msg);
        }

        // ══════════════════════════════════════════════════════════
        // 扫描波：每帧写 ScanMesh 的两个纬线环。
        // 覆盖中：第一环 θa = π·cover（覆盖前沿），第二环略宽于前沿；
        // 覆盖完成后：扫描环在球面上往复摆动。
        // ══════════════════════════════════════════════════════════
        private static void UpdateScan(Entry e, float t)
        {
            // While covering, the first ring sits at polar angle π × cover, measured from +Y as
            // SphPoint does. Cover 0 is the top pole, 0.5 the equator and 1 the bottom. For
            // example, cover 0.25 puts the band from 0.785 to 0.815 rad. Otherwise the ring sweeps
            // between 0.08π and 0.92π.
            if (e.ScanMesh == null || e.ScanVerts == null) return;
            float th, td;
            if (e.Covering && e.Cover < 0.999f)
            {
                th = Mathf.PI * Mathf.Clamp01(e.Cover);
                td = 0.03f;
            }
            else
            {
                float phase = 0.5f + 0.42f * Mathf.Sin(t);
                th = Mathf.PI * phase;
                td = 0.055f;
            }
            float thB = th + td;
            float r = e.Radius;
            var vs = e.ScanVerts;
            // Each ring has ScanSeg + 1 points, with the last repeating angle 2π to close the
            // seam. The second ring starts at index ScanSeg + 1, matching the triangle indices
            // from BuildScanRing.
            for (int i = 0; i <= ScanSeg; i++)
            {
                float a = Mathf.PI * 2f * i / ScanSeg;
                vs[i] = SphPoint(r, th, a);               // 第一环
                vs[ScanSeg + 1 + i] = SphPoint(r, thB, a); // 第二环
            }
            // Bounds are not recalculated here; BuildScanRing gave this mesh a fixed huge box.
            e.ScanMesh.vertices = vs;
            if (_scanMat != null && _scanMat.HasProperty("_Color"))
            {
                // On the idle sweep, brightness is |cos t|. It peaks mid-sweep and drops to zero
                // where sin(t) turns around at the ends.
                float bright = e.Covering
                    ? 1f
                    : Mathf.Abs(Mathf.Cos(t));
                var c = ScanColor;
                // Example: covering at cover 0.5 gives (0.1 + 0.34) × (0.3 + 0.35) ≈ 0.286.
                // Because _scanMat is shared, the last entry updated in SyncAll sets the colour
                // for all.
                c.a = (0.1f + 0.34f * bright) * Mathf.Clamp01(0.3f + 0.7f * e.Cover);
                _scanMat.SetColor("_Color", c);
            }
        }

        // ====== 雷电丝线 ======
        private static Material _boltMat;
        /// <summary>
        /// Once set, BoltMat returns null at once until Destroy resets the latch.
        /// </summary>
        private static bool _boltFailed;                    // 初始化失败后熔断 → 之后不再尝试

        /// <summary>
        /// CreateBolts builds three branches per main arc, with 3 written as a literal, and accepts
        /// only BoltMain × 4 arcs. That is 10 main arcs plus 30 branches, 40 in total.
        /// </summary>
        private const int BoltMain = 10;
        private const int BoltBranch = 3;
        /// <summary>
        /// Point count per main arc; BuildGrid also uses it as the meridian count.
        /// </summary>
        private const int BoltSeg = 24;
        private const int BranchSeg = 14;
        private const int MaxFlare = 2;
        /// <summary>
        /// Example: Radius 261 gives a base width of 0.0032 × 261 ≈ 0.84 before the random factor
        /// of 0.78 to 1.28.
        /// </summary>
        private const float BoltWidthK = 0.0032f;

        /// <summary>
        /// Tries the additive particle shaders first, then the sprite shader, then the veil shader.
        /// Queue 3050 draws bolts after the veil layers (3000) and the glow shell (3040).
        /// </summary>
        private static Material BoltMat()
        {
            if (_boltMat != null) return _boltMat;
            if (_boltFailed) return null;
            Shader sh = null;
            var cands = new[] { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Sprites/Default" };
            for (int i = 0; i < cands.Length && sh == null; i++) sh = Shader.Find(cands[i]);
            if (sh == null) sh = Mat() != null ? Mat().shader : null;
            // If no shader is found, the failure is logged and latched so later frames skip the
            // lookup.
            if (sh == null) { _boltFailed = true; Plugin.Log.LogWarning("找不到可用的电弧着色器，雷电层将被跳过"); return null; }
            _boltMat = new Material(sh) { name = "resonance-veil-bolt" };
            if (_boltMat.HasProperty("_TintColor")) _boltMat.SetColor("_TintColor", Color.white);
            _boltMat.color = Color.white;
            _boltMat.renderQueue = 3050;
            return _boltMat;
        }

        private static void UpdateBolts(Entry e, float dt, bool on)
        {
            if (e.Root == null) return;
            // Turning bolts off resets the surge state, destroys all arcs, hides the glow shell and
            // zeroes GlowWant.
            if (!on) { e.Surged = false; e.Surge = 0f; e.GlowWant = 0f; DestroyBolts(e); return; }
            if (!e.Surged)
            {
                e.Surged = true; e.Surge = 1f;
                Plugin.Log.LogInfo("时空护盾建成 → 雷电丝线接入（" + BoltMain + " 主弧 · " + (BoltMain * BoltBranch)
                    + " 分叉 · 行星 " + (e.Parent != null ? e.Parent.name : "?") + "）");
            }
            // The surge falls linearly from 1 to 0 over 2.6 s of dt, about 156 calls at the fixed
            // 1/60 step.
            if (e.Surge > 0f) e.Surge = Mathf.Max(0f, e.Surge - dt / 2.6f); // ≈2.6 s 内加亮逐渐消退

            // If creation fails, Arcs stays null and creation is tried again on the next call;
            // after a shader failure, BoltMat returns null cheaply.
            if (e.Arcs == null) CreateBolts(e);
            if (e.Arcs == null) return;   // 创建失败

            float tt = _t;
            float pulse = 0.55f + 0.45f * Mathf.Sin(tt * 1.15f);
            float variability = Mathf.PerlinNoise(tt * 0.18f, 4.7f);
            // bright ranges from 0.4 × 0.68 ≈ 0.27 up to 1 × 1 × 2.7 = 2.7 at full surge.
            float bright = (0.4f + 0.6f * variability) * (0.68f + 0.32f * pulse) * (1f + 1.7f * e.Surge);

            // Active flares are counted before the loop, so the MaxFlare cap holds across all arcs
            // in this call.
            int flaring = 0;
            for (int k = 0; k < e.Arcs.Length; k++)
                if (e.Arcs[k] != null && e.Arcs[k].Flare > 0f) flaring++;

            for (int idx = 0; idx < e.Arcs.Length; idx++)
            {
                var a = e.Arcs[idx];
                if (a == null || a.Core == null) continue;

                // —— 定时重新选取目标 ——
                a.Next -= dt;
                if (a.Next <= 0f)
                {
                    // The next retarget comes 0.75 to 2.1 s later.
                    a.Next = 0.75f + UnityEngine.Random.value * 1.35f;
                    Retarget(e, a);
                }

                // —— 分支跟随主弧上的锚点 ——
                int anchor = -1;
                // Main arcs have Root −1 and skip this. Branches shift all their current and
                // target points by the anchor's movement, so their shape stays attached while the
                // parent morphs. Main arcs occupy the lower indices, so the parent's points are
                // already updated this call.
                if (a.Root >= 0 && a.Root < e.Arcs.Length)
                {
                    var pa = e.Arcs[a.Root];
                    if (pa != null)
                    {
                        anchor = AnchorIndex(pa, a.T0);
                        Vector3 cur = pa.Cur[anchor];
                        Vector3 d = cur - a.Anchor;
                        if (d.sqrMagnitude > 1e-10f)
                        {
                            for (int k = 0; k < a.Cur.Length; k++) { a.Cur[k] += d; a.Tgt[k] += d; }
                        }
                        a.Anchor = cur;
                    }
                }

                // —— 向目标插值，并叠加抖动 ——
                float lk = Mathf.Clamp01(dt * a.Morph);
                var cu = a.Cur; var g2 = a.Tgt; var dr = a.Draw;
                int n = cu.Length;
                float disp = e.Radius * 0.0052f;
                for (int k = 0; k < n; k++)
                {
                    cu[k] = Vector3.Lerp(cu[k], g2[k], lk);
                    // Dividing by n − 1 needs at least two points; the arcs here have 24 or 14.
                    float f = (float)k / (n - 1);
                    float env = Mathf.Sin(Mathf.PI * f) * disp;       // 端点不偏
                    float w1 = Mathf.Sin(tt * a.Rate * 2.3f + a.Jit[k]);
                    float w2 = Mathf.Sin(tt * a.Rate * 1.7f + a.Jit[k] * 1.7f);
                    // The jitter is added only to Draw, so Cur keeps the smooth shape that
                    // morphing and anchoring rely on. JitA and JitB are perpendicular directions.
                    dr[k] = cu[k] + (a.JitA * w1 + a.JitB * w2) * env;
                }
                // A branch's first point is set to the parent's current anchor point without
                // jitter, so the joint never separates.
                if (anchor >= 0) { dr[0] = e.Arcs[a.Root].Cur[anchor]; cu[0] = dr[0]; }   // 起点绑定到主弧
                a.Core.SetPositions(dr);
                if (a.Glow != null) a.Glow.SetPositions(dr);

                // —— 闪耀计时，同时最多 MaxFlare 根 ——
                if (a.Flare > 0f) { a.Flare = Mathf.Max(0f, a.Flare - dt); }
                else if (a.CanFlare)
                {
                    a.NextFlare -= dt;
                    if (a.NextFlare <= 0f)
                    {
                        if (flaring < MaxFlare)
                        {
                            a.Flare = a.FlareDur;
                            flaring++;
                            a.NextFlare = 10f + UnityEngine.Random.value * 24f;   // 10–34 秒后再闪
                        }
                        else a.NextFlare = 1.2f;      // 满员时 1.2 s 后再试
                    }
                }

                // —— 闪耀强度：快速上升后缓慢衰减 ——
                float fl = 0f;
                if (a.Flare > 0f)
                {
                    // The envelope rises linearly over the first 12% of the flare, then decays as
                    // (1 − x)^1.7. Example: FlareDur 2 and Flare 1.5 give q = 0.25, rise = 1,
                    // decay ≈ 0.852^1.7 ≈ 0.76.
                    float q = 1f - a.Flare / Mathf.Max(0.01f, a.FlareDur); // 0 → 1
                    float rise = Mathf.Clamp01(q / 0.12f);
                    float decay = Mathf.Pow(1f - Mathf.Clamp01((q - 0.12f) / 0.88f), 1.7f);
                    fl = rise * decay;                             // [0,1]
                }

                float flicker = Mathf.PerlinNoise(tt * a.Rate + a.Phase, a.Phase * 0.61f);
                // Example: flicker 0.5, bright 1 and no flare give 0.26 + 0.31 = 0.57. A full
                // flare multiplies by 3.6 before clamping to 1.
                float a2 = Mathf.Clamp01((0.26f + 0.62f * flicker) * bright * (1f + 2.6f * fl));
                var hd = Color.Lerp(BoltHead, Color.white, fl);
                var tl = Color.Lerp(BoltTail, new Color(0.78f, 0.9f, 1f), fl * 0.7f);
                hd.a = a2;
                // The tail is drawn at 32% of the head's alpha, on top of the width curve taper
                // from MakeLine.
                tl.a = a2 * 0.32f;
                a.Core.startColor = hd;
                a.Core.endColor = tl;
                a.Core.widthMultiplier = a.Width * (1f + 0.85f * fl);
                if (a.Glow != null)
                {
                    var gh = BoltHead; gh.a = a2 * 0.2f;
                    var gt = BoltTail; gt.a = a2 * 0.08f;
                    a.Glow.startColor = gh;
                    a.Glow.endColor = gt;
                    // The glow line is three times the base width, widened by up to 2.6× during a
                    // flare and by 0.86–1.2× with the pulse.
                    a.Glow.widthMultiplier = a.Width * 3f * (1f + 1.6f * fl) * (0.86f + 0.34f * pulse);
                }
            }

            // GlowWant ranges from about 0.016 × 0.7 ≈ 0.011 up to 0.056 × 2.5 = 0.14 at full
            // surge. SyncAll takes the maximum across planets.
            e.GlowWant = Mathf.Clamp01((0.016f + 0.04f * variability) * (0.7f + 0.3f * pulse)) * (1f + 1.5f * e.Surge);
        }

        // 锚点下标 1..N-2，避开两个端点
        private static int AnchorIndex(Arc pa, float t0)
        {
            // Example: 24 points and t0 0.5 give RoundToInt(11.5) = 12. Clamping to 1..count−2
            // keeps the neighbours at ai−1 and ai+1 that Retarget reads valid, which needs at
            // least 3 points.
            int count = pa.Cur.Length;
            return Mathf.Clamp(Mathf.RoundToInt((count - 1) * t0), 1, count - 2);
        }

        /// <summary>
        /// Main arcs are created first so their indices 0–9 match each branch's Root value. If any
        /// arc fails, every created arc object is destroyed and Arcs stays null.
        /// </summary>
        private static void CreateBolts(Entry e)
        {
            var mat = BoltMat();
            if (mat == null) return;

            var list = new List<Arc>(BoltMain * (1 + BoltBranch));
            float R = e.Radius;
            // 1) 主弧
            for (int i = 0; i < BoltMain; i++)
            {
                float w = R * BoltWidthK * (0.78f + UnityEngine.Random.value * 0.5f);
                var a = NewArc(e, mat, "arc" + i, BoltSeg, w, -1, true);
                if (a != null) list.Add(a);
            }
            // 2) 分支：每根主弧 3 根，起点位于主弧 0.24→0.80 处
            for (int si = 0; si < BoltMain; si++)
                for (int bi = 0; bi < 3; bi++)
                {
                    float w = R * BoltWidthK * 0.54f * (0.7f + UnityEngine.Random.value * 0.6f);
                    var a = NewArc(e, mat, "br" + si + "_" + bi, BranchSeg, w, si, false);
                    if (a != null) { a.T0 = 0.24f + 0.56f * UnityEngine.Random.value; a.CanFlare = false; list.Add(a); }
                }
            if (list.Count != BoltMain * 4)
            {                      // 结构不完整 → 回滚已创建的对象
                Plugin.Log.LogWarning("电弧结构不完整（" + list.Count + "/" + (BoltMain * 4) + "），本次不创建雷电层");
                for (int i = 0; i < list.Count; i++) if (list[i] != null && list[i].Adapter != null) UnityEngine.Object.Destroy(list[i].Adapter.gameObject);
                return;
            }
            // Main arcs are targeted before branches, because branch targets start from the
            // parent's Cur. Copying Tgt into Cur makes each arc start fully formed instead of
            // morphing in from the origin.
            e.Arcs = list.ToArray();
            for (int i = 0; i < e.Arcs.Length; i++)
            {
                var a = e.Arcs[i];
                if (i < BoltMain)
                {
                    Retarget(e, a);
                    Array.Copy(a.Tgt, a.Cur, a.Cur.Length);
                    a.Core.SetPositions(a.Cur);
                    if (a.Glow != null) a.Glow.SetPositions(a.Cur);
                    a.Next = 0.2f + UnityEngine.Random.value * 1.7f;
                    a.NextFlare = 6f + UnityEngine.Random.value * 14f;
                }
            }
            for (int i = BoltMain; i < e.Arcs.Length; i++)
            {
                var a = e.Arcs[i];
                Retarget(e, a);
                Array.Copy(a.Tgt, a.Cur, a.Cur.Length);
                var pa = e.Arcs[a.Root];
                // Storing the current anchor makes the branch's first anchor delta in UpdateBolts
                // zero.
                a.Anchor = pa.Cur[AnchorIndex(pa, a.T0)];
                a.Core.SetPositions(a.Cur);
                a.Next = 0.6f + UnityEngine.Random.value * 1.9f;
            }
            // 初始化绘制点，避免首帧出现跳变
            for (int i = 0; i < e.Arcs.Length; i++) Array.Copy(e.Arcs[i].Cur, e.Arcs[i].Draw, e.Arcs[i].Cur.Length);
        }

        /// <summary>
        /// Gives each arc random flicker phase, rate, morph speed and flare length. Only main arcs
        /// get a glow line. The result is null only if the core line could not be made.
        /// </summary>
        private static Arc NewArc(Entry e, Material mat, string name, int seg, float width, int root, bool withGlow)
        {
            var go = new GameObject(name);
            go.layer = e.Root.layer;
            go.transform.SetParent(e.Root.transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            var a = new Arc
            {
                Root = root, Width = width, Adapter = go.transform,
                Cur = new Vector3[seg], Tgt = new Vector3[seg], Draw = new Vector3[seg], Jit = new float[seg],
                Phase = UnityEngine.Random.value * 60f,
                Rate = 0.32f + UnityEngine.Random.value * 0.52f,
                Morph = 2.5f + UnityEngine.Random.value * 1.9f,
                FlareDur = 1.9f + UnityEngine.Random.value * 0.9f,
                NextFlare = 6f, CanFlare = true
            };
            var ja = UnityEngine.Random.onUnitSphere;
            // JitB is perpendicular to JitA. If the random cross product is near zero, the world
            // up axis is used instead.
            var jb = Vector3.Cross(ja, UnityEngine.Random.onUnitSphere);
            if (jb.sqrMagnitude < 1e-5f) jb = Vector3.Cross(ja, Vector3.up);
            a.JitA = ja.normalized;
            a.JitB = jb.normalized;
            for (int k = 0; k < seg; k++) a.Jit[k] = UnityEngine.Random.value * 100f;
            a.Core = MakeLine(go.transform, "core", mat, seg, width);
            if (withGlow) a.Glow = MakeLine(go.transform, "glow", mat, seg, width * 3f);
            if (a.Core == null) return null;
            return a;
        }

        /// <summary>
        /// Points are given in local space under the veil root, so arcs follow the planet and its
        /// scale. positionCount must equal the array length passed to SetPositions.
        /// </summary>
        private static LineRenderer MakeLine(Transform parent, string name, Material mat, int seg, float width)
        {
            var go = new GameObject(name);
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = mat;
            lr.useWorldSpace = false;
            lr.alignment = LineAlignment.View;
            lr.textureMode = LineTextureMode.Stretch;
            lr.numCapVertices = 0;
            lr.numCornerVertices = 1;
            lr.positionCount = seg;
            lr.widthMultiplier = width;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.startColor = BoltHead;
            lr.endColor = BoltTail;
            // The width curve tapers from full width at the start to 5% at the end;
            // widthMultiplier scales it.
            var curve = new AnimationCurve();
            curve.AddKey(0f, 1f);
            curve.AddKey(0.22f, 0.62f);
            curve.AddKey(0.72f, 0.26f);
            curve.AddKey(1f, 0.05f);
            lr.widthCurve = curve;
            return lr;
        }

        private static void DestroyBolts(Entry e)
        {
            if (e.Arcs != null)
            {
                for (int i = 0; i < e.Arcs.Length; i++)
                {
                    var a = e.Arcs[i];
                    if (a == null) continue;
                    // Destroying the arc's root object removes both its core and glow lines. The
                    // fallback destroys the core line's parent instead.
                    if (a.Adapter != null) UnityEngine.Object.Destroy(a.Adapter.gameObject);
                    else if (a.Core != null && a.Core.gameObject != null) UnityEngine.Object.Destroy(a.Core.transform.parent.gameObject);
                }
                e.Arcs = null;
            }
            // The glow shell built by Ensure is hidden with the bolts and kept, so SyncAll can show
            // it again once the bolts come back.
            if (e.GlowGo != null)
            {
                var mr = e.GlowGo.GetComponent<MeshRenderer>();
                if (mr != null) mr.enabled = false;
            }
            e.GlowWant = 0f;
        }

        // 重新生成电弧目标点：主弧为球面上的随机弧段，分支从主弧锚点沿球面蜿蜒伸出
        private static void Retarget(Entry e, Arc a)
        {
            float r = e.Radius * 0.998f;
            var tg = a.Tgt;
            int cnt = tg.Length;
            // Main arc path. It picks a random start direction and a perpendicular rotation axis.
            // The span is 0.18–0.45 rad with 30% probability, otherwise 0.55–1.4 rad. For example,
            // 1 rad at Radius 261 gives a path about 260 units long.
            if (a.Root < 0 || e.Arcs == null || a.Root >= e.Arcs.Length || e.Arcs[a.Root] == null)
            {
                var from = UnityEngine.Random.onUnitSphere;
                var axis = Vector3.Cross(from, UnityEngine.Random.onUnitSphere);
                if (axis.sqrMagnitude < 1e-5f) axis = Vector3.Cross(from, Vector3.up);
                axis.Normalize();
                float span = UnityEngine.Random.value < 0.3f
                    ? UnityEngine.Random.Range(0.18f, 0.45f)
                    : UnityEngine.Random.Range(0.55f, 1.4f);
                var to = Quaternion.AngleAxis(span * Mathf.Rad2Deg, axis) * from;
                // side lies along the arc's starting direction of travel and up along the rotation
                // axis; both are tangent to the sphere at from.
                var side = Vector3.Cross(from, axis).normalized;
                var up = Vector3.Cross(from, side).normalized;
                float seed = UnityEngine.Random.value * 60f;
                for (int k = 0; k < cnt; k++)
                {
                    float f = (float)k / (cnt - 1);
                    var p = Vector3.Slerp(from, to, f).normalized;
                    // The offset amplitude is 0.008 at the ends and 0.07 mid-arc in unit-sphere
                    // units. The second noise octave varies faster and adds 38% of that amplitude.
                    float amp = 0.062f * Mathf.Sin(Mathf.PI * f) + 0.008f;
                    float n1 = (Mathf.PerlinNoise(seed + f * 2.6f, 0.31f) - 0.5f) * 2f;
                    float n2 = (Mathf.PerlinNoise(seed + f * 2.6f, 7.77f) - 0.5f) * 2f;
                    float n3 = (Mathf.PerlinNoise(seed * 1.7f + f * 8.3f, 3.13f) - 0.5f) * 2f;
                    float n4 = (Mathf.PerlinNoise(seed * 1.7f + f * 8.3f, 9.41f) - 0.5f) * 2f;
                    var off = (side * n1 + up * n2) * amp + (side * n3 + up * n4) * (amp * 0.38f);
                    // The middle of the arc is lifted up to 1.2% above r.
                    float lift = 1f + 0.012f * Mathf.Sin(Mathf.PI * f);
                    tg[k] = (p + off).normalized * (r * lift);
                }
                return;
            }

            // Branch path. It starts at the parent's anchor and uses the parent's local tangent,
            // falling back to the radial direction if the tangent is degenerate. The tangent is
            // turned 22–62° to either side about the surface normal, then the branch takes a
            // random walk.
            var pa = e.Arcs[a.Root];
            int ai = AnchorIndex(pa, a.T0);
            var start = pa.Cur[ai];
            var tan = pa.Cur[ai + 1] - pa.Cur[ai - 1];
            if (tan.sqrMagnitude < 1e-8f) tan = start;
            tan.Normalize();
            var normal = start.normalized;
            var dir = Quaternion.AngleAxis(UnityEngine.Random.Range(22f, 62f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f), normal) * tan;
            float len = start.magnitude;
            // Step length is 1.6–3% of the start radius; a 14-point branch therefore walks 13
            // steps, roughly 21–39% of the radius.
            float step = len * UnityEngine.Random.Range(0.016f, 0.03f);
            var pos = start;
            tg[0] = start;
            for (int k = 1; k < cnt; k++)
            {
                float f = (float)k / (cnt - 1);
                // Each step adds random wander and a small bias along the start point's normal.
                // Every point is projected back to the start radius, lifted linearly up to 5.5% at
                // the tip.
                dir = (dir + UnityEngine.Random.insideUnitSphere * 0.3f + normal * 0.1f).normalized;
                pos += dir * step;
                float lift = 1f + 0.055f * f;
                tg[k] = pos.normalized * (len * lift);
            }
        }

        // ===== 材质 =====
        private static Material MakeMat(string name, Color c)
        {
            Shader sh = null;
            var cands = new[] { "Sprites/Default", "Unlit/Transparent", "Legacy Shaders/Transparent/Diffuse", "Unlit/Color" };
            for (int i = 0; i < cands.Length && sh == null; i++) sh = Shader.Find(cands[i]);
            if (sh == null)
            {
                Plugin.Log.LogWarning("找不到可用的透明着色器，时空膜可能不可见");
                sh = Shader.Find("Hidden/InternalErrorShader");
            }
            var m = new Material(sh) { name = name };
            m.color = c;
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
            m.renderQueue = 3000;
            return m;
        }

        /// <summary>
        /// The veil, grid and scan getters each build their material once and return the cached one
        /// until FreeMat nulls it.
        /// </summary>
        private static Material Mat()
        {
            if (_mat != null) return _mat;
            _mat = MakeMat("resonance-veil", VeilColor);
            return _mat;
        }

        private static Material GridMat()
        {
            if (_gridMat != null) return _gridMat;
            _gridMat = MakeMat("resonance-veil-grid", GridColor);
            return _gridMat;
        }

        private static Material ScanMat()
        {
            if (_scanMat != null) return _scanMat;
            _scanMat = MakeMat("resonance-veil-scan", ScanColor);
            return _scanMat;
        }

        /// <summary>
        /// GlowMat returns null when no shader is found, and Ensure then builds no glow shell. The
        /// initial alpha is replaced by SyncAll each frame.
        /// </summary>
        private static Material GlowMat()
        {
            if (_glowMat != null) return _glowMat;
            Shader sh = null;
            var cands = new[] { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Sprites/Default" };
            for (int i = 0; i < cands.Length && sh == null; i++) sh = Shader.Find(cands[i]);
            if (sh == null) sh = Mat() != null ? Mat().shader : null;
            if (sh == null) return null;
            _glowMat = new Material(sh) { name = "resonance-veil-glow" };
            var c = new Color(0.55f, 0.72f, 1f, 0.03f);
            _glowMat.color = c;
            if (_glowMat.HasProperty("_TintColor")) _glowMat.SetColor("_TintColor", c);
            _glowMat.renderQueue = 3040;
            return _glowMat;
        }

        // ===== 网格 =====
        private static Vector3 SphPoint(float r, float theta, float phi)
        {
            // theta is measured from +Y and phi around Y; theta 0 gives (0, r, 0) and theta π/2
            // lies on the XZ equator.
            float s = Mathf.Sin(theta);
            return new Vector3(s * Mathf.Cos(phi), Mathf.Cos(theta), s * Mathf.Sin(phi)) * r;
        }

        /// <summary>
        /// The seam column and pole rows are duplicated so UVs run from 0 to 1. For 56 × 28 that is
        /// 57 × 29 = 1653 vertices and 3136 triangles.
        /// </summary>
        private static Mesh BuildSphere(float radius, int lon, int lat)
        {
            int vc = (lon + 1) * (lat + 1);
            var verts = new Vector3[vc];
            var norms = new Vector3[vc];
            var uvs = new Vector2[vc];
            var cols = White(vc);
            var tris = new int[lon * lat * 6];
            int vi = 0;
            for (int y = 0; y <= lat; y++)
            {
                float th = Mathf.PI * y / lat;
                for (int x = 0; x <= lon; x++)
                {
                    float ph = Mathf.PI * 2f * x / lon;
                    var n = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph));
                    verts[vi] = n * radius;
                    norms[vi] = n;
                    uvs[vi] = new Vector2((float)x / lon, (float)y / lat);
                    vi++;
                }
            }
            int ti = 0;
            for (int y = 0; y < lat; y++)
            {
                for (int x = 0; x < lon; x++)
                {
                    int i0 = y * (lon + 1) + x;
                    int i1 = i0 + 1;
                    int i2 = i0 + (lon + 1);
                    int i3 = i2 + 1;
                    tris[ti++] = i0; tris[ti++] = i2; tris[ti++] = i1;
                    tris[ti++] = i1; tris[ti++] = i2; tris[ti++] = i3;
                }
            }
            return Finish("resonance-veil-sphere", verts, norms, uvs, cols, tris, vc, false);
        }

        /// <summary>
        /// Each meridian is 48 flat quads offset along the azimuthal tangent. Latitude circles are
        /// drawn for i = 1..latCount−1, skipping the poles, and are widened radially in the XZ
        /// plane. With 24 and 12 that makes 1152 + 1056 = 2208 quads, or 8832 vertices.
        /// </summary>
        private static Mesh BuildGrid(float radius, int lonCount, int latCount, float lineWidth)
        {
            var verts = new List<Vector3>(lonCount * 64 * 4 + latCount * 128 * 4);
            var norms = new List<Vector3>(verts.Capacity);
            var uvs = new List<Vector2>(verts.Capacity);
            var tris = new List<int>(verts.Capacity * 2);
            float hw = lineWidth * 0.5f;
            // 经线
            for (int i = 0; i < lonCount; i++)
            {
                float ph = Mathf.PI * 2f * i / lonCount;
                for (int j = 0; j < 48; j++)
                {
                    float t0 = Mathf.PI * j / 48f;
                    float t1 = Mathf.PI * (j + 1) / 48f;
                    var side = new Vector3(-Mathf.Sin(ph), 0f, Mathf.Cos(ph)) * hw;
                    var a = SphPoint(radius, t0, ph) - side;
                    var b = SphPoint(radius, t0, ph) + side;
                    var c = SphPoint(radius, t1, ph) - side;
                    var d = SphPoint(radius, t1, ph) + side;
                    AddQuad(verts, norms, uvs, tris, a, b, d, c);
                }
            }
            // 纬线
            for (int i = 1; i < latCount; i++)
            {
                float th = Mathf.PI * i / latCount;
                float rr = radius * Mathf.Sin(th);
                float y = radius * Mathf.Cos(th);
                for (int j = 0; j < ScanSeg; j++)
                {
                    float p0 = Mathf.PI * 2f * j / ScanSeg;
                    float p1 = Mathf.PI * 2f * (j + 1) / ScanSeg;
                    var d0 = new Vector3(Mathf.Cos(p0), 0f, Mathf.Sin(p0));
                    var d1 = new Vector3(Mathf.Cos(p1), 0f, Mathf.Sin(p1));
                    var a = d0 * (rr - hw) + Vector3.up * y;
                    var b = d0 * (rr + hw) + Vector3.up * y;
                    var c = d1 * (rr - hw) + Vector3.up * y;
                    var d = d1 * (rr + hw) + Vector3.up * y;
                    AddQuad(verts, norms, uvs, tris, a, b, d, c);
                }
            }
            return Finish("resonance-veil-grid", verts.ToArray(), norms.ToArray(), uvs.ToArray(), White(verts.Count), tris.ToArray(), verts.Count, false);
        }

        /// <summary>
        /// Only the triangle layout is set here, joining ring A's points i and i+1 to ring B's. The
        /// vertices stay at the origin until UpdateScan writes them.
        /// </summary>
        private static Mesh BuildScanRing(float radius)
        {
            int vc = ScanSeg * 2 + 2;
            var verts = new Vector3[vc];
            var norms = new Vector3[vc];
            var uvs = new Vector2[vc];
            var tris = new int[ScanSeg * 6];
            int ti = 0;
            for (int i = 0; i < ScanSeg; i++)
            {
                int a0 = i;
                int a1 = i + 1;
                int b0 = ScanSeg + 1 + i;
                int b1 = ScanSeg + 1 + i + 1;
                tris[ti++] = a0; tris[ti++] = b0; tris[ti++] = a1;
                tris[ti++] = a1; tris[ti++] = b0; tris[ti++] = b1;
            }
            return Finish("resonance-veil-scan", verts, norms, uvs, White(vc), tris, vc, true);
        }

        /// <summary>
        /// Each quad adds four vertices with normals pointing out from the origin and two
        /// triangles, (0,2,1) and (0,3,2). Callers pass corners in a, b, d, c order.
        /// </summary>
        private static void AddQuad(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int i0 = v.Count;
            v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            for (int k = 0; k < 4; k++) n.Add(v[i0 + k].normalized);
            uv.Add(new Vector2(0f, 0f));
            uv.Add(new Vector2(1f, 0f));
            uv.Add(new Vector2(1f, 1f));
            uv.Add(new Vector2(0f, 1f));
            t.Add(i0); t.Add(i0 + 2); t.Add(i0 + 1);
            t.Add(i0); t.Add(i0 + 3); t.Add(i0 + 2);
        }

        private static Color32[] White(int n)
        {
            var cols = new Color32[n];
            for (int i = 0; i < n; i++) cols[i] = new Color32(255, 255, 255, 255);
            return cols;
        }

        private static Mesh Finish(string name, Vector3[] verts, Vector3[] norms, Vector2[] uvs, Color32[] cols, int[] tris, int vCount, bool hugeBounds)
        {
            var m = new Mesh { name = name };
            // 32-bit indices are used above 65000 vertices; the meshes here reach at most 8832.
            if (vCount > 65000) m.indexFormat = IndexFormat.UInt32;
            m.vertices = verts;
            m.normals = norms;
            m.uv = uvs;
            m.colors32 = cols;
            m.triangles = tris;
            // The scan mesh is rewritten every frame without recalculating bounds, so it gets a
            // box large enough that it is never culled.
            if (hugeBounds) m.bounds = new Bounds(Vector3.zero, Vector3.one * 1e6f);   // 顶点每帧改写，给足包围盒
            else m.RecalculateBounds();
            return m;
        }

        // 单颗行星的时空膜状态
        private sealed class Entry
        {
            public GameObject Root;
            /// <summary>
            /// The planet transform at build time; Ensure compares it with the planet's current
            /// object to decide whether to rebuild.
            /// </summary>
            public Transform Parent;
            public Transform Spin;
            public Mesh ScanMesh;
            public Vector3[] ScanVerts;
            public float ScanT;
            /// <summary>
            /// The scan ring radius, r × 1.004; bolt placement and jitter scale from it.
            /// </summary>
            public float Radius;
            public float Cover;
            /// <summary>
            /// True only at phase 2. Together with Cover ≥ 0.999 being false, it turns the bolts
            /// on.
            /// </summary>
            public bool Covering;
            /// <summary>
            /// Null until CreateBolts succeeds, and null again after DestroyBolts. When set, it
            /// holds main arcs first and then branches.
            /// </summary>
            public Arc[] Arcs;
            public bool Surged;
            /// <summary>
            /// Counts down from 1 to 0 after a completion; SyncAll's brightening uses the largest
            /// value across entries.
            /// </summary>
            public float Surge;
            public int Seed;
            public GameObject GlowGo;
            /// <summary>
            /// Desired glow shell alpha, written by UpdateBolts and read by SyncAll.
            /// </summary>
            public float GlowWant;
        }

        // 单根电弧
        private sealed class Arc
        {
            public LineRenderer Core;        // 主线
            public LineRenderer Glow;        // 外层光晕
            public Transform Adapter;        // 电弧根节点
            /// <summary>
            /// Branch Root values index into Entry.Arcs, so main arcs must stay at the lower
            /// indices.
            /// </summary>
            public int Root = -1;            // 所属主弧下标；-1 = 主弧本身
            public float Width;              // 基础线宽
            public Vector3[] Cur;            // 当前点
            public Vector3[] Tgt;            // 目标点
            public Vector3[] Draw;           // 绘制点（叠加抖动后）
            public float[] Jit;              // 每个点的抖动相位
            public Vector3 JitA, JitB;       // 两个抖动方向
            public Vector3 Anchor;           // 上次记录的锚点位置
            public float Next;               // 重新选目标计时
            public float Morph;              // 插值速度
            public float Phase, Rate;        // 闪烁相位与速率
            public float Flare;              // 闪耀剩余时间
            public float FlareDur, NextFlare;// 闪耀时长与下次闪耀计时
            /// <summary>
            /// Set to false for every branch, so only main arcs ever flare.
            /// </summary>
            public bool CanFlare;
            public float T0;                 // 分支在主弧上的相对起点
        }
    }
}
