/*
 * Keeps one CoreInfo record per planet in a static dictionary and advances every record from
 * TickLogic once per logic frame, always with dt = 1/60. When Mp.IsClient is false, Step moves the
 * ignition phases forward, bills two fuels from the planet's reserve, powers the logistics hub and
 * refills ore veins toward a tier-scaled target. When it is true, only spin and hub visuals are
 * kept current. Tier prices and burn rates all derive from RelMult, which divides a tier's
 * absolute multiplier by the save's resource multiplier. Export and Import persist records with
 * versioned fields, and ExportSync, ImportSync and the Host methods move state and rerolls between
 * peers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace ResonanceCore
{
    /// <summary>
    /// Every member is static, so the state lasts for the whole session until Clear or Import wipes
    /// it.
    /// </summary>
    internal static class CoreLogic
    {
        /// <summary>
        /// Holds one record per planet id. Ensure creates records on demand, and Import and
        /// ImportSync replace the whole set. TickLogic, Export and ExportSync all walk this
        /// dictionary, so their order is the dictionary's enumeration order.
        /// </summary>
        private static readonly Dictionary<int, CoreInfo> Cores = new Dictionary<int, CoreInfo>();
        /// <summary>
        /// Holds the keys WarnOnce has already reported. A repeated key stays silent until Clear
        /// empties the set. Keys carry the planet id, so one failing planet logs once instead of
        /// every frame.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();

        // 存档倍率缓存（首次有效值）
        private static float _mult = 1f;
        /// <summary>
        /// _started gates the one-time startup log in TickLogic. _disabledApplied lets
        /// ApplyDisabledState run once per disabled stretch. _multOk marks _mult as a value read
        /// from the save rather than the 1.0 default.
        /// </summary>
        private static bool _started, _disabledApplied, _multOk;

        /// <summary>
        /// Shown by TryIgnite, SweepInto, FillAll and the status text whenever FeatureDisabled is
        /// true.
        /// </summary>
        public const string DisabledReason =
            "本存档为「无限资源」：矿脉固定 10 亿且采矿永不减少，矿物再生没有意义，模组功能已自动禁用（不扣燃料、不生成轨道环）。";

        // 一次性建环材料四种的物品 ID 表；按名查一次 LDB，之后常驻。
        private static int[] _ringIds;
        /// <summary>
        /// Set after the first successful ring-ID resolution is logged, so a later re-resolution
        /// does not repeat that log line.
        /// </summary>
        private static bool _ringLogged;

        public static int CoreCount { get { return Cores.Count; } }
        /// <summary>
        /// Returns the live value collection, not a copy. Enumerating it while Ensure, Import or
        /// ImportSync changes the dictionary would throw.
        /// </summary>
        public static IEnumerable<CoreInfo> All { get { return Cores.Values; } }

        // ====================== 查询 ======================

        public static bool RequireShield { get { return !(Plugin.SkipShieldGate != null && Plugin.SkipShieldGate.Value) && !SandboxMode; } }

        /// <summary>
        /// Returns null for a planet never seen, without creating a record. Use Ensure when a
        /// record must exist.
        /// </summary>
        public static CoreInfo Get(int planetId)
        {
            CoreInfo c;
            return Cores.TryGetValue(planetId, out c) ? c : null;
        }

        // 取本星的时空场状态；没有就建一份空的
        public static CoreInfo Ensure(int planetId)
        {
            CoreInfo c;
            if (Cores.TryGetValue(planetId, out c)) return c;
            // A new record starts at DesiredTier 1 because every tier calculation clamps to 1..6
            // and tier 0 means off. Every other field keeps its CoreInfo default.
            c = new CoreInfo { PlanetId = planetId, DesiredTier = 1 };
            Cores[planetId] = c;
            return c;
        }

        /// <summary>
        /// True for the whole time Ignited is set, which includes ring build, shield and spin-up,
        /// not only stable running.
        /// </summary>
        public static bool AnyRunning(int planetId) { CoreInfo c = Get(planetId); return c != null && c.Ignited; }

        // 按剩余储量刷新矿脉动画的淡入（time），不重建模型
        internal static void SyncVeinVisual(PlanetFactory f, int v)
        {
            if (f == null) return;
            VeinData[] pool = f.veinPool; AnimData[] anim = f.veinAnimPool;
            if (pool == null || anim == null) return;
            // Index 0 is not a vein slot, and both pools must be long enough to hold v. A slot
            // whose id no longer equals its index is a stale entry and is left alone.
            if (v <= 0 || v >= pool.Length || v >= anim.Length) return;
            if (pool[v].id != v) return;
            int left = pool[v].amount;
            float t;
            // Non-oil veins fade linearly with what is left: 20,000 or more gives 0, 10,000 gives
            // 1 − 10,000 × 5E-05 = 0.5, and an empty vein gives 1. Oil uses the game's
            // VeinData.oilSpeedMultiplier with a 25,000 threshold instead.
            if (pool[v].type == EVeinType.Oil) t = left >= 25000 ? 0f : (1f - left * VeinData.oilSpeedMultiplier);
            else t = left >= 20000 ? 0f : (1f - left * 5E-05f);
            // Whatever the amount, the stored animation time stays within −1..1.
            if (t < -1f) t = -1f; else if (t > 1f) t = 1f;
            anim[v].time = t;
        }

        // 本存档是否「无限资源」：GameDesc.isInfiniteResource（矿脉固定 10 亿、采矿永不减少）。存档期间不变。
        public static bool InfiniteResource
        {
            get
            {
                // Any exception while reading game data counts as a normal save, so a failed read
                // never disables the feature.
                try { GameData g = GameMain.data; return g != null && g.gameDesc != null && g.gameDesc.isInfiniteResource; }
                catch { return false; }
            }
        }

        // 最终判定：无限资源且用户未强制启用（调试口）→ 整套禁用。
        public static bool FeatureDisabled
        {
            // The Debug switch only matters on a true infinite-resource save. A missing config
            // entry counts as not forced.
            get { return InfiniteResource && !(Plugin.EnableOnInfiniteResource != null && Plugin.EnableOnInfiniteResource.Value); }
        }

        // ====================== 存档倍率 ======================
        // 本档资源倍率 = GameDesc.resourceMultiplier（开局设置「资源倍率」：0.1 / 0.5 / 1 / 3 …）。
        //   取值：当前存档 GameDesc；取不到则进行中的 DSPGame.GameDesc；都取不到按 1.0（绝不抛）。
        //   沙盒档强制按 1.0 处理（沙盒不是资源倍率难度）。
        //   档位的绝对倍率都要除它换算成本星倍率。缓存：首次有效值（读档后强制刷新）。
        public static float SaveMultiplier
        {
            get
            {
                // Once a real value has been read, it is reused until ResetMultiplier. Before
                // that, the 1.0 fallback is returned on every call but never cached, so a later
                // call can still pick up the save's value.
                if (_multOk) return _mult;
                bool got; string why;
                float m = ResolveMultiplier(out got, out why);
                if (!got) return m;
                // _multOk is set before the log below because that log calls RelMult and the cost
                // helpers, which read SaveMultiplier again. With the flag already set, those calls
                // get the cached value instead of re-entering resolution.
                _mult = m; _multOk = true;
                try
                {
                    // Tier 6 is used only to print the top tier's resulting costs in the log. The
                    // 8 printed beside it is C.AbsCeiling, not read from C.TierAbsMult.
                    int demoT = 6;
                    Plugin.Log.LogInfo("[倍率] 本存档资源倍率 = " + _mult.ToString("0.##") + "x" + why
                        + " → 顶档 等效×" + C.AbsCeiling.ToString("0.#") + " = 本星 ×" + RelMult(demoT).ToString("0.##")
                        + " · 点火白糖 " + SugarCost(demoT).ToString("N0")
                        + " · 建环每种 " + RingNeed(demoT).ToString("N0")
                        + " · 顶档燃料 " + AmPerSec(demoT).ToString("0.00") + " 反物质/s + " + PhPerSec(demoT).ToString("0") + " 光子/s");
                }
                catch { }
                return _mult;
            }
        }
        /// <summary>
        /// Called by Import and Clear so the next read resolves the multiplier of the newly loaded
        /// save.
        /// </summary>
        public static void ResetMultiplier() { _multOk = false; _mult = 1f; }

        // 取本档资源倍率；取不到按 1.0；沙盒按 1.0
        private static float ResolveMultiplier(out bool got, out string why)
        {
            got = false; why = "";
            float m = 0f;
            try { GameData g = GameMain.data; if (g != null && g.gameDesc != null) m = g.gameDesc.resourceMultiplier; }
            catch { }
            // Values at or below 0.0001 count as unreadable. A zero from a GameDesc that is not
            // filled yet then falls through to DSPGame.GameDesc instead of being cached.
            if (m > 0.0001f) got = true;
            else
            {
                try { GameDesc gd = DSPGame.GameDesc; if (gd != null && gd.resourceMultiplier > 0.0001f) { m = gd.resourceMultiplier; got = true; why = "（取自加载中的 GameDesc）"; } }
                catch { }
            }
            if (!got) return 1f;   // 进游戏前算不出来；下一次有效调用再换上它
            // Sandbox detection runs only after a value has been found. A sandbox save therefore
            // also caches 1.0 instead of its configured multiplier.
            try { if (SandboxMode) { m = 1f; why = "（沙盒档按 1.0 处理）"; } } catch { }
            return m;
        }

        public static float RelMult(int tier)
        {
            // Tier 0 (off) is always 1×. Higher tiers are clamped to 6 before the table is
            // indexed.
            tier = Mathf.Clamp(tier, 0, 6); if (tier <= 0) return 1f;
            // The 0.05 floor keeps the division finite even if the multiplier read back is tiny.
            float m = Mathf.Max(0.05f, SaveMultiplier);
            // Example: with C.TierAbsMult[tier] = 8 and a save multiplier of 0.5, the planet
            // multiplier is 16. On a 10× save it would be 0.8 and is clamped up to 1, so a tier
            // never targets less than natural reserves. The 200 cap bounds every cost derived from
            // this value.
            return Mathf.Clamp(C.TierAbsMult[tier] / m, 1f, 200f);
        }
        /// <summary>
        /// The square root damps price growth. RelMult 16 gives √8 ≈ 2.83, so SugarCost is 282,843
        /// and RingNeed is 141,421. RelMult 1 gives √0.5 ≈ 0.707, so 70,711 and 35,355. The upper
        /// clamp of 6 takes over above RelMult 72.
        /// </summary>
        public static float PriceFactor(int tier) { return Mathf.Clamp(Mathf.Sqrt(RelMult(tier) / C.PriceRefRel), 0.6f, C.PriceCap); }
        public static float FuelFactor(int tier)
        {
            float f = Mathf.Sqrt(RelMult(tier) / C.PriceRefRel);
            // Above 3 the excess grows at only 40%. RelMult 50 gives √25 = 5, softened to 3 + 2 ×
            // 0.4 = 3.8. RelMult 200 gives 10, softened to 5.8, then clamped to 5.
            if (f > C.FuelKnee) f = C.FuelKnee + (f - C.FuelKnee) * C.FuelSoft;
            return Mathf.Clamp(f, 0.5f, C.FuelCap);
        }
        /// <summary>
        /// The base rates scale with FuelFactor. At factor 3.8 this is 9.5 units per second here
        /// and 190 per second in PhPerSec. Tier 0 burns nothing.
        /// </summary>
        public static float AmPerSec(int tier)  { tier = Mathf.Clamp(tier, 0, 6); return tier <= 0 ? 0f : C.BaseAntimatterPerSec * FuelFactor(tier); }
        public static float PhPerSec(int tier)  { tier = Mathf.Clamp(tier, 0, 6); return tier <= 0 ? 0f : C.BasePhotonPerSec * FuelFactor(tier); }
        /// <summary>
        /// Reserve caps hold 1,800 seconds of burn at the tier. At 9.5 per second the cap is
        /// 17,100. The −1e-3 stops float noise such as 17100.0001 from rounding up to 17,101.
        /// </summary>
        public static long AmPoolCap(int tier)  { tier = Mathf.Clamp(tier, 1, 6); return (long)Math.Ceiling(AmPerSec(tier) * C.PoolSeconds - 1e-3); }
        public static long PhPoolCap(int tier)  { tier = Mathf.Clamp(tier, 1, 6); return (long)Math.Ceiling(PhPerSec(tier) * C.PoolSeconds - 1e-3); }
        /// <summary>
        /// Both one-off costs use the same price factor and are rounded to whole items. They differ
        /// only in base: 100,000 sugar against 50,000 of each ring material.
        /// </summary>
        public static long SugarCost(int tier)  { return (long)System.Math.Round((double)C.IgnitionSugarBase * PriceFactor(tier)); }
        public static long RingNeed(int tier)   { return (long)System.Math.Round((double)C.RingMaterialBase * PriceFactor(tier)); }
        public static long RerollFogCost(int rollCount)
        {
            // Cost grows linearly with prior rolls: 0 prior rolls cost 2,500 and 3 cost 10,000. A
            // negative or overflowed count is priced as the first roll.
            int step = rollCount + 1;
            if (step <= 0) step = 1;
            return (long)step * C.RerollFogStep;
        }
        /// <summary>
        /// Same progression as RerollFogCost, but keyed to applied reconstructions, so rolling and
        /// applying raise their prices independently.
        /// </summary>
        public static long RerollRecombinerCost(int applyCount)
        {
            int step = applyCount + 1;
            if (step <= 0) step = 1;
            return (long)step * C.RerollRecombinerStep;
        }
        /// <summary>
        /// Returns the fraction of the remaining gap refilled each second. With 300 fill seconds
        /// that is 3/300 = 1%. After 300 one-second steps the gap has shrunk to 0.99^300 ≈ 5% of
        /// its start, before the per-tier floor that Regenerate also applies.
        /// </summary>
        public static float RegenPct(int tier)  { tier = Mathf.Clamp(tier, 0, 6); return 3f / Mathf.Max(1f, C.TierFillSeconds[tier]); }

        public static string TierLabel(int tier)
        {
            tier = Mathf.Clamp(tier, 0, 6);
            if (tier <= 0) return C.TierName[0];
            float abs = C.TierAbsMult[tier];
            float rel = RelMult(tier);
            // When the save's own multiplier already meets the tier, RelMult clamps to 1 and the
            // label says the tier is reached. When the planet and absolute multipliers match (save
            // multiplier 1), only the absolute value is shown. Otherwise both are shown, as whole
            // numbers from 10 upward.
            if (rel <= 1.001f) return C.TierName[tier] + "（等效 ×" + abs.ToString("0.#") + " · 已达标）";
            if (Mathf.Abs(abs - rel) < 0.05f) return C.TierName[tier] + "（等效 ×" + abs.ToString("0.#") + "）";
            return C.TierName[tier] + "（等效 ×" + abs.ToString("0.#") + " · 本星 ×"
                + (rel >= 10f ? rel.ToString("0") : rel.ToString("0.#")) + "）";
        }

        // 超频升档：付差价（宇宙矩阵白糖 + 建环材料四种），存档倍率越高越贵
        public static bool TrySetTier(PlanetFactory f, CoreInfo info, int want, out string reason)
        {
            reason = null;
            if (info == null) { reason = "状态缺失"; return false; }
            want = Mathf.Clamp(want, 1, 6);
            int cur = Mathf.Clamp(info.DesiredTier, 1, 6);
            if (want == cur) return true;
            // Lowering the tier, or changing it before the first ignition, costs nothing and
            // refunds nothing. PaidTier is left at the highest tier already paid, so climbing back
            // later is free.
            if (want < cur || !info.Anchor) { info.DesiredTier = want; return true; }   // 降档 / 还没点火 → 只改目标
            // 点火后升档：不超过此前已付过的档位就免补料
            int paid = Mathf.Clamp(info.PaidTier <= 0 ? cur : info.PaidTier, 1, 6);
            // A PaidTier of 0 means no payment was ever recorded, so the current tier is treated
            // as paid. Example: paid 5 and running at 3, moving to 4 or 5 is free.
            if (want <= paid)
            {
                info.DesiredTier = want;
                Plugin.Log.LogInfo("行星 " + info.PlanetId + " 升档 " + C.TierName[want] + "：此前已付到 "
                    + C.TierName[paid] + " 档，免补料");
                return true;
            }
            // Only the difference is charged. Going from paid tier 2 to tier 4 costs SugarCost(4)
            // − SugarCost(2) sugar and RingNeed(4) − RingNeed(2) of each material.
            long addSugar = SugarCost(want) - SugarCost(paid);
            long addRing = RingNeed(want) - RingNeed(paid);
            if (addSugar > 0 && info.SugarReserve < addSugar)
            { reason = "超频到 " + C.TierName[want] + " 档需补 " + addSugar.ToString("N0") + " 白糖（储料池 " + info.SugarReserve.ToString("N0") + "）"; return false; }
            // The fuel check uses the new tier's burn rate. An upgrade needs 30 seconds of the
            // higher consumption already in the reserve.
            if (!ReserveEnough(info, want)) { reason = "升到 " + C.TierName[want] + " 档需要至少 " + C.IgnitionReserveSeconds.ToString("0") + " 秒燃料（" + AmPerSec(want).ToString("0.#") + " 反物质/s + " + PhPerSec(want).ToString("0") + " 光子/s）—— 先把燃料投入储料池"; return false; }
            // 增量建环材料：差额扣不够就拒绝升档（放本星仓储、物流站或背包；沙盒豁免）
            if (addRing > 0 && !SandboxMode)
            {
                // Counting materials needs a loaded factory. An unloaded planet rejects the
                // upgrade before anything is spent.
                if (f == null) { reason = "超频到 " + C.TierName[want] + " 档要补建环材料（每种 +" + addRing.ToString("N0") + "）—— 该行星未加载，先进入这颗星球"; return false; }
                string lack = RingMaterialLack(f, want, paid);
                if (lack.Length > 0) { reason = "超频材料不足：" + lack + "（升到 " + C.TierName[want] + " 档每种再补 " + addRing.ToString("N0") + "，放本星仓储 / 物流塔 / 背包里即可）"; return false; }
            }
            // Every check comes before any deduction, so a rejected upgrade leaves the sugar
            // reserve and the materials untouched.
            if (addSugar > 0) { ConsumeSugarReserve(info, addSugar); info.TotalSugar += addSugar; }
            if (addRing > 0 && !SandboxMode) { string d; TakeRingMaterials(f, want, paid, out d); Plugin.Log.LogInfo("行星 " + info.PlanetId + " 超频补建环材料：" + d); }
            // PaidTier only rises here and at a paid ignition. That is what makes later
            // downgrade-then-upgrade cycles free.
            info.PaidTier = want;
            info.DesiredTier = want;
            Plugin.Log.LogInfo("行星 " + info.PlanetId + " 超频 " + C.TierName[cur] + " → " + C.TierName[want]
                + "：补交 " + addSugar.ToString("N0") + " 白糖"
                + (addRing > 0 && !SandboxMode ? " + 建环材料每种 " + addRing.ToString("N0") : "")
                + "（一次性成本已付档位 " + C.TierName[paid] + "）");
            return true;
        }

        // ====================== 逻辑帧主循环 ======================

        public static void TickLogic()
        {
            // Without game data no save is loaded, so nothing runs, not even the disabled-state
            // cleanup.
            if (GameMain.data == null) return;
            if (!_started)
            {
                // The startup line is logged once per session, or again after Clear resets
                // _started, and records the multiplier and sandbox sources.
                _started = true;
                PlanetData lp = GameMain.localPlanet;
                Plugin.Log.LogInfo("[主循环] 已挂上逻辑帧 hooks：当前行星="
                    + (lp != null ? lp.id + "（" + lp.displayName + "）" : "无（太空/星图）")
                    + " 记录的行星数=" + Cores.Count + " 无限资源=" + InfiniteResource + " 功能禁用=" + FeatureDisabled
                    + " 存档倍率=" + SaveMultiplier.ToString("0.##") + "x 沙盒=" + SandboxMode
                    + "（" + SandboxDetail + "）");
            }
            // ==== 无限资源存档：功能直接关闭（矿脉固定 10 亿、采矿永不减少，矿物再生无意义、燃料浪费）====
            if (FeatureDisabled)
            {
                if (!_disabledApplied) ApplyDisabledState();
                return;
            }
            // Reset here so that a later disabled stretch, such as after loading another save,
            // stops the cores again.
            _disabledApplied = false;
            // 联机客机：不消耗燃料、不改矿脉；只跑表现维护(自转/物流中心)
            if (Mp.IsClient)
            {
                foreach (CoreInfo info in Cores.Values)
                {
                    // With Mp.IsClient set, ClientVisualTick runs instead of Step, so no fuel,
                    // vein or shield logic runs on this peer.
                    try { ClientVisualTick(info, 1f / 60f); }
                    catch (Exception e) { WarnOnce("cstep" + info.PlanetId, "行星 " + info.PlanetId + " 客机表现异常: " + e); }
                }
            }
            else
            {
                // Every tick advances by a fixed 1/60 second whatever the real frame time, so all
                // timers, fuel rates and regen steps count logic frames.
                foreach (CoreInfo info in Cores.Values)
                {
                    // Each planet runs in its own try block, so one failing planet still lets the
                    // others and the shared visuals below update.
                    try { Step(info, 1f / 60f); }
                    catch (Exception e) { WarnOnce("step" + info.PlanetId, "行星 " + info.PlanetId + " 时空场逻辑异常: " + e); }
                }
            }
            // Veil, ring and Mp.Tick run after every planet has stepped, so they see this tick's
            // phases and statuses. Each has its own warn-once key.
            try { PlanetVeil.SyncAll(); } catch (Exception e) { WarnOnce("veil", "时空膜更新异常: " + e); }
            try { OrbitalRing.Sync(); }     catch (Exception e) { WarnOnce("ring", "轨道环更新异常: " + e); }
            // 联机同步
            try { Mp.Tick(1f / 60f); }      catch (Exception e) { WarnOnce("mp", "联机同步异常: " + e); }
        }

        // 联机客机：不碰燃料/矿脉/护盾，只维护自转与物流中心表现
        private static void ClientVisualTick(CoreInfo info, float dt)
        {
            // Only the planet's spin and the hub's visual state are kept current from the synced
            // record. Fuel, veins and shield gating are left to the peer that runs Step.
            PlanetFactory f = FactoryOf(info.PlanetId);
            if (f == null) return;
            try { PlanetSpin.Sync(f.planet, info); } catch { }
            try { SpaceStation.MaintainVisual(f, info, dt); } catch { }
        }

        private static void ApplyDisabledState()
        {
            // Every core is forced to the stopped state and its burn and regen accumulators are
            // zeroed. Reserves, PaidTier, Built and Anchor are kept, so if the save stops being
            // disabled the cores can be restarted without paying again.
            _disabledApplied = true;
            int was = 0;
            foreach (CoreInfo info in Cores.Values)
            {
                if (info.Ignited) was++;
                info.Ignited = false; info.Tier = 0; info.Phase = C.PhaseIdle; info.PhaseT = 0f; info.PhaseDur = 0f;
                info.ShieldCover = 0f; info.Spin = 1f; info.FieldShield = 0f;
                info.AmAcc = 0.0; info.PhAcc = 0.0; info.RegenAcc = 0.0; info.Standby = false;
                info.Status = "无限资源存档 · 功能已禁用";
            }
            // The ring and veil visuals are destroyed for all planets at once, each in its own try
            // block so one failure does not block the other.
            try { OrbitalRing.Destroy(); } catch { }
            try { PlanetVeil.Destroy(); } catch { }
            Plugin.Log.LogWarning("[功能禁用] 本存档 isInfiniteResource=True → 矿脉固定 10 亿、采矿永不减少，矿物再生无收益。已停止所有时空场（" + was + " 座）、销毁轨道环与时空膜，燃料与矿脉均不再改动。调试可在配置 Debug/EnableOnInfiniteResource 强制启用。");
        }

        private static void WarnOnce(string key, string msg)
        {
            // HashSet.Add returns false for a key that is already present, which is what
            // suppresses repeats.
            if (Warned.Add(key)) Plugin.Log.LogWarning(msg);
        }
        /// <summary>对外补发一次性提示（供表现层在检测到真问题时登记）。</summary>
        public static void WarnOncePublic(string key, string msg) { WarnOnce(key, msg); }

        private static void Step(CoreInfo info, float dt)
        {
            PlanetFactory f = FactoryOf(info.PlanetId);
            if (f == null)
            {
                // 行星未加载：下次加载后重新校准矿脉组储量
                info.VeinSynced = false;
                // An ignited planet whose factory is unloaded pauses entirely: no phase progress,
                // fuel or regen, only the status text changes.
                if (info.Ignited) info.Status = "运行中 " + C.TierName[Mathf.Clamp(info.Tier, 0, 6)] + "（行星未加载，暂停计费）";
                return;
            }
            // 不在本星系：图形不建；矿脉再生/燃料仍在后台照常跑
            bool bgNow = !InLocalStar(info.PlanetId);
            // Only the transition is logged. Background planets still bill fuel, regenerate and
            // power the hub; only station deployment below is skipped.
            if (bgNow != info.BgWas)
            {
                info.BgWas = bgNow;
                Plugin.Log.LogInfo(bgNow
                    ? "[后台] 行星 " + info.PlanetId + " 机甲已离开本星系 —— 图形停止加载（环体/广场/时空膜全部不建），燃料、矿脉再生、反物质供电照常跑"
                    : "[后台] 行星 " + info.PlanetId + " 机甲回到本星系 —— 图形恢复加载");
            }
            if (!info.VeinSynced)
            {
                // 加载后校准一次矿脉组储量
                info.VeinSynced = true;
                // Group totals are rebuilt from vein amounts once per load, and only for ignited
                // planets.
                if (info.Ignited) ResyncVeinGroups(f);
            }
            // 生长中：矿脉每帧按目标表渐近
            if (info.Growing) GrowStep(f, info, dt);
            // 周期性补打矿脉模型：老星球/同步来的矿脉原版缓存里没有（点击才建），会一直显示成「未侦测」
            info.ModelCheckAcc += dt;
            // Every 2 seconds, at most 24 missing vein models are requested, spreading the work
            // across ticks.
            if (info.ModelCheckAcc >= 2f)
            {
                info.ModelCheckAcc = 0;
                VeinReroll.EnsureVeinModels(f, 24);
            }

            // ShieldRatio also stores the vanilla cover, generator count, fill and veil values on
            // info, which sync and the ignition diagnostics read.
            info.ShieldRatio = ShieldRatio(f, info);
            PlanetSpin.Sync(f.planet, info);   // 改该星球的天体自转率（只改 rotationPeriod，不改轨道/光照）

            if (!info.Ignited)
            {
                // A stopped core is held at phase 0 and 1× spin on every tick, which is how a stop
                // reaches PlanetSpin.Sync above on the next tick.
                info.Tier = 0; info.Phase = C.PhaseIdle; info.PhaseT = 0f; info.PhaseDur = 0f;
                info.ShieldCover = 0f; info.Spin = 1f; info.SpinAngle = 0f;
                // 停机待机：只维护基地
                if (info.Standby)
                {
                    info.FieldShield = 0f;
                    MaintainBase(f, info, dt);
                    info.Status = "停机 · 基地保留（护盾已下电，不耗能维护）" + (info.StationId > 0 ? "　物流中心 " + (info.HubPowered ? "供电正常" : "待料断电") : "");
                }
                else
                {
                    info.Status = info.Emergency ? (info.Anchor ? "断料停机 · 锚点保留（补料后点「开启时空场」直接重启，不再收糖与材料）" : "紧急停机（护盾被击破，锚点已清空，重启需重投 " + Short(SugarCost(Mathf.Clamp(info.DesiredTier,1,6))) + " 糖 + 护盾修满）") : (info.Anchor ? "待机（启动锚点已保存）" : "待机（未点火）");
                    // With AutoIgnite on, ignition is retried every tick while the core is idle
                    // and not in standby. Each failed attempt overwrites Status with its reason.
                    if (Plugin.AutoIgnite != null && Plugin.AutoIgnite.Value) { string autoMsg; TryIgnite(info, out autoMsg); }
                }
                return;
            }

            // 护盾被击黑 → 瞬间解除 + 紧急停机
            if (info.Phase >= C.PhaseRun && info.ShieldRatio <= 0.01f && RequireShield)
            { EmergencyStop(info, "护盾被击破，时空场瞬间解除"); return; }

            int tier = Mathf.Clamp(info.DesiredTier, 1, 6);
            // From spin-up onward, the running tier steps down one at a time until the shield
            // ratio meets C.TierShieldNeed for it. DesiredTier is untouched, so the tier climbs
            // back once the shield recovers.
            if (info.Phase >= C.PhaseSpin && RequireShield)
            {
                while (tier > 1 && info.ShieldRatio < C.TierShieldNeed[tier]) tier--;
                // Below the tier-1 requirement the core stays Ignited but runs at Tier 0 and
                // returns before billing, so nothing is consumed until the shield recovers.
                if (info.ShieldRatio < C.TierShieldNeed[tier])
                { info.Tier = 0; info.Anchor = true; info.Spin = 1f; info.Status = "护盾完整度不足（< " + Pct(C.TierShieldNeed[1]) + "），已降至待机"; return; }
            }
            info.Tier = tier;

            // —— 动作序列：1 建环 → 2 护盾 → 3 起转 → 4 运行
            AdvancePhase(info, f, tier, dt);

            // 物流中心只在本星系且工厂已加载时部署；维护与供电照常
            if (!bgNow && f.planet != null && f.planet.factoryLoaded) TryDeployStation(f, info, dt);
            SpaceStation.Maintain(f, info, dt);
            SupplyHubPower(f, info, dt);

            // Fuel billing and regeneration start only in phase 4, so ring build, shield and
            // spin-up burn nothing.
            if (info.Phase < C.PhaseRun)
            {
                info.Status = PhaseStatus(info);
                return;
            }
            info.RunTicks++;
            // 自动补料：每秒从本星仓储补两种燃料，免去手动投料
            if (info.AutoFeed) { info.SweepAcc += dt; if (info.SweepAcc >= 1.0) { info.SweepAcc = 0.0; AutoFeed(info); } }
            // Burn accumulates fractionally, and whole units are charged once they add up. At 2.5
            // per second each tick adds 2.5/60 ≈ 0.042, so one unit is taken every 24 ticks.
            info.AmAcc += AmPerSec(tier) * dt;
            info.PhAcc += PhPerSec(tier) * dt;
            int needAm = (int)info.AmAcc;
            if (needAm > 0)
            {
                info.AmAcc -= needAm;
                int take = (int)System.Math.Min(info.ResAm, needAm);
                info.ResAm -= take; info.TotalAm += take;
                // If the pool is short, what is left is taken and FuelOutage drops a tier or stops
                // the core. The return skips photon billing and regeneration for this tick.
                if (take < needAm) { FuelOutage(info, "反物质耗尽"); return; }
            }
            int needPh = (int)info.PhAcc;
            if (needPh > 0)
            {
                info.PhAcc -= needPh;
                int take = (int)System.Math.Min(info.ResPh, needPh);
                info.ResPh -= take; info.TotalPh += take;
                // Same scheme as above for photons; an outage here also returns before
                // regeneration.
                if (take < needPh) { FuelOutage(info, "临界光子耗尽"); return; }
            }

            if (!info.Growing)
            {
                // Regeneration runs in whole-second steps, and the 60-step guard caps catch-up
                // after a long stall. While veins are growing, GrowStep sets the amounts instead.
                info.RegenAcc += dt;
                int guard = 0;
                while (info.RegenAcc >= 1.0 && guard < 60) { info.RegenAcc -= 1.0; guard++; Regenerate(f, tier, info); }
            }
            // Reaching a billed running tick marks the anchor as valid, so a later fuel outage or
            // normal stop can restart without paying again.
            info.Anchor = true;
            int skipped = RegenSkipped(info);
            string included = "";
            if (skipped > 0) included = "未参与 " + skipped;
            if (info.RegenCapped > 0) included = included + (included.Length > 0 ? " · " : "") + "已满 " + info.RegenCapped;
            // The status shows refilled veins out of all veins, skipped and already-full counts,
            // current and target totals, and what the last second added. The rotation period
            // appears only when it is non-trivial.
            info.Status = "运行中 · " + C.TierName[tier] + "　自转 " + info.Spin.ToString("0.0") + "x" + (f.planet != null && Math.Abs(f.planet.rotationPeriod) > 0.05 ? "（周期 " + Math.Round(Math.Abs(f.planet.rotationPeriod)).ToString("N0") + "s）" : "") + "　矿脉 "
                + info.RegenVeins + "/" + info.RegenTotal + " 条" + (included.Length > 0 ? "（" + included + "）" : "")
                + "　储量 " + Short(info.TotalVeinAmount)
                + (info.RegenTargetTotal > 0 ? " / 目标 " + Short(info.RegenTargetTotal) : "")
                + "（+" + Short(info.RegenAddPerSec) + "/秒）"
                + (info.Growing ? "　·　生长 " + Mathf.RoundToInt(info.GrowRatio * 100f) + "%" : "")
                + (bgNow ? "　·　机甲不在本星系 · 后台运行（未加载图形）" : "");
            // Only reachable when EnableOnInfiniteResource forces the feature on for an
            // infinite-resource save.
            if (InfiniteResource) info.Status += "（本档无限资源，矿脉本就不减，无需再生）";
        }

        // 基地保留（停机）时仍要维护物流中心与供电
        private static void MaintainBase(PlanetFactory f, CoreInfo info, float dt)
        {
            // Standby keeps the hub running off the same fuel path as a running field.
            if (f == null) return;
            SpaceStation.Maintain(f, info, dt);
            SupplyHubPower(f, info, dt);
        }

        // —— 能量中心给环上物流枢纽供电：先耗隐式电量池，空了再取 1 件反物质 / 临界光子补充。
        private static void SupplyHubPower(PlanetFactory f, CoreInfo info, float dt)
        {
            // HubPowered is cleared first, so every early return below reports an unpowered hub.
            info.HubPowered = false;
            if (info.StationId <= 0 || f == null || f.transport == null) return;
            StationComponent[] pool = f.transport.stationPool;
            if (pool == null || info.StationId >= pool.Length) return;
            StationComponent st = pool[info.StationId];
            // A station slot reused by another entity, or a station without a battery, gets no
            // power.
            if (st == null || st.id != info.StationId || st.energyMax <= 0L) return;   // 物流中心不在了 → 不供电

            // 抑制原版枢纽的断电提示
            SpaceStation.SuppressNoPowerSign(f, st);
            // Demand is a fixed 60,000 per second and only sets how much energy one fuel unit is
            // worth.
            double demand = HubEnergyPerSec(st);
            long vacancy = st.energyMax - st.energy;
            // A full battery needs nothing, so the starvation timer and the fuel-rate readout are
            // reset without touching the pool.
            if (vacancy <= 0L) { info.HubPowered = true; info.HubFuelPerMin = 0; info.HubStarveT = 0; return; }   // 已满：什么也不做
            // At dt = 1/60 this is 1,000,000 energy per tick, up to 60,000,000 per second, then
            // limited to the free battery space.
            double req = C.HubOutputPerTick * (dt * 60d);   // 本帧上限：1 MJ × (dt × 60)
            if (req > vacancy) req = vacancy;                // 别超枢纽电池容量
            if (req <= 0) return;
            // 每星隐式电量池：先耗池，空了再从储料池/枢纽燃料槽取 1 件燃料补满
            double delivered;
            bool fresh;   // 仅「上电首帧」「断料后恢复」打日志
            // Each fuel unit adds perSec × 1800 = 108,000,000 (kind 1) or × 600 = 36,000,000 (kind
            // 2) to the planet's hidden pool. The leftover carries over to later ticks, so one
            // unit feeds the hub for many ticks.
            if (info.HubPowerPool >= req) { info.HubPowerPool -= req; delivered = req; }
            else
            {
                double need = req - info.HubPowerPool; info.HubPowerPool = 0;
                int guard = 0;
                // At most 16 units are pulled per tick, which bounds the loop when the sources
                // keep returning small units.
                while (need > 0 && guard++ < 16)
                {
                    int kind; double per;
                    if (!TakeHubFuel(info, st, demand, out kind, out per)) break;
                    info.HubPowerPool += per; info.HubFuelKind = kind; info.HubFuelTaken++;
                    need -= per;
                }
                // Only the requested amount leaves the pool; any surplus from the units just taken
                // stays for later ticks.
                delivered = info.HubPowerPool < req ? info.HubPowerPool : req;
                info.HubPowerPool -= delivered;
            }
            if (delivered <= 0)
            {
                info.HubStarveT += dt;
                // Starvation must last a full second before the one-time warning, so a single
                // empty tick stays quiet.
                if (info.HubStarveT >= 1f) WarnOnce("hubfuel" + info.PlanetId, "[供电] 行星 " + info.PlanetId + " 环上枢纽断料断电 —— 反物质转换器没有燃料，运输机与飞船停飞。往能量中心投反物质，或给枢纽的燃料槽送货即可恢复。");
                info.HubFuelPerMin = 0; return;
            }
            // fresh is true only if the hub has never been powered, and wasStarved only right
            // after a gap in supply. Either one logs a single line.
            fresh = info.HubEnergyOut == 0L;
            bool wasStarved = info.HubStarveT > 0f;
            st.energy += (long)delivered;
            // Clamped again because the pool may deliver exactly the free space computed before,
            // and the station may have changed since.
            if (st.energy > st.energyMax) st.energy = st.energyMax;
            info.HubEnergyOut += (long)delivered;
            info.HubPowered = true;
            info.HubStarveT = 0f;
            // 上电首帧 / 断料恢复：单次日志
            if (fresh || wasStarved)
                Plugin.Log.LogInfo("[供电] 行星 " + info.PlanetId + " 能量中心 → 物流枢纽 母线已通电（燃料 " + (info.HubFuelKind == 1 ? "反物质" : "临界光子") + "，站内电量 " + st.energy.ToString("N0") + " / " + st.energyMax.ToString("N0") + "）");
            // The display rate assumes the fixed demand. Kind 1 lasts 1,800 s, so 1/30 unit per
            // minute; kind 2 lasts 600 s, so 0.1 per minute.
            if (info.HubFuelKind == 1) info.HubFuelPerMin = 1.0 / 30.0;
            else if (info.HubFuelKind == 2) info.HubFuelPerMin = 0.1;
            else info.HubFuelPerMin = 0.0;
        }

        // 枢纽耗电（按固定功率计）
        private static double HubEnergyPerSec(StationComponent st)
        { return 60000d; }

        /// <summary>
        /// Sources are tried in order: ResAm, then ResPh, then the hub's own storage slots holding
        /// item 1122 or 1208, first match first. The reserves are the same ones the field burns, so
        /// hub power and the field draw on the same fuel.
        /// </summary>
        private static bool TakeHubFuel(CoreInfo info, StationComponent st, double perSec, out int kind, out double unit)
        {
            kind = 0; unit = 0;
            if (info.ResAm > 0) { info.ResAm--; kind = 1; unit = perSec * C.HubSecPerAntimatter; return true; }     // 储料池反物质
            if (info.ResPh > 0) { info.ResPh--; kind = 2; unit = perSec * C.HubSecPerPhoton; return true; }      // 储料池临界光子
            StationStore[] store = st.storage;
            if (store != null)
            {
                for (int i = 0; i < store.Length; i++)
                {
                    int id = store[i].itemId;
                    if (id <= 0 || store[i].count <= 0) continue;
                    if (id == C.AntimatterItem) { store[i].count--; kind = 1; unit = perSec * C.HubSecPerAntimatter; return true; }   // 枢纽自带燃料槽
                    if (id == C.PhotonItem) { store[i].count--; kind = 2; unit = perSec * C.HubSecPerPhoton; return true; }    // 枢纽自带燃料槽
                }
            }
            return false;
        }

        public static string HubPowerText(CoreInfo info)
        {
            if (info.StationId <= 0) return "物流中心未部署";
            string fuel = info.HubFuelKind == 1 ? "反物质" : (info.HubFuelKind == 2 ? "临界光子" : "—");
            // Starvation is reported before the idle check, so a hub that ran dry reads as
            // unpowered even when no fuel kind was ever recorded.
            if (!info.HubPowered && info.HubStarveT > 0f) return "能量中心断料 → 枢纽断电（需" + (info.HubFuelKind == 2 ? "临界光子" : "反物质") + "）";
            if (info.HubFuelKind <= 0) return "能量中心待机（母线已接通，枢纽满电）";
            float sec = info.HubFuelKind == 1 ? C.HubSecPerAntimatter : C.HubSecPerPhoton;
            // 1,800 s is shown as 30 minutes and 600 s as 10 minutes, since both are at least 120
            // s.
            string dur = sec >= 120f ? (sec / 60f).ToString("0") + " 分钟" : sec.ToString("0") + " 秒";
            return "能量中心 → 物流枢纽 · " + fuel + " 1 件空转 " + dur + " · 已供 " + Short(info.HubEnergyOut);
        }

        // 物流中心：点火后从护盾阶段起，在环体广场上部署一座物流站；广场未生成时等下一次再试。
        private static void TryDeployStation(PlanetFactory f, CoreInfo info, float dt)
        {
            if (!info.Ignited) return;                      // 没点火就不部署
            if (info.StationDone) return;                   // 已部署
            if (info.Phase < C.PhaseShield) return;                     // 护盾阶段起才部署
            // StationT throttles attempts to one per second. A missing site logs once per planet
            // and is retried a second later.
            info.StationT -= dt;
            if (info.StationT > 0f) return;                 // 节流
            info.StationT = 1f;
            Vector3 localPos; Quaternion localRot;
            if (!OrbitalRing.GetStationSite(info.PlanetId, out localPos, out localRot))
            {
                WarnOnce("site" + info.PlanetId, "[枢纽] 行星 " + info.PlanetId + " 的广场还没生成，等环体动画就绪后再部署物流站");
                return;
            }
            SpaceStation.Ensure(f.planet, localPos, localRot, info);
        }

        // —— 动作序列推进。
        // Phase：0 未启动/待机 · 1 建造轨道环 · 2 覆盖时空护盾 · 3 自转起转 · 4 稳定
        private static void AdvancePhase(CoreInfo info, PlanetFactory f, int tier, float dt)
        {
            switch (info.Phase)
            {
                case C.PhaseRing:
                    // A PhaseDur near zero means no duration was set, as in a record migrated
                    // without phase data, so it is derived here. A planet that has built its ring
                    // before rebuilds in 55% of the time.
                    if (info.PhaseDur <= 0.01f) info.PhaseDur = C.TierRingSeconds[tier] * (info.Built ? C.RebuildSpeedup : 1f);
                    info.PhaseT += dt;
                    if (info.PhaseT >= info.PhaseDur)
                    {
                        info.PhaseT = 0f; info.Phase = C.PhaseShield;
                        info.PhaseDur = C.TierShieldSeconds[tier];
                        info.ShieldCover = 0f;
                        // The log recomputes the duration from the tables rather than using
                        // PhaseDur, so it can differ from a duration restored from a save.
                        Plugin.Log.LogInfo("[阶段] 行星 " + info.PlanetId + " 轨道环组装完成（" + C.TierName[tier] + " 档，用时 " + (C.TierRingSeconds[tier] * (info.Built ? C.RebuildSpeedup : 1f)).ToString("0") + "s）→ 开始覆盖时空护盾");
                    }
                    break;

                case C.PhaseShield:
                    if (info.PhaseDur <= 0.01f) info.PhaseDur = C.TierShieldSeconds[tier];
                    info.PhaseT += dt;
                    // ShieldCover rises linearly from 0 to 1 over the phase. ShieldRatio counts it
                    // as the veil's contribution only during this phase.
                    info.ShieldCover = Mathf.Clamp01(info.PhaseT / Mathf.Max(0.01f, info.PhaseDur));
                    if (info.PhaseT >= info.PhaseDur)
                    {
                        // Built is set here, not when the ring completes. A stop during the first
                        // shield phase therefore still means a full ring rebuild next time.
                        info.PhaseT = 0f; info.ShieldCover = 1f; info.Built = true;
                        // Spin-up always takes 8 s, whatever the tier.
                        info.Phase = C.PhaseSpin; info.PhaseDur = C.SpinUpSeconds; info.Spin = 1f;
                        Plugin.Log.LogInfo("[阶段] 行星 " + info.PlanetId + " 时空护盾覆盖完成 → 开始自转加速");
                    }
                    break;

                case C.PhaseSpin:
                case C.PhaseRun:
                    {
                        float tgt = C.TierSpinMult[Mathf.Clamp(tier, 1, 6)];
                        if (info.Phase == C.PhaseSpin)
                        {
                            info.PhaseT += dt;
                            float k = Mathf.Clamp01(info.PhaseT / Mathf.Max(0.01f, info.PhaseDur));
                            // k² eases in. With a target of 3×, spin is 1.5× at 4 s (k = 0.5, 25%
                            // of the way) and reaches 3× at 8 s.
                            info.Spin = Mathf.Lerp(1f, tgt, k * k);    // 先慢后快加速起转
                            if (info.PhaseT >= info.PhaseDur) { info.Phase = C.PhaseRun; info.PhaseT = 0f; info.Spin = tgt; Plugin.Log.LogInfo("[阶段] 行星 " + info.PlanetId + " 稳定运行 · " + TierLabel(tier) + " · 自转 " + tgt.ToString("0.0") + "x（" + PlanetSpin.PeriodText(f.planet, info) + "）· 矿脉回填 +" + (RegenPct(tier) * 100f).ToString("0.0") + "%/秒（差额）· 填满约 " + C.TierFillSeconds[tier].ToString("0") + " 秒"); }
                        }
                        else
                        {
                            // In phase 4 spin moves by at most 0.9× per second, so a tier change
                            // from 3× to 5× takes about 2.2 s.
                            info.Spin = Mathf.MoveTowards(info.Spin, tgt, dt * 0.9f);   // 档位变化 → 平滑过渡
                        }
                        AccumulateSpin(info, f, dt);    // 自转：改真实天体 rotationPeriod（所有人可见）
                        break;
                    }
            }
        }

        // 自转提升：改真实天体的自转率（改 rotationPeriod，让所有人看到真的在转）
        private static void AccumulateSpin(CoreInfo info, PlanetFactory f, float dt)
        {
            // Passes a null planet when the factory is missing, leaving that case to
            // PlanetSpin.Sync.
            PlanetSpin.Sync(f != null ? f.planet : null, info);
        }

        // —— 状态文本 ——

        public static string PhaseStatus(CoreInfo info)
        {
            if (info == null) return "未开启";
            float rp = info.PhaseProgress;
            // Phases outside 1..4, including 0, read as not started.
            switch (info.Phase)
            {
                case C.PhaseRing: return "阶段 1/4 · 组装轨道环 " + (rp * 100f).ToString("0") + "%" + (info.Built ? "（锚点复用 · 加速建造）" : "");
                case C.PhaseShield: return "阶段 2/4 · 覆盖时空护盾 " + (rp * 100f).ToString("0") + "%";
                case C.PhaseSpin: return "阶段 3/4 · 自转起转 " + info.Spin.ToString("0.0") + "x → " + C.TierSpinMult[Mathf.Clamp(info.Tier, 1, 6)].ToString("0.0") + "x";
                case C.PhaseRun: return "阶段 4/4 · 稳定运行";
                default: return "未开启";
            }
        }

        public static string PhaseShort(CoreInfo info)
        {
            if (info == null || !info.Ignited) return C.PhaseName[0];
            // Clamped to the table length, so an out-of-range phase from a bad record cannot index
            // past it.
            return C.PhaseName[Mathf.Clamp(info.Phase, 0, C.PhaseName.Length - 1)];
        }

        // —— 手动点火（按锚点/能量包启动轨道环+护盾+起转动作序列；档位只是目标）。

        public static bool TryIgnite(CoreInfo info, out string reason)
        {
            reason = null;
            if (info == null) { reason = "状态缺失"; return false; }
            // A second ignition is refused while running, so the package can never be charged
            // twice.
            if (info.Ignited) { reason = "时空场已在运行"; return false; }
            if (FeatureDisabled) { reason = DisabledReason; info.Status = reason; info.Tier = 0; return false; }
            PlanetFactory f = FactoryOf(info.PlanetId);
            // Ignition needs the factory loaded, because shield readings, vein baselines and
            // material counts all come from it.
            if (f == null) { reason = "该行星的工厂未加载 —— 请先进入该星球"; info.Status = reason; return false; }
            float rp = ShieldRatio(f, info);
            info.ShieldRatio = rp;
            // The gate needs the planet's own shield essentially closed (99.9%). The core is not
            // ignited yet, so the veil adds nothing and only vanilla cover counts.
            if (rp < 0.999f && RequireShield) { reason = "行星护盾未闭合（" + Pct(rp) + " < 100%），无法点火"; info.Status = reason; return false; }

            int want = Mathf.Clamp(info.DesiredTier, 1, 6);
            long cost = SugarCost(want);
            long need = RingNeed(want);
            // A. 点火能量包 = 储料池白糖（宇宙矩阵·白糖）；B. 四种建环材料
            if (!info.Anchor)
            {
                // Without an anchor this is a first or post-emergency start, and the full package
                // is charged. Sugar, 30 s of fuel and all four materials are checked before
                // anything is taken, so a refusal costs nothing.
                long poolSugar = info.SugarReserve;
                if (poolSugar < cost) { reason = "点火能量包不足（储料池 " + poolSugar.ToString("N0") + " / " + cost.ToString("N0") + " 宇宙矩阵·白糖，" + TierLabel(want) + "）—— 先把白糖「投入材料」，或降档"; info.Status = reason; return false; }
                if (!ReserveEnough(info, want)) { reason = "燃料储备不足（需 ≥ " + C.IgnitionReserveSeconds.ToString("0") + " 秒用量，" + C.TierName[want] + " 档）—— 把反物质与临界光子投入储料池"; info.Status = reason; return false; }
                if (!SandboxMode)
                {
                    string lackMat = RingMaterialLack(f, want, 0);
                    if (lackMat.Length > 0) { reason = "辊道材料不足：" + lackMat + "（四种硬料各需 " + need.ToString("N0") + "，放在本星仓储 / 物流塔 / 背包里即可）"; info.Status = reason; return false; }
                }
                ConsumeSugarReserve(info, cost);   // 白糖 = 能量包，点火时收掉
                info.TotalSugar += cost;
                // The natural vein baseline is recorded at the first paid ignition, before any
                // regeneration can raise amounts. An existing table of the same length is kept, so
                // the first reading stays the baseline.
                EnsureVeinBase(f, info, f.veinCursor);   // 第一次点火：记录自然储量基准
                // 扣四种建环材料（本星仓储 + 物流站 + 背包；沙盒豁免）
                if (!SandboxMode)
                {
                    string d; TakeRingMaterials(f, want, 0, out d);
                    Plugin.Log.LogInfo("行星 " + info.PlanetId + " 建环材料已交：" + d);
                }
                // Records the tier paid for, so later upgrades up to it are free.
                info.PaidTier = want;
                Plugin.Log.LogInfo("行星 " + info.PlanetId + " 点火：消耗 " + cost + " 宇宙矩阵（白糖）"
                    + (SandboxMode ? "（沙盒豁免建环材料）" : " + 建环材料四种各 " + need.ToString("N0"))
                    + "，档位 " + TierLabel(want) + "（存档倍率 " + SaveMultiplier.ToString("0.##") + "x，价系数 ×" + PriceFactor(want).ToString("0.00") + "）");
            }
            else
            {
                // 有锚点 = 从「待机」重开（断料停机 / 正常停机）：不收糖不收材料，只校验燃料储备
                if (!ReserveEnough(info, want)) { reason = "启动锚点有效，但储料池燃料不足（需 ≥ " + C.IgnitionReserveSeconds.ToString("0") + " 秒用量）"; info.Status = reason; return false; }
                // Restarting from an anchor still runs the fuel check above, but skips sugar and
                // materials entirely.
                Plugin.Log.LogInfo("行星 " + info.PlanetId + " 重启：锚点有效，免投料");
            }

            info.Ignited = true;
            bool built = info.Built;
            // 已建过环就跳过「建环」，护盾阶段用时 = TierShieldSeconds × 0.35
            info.Phase = built ? 2 : 1;
            info.PhaseT = 0f;
            // Setting the duration here keeps AdvancePhase's unset-duration fallback from
            // applying. A reused base gets 35% of the shield time; a first build starts with the
            // full ring time.
            info.PhaseDur = built ? C.TierShieldSeconds[want] * C.RebuildShieldFast : C.TierRingSeconds[want];
            info.ShieldCover = 0f;
            info.Spin = 1f;
            info.SpinAngle = 0f;
            info.FieldShield = 0f;
            // Anchor is set at once, so from here on any stop except an emergency keeps the paid
            // package.
            info.Emergency = false; info.Anchor = true; info.Standby = false;   // Standby=false：点火 = 基地 + 护盾重开
            info.Tier = want;
            info.AmAcc = 0.0; info.PhAcc = 0.0; info.RegenAcc = 0.0;   // 计费/再生从 0 秒起算
            info.RegenAddedTotal = 0; info.RegenLogAcc = 0.0;          // 累计再生量归零
            info.Status = PhaseStatus(info);
            Plugin.Log.LogInfo(built
                ? "[阶段] 行星 " + info.PlanetId + " 基地复用 · 环体已在轨（跳过建环）→ 时空膜重新加电 " + info.PhaseDur.ToString("0") + "s → 起转 " + C.SpinUpSeconds.ToString("0") + "s · 自转目标 " + C.TierSpinMult[want].ToString("0.0") + "x"
                : "[阶段] 行星 " + info.PlanetId + " 点火开工 · " + C.TierName[want] + " 档 · 环体 " + info.PhaseDur.ToString("0") + "s → 护盾 " + C.TierShieldSeconds[want].ToString("0") + "s → 起转 " + C.SpinUpSeconds.ToString("0") + "s · 自转目标 " + C.TierSpinMult[want].ToString("0.0") + "x");
            // 点火瞬间同步一次矿脉组储量
            ResyncVeinGroups(f);
            // 诊断：护盾实测（0 = 行星没有行星护盾 → 护盾阶段会一直卡 0%）
            Plugin.Log.LogInfo("[护盾] 行星 " + info.PlanetId + " 原生覆盖率=" + Pct(info.VanillaShield)
                + " 发生器=" + info.ShieldGenerators + " 场填充=" + Pct(info.ShieldFill)
                + " 判定=" + (RequireShield ? "要求原生 100%（点火后由时空膜力场接管）" : "已豁免"));
            // Logged at each ignition so the sandbox and infinite-resource decisions behind the
            // costs can be checked later.
            Plugin.Log.LogInfo("[环境] 沙盒=" + SandboxMode + "（" + SandboxDetail + "） 无限资源=" + InfiniteResource);
            // 诊断：轨道环渲染环境留一份日志
            try { OrbitalRing.DumpContext(info.PlanetId); } catch { }
            return true;
        }
        /// <summary>
        /// Convenience overload that discards the reason; failures still write it into Status.
        /// </summary>
        public static bool TryIgnite(CoreInfo info) { string r; return TryIgnite(info, out r); }

        // A. 正常停机：轨道环/护盾/自转全下电，但基地与锚点保留（待机）
        public static void NormalStop(CoreInfo info)
        {
            if (info == null || !info.Ignited) return;
            // Keeps Anchor and sets Standby, so the base is maintained and the next TryIgnite
            // charges nothing. ResetBuild leaves Built, so the ring build is skipped on restart.
            info.Ignited = false; info.Tier = 0; info.Anchor = true; info.Emergency = false; info.Standby = true;
            ResetBuild(info);
            info.Status = "停机 · 基地保留（护盾已下电，不耗能维护）";
            Plugin.Log.LogInfo("行星 " + info.PlanetId + " 正常停机：护盾下电、基地保留；自转回到 1x");
        }

        // B1 紧急停机（护盾被击黑，瞬间解除）：撤掉锚点（重启需要重投白糖和一次性建环材料），基地保留
        private static void EmergencyStop(CoreInfo info, string reason)
        {
            // Clearing Anchor means the next ignition charges the sugar package and materials for
            // DesiredTier again. PaidTier is left as it was, and ignition resets it to the tier
            // paid.
            info.Ignited = false; info.Tier = 0; info.Anchor = false; info.Emergency = true; info.Standby = true;
            ResetBuild(info);
            info.Status = "紧急停机：" + reason + "（基地保留，护盾已下电）";
            Plugin.Log.LogWarning("行星 " + info.PlanetId + " " + reason + " —— 启动锚点已清空，重启需重投 " + SugarCost(Mathf.Clamp(info.DesiredTier,1,6)) + " 宇宙矩阵（白糖）");
        }

        // B2 燃料耗尽：自动降一档（补料后能免费升回去）；已在最低档则停机，保留基地与锚点
        private static void FuelOutage(CoreInfo info, string what)
        {
            if (info == null) return;
            int cur = Mathf.Clamp(info.Tier, 1, 6);   // 当前运行档
            // Fractional burn already accumulated is dropped, so the lower tier starts its billing
            // clean.
            info.AmAcc = 0.0; info.PhAcc = 0.0;
            // Above tier 1 the core keeps running one tier lower; an outage at tier 4 continues at
            // tier 3. DesiredTier drops too, which also lowers the reserve caps used by AutoFeed
            // and SweepInto.
            if (cur > 1)
            {
                int lower = cur - 1;
                info.DesiredTier = lower; info.Tier = lower;
                info.Status = what + " —— 已自动降到 " + C.TierName[lower] + " 维持（锚点 / 环体保留，补料后按「档位 ＋」免费升回）";
                Plugin.Log.LogWarning("行星 " + info.PlanetId + " " + what + "：自动降档 " + C.TierName[cur] + " → " + C.TierName[lower] + "（锚点保留，一次性成本不会重复收）");
            }
            else
            {
                // At tier 1 the core stops with Emergency set but Anchor left as it was. The idle
                // status text then reports a fuel stop that restarts free.
                info.Ignited = false; info.Tier = 0; info.Emergency = true; info.Standby = true;
                ResetBuild(info);
                info.Status = "燃料耗尽停机（" + what + "）—— 基地与锚点保留，补料后可免料重启";
                Plugin.Log.LogWarning("行星 " + info.PlanetId + " " + what + "：停机但锚点保留，重启不需重投白糖与建环材料");
            }
        }

        private static void ResetBuild(CoreInfo info)
        {
            // Built is not cleared, which keeps the ring-skip for the next ignition.
            info.Phase = C.PhaseIdle; info.PhaseT = 0f; info.PhaseDur = 0f; info.ShieldCover = 0f; info.Spin = 1f; info.FieldShield = 0f;
        }

        // —— 行星储料池补给：宇宙矩阵（白糖）/反物质/临界光子 —— ①手动投料 ②自动补料 ③沙盒一键填满。

        public static bool ReserveEnough(CoreInfo info, int tier)
        {
            if (info == null) return false;
            tier = Mathf.Clamp(tier, 1, 6);
            // Example: at 2.5 and 50 per second, the reserve needs 75 and 1,500 units.
            double needAm = AmPerSec(tier) * C.IgnitionReserveSeconds;
            double needPh = PhPerSec(tier) * C.IgnitionReserveSeconds;
            return info.ResAm >= needAm && info.ResPh >= needPh;
        }

        // 从本星物流站自带仓取件
        private static int TakeFromTowers(PlanetFactory f, int itemId, int want)
        {
            if (f == null || itemId <= 0 || want <= 0) return 0;
            PlanetTransport tr = f.transport;
            if (tr == null || tr.stationPool == null) return 0;
            StationComponent[] pool = tr.stationPool;
            // A bad or zero cursor falls back to the whole pool. Index 0 is skipped, and slots
            // whose id does not match their index are treated as empty.
            int cursor = tr.stationCursor;
            if (cursor <= 0 || cursor > pool.Length) cursor = pool.Length;
            int taken = 0;
            for (int i = 1; i < cursor && taken < want; i++)
            {
                StationComponent st = pool[i];
                if (st == null || st.id != i || st.storage == null) continue;
                for (int j = 0; j < st.storage.Length && taken < want; j++)
                {
                    if (st.storage[j].itemId != itemId || st.storage[j].count <= 0) continue;
                    int tk = Math.Min(st.storage[j].count, want - taken);
                    int it = itemId, c = tk, inc;
                    // The count written back into c is what gets added to taken, so a partial
                    // removal is counted as it happened.
                    st.TakeItem(ref it, ref c, out inc);   // 游戏自己管仓
                    taken += c;
                }
            }
            return taken;
        }

        public static void ConsumeSugarReserve(CoreInfo info, long want)
        {
            // Drains ResSugar slots in index order. If the slots hold less than want, it takes
            // everything without signalling, so callers compare SugarReserve first.
            for (int k = 0; k < info.ResSugar.Length && want > 0; k++)
            {
                long t = System.Math.Min(info.ResSugar[k], want);
                info.ResSugar[k] -= t; want -= t;
            }
        }

        public static long SweepInto(CoreInfo info, out string detail)
        {
            detail = "";
            if (info == null) { detail = "状态缺失"; return 0; }
            if (FeatureDisabled) { detail = DisabledReason; return 0; }
            PlanetFactory f = FactoryOf(info.PlanetId);
            if (f == null) { detail = "该行星未加载，先进去再投料"; return 0; }
            long total = 0;
            int tier = Mathf.Clamp(info.DesiredTier, 1, 6);
            // 白糖（宇宙矩阵）：只取补到点火所需为止
            long need = SugarCost(tier) - info.SugarReserve;
            for (int k = 0; k < C.SugarItems.Length && need > 0; k++)
            {
                // Each sugar item goes into the ResSugar slot with the same index as its position
                // in C.SugarItems.
                int id = C.SugarItems[k];
                // ① 本星仓储 + 背包先取
                long here = CountOn(f, id);
                if (here > 0)
                {
                    // Counts are long but the storage calls take int, so each request is capped at
                    // int.MaxValue.
                    int taken = (int)Math.Min(need, Math.Min(here, int.MaxValue));
                    taken = TakeOn(f, id, taken);
                    info.ResSugar[k] += taken; need -= taken; total += taken;
                }
                // ② 再取本星物流站自带仓
                if (need > 0)
                {
                    int takenT = TakeFromTowers(f, id, (int)Math.Min(need, int.MaxValue));
                    if (takenT > 0) { info.ResSugar[k] += takenT; need -= takenT; total += takenT; }
                }
            }
            // 反物质 —— 同款：本星仓储 + 背包 + 本星物流站
            long needAm = AmPoolCap(tier) - info.ResAm;   // 只取补到上限
            // Fuel is topped up to the tier's 1,800-second cap: first from planet storage and the
            // backpack, then from stations.
            if (needAm > 0)
            {
                long have = CountOn(f, C.AntimatterItem);
                int take = (int)Math.Min(needAm, Math.Min(have, int.MaxValue));
                if (take > 0) { take = TakeOn(f, C.AntimatterItem, take); info.ResAm += take; needAm -= take; total += take; }
                if (needAm > 0)
                {
                    int takeT = TakeFromTowers(f, C.AntimatterItem, (int)Math.Min(needAm, int.MaxValue));
                    if (takeT > 0) { info.ResAm += takeT; total += takeT; }
                }
            }
            // 临界光子 —— 同款
            long needPh = PhPoolCap(tier) - info.ResPh;   // 只取补到上限
            if (needPh > 0)
            {
                long have = CountOn(f, C.PhotonItem);
                int take = (int)Math.Min(needPh, Math.Min(have, int.MaxValue));
                if (take > 0) { take = TakeOn(f, C.PhotonItem, take); info.ResPh += take; needPh -= take; total += take; }
                if (needPh > 0)
                {
                    int takeT = TakeFromTowers(f, C.PhotonItem, (int)Math.Min(needPh, int.MaxValue));
                    if (takeT > 0) { info.ResPh += takeT; total += takeT; }
                }
            }
            detail = total > 0 ? "投入 " + total.ToString("N0") + " 件材料（本星仓储 + 背包）" : "没有可投入的材料 —— 本星仓储与背包里都没有这几类物品";
            return total;
        }

        // 沙盒模式判定：四路来源任一为真即为沙盒。
        public static bool SandboxMode { get { string _; return DetectSandbox(out _); } }

        // 判定细节：各路取到的值，用来事后确认是哪一路判成了沙盒
        public static string SandboxDetail { get { string d; DetectSandbox(out d); return d; } }
        public static bool DetectSandbox(out string detail)
        {
            // Each of the four sources is read in its own try block. One that throws still lets
            // the others decide, and detail records the exception type for that source.
            StringBuilder sb = new StringBuilder();
            bool on = false;
            try { bool b = GameMain.sandboxToolsEnabled; sb.Append("工具=").Append(b ? "开" : "关"); if (b) on = true; }
            catch (Exception e) { sb.Append("工具=异常(" + e.GetType().Name + ")"); }
            try { GameData gd = GameMain.data; bool b = gd != null && gd.gameDesc != null && gd.gameDesc.isSandboxMode; sb.Append(" 存档=").Append(b ? "是" : "否"); if (b) on = true; }
            catch (Exception e) { sb.Append(" 存档=异常(" + e.GetType().Name + ")"); }
            try { GameDesc gd = DSPGame.GameDesc; bool b = gd != null && gd.isSandboxMode; sb.Append(" 描述=").Append(b ? "是" : "否"); if (b) on = true; }
            catch (Exception e) { sb.Append(" 描述=异常(" + e.GetType().Name + ")"); }
            // 第四路：星团串带「-S」视为沙盒
            try { GameData gd = GameMain.data; GameDesc desc = (gd != null && gd.gameDesc != null) ? gd.gameDesc : DSPGame.GameDesc; string cs = desc != null ? desc.clusterString : null;
                // Any occurrence of the substring "-S" in the cluster string counts as sandbox.
                bool b = !string.IsNullOrEmpty(cs) && cs.Contains("-S"); sb.Append(" 簇串=").Append(string.IsNullOrEmpty(cs) ? "无" : cs); if (b) on = true; }
            catch (Exception e) { sb.Append(" 簇串=异常(" + e.GetType().Name + ")"); }
            detail = sb.ToString();
            return on;
        }

        // 沙盒：一键灌满储料池（白糖 / 反物质 / 临界光子）
        public static long FillAll(CoreInfo info, out string detail)
        {
            detail = "";
            if (info == null) { detail = "状态缺失"; return 0; }
            if (FeatureDisabled) { detail = DisabledReason; return 0; }
            if (!SandboxMode) { detail = "「一键填满」只在沙盒模式存档里可用"; return 0; }
            long added = 0L;
            int tier = Mathf.Clamp(info.DesiredTier, 1, 6);
            long sugarNeed = SugarCost(tier);
            // The ignition cost is split evenly over the slots by integer division; for example,
            // 70,711 over 2 slots gives 35,355 each. A slot already above its share is not
            // reduced.
            int each = (int)(sugarNeed / Math.Max(1, info.ResSugar.Length));
            for (int k = 0; k < info.ResSugar.Length; k++)
            {
                long give = Math.Min(each, sugarNeed);
                if (info.ResSugar[k] < give) { added += give - info.ResSugar[k]; info.ResSugar[k] = give; }
            }
            // Fuel is raised straight to the tier caps without touching any storage.
            long capAm = AmPoolCap(tier);
            if (info.ResAm < capAm) { added += capAm - info.ResAm; info.ResAm = capAm; }
            long capPh = PhPoolCap(tier);
            if (info.ResPh < capPh) { added += capPh - info.ResPh; info.ResPh = capPh; }
            detail = "沙盒填充：宇宙矩阵（白糖） " + info.SugarReserve.ToString("N0") + " · 反物质 " + info.ResAm.ToString("N0") + " · 临界光子 " + info.ResPh.ToString("N0");
            return added;
        }

        // 自动补料：把本星仓储 / 物流站里的反物质 / 临界光子搬入行星储料池，补到上限为止。
        public static void AutoFeed(CoreInfo info)
        {
            if (info == null) return;
            if (FeatureDisabled) return;
            PlanetFactory f = FactoryOf(info.PlanetId);
            if (f == null) return;
            // Called once per second from Step when AutoFeed is on, and uses the desired tier's
            // caps.
            long needAm = AmPoolCap(Mathf.Clamp(info.DesiredTier, 1, 6)) - info.ResAm;
            if (needAm > 0)
            {
                int take = (int)Math.Min(needAm, Math.Min(CountOn(f, C.AntimatterItem), int.MaxValue));
                if (take > 0) info.ResAm += TakeOn(f, C.AntimatterItem, take);
                // The need is recomputed after the storage take, so stations only make up what
                // storage and the backpack could not.
                needAm = AmPoolCap(Mathf.Clamp(info.DesiredTier, 1, 6)) - info.ResAm;
                if (needAm > 0) info.ResAm += TakeFromTowers(f, C.AntimatterItem, (int)Math.Min(needAm, int.MaxValue));
            }
            long needPh = PhPoolCap(Mathf.Clamp(info.DesiredTier, 1, 6)) - info.ResPh;
            if (needPh > 0)
            {
                int take = (int)Math.Min(needPh, Math.Min(CountOn(f, C.PhotonItem), int.MaxValue));
                if (take > 0) info.ResPh += TakeOn(f, C.PhotonItem, take);
                needPh = PhPoolCap(Mathf.Clamp(info.DesiredTier, 1, 6)) - info.ResPh;
                if (needPh > 0) info.ResPh += TakeFromTowers(f, C.PhotonItem, (int)Math.Min(needPh, int.MaxValue));
            }
        }

        public static string ItemName(int itemId)
        {
            try
            {
                ItemProto p = LDB.items.Select(itemId);
                if (p != null && !string.IsNullOrEmpty(p.name)) return p.name;
            }
            catch { }
            // Falls back to a numbered label when the item table has no entry or the lookup
            // throws.
            return "物品" + itemId;
        }

        public static Sprite ItemIcon(int itemId)
        {
            try
            {
                ItemProto p = LDB.items.Select(itemId);
                return p != null ? p.iconSprite : null;
            }
            catch { return null; }
        }

        // ====================== 矿脉生长 / 再生 ======================

        // 重构后的矿脉生长：按目标表缓入缓出地把储量推到目标值
        private static void GrowStep(PlanetFactory f, CoreInfo info, float dt)
        {
            int[] target = info.GrowTarget;
            VeinData[] pool = f.veinPool;
            int cursor = f.veinCursor;
            // Growth ends here if there is no table, pool or vein. Amounts are left as they are.
            if (target == null || pool == null || cursor <= 1) { info.GrowTarget = null; return; }
            if (target.Length != cursor)
            {
                int[] rebuilt = new int[cursor];
                // If the vein count changed since the table was made, existing entries are kept
                // and new indices take their current amount, at least 1.
                for (int v = 1; v < cursor; v++) rebuilt[v] = v < target.Length ? target[v] : Mathf.Max(1, pool[v].amount);
                WarOnceGrow(info.PlanetId, "目标表 " + target.Length + " 条 / 矿脉 " + cursor + " 条 —— 已按当前池重建目标表");
                info.GrowTarget = target = rebuilt;
            }
            info.GrowT += dt;
            float k = Mathf.Clamp01(info.GrowT / Mathf.Max(1f, info.GrowDur));
            // GrowDur below 1 s is treated as 1 s. ease = 1 − (1 − k)² starts fast and slows: at k
            // = 0.5 the veins are at 75% of target.
            float ease = 1f - (1f - k) * (1f - k);
            VeinGroup[] groups = f.veinGroups;
            // Group totals are zeroed and re-summed from the veins set below, so they always match
            // this tick's amounts.
            if (groups != null) for (int g = 1; g < groups.Length; g++) groups[g].amount = 0;
            // Both the factory's vein pool and the planet data's copy are written, each only where
            // the slot id matches.
            VeinData[] dataPool = f.planet != null && f.planet.data != null ? f.planet.data.veinPool : null;
            long sum = 0;
            int veins = 0;
            for (int v = 1; v < cursor; v++)
            {
                if (pool[v].id != v) continue;
                veins++;
                int full = target[v];
                if (full < 1) full = 1;
                // Each vein is set, not incremented, to its eased share. A target of 40,000 at
                // ease 0.75 gives 30,000, and the floor of 1 keeps a vein from reading as empty.
                int now = (int)(full * ease);
                if (now < 1) now = 1;
                if (now > full) now = full;
                pool[v].amount = now;
                if (dataPool != null && v < dataPool.Length && dataPool[v].id == v) dataPool[v].amount = now;
                SyncVeinVisual(f, v);
                sum += now;
                int gi = pool[v].groupIndex;
                if (groups != null && gi > 0 && gi < groups.Length) groups[gi].amount += now;
            }
            info.RegenVeins = veins;
            info.RegenTotal = veins;
            info.TotalVeinAmount = sum;
            info.RegenAcc += dt;
            if (info.RegenAcc >= 1.0)
            {
                info.RegenAcc = 0.0;
                // Once per second, growth per second is measured as the change in the total since
                // the last sample.
                info.RegenAddPerSec = (int)Math.Max(0L, sum - info.GrowLastSum);
                info.GrowLastSum = sum;
            }
            int last = cursor - 1;
            // Models are revealed in a scattered order: veins whose rank is below last × ease get
            // built, at most 10 per tick.
            GrowReveal(f, (int)(last * ease), last, 10);
            if (k >= 1f)
            {
                // At completion every vein is pinned to its exact target and all remaining models
                // are requested. The game's group summary is refreshed, and the target becomes the
                // new natural baseline, so later regeneration scales from the grown amounts.
                for (int v = 1; v < cursor; v++)
                {
                    if (pool[v].id != v) continue;
                    int full = Mathf.Max(1, target[v]);
                    pool[v].amount = full;
                    if (dataPool != null && v < dataPool.Length && dataPool[v].id == v) dataPool[v].amount = full;
                    SyncVeinVisual(f, v);
                }
                GrowReveal(f, last, last, int.MaxValue);
                try { if (f.planet != null) f.planet.SummarizeVeinGroups(); } catch { }
                RebBaseFromTarget(info, target, cursor);
                info.GrowTarget = null;
                info.GrowT = info.GrowDur;
                info.RegenAddPerSec = 0;
                info.GrowLastSum = 0;
                Plugin.Log.LogInfo("[生长] 行星 " + info.PlanetId + " 矿脉已长满：" + veins + " 条 · 储量 " + Short(info.TotalVeinAmount));
            }
        }

        // 生长过程中按伪随机次序逐步补建矿脉模型（每帧限量）
        private static void GrowReveal(PlanetFactory f, int revealCount, int veins, int budget)
        {
            try
            {
                if (veins <= 0 || revealCount <= 0) return;
                // Models are built only when this factory is the one GameMain.gpuiManager is
                // currently showing. Otherwise nothing is built, and later ticks catch up.
                if (GameMain.gpuiManager == null || GameMain.gpuiManager.activeFactory != f) return;
                if (f.planet == null || f.planet.physics == null) return;
                for (int v = 1; v < f.veinCursor && budget > 0; v++)
                {
                    // modelId 0 marks a vein that has no model yet.
                    if (f.veinPool[v].id == v && f.veinPool[v].modelId == 0 && RankOf(v, veins) < revealCount)
                    {
                        VeinReroll.BuildDisplay(f, v);
                        budget--;
                    }
                }
            }
            catch (Exception e) { WarnOnce("grow-reveal", "[生长] 补模型失败: " + e.Message); }
        }

        private static int RankOf(int veinId, int veins)
        {
            // Multiplies the id by a fixed constant with 32-bit wraparound and takes the remainder
            // by the vein count, scattering ids over 0..veins−1. Distinct ids can share a rank.
            return (int)((uint)(veinId * -1640531535) % (uint)veins);
        }

        private static void WarOnceGrow(int planetId, string why)
        {
            // The key carries the planet id, so each planet reports a rebuilt table once per
            // session.
            WarnOnce("grow-skip-" + planetId, "[生长] 行星 " + planetId + " " + why);
        }

        // 每秒一次：把本档允许的矿脉按差额比例回填到「自然储量 × 本星倍率」
        private static void Regenerate(PlanetFactory f, int tier, CoreInfo info)
        {
            if (FeatureDisabled) return;
            VeinData[] pool = f.veinPool;
            if (pool == null) return;
            float pct = RegenPct(tier);
            int floor = C.TierRegenFloor[tier];
            // Nothing to do if the tier gives neither a percentage nor a floor.
            if (pct <= 0f && floor <= 0) return;
            int cursor = f.veinCursor;
            if (cursor <= 0 || cursor > pool.Length) cursor = pool.Length;
            // The baseline is re-recorded whenever the vein count changes, so new veins take their
            // current amount as natural.
            EnsureVeinBase(f, info, cursor);
            int[] baseAmt = info.VeinBase;
            float mult = Mathf.Clamp(RelMult(tier), 1f, 200f);
            VeinGroup[] groups = f.veinGroups;
            int hit = 0, total = 0, capped = 0, added = 0, sample = 0, infinite = 0, noGroup = 0;
            long poolSum = 0, targetSum = 0;
            // The per-type counters are reset on each pass, so they describe the last second only.
            for (int k = 0; k < info.VeinCount.Length; k++)
            {
                info.VeinCount[k] = 0; info.VeinHit[k] = 0; info.VeinSkip[k] = 0; info.VeinAdd[k] = 0;
            }
            for (int v = 1; v < cursor; v++)
            {
                if (pool[v].id == 0) continue;
                total++;
                poolSum += pool[v].amount;
                // The enum's byte value indexes the per-type arrays. Types outside the array
                // length still refill but are not tallied.
                int type = (byte)pool[v].type;
                bool typed = type > 0 && type < info.VeinCount.Length;
                if (typed) info.VeinCount[type]++;
                if (!Allowed(pool[v].type, tier)) { if (typed) info.VeinSkip[type]++; continue; }
                if (typed) info.VeinHit[type]++;
                hit++;
                // A baseline of 0 means no entry, so the current amount stands in as the natural
                // one.
                int natural = baseAmt != null && v < baseAmt.Length && baseAmt[v] > 0 ? baseAmt[v] : pool[v].amount;
                if (natural < 1) natural = 1;
                // The target is natural × mult, capped at 800,000,000 so the int conversion below
                // is safe. For example, natural 50,000 at mult 4 gives 200,000.
                long targetL = (long)((double)natural * mult);
                if (targetL > C.VeinRegenCap) targetL = C.VeinRegenCap;
                int target = (int)targetL;
                targetSum += target;
                int cur = pool[v].amount;
                // Amounts of 1,000,000,000 or more are left alone and counted separately from
                // veins already at target.
                if (cur >= 1000000000) { infinite++; continue; }
                if (cur >= target) { capped++; SyncVeinVisual(f, v); continue; }
                int gap = target - cur;
                // Example: target 200,000, current 120,000, pct 1% gives gap 80,000 and add 800. A
                // floor of 1,000 raises that to 1,000. The step never overshoots the gap and is at
                // least 1.
                int add = (int)(gap * pct);
                if (add < floor) add = floor;
                if (add > gap) add = gap;
                if (add < 1) add = 1;
                pool[v].amount = cur + add;
                SyncVeinVisual(f, v);
                int gi = pool[v].groupIndex;
                // Group totals change by the added delta, not by a rebuild. ResyncVeinGroups
                // rebuilds them from the pool on load and ignition.
                if (groups != null && gi > 0 && gi < groups.Length) groups[gi].amount += add;
                else noGroup++;
                added += add;
                if (typed) info.VeinAdd[type] += add;
                // The sample is the first refilled vein's new amount, kept for display and sync.
                if (sample == 0) sample = pool[v].amount;
            }
            info.RegenVeins = hit;
            info.RegenTotal = total;
            info.RegenAddPerSec = added;
            info.RegenCapped = capped + infinite;
            info.RegenSample = sample;
            // The total after this pass is the pool sum read before the additions plus what was
            // added.
            info.TotalVeinAmount = poolSum + added;
            info.RegenTargetTotal = targetSum;
            info.RegenAddedTotal += added;
            info.RegenLogAcc += 1.0;
            // The detailed log is written on every fifth call, which is every 5 seconds of
            // running.
            if (info.RegenLogAcc >= 5.0)
            {
                info.RegenLogAcc = 0.0;
                int skipped = total - hit;
                if (skipped < 0) skipped = 0;
                string skipText = SkippedVeinText(info);
                Plugin.Log.LogInfo("再生: 行星 " + info.PlanetId + " " + C.TierName[tier] + " 档 · 矿脉 " + total + " 条 / 命中 " + hit
                    + " / 已满 " + capped + " / 无限资源 " + infinite + (noGroup > 0 ? " / 组缺失 " + noGroup : "")
                    + " / 本档未参与 " + skipped + (skipText.Length > 0 ? "（" + skipText + "）" : "")
                    + " · 每秒 +" + added.ToString("N0") + " · 池合计 " + (poolSum + added).ToString("N0")
                    + " / 目标 " + targetSum.ToString("N0") + "（自然 ×" + mult.ToString("0.00") + "） · 累计 +" + info.RegenAddedTotal.ToString("N0"));
                Plugin.Log.LogInfo("　　分矿种: " + RegenBreakdown(info));
            }
        }

        // 记录自然储量基准（矿脉数变化时重记）
        private static void EnsureVeinBase(PlanetFactory f, CoreInfo info, int limit)
        {
            // The limit acts as the table length. A table of matching length is kept even if
            // amounts changed, so the baseline stays the first reading.
            if (info.VeinBase != null && info.VeinBase.Length == limit) return;
            VeinData[] pool = f.veinPool;
            if (pool == null || limit <= 1) return;
            int[] baseAmt = new int[limit];
            long sum = 0;
            int n = 0;
            for (int v = 1; v < limit; v++)
            {
                if (pool[v].id != v) continue;
                int amt = pool[v].amount;
                // Amounts below 1 are recorded as 1, so every live vein has a non-zero natural
                // amount.
                if (amt < 1) amt = 1;
                baseAmt[v] = amt;
                sum += amt;
                n++;
            }
            info.VeinBase = baseAmt;
            Plugin.Log.LogInfo("[再生] 行星 " + info.PlanetId + " 自然储量基准已记录: " + n + " 条 · 合计 " + sum.ToString("N0")
                + (sum > 2000000000L ? "（看起来是旧版灌过的存量，将维持不再膨胀）" : ""));
        }

        private static void RebBaseFromTarget(CoreInfo info, int[] target, int limit)
        {
            if (target == null) return;
            int[] baseAmt = new int[limit];
            // Every entry is at least 1, matching the floor GrowStep used for the amounts it just
            // pinned.
            for (int v = 1; v < limit && v < target.Length; v++) baseAmt[v] = Mathf.Max(1, target[v]);
            info.VeinBase = baseAmt;
            long sum = 0;
            for (int v = 1; v < limit; v++) sum += baseAmt[v];
            Plugin.Log.LogInfo("[再生] 行星 " + info.PlanetId + " 自然储量基准已更新为重构目标: 合计 " + sum.ToString("N0"));
        }

        public static string VeinName(EVeinType t)
        {
            switch (t)
            {
                case EVeinType.Iron: return "铁矿";
                case EVeinType.Copper: return "铜矿";
                case EVeinType.Silicium: return "硅石";
                case EVeinType.Titanium: return "钛石";
                case EVeinType.Stone: return "石矿";
                case EVeinType.Coal: return "煤矿";
                case EVeinType.Oil: return "原油";
                case EVeinType.Fireice: return "可燃冰";
                case EVeinType.Diamond: return "金伯利矿";
                case EVeinType.Fractal: return "分形硅石";
                case EVeinType.Crysrub: return "有机晶体";
                case EVeinType.Grat: return "光栅石";
                case EVeinType.Bamboo: return "刺笋结晶";
                case EVeinType.Mag: return "单极磁石";
                // Types not listed fall back to the enum name.
                default: return t.ToString();
            }
        }

        public static int RegenSkipped(CoreInfo info)
        {
            if (info == null) return 0;
            // Veins counted in the last regen pass but not allowed at the tier; never negative.
            int n = info.RegenTotal - info.RegenVeins;
            return n <= 0 ? 0 : n;
        }

        public static string SkippedVeinText(CoreInfo info)
        {
            if (info == null) return "";
            StringBuilder sb = new StringBuilder();
            // Starts at type 1 because index 0 is never tallied in Regenerate.
            for (int t = 1; t < info.VeinSkip.Length; t++)
            {
                if (info.VeinSkip[t] <= 0) continue;
                if (sb.Length > 0) sb.Append(" · ");
                sb.Append(VeinName((EVeinType)t)).Append(' ').Append(info.VeinSkip[t]).Append(" 条");
            }
            return sb.ToString();
        }

        public static string RegenBreakdown(CoreInfo info)
        {
            if (info == null) return "无状态";
            StringBuilder sb = new StringBuilder();
            for (int t = 1; t < info.VeinCount.Length; t++)
            {
                if (info.VeinCount[t] <= 0) continue;
                if (sb.Length > 0) sb.Append(" · ");
                sb.Append(VeinName((EVeinType)t)).Append(' ').Append(info.VeinCount[t]);
                // A skipped type shows a note instead of an amount; a type that refilled shows
                // what the last second added.
                if (info.VeinSkip[t] > 0) sb.Append("（本档未参与）");
                else if (info.VeinAdd[t] > 0) sb.Append(" +").Append(info.VeinAdd[t].ToString("N0"));
            }
            return sb.Length <= 0 ? "本星无矿脉" : sb.ToString();
        }

        private static long GroupAmount(VeinGroup[] groups)
        {
            // −1 tells "no group table" apart from a real sum of 0.
            if (groups == null) return -1L;
            long sum = 0;
            for (int g = 1; g < groups.Length; g++) sum += groups[g].amount;
            return sum;
        }

        // 按矿脉池重算各矿脉组的储量
        public static void ResyncVeinGroups(PlanetFactory f)
        {
            if (f == null) return;
            try
            {
                VeinData[] pool = f.veinPool;
                VeinGroup[] groups = f.veinGroups;
                // Index 0 of groups is unused, so fewer than 2 entries means there is nothing to
                // rebuild.
                if (pool == null || groups == null || groups.Length < 2) return;
                int cursor = f.veinCursor;
                if (cursor <= 0 || cursor > pool.Length) cursor = pool.Length;
                // Group totals are rebuilt from scratch rather than adjusted, so any drift from
                // incremental updates is cleared.
                for (int g = 1; g < groups.Length; g++) groups[g].amount = 0;
                long sum = 0;
                for (int v = 1; v < cursor; v++)
                {
                    if (pool[v].id == 0) continue;
                    sum += pool[v].amount;
                    int gi = pool[v].groupIndex;
                    if (gi > 0 && gi < groups.Length) groups[gi].amount += pool[v].amount;
                }
                Plugin.Log.LogInfo("[矿脉] 行星 " + f.planet.id + " 组储量已校准: 组 " + (groups.Length - 1) + " 个 · 合计 " + sum.ToString("N0"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[矿脉] 组储量校准异常: " + e.Message); }
        }

        private static bool Allowed(EVeinType t, int tier)
        {
            // Tier 1 refills the six basic ores, tier 2 adds six rare types, and tier 3 adds oil
            // and fire ice. Any type not listed never refills.
            switch (t)
            {
                case EVeinType.Iron:
                case EVeinType.Copper:
                case EVeinType.Silicium:
                case EVeinType.Titanium:
                case EVeinType.Stone:
                case EVeinType.Coal:
                    return tier >= 1;
                case EVeinType.Diamond:
                case EVeinType.Fractal:
                case EVeinType.Crysrub:
                case EVeinType.Grat:
                case EVeinType.Bamboo:
                case EVeinType.Mag:
                    return tier >= 2;
                case EVeinType.Oil:
                case EVeinType.Fireice:
                    return tier >= 3;
                default:
                    return false;
            }
        }
        public static bool AllowedAtTier(EVeinType t, int tier) { return Allowed(t, tier); }

        // ====================== 护盾 / 行星 ======================

        public static float ShieldRatio(PlanetFactory f) { return ShieldRatio(f, null); }

        // 护盾完整度 = max(原生行星护盾覆盖率, 时空膜覆盖)
        public static float ShieldRatio(PlanetFactory f, CoreInfo info)
        {
            PlanetATField field = f != null ? f.planetATField : null;
            int gens = 0;
            float cover = 0f, fill = 0f;
            if (field != null)
            {
                // Cover and fill are read only when at least one generator exists. Each read is
                // guarded, so a failing property counts as 0.
                try { gens = field.generatorCount; } catch { gens = 0; }
                if (gens > 0)
                {
                    try { cover = (float)field.globeDefenceCoveryRatio; } catch { cover = 0f; }
                    try { fill = (float)field.globeFillRatio; } catch { fill = 0f; }
                }
            }
            float vanilla = Mathf.Clamp01(cover);
            float veil = 0f;
            // The veil counts as full in phase 4 and as ShieldCover in phase 2. In phases 1 and 3
            // it adds nothing, so only the planet's own shield counts then.
            if (info != null && info.Ignited)
            {
                if (info.Phase >= C.PhaseRun) veil = 1f;
                else if (info.Phase == C.PhaseShield) veil = Mathf.Clamp01(info.ShieldCover);
            }
            if (info != null)
            {
                // Stored even when the ratio is only read, so diagnostics and ExportSync always
                // carry the latest readings.
                info.ShieldGenerators = gens;
                info.ShieldFill = fill;
                info.VanillaShield = vanilla;
                info.FieldShield = veil;
            }
            return Mathf.Max(vanilla, veil);
        }

        public static PlanetFactory FactoryOf(int planetId)
        {
            GameData g = GameMain.data;
            if (g == null || g.factories == null) return null;
            // Linear scan of loaded factories. An unloaded planet has none and gets null, which
            // callers treat as pause or refuse.
            for (int i = 0; i < g.factoryCount && i < g.factories.Length; i++)
            {
                PlanetFactory f = g.factories[i];
                if (f != null && f.planet != null && f.planet.id == planetId) return f;
            }
            return null;
        }

        public static bool InLocalStar(int planetId)
        {
            GameData g = GameMain.data;
            if (g == null || g.galaxy == null) return false;
            StarData star = g.localStar;
            // Space or the star map (no local star) counts as outside, which sends every planet to
            // background mode.
            if (star == null || planetId <= 0) return false;
            PlanetData p = g.galaxy.PlanetById(planetId);
            if (p == null || p.star == null) return false;
            return p.star.id == star.id;
        }

        // ====================== 仓储 ======================

        // 本星所有储物仓；机甲在本星时再加上背包
        private static IEnumerable<StorageComponent> Supply(PlanetFactory f)
        {
            // Yields each live storage on the planet. Being a lazy iterator, it reflects storage
            // as it is at enumeration time.
            if (f != null && f.factoryStorage != null && f.factoryStorage.storagePool != null)
            {
                StorageComponent[] pool = f.factoryStorage.storagePool;
                int cursor = f.factoryStorage.storageCursor;
                if (cursor <= 0 || cursor > pool.Length) cursor = pool.Length;
                for (int i = 1; i < cursor; i++)
                {
                    StorageComponent s = pool[i];
                    if (s != null && s.id == i && s.grids != null) yield return s;
                }
            }
            Player player = GameMain.mainPlayer;
            if (player == null || player.package == null) yield break;
            if (GameMain.localPlanet == null) yield break;
            // The backpack counts only while the player stands on this planet.
            if (f == null || f.planet == null || GameMain.localPlanet.id != f.planet.id) yield break;
            yield return player.package;
        }

        public static int Count(StorageComponent stg, int itemId)
        {
            if (stg == null || stg.grids == null || itemId <= 0) return 0;
            int n = 0;
            // Reading stops at the smaller of size and grid length.
            int size = Math.Min(stg.size, stg.grids.Length);
            for (int i = 0; i < size; i++)
                if (stg.grids[i].itemId == itemId) n += stg.grids[i].count;
            return n;
        }

        public static long CountOn(PlanetFactory f, int itemId)
        {
            long n = 0;
            foreach (StorageComponent s in Supply(f)) n += Count(s, itemId);
            return n;
        }

        public static int Take(StorageComponent stg, int itemId, int want)
        {
            if (stg == null || stg.grids == null || want <= 0) return 0;
            int taken = 0;
            int size = Math.Min(stg.size, stg.grids.Length);
            for (int i = 0; i < size && taken < want; i++)
            {
                if (stg.grids[i].itemId != itemId || stg.grids[i].count <= 0) continue;
                int t = Math.Min(stg.grids[i].count, want - taken);
                stg.grids[i].count -= t;
                taken += t;
                // An emptied grid is cleared fully, with id and stack size at 0, so it reads as a
                // free slot.
                if (stg.grids[i].count <= 0)
                {
                    stg.grids[i].count = 0;
                    stg.grids[i].itemId = 0;
                    stg.grids[i].stackSize = 0;
                }
            }
            // The change notification is sent only if something was actually taken.
            if (taken > 0) stg.NotifyStorageChange();
            return taken;
        }

        public static int TakeOn(PlanetFactory f, int itemId, int want)
        {
            int taken = 0;
            foreach (StorageComponent s in Supply(f))
            {
                // Stops once enough is taken. Storages come first, then the backpack, in Supply's
                // order.
                if (taken >= want) break;
                taken += Take(s, itemId, want - taken);
            }
            return taken;
        }

        public static bool SpendReserveSugar(CoreInfo info, long amount)
        {
            if (info == null) return false;
            if (amount <= 0) return true;
            // Unlike ConsumeSugarReserve, this refuses up front when the reserve is short, so it
            // never takes a partial amount.
            if (info.SugarReserve < amount) return false;
            long left = amount;
            for (int k = 0; k < info.ResSugar.Length && left > 0; k++)
            {
                long t = Math.Min(info.ResSugar[k], left);
                info.ResSugar[k] -= t; left -= t;
            }
            return true;
        }

        // ====================== 建环材料 ======================

        // 按名查 LDB，查不到再用备用 ID；找到至少一种才缓存
        public static int[] RingMaterialIds
        {
            get
            {
                if (_ringIds != null) return _ringIds;
                int[] ids = new int[C.RingMaterialNames.Length];
                char[] how = new char[ids.Length];
                try
                {
                    ItemProto[] items = LDB.items != null ? LDB.items.dataArray : null;
                    if (items != null)
                    {
                        // The first item with each exact name wins. Matching by name makes the IDs
                        // follow whatever the loaded item table says.
                        for (int i = 1; i < items.Length; i++)
                        {
                            ItemProto p = items[i];
                            if (p == null) continue;
                            string name = p.name;
                            if (string.IsNullOrEmpty(name)) continue;
                            for (int k = 0; k < ids.Length; k++)
                                if (ids[k] == 0 && name == C.RingMaterialNames[k]) { ids[k] = p.ID; how[k] = 'N'; }
                        }
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[建环] 材料 ID 解析异常: " + e.Message); }
                for (int k = 0; k < ids.Length; k++)
                {
                    if (ids[k] > 0) continue;
                    // For names not found, the fallback ID from C.RingMaterialIds is used only if
                    // the item table holds an item with exactly that ID.
                    int fallback = k < C.RingMaterialIds.Length ? C.RingMaterialIds[k] : 0;
                    if (fallback <= 0) continue;
                    try
                    {
                        ItemProto p = LDB.items != null ? LDB.items.Select(fallback) : null;
                        if (p != null && p.ID == fallback) { ids[k] = fallback; how[k] = 'I'; }
                    }
                    catch { }
                }
                StringBuilder sb = new StringBuilder();
                int found = 0;
                for (int k = 0; k < ids.Length; k++)
                {
                    if (ids[k] > 0) found++;
                    if (k > 0) sb.Append(" · ");
                    sb.Append(C.RingMaterialNames[k]).Append('=');
                    sb.Append(ids[k] > 0 ? ids[k] + (how[k] == 'I' ? "（ID兜底）" : "") : "未找到");
                }
                // The table is cached only when at least one ID resolved, so a read before the
                // item table loads is retried next time. An ID of 0 in the table means that
                // material is never checked or taken.
                if (found > 0)
                {
                    if (!_ringLogged)
                    {
                        _ringLogged = true;
                        Plugin.Log.LogInfo("[建环] 材料 ID 解析: " + sb + (found < ids.Length ? "（未找到的项将不要求）" : ""));
                    }
                    _ringIds = ids;
                }
                return ids;
            }
        }

        private static long CountInTowers(PlanetFactory f, int itemId)
        {
            if (f == null || itemId <= 0) return 0L;
            PlanetTransport tr = f.transport;
            if (tr == null || tr.stationPool == null) return 0L;
            StationComponent[] pool = tr.stationPool;
            int cursor = tr.stationCursor;
            if (cursor <= 0 || cursor > pool.Length) cursor = pool.Length;
            long n = 0;
            // Same cursor handling as TakeFromTowers, so counts and takes cover the same stations.
            for (int i = 1; i < cursor; i++)
            {
                StationComponent st = pool[i];
                if (st == null || st.id != i || st.storage == null) continue;
                for (int j = 0; j < st.storage.Length; j++)
                    if (st.storage[j].itemId == itemId) n += st.storage[j].count;
            }
            return n;
        }

        public static long RingHave(PlanetFactory f, int itemId)
        {
            if (itemId <= 0) return 0L;
            // Counts storage, backpack and stations together, which are the same places
            // TakeRerollItem and TakeRingMaterials draw from.
            return CountOn(f, itemId) + CountInTowers(f, itemId);
        }

        public static long RerollItemHave(PlanetFactory f, int itemId) { return RingHave(f, itemId); }

        public static long TakeRerollItem(PlanetFactory f, int itemId, long amount)
        {
            if (f == null || itemId <= 0 || amount <= 0) return 0L;
            int want = (int)Math.Min(amount, int.MaxValue);
            // Storage and the backpack are drained first; stations cover the rest.
            int taken = TakeOn(f, itemId, want);
            if (taken < want) taken += TakeFromTowers(f, itemId, want - taken);
            return taken;
        }

        public static long[] RingHaveAll(PlanetFactory f)
        {
            int[] ids = RingMaterialIds;
            if (ids == null) return new long[0];
            long[] have = new long[ids.Length];
            // Storage and backpack are walked once for all materials; stations are counted
            // afterwards.
            foreach (StorageComponent s in Supply(f))
                for (int k = 0; k < ids.Length; k++)
                    if (ids[k] > 0) have[k] += Count(s, ids[k]);
            for (int k = 0; k < ids.Length; k++)
                if (ids[k] > 0) have[k] += CountInTowers(f, ids[k]);
            return have;
        }

        // 缺哪些材料（差额 = tier 需求 - fromTier 已付）；齐备返回空串
        public static string RingMaterialLack(PlanetFactory f, int tier, int fromTier)
        {
            int[] ids = RingMaterialIds;
            StringBuilder sb = new StringBuilder();
            // Example: going from paid tier 2 to tier 4 needs only RingNeed(4) − RingNeed(2) of
            // each material; fromTier 0 means the full amount. An empty result means nothing is
            // lacking.
            long need = RingNeed(tier) - (fromTier >= 1 ? RingNeed(fromTier) : 0L);
            if (need <= 0) return "";
            for (int k = 0; k < ids.Length; k++)
            {
                if (ids[k] <= 0) continue;
                long have = RingHave(f, ids[k]);
                if (have >= need) continue;
                if (sb.Length > 0) sb.Append(" · ");
                sb.Append(C.RingMaterialNames[k]).Append(' ').Append(have.ToString("N0")).Append('/').Append(need.ToString("N0"));
            }
            return sb.ToString();
        }

        public static string RingMaterialState(PlanetFactory f, int tier, out bool ok)
        {
            int[] ids = RingMaterialIds;
            // Compares against the full RingNeed of the tier, not a difference. With no resolved
            // IDs, it reports ok.
            long need = RingNeed(tier);
            int known = 0, enough = 0;
            StringBuilder lack = new StringBuilder();
            for (int k = 0; k < ids.Length; k++)
            {
                if (ids[k] <= 0) continue;
                known++;
                long have = f != null ? RingHave(f, ids[k]) : 0L;
                if (have >= need) enough++;
                else
                {
                    if (lack.Length > 0) lack.Append(" · ");
                    lack.Append(C.RingMaterialNames[k]).Append(' ').Append(have.ToString("N0"));
                }
            }
            ok = known == 0 || enough >= known;
            string s = enough + "/" + known + " 齐备";
            if (!ok) s = s + "（缺 " + lack + "）";
            return s;
        }

        private static void TakeRingMaterials(PlanetFactory f, int tier, int fromTier, out string detail)
        {
            int[] ids = RingMaterialIds;
            long need = RingNeed(tier) - (fromTier >= 1 ? RingNeed(fromTier) : 0L);
            StringBuilder sb = new StringBuilder();
            if (need <= 0) { detail = "无（差额为 0）"; return; }
            for (int k = 0; k < ids.Length; k++)
            {
                if (ids[k] <= 0) continue;
                int want = (int)Math.Min(need, int.MaxValue);
                int got = TakeOn(f, ids[k], want);
                if (got < want) got += TakeFromTowers(f, ids[k], want - got);
                if (sb.Length > 0) sb.Append(" · ");
                sb.Append(C.RingMaterialNames[k]).Append(' ').Append(got.ToString("N0"));
                // A shortfall is only logged here; callers run RingMaterialLack first.
                if (got < want)
                    Plugin.Log.LogWarning("[建环] 材料不足: " + C.RingMaterialNames[k] + " 只扣到 " + got.ToString("N0") + "/" + want.ToString("N0"));
            }
            detail = sb.ToString();
        }

        // ====================== 存档 ======================

        public static void Export(BinaryWriter w)
        {
            // Format version 16. Import reads the fields in this exact order and gates newer
            // fields by version, so new fields belong at the end under a higher version.
            w.Write(16);
            w.Write(Cores.Count);
            foreach (CoreInfo c in Cores.Values)
            {
                w.Write(c.PlanetId);
                w.Write(c.Ignited);
                w.Write(c.Anchor);
                w.Write(c.Emergency);
                w.Write((byte)c.Tier);
                w.Write((byte)c.DesiredTier);
                w.Write((byte)c.Phase);
                w.Write(c.PhaseT);
                w.Write(c.PhaseDur);
                w.Write(c.ShieldCover);
                w.Write(c.Spin);
                w.Write(c.Built);
                w.Write(c.RunTicks);
                w.Write(c.TotalAm);
                w.Write(c.TotalPh);
                w.Write(c.TotalSugar);
                w.Write(c.Status ?? "");
                w.Write(c.ResAm);
                w.Write(c.ResPh);
                // Writes every ResSugar slot; Import reads back the same slot count for version 6
                // and later.
                for (int k = 0; k < c.ResSugar.Length; k++) w.Write(c.ResSugar[k]);
                w.Write(c.AutoFeed);
                w.Write(c.StationId);
                w.Write(c.StationEntityId);
                w.Write(c.StationDone);
                w.Write(c.Standby);
                w.Write(c.HubPowerPool);
                w.Write(c.HubEnergyOut);
                w.Write(c.HubFuelTaken);
                w.Write(c.RerollCount);
                w.Write(c.PityEpic);
                w.Write(c.LastRoll ?? "");
                w.Write((byte)c.LastRollGrade);
                w.Write((byte)c.LastRollTier);
                w.Write(c.GrowT);
                w.Write(c.GrowDur);
                int growLen = c.GrowTarget != null ? c.GrowTarget.Length : 0;
                w.Write(growLen);
                for (int k = 0; k < growLen; k++) w.Write(c.GrowTarget[k]);
                int baseLen = c.VeinBase != null ? c.VeinBase.Length : 0;
                w.Write(baseLen);
                for (int k = 0; k < baseLen; k++) w.Write(c.VeinBase[k]);
                // Import treats a stored value at or below 0.0001 as missing.
                w.Write(SaveMultiplier);
                w.Write((byte)Mathf.Clamp(c.PaidTier, 0, 6));
                w.Write(c.RerollRollCount);
            }
        }

        public static void Import(BinaryReader r)
        {
            // Existing records and the cached multiplier are discarded first, so a failed read
            // leaves only the records read before the failure.
            Cores.Clear();
            ResetMultiplier();
            try
            {
                int ver = r.ReadInt32();
                int count = r.ReadInt32();
                if (ver >= 2)
                {
                    bool hasReserve = ver >= 3;
                    bool hasPhase = ver >= 5;
                    for (int n = 0; n < count; n++)
                    {
                        CoreInfo c = new CoreInfo
                        {
                            PlanetId = r.ReadInt32(),
                            Ignited = r.ReadBoolean(),
                            Anchor = r.ReadBoolean(),
                            Emergency = r.ReadBoolean(),
                            Tier = r.ReadByte(),
                            DesiredTier = r.ReadByte()
                        };
                        // 旧版三档 → 现六档
                        if (ver < 14)
                        {
                            // Version 14 moved from three tiers to six, so old tiers double: old 2
                            // becomes 4 and old 3 becomes 6. DesiredTier is kept at 1 or above.
                            c.Tier = Mathf.Clamp(c.Tier * 2, 0, 6);
                            c.DesiredTier = Mathf.Clamp(c.DesiredTier * 2, 1, 6);
                        }
                        if (hasPhase)
                        {
                            c.Phase = r.ReadByte();
                            c.PhaseT = r.ReadSingle();
                            c.PhaseDur = r.ReadSingle();
                            c.ShieldCover = r.ReadSingle();
                            c.Spin = r.ReadSingle();
                            c.Built = r.ReadBoolean();
                        }
                        c.RunTicks = r.ReadInt64();
                        c.TotalAm = r.ReadInt64();
                        c.TotalPh = r.ReadInt64();
                        c.TotalSugar = r.ReadInt64();
                        c.Status = r.ReadString();
                        if (!hasPhase)
                        {
                            // Saves without phase data have no animation state. Ignited cores
                            // resume fully built and stable at their tier's spin; others stay at
                            // phase 0.
                            c.Phase = c.Ignited ? 4 : 0;
                            c.ShieldCover = c.Ignited ? 1f : 0f;
                            c.Spin = c.Ignited ? C.TierSpinMult[Mathf.Clamp(c.Tier, 1, 6)] : 1f;
                            c.Built = c.Ignited;
                        }
                        // Phase is normalised against Ignited: an ignited record at phase 0
                        // restarts the ring build, and a stopped record is always at phase 0.
                        if (c.Phase < C.PhaseIdle || c.Phase > C.PhaseRun) c.Phase = C.PhaseIdle;
                        if (c.Ignited && c.Phase == C.PhaseIdle) c.Phase = C.PhaseRing;
                        if (!c.Ignited) c.Phase = C.PhaseIdle;
                        if (c.Spin < 1f) c.Spin = 1f;
                        if (hasReserve)
                        {
                            c.ResAm = r.ReadInt64();
                            c.ResPh = r.ReadInt64();
                            // Before version 6, five sugar slots were stored. Slots beyond the
                            // current count are still read, summed into dropped, and keep the
                            // stream aligned.
                            int slots = ver >= 6 ? c.ResSugar.Length : 5;
                            long dropped = 0;
                            for (int k = 0; k < slots; k++)
                            {
                                long v = r.ReadInt64();
                                if (k < c.ResSugar.Length) c.ResSugar[k] = v;
                                else dropped += v;
                            }
                            if (dropped > 0)
                                Plugin.Log.LogInfo("读档: 行星 " + c.PlanetId + " 的旧五色糖 " + dropped.ToString("N0") + " 件随版本升级作废（现在只认宇宙矩阵）");
                            c.AutoFeed = r.ReadBoolean();
                            // Version 6 alone stored an extra flag, which is read and discarded.
                            if (ver == 6) r.ReadBoolean();
                        }
                        if (ver >= 4 && ver < 7)
                        {
                            // Versions 4 to 6 held a flag and a table of int pairs, which are
                            // skipped.
                            r.ReadBoolean();
                            int legacy = r.ReadInt32();
                            for (int k = 0; k < legacy; k++) { r.ReadInt32(); r.ReadInt32(); }
                        }
                        if (c.DesiredTier < 1) c.DesiredTier = 1;
                        if (c.DesiredTier > 6) c.DesiredTier = 6;
                        if (ver >= 8)
                        {
                            c.StationId = r.ReadInt32();
                            c.StationEntityId = r.ReadInt32();
                            c.StationDone = r.ReadBoolean();
                        }
                        if (ver >= 9) c.Standby = r.ReadBoolean();
                        else c.Standby = !c.Ignited && c.Built;
                        if (ver >= 10)
                        {
                            c.HubPowerPool = r.ReadDouble();
                            c.HubEnergyOut = r.ReadInt64();
                            c.HubFuelTaken = r.ReadInt64();
                            // Hub pools outside 0..2e9 are reset to 0.
                            if (c.HubPowerPool < 0 || c.HubPowerPool > 2e9) c.HubPowerPool = 0;
                        }
                        if (ver >= 11)
                        {
                            c.RerollCount = r.ReadInt32();
                            c.PityEpic = r.ReadInt32();
                            c.LastRoll = r.ReadString();
                            c.LastRollGrade = r.ReadByte();
                            c.LastRollTier = r.ReadByte();
                        }
                        if (ver >= 12)
                        {
                            c.GrowT = r.ReadSingle();
                            c.GrowDur = r.ReadSingle();
                            c.GrowTarget = ReadIntTable(r);
                            if (c.GrowDur < 0f || c.GrowDur > 3600f) c.GrowDur = 0f;
                            if (c.GrowT < 0f) c.GrowT = 0f;
                        }
                        if (ver >= 13) c.VeinBase = ReadIntTable(r);
                        // Older saves take the current save multiplier.
                        c.SaveMult = ver >= 14 ? r.ReadSingle() : SaveMultiplier;
                        if (c.SaveMult <= 0.0001f) c.SaveMult = SaveMultiplier;
                        // Saves before version 15 have no PaidTier. An anchored core is assumed to
                        // have paid its DesiredTier; otherwise nothing is recorded.
                        c.PaidTier = ver >= 15 ? Mathf.Clamp(r.ReadByte(), 0, 6) : (c.Anchor ? Mathf.Clamp(c.DesiredTier, 0, 6) : 0);
                        c.RerollRollCount = ver >= 16 ? Math.Max(0, r.ReadInt32()) : 0;
                        Cores[c.PlanetId] = c;
                    }
                }
                else
                {
                    // Version 1 and below: only ids, flags and tiers are kept, and the rest is
                    // read and dropped. A read error ends the loop after the last complete record.
                    for (int n = 0; n < count; n++)
                    {
                        try
                        {
                            int pid = r.ReadInt32();
                            r.ReadInt32();
                            bool ignited = r.ReadBoolean();
                            bool anchor = r.ReadBoolean();
                            bool emergency = r.ReadBoolean();
                            int tier = r.ReadByte();
                            int desired = r.ReadByte();
                            r.ReadInt64(); r.ReadInt64(); r.ReadInt64(); r.ReadInt64();
                            r.ReadString();
                            Cores[pid] = new CoreInfo { PlanetId = pid, Ignited = ignited, Anchor = anchor, Emergency = emergency, Tier = tier, DesiredTier = Mathf.Clamp(desired, 1, 6), Status = "由旧档迁移" };
                        }
                        catch { break; }
                    }
                }
                Plugin.Log.LogInfo("读档: 恢复 " + Cores.Count + " 颗行星的时空场");
            }
            catch (Exception e) { Plugin.Log.LogWarning("读档失败（可忽略，按未开启处理）: " + e.Message); }
        }

        // 读一张 int 表；长度不合理时跳过并返回 null
        private static int[] ReadIntTable(BinaryReader r)
        {
            int len = r.ReadInt32();
            // Only tables of 2 to 8191 entries are kept. A length of 0 or 1 returns null after
            // consuming its entries.
            if (len > 1 && len < 8192)
            {
                int[] t = new int[len];
                for (int k = 0; k < len; k++) t[k] = r.ReadInt32();
                return t;
            }
            for (int k = len; k > 0 && k < 8192; k--) r.ReadInt32();
            return null;
        }

        // ====================== 联机同步 ======================

        internal static void ExportSync(BinaryWriter w)
        {
            // Sync version 1 carries more than the save does: shield readings, regen statistics,
            // four per-type arrays and hub state, so a peer can display them without computing
            // anything.
            w.Write(1);
            w.Write(Cores.Count);
            foreach (CoreInfo c in Cores.Values)
            {
                w.Write(c.PlanetId);
                w.Write(c.Ignited);
                w.Write(c.Anchor);
                w.Write(c.Emergency);
                w.Write((byte)c.Tier);
                w.Write((byte)c.DesiredTier);
                w.Write((byte)Mathf.Clamp(c.PaidTier, 0, 255));
                w.Write((byte)c.Phase);
                w.Write(c.PhaseT);
                w.Write(c.PhaseDur);
                w.Write(c.ShieldCover);
                w.Write(c.Spin);
                w.Write(c.Built);
                w.Write(c.ShieldRatio);
                w.Write(c.FieldShield);
                w.Write(c.VanillaShield);
                w.Write(c.ShieldFill);
                w.Write(c.ShieldGenerators);
                w.Write(c.RunTicks);
                w.Write(c.TotalAm);
                w.Write(c.TotalPh);
                w.Write(c.TotalSugar);
                w.Write(c.Status ?? "");
                w.Write(c.ResAm);
                w.Write(c.ResPh);
                for (int k = 0; k < c.ResSugar.Length; k++) w.Write(c.ResSugar[k]);
                w.Write(c.AutoFeed);
                w.Write(c.RegenVeins);
                w.Write(c.RegenTotal);
                w.Write(c.RegenAddPerSec);
                w.Write(c.RegenCapped);
                w.Write(c.RegenSample);
                w.Write(c.TotalVeinAmount);
                w.Write(c.RegenTargetTotal);
                w.Write(c.RegenAddedTotal);
                // Each per-type array is sent as exactly 16 entries, and ImportSync reads the same
                // 16.
                for (int k = 0; k < 16; k++) w.Write(c.VeinCount[k]);
                for (int k = 0; k < 16; k++) w.Write(c.VeinHit[k]);
                for (int k = 0; k < 16; k++) w.Write(c.VeinSkip[k]);
                for (int k = 0; k < 16; k++) w.Write(c.VeinAdd[k]);
                w.Write(c.RerollCount);
                w.Write(c.RerollRollCount);
                w.Write(c.PityEpic);
                w.Write(c.LastRoll ?? "");
                w.Write((byte)c.LastRollGrade);
                w.Write((byte)c.LastRollTier);
                w.Write(c.GrowT);
                w.Write(c.GrowDur);
                int growLen = c.GrowTarget != null ? c.GrowTarget.Length : 0;
                w.Write(growLen);
                for (int k = 0; k < growLen; k++) w.Write(c.GrowTarget[k]);
                w.Write(c.StationId);
                w.Write(c.StationEntityId);
                w.Write(c.StationDone);
                w.Write(c.HubPowerPool);
                w.Write(c.HubEnergyOut);
                w.Write(c.HubFuelTaken);
                w.Write(c.HubPowered);
                w.Write((byte)c.HubFuelKind);
                w.Write(c.HubFuelPerMin);
                w.Write(c.Standby);
                w.Write(c.SaveMult);
            }
        }

        internal static void ImportSync(BinaryReader r)
        {
            int ver = r.ReadInt32();
            // The version is checked before Cores is touched, so a mismatched packet leaves the
            // current records intact.
            if (ver != 1) throw new InvalidDataException("同步格式版本不符: " + ver);
            int count = r.ReadInt32();
            // A copy of the old records is kept so local-only fields can be carried over below.
            Dictionary<int, CoreInfo> old = new Dictionary<int, CoreInfo>(Cores);
            Cores.Clear();
            for (int n = 0; n < count; n++)
            {
                CoreInfo c = new CoreInfo();
                c.PlanetId = r.ReadInt32();
                c.Ignited = r.ReadBoolean();
                c.Anchor = r.ReadBoolean();
                c.Emergency = r.ReadBoolean();
                c.Tier = r.ReadByte();
                c.DesiredTier = r.ReadByte();
                c.PaidTier = r.ReadByte();
                c.Phase = r.ReadByte();
                c.PhaseT = r.ReadSingle();
                c.PhaseDur = r.ReadSingle();
                c.ShieldCover = r.ReadSingle();
                c.Spin = r.ReadSingle();
                c.Built = r.ReadBoolean();
                c.ShieldRatio = r.ReadSingle();
                c.FieldShield = r.ReadSingle();
                c.VanillaShield = r.ReadSingle();
                c.ShieldFill = r.ReadSingle();
                c.ShieldGenerators = r.ReadInt32();
                c.RunTicks = r.ReadInt64();
                c.TotalAm = r.ReadInt64();
                c.TotalPh = r.ReadInt64();
                c.TotalSugar = r.ReadInt64();
                c.Status = r.ReadString();
                c.ResAm = r.ReadInt64();
                c.ResPh = r.ReadInt64();
                for (int k = 0; k < c.ResSugar.Length; k++) c.ResSugar[k] = r.ReadInt64();
                c.AutoFeed = r.ReadBoolean();
                c.RegenVeins = r.ReadInt32();
                c.RegenTotal = r.ReadInt32();
                c.RegenAddPerSec = r.ReadInt32();
                c.RegenCapped = r.ReadInt32();
                c.RegenSample = r.ReadInt32();
                c.TotalVeinAmount = r.ReadInt64();
                c.RegenTargetTotal = r.ReadInt64();
                c.RegenAddedTotal = r.ReadInt64();
                for (int k = 0; k < 16; k++) c.VeinCount[k] = r.ReadInt32();
                for (int k = 0; k < 16; k++) c.VeinHit[k] = r.ReadInt32();
                for (int k = 0; k < 16; k++) c.VeinSkip[k] = r.ReadInt32();
                for (int k = 0; k < 16; k++) c.VeinAdd[k] = r.ReadInt32();
                c.RerollCount = r.ReadInt32();
                c.RerollRollCount = r.ReadInt32();
                c.PityEpic = r.ReadInt32();
                c.LastRoll = r.ReadString();
                c.LastRollGrade = r.ReadByte();
                c.LastRollTier = r.ReadByte();
                c.GrowT = r.ReadSingle();
                c.GrowDur = r.ReadSingle();
                int growLen = r.ReadInt32();
                if (growLen > 0)
                {
                    // A table above 8192 entries aborts the import with an exception.
                    if (growLen > 8192) throw new InvalidDataException("目标表过大: " + growLen);
                    int[] t = new int[growLen];
                    for (int k = 0; k < growLen; k++) t[k] = r.ReadInt32();
                    c.GrowTarget = t;
                }
                c.StationId = r.ReadInt32();
                c.StationEntityId = r.ReadInt32();
                c.StationDone = r.ReadBoolean();
                c.HubPowerPool = r.ReadDouble();
                c.HubEnergyOut = r.ReadInt64();
                c.HubFuelTaken = r.ReadInt64();
                c.HubPowered = r.ReadBoolean();
                c.HubFuelKind = r.ReadByte();
                c.HubFuelPerMin = r.ReadDouble();
                c.Standby = r.ReadBoolean();
                c.SaveMult = r.ReadSingle();
                // 本地的表现/计时状态沿用旧对象
                CoreInfo prev;
                // Fields never sent, such as the base period, timers and local accumulators, are
                // copied from the planet's previous record. A planet seen for the first time
                // starts them at defaults.
                if (old.TryGetValue(c.PlanetId, out prev))
                {
                    c.BasePeriod = prev.BasePeriod;
                    c.VeinSynced = prev.VeinSynced;
                    c.ModelCheckAcc = prev.ModelCheckAcc;
                    c.BgWas = prev.BgWas;
                    c.HubStarveT = prev.HubStarveT;
                    c.StationT = prev.StationT;
                    c.BaseT = prev.BaseT;
                    c.GrowLastSum = prev.GrowLastSum;
                    c.RegenLogAcc = prev.RegenLogAcc;
                }
                Cores[c.PlanetId] = c;
            }
        }

        internal static void BuildVeinAmounts(int planetId, out int[] ids, out int[] amounts)
        {
            ids = new int[0];
            amounts = new int[0];
            PlanetFactory f = FactoryOf(planetId);
            if (f == null || f.veinPool == null) return;
            int cursor = f.veinCursor;
            if (cursor <= 0 || cursor > f.veinPool.Length) cursor = f.veinPool.Length;
            List<int> idList = new List<int>(cursor);
            List<int> amtList = new List<int>(cursor);
            // Only live veins are listed; ids and amounts are parallel arrays of equal length.
            for (int v = 1; v < cursor; v++)
            {
                if (f.veinPool[v].id != v) continue;
                idList.Add(v);
                amtList.Add(f.veinPool[v].amount);
            }
            ids = idList.ToArray();
            amounts = amtList.ToArray();
        }

        internal static void ApplyVeinAmounts(int planetId, int[] ids, int[] amounts)
        {
            if (ids == null || amounts == null) return;
            PlanetFactory f = FactoryOf(planetId);
            if (f == null || f.veinPool == null) return;
            VeinData[] pool = f.veinPool;
            VeinData[] dataPool = f.planet != null && f.planet.data != null ? f.planet.data.veinPool : null;
            VeinGroup[] groups = f.veinGroups;
            // Arrays of different lengths are cut to the shorter one; unknown or stale ids are
            // skipped.
            int n = Math.Min(ids.Length, amounts.Length);
            bool changed = false;
            for (int i = 0; i < n; i++)
            {
                int v = ids[i];
                if (v <= 0 || v >= pool.Length || pool[v].id != v) continue;
                int was = pool[v].amount;
                int now = amounts[i];
                if (was == now) continue;
                changed = true;
                pool[v].amount = now;
                if (dataPool != null && v < dataPool.Length && dataPool[v].id == v) dataPool[v].amount = now;
                int gi = pool[v].groupIndex;
                // Group totals change by the difference; SummarizeVeinGroups then runs once if
                // anything changed.
                if (groups != null && gi > 0 && gi < groups.Length) groups[gi].amount += now - was;
                try { SyncVeinVisual(f, v); } catch { }
            }
            if (changed)
            {
                try { if (f.planet != null) f.planet.SummarizeVeinGroups(); } catch { }
            }
        }

        // 房主端抽取矿脉重构方案（扣黑雾矩阵）
        internal static bool HostRoll(int planetId, out RollResult roll, out string message)
        {
            roll = null;
            message = null;
            CoreInfo info = Ensure(planetId);
            if (FeatureDisabled) { message = "本档无限资源，功能已禁用"; return false; }
            // Rolling needs a field in stable running (FullOnline) and a loaded factory on this
            // side.
            if (!info.FullOnline) { message = "时空场未进入稳定运行"; return false; }
            PlanetFactory f = FactoryOf(planetId);
            if (f == null) { message = "该行星未加载：需要房主先进入这颗星球"; return false; }
            // Sandbox rolls are free; otherwise the price follows RerollRollCount.
            long cost = SandboxMode ? 0L : RerollFogCost(info.RerollRollCount);
            if (cost > 0)
            {
                long have = RerollItemHave(f, C.DarkFogMatrixId);
                if (have < cost) { message = "黑雾矩阵不足：需要 " + Short(cost) + "，本星只有 " + Short(have); return false; }
            }
            // The seed mixes the tick clock, the planet id and the roll count, so repeated rolls
            // on one planet differ.
            int seed = Environment.TickCount * 31 + planetId * 7919 + info.RerollRollCount * 104729;
            // The roll is made before payment. If the take falls short, the method returns false
            // before either the roll count or the pity counter advances.
            RollResult result = VeinReroll.Roll(info.Tier, info.PityEpic, seed);
            if (cost > 0)
            {
                long taken = TakeRerollItem(f, C.DarkFogMatrixId, cost);
                if (taken < cost) { message = "黑雾矩阵不足：只扣到 " + Short(taken) + "/" + Short(cost); return false; }
            }
            info.RerollRollCount++;
            // PityEpic counts rolls since the last result with Pity set, and resets to 0 on such a
            // result.
            info.PityEpic = result.Pity ? 0 : info.PityEpic + 1;
            roll = result;
            message = cost > 0 ? "已付 " + Short(cost) + " 黑雾矩阵 · 开奖中…" : "沙盒免料 · 开奖中…";
            Plugin.Log.LogInfo("[联机] 房主为行星 " + planetId + " 抽取: " + result.Summary);
            return true;
        }

        // 房主端落地重构方案（成功后扣物质重组器）
        internal static bool HostApply(int planetId, RollResult roll, out RollResult updated, out string message)
        {
            updated = null;
            message = null;
            if (roll == null) { message = "抽签结果缺失"; return false; }
            CoreInfo info = Ensure(planetId);
            if (FeatureDisabled) { message = "本档无限资源，功能已禁用"; return false; }
            if (!info.FullOnline) { message = "时空场未进入稳定运行"; return false; }
            PlanetFactory f = FactoryOf(planetId);
            if (f == null) { message = "该行星未加载：需要房主先进入这颗星球"; return false; }
            if (f.planet == null || f.planet.data == null) { message = "星球地形数据未加载"; return false; }
            // Uses RerollCount, not the roll counter, so applying has its own price progression.
            long cost = SandboxMode ? 0L : RerollRecombinerCost(info.RerollCount);
            if (cost > 0)
            {
                long have = RerollItemHave(f, C.RerollRecombinerId);
                if (have < cost) { message = "物质重组器不足：需要 " + Short(cost) + "，本星只有 " + Short(have); return false; }
            }
            bool ok;
            string why;
            // An exception in Apply counts as failure. Items are taken only after a successful
            // apply, so a failed reconstruction costs nothing.
            try { ok = VeinReroll.Apply(f, info, roll, out why); }
            catch (Exception e)
            {
                Plugin.Log.LogError("[联机] 房主落地异常: " + e);
                ok = false;
                why = e.Message;
            }
            if (!ok) { message = "重构失败：" + (why ?? "未知原因") + "（未扣料）"; return false; }
            if (cost > 0)
            {
                long taken = TakeRerollItem(f, C.RerollRecombinerId, cost);
                // A shortfall after success is only logged, and the reconstruction stays.
                if (taken < cost) Plugin.Log.LogWarning("[联机] 物质重组器只扣到 " + taken + "/" + cost + "（落地已成功，记一笔）");
            }
            updated = roll;
            message = "重构完成：" + roll.Slots.Count + " 种矿 · 品质 ×" + roll.Quality.ToString("0.00") + " · 矿脉开始生长"
                + (cost > 0 ? "　-" + Short(cost) + " 物质重组器" : "（沙盒免料）");
            Plugin.Log.LogInfo("[联机] 房主为行星 " + planetId + " 落地重构: " + roll.Summary);
            return true;
        }

        public static void Clear()
        {
            // Resets all static state except the ring ID cache and its log flag, which depend only
            // on the item table.
            Cores.Clear();
            ResetMultiplier();
            _disabledApplied = false;
            _started = false;
            Warned.Clear();
        }

        /// <summary>
        /// Clamped, so the result always reads between 0% and 100%.
        /// </summary>
        private static string Pct(float v) { return (Mathf.Clamp01(v) * 100f).ToString("0") + "%"; }

        public static string Short(long n)
        {
            // Examples: 250,000,000 gives "2.5 亿", 123,456 gives "12.3 万" and 9,999 gives "9,999".
            // Negative values fall through to the plain format.
            if (n >= 100000000L) return (n / 1e8).ToString("0.##") + " 亿";
            if (n >= 10000L) return (n / 10000d).ToString("0.#") + " 万";
            return n.ToString("N0");
        }
    }
}
