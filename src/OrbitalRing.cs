/*
 * Builds and animates one orbital ring instance per planet, driven by core state, and keeps it in
 * step with that state every frame. Sync is the per-frame driver. It decides for each core whether
 * a ring should exist, gets or rebuilds the instance through Ensure, and sets segment and part
 * visibility through ApplyStage. It then advances the spin angle, cars, light pulses, drones, weld
 * flash and station parts, and carries a standing player along. The Entries cache and the static
 * materials are shared by all rings. The point queries turn ring-local points into planet-local
 * positions with the same Root-times-spin rotation, so they match the current frame's Angle.
 */
using UnityEngine;

namespace ResonanceCore
{
    /// <summary>
    /// 点火行星的轨道环：施工阶段由无人机沿环逐段装配（弥合处焊光闪白）；
    /// 建成后带甲板、广场、物流枢纽、数据塔、巡游车、光脉冲、能量喷口与护盾特效，全部为程序化几何。
    /// </summary>
    internal static partial class OrbitalRing
    {
        // —— 环体材质集（mat0=舰体/mat1=光层/mat2=结构件/mat3=太阳能板/mat4=粒子特效/mat5=甲板喷漆，顺序即材质球）——
        private const int MAT_HULL = 0, MAT_GLOW = 1, MAT_TRUSS = 2, MAT_SOLAR = 3, MAT_FX = 4, MAT_DECK = 5;
        /// <summary>
        /// Shared by every ring instance: PulseGlow and PulseFx recolour _glow and _fx, so all
        /// rings breathe in unison; Destroy drops the first six references.
        /// </summary>
        private static Material _hull, _glow, _truss, _solar, _fx, _plume, _deck;
        private static Material _hubHull, _hubFrame;
        private static Texture2D _panelTex, _solarTex, _plumeTex, _plumeBlob;
        private static Texture2D _panelNrm;   // 太阳能板法线（凹陷面板→硅片间隙）
        private static Texture2D _hubTex, _panelEms;
        private static Texture2D _hubNrm, _hubEms;
        private static float[] _hubH;    // 穹顶「收缩带」最小半径包络（采样 bump 贴图，供碰撞体贴合）
        private static float[] _panelH;  // 太阳能板「所有节长度脊线」包络（碰撞末端取 min 防飞出板边）

        // —— 自转（一次性令其自转，每帧仅 1 个 localRotation 赋值；车/云都挂在其下，零额外开销）——
        // 轨道环当作圆形平面，根节点按 TiltX / TiltZ 倾斜，spin 子节点绕自身法线自转
        private const float TiltX = 21f, TiltZ = 6f;
        /// <summary>
        /// At 2.2°/s one full turn takes about 164 s (360 / 2.2); the same per-frame delta is
        /// handed to CarryPlayer so a carried player turns exactly as far.
        /// </summary>
        private const float SpinDegPerSec = 2.2f;   // 轨道环自转速度（°/秒）
        /// <summary>
        /// At 9°/s a car lap takes 40 s; MoveCar multiplies this by a direction of +1 or -1.
        /// </summary>
        private const float CarDegPerSec = 9f;      // 车巡游角速度（°/秒）
        // 施工分段：24 环形段；蓝建机器人沿轨顺序装配 → 收工
        private const int ChunkCount = 24;
        private const int BandSeg = 192;            // 环带栅格角分辨率
        private static Texture2D _screenTex;           // 3 列 × 每列竖向刷写，整体像向上火箭射出（UV v 偏移）
        // 施工无人机：组装轨道环与覆盖护盾两个阶段在轨作业
        private const int DroneCount = 4;

        // —— 能量喷口：环带上等角分布，喷嘴与喷口特效同角 ——
        private const int VentCount = 8;

        // —— 球核六角面板：每张贴图横向 7 格、纵向 8 行 ——
        private const int HubHexNX = 7, HubHexNY = 8;

        // —— 加色特效材质：焊接光、焊接射流、轨迹引导光 ——
        private static Material _weldMat, _beamMat, _guideMat;

