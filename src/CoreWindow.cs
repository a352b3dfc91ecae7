/*
 * Builds and drives one floating panel for a single planet's field. The panel is created lazily on
 * a dedicated canvas that copies the game's overlay canvas settings, filled once by Build, then
 * redrawn by Refresh every third frame from the CoreInfo record that CoreLogic.Ensure returns for
 * the open planet id. Button handlers either forward the click through SendToHost when Mp.IsClient
 * is true, or apply it locally through Act, which logs failures, calls Mp.HostDirty and refreshes.
 * The _wantOpen flag separates a user close from an outside hide, so KeepAlive keeps restoring the
 * panel until the user closes it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace ResonanceCore
{
    /// <summary>
    /// 行星时空场面板：
    /// ┌─ 顶栏：标题 · 关闭
    /// ├─ 状态行
    /// ├─ 行星护盾覆盖率条
    /// ├─ 行星储料池（反物质 / 临界光子 / 宇宙矩阵）
    /// ├─ 点火条件 + 辊道材料图标行
    /// ├─ 按钮（投入 / 一键填满 / 自动补料 · 开启 / 停机 · 档位）
    /// ├─ 阶段进度 · 提示
    /// ├─ 物流站
    /// └─ 矿脉重构
    /// </summary>
    internal class CoreWindow : MonoBehaviour
    {
        // ================ 布局（700×800 · 单列） ================

        private const float W = 700f, H = 800f, Pad = 18f;
        /// <summary>
        /// Width of every full-width bar and row: 700 − 2×18 = 664. The button, tier and ring-slot
        /// widths below are all split out of this value.
        /// </summary>
        private const float BarW = W - Pad * 2f;

        /// <summary>
        /// Single shared instance that every static entry point goes through. KeepAlive sets it to
        /// null when it finds the canvas destroyed, so the next Open builds both canvas and panel
        /// again.
        /// </summary>
        private static CoreWindow _inst;
        /// <summary>
        /// Stays at -1 until Open assigns a planet. Refresh and every action look up their CoreInfo
        /// and factory through CoreLogic with this id.
        /// </summary>
        private int _planetId = -1;
        private string _planetName = "";

        // —— 根容器 ——
        private RectTransform _root;

        // —— 控件 ——
        private Text _title;
        private Text _stateText;
        private Text _phaseText;
        private Image _buildBar;        // 点火后建造环体进度
        private Text _shieldText;
        private Image _shieldBar;

        /// <summary>
        /// Three condition lines that SetCond prefixes with ✓ or ✗. Their wording depends on
        /// whether the field is ignited, on standby or idle.
        /// </summary>
        private Text _condShield, _condSugar, _condFuel;

        // 储料池三行：名称 / 储备 / 本星可用
        private readonly Text[] _poolName = new Text[3];
        /// <summary>
        /// Indexed 0..2 in the order of the pool names built in BuildContent. Refresh writes
        /// reserve and cap into _poolRes and the count found on the planet into _poolAvail.
        /// </summary>
        private readonly Text[] _poolRes = new Text[3];
        private readonly Text[] _poolAvail = new Text[3];

        private Text _tierText;
        private Text _hintText;
        private Text _holdText;
        /// <summary>
        /// Sized 7 so that tier numbers 1 to 6 index both arrays directly. BuildContent fills only
        /// slots 1..6, and slot 0 stays empty.
        /// </summary>
        private GameObject[] _tierBtns = new GameObject[C.TierCount];
        private Image[] _tierBg = new Image[C.TierCount];
        /// <summary>
        /// Collects every button made by CoreUI.Btn: feed, fill, auto, ignite, stop, the six tiers,
        /// hub, ring and reroll. When the feature is disabled, Refresh greys all of them out in one
        /// loop.
        /// </summary>
        private readonly List<GameObject> _btns = new List<GameObject>();

        private Text _btnIgniteLabel;
        private Text _btnAutoLabel;

        // 一键填满按钮（沙盒专属）
        private GameObject _btnFill;
        /// <summary>
        /// Refresh rewrites this caption on every pass, depending on whether the save is in sandbox
        /// mode.
        /// </summary>
        private Text _btnFillLabel;

        // —— 「登环」按钮 ——
        private GameObject _btnRing;
        /// <summary>
        /// Caption flips between going up and coming down, according to StationAccess.IsOnStation.
        /// </summary>
        private Text _btnRingLabel;

        // 矿脉重构行
        private Text _rollText;

        // 本档无限资源时覆盖整块界面的说明遮罩
        private GameObject _disableMask;

        // 提示条（短暂覆盖状态说明）
        private string _toast;
        /// <summary>
        /// Frame number at which _toast was set. Refresh shows the toast while fewer than 240
        /// frames have passed since then, and afterwards clears it.
        /// </summary>
        private int _toastFrame;

        // 辊道材料行
        private GameObject _ringRow;
        /// <summary>
        /// Last inventory recount time, in unscaled seconds. Starting at −9 means the 0.5 s gap is
        /// already exceeded, so the first Refresh recounts at once.
        /// </summary>
        private float _ringT = -9f;
        /// <summary>
        /// Result of the last RefreshRingRow. It is true when materials are sufficient, already
        /// delivered, exempt in sandbox, or when no material ids are configured. Refresh folds it
        /// into the ignition condition.
        /// </summary>
        private bool _ringOk = true;
        private string _ringState = "";
        /// <summary>
        /// Holds at most eight material slots. BuildRingRow and RefreshRingRow stop at this length
        /// even if more material ids are configured.
        /// </summary>
        private readonly Image[] _ringSlot = new Image[8];
        private readonly Image[] _ringIcon = new Image[8];
        private readonly Text[] _ringName = new Text[8];
        private readonly Text[] _ringNum = new Text[8];
        /// <summary>
        /// Per-slot counts taken from CoreLogic.RingHaveAll. The whole array is replaced on each
        /// recount. It keeps its old values while the planet is unloaded or an anchor is saved.
        /// </summary>
        private long[] _ringHave = new long[8];

        /// <summary>
        /// Canvas shared by every panel instance, made by EnsureCanvas. A destroyed Unity object
        /// compares equal to null, which is how KeepAlive notices the game removed it.
        /// </summary>
        private static Canvas _canvas;
        /// <summary>
        /// Set true by Open and false only by CloseIfOpen. KeepAlive, AnyOpen and OnDisable read it
        /// to tell an outside hide from a deliberate close.
        /// </summary>
        private static bool _wantOpen;
        /// <summary>
        /// Limits the restore log line, and the Refresh that goes with it, to once per outside
        /// hide. Open and a re-parent to the scene root reset it.
        /// </summary>
        private static bool _restoreLogged;

        // ================ 生命周期 ================

        public static bool IsOpen
        {
            // Checks only the instance's own active flag, not _wantOpen. Toggle therefore closes
            // whatever panel is currently visible.
            get { return _inst != null && _inst.gameObject.activeSelf; }
        }

        public static void Open(int planetId, string planetName)
        {
            // Creation is lazy. When UIRoot or its overlay canvas is not ready, Create leaves
            // _inst null and this open request is dropped.
            if (_inst == null) Create();
            if (_inst == null) return;

            _inst._planetId = planetId;
            // A null name falls back to a label built from the id; for example, planet 103 gives
            // "行星 #103".
            _inst._planetName = planetName ?? ("行星 #" + planetId);
            // Drops any toast left from an earlier planet, so it is not shown over this one.
            _inst._toast = null;
            _wantOpen = true;
            _restoreLogged = false;

            _inst.gameObject.SetActive(true);
            // As the last sibling, the panel draws above other children of the same canvas and
            // gets their clicks first.
            _inst.transform.SetAsLastSibling();
            // Refreshes at once rather than waiting for the next frame count divisible by three in
            // Update.
            _inst.Refresh();
            _inst.LogLayout();
            Plugin.Log.LogInfo("[UI] 打开时空场面板: 行星=" + planetId + " 名称=" + _inst._planetName + " 沙盒=" + CoreLogic.SandboxMode + "（" + CoreLogic.SandboxDetail + "）" + (CoreLogic.FeatureDisabled ? "（本档无限资源 → 只显示禁用说明，不启用任何功能）" : ""));
        }

        public static void CloseIfOpen()
        {
            _wantOpen = false;                    // 用户主动关 → KeepAlive 不再拉起
            // Closing the panel also closes the reroll window, even when the panel itself is
            // already hidden.
            RerollWindow.Close();
            if (_inst != null && _inst.gameObject.activeSelf) _inst.gameObject.SetActive(false);
        }

        /// <summary>任一本模组窗口在屏（ESC 分层关闭用）</summary>
        public static bool AnyOpen
        {
            // Unlike IsOpen, this also requires _wantOpen, the flag that CloseIfOpen clears.
            get { return _inst != null && _wantOpen && _inst.gameObject.activeSelf; }
        }

        /// <summary>
        /// ESC 统一出口 · 两个面板都开着时只关最上面的一个（矿脉重构窗口优先）。
        /// 返回 true = 本模组消化了本次按键（调用方应跳过原版 ESC 链）。
        /// </summary>
        public static bool HandleEscape()
        {
            // The reroll window is checked first, so one key press closes only the topmost window.
            // A second press then reaches the planet panel.
            if (RerollWindow.IsOpen)
            {
                RerollWindow.Close();
                Plugin.Log.LogInfo("[UI] ESC 关闭矿脉重构窗口");
                return true;
            }
            if (AnyOpen)
            {
                CloseIfOpen();
                Plugin.Log.LogInfo("[UI] ESC 关闭时空场面板");
                return true;
            }
            // Returning false lets the caller continue with the game's own escape handling.
            return false;
        }

        public static void Toggle(int planetId, string planetName)
        {
            // A visible panel is closed even when it shows a different planet. A second call then
            // opens the requested one.
            if (IsOpen) { CloseIfOpen(); return; }
            Open(planetId, planetName);
        }

        /// <summary>对外：本模组独立画布的根</summary>
        public static RectTransform RootParent
        {
            // Builds the canvas on demand. The result is null while UIRoot or its overlay canvas
            // is missing.
            get { Canvas c = EnsureCanvas(); return c != null ? (RectTransform)c.transform : null; }
        }

        /// <summary>画布排序值 · 取 UIRoot 覆盖式画布最大排序 + 50</summary>
        private static int WantSortingOrder()
        {
            // Takes the higher sortingOrder of the two overlay canvases and adds 50. For example,
            // orders 10 and 30 give 80, which draws above both. Without UIRoot the result is 50.
            int best = 0;
            if (UIRoot.instance != null)
            {
                if (UIRoot.instance.overlayCanvas != null) best = UIRoot.instance.overlayCanvas.sortingOrder;
                if (UIRoot.instance.overlayCanvasTop != null) best = Mathf.Max(best, UIRoot.instance.overlayCanvasTop.sortingOrder);
            }
            return best + 50;
        }

        /// <summary>确保独立画布存在 · 参照原版 overlayCanvas 镜像属性（渲染模式/相机/平面距离/排序层/缩放器）</summary>
        private static Canvas EnsureCanvas()
        {
            if (_canvas != null) return _canvas;
            // Returns null without caching anything when the overlay canvas is not ready, so a
            // later call can still build the canvas.
            if (UIRoot.instance == null || UIRoot.instance.overlayCanvas == null) return null;
            Canvas orig = UIRoot.instance.overlayCanvas;

            GameObject go = new GameObject("ResonanceUICanvas", typeof(RectTransform));
            // Placed beside the game's overlay canvas, so it lives inside the same UI hierarchy;
            // falls back to the UIRoot transform.
            Transform p = orig.transform.parent != null ? orig.transform.parent : UIRoot.instance.transform;
            go.transform.SetParent(p, false);
            go.transform.SetAsLastSibling();
            // Copies the overlay canvas's layer. Create later pushes the same layer down onto
            // every node of the panel.
            go.layer = orig.gameObject.layer;
            int uiLayer = go.layer;

            RectTransform rt = (RectTransform)go.transform;
            // Stretches the canvas rect to its parent on all four edges with zero offsets.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.localScale = Vector3.one;

            Canvas c = go.AddComponent<Canvas>();
            c.renderMode = orig.renderMode;
            // Uses the main camera when the overlay has none. A camera matters only in
            // camera-space render mode.
            c.worldCamera = orig.worldCamera != null ? orig.worldCamera : Camera.main;
            c.planeDistance = orig.planeDistance;
            c.sortingLayerID = orig.sortingLayerID;
            c.sortingOrder = WantSortingOrder();
            if (c.renderMode == RenderMode.ScreenSpaceCamera)
            {
                // A camera whose cullingMask lacks this layer's bit would draw nothing of the
                // canvas; for example, layer 5 needs bit 1<<5 = 32 set. In that case, or with no
                // camera at all, overlay mode is used instead.
                if (c.worldCamera == null || (c.worldCamera.cullingMask & (1 << uiLayer)) == 0)
                {
                    c.renderMode = RenderMode.ScreenSpaceOverlay;
                    c.worldCamera = null;
                    Plugin.Log.LogWarning("[UI] UI 相机的剔除遮罩不含 UI 层 → 改用 Screen Space-Overlay 渲染");
                }
            }

            CanvasScaler sc = go.AddComponent<CanvasScaler>();
            CanvasScaler origSc = orig.GetComponent<CanvasScaler>();
            // Copies every scaler setting so panel sizes scale with the game's own UI. When the
            // original has no scaler, sizes stay in raw pixels.
            if (origSc != null)
            {
                sc.uiScaleMode = origSc.uiScaleMode;
                sc.referenceResolution = origSc.referenceResolution;
                sc.screenMatchMode = origSc.screenMatchMode;
                sc.matchWidthOrHeight = origSc.matchWidthOrHeight;
                sc.scaleFactor = origSc.scaleFactor;
                sc.referencePixelsPerUnit = origSc.referencePixelsPerUnit;
                sc.dynamicPixelsPerUnit = origSc.dynamicPixelsPerUnit;
            }
            else sc.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;

            // Without a GraphicRaycaster the canvas would draw but ignore every click.
            go.AddComponent<GraphicRaycaster>();
            // The canvas is cached only after full setup, so a half-built canvas is never
            // returned.
            _canvas = c;

            Plugin.Log.LogInfo("[UI] 独立画布已创建: 排序=" + c.sortingOrder + " 排序层=" + c.sortingLayerName + " 层=" + uiLayer + "（原版=" + orig.gameObject.layer + "） 模式=" + c.renderMode +" 相机=" + (c.worldCamera != null ? c.worldCamera.name : "无") + " 平面距离=" + c.planeDistance + " 参考分辨率=" + sc.referenceResolution + " 缩放模式=" + (origSc != null ? origSc.uiScaleMode.ToString() : "无") + " 相机剔除遮罩=" + (orig.worldCamera != null ? ("0x" + orig.worldCamera.cullingMask.ToString("X")) : "无相机"));
            return _canvas;
        }

        private static void Create()
        {
            if (UIRoot.instance == null || UIRoot.instance.overlayCanvas == null)
            {
                Plugin.Log.LogWarning("UIRoot 尚未就绪，无法创建面板");
                return;
            }

            // The skin loads before ShellTemplate is read below and before Build runs DressShell.
            CoreUI.LoadSkinOnce();

            Canvas uiCanvas = EnsureCanvas();
            // With no dedicated canvas, the panel hangs directly under the game's overlay canvas.
            Transform parent = uiCanvas != null ? uiCanvas.transform : UIRoot.instance.overlayCanvas.transform;

            GameObject go;
            // Clones the game's window shell when a template exists; otherwise an empty node gets
            // a self-drawn shell in Build.
            if (CoreUI.ShellTemplate != null)
                go = UnityEngine.Object.Instantiate(CoreUI.ShellTemplate, parent, false);
            else
                go = new GameObject("ResonancePlanetWindow", typeof(RectTransform));

            go.name = "ResonancePlanetWindow";
            go.transform.SetParent(parent, false);
            go.SetActive(true);

            // Build runs straight after AddComponent, before any Update, so every control exists
            // by the time Open calls Refresh.
            _inst = go.AddComponent<CoreWindow>();
            _inst.Build();

            // The layer is set recursively after Build, so every created or cloned child carries
            // the layer the canvas camera renders.
            SetLayer(go, uiCanvas != null ? uiCanvas.gameObject.layer : go.layer);
            Plugin.Log.LogInfo("[UI] 面板已创建: 外壳=" + (CoreUI.ShellTemplate != null ? "原版克隆" : "自绘") + " 画布尺寸=" + ((RectTransform)parent).rect.size + " 窗口层=" + go.layer + " 激活=" + go.activeInHierarchy);
        }

        private static void SetLayer(GameObject go, int layer)
        {
            // Recursion stops on null and descends through every child regardless of its active
            // state.
            if (go == null) return;
            go.layer = layer;
            Transform t = go.transform;
            for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i).gameObject, layer);
        }

        // ================ Update：刷新 + 保活 ================

        private bool _refreshWarned;    // 刷新异常只警告一次 · 避免灌爆日志

        private void Update()
        {
            if (!gameObject.activeSelf) return;
            // Redraws every third frame to cut per-frame counting work. The toast timer in Refresh
            // still measures raw frames.
            if (Time.frameCount % 3 != 0) return;
            try { Refresh(); }
            catch (Exception e)
            {
                // Only the first exception is logged. Later failures are swallowed so a broken
                // refresh cannot flood the log every third frame.
                if (!_refreshWarned)
                {
                    _refreshWarned = true;
                    Plugin.Log.LogWarning("[UI] 面板刷新异常（后续静默）: " + e);
                }
            }
        }

        /// <summary>
        /// 保活：用户未主动关闭时，把被游戏隐藏的画布与面板拉回来，并保持排序在原版界面之上。
        /// </summary>
        public static void KeepAlive()
        {
            // There is nothing to restore when the panel was never built or the user closed it.
            if (_inst == null || !_wantOpen) return;
            if (UIRoot.instance == null || UIRoot.instance.overlayCanvas == null) return;   // 场面未就绪
            // Dropping _inst lets the next Open recreate both canvas and panel.
            if (_canvas == null) { _inst = null; return; }   // 画布已被销毁

            // 画布本体被游戏隐藏 → 重新激活；父级也被隐藏 → 挂到场景根
            if (!_canvas.gameObject.activeInHierarchy)
            {
                // First tries re-enabling the canvas itself. If it is still inactive in the
                // hierarchy, an ancestor is off, so the canvas is detached to the scene root and
                // re-enabled.
                if (!_canvas.gameObject.activeSelf) _canvas.gameObject.SetActive(true);
                if (!_canvas.gameObject.activeInHierarchy)
                {
                    _canvas.transform.SetParent(null, false);
                    _canvas.gameObject.SetActive(true);
                    _restoreLogged = false;
                    Plugin.Log.LogInfo("[UI] 画布父级被游戏隐藏 → 已挂到场景根");
                }
            }

            // —— 层序恢复 ——
            Canvas uiRoot = UIRoot.instance.overlayCanvas;
            // Re-applied on every call, because the game's own canvas orders can change. Values
            // are only written when they differ.
            int order = WantSortingOrder();
            if (_canvas.sortingOrder != order) _canvas.sortingOrder = order;
            if (_canvas.sortingLayerID != uiRoot.sortingLayerID) _canvas.sortingLayerID = uiRoot.sortingLayerID;
            // If something moved the panel off this canvas, it is put back and raised to the top.
            if (_inst.transform.parent != _canvas.transform) { _inst.transform.SetParent(_canvas.transform, false); _inst.transform.SetAsLastSibling(); }

            // Reactivates the panel. The log line and an immediate Refresh happen once per hide
            // episode, guarded by _restoreLogged.
            if (!_inst.gameObject.activeInHierarchy)
            {
                _inst.gameObject.SetActive(true);
                if (!_restoreLogged)
                {
                    _restoreLogged = true;
                    Plugin.Log.LogInfo("[UI] 面板曾被外部关闭（ESC / 全屏切换 / 星图关闭 / 打开其它窗口），已自动恢复");
                    _inst.Refresh();
                }
            }
        }

        /// <summary>调查用：哪个祖先节点被外部停用了（不是点 × 的那种隐藏）</summary>
        private void OnDisable()
        {
            if (!_wantOpen) return;       // 用户关闭触发的隐藏 · 正常
            try
            {
                // Walks up to eight ancestors and notes each one's own active flag, to record
                // which node went inactive.
                System.Text.StringBuilder sb = new System.Text.StringBuilder("[UI] 面板被外部隐藏（不是点 ×）: ");
                Transform t = transform;
                for (int i = 0; t != null && i < 8; t = t.parent, i++)
                {
                    sb.Append(t.name).Append(t.gameObject.activeSelf ? "(开)" : "(关)").Append(" < ");
                }
                sb.Append("画布排序=").Append(_canvas != null ? _canvas.sortingOrder.ToString() : "?");
                Plugin.Log.LogWarning(sb.ToString());
            }
            catch { }
        }

        private void LogLayout()
        {
            try
            {
                // Forces a layout pass so the logged rect sizes are current.
                Canvas.ForceUpdateCanvases();
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("[UI] 外壳布局 root=" + _root.rect.size);
                for (int i = 0; i < _root.childCount; i++)
                {
                    Transform ch = _root.GetChild(i);
                    RectTransform crt = ch as RectTransform;
                    Image img = ch.GetComponent<Image>();
                    sb.Append("  - ").Append(ch.name).Append(" pos=").Append(crt != null ? crt.anchoredPosition.ToString() : "?")
                      .Append(" size=").Append(crt != null ? crt.rect.size.ToString() : "?")
                      .Append(" alpha=").Append(img != null ? img.color.a.ToString("0.00") : "-")
                      .Append(" sprite=").Append(img != null && img.sprite != null ? img.sprite.name : "无")
                      .Append(" active=").Append(ch.gameObject.activeSelf)
                      .AppendLine();
                }
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception e) { Plugin.Log.LogWarning("外壳布局日志失败: " + e.Message); }
        }

        // ================ 构建 ================

        private void Build()
        {
            // Anchors the panel at the canvas centre with a fixed 700×800 size. Dragging later
            // changes only anchoredPosition.
            _root = (RectTransform)transform;
            _root.anchorMin = new Vector2(0.5f, 0.5f);
            _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.pivot = new Vector2(0.5f, 0.5f);
            _root.sizeDelta = new Vector2(W, H);
            _root.anchoredPosition = Vector2.zero;
            _root.localScale = Vector3.one;

            if (CoreUI.ShellTemplate != null) DressShell();
            else BuildFallbackShell();

            // Content is built after the shell, so its controls draw above the shell graphics.
            BuildContent();

            // 标题栏拖动热区
            BuildDragStrip();

            // 关闭按钮条排到最后 · 不被内容压住
            Transform btnBox = CoreUI.FindDeep(_root, "btn-box");
            // Moved last so the close button stays above the content and the disable mask, and
            // still receives clicks.
            if (btnBox != null) btnBox.SetAsLastSibling();
        }

        /// <summary>克隆外壳可能带着隐藏动画的半透明状态 → 全部复位为可见可交互</summary>
        private void ResetShellVisibility()
        {
            // Includes inactive children and forces every CanvasGroup back to fully opaque and
            // clickable.
            CanvasGroup[] groups = GetComponentsInChildren<CanvasGroup>(true);
            for (int i = 0; i < groups.Length; i++)
            {
                if (groups[i] == null) continue;
                groups[i].alpha = 1f;
                groups[i].interactable = true;
                groups[i].blocksRaycasts = true;
            }
            foreach (Image img in GetComponentsInChildren<Image>(true))
            {
                if (img == null) continue;
                Color col = img.color;
                // Restores full alpha only on the root Image, and only when it is below 0.02.
                // Other images keep their colour unless they are one of the named parts below.
                if (col.a < 0.02f && img.transform == _root)
                    img.color = new Color(col.r, col.g, col.b, 1f);
            }
            // Each named part that is almost invisible gets alpha 1, keeping its own RGB.
            foreach (string name in new string[] { "panel-bg", "border", "glass", "title-text", "btn-box", "btn-border", "deco" })
            {
                Transform t = CoreUI.FindDeep(_root, name);
                if (t == null) continue;
                Graphic g = t.GetComponent<Graphic>();
                if (g != null && g.color.a < 0.02f)
                    g.color = new Color(g.color.r, g.color.g, g.color.b, 1f);
            }
        }

        /// <summary>整理克隆来的原版外壳：铺满边框、去掉原版拖动与事件、接管标题和关闭按钮</summary>
        private void DressShell()
        {
            ResetShellVisibility();

            // Stretches border and glass to all four edges, so they follow the root's 700×800
            // size.
            foreach (string name in new string[] { "border", "glass" })
            {
                Transform t = CoreUI.FindDeep(_root, name);
                if (t == null) continue;
                RectTransform rt = (RectTransform)t;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
            }

            // Removes the template's drag trigger and every EventTrigger, so only the drag strip
            // built later moves the window.
            Transform dragTrigger = CoreUI.FindDeep(_root, "drag-trigger");
            if (dragTrigger != null) Destroy(dragTrigger.gameObject);

            EventTrigger[] triggers = GetComponentsInChildren<EventTrigger>(true);
            for (int i = 0; i < triggers.Length; i++)
            {
                if (triggers[i] != null) Destroy(triggers[i]);
            }

            // Makes the root image a raycast target, so clicks on empty panel area stop at the
            // panel.
            Image rootImg = _root.GetComponent<Image>();
            if (rootImg != null) rootImg.raycastTarget = true;

            Transform titleT = CoreUI.FindDeep(_root, "title-text");
            if (titleT != null)
            {
                _title = titleT.GetComponent<Text>();
                if (_title != null)
                {
                    RectTransform rt = (RectTransform)titleT;
                    // Pins the title to the top-left at (28, −5). Its 618 width stops short of the
                    // close box on the right.
                    rt.anchorMin = new Vector2(0f, 1f);
                    rt.anchorMax = new Vector2(0f, 1f);
                    rt.pivot = new Vector2(0f, 1f);
                    rt.anchoredPosition = new Vector2(28f, -5f);
                    rt.sizeDelta = new Vector2(618f, 32f);
                    _title.horizontalOverflow = HorizontalWrapMode.Wrap;
                    _title.verticalOverflow = VerticalWrapMode.Truncate;
                    _title.alignment = TextAnchor.MiddleLeft;
                    _title.resizeTextForBestFit = true;
                    _title.resizeTextMinSize = 12;
                    _title.resizeTextMaxSize = Mathf.Max(16, CoreUI.Size(CoreUI.TitleSize));
                    _title.lineSpacing = 1f;
                }
            }
            // Used when the template has no title text. The wrap and best-fit settings below are
            // applied on both paths.
            if (_title == null)
                _title = CoreUI.Label(_root, "title", "", 28f, 4f, 604f, 30f, CoreUI.TitleSize, CoreUI.TitleColor, TextAnchor.MiddleLeft);
            _title.horizontalOverflow = HorizontalWrapMode.Wrap;
            _title.verticalOverflow = VerticalWrapMode.Truncate;
            _title.resizeTextForBestFit = true;
            _title.resizeTextMinSize = 12;
            _title.resizeTextMaxSize = Mathf.Max(16, CoreUI.Size(CoreUI.TitleSize));

            // 关闭按钮条：贴右上角，关闭按钮居中
            Transform btnBox = CoreUI.FindDeep(_root, "btn-box");
            if (btnBox != null)
            {
                // Removes the menu button, leaving the close button as the only control in the
                // box.
                Transform menuBtn = CoreUI.FindDeep(btnBox, "menu-wnd-btn");
                if (menuBtn != null) Destroy(menuBtn.gameObject);

                Transform closeBtn = CoreUI.FindDeep(btnBox, "close-wnd-btn");
                if (closeBtn != null)
                {
                    RectTransform rt = (RectTransform)closeBtn;
                    rt.anchorMin = new Vector2(0.5f, 0.5f);
                    rt.anchorMax = new Vector2(0.5f, 0.5f);
                    rt.pivot = new Vector2(0.5f, 0.5f);
                    rt.anchoredPosition = Vector2.zero;
                    rt.sizeDelta = new Vector2(32f, 30f);
                    // The game's UIButton raises an int-id onClick event. Otherwise a plain Unity
                    // Button is reused or added, using the node's Image as its target graphic.
                    UIButton ub = closeBtn.GetComponent<UIButton>();
                    if (ub != null) ub.onClick += delegate(int id) { CloseIfOpen(); };
                    else
                    {
                        Button b = closeBtn.GetComponent<Button>();
                        if (b == null) b = closeBtn.gameObject.AddComponent<Button>();
                        if (b.targetGraphic == null) b.targetGraphic = closeBtn.GetComponent<Image>();
                        b.onClick.AddListener(delegate { CloseIfOpen(); });
                    }
                }

                // Pins the box to the top-right corner, 4 units in, at 36×30, with the close
                // button centred inside.
                RectTransform btnBoxRT = (RectTransform)btnBox;
                btnBoxRT.anchorMin = new Vector2(1f, 1f);
                btnBoxRT.anchorMax = new Vector2(1f, 1f);
                btnBoxRT.pivot = new Vector2(1f, 1f);
                btnBoxRT.anchoredPosition = new Vector2(-4f, -4f);
                btnBoxRT.sizeDelta = new Vector2(36f, 30f);
            }
        }

        /// <summary>标题栏拖动条（关闭按钮留在右侧）</summary>
        private void BuildDragStrip()
        {
            RectTransform rt = CoreUI.Node(_root, "drag-strip");
            // Covers the top 40 units from x = 2 to x = 650. This stops short of the close box,
            // which spans x = 660 to 696.
            CoreUI.Rect(rt, 2f, 2f, W - 52f, 40f);

            Image img = rt.gameObject.AddComponent<Image>();
            img.sprite = CoreUI.White;
            img.type = Image.Type.Simple;
            img.color = new Color(0f, 0f, 0f, 0.0f);  // 全透明 · 只有命中测试
            img.raycastTarget = true;

            WindowDrag d = rt.gameObject.AddComponent<WindowDrag>();
            d.target = _root;
            // 范围界：窗口父级的边界
            d.bounds = _root.parent as RectTransform;
        }

        /// <summary>兜底外壳（原版外壳模板缺失时自绘）</summary>
        private void BuildFallbackShell()
        {
            CoreUI.Panel(_root, "bg", 0f, 0f, W, H, new Color(0.055f, 0.082f, 0.110f, 0.96f));
            Image titleBar = CoreUI.Panel(_root, "titlebar", 0f, 0f, W, 36f, new Color(0f, 0f, 0f, 0.22f));
            titleBar.raycastTarget = true;
            CoreUI.Panel(_root, "titleline", 0f, 35f, W, 1f, new Color(1f, 1f, 1f, 0.13f));
            // Near-invisible catcher with alpha 0.001 covers the body below the title bar, so
            // clicks there stop at the panel.
            Image catcher = CoreUI.Panel(_root, "click-catch", 0f, 36f, W, H - 36f, new Color(0f, 0f, 0f, 0.001f));
            catcher.raycastTarget = true;

            _title = CoreUI.Label(_root, "title", "", Pad, 4f, W - 80f, 30f, CoreUI.TitleSize, CoreUI.TitleColor, TextAnchor.MiddleLeft);

            RectTransform closeRt = CoreUI.Node(_root, "close");
            closeRt.anchorMin = new Vector2(1f, 1f); closeRt.anchorMax = new Vector2(1f, 1f);
            closeRt.pivot = new Vector2(1f, 1f);
            closeRt.anchoredPosition = new Vector2(-8f, -4f);
            closeRt.sizeDelta = new Vector2(30f, 28f);
            Image closeImg = closeRt.gameObject.AddComponent<Image>();
            closeImg.sprite = CoreUI.CloseSprite != null ? CoreUI.CloseSprite : CoreUI.White;
            closeImg.color = CoreUI.CloseSprite != null ? CoreUI.CloseTint : new Color(0.5f, 0.5f, 0.55f, 1f);
            closeImg.raycastTarget = true;
            Button closeBtn = closeRt.gameObject.AddComponent<Button>();
            closeBtn.targetGraphic = closeImg;
            closeBtn.onClick.AddListener(delegate { CloseIfOpen(); });
            // The × glyph is drawn only when no close sprite is available.
            if (CoreUI.CloseSprite == null) CoreUI.Label(closeRt, "x", "×", 0f, 0f, 30f, 28f, 18, CoreUI.DimColor, TextAnchor.MiddleCenter);
        }

        private void BuildContent()
        {
            // 深色背景
            Image backdrop = CoreUI.Panel(_root, "backdrop", 5f, 5f, W - 10f, H - 10f,
                new Color(0.030f, 0.048f, 0.062f, 0.94f));
            // With the shell template, the backdrop goes first, behind the shell frame. In the
            // fallback it goes to index 1, right after the "bg" panel created first.
            if (CoreUI.ShellTemplate != null) backdrop.transform.SetAsFirstSibling();
            else backdrop.transform.SetSiblingIndex(1);

            // —— 状态行 ——
            CoreUI.Panel(_root, "stateBg", 10f, 44f, W - 20f, 28f, new Color(1f, 1f, 1f, 0.055f));

            _stateText = CoreUI.Label(_root, "state", "未开启", Pad, 44f, BarW, 28f, 15, CoreUI.AccentColor, TextAnchor.MiddleLeft);
            CoreUI.Divider(_root, "div1", Pad, 80f, BarW);

            // —— 行星护盾 ——
            CoreUI.Label(_root, "shieldLab", "行星护盾", Pad, 86f, 240f, 18f, 12, CoreUI.SectionColor, TextAnchor.MiddleLeft);
            CoreUI.Label(_root, "rateLab", "覆盖率", Pad, 104f, 100f, 20f, 13, CoreUI.DimColor, TextAnchor.MiddleLeft);
            // Starts at x = 378 with width 304, so its right edge is 682 = Pad + BarW, flush with
            // the bars.
            _shieldText = CoreUI.Label(_root, "shieldVal", "--", 378f, 104f, 304f, 20f, 13, CoreUI.TextColor, TextAnchor.MiddleRight);
            _shieldBar = CoreUI.Bar(_root, "shieldBar", Pad, 128f, BarW, 8f, CoreUI.AccentColor);

            // —— 行星储料池 ——
            CoreUI.Label(_root, "poolLab", "行星储料池", Pad, 144f, 240f, 18f, 12, CoreUI.SectionColor, TextAnchor.MiddleLeft);
            CoreUI.Label(_root, "poolH0", "项目", Pad, 162f, 100f, 18f, 11, CoreUI.FaintColor, TextAnchor.MiddleLeft);
            CoreUI.Label(_root, "poolH1", "储备 / 上限", 122f, 162f, 190f, 18f, 11, CoreUI.FaintColor, TextAnchor.MiddleLeft);
            CoreUI.Label(_root, "poolH2", "本星可用", 552f, 162f, 130f, 18f, 11, CoreUI.FaintColor, TextAnchor.MiddleRight);
            string[] poolNames = { "反物质", "临界光子", "宇宙矩阵" };
            for (int i = 0; i < 3; i++)
            {
                // Pool rows sit at y = 182, 204 and 226.
                float y = 182f + i * 22f;
                _poolName[i] = CoreUI.Label(_root, "poolN" + i, poolNames[i], Pad, y, 100f, 22f, 13, CoreUI.DimColor, TextAnchor.MiddleLeft);
                _poolRes[i] = CoreUI.Label(_root, "poolR" + i, "", 122f, y, 250f, 22f, 13, CoreUI.TextColor, TextAnchor.MiddleLeft);
                _poolAvail[i] = CoreUI.Label(_root, "poolA" + i, "", 552f, y, 130f, 22f, 13, CoreUI.TextColor, TextAnchor.MiddleRight);
            }

            // —— 点火条件 ——
            CoreUI.Divider(_root, "div2", Pad, 254f, BarW);
            CoreUI.Label(_root, "condLab", "点火条件", Pad, 258f, 240f, 18f, 12, CoreUI.SectionColor, TextAnchor.MiddleLeft);
            _condShield = CoreUI.Label(_root, "condShield", "", Pad, 278f, BarW, 20f, 13, CoreUI.TextColor, TextAnchor.MiddleLeft);
            _condSugar = CoreUI.Label(_root, "condSugar", "", Pad, 300f, BarW, 20f, 13, CoreUI.TextColor, TextAnchor.MiddleLeft);
            _condFuel = CoreUI.Label(_root, "condFuel", "", Pad, 322f, BarW, 20f, 13, CoreUI.TextColor, TextAnchor.MiddleLeft);
            // Best fit lets long condition strings shrink down to size 9 instead of being cut off.
            foreach (Text t in new Text[] { _condShield, _condSugar, _condFuel })
            {
                t.resizeTextForBestFit = true;
                t.resizeTextMinSize = 9;
                t.resizeTextMaxSize = CoreUI.Size(13);
            }
            // The ring row sits at y = 346, between the conditions and the first button row at
            // 396.
            BuildRingRow();

            // —— 第一行按钮：投入 / 一键填满 / 自动补料 ——
            float bw3 = (BarW - 24f) / 3f;
            _btns.Add(CoreUI.Btn(_root, "feed", "投入材料", Pad, 396f, bw3, 40f, false, OnFeed, 14));
            // Refresh enables this button only in sandbox mode and changes its caption to match.
            _btnFill = CoreUI.Btn(_root, "fill", "一键填满", Pad + bw3 + 12f, 396f, bw3, 40f, false, OnFillAll, 14);
            _btns.Add(_btnFill);
            _btnFillLabel = CoreUI.ButtonText(_btnFill);
            GameObject autoBtn = CoreUI.Btn(_root, "auto", "自动补料 开", Pad + (bw3 + 12f) * 2f, 396f, bw3, 40f, false, OnToggleAuto, 14);
            _btns.Add(autoBtn);
            _btnAutoLabel = CoreUI.ButtonText(autoBtn);

            // —— 第二行按钮：开启 / 停机 ——
            float bw2 = (BarW - 24f) / 2f;
            GameObject igniteBtn = CoreUI.Btn(_root, "ignite", "开启时空场", Pad, 444f, bw2, 40f, true, OnIgnite, 15);
            _btnIgniteLabel = CoreUI.ButtonText(igniteBtn);
            _btns.Add(igniteBtn);
            _btns.Add(CoreUI.Btn(_root, "stop", "停机（保留基地）", Pad + bw2 + 24f, 444f, bw2, 40f, false, OnStop, 15));

            // —— 档位 ——
            int tierCount = 6;
            float tierGap = 6f;
            // (664 − 5×6) / 6 ≈ 105.7 units per tier button.
            float tierW = (BarW - tierGap * (tierCount - 1)) / tierCount;
            for (int t = 1; t <= tierCount; t++)
            {
                // TierHandler gives each button its own copy of t. A lambda written inline here
                // would capture the single for-loop variable, which ends at 7.
                GameObject tb = CoreUI.Btn(_root, "tier" + t, C.TierName[t], Pad + (t - 1) * (tierW + tierGap), 486f, tierW, 30f, false, TierHandler(t), 13);
                _btns.Add(tb);
                _tierBtns[t] = tb;
                _tierBg[t] = tb.GetComponent<Image>();
            }
            _tierText = CoreUI.Label(_root, "tier", "档位 2x", Pad, 518f, BarW, 18f, 12, CoreUI.DimColor, TextAnchor.MiddleLeft);
            // Two wrapped lines fit in the 40-unit height; anything longer is truncated.
            _hintText = CoreUI.Label(_root, "hint", "", Pad, 570f, BarW, 40f, 12, CoreUI.DimColor, TextAnchor.MiddleLeft);
            _hintText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _hintText.verticalOverflow = VerticalWrapMode.Truncate;

            // —— 阶段进度 ——
            CoreUI.Panel(_root, "phaseLine", Pad, 538f, BarW, 1f, new Color(1f, 1f, 1f, 0.1f));
            _phaseText = CoreUI.Label(_root, "phase", "阶段 0/4\u3000未点火", Pad, 540f, BarW, 18f, 12, CoreUI.SectionColor, TextAnchor.MiddleLeft);
            _buildBar = CoreUI.Bar(_root, "buildBar", Pad, 558f, BarW, 7f, new Color(0.34f, 0.86f, 1f, 0.9f));

            // —— 物流站 ——
            CoreUI.Panel(_root, "logiLine", Pad, 622f, BarW, 1f, new Color(1f, 1f, 1f, 0.1f));
            CoreUI.Label(_root, "logiLab", "物流站", Pad, 624f, 200f, 18f, 12, CoreUI.SectionColor, TextAnchor.MiddleLeft);
            _holdText = CoreUI.Label(_root, "hold", "本星暂无物流站", Pad, 642f, BarW, 40f, 12, CoreUI.TextColor, TextAnchor.MiddleLeft);
            _holdText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _holdText.verticalOverflow = VerticalWrapMode.Truncate;
            // (664 − 12) / 2 = 326 per station button.
            float sw = (BarW - 12f) / 2f;
            _btns.Add(CoreUI.Btn(_root, "stationOpen", "打开枢纽", Pad, 686f, sw, 32f, false, OpenFirstStation, 13));
            _btnRing = CoreUI.Btn(_root, "ringGo", "登环", Pad + sw + 12f, 686f, sw, 32f, false, OnRingToggle, 13);
            _btns.Add(_btnRing);
            _btnRingLabel = CoreUI.ButtonText(_btnRing);

            // —— 矿脉重构 ——
            CoreUI.Panel(_root, "rollLine", Pad, 728f, BarW, 1f, new Color(1f, 1f, 1f, 0.1f));
            CoreUI.Label(_root, "rollLab", "矿脉重构", Pad, 730f, 90f, 18f, 12, CoreUI.SectionColor, TextAnchor.MiddleLeft);
            _rollText = CoreUI.Label(_root, "rollText", "", 112f, 730f, 570f, 18f, 11, CoreUI.DimColor, TextAnchor.MiddleLeft);
            _rollText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _rollText.verticalOverflow = VerticalWrapMode.Truncate;
            _btns.Add(CoreUI.Btn(_root, "rollOpen", "打开抽奖", Pad, 750f, 156f, 32f, false, OnRerollOpen, 13));
            CoreUI.Label(_root, "rollNote", "重掷本星矿种与簇数 · 不改地形、不动矿机", 186f, 750f, 496f, 32f, 11, CoreUI.FaintColor, TextAnchor.MiddleLeft);

            // Built last among the content, so it covers every content control. The drag strip and
            // close box are added afterwards and stay usable above it.
            BuildDisableOverlay();
        }

        /// <summary>辊道材料图标行：每种材料一个槽位（图标 + 名称 + 数量）</summary>
        private void BuildRingRow()
        {
            int[] ids = CoreLogic.RingMaterialIds;
            int n = ids != null ? ids.Length : 0;
            // Builds no row at all when no material ids are configured. RefreshRingRow then treats
            // the materials as satisfied.
            if (n <= 0) return;

            // Slot width is capped at 104 and the row is centred. With 6 ids: (664 − 40) / 6 =
            // 104, so the row spans the full 664 from x = 18. With 4 ids: 160 is capped to 104,
            // the row is 440 wide and starts at 18 + 112 = 130.
            float slotW = (BarW - 8f * (n - 1)) / n;
            if (slotW > 104f) slotW = 104f;
            float rowW = slotW * n + 8f * (n - 1);
            float x0 = Pad + (BarW - rowW) * 0.5f;
            float textX = 34f;
            float textW = slotW - 28f - 10f;

            RectTransform row = CoreUI.Node(_root, "ringRow");
            CoreUI.Rect(row, 0f, 0f, W, 1f);
            _ringRow = row.gameObject;

            for (int i = 0; i < n && i < _ringSlot.Length; i++)
            {
                float x = x0 + i * (slotW + 8f);
                // Ids of 0 or below mark a material that was not found. Such a slot gets a faint
                // background and "未找到".
                bool found = ids[i] > 0;
                _ringSlot[i] = CoreUI.Panel(row, "ringBg" + i, x, 346f, slotW, 36f,
                    found ? new Color(0.95f, 0.62f, 0.28f, 0.12f) : new Color(1f, 1f, 1f, 0.03f));

                RectTransform iconRt = CoreUI.Node(row, "ringIcon" + i);
                CoreUI.Rect(iconRt, x + 3f, 350f, 28f, 28f);
                Image icon = iconRt.gameObject.AddComponent<Image>();
                icon.sprite = CoreLogic.ItemIcon(ids[i]);
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                // With no icon the slot shows a faint tint. RefreshRingRow retries the icon lookup
                // on later passes.
                icon.color = icon.sprite != null ? Color.white : new Color(1f, 1f, 1f, 0.16f);
                _ringIcon[i] = icon;

                _ringName[i] = CoreUI.Label(row, "ringNm" + i, found ? C.RingMaterialNames[i] : "未找到", x + textX, 348f, textW, 15f, 10, CoreUI.DimColor, TextAnchor.MiddleLeft);
                // The placeholder rounds the tier-1 amount up to units of ten thousand; for
                // example, 25,000 shows as 0/3万. The first refresh replaces it.
                _ringNum[i] = CoreUI.Label(row, "ringNum" + i,
                    found ? "0/" + ((CoreLogic.RingNeed(1) + 9999L) / 10000L) + "万" : "—",
                    x + textX, 363f, textW, 15f, 10, found ? CoreUI.WarnColor : CoreUI.FaintColor, TextAnchor.MiddleLeft);
                _ringNum[i].resizeTextForBestFit = true;
                _ringNum[i].resizeTextMinSize = 9;
                _ringNum[i].resizeTextMaxSize = CoreUI.Size(10);
            }
        }

        private void RefreshRingRow(PlanetFactory f, CoreInfo info, bool sandbox)
        {
            int[] ids = CoreLogic.RingMaterialIds;
            int n = ids != null ? ids.Length : 0;
            // With no configured materials, the ring check passes and the summary reads "--".
            if (n == 0)
            {
                _ringOk = true;
                _ringState = "--";
                return;
            }

            // 库存每 0.5 秒重数一次
            if (f != null && !info.Anchor && Time.unscaledTime - _ringT > 0.5f)
            {
                _ringT = Time.unscaledTime;
                _ringHave = CoreLogic.RingHaveAll(f);
            }

            // Only the gap between the paid tier and the desired tier is still owed. For example,
            // if RingNeed(3) were 60,000 and RingNeed(2) 40,000, paying tier 2 and wanting tier 3
            // needs 20,000 per material.
            int paid = Mathf.Clamp(info.PaidTier, 0, 6);
            long needTotal = CoreLogic.RingNeed(info.DesiredTier);
            long need = needTotal - (paid >= 1 ? CoreLogic.RingNeed(paid) : 0L);
            bool delivered = info.Anchor && paid >= info.DesiredTier;
            // When the paid tier is at or above the desired one, the gap is zero or negative, and
            // the full desired amount is shown instead.
            if (need <= 0L) need = needTotal;
            string needText = Wan(need);

            int total = 0;
            int ready = 0;
            for (int i = 0; i < n && i < _ringSlot.Length; i++)
            {
                // Unfound ids are left out of total, so they never block readiness.
                if (ids[i] <= 0) continue;
                total++;
                long have = i < _ringHave.Length ? _ringHave[i] : 0L;
                bool enough = have >= need;
                if (enough) ready++;

                Image icon = _ringIcon[i];
                if (icon != null && icon.sprite == null)
                {
                    icon.sprite = CoreLogic.ItemIcon(ids[i]);
                    if (icon.sprite != null) icon.color = Color.white;
                }
                // Overwrites the colour set during the retry just above: delivered slots are
                // dimmed to alpha 0.45, all others are opaque.
                if (icon != null) icon.color = delivered ? new Color(1f, 1f, 1f, 0.45f) : Color.white;

                if (_ringSlot[i] != null)
                {
                    // Colour priority is delivered, then sandbox, then enough, then short.
                    _ringSlot[i].color = delivered ? new Color(0.36f, 0.86f, 0.7f, 0.09f)
                        : sandbox ? new Color(1f, 1f, 1f, 0.04f)
                        : enough ? new Color(0.36f, 0.86f, 0.7f, 0.15f)
                        : new Color(0.95f, 0.62f, 0.28f, 0.12f);
                }

                if (_ringNum[i] != null)
                {
                    if (delivered)
                    {
                        _ringNum[i].text = "已交 " + needText;
                        _ringNum[i].color = CoreUI.OkColor;
                    }
                    else if (sandbox)
                    {
                        _ringNum[i].text = "豁免 " + needText;
                        _ringNum[i].color = CoreUI.FaintColor;
                    }
                    else
                    {
                        _ringNum[i].text = Wan(have) + "/" + needText;
                        _ringNum[i].color = enough ? CoreUI.OkColor : CoreUI.WarnColor;
                    }
                }
            }

            // With 4 of 6 materials ready and no sandbox, delivery or empty list, this is false
            // and the summary reads "4/6".
            _ringOk = sandbox || delivered || total == 0 || ready >= total;
            _ringState = delivered ? "已交付（每种 " + needText + "）"
                : sandbox ? "沙盒豁免（每种 " + needText + "）"
                : ready + "/" + total + (ready >= total ? " 齐备（每种 " + needText + "）" : "");
        }

        /// <summary>本档无限资源时的禁用说明遮罩</summary>
        private void BuildDisableOverlay()
        {
            RectTransform mask = CoreUI.Node(_root, "disableMask");
            // Spans y = 40 to 788, below the title row, so the title and close box remain visible
            // over it.
            CoreUI.Rect(mask, 6f, 40f, 688f, 748f);
            float mw = 688f;

            Image bg = mask.gameObject.AddComponent<Image>();
            bg.sprite = CoreUI.White;
            bg.type = Image.Type.Simple;
            bg.color = new Color(0.02f, 0.032f, 0.042f, 0.92f);
            // As a raycast target, it absorbs clicks meant for the greyed controls underneath.
            bg.raycastTarget = true;

            CoreUI.Panel(mask, "dBar", 0f, 0f, mw, 3f, CoreUI.WarnColor);
            CoreUI.Label(mask, "dTitle", "矿物再生 · 已禁用", 0f, 46f, mw, 36f, 22, CoreUI.WarnColor, TextAnchor.MiddleCenter);

            Text body = CoreUI.Label(mask, "dBody", "本存档开了「无限资源」\n矿脉固定 10 亿、采矿永不减少\n再生多少都看不出来，因此功能自动关闭", 40f, 116f, mw - 80f, 110f, 15, CoreUI.TextColor, TextAnchor.UpperCenter);
            body.horizontalOverflow = HorizontalWrapMode.Wrap;
            body.verticalOverflow = VerticalWrapMode.Overflow;
            body.lineSpacing = 1.4f;

            CoreUI.Divider(mask, "dDiv", 60f, 250f, mw - 120f);

            Text note = CoreUI.Label(mask, "dNote", "不会消耗任何反物质 / 临界光子 / 宇宙矩阵\n不会点火、不会生成轨道环与时空膜", 40f, 268f, mw - 80f, 56f, 12, CoreUI.DimColor, TextAnchor.UpperCenter);
            note.horizontalOverflow = HorizontalWrapMode.Wrap;
            note.lineSpacing = 1.45f;

            Text hint = CoreUI.Label(mask, "dHint", "想体验再生玩法：新建存档时把「资源」选成\n「有限资源」或任意倍率（不要选无限资源）", 40f, 344f, mw - 80f, 56f, 12, CoreUI.FaintColor, TextAnchor.UpperCenter);
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            hint.lineSpacing = 1.45f;

            CoreUI.Label(mask, "dVer", "v" + C.Version, 0f, 680f, mw, 22f, 11, CoreUI.FaintColor, TextAnchor.MiddleCenter);

            _disableMask = mask.gameObject;
            // Starts hidden. Refresh shows it whenever CoreLogic.FeatureDisabled is true.
            _disableMask.SetActive(false);
        }

        private void OpenFirstStation()
        {
            PlanetFactory f = CoreLogic.FactoryOf(_planetId);
            CoreInfo info = CoreLogic.Ensure(_planetId);
            // A StationId of 0 or below means no hub yet, so a toast explains instead of opening
            // anything.
            if (info.StationId <= 0)
            {
                Toast("轨道物流枢纽还没部署 —— 点火后等环体装完会自动建在广场上");
                return;
            }
            // A non-null return is an error text. It is shown as a toast and logged through Fail.
            string err = SpaceStation.Open(f != null ? f.planet : null, info.StationId);
            if (err != null)
            {
                Toast(err);
                Fail(err);
                return;
            }
            // The panel closes after the hub opens successfully.
            CloseIfOpen();
        }

        // ================ 刷新 ================

        private void Refresh()
        {
            // Ensure yields a record even when the planet is not loaded; f is null in that case,
            // and the code below branches on it.
            CoreInfo info = CoreLogic.Ensure(_planetId);
            PlanetFactory f = CoreLogic.FactoryOf(_planetId);
            if (_title != null) _title.text = "行星时空场 · " + _planetName;

            // —— 矿脉重构行 ——
            if (_rollText != null)
            {
                if (CoreLogic.FeatureDisabled)
                {
                    _rollText.text = "本档无限资源 · 已禁用";
                    _rollText.color = CoreUI.FaintColor;
                }
                else if (info.RerollCount <= 0)
                {
                    // When no reroll has landed yet, this shows either the pending draw count with
                    // the next fog cost, or the first draw and landing costs.
                    _rollText.text = info.RerollRollCount > 0
                        ? "已抽 " + info.RerollRollCount + " 次未落地（下次抽取 " + CoreLogic.Short(CoreLogic.RerollFogCost(info.RerollRollCount)) + " 黑雾矩阵）"
                        : "本星还没重构过（抽 " + CoreLogic.Short(CoreLogic.RerollFogCost(0)) + " 黑雾矩阵 · 落地 " + CoreLogic.Short(CoreLogic.RerollRecombinerCost(0)) + " 物质重组器）";
                    _rollText.color = CoreUI.FaintColor;
                }
                else
                {
                    // The grade is clamped to 1..5 before display.
                    _rollText.text = "第 " + info.RerollCount + " 次 · 品质 " + Mathf.Clamp(info.LastRollGrade, 1, 5) + "/5\u3000" + (string.IsNullOrEmpty(info.LastRoll) ? "" : info.LastRoll);
                    _rollText.color = CoreUI.DimColor;
                }
            }

            // —— 本档禁用 ——
            bool disabled = CoreLogic.FeatureDisabled;
            // The mask is toggled only when its state differs.
            if (_disableMask != null && _disableMask.activeSelf != disabled) _disableMask.SetActive(disabled);
            // Returns early: every button is disabled and the remaining lines keep their last text
            // under the mask.
            if (disabled)
            {
                for (int i = 0; i < _btns.Count; i++) CoreUI.SetBtnEnabled(_btns[i], false);
                _stateText.text = "功能已禁用 · 本档无限资源";
                _stateText.color = CoreUI.WarnColor;
                return;
            }

            bool loaded = f != null;
            // Current tier is clamped to 0..6 and desired tier to 1..6 before they index the tier
            // tables below.
            int tier = Mathf.Clamp(info.Tier, 0, 6);
            int want = Mathf.Clamp(info.DesiredTier, 1, 6);
            bool sandbox = CoreLogic.SandboxMode;

            if (_btnFill != null) CoreUI.SetBtnEnabled(_btnFill, sandbox);
            if (_btnFillLabel != null)
            {
                _btnFillLabel.text = sandbox ? "一键填满" : "填满·需沙盒";
                _btnFillLabel.color = sandbox ? CoreUI.TextColor : CoreUI.FaintColor;
            }

            // Building covers ignition through phase 3; phase 4 counts as running.
            bool building = info.Ignited && info.Phase < C.PhaseRun;

            if (_btnRingLabel != null)
            {
                bool onStation = StationAccess.IsOnStation();
                _btnRingLabel.text = onStation ? "下环" : "登环";
                if (_btnRing != null)
                    CoreUI.SetBtnEnabled(_btnRing, onStation || info.Standby || (info.Ignited && info.Phase >= C.PhaseShield));
            }

            // —— 状态行 ——
            string state;
            if (building)
            {
                state = CoreLogic.PhaseStatus(info);
            }
            else if (!info.Ignited)
            {
                state = info.Standby ? "停机 · 基地保留（护盾已下电，不耗能维护）"
                    : loaded ? (info.Emergency ? "紧急停机 · 启动锚点已清空" : info.Anchor ? "待机 · 启动锚点已保存" : "未开启")
                    : "未开启（行星未加载）";
            }
            else
            {
                state = "运行中 · " + C.TierName[tier]
                    + "\u3000自转 " + info.Spin.ToString("0.0")
                    + "x\u3000矿脉 " + info.RegenVeins + "/" + info.RegenTotal
                    + " 条\u3000储量 " + CoreLogic.Short(info.TotalVeinAmount)
                    + (info.RegenTargetTotal > 0L ? "/" + CoreLogic.Short(info.RegenTargetTotal) : "")
                    + "（+" + CoreLogic.Short(info.RegenAddPerSec) + "/秒）"
                    + (info.Growing ? "\u3000·\u3000生长 " + Mathf.RoundToInt(info.GrowRatio * 100f) + "%" : "");
            }
            _stateText.text = state;
            // Colour priority is building, then running, then emergency, then accent for idle and
            // standby.
            _stateText.color = building ? CoreUI.AccentColor : info.Ignited ? CoreUI.OkColor : info.Emergency ? CoreUI.WarnColor : CoreUI.AccentColor;

            // —— 阶段行 ——
            if (_phaseText != null)
            {
                if (!info.Ignited && info.Standby)
                {
                    _phaseText.text = "已停机\u3000·\u3000环体 / 广场 / 物流中心保留\u3000·\u3000护盾与时空膜已下电";
                    _phaseText.color = CoreUI.DimColor;
                }
                else if (!info.Ignited)
                {
                    _phaseText.text = "阶段 0/4\u3000未点火\u3000·\u3000点火后：建环 → 铺护盾 → 加速自转";
                    _phaseText.color = CoreUI.FaintColor;
                }
                else
                {
                    // Phase is clamped to 1..4. Segment count is progress × 24; for example, 0.5
                    // progress shows "12/24 段".
                    int ph = Mathf.Clamp(info.Phase, C.PhaseRing, C.PhaseRun);
                    string pt = "阶段 " + ph + "/4\u3000" + C.PhaseName[ph] + "\u3000" + (info.PhaseProgress * 100f).ToString("0") + "%";
                    if (ph == C.PhaseRing) pt = pt + "\u3000·\u3000无人机施工 " + Mathf.RoundToInt(info.PhaseProgress * 24f) + "/24 段";
                    else if (ph == 2) pt += "\u3000·\u3000无人机组沿膜前沿铺设";
                    if (ph >= 3) pt = pt + "\u3000·\u3000自转 " + info.Spin.ToString("0.0") + "x";
                    _phaseText.text = pt;
                    _phaseText.color = ph < 4 ? CoreUI.AccentColor : CoreUI.OkColor;
                }
            }
            // The bar is drawn empty whenever the field is not ignited, whatever progress is
            // stored.
            CoreUI.SetBar(_buildBar, info.Ignited ? info.PhaseProgress : 0f, BarW);

            // —— 护盾 ——
            string shieldNote;
            // Phase decides first; only before phase 1 do standby, unloaded state and generator
            // count pick the note.
            if (info.Phase >= C.PhaseSpin) shieldNote = "时空膜力场 · 轨道环投射";
            else if (info.Phase == C.PhaseShield) shieldNote = "时空膜铺设中 · " + Pct(info.ShieldCover);
            else if (info.Phase == C.PhaseRing) shieldNote = "轨道环组装中（护盾未开始）";
            else if (info.Standby) shieldNote = "已下电（停机保基地 · 不再耗能维护护盾）";
            else if (!loaded) shieldNote = "行星未加载";
            else if (info.ShieldGenerators <= 0) shieldNote = "未建发生器（点火后由轨道环投射）";
            else if (info.VanillaShield < 0.01f) shieldNote = info.ShieldGenerators + " 个发生器 · 待充能";
            else shieldNote = info.ShieldGenerators + " 个发生器";
            _shieldText.text = Pct(info.ShieldRatio) + "\u3000·\u3000" + shieldNote;
            // Coverage is compared with the threshold for the desired tier, not the current one.
            bool shieldEnough = info.ShieldRatio >= C.TierShieldNeed[want];
            _shieldText.color = shieldEnough ? CoreUI.OkColor : CoreUI.TextColor;
            _shieldBar.color = shieldEnough ? CoreUI.AccentColor : CoreUI.WarnColor;
            CoreUI.SetBar(_shieldBar, info.ShieldRatio, BarW);

            // —— 储料池 ——
            long resAm = info.ResAm;
            long resPh = info.ResPh;
            long sugar = info.SugarReserve;
            // Item ids 1122 and 1208 are counted on the loaded planet for pool rows 0 and 1. Row 2
            // sums the count of every id in C.SugarItems. An unloaded planet shows 0 in all three
            // rows.
            long haveAm = loaded ? CoreLogic.CountOn(f, C.AntimatterItem) : 0L;
            long havePh = loaded ? CoreLogic.CountOn(f, C.PhotonItem) : 0L;
            long haveSugar = 0L;
            if (loaded)
            {
                for (int i = 0; i < C.SugarItems.Length; i++) haveSugar += CoreLogic.CountOn(f, C.SugarItems[i]);
            }
            // Consumption rates use the current tier, while caps and ignition cost use the desired
            // tier.
            float amRate = CoreLogic.AmPerSec(tier);
            float phRate = CoreLogic.PhPerSec(tier);
            long amCap = CoreLogic.AmPoolCap(want);
            long phCap = CoreLogic.PhPoolCap(want);
            long sugarCost = CoreLogic.SugarCost(want);

            _poolRes[0].text = resAm.ToString("N0") + " / " + amCap.ToString("N0") + (info.FullOnline && amRate > 0f ? "\u3000−" + amRate.ToString("0.##") + "/s" : "");
            _poolAvail[0].text = haveAm.ToString("N0");
            _poolRes[1].text = resPh.ToString("N0") + " / " + phCap.ToString("N0") + (info.FullOnline && phRate > 0f ? "\u3000−" + phRate.ToString("0.##") + "/s" : "");
            _poolAvail[1].text = havePh.ToString("N0");
            _poolRes[2].text = sugar.ToString("N0") + " / " + sugarCost.ToString("N0");
            _poolAvail[2].text = haveSugar.ToString("N0");

            // —— 档位按钮底色 ——
            for (int t = 1; t < C.TierCount; t++)
            {
                // Highlights only the desired tier's button; all others get the hex tint.
                if (_tierBg[t] != null)
                    _tierBg[t].color = t == want ? new Color(0.17f, 0.47f, 0.61f, 1f) : CoreUI.HexBgTint;
            }

            // —— 点火条件 ——
            bool shieldFull = info.ShieldRatio >= 0.999f;
            bool requireShield = CoreLogic.RequireShield;
            bool shieldOk = shieldFull || !requireShield;
            // Must run before sugarOk, because it updates _ringOk. An unloaded planet passes a
            // null factory, so no recount happens.
            RefreshRingRow(loaded ? f : null, info, sandbox);
            // A saved anchor bypasses both the energy pack and the ring materials.
            bool sugarOk = info.Anchor || (sugar >= sugarCost && _ringOk);
            bool fuelOk = CoreLogic.ReserveEnough(info, want);

            // Three wordings follow: ignited, standby and idle.
            if (info.Ignited)
            {
                SetCond(_condShield, shieldOk, info.Phase >= C.PhaseSpin ? "时空膜力场已闭合 100%（轨道环投射）"
                    : info.Phase == C.PhaseShield ? "时空膜铺设中 " + Pct(info.ShieldCover) + "（铺满后开始自转加速）"
                    : "轨道环组装中，护盾尚未开始铺设");
                SetCond(_condSugar, true, "点火能量包已注入（累计 " + info.TotalSugar.ToString("N0") + "）");
                // Fuel is only judged once phase 4 is reached; earlier phases always show ✓.
                SetCond(_condFuel, info.Phase >= C.PhaseRun ? fuelOk : true, info.Phase >= C.PhaseRun
                    ? "储料池燃料" + (fuelOk ? "充足" : "即将耗尽") + "（" + C.TierName[tier] + " 档）"
                    : "建造阶段暂不计费（稳定运行后才扣燃料）");
            }
            else if (info.Standby)
            {
                SetCond(_condShield, true, "护盾已下电（停机状态不铺膜、不耗能维护）");
                SetCond(_condSugar, info.Anchor, info.Anchor ? "启动锚点有效 —— 重新点火免投料"
                    : "锚点已清空（紧急停机）—— 重启需重投 " + sugarCost.ToString("N0") + " 白糖（" + C.TierName[want] + " 档）");
                SetCond(_condFuel, true, "基地维护只烧物流中心自己的电：护盾不吃燃料");
            }
            else
            {
                SetCond(_condShield, shieldOk, !requireShield
                    ? (CoreLogic.SandboxMode ? "沙盒存档 · 护盾门槛豁免（当前 " + Pct(info.ShieldRatio) + "）" : "护盾门槛已豁免（调试开关）")
                    : shieldFull ? "行星护盾已闭合 100%" : "行星护盾 " + Pct(info.ShieldRatio) + "（需 100%）");
                SetCond(_condSugar, sugarOk, info.Anchor ? "启动锚点有效 —— 重启免投料"
                    : "点火能量包 " + sugar.ToString("N0") + " / " + sugarCost.ToString("N0") + "\u3000·\u3000辊道材料 " + (loaded ? _ringState : "--（行星未加载）"));
                // Shows 30 seconds of use at the desired tier; for example, 2/s needs 60.
                double amNeed = CoreLogic.AmPerSec(want) * 30f;
                double phNeed = CoreLogic.PhPerSec(want) * 30f;
                SetCond(_condFuel, fuelOk, !fuelOk
                    ? "燃料不足（" + C.TierName[want] + " 档需 反物质 " + amNeed.ToString("0") + " / 光子 " + phNeed.ToString("0") + "）"
                    : "燃料储备 ≥ " + 30f.ToString("0") + " 秒用量");
            }

            // —— 档位说明 ——
            string tierLine = "档位 " + CoreLogic.TierLabel(want);
            PlanetData planet = loaded ? f.planet : null;
            // Adds period text only when the base period exceeds 0.05 s. For example, a base of
            // 600 s at multiplier 2 gives a target of 300 s.
            double basePeriod = PlanetSpin.BaseOf(planet, info);
            if (basePeriod > 0.05)
            {
                // Max(0.01) keeps a zero or tiny multiplier from dividing by zero.
                double target = Math.Abs(basePeriod / Math.Max(0.01f, C.TierSpinMult[want]));
                if (info.Ignited && info.Phase >= C.PhaseSpin)
                    tierLine = tierLine + "\u3000周期 " + Math.Round(Math.Abs(PlanetSpin.Period(planet))).ToString("N0") + "s → " + Math.Round(target).ToString("N0") + "s";
                else
                    tierLine = tierLine + "\u3000目标 " + Math.Round(target).ToString("N0") + "s";
            }
            // When the running tier differs from the chosen one, the parenthesis names the tier
            // actually in force.
            if (info.Ignited && tier != want) tierLine = tierLine + "（护盾限 " + C.TierName[tier] + "）";
            _tierText.text = tierLine;

            // —— 提示 ——
            string hint = info.Status ?? "";
            // A fresh toast overrides every other hint and is shown in the warning colour.
            if (_toast != null && Time.frameCount - _toastFrame < 240)
            {
                hint = _toast;
                _hintText.color = CoreUI.WarnColor;
            }
            else
            {
                _toast = null;
                _hintText.color = info.Emergency ? CoreUI.WarnColor : CoreUI.DimColor;
                if (building)
                {
                    if (info.Phase == C.PhaseRing)
                        hint = "4 架建造无人机正在吊装环体（" + Mathf.RoundToInt(info.PhaseProgress * 24f) + "/24 段）\u3000剩余 " + Mathf.Max(0f, info.PhaseDur - info.PhaseT).ToString("0") + " 秒";
                    else if (info.Phase == C.PhaseShield)
                        hint = "时空护盾从极点铺向南极\u3000剩余 " + Mathf.Max(0f, info.PhaseDur - info.PhaseT).ToString("0") + " 秒";
                    else
                        hint = "自转加速中，稳定后开始扣燃料与收货";
                }
                else if (info.Ignited)
                {
                    int skipped = CoreLogic.RegenSkipped(info);
                    string skippedText = CoreLogic.SkippedVeinText(info);
                    hint = "累计新增矿物 " + CoreLogic.Short(info.RegenAddedTotal)
                        + "\u3000·\u3000" + info.RegenVeins + "/" + info.RegenTotal + " 条矿脉参与回填"
                        + (info.RegenCapped > 0 ? "（已满 " + info.RegenCapped + "）" : "")
                        + (info.RegenAddPerSec <= 0 && info.RegenCapped > 0 ? "\u3000·\u3000矿脉已满仓，采掉就会自动回填" : "")
                        + (skipped > 0 ? "\u3000·\u3000本档未参与 " + skipped + " 条" + (skippedText.Length > 0 ? "（" + skippedText + "）" : "") : "")
                        + "\u3000·\u3000自转 " + info.Spin.ToString("0.0") + "x";
                }
                else if (info.Standby)
                {
                    hint = "基地保留：辊道 / 广场 / 数据管理中心 / 物流中心都在原位\u3000·\u3000护盾与时空膜已下电，不再吃燃料"
                        + (info.StationId > 0 ? "\u3000·\u3000物流中心 " + CoreLogic.HubPowerText(info) : "");
                }
                else if (info.Status == null || info.Status == "未开启" || info.Status.StartsWith("未开启"))
                {
                    hint = "① 投入材料（沙盒可「一键填满」）\u3000② 开启时空场";
                    // A ring shortage replaces the two-step idle hint. This applies only while the
                    // planet is loaded and no anchor is saved.
                    if (loaded && !info.Anchor && !_ringOk)
                        hint = "辊道材料未齐（见上方点火条件下的六个图标：橙=不足、青=齐备）\u3000各需 " + Wan(CoreLogic.RingNeed(want)) + "，放本星仓储 / 物流塔 / 背包";
                }
            }
            _hintText.text = hint;

            if (_btnIgniteLabel != null) _btnIgniteLabel.text = info.Ignited || info.Standby ? "重新点火" : "开启时空场";
            if (_btnAutoLabel != null) _btnAutoLabel.text = info.AutoFeed ? "自动补料 开" : "自动补料 关";

            // —— 物流站 ——
            if (_holdText != null)
            {
                int stations, interstellar;
                // Summary is called even with a null factory; the branch just below then reports
                // the planet as unloaded.
                StationTerminal.Summary(f, out stations, out interstellar);
                if (f == null)
                {
                    _holdText.text = "本星球还没加载";
                    _holdText.color = CoreUI.FaintColor;
                    // These returns come at the very end of Refresh, so nothing after them is
                    // skipped.
                    return;
                }
                if (stations == 0)
                {
                    _holdText.text = "本星还没有物流站\n在地表建一座星际物流站即可接入（用原版界面配置）";
                    _holdText.color = CoreUI.FaintColor;
                    return;
                }
                _holdText.text = "本星物流站 " + stations + " 座（星际 " + interstellar + " 座）\n点「打开枢纽」用原版界面查看 · 模组不抽货、不改槽位";
                _holdText.color = CoreUI.TextColor;
            }
        }

        private static void SetCond(Text t, bool ok, string text)
        {
            if (t == null) return;
            // Every condition line carries a ✓ or ✗ prefix and the matching colour.
            t.text = (ok ? "✓ " : "✗ ") + text;
            t.color = ok ? CoreUI.OkColor : CoreUI.WarnColor;
        }

        private static string Pct(float v)
        {
            // Clamps to 0..1 first; for example, 0.456 gives "46%" and 1.2 gives "100%".
            return (Mathf.Clamp01(v) * 100f).ToString("0") + "%";
        }

        private static string Wan(long v)
        {
            // Amounts of ten thousand or more show with one decimal in 万 units; for example,
            // 15,000 gives "1.5万" and 120,000 gives "12万". Smaller amounts such as 9,999 use
            // grouped digits.
            if (v >= 10000L) return (v / 10000d).ToString("0.#") + "万";
            return v.ToString("N0");
        }

        /// <summary>单机动作统一入口：执行 · 异常提示 · 通知联机同步 · 刷新</summary>
        private void Act(Action<CoreInfo> fn)
        {
            // Ensure is called once here, and the same record is handed to the action so it can
            // change the record in place.
            CoreInfo info = CoreLogic.Ensure(_planetId);
            try { fn(info); }
            catch (Exception e)
            {
                Plugin.Log.LogError("面板操作异常: " + e);
                Fail("操作失败：" + e.Message + "（详见日志）");
            }
            // Errors from HostDirty are swallowed, so Refresh still runs after every action, even
            // a failed one.
            try { Mp.HostDirty(); } catch { }
            Refresh();
        }

        /// <summary>把一次点击转给联机房主（客户端走 Mp.RequestAction）。
        /// 返回 true = 本次已在联机分支内处理完</summary>
        private bool SendToHost(int kind, int arg, string toast)
        {
            // Kind codes from the handlers are 0 feed, 1 fill, 2 auto-feed toggle, 3 ignite, 4
            // stop and 5 tier, with the tier number in arg.
            if (!Mp.IsClient) return false;
            // When the feature is disabled, the click is refused locally without sending anything,
            // and the branch still counts as handled.
            if (CoreLogic.FeatureDisabled) { Fail("本档无限资源，功能已禁用"); return true; }
            Mp.RequestAction(_planetId, kind, arg);
            Toast(toast + "（已发送给房主，等待处理…）");
            Refresh();
            return true;
        }

        /// <summary>收到房主回执：仅当当前开着本星球的面板才刷</summary>
        public static void OnMpResult(int planetId, bool ok, string msg)
        {
            // Ignored unless the panel instance exists and shows the same planet.
            if (_inst == null || _inst._planetId != planetId) return;
            try
            {
                // An empty message is replaced by a default that matches ok.
                if (string.IsNullOrEmpty(msg)) msg = ok ? "房主已处理" : "房主拒绝了操作";
                if (ok) _inst.Toast(msg); else _inst.Fail(msg);
                _inst.Refresh();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[联机] 面板回包异常: " + e.Message); }
        }

        private void Fail(string why)
        {
            // Same as Toast, but also writes the reason to the log.
            _toast = why;
            _toastFrame = Time.frameCount;
            Plugin.Log.LogInfo("[UI] " + why);
        }

        private void Toast(string what)
        {
            _toast = what;
            _toastFrame = Time.frameCount;
        }

        // ================ 动作 ================

        private void OnRerollOpen()
        {
            // Refuses to open while the feature is disabled. The toast then appears via the
            // immediate Refresh.
            if (CoreLogic.FeatureDisabled)
            {
                Toast("本档无限资源，模组功能已禁用");
                Refresh();
                return;
            }
            RerollWindow.Open(_planetId, _planetName);
        }

        private void OnRingToggle()
        {
            CoreInfo info = CoreLogic.Ensure(_planetId);
            // Leaving the station is always allowed; only boarding is gated below.
            if (StationAccess.IsOnStation())
            {
                if (StationAccess.BackToGround()) Toast("已从环上甲板返回地表");
                Refresh();
                return;
            }
            // Boarding needs standby, or ignition with phase 2 reached. This matches the button's
            // enable rule in Refresh.
            if (!info.Standby && (!info.Ignited || info.Phase < C.PhaseShield))
            {
                Toast("甲板还没装好：环体与护盾铺完之后才能登环");
                Refresh();
                return;
            }
            if (StationAccess.GoToStation(_planetId)) Toast("已登环：机甲站在环外侧甲板上（按空格仍可跳/飞）");
            else Toast("登环失败：请站在本星球地表再试");
            Refresh();
        }

        private void OnFeed()
        {
            if (SendToHost(Mp.ActFeed, 0, "投入材料")) return;
            Act(info =>
            {
                string msg;
                // A swept amount of 0 or less means nothing was moved, so the message is shown as
                // a failure.
                if (CoreLogic.SweepInto(info, out msg) <= 0L) Fail(msg);
                else Toast(msg);
                Plugin.Log.LogInfo("[UI] 投料: " + msg);
            });
        }

        private void OnFillAll()
        {
            if (SendToHost(Mp.ActFillAll, 0, "一键填满")) return;
            Act(info =>
            {
                string msg;
                CoreLogic.FillAll(info, out msg);
                Toast(msg);
                Plugin.Log.LogInfo("[UI] 一键填满: " + msg);
            });
        }

        private void OnToggleAuto()
        {
            if (SendToHost(Mp.ActToggleAuto, 0, "切换自动补料")) return;
            // Flips the flag locally. Act then notifies the host and refreshes the label.
            Act(info => { info.AutoFeed = !info.AutoFeed; });
        }

        private void OnIgnite()
        {
            if (SendToHost(Mp.ActIgnite, 0, "开启时空场")) return;
            Act(info =>
            {
                string why;
                if (!CoreLogic.TryIgnite(info, out why))
                {
                    Fail(why);
                    return;
                }
                // Reads the status that TryIgnite left on the record after a successful ignition.
                Toast("点火成功：" + info.Status);
            });
        }

        private void OnStop()
        {
            if (SendToHost(Mp.ActStop, 0, "停机")) return;
            Act(info => { CoreLogic.NormalStop(info); });
        }

        private Action TierHandler(int t)
        {
            // Builds a new closure per call, so each tier button keeps its own tier number.
            return () => OnPickTier(t);
        }

        private void OnPickTier(int t)
        {
            if (SendToHost(Mp.ActSetTier, t, "切换档位 " + CoreLogic.TierLabel(t))) return;
            Act(info =>
            {
                string why;
                // A failed tier change shows its reason. Only a successful change is logged
                // through LogTier.
                if (!CoreLogic.TrySetTier(CoreLogic.FactoryOf(_planetId), info, t, out why))
                {
                    Fail(why);
                    return;
                }
                LogTier(info);
            });
        }

        private void LogTier(CoreInfo info)
        {
            if (info == null) return;
            // Desired tier is clamped to 1..6 before indexing the tier tables.
            int t = Mathf.Clamp(info.DesiredTier, 1, 6);
            string line = "[档位] 行星 " + info.PlanetId + " → " + CoreLogic.TierLabel(t)
                + " · 回填 " + (CoreLogic.RegenPct(t) * 100f).ToString("0.0") + "%/秒（填满约 " + C.TierFillSeconds[t].ToString("0") + " 秒）"
                + " · 燃料 " + CoreLogic.AmPerSec(t).ToString("0.##") + " 反物质/s + " + CoreLogic.PhPerSec(t).ToString("0") + " 光子/s"
                + " · 点火 " + CoreLogic.SugarCost(t).ToString("N0") + " 白糖 + 材料每种 " + CoreLogic.RingNeed(t).ToString("N0");
            if (info.BasePeriod > 0.05)
            {
                // The target period is the base period over the multiplier; for example, a base of
                // 900 s at multiplier 3 gives 300 s.
                double target = Math.Abs(info.BasePeriod / Math.Max(0.01f, C.TierSpinMult[t]));
                line = line + " · 目标周期 " + Math.Round(target).ToString("N0") + " 秒（基准 " + Math.Round(Math.Abs(info.BasePeriod)).ToString("N0") + " 秒）";
            }
            // The ETA assumes spin rises 0.9 per second; for example, multiplier 4 from spin 1.3
            // gives (4 − 1.3) / 0.9 = 3.0 s. Max(0) shows 0 when spin is already past the target.
            line += info.Ignited
                ? " · 自转 " + info.Spin.ToString("0.0") + "x 平滑追上去（约 " + Math.Max(0f, (C.TierSpinMult[t] - info.Spin) / 0.9f).ToString("0.0") + " 秒到位）"
                : " · 未点火，点火后生效";
            Plugin.Log.LogInfo(line);
        }
    }   // class CoreWindow
}
