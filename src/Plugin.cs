/*
 * Serves as the mod's BepInEx entry point: Awake binds the config entries, copies any configured
 * matrix item ids into C.SugarItems, initialises the multiplayer layer, then applies Harmony
 * patches. Patching happens in two stages: first every attribute patch in the assembly, then three
 * hand-wired patches on the factory display builder, the station window and VFInput. Each patch
 * stage has its own try block, so one failure only logs a warning and the later stages still run.
 * Save data goes straight to CoreLogic, Update re-checks the panel every frame, and OnDestroy
 * removes the patches and tears down the ring and veil objects.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using crecheng.DSPModSave;
using HarmonyLib;
using UnityEngine;

namespace ResonanceCore
{
    /// <summary>
    /// 行星时空场·矿物再生模组（行星级时空场，无地面建筑）
    /// </summary>
    [BepInPlugin(C.Guid, C.Name, C.Version)]
    [BepInDependency("crecheng.DSPModSave", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("dsp.nebula-multiplayer-api", BepInDependency.DependencyFlags.HardDependency)]
    [ModSaveSettings(LoadOrder = LoadOrder.Preload)]
    public class Plugin : BaseUnityPlugin, IModCanSave, NebulaAPI.Interfaces.IMultiplayerModWithSettings
    {
        /// <summary>
        /// Assigned first thing in Awake so that every catch block below can already write through
        /// Log.
        /// </summary>
        public static ManualLogSource Log;
        public static Plugin Instance;

        public static ConfigEntry<bool> AutoIgnite;       // 条件满足时自动点火
        public static ConfigEntry<string> SugarConfig;    // 物品 id（逗号分隔，默认 6006 = 宇宙矩阵/白糖）
        public static ConfigEntry<bool> ShowRing;          // 显示轨道环 + 能量中心/物流中心

        // 调试开关
        public static ConfigEntry<bool> SkipShieldGate;    // 跳过护盾门槛（调试）

        // 调试开关
        public static ConfigEntry<bool> EnableOnInfiniteResource;  // 无限资源档矿脉固定 10 亿且不减少，模组无收益 → 默认禁用

        /// <summary>
        /// Kept as a field so OnDestroy can call UnpatchSelf, which removes only the patches made
        /// with this Harmony id.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// Update runs every frame, so without this flag a repeating KeepAlive failure would flood
        /// the log; it allows one warning for the plugin's lifetime.
        /// </summary>
        private bool _keepAliveWarned;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            AutoIgnite = Config.Bind("Core", "AutoIgnite", false,
                "条件满足时自动点火（护盾 100% + 10 万宇宙矩阵·白糖 + 燃料达标）。默认关闭，由行星面板按钮开启。");
            SugarConfig = Config.Bind("Core", "SugarItems", "6006",
                "点火用矩阵的物品 id（逗号分隔）。默认 6006 = 宇宙矩阵（玩家口中的白糖）。");
            ShowRing = Config.Bind("Visual", "ShowOrbitalRing", true,
                "时空场运行时在星球高空显示轨道环 + 能量中心/物流中心（物流走原版物流站）。");
            SkipShieldGate = Config.Bind("Debug", "SkipShieldGate", false,
                "调试用：跳过「行星护盾必须 100%」的门槛，方便先验证投料与点火表现。正式玩法请保持 false。");
            EnableOnInfiniteResource = Config.Bind("Debug", "EnableOnInfiniteResource", false,
                "调试用：无限资源存档也强制启用本模组。默认 false —— 无限资源档矿脉固定 10 亿且永不减少，矿物再生没有收益，模组会自动禁用（点火被拒、不扣燃料、不生成轨道环）。");

            // Must run after SugarConfig is bound, because it reads SugarConfig.Value.
            ApplySugarConfig();

            // Nebula 联机层最先初始化
            try { Mp.Init(); } catch (Exception e) { Log.LogWarning("[联机] Nebula 接口初始化失败（联机功能不可用，单机不受影响）: " + e); }

            _harmony = new Harmony(C.Guid);
            try
            {
                // Attribute-based patches are applied here; if this throws, Awake logs an error
                // and still continues to the manual patches below.
                _harmony.PatchAll(typeof(Plugin).Assembly);
                Log.LogInfo("Harmony 补丁已应用");
            }
            catch (Exception e) { Log.LogError("Harmony 补丁失败: " + e); }

            // 原版站模型拦截（PlanetFactory.CreateEntityDisplayComponents 前缀）
            try
            {
                // The lookup asks for the overload taking one int and returns null rather than
                // throwing when the method is missing, which leads to the warning branch.
                var createDisplay = AccessTools.Method(typeof(PlanetFactory), nameof(PlanetFactory.CreateEntityDisplayComponents), new[] { typeof(int) });
                if (createDisplay == null)
                {
                    Log.LogWarning("[补丁] 没找到 PlanetFactory.CreateEntityDisplayComponents，原版站外观只能走「建完再删」的兜底");
                }
                else
                {
                    _harmony.Patch(createDisplay, prefix: new HarmonyMethod(typeof(Patch_NoVanillaStationModel), nameof(Patch_NoVanillaStationModel.Prefix)));
                    Log.LogInfo("[补丁] 原版站模型拦截已挂上（枢纽实体不再建渲染实例）");
                }
            }
            catch (Exception e) { Log.LogWarning("[补丁] 原版站模型拦截挂载失败（退回删除兜底）: " + e.Message); }

            // 枢纽站界面补丁：标题换成模组建筑名，电力行按反物质供能显示
            try
            {
                // These private methods are located by their string names, so a renamed game
                // method shows up as null and only that half of the UI patch is skipped.
                var onStationIdChange = AccessTools.Method(typeof(UIStationWindow), "OnStationIdChange");
                if (onStationIdChange != null)
                    _harmony.Patch(onStationIdChange, postfix: new HarmonyMethod(typeof(Patch_HubStationTitle), nameof(Patch_HubStationTitle.Postfix)));
                else
                    Log.LogWarning("[补丁] 没找到 UIStationWindow.OnStationIdChange，站界面标题保持原版名字");

                var onUpdate = AccessTools.Method(typeof(UIStationWindow), "_OnUpdate");
                if (onUpdate != null)
                    _harmony.Patch(onUpdate, postfix: new HarmonyMethod(typeof(Patch_HubStationPowerUI), nameof(Patch_HubStationPowerUI.Postfix)));
                else
                    Log.LogWarning("[补丁] 没找到 UIStationWindow._OnUpdate，站界面电力行保持原版（会显示 POWER OFF）");
                // The combined success message is logged only when both window patches were found.
                if (onStationIdChange != null && onUpdate != null)
                    Log.LogInfo("[补丁] 枢纽界面已接管：标题换成模组建筑名，电力行按反物质供能显示");
            }
            catch (Exception e) { Log.LogWarning("[补丁] 枢纽界面显示补丁挂载失败（退回原版显示）: " + e.Message); }

            // ESC 关窗接管：抽奖窗 → 物流站子面板 → 主面板，逐层关（VFInput.OnUpdate 后缀）
            try
            {
                var escUpdate = AccessTools.Method(typeof(VFInput), "OnUpdate");
                if (escUpdate != null)
                {
                    _harmony.Patch(escUpdate, postfix: new HarmonyMethod(typeof(Patch_EscapeClose), nameof(Patch_EscapeClose.Postfix)));
                    Log.LogInfo("[补丁] ESC 关窗已接管（抽奖窗 → 物流站子面板 → 主面板，逐层关）");
                }
                else
                {
                    Log.LogWarning("[补丁] 没找到 VFInput.OnUpdate，ESC 不能关窗（仍可用 × / 关闭键）");
                }
            }
            catch (Exception e) { Log.LogWarning("[补丁] ESC 关窗补丁挂载失败（仍可用 × / 关闭键）: " + e.Message); }

            Log.LogInfo(C.Name + " v" + C.Version + " 已加载（行星级时空场，无地面建筑）");
        }

        /// <summary>
        /// Parses the comma-separated id list, dropping empty, non-numeric and non-positive tokens.
        /// For example, "6006, x, -1" gives [6006]. A null or empty value, or any parse failure,
        /// keeps the defaults.
        /// </summary>
        private static void ApplySugarConfig()
        {
            try
            {
                var raw = SugarConfig?.Value;
                if (string.IsNullOrEmpty(raw)) return;
                var ids = raw.Split(',')
                    .Select(t => t.Trim())
                    .Where(t => t.Length > 0)
                    .Select(t => int.TryParse(t, out var v) ? v : 0)
                    .Where(v => v > 0)
                    .ToArray();
                // The parsed ids replace the defaults in place, but only when their count exactly
                // matches the existing array. With one default slot, "6006,6005" yields two ids
                // and is ignored with a warning.
                if (ids.Length == C.SugarItems.Length)
                    Array.Copy(ids, C.SugarItems, ids.Length);
                else
                    Log.LogWarning($"配置的糖 id 数量应为 {C.SugarItems.Length}，已忽略并沿用默认值");
            }
            catch (Exception e) { Log.LogWarning("解析糖 id 配置失败: " + e.Message); }
        }

        // —— 存档 ——
        public void Export(BinaryWriter w) => CoreLogic.Export(w);
        public void Import(BinaryReader r) => CoreLogic.Import(r);
        /// <summary>
        /// Drops CoreLogic's in-memory state, so nothing from the previously loaded save carries
        /// into the new one.
        /// </summary>
        public void IntoOtherSave() => CoreLogic.Clear();

        // —— Nebula（IMultiplayerModWithSettings）——
        public string Version => C.Version;
        /// <summary>
        /// Uses an ordinal exact match, so any difference, even trailing text on either version,
        /// fails the check.
        /// </summary>
        public bool CheckVersion(string hostVersion, string clientVersion) => string.Equals(hostVersion, clientVersion);

        private void Update()
        {
            // 面板守护
            try { CoreWindow.KeepAlive(); }
            catch (Exception e) { if (!_keepAliveWarned) { _keepAliveWarned = true; Log.LogWarning("[UI] 面板守护异常: " + e.Message); } }
        }

        private void OnDestroy()
        {
            // Each teardown step swallows its own exception, so a failure in one step does not
            // prevent the later ones from running.
            try { _harmony?.UnpatchSelf(); } catch { }
            try { OrbitalRing.Destroy(); } catch { }
            try { PlanetVeil.Destroy(); } catch { }
        }
    }
}
