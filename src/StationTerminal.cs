/*
 * Builds read-only snapshots of every station on one planet and turns them into text for a
 * terminal panel. List walks the station pool into StationBrief values, reading each name from the
 * entity's extra info and summing the slot stock, and it limits how often it rebuilds for the same
 * planet. Summary counts over that list, and the text helpers turn one snapshot into power, stock
 * and fleet strings. Open shows a station in the game's own window when the player is on that
 * planet.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ResonanceCore
{
    /// <summary>
    /// One station's state, with its values taken when List ran; later changes to the station don't
    /// show here.
    /// </summary>
    internal struct StationBrief
    {
        public int Id;
        public int EntityId;
        public bool Stellar;
        public bool Collector;
        public bool VeinCollector;
        public string Name;

        public long Energy;
        public long EnergyMax;
        public int Used;
        public int Cap;

        public int SlotUsed;
        public int SlotAll;
        public int Ships;
        public int Drones;

        public string KindName
        {
            get
            {
                // The collector flag wins over the vein-collector flag, which wins over the
                // stellar flag.
                if (Collector) return "轨道采集器";
                if (VeinCollector) return "矿脉采集站";
                if (!Stellar) return "行星物流站";
                return "星际物流站";
            }
        }

        public string Title
        {
            // Falls back to the slot id when the name is empty.
            get { return string.IsNullOrEmpty(Name) ? $"物流站 #{Id}" : Name; }
        }
    }

    /// <summary>
    /// 行星物流站管理台。
    ///
    /// 数据源：
    ///   • 遍历 StationComponent 池。
    ///   • 名字读实体的额外信息字段（ReadExtraInfoOnEntity），读不到就空串。
    ///   • 仓储从 storage 累加已用/容量。
    ///   • 供电从 energy/energyMax。
    /// 全部是只读查询，经得起界面每隔一阵刷新一次。
    /// </summary>
    internal static class StationTerminal
    {
        /// <summary>
        /// The one list every List call returns; callers get the same instance, which the next
        /// rebuild clears and refills.
        /// </summary>
        static readonly List<StationBrief> Cache = new List<StationBrief>(8);
        /// <summary>
        /// Starting at -99 makes the first call always rebuild.
        /// </summary>
        static float _cacheT = -99f;
        static int _cachePlanet = -1;

        /// <summary>本星所有物流站/采集器。同一星球最多每 0.3 秒遍历一次。</summary>
        public static List<StationBrief> List(PlanetFactory f)
        {
            // With no factory, the cache is emptied and the planet reset, so the next valid call
            // rebuilds.
            if (f == null || f.planet == null || f.transport == null)
            {
                Cache.Clear();
                _cachePlanet = -1;
                return Cache;
            }
            int pid = f.planet.id;
            // Rebuilds at most every 0.3 s for the same planet; a different planet id rebuilds at
            // once.
            if (pid == _cachePlanet && Time.time - _cacheT < 0.30f) return Cache;
            _cacheT = Time.time;
            _cachePlanet = pid;

            Cache.Clear();
            var pt = f.transport;
            var pool = pt.stationPool;
            if (pool == null) return Cache;

            int cur = pt.stationCursor;
            if (cur <= 0 || cur > pool.Length) cur = pool.Length;
            for (int i = 1; i < cur; i++)
            {
                var st = pool[i];
                if (st == null || st.id != i) continue;

                var b = new StationBrief
                {
                    Id = st.id,
                    EntityId = st.entityId,
                    Stellar = st.isStellar,
                    Collector = st.isCollector,
                    VeinCollector = st.isVeinCollector,
                    Energy = st.energy,
                    EnergyMax = st.energyMax,
                    Ships = st.idleShipCount,
                    Drones = st.idleDroneCount,
                };
                // A failed or null name read leaves Name as an empty string, never null.
                try { if (st.entityId > 0 && f.entityPool != null && st.entityId < f.entityPool.Length) b.Name = f.ReadExtraInfoOnEntity(st.entityId); } catch { }
                if (b.Name == null) b.Name = "";

                var bf = st.storage;
                if (bf != null)
                {
                    b.SlotAll = bf.Length;
                    // Only slots with an item and a positive max count; SlotAll counts every slot.
                    for (int s = 0; s < bf.Length; s++)
                        if (bf[s].itemId > 0 && bf[s].max > 0)
                        {
                            b.SlotUsed++;
                            b.Used += bf[s].count;
                            b.Cap += bf[s].max;
                        }
                }

                Cache.Add(b);
            }
            return Cache;
        }

        /// <summary>汇总：本星总数 / 星际站数。</summary>
        public static void Summary(PlanetFactory f, out int total, out int stellar)
        {
            // Goes through List, so it shares the 0.3 s throttle.
            var list = List(f);
            total = list.Count;
            stellar = 0;
            for (int i = 0; i < list.Count; i++) if (list[i].Stellar) stellar++;
        }

        /// <summary>用原版物流站窗口打开那座站（写 stationId + OpenStationWindow）。</summary>
        public static string Open(PlanetFactory f, int stationId)
        {
            if (f == null) return "本星球还没加载";
            if (stationId <= 0) return "站 id 无效";
            PlanetData lp = GameMain.localPlanet;
            if (lp == null || lp.factory == null) return "请先降落到星球地表再打开";
            // Compares factory references rather than planet ids.
            if (lp.factory != f) return "你不在这个星球 —— 原版物流站只能在它所在的星球上打开";

            UIRoot ui = UIRoot.instance;
            UIGame game = ui != null ? ui.uiGame : null;
            if (game == null || game.stationWindow == null) return "原版界面还没准备好";
            UIStationWindow w = game.stationWindow;
            if (!w.inited) return "原版站窗口尚未初始化（等 UI 加载完再试）";

            // Shuts the window first if it already shows this station, then sets stationId before
            // opening.
            if (w.active && w.stationId == stationId) game.ShutStationWindow();
            w.stationId = stationId;
            game.OpenStationWindow();
            Plugin.Log.LogInfo($"[物流站] 已打开原版界面: 站 id={stationId}");
            return null;
        }

        /// <summary>
        /// 一行摘要：电量 · 仓储 · 运输机/飞船。
        /// </summary>
        public static string Line(StationBrief b)
        {
            return PowerText(b) + "　·　仓储 " + StockText(b) + "　·　" + FleetText(b);
        }

        /// <summary>供电列文字：电量百分比。</summary>
        public static string PowerText(StationBrief b)
        {
            if (b.EnergyMax <= 0) return "供电 —";
            // Clamped to 0–100%: Energy 30 of EnergyMax 120 gives 25%.
            return "电量 " + (Mathf.Clamp01((float)b.Energy / b.EnergyMax) * 100f).ToString("0") + "%";
        }

        /// <summary>仓储列文字。</summary>
        public static string StockText(StationBrief b)
        {
            // Used and Cap are shortened by CoreLogic.Short.
            return b.Cap <= 0 ? "仓储空" : CoreLogic.Short(b.Used) + " / " + CoreLogic.Short(b.Cap);
        }

        /// <summary>载具列文字。</summary>
        public static string FleetText(StationBrief b)
        {
            // Non-stellar stations show only their drones.
            return !b.Stellar ? ("运输机 " + b.Drones)
                              : ("飞船 " + b.Ships + " · 运输机 " + b.Drones);
        }
    }
}