        /// <summary>供 StarFxHost 锚定：<b>环心</b>（roots 上下亮区/奶白喷发的锚 —— 底下是环、顶上是中环拱门）。</summary>
        public static bool GetDeckPoint(int planetId, out Vector3 localPos)
        {
            // Returns false with a zero position when there is no entry, no deck object, or a deck
            // radius of 1 or less.
            localPos = Vector3.zero;
            Entry e;
            if (!Entries.TryGetValue(planetId, out e) || e == null || e.Deck == null) return false;
            if (e.DeckR <= 1f) return false;
            // 取环带外缘外侧一点：径向 e.DeckR、轴向 0，不挨隐藏带体
            Vector3 p = new Vector3(e.DeckR, 0f, 0f);
            // Spin about local Y first, then Root's local rotation, so the point follows the ring
            // at its current Angle.
            p = e.Root.transform.localRotation * (Quaternion.Euler(0f, e.Angle, 0f) * p);   // 随自转角
            // Pushed 1.2 units outward along its own direction; with DeckR = 100 the result lies
            // at radius 101.2.
            localPos = p + p.normalized * 1.2f;   // 沿径向向外抬一点，露出环面
            return true;
        }

        public static float GetDeckRadius(int planetId)
        {
            Entry e;
            // Unknown planets and null entries yield 0, which is below the DeckR > 1 threshold
            // used elsewhere.
            return Entries.TryGetValue(planetId, out e) && e != null ? e.DeckR : 0f;
        }

        /// <summary>本地坐标 → 世界可见：沿出星矩的外射线外推，使甜甜圈的内极点(孔) 朝下不被星体遮挡。</summary>
        public static bool GetPlazaPoint(int planetId, out Vector3 localPos)
        {
            localPos = Vector3.zero;
            Entry e;
            if (!Entries.TryGetValue(planetId, out e) || e == null || e.Plaza == null) return false;
            if (e.PlazaTopR <= 1f) return false;
            // 取蜂巢穹顶的引擎中心：局部轴 (-0.38,-0.38,0)×PlazaSize，经穹顶倾转后落到外侧喷口边缘
            float h = e.PlazaSize * -0.38f;
            Vector3 p = e.PlazaCenter + e.PlazaRot * new Vector3(h, h, 0f);
            // 随根自转（Spin 绕 Y）
            Vector3 w = e.Root.transform.localRotation * (Quaternion.Euler(0f, e.Angle, 0f) * p);
            localPos = w + w.normalized * 1.2f;   // 沿径向向外抬高
            return true;
        }

        /// <summary>指挥站的站坞点：沿径向外射线外推（轨道环那套防止星体遮在下面）。
        /// 同时返回站身「站立朝向」—— 拔地朝外：+Y 指向出星方向。</summary>
        public static bool GetStationSite(int planetId, out Vector3 localPos, out Quaternion localRot)
        {
            localPos = Vector3.zero; localRot = Quaternion.identity;
            Entry e;
            if (!Entries.TryGetValue(planetId, out e) || e == null || e.Plaza == null) return false;
            if (e.PlazaTopR <= 1f) return false;
            // 穹顶本身球心在 (0,0) —— 站身原本站在球心死点，套过倾转就成了歪树
            // 改放穹顶「脊线上靠甜甜圈内侧」的一点：倾转后该点 = 站坞点，恰好抬出环体背面
            float h = e.PlazaSize * -0.1f;
            // The dome's forward axis; both the outward push below and the station's up direction
            // use it.
            Vector3 ax = e.PlazaRot * Vector3.forward;        // 脊线轴（穹顶朝向）
            Vector3 p = e.PlazaCenter + e.PlazaRot * new Vector3(h, 0f, 0f); // 靠环内的一点
            // Moves the point along the dome axis by how far it falls short of PlazaTopR, plus
            // 0.08; e.g. PlazaTopR 50 and |p| 48 shift it by 2.08.
            p += ax * (e.PlazaTopR - p.magnitude + 0.08f); // 沿轴拉到穹壳面外露头
            Quaternion rot = e.Root.transform.localRotation;
            Quaternion spin = Quaternion.Euler(0f, e.Angle, 0f);
            localPos = rot * (spin * p);
            // 朝向 = 穹顶倾转 + Unity Capsule 轴从 Y 转 Z（90° X）
            localRot = rot * spin * e.PlazaRot * Quaternion.Euler(90f, 0f, 0f);
            return true;
        }

