/*
 * Adds a status button to the game's planet detail panel and hooks the mod into several game
 * screens through Harmony patches. The open postfix builds the button with Attach. The update
 * postfix calls Sync to toggle the button and refresh its caption and tint. A click opens
 * CoreWindow for the shown planet. The static fields are shared across these calls, and Sync does
 * nothing until Attach has recorded the same panel as owner. Further patches close the mod's
 * windows on Escape, skip the stock station model when SpaceStation asks, retitle and repower the
 * hub station window, and run CoreLogic.TickLogic after each logic frame.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ResonanceCore
{
    internal static class PlanetButton
    {
        /// <summary>
        /// _planetId and _planetName keep the last planet Sync saw, so OnClick can still resolve an
        /// id once the panel's planet is gone.
        /// </summary>
        private static GameObject _go;
        private static Text _label;
        private static Image _bg;
        private static UIPlanetDetail _owner;
        private static string _lastText;
        private static int _planetId = -1;
        private static string _planetName = "";

        private static readonly Color BgIdle = new Color(0.055f, 0.235f, 0.3f, 0.98f);
        private static readonly Color BgOn = new Color(0.075f, 0.38f, 0.46f, 0.98f);
        private static readonly Color BgOff = new Color(0.15f, 0.17f, 0.19f, 0.96f);

        public static void Attach(UIPlanetDetail p)
        {
            if (p == null || p.rectTrans == null) return;
            // Reopening the same panel keeps the existing button. Any other case destroys it and
            // builds a new one. Clearing _lastText forces the next Sync to write the caption and
            // colours.
            if (_go != null && _owner == p && _go.transform.parent == p.rectTrans) return;
            if (_go != null) Object.Destroy(_go);

            _owner = p;
            _lastText = null;

            var go = new GameObject("resonance-planet-btn", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(p.rectTrans, false);
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 8f);
            // Anchored along the bottom edge, 8 units up and 34 high. The −26 width, with a
            // centred pivot, leaves 13 units free on each side.
            rt.sizeDelta = new Vector2(-26f, 34f);

            _bg = go.AddComponent<Image>();
            _bg.sprite = CoreUI.White;
            _bg.type = Image.Type.Simple;
            _bg.color = BgIdle;
            _bg.raycastTarget = true;

            var btn = go.AddComponent<Button>();
            btn.targetGraphic = _bg;
            ColorBlock cb = btn.colors;
            // Button tints multiply the background colour that Sync sets. White leaves it
            // unchanged, and the 1.25 highlight brightens it on hover.
            cb.normalColor = Color.white;
            cb.highlightedColor = new Color(1.25f, 1.25f, 1.25f, 1f);
            cb.pressedColor = new Color(0.82f, 0.82f, 0.82f, 1f);
            cb.selectedColor = Color.white;
            cb.fadeDuration = 0.06f;
            btn.colors = cb;
            btn.onClick.AddListener(OnClick);

            _label = CoreUI.Label(go.transform, "label", C.LButton, 0f, 0f, 0f, 0f, 14, new Color(0.82f, 0.94f, 1f), TextAnchor.MiddleCenter);
            RectTransform lrt = _label.rectTransform;
            // The zero rect passed above is replaced here by full-stretch anchors, so the label
            // fills the button.
            lrt.anchorMin = Vector2.zero;
            lrt.anchorMax = Vector2.one;
            lrt.offsetMin = Vector2.zero;
            lrt.offsetMax = Vector2.zero;

            _go = go;
            Plugin.Log.LogInfo("[UI] 行星面板按钮已挂上");
        }

        public static void Sync(UIPlanetDetail p)
        {
            if (p == null || _go == null || _owner != p) return;

            // The button is shown only while the panel has a planet and its base info group is
            // active in the hierarchy.
            bool show = p.planet != null && p.baseInfoGroupGo != null && p.baseInfoGroupGo.activeInHierarchy;
            if (_go.activeSelf != show) _go.SetActive(show);
            if (!show) return;

            RectTransform rt = p.rectTrans;
            Vector2 size = rt.sizeDelta;
            // Adds 46 to the panel height on each call that shows the button, making room for the
            // 34-high button.
            rt.sizeDelta = new Vector2(size.x, size.y + 46f);

            PlanetData planet = p.planet;
            if (planet != null)
            {
                _planetId = planet.id;
                _planetName = planet.displayName;
            }

            // planet cannot be null here, because show required it.
            CoreInfo info = CoreLogic.Get(planet.id);
            bool hasFactory = planet.factory != null;
            bool ignited = info != null && info.Ignited;
            bool disabled = CoreLogic.FeatureDisabled;

            // Caption priority is: disabled feature, then ignited core, then no factory, then a
            // standby anchor. An ignited core shows its phase and percent while Phase is below 4,
            // and its tier name from then on, with the index clamped to 0..6. A PhaseProgress of
            // 0.374 prints 37%.
            string text = C.LButton;
            if (disabled)
                text += "\u3000·\u3000本档无限资源 · 已禁用";
            else if (ignited)
                text += info.Phase < C.PhaseRun
                    ? "\u3000·\u3000" + CoreLogic.PhaseShort(info) + " " + (info.PhaseProgress * 100f).ToString("0") + "%"
                    : "\u3000·\u3000" + C.TierName[Mathf.Clamp(info.Tier, 0, 6)] + " 运行中";
            else if (!hasFactory)
                text += "\u3000·\u3000需进入该星球";
            else if (info != null && info.Anchor)
                text += "\u3000·\u3000待机（锚点有效）";

            // Text and colours are written only when the caption changes, so repeated updates with
            // the same state touch nothing.
            if (text != _lastText)
            {
                _lastText = text;
                if (_label != null)
                {
                    _label.text = text;
                    _label.color = disabled ? new Color(0.6f, 0.64f, 0.68f) : new Color(0.82f, 0.94f, 1f);
                }
                if (_bg != null)
                {
                    _bg.color = disabled ? BgOff : ignited ? BgOn : BgIdle;
                }
            }
        }

        private static void OnClick()
        {
            // Prefers the panel's current planet and falls back to the stored id and name. An id
            // of zero or below means no planet was seen. Both later paths open the same window and
            // differ only in what they log.
            PlanetData planet = _owner != null ? _owner.planet : null;
            int id = planet != null ? planet.id : _planetId;
            string name = planet != null ? planet.displayName : _planetName;
            if (id <= 0)
            {
                Plugin.Log.LogWarning("[UI] 按钮被点击，但当前没有可用的行星（面板已关闭？）");
                return;
            }
            if (CoreLogic.FeatureDisabled)
            {
                Plugin.Log.LogInfo("[UI] 按钮点击: 行星=" + id + " → 本档无限资源，功能禁用，只显示说明");
                CoreWindow.Open(id, name);
                return;
            }
            Plugin.Log.LogInfo("[UI] 按钮点击: 行星=" + id);
            CoreWindow.Open(id, name);
        }
    }

    internal static class Patch_EscapeClose
    {
        internal static void Postfix()
        {
            try
            {
                // Acts only on Escape, only while one of the mod's windows is open, and only with
                // no message box up. Escape is consumed only when HandleEscape reports it handled
                // one, so otherwise the game still gets it.
                if (!VFInput.escape && !VFInput.delayedEscape) return;
                if (!CoreWindow.AnyOpen && !RerollWindow.IsOpen) return;
                if (UIMessageBox.activeCount > 0) return;
                if (CoreWindow.HandleEscape()) VFInput.UseEscape();
            }
            catch (System.Exception ex)
            { if (Time.frameCount % 600 == 0) Plugin.Log.LogWarning("ESC 关窗失败（本帧忽略）: " + ex.Message); }
        }
    }

    internal static class Patch_NoVanillaStationModel
    {
        public const string Target = "CreateEntityDisplayComponents";

        internal static bool Prefix(PlanetFactory __instance, int entityId)
        {
            // A false return from a Harmony prefix skips the original, so the entities
            // SpaceStation wants hidden get no display components. If the check throws, the
            // original runs.
            try { return !SpaceStation.ShouldStayHidden(__instance, entityId); }
            catch (System.Exception ex)
            {
                if (Time.frameCount % 600 == 0) Plugin.Log.LogWarning("原版站模型拦截失败（按原版继续建）: " + ex.Message);
                return true;
            }
        }
    }

    internal static class Patch_HubStationTitle
    {
        internal static void Postfix(UIStationWindow __instance)
        {
            try
            {
                if (__instance == null || !__instance.active || __instance.titleText == null) return;
                PlanetFactory factory = __instance.factory;
                if (factory == null || factory.transport == null) return;
                int id = __instance.stationId;
                StationComponent[] pool = factory.transport.stationPool;
                if (pool == null || id <= 0 || id >= pool.Length) return;
                // Only the hub station's window gets the new title, and it is assigned only when
                // the text differs.
                if (!SpaceStation.IsHubStation(factory, pool[id])) return;
                if (__instance.titleText.text != C.HubStationTitle)
                    __instance.titleText.text = C.HubStationTitle;
            }
            catch { }
        }
    }

    internal static class Patch_HubStationPowerUI
    {
        internal static void Postfix(UIStationWindow __instance)
        {
            try
            {
                if (__instance == null || !__instance.active) return;
                PlanetFactory factory = __instance.factory;
                if (factory == null || factory.transport == null || factory.planet == null) return;
                int id = __instance.stationId;
                StationComponent[] pool = factory.transport.stationPool;
                if (pool == null || id <= 0 || id >= pool.Length) return;
                StationComponent station = pool[id];
                // Replaces the window's power readout for the hub station with values from
                // CoreInfo.HubPowered and the station's stored energy.
                if (!SpaceStation.IsHubStation(factory, station)) return;
                CoreInfo info = CoreLogic.Get(factory.planet.id);
                if (info == null) return;

                // Unpowered, the window shows an out-of-fuel state in its off colours and returns,
                // leaving the energy bar as the window drew it.
                if (!info.HubPowered)
                {
                    if (__instance.stateText != null)
                    {
                        __instance.stateText.text = "断料 · 需反物质";
                        __instance.stateText.color = __instance.powerOffColor;
                    }
                    if (__instance.powerText != null)
                    {
                        __instance.powerText.text = "无燃料";
                        __instance.powerText.color = __instance.powerOffColor;
                    }
                    if (__instance.powerIcon != null)
                        __instance.powerIcon.color = __instance.powerOffIconColor;
                    return;
                }

                // A full station needs a positive energyMax, so a powered station with zero
                // capacity reads as charging. Charging shows a fixed 60MW, and full shows standby.
                bool full = station.energyMax > 0 && station.energy >= station.energyMax;
                if (__instance.powerText != null)
                {
                    __instance.powerText.text = full ? "待机" : "60MW";
                    __instance.powerText.color = __instance.powerNormalColor;
                }
                if (__instance.stateText != null)
                {
                    __instance.stateText.text = full ? "已充满 · 反物质供能" : "充电中 · 反物质供能";
                    __instance.stateText.color = full ? __instance.idleColor : __instance.chargeColor;
                }
                if (__instance.powerIcon != null)
                    __instance.powerIcon.color = __instance.powerNormalIconColor;
                if (__instance.energyBar != null)
                    __instance.energyBar.color = __instance.energyBarColor0;
            }
            catch { }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(UIPlanetDetail), "_OnOpen")]
    internal static class Patch_PlanetDetailOpen
    {
        private static void Postfix(UIPlanetDetail __instance)
        {
            // Attach runs before Sync so that the button exists and the owner matches. Here errors
            // are logged each time, unlike the throttled update path.
            try { PlanetButton.Attach(__instance); PlanetButton.Sync(__instance); }
            catch (System.Exception ex) { Plugin.Log.LogWarning("行星面板按钮创建失败: " + ex.Message); }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(UIPlanetDetail), "_OnUpdate")]
    internal static class Patch_PlanetDetailUpdate
    {
        private static void Postfix(UIPlanetDetail __instance)
        {
            try { PlanetButton.Sync(__instance); }
            catch (System.Exception ex)
            { if (Time.frameCount % 600 == 0) Plugin.Log.LogWarning("行星面板按钮刷新失败: " + ex.Message); }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(UIPlanetDetail), "_OnClose")]
    internal static class Patch_PlanetDetailClose
    {
        private static void Postfix()
        {
            Plugin.Log.LogInfo("[UI] 行星详情已关闭，时空场窗口保持打开");
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GameLogic), "LogicFrame")]
    internal static class Patch_GameLogicFrame
    {
        private static void Postfix()
        {
            // Errors here are logged with their stack trace, but only on frames whose count is a
            // multiple of 300.
            try { CoreLogic.TickLogic(); }
            catch (System.Exception ex)
            { if (Time.frameCount % 300 == 0) Plugin.Log.LogError("时空场主循环异常: " + ex); }
        }
    }
}
