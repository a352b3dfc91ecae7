/*
 * Finds or builds one high-altitude interstellar logistics station per planet, records its ids in
 * the planet's CoreInfo, and keeps it in the state the mod expects. Ensure builds the station
 * through the game's entity API, names it, seeds one demand slot and precharges it. Maintain is
 * fed a frame delta and does its work every 0.5 s: it re-finds the hub, strips the stock model and
 * collider, clears the no-power sign and nearby stray prebuilds, and audits for conflicts every 60
 * s. Hub entities are remembered in a static set keyed by planet and entity id, and
 * ShouldStayHidden and IsHubEntity check that set alongside an altitude test. Per-planet
 * bookkeeping lives in static collections that every call shares.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ResonanceCore
{
    /// <summary>
    /// 轨道物流枢纽：建在高空的星际物流站，原版模型从渲染里撤掉，外观由模组接管。
    /// 本类负责建站、找站、日常维护、冲突自检和打开原版站窗口。
    /// </summary>
    internal static class SpaceStation
    {
        /// <summary>自定义建筑名字（额外信息字段）的默认值。</summary>
        public const string DefaultName = "轨道物流枢纽 Ω";

        /// <summary>
        /// Capacity that SeedSlots passes to SetStationStorage for each seeded slot.
        /// </summary>
        private const int SeedSlotMax = 200;

        /// <summary>
        /// Cached result of Proto's scan; stays null if the scan found no match.
        /// </summary>
        static ItemProto _proto;
        /// <summary>
        /// SeedSlots puts entry i into slot i, so this single entry seeds only slot 0.
        /// </summary>
        static readonly int[] SeedItems = { C.AntimatterItem }; // 仅反物质

        /// <summary>
        /// Set once Proto has walked a loaded item table, so a failed scan is not repeated. It
        /// stays false while the table is not loaded yet, which lets a later call try again.
        /// </summary>
        static bool _scanned;

        /// <summary>
        /// Per planet id, seconds in a row that Find has missed the hub. Maintain adds to it in
        /// fixed 0.5 s steps.
        /// </summary>
        static readonly Dictionary<int, float> _missT = new Dictionary<int, float>();
        /// <summary>
        /// Hub entities packed with Key(planetId, eid). Remember fills it, and ShouldStayHidden and
        /// IsHubEntity read it; nothing in this class removes entries.
        /// </summary>
        static readonly HashSet<long> _ourEids = new HashSet<long>();
        /// <summary>
        /// Planet ids for which ShouldStayHidden has already logged, so it logs once per planet.
        /// </summary>
        static readonly HashSet<int> _hideLogged = new HashSet<int>();
        /// <summary>
        /// Per planet id, seconds until Maintain next calls AuditConflict. A missing entry reads as
        /// 0, so the first tick audits at once.
        /// </summary>
        static readonly Dictionary<int, float> _auditT = new Dictionary<int, float>();

        /// <summary>星际物流站的原型。</summary>
        public static ItemProto Proto()
        {
            // A cached prototype is returned at once. If LDB or its item array is not loaded yet,
            // the method returns null without marking the scan done, so a later call can try
            // again.
            if (_proto != null) return _proto;
            var all = LDB.items != null ? LDB.items.dataArray : null;
            if (all == null) return null;
            if (_scanned) return null; // 只扫一次；扫不到也不反复扫

            _scanned = true;
            for (int i = 0; i < all.Length; i++)
            {
                var it = all[i];
                if (it == null || it.prefabDesc == null) continue;
                // Takes the first item whose prefab is an interstellar station, is neither kind of
                // collector, and is an entity; later matches are ignored.
                if (it.prefabDesc.isStellarStation && !it.prefabDesc.isCollectStation && !it.prefabDesc.isVeinCollector && it.IsEntity)
                {
                    _proto = it;
                    Plugin.Log.LogInfo($"[枢纽] 星际物流站原型: {it.ID} {it.name} 槽 {it.prefabDesc.stationMaxItemKinds} 运输机 {it.prefabDesc.stationMaxDroneCount} 飞船 {it.prefabDesc.stationMaxShipCount}");
                    break;
                }
            }
            if (_proto == null) Plugin.Log.LogWarning("[枢纽] LDB 里没找到星际物流站原型");
            return _proto;
        }

        /// <summary>
        /// Limits the model-removal warning to one for the whole session, across all planets.
        /// </summary>
        static bool _hideWarned;

        /// <summary>把原版站的模型从渲染里拿掉。</summary>
        public static bool ParkVanillaModel(PlanetFactory f, int eid)
        {
            // Returns true only when it actually removes something. A stale slot or an already
            // zeroed modelId returns false, so after one success later calls return false;
            // Maintain relies on this together with _parked to log once.
            if (f == null || f.entityPool == null) return false;
            if (eid <= 0 || eid >= f.entityPool.Length) return false;
            EntityData ed = f.entityPool[eid];
            if (ed.id != eid || ed.modelId <= 0) return false;
            try
            {
                // The GPU instance is removed only when the model index is valid, but modelId is
                // cleared in both cases, so the check above stops the next call.
                if (ed.modelIndex >= 0)
                    GameMain.gpuiManager.RemoveModel(ed.modelIndex, ed.modelId, true);
                f.entityPool[eid].modelId = 0;
                // 碰撞体也一并撤。
                int ci = f.entityPool[eid].colliderId;
                // Collider removal is best effort: a failure leaves colliderId unchanged and still
                // lets the method return true.
                if (ci > 0 && f.planet != null && f.planet.physics != null)
                {
                    try { f.planet.physics.RemoveColliderData(ci); f.entityPool[eid].colliderId = 0; }
                    catch { }
                }
                return true;
            }
            catch (Exception ex)
            {
                // 失败只提示一次。
                if (!_hideWarned)
                {
                    _hideWarned = true;
                    Plugin.Log.LogWarning($"[枢纽] 移除原版站模型失败（外观会露出原版柱子）: {ex.Message}");
                }
                return false;
            }
        }

        /// <summary>枢纽的自动维护：补部署、补槽位，并在被拆掉后回到待补状态。</summary>
        public static void Maintain(PlanetFactory f, CoreInfo info, float dt)
        {
            // Counts info.BaseT down by dt and does its work only when the count reaches zero,
            // then resets it to 0.5 s. Every timer below therefore moves in fixed 0.5 s steps; at
            // 60 fps (dt ≈ 0.0167) the body runs about every 30 frames.
            if (info == null) return;
            info.BaseT -= dt;
            if (info.BaseT > 0) return;
            info.BaseT = 0.5f;

            // Nothing is maintained until a hub has been built or an id has been recorded.
            if (!info.StationDone && info.StationId <= 0) return;
            if (f == null || f.transport == null) return;

            StationComponent st = Find(f, info);
            if (st == null)
            {
                // 玩家拆掉了。注意 Find 也可能因为站组件还没加载而暂时查不到——要防抖，连续 8 秒不见了才算拆了。
                float t;
                // A missing entry reads as 0. At 0.5 s per tick, the 16th miss in a row reaches 8
                // s and the hub counts as gone; any tick where Find succeeds resets the count at
                // the Remove below.
                _missT.TryGetValue(info.PlanetId, out t);
                t += 0.5f;
                _missT[info.PlanetId] = t;
                if (t < 8f) return;
                Plugin.Log.LogInfo($"[枢纽] 行星 {info.PlanetId} 的物流枢纽已连续 8 秒不存在（玩家拆除）");
                // Both ids are zeroed but StationDone is left as it is, so if it is set, later
                // ticks keep calling Find through its altitude and name passes.
                info.StationId = 0;
                info.StationEntityId = 0;
                _missT.Remove(info.PlanetId);
                // Clears the whole _parked set, so the model-removed log line can print again for
                // any planet.
                _parked.Clear();
                return;
            }
            _missT.Remove(info.PlanetId);

            // Keeps the cached slot id in step with the station actually found, so Find's first
            // pass hits next time.
            if (info.StationId != st.id) info.StationId = st.id;
            if (st.entityId > 0)
            {
                info.StationEntityId = st.entityId;
                // Registering the entity lets IsHubEntity and ShouldStayHidden recognise it even
                // below their altitude threshold.
                Remember(info.PlanetId, st.entityId);
            }

            // The steps below all index entityPool by entityId, so they need a positive id.
            if (st.entityId <= 0) return;

            // 把原版站的模型从渲染里拿掉。
            if (ParkVanillaModel(f, st.entityId) && _parked.Add(info.PlanetId))
                Plugin.Log.LogInfo($"[枢纽] 行星 {info.PlanetId} 原版站模型已从渲染中移除（实体 {st.entityId}），外观由模组塔群接管");

            // These run on every tick: the no-power sign is cleared each time, stray prebuilds
            // within 45 m are removed, and DiagOnce logs only once per planet.
            SuppressNoPowerSign(f, st);
            ClearStrayPrebuilds(f, st, info.PlanetId);
            DiagOnce(f, st, info.PlanetId);

            // 电量低于上限的 8% 就预充一次。
            if (st.energyMax > 0 && st.energy < (long)(st.energyMax * C.HubInitEnergyPct) && _precharged.Add(info.PlanetId))
            {
                // _precharged makes this a one-time top-up per planet. For example, energyMax
                // 1,000,000 gives a threshold of 80,000; a later drop below it triggers no second
                // top-up through this path.
                Plugin.Log.LogInfo($"[枢纽] 行星 {info.PlanetId} 的站电量只有 {st.energy:N0}（低于启动水位），补一次出厂预充");
                Precharge(st);
            }

            // 冲突自检（每 60 秒一次）。
            float ta;
            // Starts at 0 for a new planet, so the first tick audits at once; after that, 60 s is
            // 120 ticks of 0.5 s.
            _auditT.TryGetValue(info.PlanetId, out ta);
            ta -= 0.5f;
            if (ta <= 0f)
            {
                ta = 60f;
                AuditConflict(f, st, info.PlanetId);
            }
            _auditT[info.PlanetId] = ta;
        }
        /// <summary>只做外观维护：登记实体、撤掉原版模型、压掉缺电标志。</summary>
        public static void MaintainVisual(PlanetFactory f, CoreInfo info, float dt)
        {
            // Shares the info.BaseT countdown with Maintain, so calling both for one CoreInfo
            // splits the 0.5 s ticks between them. This path has no miss debounce, prebuild
            // clearing, precharge or audit; a missing hub just returns.
            if (info == null) return;
            info.BaseT -= dt;
            if (info.BaseT > 0) return;
            info.BaseT = 0.5f;

            if (!info.StationDone && info.StationId <= 0) return;
            if (f == null || f.transport == null) return;

            StationComponent st = Find(f, info);
            if (st == null || st.entityId <= 0) return;

            Remember(info.PlanetId, st.entityId);
            // The result is ignored; after the first success, later calls return false because
            // modelId is already 0.
            ParkVanillaModel(f, st.entityId);
            SuppressNoPowerSign(f, st);
        }


        /// <summary>
        /// 行星端枢纽实体是否应保持不渲染。
        /// 判据两条取或：实体是星际站原型且离地超过 1.3 倍半径；或实体登记过是枢纽。
        /// </summary>
        public static bool ShouldStayHidden(PlanetFactory f, int eid)
        {
            // Any exception, including one from Proto or from pool access, gives false, so the
            // entity keeps its normal rendering.
            try
            {
                if (f == null || f.entityPool == null) return false;
                if (eid <= 0 || eid >= f.entityPool.Length) return false;
                if (f.entityPool[eid].id != eid) return false;
                ItemProto proto = Proto();
                if (proto == null) return false;
                // Only entities of the interstellar station prototype can qualify.
                if (f.entityPool[eid].protoId != proto.ID) return false;
                PlanetData pd = f.planet;
                if (pd == null) return false;
                bool ours = false;
                // 离地足够高（超过 1.3 倍半径）就是枢纽。
                float alt = f.entityPool[eid].alt;
                // alt is measured from the planet center. With realRadius 200 the threshold is
                // 260: an entity at alt 300 counts, while one at 250 counts only if it was
                // registered.
                if (alt > pd.realRadius * 1.3f) ours = true;
                // 也认登记过的枢纽实体。
                if (!ours && _ourEids.Contains(Key(pd.id, eid)))
                    ours = true;
                // _hideLogged.Add returns false after the first time, so this line is logged once
                // per planet.
                if (ours && _hideLogged.Add(pd.id))
                    Plugin.Log.LogInfo($"[枢纽] 行星 {pd.id} 的原版站实体不建立渲染（实体 {eid}，alt {alt:0.0} m，半径 {pd.realRadius:0.0} m）——外观由模组建筑接管");
                return ours;
            }
            catch { return false; }
        }

        /// <summary>
        /// Puts the planet id in the upper 32 bits and the entity id, cast to uint so it is not
        /// sign-extended, in the lower 32. For example, planet 103 and eid 5 give 103 × 2^32 + 5 =
        /// 442381631493.
        /// </summary>
        static long Key(int planetId, int eid)
        {
            return ((long)planetId << 32) | (uint)eid;
        }

        /// <summary>把枢纽实体登记进集合。</summary>
        public static void Remember(int planetId, int eid)
        {
            // Non-positive ids are skipped, so zeroed or unset values never enter the set; the
            // HashSet absorbs duplicates.
            if (planetId <= 0 || eid <= 0) return;
            _ourEids.Add(Key(planetId, eid));
        }

        // 清掉枢纽附近残留的原版站"待建幽灵"（预构建）。
        // 范围卡在 45 m 内且必须是星际站原型。
        static readonly HashSet<int> _auditClean = new HashSet<int>();
        /// <summary>
        /// Planet ids that Maintain's low-energy check has already topped up.
        /// </summary>
        static readonly HashSet<int> _precharged = new HashSet<int>();

        /// <summary>
        /// Needs at least one used prebuild slot past slot 0 and a valid hub entity. It compares
        /// squared distances, so no square root is taken: a prebuild 40 m away gives 1600 ≤ 2025
        /// and is removed, while one 50 m away gives 2500 and is kept.
        /// </summary>
        static void ClearStrayPrebuilds(PlanetFactory f, StationComponent st, int planetId)
        {
            if (f == null || f.prebuildPool == null || f.prebuildCursor <= 1) return;
            if (st.entityId <= 0 || st.entityId >= f.entityPool.Length) return;
            ItemProto proto = Proto();
            if (proto == null) return;

            Vector3 p = f.entityPool[st.entityId].pos;
            const float rr = 45f * 45f;
            // Stopping at the smaller of cursor and pool length keeps a cursor past the array from
            // indexing out of range.
            int over = Mathf.Min(f.prebuildCursor, f.prebuildPool.Length);

            for (int i = 1; i < over; i++) // 0 号保留不用
            {
                // A slot whose id differs from its index is free and is skipped.
                if (f.prebuildPool[i].id != i) continue;
                if (f.prebuildPool[i].protoId != proto.ID) continue;
                if ((f.prebuildPool[i].pos - p).sqrMagnitude > rr) continue;
                Plugin.Log.LogInfo($"[枢纽] 行星 {planetId} 广场上有原版站的「待建幽灵」（预构建 {i} @ {(f.prebuildPool[i].pos - p).magnitude:0.0} m），已清除");
                // Removal failures are swallowed; the log line above is written either way.
                try { f.RemovePrebuildWithComponents(i); }
                catch { }
            }
        }

        /// <summary>
        /// Planet ids that DiagOnce has already handled.
        /// </summary>
        static readonly HashSet<int> _diag = new HashSet<int>();
        /// <summary>首次确认到的站上，把外观残留原因打成一行，便于现场一眼判断哪条路径没清掉。</summary>
        static void DiagOnce(PlanetFactory f, StationComponent st, int planetId)
        {
            // HashSet.Add makes this once per planet. The planet is marked even when the entity
            // check below returns without logging.
            if (!_diag.Add(planetId)) return;
            if (st.entityId <= 0 || st.entityId >= f.entityPool.Length) return;
            int modelIndex = f.entityPool[st.entityId].modelId;
            int proto = 0;
            // Counts every live prebuild on the planet, of any prototype, not only those near the
            // hub.
            if (f.prebuildPool != null)
            {
                int ovr = Mathf.Min(f.prebuildCursor, f.prebuildPool.Length);
                for (int i = 1; i < ovr; i++)
                    if (f.prebuildPool[i].id == i) proto++;
            }
            Plugin.Log.LogInfo($"[枢纽] 行星 {planetId} 外观自检: 实体 {st.entityId} modelId={modelIndex} / 预构建总数={proto} / 原版外观{(modelIndex > 0 ? "仍在（本帧移除）" : "已不存在")}");
        }

        /// <summary>库里已有站的名字（额外信息字段）。读不到就空串。</summary>
        public static string NameOf(PlanetFactory f, StationComponent st)
        {
            // Never returns null: bad input, an entity out of range, a null read or an exception
            // all give an empty string. Find's name pass cannot match that against DefaultName.
            if (f == null || st == null || st.entityId <= 0) return "";
            if (f.entityPool == null || st.entityId >= f.entityPool.Length) return "";
            try { return f.ReadExtraInfoOnEntity(st.entityId) ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// 找行星上的枢纽：先按缓存的槽位核对，再按"离地很远的星际站"找，最后按名字匹配。
        /// </summary>
        public static StationComponent Find(PlanetFactory f, CoreInfo info)
        {
            // Three passes: cached slot, then altitude, then name. The cursor is an exclusive
            // upper bound, and zero, negative or out-of-array values fall back to the pool length.
            if (f == null || f.transport == null) return null;
            var pool = f.transport.stationPool;
            if (pool == null) return null;
            int cur = f.transport.stationCursor;
            if (cur <= 0 || cur > pool.Length) cur = pool.Length;

            // The cached slot is accepted only if it still holds a live interstellar station that
            // has an entity.
            if (info != null && info.StationId > 0 && info.StationId < cur)
            {
                var c = pool[info.StationId];
                if (c != null && c.id == info.StationId && c.isStellar && c.entityId > 0)
                    return c;
            }

            float farAlt = 0f;
            // This pass uses 1.1 × radius, while IsHubEntity uses 1.3 ×. With radius 200, a
            // station at alt 230 is found here but is not recognised by altitude there.
            if (f.planet != null) farAlt = f.planet.realRadius * 1.1f;

            if (farAlt > 0f && f.entityPool != null)
            {
                for (int i = 1; i < cur; i++)
                {
                    var c = pool[i];
                    if (c == null || c.id != i || !c.isStellar || c.entityId <= 0) continue;
                    if (c.entityId >= f.entityPool.Length || f.entityPool[c.entityId].id != c.entityId) continue;
                    // Returns the first high station in pool order, so when there are several, the
                    // lowest slot id wins.
                    if (f.entityPool[c.entityId].alt > farAlt) return c;
                }
            }

            // Runs only when info is given, and matches the name that Ensure writes.
            if (info != null)
            {
                for (int i = 1; i < cur; i++)
                {
                    var c = pool[i];
                    if (c == null || c.id != i || !c.isStellar) continue;
                    if (NameOf(f, c) == DefaultName) return c;
                }
            }
            return null;
        }

        /// <summary>实体是不是枢纽：星际站原型且在高空，或登记过。</summary>
        public static bool IsHubEntity(PlanetFactory f, int eid)
        {
            // Same test as ShouldStayHidden without the logging: prototype match, then altitude
            // above 1.3 × realRadius, then the registered set. Exceptions give false.
            try
            {
                if (f == null || f.entityPool == null || f.planet == null) return false;
                if (eid <= 0 || eid >= f.entityPool.Length) return false;
                if (f.entityPool[eid].id != eid) return false;
                ItemProto proto = Proto();
                if (proto == null) return false;
                if (f.entityPool[eid].protoId != proto.ID) return false;
                if (f.entityPool[eid].alt > f.planet.realRadius * 1.3f) return true;
                return _ourEids.Contains(Key(f.planet.id, eid));
            }
            catch { return false; }
        }

        /// <summary>站是不是枢纽。</summary>
        public static bool IsHubStation(PlanetFactory f, StationComponent st)
        {
            // Null stations and stations without an entity are rejected before the entity test.
            return st != null && st.entityId > 0 && IsHubEntity(f, st.entityId);
        }

        // ──────────────────────── 电量与供电 ────────────────────────

        /// <summary>把枢纽实体上的缺电标志清掉。</summary>
        public static void SuppressNoPowerSign(PlanetFactory f, StationComponent st)
        {
            // Only sign type 1 is reset to 0; other signs stay. Maintain and MaintainVisual call
            // this on every tick, so the sign is cleared again if it is set again.
            try
            {
                if (f == null || st == null) return;
                int eid = st.entityId;
                if (eid <= 0 || f.entitySignPool == null || eid >= f.entitySignPool.Length) return;
                if (f.entitySignPool[eid].signType == 1u)
                    f.entitySignPool[eid].signType = 0u;
            }
            catch { }
        }

        /// <summary>
        /// 冲突自检：电网、采集器、同星高空站、槽位与载具。
        /// 全部正常只在首次记一行；有冲突项每次都警告。
        /// </summary>
        public static void AuditConflict(PlanetFactory f, StationComponent st, int planetId)
        {
            // Maintain calls this every 60 s, and Ensure calls it once right after building. It
            // only reads state and logs; nothing is changed.
            if (f == null || st == null) return;
            try
            {
                // -1 means no consumer entry could be read; networkOk treats both that and 0 as
                // not connected.
                int sig = -1;
                try
                {
                    if (f.powerSystem != null && f.powerSystem.consumerPool != null &&
                        st.pcId > 0 && st.pcId < f.powerSystem.consumerPool.Length)
                        sig = f.powerSystem.consumerPool[st.pcId].networkId;
                }
                catch { }

                // Counts the other stellar stations on this planet that IsHubEntity accepts; the
                // log shows others + 1 as the total.
                int others = 0;
                if (f.transport != null && f.transport.stationPool != null && f.entityPool != null)
                {
                    int ovr = Mathf.Min(f.transport.stationCursor, f.transport.stationPool.Length);
                    for (int i = 1; i < ovr; i++)
                    {
                        var s2 = f.transport.stationPool[i];
                        if (s2 == null || s2.id != i) continue;
                        if (!s2.isStellar || s2.entityId <= 0 || s2.entityId >= f.entityPool.Length) continue;
                        if (s2.entityId == st.entityId) continue;
                        if (IsHubEntity(f, s2.entityId)) others++;
                    }
                }

                bool matrix = false;
                int amSlot = -1;
                // If several slots hold item 1122, amSlot ends as the last one.
                if (st.storage != null)
                    for (int i = 0; i < st.storage.Length; i++)
                    {
                        if (st.storage[i].itemId == 6006 && st.storage[i].max > 0) matrix = true; // 宇宙矩阵
                        if (st.storage[i].itemId == C.AntimatterItem) amSlot = i; // 反物质
                    }

                bool networkOk = (sig <= 0); // sig>0 即接入了电网
                // Any one of a grid connection, a collector flag, a vein-collector flag, another
                // hub, or a positive-max slot of item 6006 turns the result into a warning.
                bool allOk = networkOk && !st.isCollector && !st.isVeinCollector && others == 0 && !matrix;
                string line =
                    $"[枢纽] 冲突自检（行星 {planetId} / 站 {st.id}）: gid={st.gid} / 电网={(networkOk ? "独立(未接任何电网)" : $"已接入 networkId={sig} ← 会抽地表电")} / 采集器={(st.isCollector || st.isVeinCollector ? "是 ← 不该是" : "否")} / 同星高空站={others + 1}{(others > 0 ? " ← 重复部署" : "")} / 槽位=反物质 {(amSlot >= 0 ? $"{st.storage[amSlot].count}/{st.storage[amSlot].max}" : "无")}{(matrix ? " ＋宇宙矩阵 ← 老版本残留，建议手动清空" : "")} / 载具={st.idleDroneCount}+{st.workDroneCount}机 {st.idleShipCount}+{st.workShipCount}船";

                // A clean result is logged once per planet through _auditClean; a warning repeats
                // on every audit.
                if (allOk)
                {
                    // 全部正常只在首次记一行，免得刷屏。
                    if (_auditClean.Add(planetId)) Plugin.Log.LogInfo(line + " ✓");
                }
                else
                {
                    Plugin.Log.LogWarning(line + " ← 存在冲突项，见上文");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[枢纽] 冲突自检异常: {e.Message}");
            }
        }

        // ──────────────────────── 创建 ────────────────────────

        /// <summary>
        /// 若行星上还没有枢纽，就在给定位置建一座星际物流站；已有则登记并返回它。
        /// </summary>
        public static StationComponent Ensure(PlanetData planet, Vector3 pos, Quaternion rot, CoreInfo info)
        {
            // When Find locates a hub, this only syncs info, registers the entity and hides the
            // model, so calling it again does not build a second station.
            if (planet == null) return null;
            PlanetFactory f = planet.factory;
            if (f == null || f.transport == null) return null;

            StationComponent st = Find(f, info);
            if (st != null)
            {
                if (info != null)
                {
                    info.StationId = st.id;
                    info.StationEntityId = st.entityId;
                    info.StationDone = true;
                }
                // 即便走这里，也要登记 eid 并撤掉原版模型。
                if (st.entityId > 0)
                {
                    Remember(planet.id, st.entityId);
                    ParkVanillaModel(f, st.entityId);
                }
                return st;
            }

            // Building needs the planet's physics and a loaded factory.
            if (planet.physics == null || !planet.factoryLoaded) return null;
            ItemProto proto = Proto();
            if (proto == null) return null;

            // alt is set to the distance from the planet center, so a pos beyond 1.3 × realRadius
            // also passes IsHubEntity's altitude test.
            EntityData ed = new EntityData
            {
                protoId = (short)proto.ID,
                modelIndex = 0,
                pos = pos,
                rot = rot,
                alt = pos.magnitude,
                tilt = 0f,
                stateFlags = 0
            };

            int eid;
            // An exception and a non-positive id both end in null, with info left unchanged.
            try { eid = f.AddEntityDataWithComponents(ed, 0); }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[枢纽] 建实体异常: {e}");
                return null;
            }
            if (eid <= 0)
            {
                Plugin.Log.LogWarning($"[枢纽] 建实体失败（AddEntityDataWithComponents 返回 {eid}）");
                return null;
            }

            // The station id comes from the new entity; if no component exists, the method returns
            // before info is updated.
            int sid = f.entityPool[eid].stationId;
            if (sid <= 0 || f.transport.stationPool[sid] == null)
            {
                Plugin.Log.LogError($"[枢纽] 实体建好了但没生成 StationComponent，实体 id={eid}");
                return null;
            }
            StationComponent created = f.transport.stationPool[sid];

            // This is the name Find's last pass compares against; a write failure is ignored.
            try { f.WriteExtraInfoOnEntity(eid, DefaultName); } catch { }

            // Slots are seeded and energy is raised to 8% before the entity is registered and
            // hidden.
            SeedSlots(f, created);
            Precharge(created);

            Remember(planet.id, eid);
            ParkVanillaModel(f, eid);

            if (info != null)
            {
                info.StationId = sid;
                info.StationEntityId = eid;
                info.StationDone = true;
            }

            Plugin.Log.LogInfo($"[枢纽] 行星 {planet.id} 已建成星际物流站: 站 id={sid} 实体 id={eid} 站台半径 {pos.magnitude:0.0} m 起飞点半径 {created.droneDock.magnitude:0.0} m 星系槽 gid={created.gid} 运输机 {created.workDroneDatas.Length} 飞船 {created.workShipDatas.Length}");
            // An immediate audit; Maintain's 60 s timer runs on its own, separately from this.
            AuditConflict(f, created, planet.id);
            return created;
        }

        /// <summary>
        /// Planet ids for which Maintain has logged the model-removed line; the whole set is
        /// cleared when a hub goes missing.
        /// </summary>
        static readonly HashSet<int> _parked = new HashSet<int>();
        /// <summary>
        /// 出厂预充：电量补到上限的 8%，够第一趟取料。
        /// </summary>
        static void Precharge(StationComponent s)
        {
            // Raises energy to 8% of energyMax but never lowers it; energyMax 1,000,000 gives a
            // floor of 80,000. The log line prints even when energy was already above that.
            if (s == null || s.energyMax <= 0) return;
            try
            {
                long want = (long)(s.energyMax * C.HubInitEnergyPct);
                if (s.energy < want) s.energy = want;
                Plugin.Log.LogInfo($"[枢纽] 站 id={s.id} 出厂预充 {want:N0} / {s.energyMax:N0} 能量（够第一趟取料，之后靠反物质转换器）");
            }
            catch { }
        }

        /// <summary>预置反物质的本地需求槽。</summary>
        static void SeedSlots(PlanetFactory f, StationComponent st)
        {
            // Needs the main player, which SetStationStorage takes as an argument; without one,
            // nothing is seeded. Item i goes to slot i as local demand with no remote role, capped
            // at SeedSlotMax, and each failing slot logs its own warning.
            Player pl = GameMain.mainPlayer;
            if (pl == null || f.transport == null) return;
            for (int i = 0; i < SeedItems.Length; i++)
            {
                try
                {
                    f.transport.SetStationStorage(st.id, i, SeedItems[i], SeedSlotMax,
                        ELogisticStorage.Demand, ELogisticStorage.None, pl);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[枢纽] 预置槽位 {SeedItems[i]} 失败: {e.Message}");
                }
            }
            Plugin.Log.LogInfo($"[枢纽] 站 id={st.id} 预置 1 槽本地需求: 反物质 ×{SeedSlotMax}（只在本星拉料，不跨星系、不动宇宙矩阵）");
        }

        // ──────────────────────── 打开原版界面 ────────────────────────

        /// <summary>
        /// 调原版 UIGame.OpenStationWindow 打开那座站的物流站界面。
        /// 原版界面按 GameMain.localPlanet 解析星球，所以玩家必须在那颗星球上。
        /// 返回 null = 成功，否则是给玩家看的原因。
        /// </summary>
        public static string Open(PlanetData planet, int stationId)
        {
            // Returns null on success and a reason for the player otherwise. The checks go from
            // the arguments, to where the player is, to whether the UI is ready.
            if (planet == null) return "本星球还没加载";
            if (stationId <= 0) return "物流枢纽还没建成";
            PlanetData lp = GameMain.localPlanet;
            if (lp == null || lp.factory == null) return "请先降落到星球地表再打开";
            if (lp.id != planet.id) return "你不在这个星球 —— 原版物流站界面只能在它所在的星球上开";

            UIRoot ui = UIRoot.instance;
            UIGame game = ui != null ? ui.uiGame : null;
            if (game == null || game.stationWindow == null) return "原版界面还没准备好";
            UIStationWindow w = game.stationWindow;
            if (!w.inited) return "原版站窗口尚未初始化（等 UI 加载完再试）";

            // If the window already shows this station, it is shut first so that OpenStationWindow
            // opens it fresh; stationId must be set before the open call.
            if (w.active && w.stationId == stationId) game.ShutStationWindow();
            w.stationId = stationId;
            game.OpenStationWindow();
            Plugin.Log.LogInfo($"[枢纽] 已打开原版物流站界面: 站 id={stationId}");
            return null;
        }

        /// <summary>枢纽的当前简况。</summary>
        public static void Brief(StationComponent st, out long energy, out long energyMax,
            out long used, out long cap, out int slotUsed, out int slotAll, out int ships, out int drones,
            out int workShips, out int workDrones)
        {
            // Every output is zeroed first, so a null station or null storage leaves zeros for
            // whatever was not read. Only slots with an item and a positive max count toward used,
            // cap and slotUsed, while slotAll counts every slot: slots (1122, 50/200) and (0, 0/0)
            // give slotUsed 1, slotAll 2, used 50 and cap 200.
            energy = energyMax = used = cap = 0;
            slotUsed = slotAll = ships = drones = workShips = workDrones = 0;
            if (st == null) return;
            energy = st.energy;
            energyMax = st.energyMax;
            ships = st.idleShipCount;
            drones = st.idleDroneCount;
            workShips = st.workShipCount;
            workDrones = st.workDroneCount;
            var bf = st.storage;
            if (bf == null) return;
            slotAll = bf.Length;
            for (int i = 0; i < bf.Length; i++)
            {
                if (bf[i].itemId > 0 && bf[i].max > 0)
                {
                    slotUsed++;
                    used += bf[i].count;
                    cap += bf[i].max;
                }
            }
        }
    }
}