        // ================================================================
        // 刷新：按 CoreLogic 计算状态，确保/杀死场景中的环+电梯实例
        // ================================================================
        public static void Sync()
        {
            // A missing config entry counts as shown.
            bool show = Plugin.ShowRing == null || Plugin.ShowRing.Value;
            var all = new System.Collections.Generic.List<CoreInfo>(CoreLogic.All);
            for (int i = 0; i < all.Count; i++)
            {
                CoreInfo info = all[i];
                // && binds tighter than ||, so an instance is kept only when shown and either
                // ignited at phase 1 or later, or in standby; every other case is killed.
                if (!(show && (info.Ignited && info.Phase >= C.PhaseRing || info.Standby))) { Kill(info.PlanetId); continue; }
                // A core outside the local star system is killed only if it is already cached.
                if (!CoreLogic.InLocalStar(info.PlanetId)) { if (Entries.ContainsKey(info.PlanetId)) Kill(info.PlanetId); continue; }
                try
                {
                    Entry e = Ensure(info.PlanetId);
                    if (e != null) ApplyStage(e, info);
                }
                catch (System.Exception ex)
                {
                    // 关键：异常时必须杀掉半初始化的实例，否则下一次 Ensure 会把「Root 未销毁」误判为可复用。
                    Once(info.PlanetId + "|ex", "轨道环构建失败(行星 " + info.PlanetId + "): " + ex);
                    Kill(info.PlanetId);
                }
            }
            // 清理：行星已无核心记录的缓存实例
            if (Entries.Count > 0)
            {
                // Keys are gathered into Tmp first and killed in a second loop, so Kill runs
                // outside the enumeration of Entries.
                Tmp.Clear();
                foreach (var kv in Entries) if (CoreLogic.Get(kv.Key) == null) Tmp.Add(kv.Key);
                for (int i = 0; i < Tmp.Count; i++) Kill(Tmp[i]);
            }
            // dAng is computed once so the ring spin and the carried player use the same step this
            // frame.
            float dt = Time.deltaTime, dAng = dt * SpinDegPerSec;
            foreach (var kv in Entries)
            {
                Entry e = kv.Value;
                Transform spin = e.Spin;
                if (spin != null)
                {
                    // Repeat wraps the angle into [0, 360) so it never grows without bound.
                    e.Angle = Mathf.Repeat(e.Angle + dAng, 360f);
                    spin.localRotation = Quaternion.Euler(0f, e.Angle, 0f);
                }
                // 巡游车：两车沿外轨反向巡游（护罩层可见时才动）
                if (e.Fx == null || e.Fx.activeSelf)
                {
                    MoveCar(e, e.CarA, ref e.CarAngleA, +1, dt);
                    MoveCar(e, e.CarB, ref e.CarAngleB, -1, dt);
                    // 摄像头横向光点（滤波发光）走同一条外轨
                    MovePulses(e, dt);
                    AnimateVents(e, dt);
                    AnimateRipples(e, dt);   // 环心电梯基座：赤道水面扩散气场
                }
                // Gets the core record again by key, since the earlier loop ran over the core list
                // rather than Entries.
                AnimateDrones(e, CoreLogic.Get(kv.Key), dt);
                // 电熔焊花
                AnimateWeld(e, dt);
                // 环心材质球：三轴自转
                if (e.CoreSpin != null)
                {
                    // Angles come from absolute time rather than an accumulated value, so the pose
                    // depends only on Time.time.
                    e.CoreSpin.localRotation = Quaternion.Euler(Time.time * 34f, Time.time * 21f, Time.time * 12f);
                }
                AnimateStation(e);
                // 站在环面上的人跟着一起转（只影响站在环上的人，不碰纯赛道）
                CarryPlayer(kv.Key, e, dAng);
            }
            // 发光呼吸：本构件 Glow + 光层脉冲
            PulseGlow(); PulseFx();
        }

