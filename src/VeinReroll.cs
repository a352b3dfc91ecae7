/*
 * Draws a new set of ore types for a planet from a seed and writes them into the planet's vein
 * tables. Roll picks four to six distinct types, forcing Mag in on pity, assigns cluster counts by
 * rarity and returns a RollResult. Apply swaps temporary spot, density and opacity arrays into the
 * planet theme and runs the game's vein generator. It then restores the theme, drops veins near
 * buildings, renumbers ids and groups, and rewrites both the factory pool and
 * planet.data.veinPool, each vein starting at a thousandth of its generated amount with the full
 * amounts kept as growth targets. When generation throws, yields nothing, or every point lands on
 * a building, the vanilla vein table is regenerated; EnsureVeinModels and BuildDisplay rebuild
 * models and colliders for live veins lacking them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ResonanceCore
{
    /// <summary>
    /// 档位决定两件事：
    ///   ①矿脉反馈门槛，见 CoreLogic.AllowedAtTier；
    ///   ②重构抽签权重——高档位更容易出稀有矿脉。
    /// </summary>
    internal enum VeinRarity { Common, Rare, Epic, Oil }

    internal static class VeinReroll
    {
        /// <summary>
        /// These lists define rarity: RarityOf checks Epic, then Rare, then Oil, and treats
        /// everything else as Common, including types listed nowhere here.
        /// </summary>
        private static readonly EVeinType[] CommonTypes = { EVeinType.Iron, EVeinType.Copper, EVeinType.Silicium, EVeinType.Titanium, EVeinType.Stone, EVeinType.Coal };
        private static readonly EVeinType[] RareTypes = { EVeinType.Diamond, EVeinType.Fractal, EVeinType.Crysrub, EVeinType.Grat, EVeinType.Bamboo, EVeinType.Fireice };
        private static readonly EVeinType[] EpicTypes = { EVeinType.Mag };

        /// <summary>
        /// Per-draw weight of one pool entry before tier scaling; for a full pool at tier 1 the
        /// weights sum to 6×100 + 6×9 + 1 + 15 = 670.
        /// </summary>
        private static float BaseWeight(VeinRarity r)
        {
            switch (r)
            {
                case VeinRarity.Common: return 100f;
                case VeinRarity.Rare:   return 9f;
                case VeinRarity.Epic:   return 1f;
                case VeinRarity.Oil:    return 15f;
                default:                return 0f;
            }
        }

        /// <summary>
        /// Tier is clamped to 1..6 first, so tier 0 behaves as 1 and tier 9 as 6. Example: tier 4
        /// gives t = 3, so Rare weighs 9 × 1.96 and Epic 1 × 2.8.
        /// </summary>
        private static float TierBoost(VeinRarity r, int tier)
        {
            float t = Mathf.Clamp(tier, 1, 6) - 1;
            if (r == VeinRarity.Rare) return 1f + 0.32f * t;   // T1×1 … T6×2.6
            if (r == VeinRarity.Epic) return 1f + 0.60f * t;   // T1×1 … T6×4
            return 1f;
        }

        /// <summary>
        /// Written into theme.VeinCount for each rolled type, while types that were not rolled keep
        /// 0.5 in Apply.
        /// </summary>
        private static float DensityOf(VeinRarity r)
        {
            switch (r)
            {
                case VeinRarity.Common: return 0.55f;
                case VeinRarity.Rare:   return 0.50f;
                case VeinRarity.Epic:   return 0.32f;
                default:                return 0.50f;
            }
        }

        /// <summary>
        /// Multiplied by the roll's quality to give theme.VeinOpacity; an Epic slot at quality 1.30
        /// gets 1.1 × 1.30 = 1.43.
        /// </summary>
        private static float OpacityOf(VeinRarity r)
        {
            switch (r)
            {
                case VeinRarity.Common: return 1.0f;
                case VeinRarity.Rare:   return 1.0f;
                case VeinRarity.Epic:   return 1.1f;
                default:                return 0.75f;
            }
        }

        /// <summary>
        /// Epic is tested before Rare, so a type placed in both lists would count as Epic.
        /// </summary>
        internal static VeinRarity RarityOf(EVeinType t)
        {
            for (int i = 0; i < EpicTypes.Length; i++) if (EpicTypes[i] == t) return VeinRarity.Epic;
            for (int i = 0; i < RareTypes.Length; i++) if (RareTypes[i] == t) return VeinRarity.Rare;
            if (t == EVeinType.Oil) return VeinRarity.Oil;
            return VeinRarity.Common;
        }

        /// <summary>
        /// All randomness comes from one System.Random seeded here and consumed in a fixed order:
        /// quality, slot count, picks, then clusters, so a given seed and pity always give the same
        /// result. The tier is clamped for the result but passed raw to PickWeighted, where
        /// TierBoost clamps it again.
        /// </summary>
        public static RollResult Roll(int tier, int pity, int seed)
        {
            var rnd = new System.Random(seed);
            var r = new RollResult();
            r.Tier = Mathf.Clamp(tier, 1, 6);
            // Quality spans 0.75 to just under 1.35; a NextDouble of 0.75 gives 0.75 + 0.45 =
            // 1.20, which StarOf rates as 4 stars.
            r.Quality = 0.75f + (float)rnd.NextDouble() * 0.6f;
            r.Stars = StarOf(r.Quality);

            var pool = new List<EVeinType>();
            // Each type appears once, and Take removes whatever it draws, so no type can fill two
            // slots.
            pool.AddRange(CommonTypes); pool.AddRange(RareTypes); pool.AddRange(EpicTypes); pool.Add(EVeinType.Oil);

            // Next(3) yields 0..2, so 4 to 6 types are targeted; the two clamps matter only for a
            // smaller pool.
            int distinct = 4 + rnd.Next(3);                    // 4-6 种
            if (distinct > pool.Count) distinct = pool.Count;
            if (distinct < 3) distinct = 3;
            bool quota = pity >= C.RerollPityEpic;
            if (quota) r.Pity = true;

            // Mag is taken before any other draw, so it occupies slot 0 and is gone from the pool
            // for weighted draws.
            if (quota) Take(pool, EVeinType.Mag, r);   // 保底：直接放入极稀有

            int guard = 0;
            // The guard stops the loop after 64 passes as a backstop, since each normal pass adds
            // exactly one slot.
            while (r.Slots.Count < distinct && pool.Count > 0 && guard++ < 64)
            {
                // Draws are Common-only while there are fewer than two Commons and fewer than two
                // slots. With pity, Mag already fills slot 0, so only slot 1 is forced Common and
                // later slots are weighted.
                var first = CountCommon(r) < 2 && r.Slots.Count < 2;
                var taken = first ? PickCommon(rnd, pool, r) : PickWeighted(rnd, tier, pool, r);
                if (taken == EVeinType.None) break;   // pool 为空时返回默认值＝这一轮放弃
            }

            // 兜底：Common 不足 2 种时，从池里补抽 Common。
            guard = 0;
            // This top-up can push the slot count past distinct: with distinct 4, pity Mag, one
            // Common and two weighted Rares, a fifth Common slot is added here. It stops early
            // once PickCommon finds no Commons left.
            while (CountCommon(r) < 2 && guard++ < 16)
            {
                var taken = PickCommon(rnd, pool, r);
                if (taken == EVeinType.None) break;
            }

            // 按稀有度决定每个种类的簇数。
            for (int i = 0; i < r.Slots.Count; i++)
            { var sl = r.Slots[i]; sl.Clusters = ClustersOf(sl.Rarity, rnd); }
            LogRoll(r);
            return r;
        }

        private static int CountCommon(RollResult r)
        {
            int n = 0;
            for (int i = 0; i < r.Slots.Count; i++) if (r.Slots[i].Rarity == VeinRarity.Common) n++;
            return n;
        }

        /// <summary>
        /// Random.Next excludes its upper bound; anything not Common, Rare or Epic, which here
        /// means Oil, gets 2 to 5 clusters.
        /// </summary>
        private static int ClustersOf(VeinRarity r, System.Random rnd)
        {
            switch (r)
            {
                case VeinRarity.Common: return rnd.Next(6, 11);   // 6-10 簇
                case VeinRarity.Rare:   return rnd.Next(3, 7);    // 3-6 簇
                case VeinRarity.Epic:   return rnd.Next(1, 4);    // 1-3 簇
                default:                return rnd.Next(2, 6);    // 原油
            }
        }

        /// <summary>
        /// A uniform choice among the Commons still in the pool, with no rarity or tier weighting.
        /// </summary>
        private static EVeinType PickCommon(System.Random rnd, List<EVeinType> pool, RollResult roll)
        {
            var commons = new List<EVeinType>();
            for (int i = 0; i < pool.Count; i++) if (RarityOf(pool[i]) == VeinRarity.Common) commons.Add(pool[i]);
            if (commons.Count == 0) return default(EVeinType);   // 哨兵：pool 里没有 Common 了
            return Take(pool, commons[rnd.Next(commons.Count)], roll);
        }

        /// <summary>
        /// Roulette selection: a point in [0, total) is reduced by each entry's weight, and the
        /// entry where it reaches zero or below is taken. With a full pool at tier 1, x = 620
        /// passes the six Commons (600 → 20) and lands on the third Rare. The trailing Take covers
        /// rounding that leaves x slightly positive after the loop.
        /// </summary>
        private static EVeinType PickWeighted(System.Random rnd, int tier, List<EVeinType> pool, RollResult roll)
        {
            float total = 0;
            for (int i = 0; i < pool.Count; i++) total += BaseWeight(RarityOf(pool[i])) * TierBoost(RarityOf(pool[i]), tier);
            if (total <= 0f) return default(EVeinType);   // 哨兵：pool 里没有可抽的类型
            double x = rnd.NextDouble() * total;
            for (int i = 0; i < pool.Count; i++)
            {
                var rr = RarityOf(pool[i]);
                x -= BaseWeight(rr) * TierBoost(rr, tier);
                if (x <= 0) return Take(pool, pool[i], roll);
            }
            return Take(pool, pool[pool.Count - 1], roll);
        }

        /// <summary>
        /// Removing from the pool and recording the slot happen together, so a type already gone
        /// from the pool adds no slot and yields default(EVeinType).
        /// </summary>
        private static EVeinType Take(List<EVeinType> pool, EVeinType t, RollResult roll)
        {
            if (!pool.Remove(t)) return default(EVeinType);
            roll.Slots.Add(new VeinSlot { Type = t, Rarity = RarityOf(t) });
            return t;
        }

        /// <summary>
        /// Five bands over the 0.75..1.35 quality range: below 0.88 is 1 star, and 1.26 or more is
        /// 5 stars.
        /// </summary>
        private static int StarOf(float quality)
        {
            if (quality >= 1.26f) return 5;
            if (quality >= 1.14f) return 4;
            if (quality >= 1.00f) return 3;
            if (quality >= 0.88f) return 2;
            return 1;
        }

        private static void LogRoll(RollResult r)
        {
            Plugin.Log.LogInfo("[重构] 抽签: 档位 " + C.TierName[Mathf.Clamp(r.Tier, 0, 6)] + " · 品质 ×" + r.Quality.ToString("0.00") + "（" + r.Stars.ToString() + "★）" + (r.Pity ? " · 保底出极稀有" : "") + " · " + r.Summary);
        }

        // ------------------ 应用 · 写入/删除/补建 ------------------

        /// <summary>
        /// 把重构结果写进行星。
        /// 原则：只动矿脉，不动建筑池。
        /// 生成失败时，都用原版生成路径把矿脉回滚回去。
        /// </summary>
        public static bool Apply(PlanetFactory f, CoreInfo info, RollResult roll, out string err)
        {
            // Returns true only after the new veins are written to both the factory and planet
            // data; on false, err holds a message naming the failed step.
            err = null;
            if (f == null || f.planet == null) { err = "行星未加载"; return false; }
            var planet = f.planet;
            if (planet.data == null) { err = "星球地形数据未加载（请回到本星系再重构）"; return false; }
            if (f.veinPool == null) { err = "工厂矿脉池不可用"; return false; }
            if (planet.type == EPlanetType.Gas) { err = "气态巨星没有可采矿脉，无法重构"; return false; }

            // 需要站在本星球地表，或联机时本星工厂已加载。
            bool onSurface = GameMain.gpuiManager != null && GameMain.gpuiManager.activeFactory == f && planet.physics != null;
            // Either the local renderer's active factory must be this one, or in multiplayer this
            // factory must be loaded; both cases also need planet.physics for the collider
            // rebuild.
            bool server = Mp.IsMultiplayer && f.planet.factoryLoaded && planet.physics != null;
            if (!onSurface && !server) { err = "需要站在本星球地表：矿脉模型与碰撞体必须现场重建"; return false; }

            var theme = LDB.themes.Select(planet.theme);
            if (theme == null) { err = "找不到星球主题数据"; return false; }
            int[] oldSpot = theme.VeinSpot;
            float[] oldCount = theme.VeinCount;
            float[] oldOpacity = theme.VeinOpacity;
            float[] oldRare = theme.RareSettings;
            // The arrays are indexed by (int)type − 1, so types outside 1..14 are skipped, and
            // types the roll did not pick keep spot 0, density 0.5 and opacity 1.
            var spot = new int[14];
            var count = new float[14];
            var opacity = new float[14];
            for (int k = 0; k < 14; k++) { count[k] = 0.5f; opacity[k] = 1f; }
            for (int i = 0; i < roll.Slots.Count; i++)
            {
                var sl = roll.Slots[i];
                int idx = (int)sl.Type - 1;
                if (idx < 0 || idx >= 14) continue;
                // When planet.aux is null, Oil is skipped and its spot stays 0.
                if (sl.Type == EVeinType.Oil && planet.aux == null) continue;   // 没有 aux 数据时不放原油
                spot[idx] = sl.Clusters;
                count[idx] = DensityOf(sl.Rarity);
                opacity[idx] = OpacityOf(sl.Rarity) * roll.Quality;
            }
            // The replacement RareSettings keeps the old length but is zero-filled, and RareVeins
            // is swapped for an empty array, both only while GenerateVeins runs.
            bool hadRare = oldRare != null && oldRare.Length > 0;
            var rare = new float[hadRare ? oldRare.Length : 0];   // 全 0

            int[] oldRareVeins = theme.RareVeins;
            bool modelsBuilt = false;
            try
            {
                // The finally block puts all five original theme references back whether
                // generation succeeds, throws, or returns early because no algorithm was found.
                theme.VeinSpot = spot; theme.VeinCount = count; theme.VeinOpacity = opacity;
                if (hadRare) { theme.RareSettings = rare; theme.RareVeins = new int[0]; }
                var algo = PlanetModelingManager.Algorithm(planet);
                if (algo == null) { err = "找不到行星生成算法"; return false; }
                // 走原版方法，而不是自己摆点。
                algo.GenerateVeins();
                modelsBuilt = true;
            }
            catch (Exception ex)
            {
                err = "生成失败：" + ex.Message;
                Plugin.Log.LogError("[重构] 生成异常: " + ex);
            }
            finally
            {
                theme.VeinSpot = oldSpot; theme.VeinCount = oldCount; theme.VeinOpacity = oldOpacity;
                theme.RareSettings = oldRare; theme.RareVeins = oldRareVeins;
            }

            // Reached with modelsBuilt false only when GenerateVeins threw, since the
            // missing-algorithm case has already returned.
            if (!modelsBuilt) { RestoreVanillaVeins(planet); return false; }

            // The generator's output is read from planet.data.veinPool; slot 0 is never used, so a
            // cursor of 1 or less means no veins were placed.
            var full = planet.data.veinPool;
            int cursor = planet.data.veinCursor;
            if (full == null || cursor <= 1) { err = "生成结果为空（这颗星可能没有可落矿的陆地）"; RestoreVanillaVeins(planet); return false; }

            // 剔除压在建筑上的矿点。
            var veins = new List<VeinData>(cursor);
            int dropped = 0;
            // Keeps only live entries whose id equals their slot, and discards any within 7 units
            // of a building or prebuild.
            for (int i = 1; i < cursor && i < full.Length; i++)
            {
                if (full[i].id != i) continue;   // 已删除矿脉
                if (OverlapsBuilding(f, full[i].pos)) { dropped++; continue; }
                veins.Add(full[i]);
            }
            if (veins.Count == 0) { err = "所有矿点都压在建筑上，重构已撤销"; RestoreVanillaVeins(planet); return false; }

            // 重排组号与 id，清掉模型、碰撞体与矿机引用。
            var remap = new Dictionary<short, short>();
            // Groups are renumbered densely in first-seen order, so original groups 5, 9, 5 become
            // 1, 2, 1, and groupCount ends as the number of distinct groups kept. Ids become 1..n,
            // and model, collider, miner and stat links are cleared so that no entry points at
            // objects from before the reroll.
            short gi = 1;
            int lone = 0;   // 无组点数
            for (int i = 0; i < veins.Count; i++)
            {
                var v = veins[i];
                short og = v.groupIndex;
                if (og > 0)
                {
                    short ng;
                    if (!remap.TryGetValue(og, out ng)) { ng = gi++; remap[og] = ng; }
                    v.groupIndex = ng;
                }
                else { v.groupIndex = 0; lone++; }
                v.id = i + 1;                    // 重新排 id
                v.modelId = 0; v.colliderId = 0; v.hashAddress = 0;
                v.combatStatId = 0;
                v.minerCount = 0; v.minerId0 = v.minerId1 = v.minerId2 = v.minerId3 = 0;
                v.minerBaseModelId = 0; v.minerCircleModelId0 = v.minerCircleModelId1 = v.minerCircleModelId2 = v.minerCircleModelId3 = 0;
                veins[i] = v;
            }
            int groupCount = gi - 1;
            // Index i + 1 matches each vein's new id, and index 0 stays unused.
            var growTarget = new int[veins.Count + 1];   // 每条矿脉的生长目标储量
            for (int i = 0; i < veins.Count; i++)
            {
                var v = veins[i];
                int given = Mathf.Clamp(v.amount, 1, C.VeinRegenCap);   // 储量上限 8 亿
                growTarget[i + 1] = given;
                // A generated amount of 500000 starts at 500 and grows toward 500000; any amount
                // under 1000 truncates to 0 and is raised to 1.
                v.amount = Mathf.Max(1, (int)(given * C.GrowSeedPct));  // 先只放 1/1000，其余靠生长补足
                veins[i] = v;
            }

            // 先删旧矿脉，再写新的。
            {
                // Every live vein in the factory is removed together with its components before
                // the new list is added.
                int oldCursor = f.veinCursor;
                for (int i = 1; i < oldCursor && i < f.veinPool.Length; i++)
                    if (f.veinPool[i].id == i) f.RemoveVeinWithComponents(i);
            }
            var newIds = new int[veins.Count];
            for (int i = 0; i < veins.Count; i++)
            {
                var data = veins[i];
                // The id from AddVeinData is kept in newIds; a failed add leaves 0, which skips
                // the group sync for that entry below.
                data.id = 0;   // 交给 AddVeinData 分配 id
                newIds[i] = 0;
                try { int id = f.AddVeinData(data); newIds[i] = id; }
                catch (Exception ex) { Plugin.Log.LogWarning("[重构] 第 " + i + " 条矿脉写入失败: " + ex.Message); }
            }
            // The groups are sized from groupCount first, and then the factory recomputes them
            // from the veins it has just added.
            f.InitVeinGroups(groupCount);
            f.RecalculateAllVeinGroups();
            // 把工厂算出的 groupIndex 同步回 planet.data.veinPool。
            for (int i = 0; i < veins.Count; i++)
            {
                // The returned id is used only if it lies below the factory cursor and names a
                // live slot; otherwise the entry keeps its renumbered groupIndex. Entry i is
                // written to planet.data slot i + 1, matching the id given in the renumbering
                // loop.
                int realId = (newIds[i] > 0 && newIds[i] < f.veinCursor && f.veinPool[newIds[i]].id == newIds[i]) ? newIds[i] : 0;
                var d = veins[i];
                if (realId > 0) d.groupIndex = f.veinPool[realId].groupIndex;
                veins[i] = d;
                full[i + 1] = d;
            }
            // 同步剩余旧池到新的 cursor（尾部清除，防止旧矿脉残留在后半段的条目里）
            int newCursor = veins.Count + 1;
            // Slots from the new count up to the old cursor are nulled, so planet.data holds no
            // live-looking entries past the new cursor.
            for (int i = newCursor; i < cursor && i < full.Length; i++)
                full[i].SetNull();

            // 同步 planet.data 的 cursor，让行星详情显示新的矿脉数量。
            planet.data.veinCursor = veins.Count + 1;

            // 重新汇总矿藏组统计。
            try { planet.SummarizeVeinGroups(); } catch { }

            // Fills each slot's vein count and target amount from the veins actually written,
            // which RolledText prints in the log line below.
            FillGrown(roll, veins, growTarget);
            // Regeneration counters are reset, and growth restarts at time 0 with the tier's
            // duration; GrowTarget holds these targets, indexed by new vein id.
            info.RegenAddedTotal = 0; info.RegenAcc = 0; info.RegenLogAcc = 0; info.VeinSynced = true;
            info.RerollCount++; info.LastRoll = roll.Summary; info.LastRollGrade = roll.Stars; info.LastRollTier = roll.Tier;
            info.GrowTarget = growTarget;
            info.GrowT = 0f; info.GrowDur = C.TierGrowSeconds[Mathf.Clamp(roll.Tier, 1, 6)];
            info.GrowLastSum = 0;
            RefreshStats(f, info);
            RefreshPlanetDetailUI(planet);
            int miners = CountMiners(f);
            Plugin.Log.LogInfo("[重构] 行星 " + planet.id.ToString() + " 完成: " + RolledText(roll) + " · 矿脉 " + veins.Count.ToString() + " 条 / " + groupCount.ToString() + " 组 · 目标储量 " + CoreLogic.Short(TargetSum(growTarget)) + " · 生长 " + info.GrowDur.ToString("0") + " 秒" + (dropped > 0 ? " · 剔除压在建筑上的点 " + dropped.ToString() : "") + (lone > 0 ? " · 无组点 " + lone.ToString() : "") + (miners > 0 ? " · 本星 " + miners.ToString() + " 台矿机失去矿脉" : ""));
            return true;
        }

        /// <summary>
        /// Summing as long avoids int overflow: three veins at the 800,000,000 cap total
        /// 2,400,000,000, beyond int's range.
        /// </summary>
        private static long TargetSum(int[] full)
        {
            long s = 0;
            if (full != null) for (int i = 1; i < full.Length; i++) s += full[i];
            return s;
        }

        /// <summary>
        /// Builds one "name clusters/veins" part per slot for the log, joined by " · ".
        /// </summary>
        private static string RolledText(RollResult r)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < r.Slots.Count; i++)
            {
                if (sb.Length > 0) sb.Append(" · ");
                sb.Append(CoreLogic.VeinName(r.Slots[i].Type)).Append(' ').Append(r.Slots[i].Clusters).Append(" 簇/").Append(r.Slots[i].Veins).Append(" 条");
            }
            return sb.ToString();
        }

        /// <summary>
        /// 重构失败时，用原版 GenerateVeins 重新生成矿脉表并汇总矿藏组。
        /// </summary>
        private static void RestoreVanillaVeins(PlanetData planet)
        {
            // Errors are only logged, so every caller still returns false with its own err either
            // way.
            try
            {
                var algo = PlanetModelingManager.Algorithm(planet);
                if (algo != null) algo.GenerateVeins();
                planet.SummarizeVeinGroups();
                Plugin.Log.LogWarning("[重构] 已用原版矿脉表回滚 " + planet.id.ToString());
            }
            catch (Exception ex) { Plugin.Log.LogError("[重构] 回滚失败: " + ex); }
        }

        /// <summary>
        /// A point overlaps when its squared distance to any live entity or prebuild is under 49,
        /// that is, within 7 units; an exception counts as no overlap.
        /// </summary>
        private static bool OverlapsBuilding(PlanetFactory f, Vector3 pos)
        {
            try
            {
                for (int i = 1; i < f.entityCursor && i < f.entityPool.Length; i++)
                    if (f.entityPool[i].id == i && (f.entityPool[i].pos - pos).sqrMagnitude < 49f) return true;   // 7m
                for (int i = 1; i < f.prebuildCursor && i < f.prebuildPool.Length; i++)
                    if (f.prebuildPool[i].id == i && (f.prebuildPool[i].pos - pos).sqrMagnitude < 49f) return true;
            }
            catch { return false; }
            return false;
        }

        /// <summary>
        /// Counts live miners on this factory for the log note; an exception yields 0, which only
        /// omits that note.
        /// </summary>
        private static int CountMiners(PlanetFactory f)
        {
            try
            {
                int n = 0;
                for (int i = 1; i < f.factorySystem.minerCursor; i++) if (f.factorySystem.minerPool[i].id == i) n++;
                return n;
            }
            catch { return 0; }
        }

        /// <summary>
        /// 补建缺少模型的矿脉（有 id、有储量但 modelId 为 0）。
        /// 每次最多补 budget 条。
        /// </summary>
        internal static void EnsureVeinModels(PlanetFactory f, int budget)
        {
            // Runs only for the factory the local renderer is showing, because models are added
            // through gpuiManager.
            try
            {
                if (f == null || f.veinPool == null) return;
                if (GameMain.gpuiManager == null || GameMain.gpuiManager.activeFactory != f) return;
                if (f.planet == null || f.planet.physics == null) return;

                int cursor = f.veinCursor;
                // A cursor that is out of range falls back to the pool length, so the scan still
                // covers every slot.
                if (cursor <= 0 || cursor > f.veinPool.Length) cursor = f.veinPool.Length;
                // The budget counts attempts, not successes: a vein whose build fails keeps
                // modelId 0 and is retried on a later call.
                for (int i = 1; i < cursor && budget > 0; i++)
                {
                    if (f.veinPool[i].id != i) continue;
                    if (f.veinPool[i].modelId != 0) continue;
                    if (f.veinPool[i].amount <= 0) continue;   // 已完全采尽的点，模型本来就该没
                    BuildDisplay(f, i);
                    budget--;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[自检] 补建矿脉模型失败: " + ex.Message); }
        }

        /// <summary>
        /// A stale id, or a type without a prototype or prefab, returns without changes; otherwise
        /// the vein's modelId and colliderId are set.
        /// </summary>
        internal static void BuildDisplay(PlanetFactory f, int veinId)
        {
            try
            {
                if (veinId <= 0 || veinId >= f.veinPool.Length) return;
                if (f.veinPool[veinId].id != veinId) return;
                var type = f.veinPool[veinId].type;
                // 按资源类型取 veinProtos[type]。
                int t = (int)type;
                var protos = PlanetModelingManager.veinProtos;
                if (protos == null || t <= 0 || t >= protos.Length) return;
                var proto = protos[t];
                if (proto == null || proto.prefabDesc == null) return;

                // 1) 模型实例化
                var pos = f.veinPool[veinId].pos;
                // The random spin comes from UnityEngine.Random, so it leaves the seeded
                // System.Random in Roll untouched.
                var rot = Maths.SphericalRotation(pos, UnityEngine.Random.value * 360f);
                // AddModel 第二个参数是 objectId，传矿脉 id。
                int modelId = GameMain.gpuiManager.AddModel(f.veinPool[veinId].modelIndex, veinId, pos, rot, true);
                f.veinPool[veinId].modelId = modelId;
                if (modelId == 0)
                    Plugin.Log.LogWarning("[重构] 矿脉 " + veinId.ToString() + " 模型实例创建失败 · modelIndex=" + f.veinPool[veinId].modelIndex.ToString() + " · type=" + type.ToString());

                // 2) 碰撞体
                var cols = proto.prefabDesc.colliders;
                // Each bind receives the vein's current colliderId and its result is stored back,
                // so with several colliders the vein holds the id from the last call.
                if (cols != null)
                    for (int i = 0; i < cols.Length; i++)
                        f.veinPool[veinId].colliderId = f.planet.physics.AddColliderData(
                            cols[i].BindToObject(veinId, f.veinPool[veinId].colliderId,
                            EObjectType.Vein, pos, Quaternion.FromToRotation(Vector3.up, pos.normalized)));

                // 3) 建完立刻同步模型显示
                CoreLogic.SyncVeinVisual(f, veinId);
                f.RefreshVeinMiningDisplay(veinId, 0, 0);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[重构] 矿脉显示建立失败（数据不受影响）: " + ex.Message); }
        }

        /// <summary>
        /// Rebuilds the per-type buckets from scratch: VeinCount for each live vein, then VeinHit
        /// or VeinSkip depending on whether AllowedAtTier accepts the type at the core's tier.
        /// Types outside the array range still count toward total, stock and visible.
        /// </summary>
        private static void RefreshStats(PlanetFactory f, CoreInfo info)
        {
            if (f == null || info == null) return;
            try
            {
                var veins = f.veinPool; if (veins == null) return;
                int cursor = f.veinCursor;
                if (cursor <= 0 || cursor > veins.Length) cursor = veins.Length;
                int tier = info.Tier;
                for (int i = 0; i < info.VeinCount.Length; i++) { info.VeinCount[i] = 0; info.VeinHit[i] = 0; info.VeinSkip[i] = 0; info.VeinAdd[i] = 0; }
                int total = 0, visible = 0; long stock = 0;
                for (int i = 1; i < cursor; i++)
                {
                    if (veins[i].id == 0) continue;
                    total++; stock += veins[i].amount;
                    int idx = (int)veins[i].type;
                    bool inRange = idx > 0 && idx < info.VeinCount.Length;
                    if (inRange) info.VeinCount[idx]++;
                    if (CoreLogic.AllowedAtTier(veins[i].type, tier)) { if (inRange) info.VeinHit[idx]++; visible++; }
                    else if (inRange) info.VeinSkip[idx]++;
                }
                info.RegenVeins = visible; info.RegenTotal = total; info.RegenAddPerSec = 0;
                info.TotalVeinAmount = stock;
                info.RegenLogAcc = 0;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[重构] 统计刷新失败: " + ex.Message); }
        }

        /// <summary>
        /// 行星面板刷新：当前显示的行星就是被重构的行星时，先置空再重设 planet，强制面板重画。
        /// </summary>
        internal static void RefreshPlanetDetailUI(PlanetData planet)
        {
            if (planet == null) return;
            try
            {
                var uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
                var pd = uiGame != null ? uiGame.planetDetail : null;
                if (pd == null || !pd.active) return;   // 面板没开或被隐藏就别碰
                if (pd.planet != planet) return;        // 面板打开的不是这颗星 → 不必刷新
                pd.planet = null;
                pd.planet = planet;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[重构] 行星详情刷新失败: " + ex.Message); }
        }

        /// <summary>
        /// Resets the tallies and then adds each written vein to its type's slot, using its growth
        /// target from full, or its current amount when full is too short. For example, two Iron
        /// veins with targets 300000 and 200000 give the Iron slot Veins 2 and Amount 500000, and
        /// types without a slot go to ExtraVeins and ExtraAmount.
        /// </summary>
        private static void FillGrown(RollResult roll, List<VeinData> veins, int[] full)
        {
            for (int i = 0; i < roll.Slots.Count; i++) { roll.Slots[i].Veins = 0; roll.Slots[i].Amount = 0; }
            roll.ExtraVeins = 0; roll.ExtraAmount = 0;
            for (int i = 0; i < veins.Count; i++)
            {
                long amt = full != null && i + 1 < full.Length ? full[i + 1] : veins[i].amount;
                int idx = -1;
                for (int j = 0; j < roll.Slots.Count; j++) if (roll.Slots[j].Type == veins[i].type) { idx = j; break; }
                if (idx >= 0) { roll.Slots[idx].Veins++; roll.Slots[idx].Amount += amt; }
                else { roll.ExtraVeins++; roll.ExtraAmount += amt; }
            }
        }
    }
}