        /// <summary>站在环面/广场上的人跟着一起转</summary>
        private static void CarryPlayer(int planetId, Entry e, float deltaDeg)
        {
            // A near-zero step, a null entry or a missing root means there is nothing to carry.
            if (Mathf.Abs(deltaDeg) < 1e-4f || e == null || e.Root == null) return;
            Player pl = GameMain.mainPlayer; PlanetData lp = GameMain.localPlanet;
            // Only the main player on this very planet is moved.
            if (pl == null || lp == null || lp.id != planetId) return;
            Quaternion eR = e.Root.transform.localRotation;
            // Undo Root's rotation and then the spin to get the player's position in the ring's
            // unspun frame, where deck and plaza have fixed geometry.
            Vector3 loc = Quaternion.Inverse(eR) * pl.position;
            Vector3 locS = Quaternion.Inverse(Quaternion.Euler(0f, e.Angle, 0f)) * loc;
            bool onTop = false;
            // Plaza test: within 4 units of the dome radius, then inside a square in the dome's
            // own frame.
            if (e.Plaza != null && e.Plaza.activeInHierarchy && e.PlazaTopR > 1f &&
                Mathf.Abs(locS.magnitude - e.PlazaTopR) <= 4f)
            {
                Vector3 pv = Quaternion.Inverse(e.PlazaRot) * (locS - e.PlazaCenter);
                // 广场范围：以穹顶中心为准，x/y 各取半边长 + 2 的余量
                float halfSide = e.PlazaSize * 0.5f + 2f;
                if (Mathf.Abs(pv.x) <= halfSide && Mathf.Abs(pv.y) <= halfSide) onTop = true;
            }
            // Deck test: within 3 units of DeckR radially and within 0.9 × BandW above or below
            // the ring plane.
            if (!onTop && e.Deck != null && e.Deck.activeInHierarchy && e.DeckR > 1f &&
                Mathf.Abs(locS.magnitude - e.DeckR) <= 3f && Mathf.Abs(locS.y) <= e.BandW * 0.9f)
                onTop = true;
            if (!onTop) return;
            // The step is applied to the root-local position, which equals turning by deltaDeg
            // about the ring axis.
            Quaternion step = Quaternion.Euler(0f, deltaDeg, 0f);
            Vector3 p2 = eR * (step * loc);
            // The same step expressed in planet space, used to turn the velocities so the player
            // keeps moving relative to the ring.
            Quaternion rot = eR * step * Quaternion.Inverse(eR);
            pl.position = p2;
            // uPosition is rebuilt from the planet's universe position plus the rotated local
            // position, so both coordinates stay consistent.
            pl.uPosition = lp.uPosition + (VectorLF3)(lp.runtimeRotation * p2);
            try
            {
                if (pl.controller != null) { pl.controller.velocity = rot * pl.controller.velocity; if (pl.controller.rigid != null) pl.controller.rigid.velocity = rot * pl.controller.rigid.velocity; }
            }
            catch { }
        }

        private static void AnimateStation(Entry e)
        {
            float t = Time.time;
            // 环心全息环：各自倾角下匀速自转
            if (e.CoreHolos != null)
                for (int i = 0; i < e.CoreHolos.Length; i++)
                {
                    Transform h = e.CoreHolos[i];
                    if (h == null) continue;
                    // Fixed rate and tilt per ring index; any index of 2 or above uses the third
                    // set.
                    float rate = i == 0 ? 26f : (i == 1 ? -38f : 19f);   // 第二个反向
                    float tiltX = i == 0 ? 18f : (i == 1 ? -12f : 42f);  // 轴向倾角
                    float tiltZ = i == 0 ? 6f : (i == 1 ? 24f : -16f);
                    // Yaw is Time.time × rate, with a constant tilt on X and Z.
                    h.localRotation = Quaternion.Euler(tiltX, t * rate, tiltZ);
                }
            // The stored base rotation is kept, and a 12° tilt plus a time-driven yaw of 11°/s is
            // layered on it.
            if (e.CoreRadar != null) e.CoreRadar.localRotation = e.CoreRadarBase * Quaternion.Euler(12f, t * 11f, 0f);
            // Scrolls the screen texture slowly sideways and faster vertically, at -0.35 UV per
            // second.
            if (e.CoreScreen != null && e.CoreScreen.HasProperty("_MainTex")) e.CoreScreen.SetTextureOffset("_MainTex", new Vector2(t * 0.03f, -t * 0.35f));
            // 中环：绕自身轴缓转并轻微呼吸缩放
            if (e.ConvRings != null)
            {
                // Scale swings between 0.88 and 1.0 on X and Z only, so the ring breathes without
                // thickening.
                float pulse = 0.94f + 0.06f * Mathf.Sin(t * 2.4f);
                e.ConvRings.localRotation = e.ConvRingsBase * Quaternion.Euler(0f, t * 42f, 0f);
                e.ConvRings.localScale = new Vector3(pulse, 1f, pulse);
            }
        }

        private static void PulseGlow()
        {
            if (_glow == null) return;
            // 发光呼吸 0.86/0.14
            float pulse = 0.86f + 0.14f * Mathf.Sin(Time.time * 1.7f);
            Color c = new Color(0.35f * pulse, 0.82f * pulse, 1.00f * pulse, 1f);
            // Both colour properties are set, so whichever one the shader exposes takes the pulse.
            if (_glow.HasProperty("_Color")) _glow.SetColor("_Color", c);   // ParticleSystemRenderer / Unlit
            if (_glow.HasProperty("_TintColor")) _glow.SetColor("_TintColor", c);
        }

        private static void MovePulses(Entry e, float dt)
        {
            if (e.Pulses == null || e.Pulses.Length == 0) return;
            // A single shared phase advancing 22°/s drives every pulse.
            e.PulseT = Mathf.Repeat(e.PulseT + dt * 22f, 360f);
            for (int i = 0; i < e.Pulses.Length; i++)
            {
                var p = e.Pulses[i];
                if (p == null) continue;
                // Pulses are spaced evenly around the circle; six pulses sit 60° apart.
                float a = (e.PulseT + i * 360f / e.Pulses.Length) * Mathf.Deg2Rad;
                float cx = Mathf.Cos(a), sz = Mathf.Sin(a);
                // They ride at RingR + 0.78 × Thick, just outside the ring body.
                p.localPosition = new Vector3(cx, 0f, sz) * (e.RingR + e.Thick * 0.78f);
                // 横向光点：沿环切向，滤波发光
                p.localRotation = Quaternion.LookRotation(new Vector3(-sz, 0f, cx), Vector3.up);
            }
        }

        /// <summary>光层透明度呼吸。</summary>
        private static void PulseFx()
        {
            if (_fx == null || !_fx.HasProperty("_Color")) return;
            // Alpha breathes between 0.075 and 0.16.
            float s = 0.50f + 0.50f * Mathf.Sin(Time.time * 2.3f);
            Color c = new Color(0.42f, 0.86f, 1.00f, 0.075f + 0.085f * s);
            _fx.SetColor("_Color", c);
            if (_fx.HasProperty("_TintColor")) _fx.SetColor("_TintColor", c);
        }

        private static void MoveCar(Entry e, Transform car, ref float ang, int dir, float dt)
        {
            if (car == null) return;
            // The angle is stored back through ref; dir = -1 makes car B run the opposite way at
            // the same speed.
            ang = Mathf.Repeat(ang + CarDegPerSec * dir * dt, 360f);
            float a = ang * Mathf.Deg2Rad;
            Vector3 radial = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            // 外轨巡游（定向环：切向走向呼应光带），不进带面，不进广场盖区
            car.localPosition = radial * (e.RingR + 0.01f) + Vector3.up * (e.BandW * 1.02f);
            // The tangent is flipped for dir = -1 so each car faces the way it travels.
            Vector3 tangent = new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a)) * Mathf.Sign(dir);
            car.localRotation = Quaternion.LookRotation(tangent, Vector3.up);
        }

        // ================================================================
        // 生命周期
        // ================================================================
        public static void Hide() { foreach (var kv in Entries) Kill(kv.Key); }

        public static void Destroy()
        {
            // Destroys every root, then clears the cache.
            foreach (var kv in Entries) { if (kv.Value.Root != null) Object.Destroy(kv.Value.Root); }
            Entries.Clear();
            _hull = null; _glow = null; _truss = null; _solar = null; _fx = null; _plume = null;
        }

        /// <summary>
        /// 单行诊断：环实例为何没被构建。视觉排障从不靠猜（铁律：日志只上报触发点的现场）——
        /// ShowOrbitalRing 档 · 星图行星数据有/无 · 渲染对象 gameObject 有/无 · 本地星球 localPlanet。
        /// 这四个数正是「面板有行没有环」那类问题的全部排查面（纯日志，绝不影响任何效果）。
        /// </summary>
        public static void DumpContext(int planetId)
        {
            // Same visibility rule as Sync, so the logged value matches its decision.
            bool show = Plugin.ShowRing == null || Plugin.ShowRing.Value;
            PlanetData pd = PlanetById(planetId);
            PlanetData lp = GameMain.localPlanet;
            Plugin.Log.LogInfo("[视觉] 点火现场: 行星=" + planetId
                + " ShowOrbitalRing=" + show
                + " 星图数据=" + (pd != null ? "有" : "无")
                + " 渲染对象=" + (pd != null && pd.gameObject != null ? "有" : "无")
                + " localPlanet=" + (lp != null ? lp.id.ToString() : "无(太空/星图)"));
        }

        private static Entry Ensure(int planetId)
        {
            Entry existing;
            if (Entries.TryGetValue(planetId, out existing))
            {
                // 与行星 gameObject / 父层级脱钩或已销毁则重建
                PlanetData pd = PlanetById(planetId);
                // Reuse needs a live root whose parent is still the current planet object's
                // transform; anything else is killed and rebuilt.
                if (existing.Root != null && pd != null && pd.gameObject != null
                    && existing.Parent == pd.gameObject.transform)
                {
                    if (!existing.Root.activeSelf) existing.Root.SetActive(true);
                    return existing;
                }
                Kill(planetId);
            }
            PlanetData planet = PlanetById(planetId);
            // Returns null without caching, so the next Sync tries again.
            if (planet == null)
            {
                Once(planetId + "|nodata", "轨道环跳过: 行星 " + planetId + " 没有星图数据");
                return null;
            }
            if (planet.gameObject == null)
            {
                Once(planetId + "|nogo", "轨道环跳过: 行星 " + planetId
                    + "（" + planet.displayName + "）的渲染对象未生成 —— 该星不在当前视野，切到它所在的星系即可");
                return null;
            }
            Entry e = Build(planet);
            // Only a successful build is cached.
            if (e != null) Entries[planetId] = e;
            return e;
        }

        // ================================================================
        // 施工阶段（Ignited && Phase==1 时逐段装配）
        // ================================================================
        private static void ApplyStage(Entry e, CoreInfo info)
        {
            if (e == null || info == null) return;
            bool standby = !info.Ignited;
            // Progress 0.5 gives floor(12.0001) = 12 chunks; the +0.0001 lets values a hair below
            // a whole step, like 0.99999 × 24, still count. Outside phase 1, or in standby, all 24
            // are shown.
            int want = !standby && info.Phase == C.PhaseRing
                ? Mathf.Clamp(Mathf.FloorToInt(info.PhaseProgress * ChunkCount + 0.0001f), 0, ChunkCount)
                : ChunkCount;
            // Chunk objects are only touched when the target count differs from the count last
            // shown.
            if (e.Chunks != null && want != e.Shown)
            {
                for (int i = 0; i < e.Chunks.Length; i++)
                {
                    var c = e.Chunks[i];
                    if (c == null) continue;
                    bool on = i < want;
                    if (c.activeSelf != on) c.SetActive(on);
                }
                // A flash fires only when the ring grows while ignited; want - 1 is the index of
                // the newest chunk, and the log key includes the count.
                if (want > e.Shown && !standby)
                {
                    if (want <= ChunkCount) FireWeld(e, want - 1);   // 弥合当前新增段
                    Once(info.PlanetId + "|seg" + want, "[阶段] 行星 " + info.PlanetId + " 轨道环已装 " + want + "/" + ChunkCount + " 段");
                }
                e.Shown = want;
            }
            bool showNodes = standby || info.Phase >= C.PhaseShield;   // 待机预览或施工完成后可见
            // The shield layer shows once phase is past 2, or in phase 2 once ShieldCover reaches
            // 0.3.
            bool showFx = !standby && info.Phase >= C.PhaseShield && (info.Phase > C.PhaseShield || info.ShieldCover >= 0.3f); // 护罩：收工或护罩覆盖达 30% 即浮现
            if (e.Nodes != null && e.Nodes.activeSelf != showNodes) e.Nodes.SetActive(showNodes);
            if (e.Fx != null && e.Fx.activeSelf != showFx) e.Fx.SetActive(showFx);
            // 甲板/广场/塔/站核与节点同步显隐
            if (e.Deck != null && e.Deck.activeSelf != showNodes) e.Deck.SetActive(showNodes);
            if (e.Plaza != null && e.Plaza.activeSelf != showNodes) e.Plaza.SetActive(showNodes);
            if (e.HubTower != null && e.HubTower.activeSelf != showNodes) e.HubTower.SetActive(showNodes);
            if (e.StationCore != null && e.StationCore.activeSelf != showNodes) e.StationCore.SetActive(showNodes);
            if (e.CoreTower != null && e.CoreTower.activeSelf != showNodes) e.CoreTower.SetActive(showNodes);
            // Drones exist only during phases 1 and 2 of an ignited core.
            bool showDrone = !standby && (info.Phase == C.PhaseRing || info.Phase == C.PhaseShield);
            if (e.DronesRoot != null && e.DronesRoot.gameObject.activeSelf != showDrone)
                e.DronesRoot.gameObject.SetActive(showDrone);
            // 星体箭头：只在施工阶段显示
            if (e.Guide != null)
            {
                bool ok = !standby && info.Phase == C.PhaseRing;
                if (e.Guide.activeSelf != ok) e.Guide.SetActive(ok);
            }
        }

        private static void AnimateDrones(Entry e, CoreInfo info, float dt)
        {
            if (e == null || info == null) return;
            if (e.DronesRoot == null || !e.DronesRoot.gameObject.activeSelf) return;
            if (e.Drones == null || e.Drones.Length == 0) return;
            float t = Time.time;
            float ring = e.RingR, bw = e.BandW;
            var D = e.Drones;
            if (info.Phase == C.PhaseRing)
            {
                // 机器人执行浇筑+焊接+充能 · 本地绕环施工
                float realAng = Mathf.Clamp01(info.PhaseProgress) * 360f;
                // Allocated lazily; the zeros it starts with are caught by the snap check below.
                if (e.DroneAng == null) e.DroneAng = new float[D.Length];
                for (int i = 0; i < D.Length; i++)
                {
                    var p = D[i]; if (p == null) continue;
                    float ph = i * 1.63f;
                    // Offsets of 6.5° per drone; at progress 0.5 four drones aim at 169°, 175.5°,
                    // 182° and 188.5°.
                    float target = realAng - 11f + i * 6.5f;
                    // Frame-rate independent easing; at dt = 1/60 about 5% of the gap closes per
                    // frame.
                    float follow = 1f - Mathf.Exp(-dt * 3.1f);
                    e.DroneAng[i] = Mathf.LerpAngle(e.DroneAng[i], target, follow);   // 渐进执行：不再瞬移
                    // More than 84° behind, such as on the first frame or after a jump in
                    // progress, snaps straight to the target.
                    if (Mathf.Abs(Mathf.DeltaAngle(e.DroneAng[i], target)) > 84f) e.DroneAng[i] = target;
                    float a = (e.DroneAng[i] + Mathf.Sin(t * 1.7f + ph) * 1.6f) * Mathf.Deg2Rad;
                    float h = bw * (0.72f + 0.22f * Mathf.Sin(t * 2.35f + ph * 1.3f));   // 作业呼吸起伏
                    float r = ring + bw * (0.32f + 0.10f * Mathf.Cos(t * 1.25f + ph));   // 临址内收
                    var radial = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    p.localPosition = radial * r + Vector3.up * h;
                    var tang = new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a));
                    p.localRotation = Quaternion.LookRotation(tang, Vector3.up)
                        * Quaternion.Euler(8f, Mathf.Sin(t * 1.85f + ph) * 11f, 0f);
                    // 焊接电弧：长度随作业高度伸缩，粗细闪烁
                    var beam = e.Beams != null && i < e.Beams.Length ? e.Beams[i] : null;
                    if (beam != null)
                    {
                        // The arc spans from the drone down to the ring surface and never gets
                        // shorter than 0.4.
                        float len = Mathf.Max(0.4f, h - e.DroneSize * 0.36f + e.Thick * 0.32f);
                        float flk = 0.75f + 0.35f * Mathf.Abs(Mathf.Sin(t * 8.5f + ph));
                        beam.localScale = new Vector3(flk, len, flk);
                    }
                }
            }
            else if (info.Phase == C.PhaseShield)
            {
                // 维护者机器人执行安装+封闭 · 围球轨道升起
                float cover = Mathf.Clamp01(info.ShieldCover);
                // Lift falls from π/2 at zero cover, the top pole, to about -61° at full cover, so
                // the drones sweep down around the sphere.
                float lift = Mathf.PI * (0.5f - 0.84f * cover);
                float rr = ring * 0.888f;
                for (int i = 0; i < D.Length; i++)
                {
                    var p = D[i]; if (p == null) continue;
                    float ph = i * 1.63f;
                    // The drones orbit at 26°/s, spaced evenly.
                    float ang = (t * 26f + i * 360f / D.Length) * Mathf.Deg2Rad;
                    float rad = rr * Mathf.Cos(lift) * (1f + 0.025f * Mathf.Sin(t * 2.1f + ph));
                    // A point on a sphere of radius 0.888 × RingR: height rr·sin(lift), horizontal
                    // radius rr·cos(lift) with a slight wobble.
                    p.localPosition = new Vector3(Mathf.Cos(ang) * rad, rr * Mathf.Sin(lift), Mathf.Sin(ang) * rad);
                    var tang = new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang));   // 切向作业姿态
                    p.localRotation = Quaternion.LookRotation(tang, Vector3.up);
                    var beam = e.Beams != null && i < e.Beams.Length ? e.Beams[i] : null;
                    // Arcs are squashed to 0.01 length, since no welding happens in this phase.
                    if (beam != null) beam.localScale = new Vector3(1f, 0.01f, 1f);
                }
            }
        }

        private static void FireWeld(Entry e, int seg)
        {
            if (!WeldFlashEnabled) return;
            if (e == null || e.WeldFlash == null) return;
            // Centre of the segment: segment 0 sits at 7.5°, segment 23 at 352.5°.
            float a = 2f * Mathf.PI * (seg + 0.5f) / ChunkCount;
            var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            e.WeldFlash.transform.localPosition = dir * e.RingR + Vector3.up * (e.Thick * 1.15f);
            e.WeldFlash.SetActive(true);
            // Resetting WeldT to 0 restarts the fade in AnimateWeld.
            e.WeldT = 0f;
            SetWeldAlpha(0.85f);
        }

        private static void AnimateWeld(Entry e, float dt)
        {
            if (e == null || e.WeldFlash == null) return;
            // WeldT at 1 or above means the flash has finished and is left alone.
            if (e.WeldT >= 1f) return;
            // At 4.4 per second the flash lasts about 0.23 s.
            e.WeldT += dt * 4.4f;
            float k = Mathf.Clamp01(e.WeldT);
            // Grows from 0.55 to 1.33 × WeldSize, flattened to 0.35 in height, while turning 90°.
            float sz = e.WeldSize * (0.55f + 0.78f * k);
            e.WeldFlash.transform.localScale = new Vector3(sz, sz * 0.35f, sz);
            e.WeldFlash.transform.localRotation = Quaternion.Euler(0f, k * 90f, 0f);
            // Quadratic fade from 0.85 alpha down to 0.
            SetWeldAlpha((1f - k) * (1f - k) * 0.85f);
            if (k >= 1f) e.WeldFlash.SetActive(false);
        }

        // ================================================================
        // 程序化构件建造（静态烘焙网格 + 共享材质）
        // ================================================================
        private static GameObject MakePart(Transform parent, string name, Mesh mesh)
        {
            // A null material list makes the other overload build the six default slots.
            return MakePart(parent, name, mesh, null);
        }

        private static GameObject MakePart(Transform parent, string name, Mesh mesh, Material[] mats)
        {
            GameObject go = new GameObject(name);
            // Inherits the parent's layer, so the part renders with the rest of the ring.
            go.layer = parent.gameObject.layer;
            // worldPositionStays = false keeps the identity local pose set just below.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            // 全部构件默认 6 材质：0 舰体 / 1 光层 / 2 结构件 / 3 太阳能板 / 4 粒子特效 / 5 甲板喷漆
            Material[] sm = mats ?? new[] { HullMat(), GlowMat(), TrussMat(), SolarMat(), FxMat(), DeckMat() };
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = sm;
            // Shadows and light or reflection probes are all switched off for every part.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return go;
        }
    }
}
