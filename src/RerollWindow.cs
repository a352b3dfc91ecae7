/*
 * Runs the vein reroll window as one lazily created MonoBehaviour. Open builds it under
 * CoreWindow.RootParent on first use, binds it to a planet and shows it; Close hides it and drops
 * the pending draw. A draw comes from OnRoll, either computed locally or, on a client, returned
 * through OnMpRollResult. It becomes _pending with the stage set to rolling, and Update then
 * drives TickRoll until every capsule has landed. OnApply writes the draw through VeinReroll.Apply
 * on the host, or Mp.RequestApply on a client, and takes the second material only after success.
 * Refresh redraws all text and capsules from _pending, _stage and the planet's CoreInfo, while
 * RefreshState, also run every 15 frames, recomputes costs, buttons and the warning line.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ResonanceCore
{
    /// <summary>
    /// 「矿脉重构」抽奖窗口（可拖动，非全屏）。6 个矿脉胶囊：常见藏青 / 稀有琥珀 / 极稀有紫 / 油井橙。
    ///
    /// 风格与时空场面板同源：CoreUI 派生 · 双层底 · WindowDrag 拖动。
    /// 交互：点「抽取」→ 六个胶囊逐个弹跳、弹出类型、咔一声落定 → 点「确认重构」才写矿脉。
    /// 摇奖是紧凑的打开动画（0.95 秒），不是整屏抽卡。
    /// </summary>
    internal class RerollWindow : MonoBehaviour
    {
        // 抽奖舞台：6 个等宽矿脉胶囊 + 品质/生长文字 + 三个按钮。窗口本体仍是居中的窄面板。
        private const float LW = 720f;
        /// <summary>
        /// Window height; 656 leaves room below the button row (top at 564, 48 tall) for the footer
        /// placed at 618.
        /// </summary>
        private const float LH = 656f;
        private const float LP = 24f;
        /// <summary>
        /// Content width is LW less LP on each side: 720 − 2 × 24 = 672, the width shared by every
        /// label, rule and the three-button row.
        /// </summary>
        private const float LBW = 672f;

        /// <summary>
        /// Capsule count; it sizes every per-capsule array below, and draws with fewer slots leave
        /// the trailing capsules empty.
        /// </summary>
        private const int Balls = 6;
        private const float BallSize = 84f;
        /// <summary>
        /// Step between capsule left edges: capsule i starts at LP + 24 + 104 × i, so capsule 0 is
        /// at 48 and capsule 5 at 568, ending at 652 inside the 16..704 stage card.
        /// </summary>
        private const float BallPitch = 104f;
        private const float BallTop = 150f;
        /// <summary>
        /// Spin time before the first capsule lands; capsule i lands at 0.95 + 0.3 × i seconds, so
        /// the sixth lands at 2.45 s.
        /// </summary>
        private const float RollSeconds = 0.95f;
        private const float LockPitch = 0.3f;

        /// <summary>
        /// Stage cycle: Idle with no draw animating, Roll while TickRoll animates, Done once every
        /// capsule has landed or a result has been applied.
        /// </summary>
        private const int StageIdle = 0;
        private const int StageRoll = 1;
        private const int StageDone = 2;

        /// <summary>
        /// Single shared window instance; every static entry point acts on it and does nothing
        /// while it is null.
        /// </summary>
        private static RerollWindow _inst;
        /// <summary>
        /// Canvas parent remembered at creation so the drag strip can keep the window inside it.
        /// </summary>
        private static RectTransform _canvasParent;

        private RectTransform _root;
        private Text _title;
        private Text _sub;
        private Text _cost;
        private Text _tip;
        private Text _quality;
        private Text _grown;
        private Text _growText;
        private Text _warn;
        private Text _rules;
        private Text _foot;
        private RectTransform _growBox;
        private Image _growBar;
        private GameObject _btnRoll;
        private GameObject _btnApply;
        private Text _btnRollLabel;
        private Text _btnApplyLabel;

        /// <summary>
        /// Current draw; null means nothing drawn. It stays set after landing so the capsules keep
        /// showing the planet's new makeup, with _applied marking that it has been written.
        /// </summary>
        private RollResult _pending;
        private bool _applied;
        private int _stage;
        /// <summary>
        /// Seconds since the current stage began; TickRoll uses it for the spin and landing
        /// schedule, TickSettled for the epic ring pulse.
        /// </summary>
        private float _animT;
        /// <summary>
        /// Footer message that replaces the default footer until Refresh runs more than 240 frames
        /// after _toastFrame.
        /// </summary>
        private string _toast;
        private int _toastFrame;
        /// <summary>
        /// Set while a client waits for the host; both actions refuse a new request until
        /// OnMpRollResult or OnMpApplyResult clears it.
        /// </summary>
        private bool _mpWaiting;
        /// <summary>
        /// Cached by RefreshState: next costs, amounts held on the planet, the sandbox flag, and
        /// whether each cost can be paid.
        /// </summary>
        private long _fogCost;
        private long _recCost;
        private long _haveFog;
        private long _haveRec;
        private bool _free;
        private bool _canFog;
        private bool _canRec;

        /// <summary>
        /// Planet the window is bound to; -1 until the first Open. Host replies naming any other
        /// planet are ignored.
        /// </summary>
        private int _planetId = -1;
        private string _planetName = "";

        private readonly RectTransform[] _ballRt = new RectTransform[Balls];
        private readonly Image[] _ballRing = new Image[Balls];
        private readonly Image[] _ballDisk = new Image[Balls];
        private readonly Image[] _ballIcon = new Image[Balls];
        private readonly Image[] _ballFlash = new Image[Balls];
        private readonly Text[] _ballName = new Text[Balls];
        private readonly Text[] _ballCnt = new Text[Balls];
        private readonly Text[] _ballRar = new Text[Balls];
        /// <summary>
        /// Rest position of each capsule, written back after shaking and popping.
        /// </summary>
        private readonly Vector2[] _ballHome = new Vector2[Balls];
        /// <summary>
        /// Per capsule, whether TickRoll has already revealed its real face in this roll, so the
        /// reveal runs once instead of every frame.
        /// </summary>
        private readonly bool[] _locked = new bool[Balls];

        /// <summary>
        /// 胶囊底：藏青白（不偏冷蓝）。
        /// </summary>
        private static Color LBallDark = new Color(0.05f, 0.07f, 0.10f, 0.98f);

        // 稀有度着色：常见 = 轻青白，稀有 = 琥珀金，极稀有 = 紫，油井 = 橙。
        private static readonly Color CCommon = new Color(0.62f, 0.82f, 0.96f, 1f);
        private static readonly Color CRare = new Color(1.00f, 0.82f, 0.44f, 1f);
        private static readonly Color CEpic = new Color(0.86f, 0.64f, 1.00f, 1f);
        private static readonly Color COil = new Color(1.00f, 0.62f, 0.32f, 1f);

        /// <summary>
        /// Pool for the spinning faces; ScrambleType picks only from these 14 types, independent of
        /// what the draw actually contains.
        /// </summary>
        private static readonly EVeinType[] AllTypes = new EVeinType[]
        {
            EVeinType.Iron, EVeinType.Copper, EVeinType.Silicium, EVeinType.Titanium,
            EVeinType.Stone, EVeinType.Coal, EVeinType.Oil, EVeinType.Fireice,
            EVeinType.Diamond, EVeinType.Fractal, EVeinType.Crysrub, EVeinType.Grat,
            EVeinType.Bamboo, EVeinType.Mag,
        };

        // 与时空场面板同一套底色派生（见 CoreUI）。
        private static Color LBg { get { return CoreUI.BodyColor; } }

        /// <summary>
        /// Border tint with alpha forced to 0.34. Like the other color properties it reads CoreUI
        /// on every access, so these follow CoreUI's current values.
        /// </summary>
        private static Color LEdge { get { return new Color(CoreUI.BorderTint.r, CoreUI.BorderTint.g, CoreUI.BorderTint.b, 0.34f); } }

        private static Color LTxt { get { return CoreUI.TextColor; } }

        private static Color LDim { get { return CoreUI.DimColor; } }

        /// <summary>
        /// Faint text sits 55% of the way from CoreUI's faint color toward its dim color.
        /// </summary>
        private static Color LFaint { get { return Color.Lerp(CoreUI.FaintColor, CoreUI.DimColor, 0.55f); } }

        private static Color LAcc { get { return CoreUI.AccentColor; } }

        private static Color LSec { get { return CoreUI.SectionColor; } }

        private static Color LLine { get { return CoreUI.LineColor; } }

        public static bool IsOpen
        {
            // Counts as open only when the instance exists and is active; Close hides the object
            // rather than destroying it.
            get { return _inst != null && _inst.gameObject.activeSelf; }
        }

        /// <summary>
        /// Creates the window on first use, binds it to the planet and shows it on top. Switching
        /// planets discards the draw and the waiting flag; reopening the same planet keeps a
        /// pending draw and its stage, so a roll in progress carries on. A null name falls back to
        /// a label built from the planet id.
        /// </summary>
        public static void Open(int planetId, string planetName)
        {
            if (_inst == null)
            {
                Create();
            }
            // Create leaves _inst null when no root parent exists yet, and the call then does
            // nothing.
            if (_inst == null)
            {
                return;
            }
            if (_inst._planetId != planetId)
            {
                _inst._pending = null;
                _inst._applied = false;
                _inst._mpWaiting = false;
            }
            _inst._planetId = planetId;
            _inst._planetName = planetName ?? ("行星 #" + planetId);
            _inst._toast = null;
            // Without a draw the window resets to idle; with one, the current stage is kept.
            if (_inst._pending == null)
            {
                _inst._stage = StageIdle;
                _inst._animT = 0f;
            }
            _inst.gameObject.SetActive(true);
            // Moving the window to the end of its siblings makes it draw above them.
            _inst.transform.SetAsLastSibling();
            _inst.Refresh();
            Plugin.Log.LogInfo("[UI] 打开矿脉重构窗口: 行星=" + planetId);
        }

        /// <summary>
        /// Hides the window and forgets the draw and its landed flag, so the next Open shows empty
        /// capsules. The planet binding and _mpWaiting are left as they are.
        /// </summary>
        public static void Close()
        {
            if (_inst == null)
            {
                return;
            }
            _inst._pending = null;
            _inst._applied = false;
            _inst._stage = StageIdle;
            if (_inst.gameObject.activeSelf)
            {
                _inst.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// When CoreWindow.RootParent is not available yet, nothing is created and a later Open
        /// tries again.
        /// </summary>
        private static void Create()
        {
            RectTransform parent = CoreWindow.RootParent;
            if (parent == null)
            {
                return;
            }
            _canvasParent = parent;
            GameObject go = new GameObject("ResonanceRerollWindow", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RerollWindow win = go.AddComponent<RerollWindow>();
            win.Build();
            _inst = win;
        }

        /// <summary>
        /// Every 15 frames RefreshState recomputes costs and button states, so item counts that
        /// change on the planet show without a click. Only one of TickRoll or TickSettled runs per
        /// frame, chosen by stage.
        /// </summary>
        private void Update()
        {
            if (Time.frameCount % 15 == 0)
            {
                RefreshState();
            }
            if (_stage == StageRoll)
            {
                TickRoll();
                return;
            }
            if (_stage == StageDone)
            {
                TickSettled();
            }
        }

        // ------------------------------------------------------------------ 构建

        private void Build()
        {
            // Centers the window on its parent at its fixed 720 × 656 size.
            _root = (RectTransform)transform;
            _root.anchorMin = new Vector2(0.5f, 0.5f);
            _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.pivot = new Vector2(0.5f, 0.5f);
            _root.sizeDelta = new Vector2(LW, LH);
            _root.anchoredPosition = Vector2.zero;
            _root.localScale = Vector3.one;
            // Reuses CoreUI's window shell when a template exists, otherwise an empty node, and
            // stretches it over the whole window.
            GameObject shell = CoreUI.ShellTemplate != null
                ? UnityEngine.Object.Instantiate(CoreUI.ShellTemplate, _root, false)
                : new GameObject("shell", typeof(RectTransform));
            shell.name = "shell";
            shell.transform.SetParent(_root, false);
            shell.SetActive(true);
            RectTransform shellRt = (RectTransform)shell.transform;
            shellRt.anchorMin = Vector2.zero;
            shellRt.anchorMax = Vector2.one;
            shellRt.offsetMin = Vector2.zero;
            shellRt.offsetMax = Vector2.zero;
            shellRt.localScale = Vector3.one;

            // Forces every CanvasGroup in the clone, inactive children included, to be visible,
            // interactive and raycast-blocking.
            CanvasGroup[] groups = shell.GetComponentsInChildren<CanvasGroup>(true);
            foreach (CanvasGroup group in groups)
            {
                if (group == null)
                {
                    continue;
                }
                group.alpha = 1f;
                group.interactable = true;
                group.blocksRaycasts = true;
            }
            // The border and glass art are stretched to fill the shell at its new size.
            string[] artNames = new[] { "border", "glass" };
            foreach (string artName in artNames)
            {
                Transform art = CoreUI.FindDeep(shellRt, artName);
                if (art == null)
                {
                    continue;
                }
                RectTransform artRt = (RectTransform)art;
                artRt.anchorMin = Vector2.zero;
                artRt.anchorMax = Vector2.one;
                artRt.offsetMin = Vector2.zero;
                artRt.offsetMax = Vector2.zero;
            }
            // Removes the clone's drag node and every EventTrigger already under the window, so
            // the drag strip added below is what moves it. This runs before the window's own
            // controls are created further down.
            Transform sourceDrag = CoreUI.FindDeep(shellRt, "drag-trigger");
            if (sourceDrag != null)
            {
                UnityEngine.Object.Destroy(sourceDrag.gameObject);
            }
            EventTrigger[] triggers = GetComponentsInChildren<EventTrigger>(true);
            for (int i = 0; i < triggers.Length; i++)
            {
                if (triggers[i] != null)
                {
                    UnityEngine.Object.Destroy(triggers[i]);
                }
            }
            Image rootGraphic = GetComponent<Image>();
            if (rootGraphic != null)
            {
                rootGraphic.raycastTarget = true;
            }
            // Any of these shell graphics with alpha below 0.02 gets alpha 1 while keeping its
            // RGB.
            string[] panelNames = { "panel-bg", "border", "glass", "title-text", "btn-box", "btn-border", "deco" };
            foreach (string panelName in panelNames)
            {
                Transform t = CoreUI.FindDeep(shellRt, panelName);
                if (t == null)
                {
                    continue;
                }
                Graphic g = t.GetComponent<Graphic>();
                if (g != null && g.color.a < 0.02f)
                {
                    g.color = new Color(g.color.r, g.color.g, g.color.b, 1f);
                }
            }

            // 克隆壳自己的标题文本仍是权威引用：只改位置、内容与折行策略，
            // 避免运行时再建一个同名标题造成 ResonanceRerollWindow 根下出现两个「矿脉重构」。
            Transform cloneTitle = CoreUI.FindDeep(shellRt, "title-text");
            // Falls back to a node named title when the shell has no title-text node.
            if (cloneTitle == null)
            {
                cloneTitle = CoreUI.FindDeep(shellRt, "title");
            }
            if (cloneTitle != null)
            {
                Text clone = cloneTitle.GetComponent<Text>();
                if (clone != null)
                {
                    RectTransform crt = (RectTransform)cloneTitle;
                    crt.anchorMin = new Vector2(0f, 1f);
                    crt.anchorMax = new Vector2(0f, 1f);
                    crt.pivot = new Vector2(0f, 1f);
                    // Places the title 40 px in and 10 px down from the top-left, 622 wide, clear
                    // of the close box at the top-right.
                    crt.anchoredPosition = new Vector2(40f, -10f);
                    crt.sizeDelta = new Vector2(622f, 36f);
                    clone.text = "矿脉重构";
                    clone.alignment = TextAnchor.MiddleLeft;
                    clone.resizeTextForBestFit = true;
                    clone.resizeTextMinSize = 12;
                    clone.resizeTextMaxSize = Mathf.Max(16, CoreUI.Size(CoreUI.TitleSize));
                    _title = clone;
                }
            }
            if (_title == null)
            {
                // 只在克隆壳确实没有标题节点时兜底；此时根下最多一个标题，不再叠重。
                _title = CoreUI.Label(_root, "title", "矿脉重构", 40f, 10f, 622f, 36f, CoreUI.TitleSize, CoreUI.TitleColor, TextAnchor.MiddleLeft);
            }
            // Whichever title ends up used, it wraps, truncates and shrinks to fit between 12
            // points and at least 16.
            if (_title != null)
            {
                _title.horizontalOverflow = HorizontalWrapMode.Wrap;
                _title.verticalOverflow = VerticalWrapMode.Truncate;
                _title.resizeTextForBestFit = true;
                _title.resizeTextMinSize = 12;
                _title.resizeTextMaxSize = Mathf.Max(16, CoreUI.Size(CoreUI.TitleSize));
            }

            Transform btnBox = CoreUI.FindDeep(shellRt, "btn-box");
            if (btnBox != null)
            {
                // The shell's menu button is removed; only its close button is kept and reused.
                Transform menu = CoreUI.FindDeep(btnBox, "menu-wnd-btn");
                if (menu != null)
                {
                    UnityEngine.Object.Destroy(menu.gameObject);
                }
                Transform close = CoreUI.FindDeep(btnBox, "close-wnd-btn");
                if (close != null)
                {
                    RectTransform crt = (RectTransform)close;
                    crt.anchorMin = new Vector2(0.5f, 0.5f);
                    crt.anchorMax = new Vector2(0.5f, 0.5f);
                    crt.pivot = new Vector2(0.5f, 0.5f);
                    crt.anchoredPosition = Vector2.zero;
                    crt.sizeDelta = new Vector2(32f, 30f);
                    // The close button is wired to Close through the game's UIButton when present,
                    // otherwise through a Unity Button that is added if missing and given the
                    // node's Image as its target.
                    UIButton uiBtn = close.GetComponent<UIButton>();
                    if (uiBtn != null)
                    {
                        uiBtn.onClick += _ => Close();
                    }
                    else
                    {
                        Button btn = close.GetComponent<Button>();
                        if (btn == null)
                        {
                            btn = close.gameObject.AddComponent<Button>();
                        }
                        if (btn.targetGraphic == null)
                        {
                            btn.targetGraphic = close.GetComponent<Image>();
                        }
                        btn.onClick.AddListener(Close);
                    }
                }
                // The button box is pinned to the top-right corner, 4 px inset, sized 36 × 30.
                RectTransform brt = (RectTransform)btnBox;
                brt.anchorMin = new Vector2(1f, 1f);
                brt.anchorMax = new Vector2(1f, 1f);
                brt.pivot = new Vector2(1f, 1f);
                brt.anchoredPosition = new Vector2(-4f, -4f);
                brt.sizeDelta = new Vector2(36f, 30f);
            }
            // Backdrop inset 3 px on every side (714 × 650 is the window size less 6) and moved to
            // the first sibling so it draws behind the rest of the shell.
            CoreUI.Panel(shellRt, "backdrop", 3f, 3f, 714f, 650f, LBg).transform.SetAsFirstSibling();

            // 透明全宽拖动条（标题文字只作提示）。
            RectTransform strip = CoreUI.Node(_root, "drag-strip");
            // A 668-wide strip across the top 40 px leaves the top-right close box uncovered; its
            // image is fully transparent but still a raycast target, so it receives the drag.
            CoreUI.Rect(strip, 2f, 2f, 668f, 40f);
            Image si = strip.gameObject.AddComponent<Image>();
            si.sprite = CoreUI.White;
            si.type = Image.Type.Simple;
            si.color = new Color(0f, 0f, 0f, 0f);
            si.raycastTarget = true;
            WindowDrag drag = strip.gameObject.AddComponent<WindowDrag>();
            drag.target = _root;
            // Drag bounds are the canvas parent captured at creation, or the window's own parent
            // if that is missing.
            drag.bounds = _canvasParent != null ? _canvasParent : (RectTransform)_root.parent;

            _sub = CoreUI.Label(_root, "sub", "", LP, 42f, LBW, 20f, 12, LFaint, TextAnchor.MiddleLeft);
            _sub.horizontalOverflow = HorizontalWrapMode.Wrap;

            _cost = CoreUI.Label(_root, "cost", "", LP, 64f, LBW, 34f, 21, LAcc, TextAnchor.MiddleLeft);
            _cost.fontStyle = FontStyle.Bold;
            _cost.resizeTextForBestFit = true;
            _cost.resizeTextMinSize = 14;
            _cost.resizeTextMaxSize = CoreUI.Size(21);

            _tip = CoreUI.Label(_root, "tip", "", LP, 102f, LBW, 20f, 11, LFaint, TextAnchor.MiddleLeft);
            _tip.horizontalOverflow = HorizontalWrapMode.Wrap;
            _tip.verticalOverflow = VerticalWrapMode.Truncate;

            // Layout runs top-down: subtitle at 42, cost 64, tip 102, this rule 128, capsule stage
            // 136–320, result card 330–448, warning 454, rules 500, buttons 564, footer 618.
            CoreUI.Panel(_root, "rule1", LP, 128f, LBW, 1f, LLine);

            // 抽奖舞台：6 个矿脉胶囊。
            CoreUI.Card(_root, "stage", 16f, 136f, 688f, 184f);
            for (int i = 0; i < Balls; i++)
            {
                BuildBall(i);
            }

            CoreUI.Card(_root, "result", 16f, 330f, 688f, 118f);

            _quality = CoreUI.Label(_root, "quality", "", LP, 338f, LBW, 28f, 17, LTxt, TextAnchor.MiddleLeft);
            _quality.fontStyle = FontStyle.Bold;

            _grown = CoreUI.Label(_root, "grown", "", LP, 370f, LBW, 20f, 12, LDim, TextAnchor.MiddleLeft);

            // The growth bar sits in its own node so RefreshState can hide the whole bar while no
            // growth is running.
            _growBox = CoreUI.Node(_root, "growBox");
            CoreUI.Rect(_growBox, LP, 398f, LBW, 8f);
            _growBar = CoreUI.Bar(_growBox, "grow", 0f, 0f, LBW, 8f, CoreUI.BarTint);
            _growText = CoreUI.Label(_root, "growText", "", LP, 408f, LBW, 20f, 11, LFaint, TextAnchor.MiddleLeft);

            _warn = CoreUI.Label(_root, "warn", "", LP, 454f, LBW, 42f, 11, LFaint, TextAnchor.MiddleLeft);
            _warn.horizontalOverflow = HorizontalWrapMode.Wrap;
            _warn.verticalOverflow = VerticalWrapMode.Truncate;
            _warn.lineSpacing = 1.25f;

            _rules = CoreUI.Label(_root, "rules", "", LP, 500f, LBW, 58f, 10, LFaint, TextAnchor.MiddleLeft);
            _rules.horizontalOverflow = HorizontalWrapMode.Wrap;
            _rules.verticalOverflow = VerticalWrapMode.Truncate;
            _rules.lineSpacing = 1.25f;

            // Three 216-wide buttons with 12 px gaps fill exactly the content width: 3 × 216 + 2 ×
            // 12 = 672.
            const float BRW = 216f;
            _btnRoll = CoreUI.Btn(_root, "roll", "抽取", LP, 564f, BRW, 48f, false, OnRoll, 14);
            _btnRollLabel = CoreUI.ButtonText(_btnRoll);

            _btnApply = CoreUI.Btn(_root, "apply", "确认重构", LP + BRW + 12f, 564f, BRW, 48f, true, OnApply, 15);
            _btnApplyLabel = CoreUI.ButtonText(_btnApply);

            CoreUI.Btn(_root, "close", "关闭", LP + (BRW + 12f) * 2f, 564f, BRW, 48f, false, Close, 14);

            _foot = CoreUI.Label(_root, "foot", "", LP, 618f, LBW, 18f, 11, LFaint, TextAnchor.MiddleCenter);

            // Runs once before the window is bound to a planet; Open refreshes again after
            // binding.
            Refresh();
        }

        /// <summary>
        /// 构建第 i 个矿脉胶囊：外环、底盘、矿种图标、闪光层，以及下方的名字 / 簇 / 稀有度。
        /// </summary>
        private void BuildBall(int i)
        {
            // Capsule i starts at x = 48 + 104 × i; its home stores y as -BallTop, the value
            // TickRoll and ShowPendingBalls write back to anchoredPosition.
            float x = LP + 24f + i * BallPitch;
            RectTransform cap = CoreUI.Node(_root, "ball" + i);
            CoreUI.Rect(cap, x, BallTop, BallSize, BallSize);
            _ballRt[i] = cap;
            _ballHome[i] = new Vector2(x, -BallTop);
            // Layers are added back to front: ring, a smaller dark disk, icon, then a flash
            // overlay the full capsule size that starts transparent.
            _ballRing[i] = Circle(cap, "ring", BallSize, BallSize);
            _ballRing[i].color = new Color(CCommon.r, CCommon.g, CCommon.b, 0.35f);
            // 底盘：略小于外环的深色圆。
            _ballDisk[i] = Circle(cap, "disk", 75f, 75f);
            _ballDisk[i].color = LBallDark;
            _ballIcon[i] = Circle(cap, "icon", 58f, 58f);
            _ballIcon[i].preserveAspect = true;
            // 点亮闪光层 = 整胶囊同形同大，透明度随衰减脉冲。
            _ballFlash[i] = Circle(cap, "flash", BallSize, BallSize);
            _ballFlash[i].color = new Color(1f, 1f, 1f, 0f);
            // 字层放胶囊下方：名字 → 簇 → 稀有度，逐行缩小，不压图标。
            _ballName[i] = CoreUI.Label(_root, "bn" + i, "", x - 5f, 236f, 94f, 20f, 13, LDim, TextAnchor.MiddleCenter);
            _ballCnt[i] = CoreUI.Label(_root, "bc" + i, "", x - 5f, 258f, 94f, 18f, 11, LFaint, TextAnchor.MiddleCenter);
            _ballRar[i] = CoreUI.Label(_root, "br" + i, "", x - 5f, 277f, 94f, 16f, 10, LFaint, TextAnchor.MiddleCenter);
            ShowEmpty(i);
        }

        /// <summary>
        /// Adds a centered image of the given size using the shared circle sprite; raycasts are off
        /// so capsules never block clicks.
        /// </summary>
        private static Image Circle(RectTransform parent, string name, float w, float h)
        {
            RectTransform rt = CoreUI.Node(parent, name);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(w, h);
            Image im = rt.gameObject.AddComponent<Image>();
            im.sprite = BallSprite();
            im.type = Image.Type.Simple;
            im.raycastTarget = false;
            return im;
        }

        /// <summary>
        /// 程序化圆形遮罩：带径向明暗与偏心高光的白色圆，着色交给 Image.color。
        /// </summary>
        private static Sprite _ballSprite;

        /// <summary>
        /// Builds the 128 × 128 circle texture once and caches its sprite for every capsule layer.
        /// For each pixel, d is its distance from the center in radii. aa ramps alpha from 0 at the
        /// rim to 1 about 3% inside it (63.5 × 0.55 ≈ 35), a soft edge of roughly two pixels.
        /// Inside, shade falls from 1 at the center to 0.42 at the rim; 0.9 × shade plus a small
        /// highlight sets alpha, and the color stays white for Image.color to tint.
        /// </summary>
        private static Sprite BallSprite()
        {
            if (_ballSprite != null)
            {
                return _ballSprite;
            }
            const int N = 128;
            Texture2D tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[N * N];
            const float c = (N - 1) / 2f;
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    float dx = (x - c) / c;
                    float dy = (y - c) / c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float aa = Mathf.Clamp01((1f - d) * c * 0.55f);
                    // Pixels on or beyond the rim stay fully transparent white.
                    if (aa <= 0.001f)
                    {
                        px[y * N + x] = new Color32(255, 255, 255, 0);
                        continue;
                    }
                    float shade = Mathf.Clamp01(1f - (d * d * 0.58f));
                    // The highlight centers at 0.68 and 0.74 of the half-width (about pixel 43,
                    // 47), adds at most 0.16 and fades out about 0.48 radii away; since texture
                    // rows count from the bottom, it sits lower-left of center.
                    float hlx = (x - c * 0.68f) / c;
                    float hly = (y - c * 0.74f) / c;
                    float hl = Mathf.Clamp01(1f - Mathf.Sqrt(hlx * hlx + hly * hly) * 2.1f) * 0.16f;
                    float a = Mathf.Clamp01((shade * 0.9f) + hl);
                    px[y * N + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(aa * a) * 255f));
                }
            }
            tex.SetPixels32(px);
            // Uploads the pixels without building mipmaps and leaves the texture readable.
            tex.Apply(false, false);
            _ballSprite = Sprite.Create(
                tex,
                new Rect(0f, 0f, N, N),
                new Vector2(0.5f, 0.5f),
                100f);
            return _ballSprite;
        }

        /// <summary>
        /// Used for capsules beyond the draw's slot count and whenever no draw exists.
        /// </summary>
        private void ShowEmpty(int i)
        {
            // 空位：淡环、深底盘、无图标，名字位只留一个「?」。
            _ballRing[i].color = new Color(CCommon.r, CCommon.g, CCommon.b, 0.18f);
            _ballDisk[i].color = new Color(0.04f, 0.055f, 0.075f, 0.95f);
            _ballIcon[i].sprite = null;
            _ballIcon[i].enabled = false;
            _ballFlash[i].color = new Color(1f, 1f, 1f, 0f);
            _ballName[i].text = "?";
            _ballName[i].color = new Color(LFaint.r, LFaint.g, LFaint.b, 0.5f);
            _ballCnt[i].text = "";
            _ballRar[i].text = "";
        }

        /// <summary>
        /// 显示矿种面：未落定时名字先藏起，不提前剧透结果。
        /// </summary>
        private void ShowFace(int i, EVeinType t, bool settled)
        {
            // Ring and disk take the rarity color. Unsettled, the ring is at 0.62 alpha and the
            // disk 16% tinted; settled, the ring is opaque and the disk 30% tinted. The icon
            // already shows while spinning. The cluster label is not touched here, so callers set
            // or clear it.
            VeinRarity r = VeinReroll.RarityOf(t);
            Color accent = RingColor(r);
            Color ring = accent;
            ring.a = settled ? 1f : 0.62f;
            _ballRing[i].color = ring;
            _ballDisk[i].color = Color.Lerp(LBallDark, accent, settled ? 0.3f : 0.16f);
            // 图标取自 PlanetModelingManager.veinProducts 对应物品的图标。
            Sprite glyph = IconOf(t);
            _ballIcon[i].sprite = glyph;
            // The icon layer is hidden when the type has no item icon, instead of drawing an empty
            // sprite.
            _ballIcon[i].enabled = glyph != null;
            if (settled)
            {
                _ballName[i].text = CoreLogic.VeinName(t);
                _ballName[i].color = accent;
                _ballRar[i].text = RareText(r);
                _ballRar[i].color = accent;
            }
            else
            {
                _ballName[i].text = "?";
                _ballName[i].color = new Color(accent.r, accent.g, accent.b, 0.75f);
                _ballRar[i].text = "";
            }
        }

        /// <summary>
        /// 按当前结果直接摆开胶囊，不经过摇奖动画。
        /// </summary>
        private void ShowPendingBalls()
        {
            // The slot count bounds which capsules get faces; a draw with four slots leaves
            // capsules 4 and 5 empty.
            int n = _pending != null ? _pending.Slots.Count : 0;
            for (int i = 0; i < Balls; i++)
            {
                if (i < n)
                {
                    VeinSlot s = _pending.Slots[i];
                    ShowFace(i, s.Type, true);
                    ShowSlotText(i, s);
                }
                else
                {
                    ShowEmpty(i);
                }
                // Each capsule is put back at rest: home position, scale 1, no flash, upright
                // icon, and its reveal flag cleared.
                _ballRt[i].anchoredPosition = _ballHome[i];
                _ballRt[i].localScale = Vector3.one;
                _ballFlash[i].color = new Color(1f, 1f, 1f, 0f);
                _ballIcon[i].rectTransform.localRotation = Quaternion.identity;
                _locked[i] = false;
            }
        }

        private void ShowSlotText(int i, VeinSlot s)
        {
            // For example, 3 clusters and 12 veins give "3 簇 · 12 条"; with 0 veins only "3 簇" is
            // shown.
            _ballCnt[i].text = s.Clusters + " 簇" + (s.Veins > 0 ? " · " + s.Veins + " 条" : "");
            _ballCnt[i].color = LDim;
        }

        // ------------------------------------------------------------------ 摇奖动画

        /// <summary>
        /// 按矿种查 PlanetModelingManager.veinProducts 里的物品 id，再取其图标；越界或出错时返回 null。
        /// </summary>
        private static Sprite IconOf(EVeinType t)
        {
            try
            {
                int[] products = PlanetModelingManager.veinProducts;
                // The vein type's numeric value is used directly as the index into veinProducts.
                int idx = (int)t;
                if (products == null || idx <= 0 || idx >= products.Length)
                {
                    return null;
                }
                return CoreLogic.ItemIcon(products[idx]);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Rarities not listed, the common one included, fall back to the common color here and the
        /// common label in RareText.
        /// </summary>
        private static Color RingColor(VeinRarity r)
        {
            switch (r)
            {
                case VeinRarity.Rare: return CRare;
                case VeinRarity.Epic: return CEpic;
                case VeinRarity.Oil: return COil;
                default: return CCommon;
            }
        }

        private static string RareText(VeinRarity r)
        {
            switch (r)
            {
                case VeinRarity.Rare: return "稀有";
                case VeinRarity.Epic: return "极稀有";
                case VeinRarity.Oil: return "油井";
                default: return "常见";
            }
        }

        /// <summary>
        /// Advances the roll clock and either spins or lands each capsule. Capsule i spins until
        /// 0.95 + 0.3 × i seconds. Its face changes via ScrambleType, it jitters up to 2.6 px
        /// sideways and 3.2 px vertically, and it breathes ±4.5% in scale. Its icon turns at 430°/s
        /// on even capsules and −390°/s on odd ones. Capsules beyond the slot count are kept empty.
        /// </summary>
        private void TickRoll()
        {
            _animT += Time.deltaTime;
            int n = _pending != null ? _pending.Slots.Count : 0;
            for (int i = 0; i < Balls; i++)
            {
                if (i >= n)
                {
                    ShowEmpty(i);
                    continue;
                }
                // With six slots, capsules land at 0.95, 1.25, 1.55, 1.85, 2.15 and 2.45 s.
                float settleAt = RollSeconds + i * LockPitch;
                if (_animT < settleAt)
                {
                    // The tick counts sixteenths of a second, so the fake face changes every 62.5
                    // ms and is the same for a given capsule and tick.
                    int tick = Mathf.FloorToInt(_animT * 16f);
                    EVeinType shown = ScrambleType(i, tick);
                    ShowFace(i, shown, false);
                    _ballCnt[i].text = "";
                    _ballRar[i].text = "";
                    float shakeX = Mathf.Sin(_animT * 37f + i * 1.7f) * 2.6f;
                    float shakeY = Mathf.Cos(_animT * 43f + i * 2.3f) * 3.2f;
                    _ballRt[i].anchoredPosition = _ballHome[i] + new Vector2(shakeX, -shakeY);
                    float scale = 1f + Mathf.Sin(_animT * 26f + i * 0.9f) * 0.045f;
                    _ballRt[i].localScale = new Vector3(scale, scale, 1f);
                    _ballIcon[i].rectTransform.localRotation = Quaternion.Euler(0f, 0f, _animT * (i % 2 == 0 ? 430f : -390f));
                    _ballFlash[i].color = new Color(1f, 1f, 1f, 0f);
                    continue;
                }
                // Time since landing drives the pop. Scale 1 + 0.34·e^(−7s)·cos(16s) starts at
                // 1.34, dips to about 0.91 near s ≈ 0.2 and settles to 1. The flash starts at 0.8
                // alpha and falls to about 0.05 by half a second.
                float since = _animT - settleAt;
                // The real face and counts are written only on the first frame after landing;
                // later frames only animate scale and flash.
                if (!_locked[i])
                {
                    _locked[i] = true;
                    ShowFace(i, _pending.Slots[i].Type, true);
                    ShowSlotText(i, _pending.Slots[i]);
                }
                _ballRt[i].anchoredPosition = _ballHome[i];
                float pop = 1f + 0.34f * Mathf.Exp(-7f * since) * Mathf.Cos(since * 16f);
                _ballRt[i].localScale = new Vector3(pop, pop, 1f);
                _ballIcon[i].rectTransform.localRotation = Quaternion.identity;
                _ballFlash[i].color = new Color(1f, 1f, 1f, Mathf.Clamp01(0.8f * Mathf.Exp(-5.5f * since)));
            }
            // 摇奖期间品质列只显示「摇奖中」，不泄露星级。
            int tickI = Mathf.Clamp(Mathf.FloorToInt(_animT * 7f) % 4, 0, 3);
            _quality.text = "摇奖中" + new string('·', tickI + 1);
            _quality.color = LAcc;
            _grown.text = "";
            // The roll ends 0.55 s after the last capsule lands, at 3.0 s for six slots or 2.4 s
            // for four; an empty or missing draw ends at once. Refresh then redraws the capsules
            // at rest and updates the buttons immediately.
            if (n <= 0 || _animT > RollSeconds + (n - 1) * LockPitch + 0.55f)
            {
                _stage = StageDone;
                _animT = 0f;
                Refresh();
            }
        }

        /// <summary>
        /// After settling, only epic capsules animate. Their ring alpha pulses as 0.7 +
        /// 0.3·sin(4.5t), between 0.4 and 1.0, about every 1.4 s; other capsules keep what ShowFace
        /// last set. A Refresh resets the rings, and the pulse resumes next frame.
        /// </summary>
        private void TickSettled()
        {
            _animT += Time.deltaTime;
            if (_pending == null)
            {
                return;
            }
            for (int i = 0; i < _pending.Slots.Count && i < Balls; i++)
            {
                VeinSlot s = _pending.Slots[i];
                if (s.Rarity == VeinRarity.Epic)
                {
                    Color epic = CEpic;
                    epic.a = 0.7f + 0.3f * Mathf.Sin(_animT * 4.5f);
                    _ballRing[i].color = epic;
                }
            }
        }

        /// <summary>
        /// Mixes capsule index and tick with fixed multipliers into an unsigned value, then takes
        /// it modulo the 14 types. For example, capsule 0 at tick 0 gives 7919 mod 14 = 9, picking
        /// AllTypes[9]. Capsules show different faces in the same tick because the capsule term
        /// differs.
        /// </summary>
        private static EVeinType ScrambleType(int ball, int tick)
        {
            uint x = (uint)((ball + 1) * 7919 + tick * 104729);
            return AllTypes[(int)(x % (uint)AllTypes.Length)];
        }

        // ------------------------------------------------------------------ 逻辑

        private void RefreshState()
        {
            // Skips until Build has created the labels.
            if (_root == null || _cost == null)
            {
                return;
            }
            // Costs come from separate CoreInfo counters: the draw cost from the number of draws
            // so far, the landing cost from the number of landings.
            CoreInfo info = CoreLogic.Ensure(_planetId);
            PlanetFactory factory = CoreLogic.FactoryOf(_planetId);
            _free = CoreLogic.SandboxMode;
            _fogCost = CoreLogic.RerollFogCost(info.RerollRollCount);
            _recCost = CoreLogic.RerollRecombinerCost(info.RerollCount);
            // Held amounts stay 0 in sandbox or without a loaded factory; in sandbox both costs
            // count as payable anyway.
            _haveFog = 0L;
            _haveRec = 0L;
            if (!_free && factory != null)
            {
                _haveFog = CoreLogic.RerollItemHave(factory, C.DarkFogMatrixId);
                _haveRec = CoreLogic.RerollItemHave(factory, C.RerollRecombinerId);
            }
            _canFog = _free || _haveFog >= _fogCost;
            _canRec = _free || _haveRec >= _recCost;
            // The draw number shown is the next one; after 2 draws it reads 3.
            int nextNo = info.RerollRollCount + 1;
            // Amounts use N0 grouping, so 7500 prints as 7,500 under an English culture.
            _cost.text = _free
                ? "沙盒模式 · 抽奖与重构免料　·　下次第 " + nextNo + " 次抽取"
                : "下次抽取 黑雾矩阵 " + _fogCost.ToString("N0") + "　·　落地 物质重组器 " + _recCost.ToString("N0") + "　·　第 " + nextNo + " 次";
            _cost.color = _canFog ? LAcc : CoreUI.WarnColor;

            // Both buttons need the feature enabled, a stably running field and a loaded factory.
            // Roll also needs enough of the first material and no roll in progress. Apply further
            // needs a draw not yet landed and enough of the second material.
            bool on = !CoreLogic.FeatureDisabled && info.FullOnline && factory != null;
            CoreUI.SetBtnEnabled(_btnRoll, on && _canFog && _stage != StageRoll);
            CoreUI.SetBtnEnabled(_btnApply, on && _canRec && _pending != null && !_applied && _stage != StageRoll);
            if (_btnApplyLabel != null)
            {
                if (_applied)
                {
                    _btnApplyLabel.text = "已落地";
                }
                else if (_pending == null)
                {
                    _btnApplyLabel.text = "先抽取";
                }
                else if (_stage == StageRoll)
                {
                    _btnApplyLabel.text = "开奖中…";
                }
                else
                {
                    _btnApplyLabel.text = _free
                        ? "确认重构（沙盒免料）"
                        : "确认重构（" + CoreLogic.Short(_recCost) + " 重组器）";
                }
            }
            if (_btnRollLabel != null)
            {
                if (_stage == StageRoll)
                {
                    _btnRollLabel.text = "开奖中…";
                }
                else if (_free)
                {
                    _btnRollLabel.text = (_applied ? "再抽一次" : "抽取") + "（沙盒免料）";
                }
                else
                {
                    _btnRollLabel.text = (_applied ? "再抽一次" : "抽取") + "（" + CoreLogic.Short(_fogCost) + " 黑雾）";
                }
            }

            if (_tip != null)
            {
                // The tip turns to the warning color only while a settled, unlanded draw cannot be
                // paid for.
                _tip.color = _pending != null && !_applied && _stage != StageRoll && !_canRec
                    ? CoreUI.WarnColor
                    : LFaint;
            }

            if (_warn != null)
            {
                // Counts live miner slots, those whose stored id equals their index, from 1 up to
                // the cursor; an exception leaves the count where it stopped and the warning still
                // renders.
                int nMiner = 0;
                try
                {
                    if (factory != null)
                    {
                        for (int i = 1; i < factory.factorySystem.minerCursor; i++)
                        {
                            if (factory.factorySystem.minerPool[i].id == i)
                            {
                                nMiner++;
                            }
                        }
                    }
                }
                catch
                {
                }
                // Reasons are checked in priority order and only the first applies. Blocking ones
                // use the warning color, the miner notice uses the oil color, and the plain
                // reminder stays faint.
                string why;
                bool blocked = false;
                if (CoreLogic.FeatureDisabled)
                {
                    why = "本档「无限资源」，模组功能已禁用。";
                    blocked = true;
                }
                else if (factory == null)
                {
                    why = "行星工厂未加载：请进入本星系后再重构。";
                    blocked = true;
                }
                else if (factory.planet != null && factory.planet.type == EPlanetType.Gas)
                {
                    why = "气态巨星没有可采矿脉（只有气态资源），不能重构。";
                    blocked = true;
                }
                else if (!info.FullOnline)
                {
                    why = "时空场需要先点火并进入「稳定运行」，才能抽取与重编矿脉相位。";
                    blocked = true;
                }
                else if (!OnSurface(factory))
                {
                    why = "需要站在本星球地表：新矿脉的模型与碰撞体必须当场重建。";
                    blocked = true;
                }
                else if (!_free && _haveFog < _fogCost)
                {
                    why = "黑雾矩阵不足：抽取需要 " + _fogCost.ToString("N0") + "，本星持有 " + _haveFog.ToString("N0") + "（仓储 / 背包 / 物流塔）。";
                    blocked = true;
                }
                else if (_pending != null && !_applied && !_free && _haveRec < _recCost)
                {
                    why = "物质重组器不足：确认重构需要 " + _recCost.ToString("N0") + "，本星持有 " + _haveRec.ToString("N0") + "（仓储 / 背包 / 物流塔）。";
                    blocked = true;
                }
                else if (nMiner > 0)
                {
                    why = "注意：本星有 " + nMiner + " 台矿机，重构后它们会失去矿脉（需要重新摆放）。";
                }
                else
                {
                    why = "重构会把整颗星的矿脉清空重掷，已采空的矿种也可能被重新抽出来。";
                }
                _warn.text = why;
                _warn.color = blocked ? CoreUI.WarnColor : (nMiner > 0 ? COil : LFaint);
            }

            if (_growBox != null)
            {
                // The growth bar shows only while the planet reports growth; a ratio of 0.374
                // reads 37%.
                bool growing = info.Growing;
                if (_growBox.gameObject.activeSelf != growing)
                {
                    _growBox.gameObject.SetActive(growing);
                }
                if (growing)
                {
                    float ratio = info.GrowRatio;
                    CoreUI.SetBar(_growBar, ratio, LBW);
                    _growText.text = "本星矿脉正在生长 " + Mathf.RoundToInt(ratio * 100f) + "%　·　星球上的石头会一颗颗冒出来（长满后转入再生）";
                    _growText.color = LAcc;
                }
                else
                {
                    _growText.text = "";
                }
            }
        }

        /// <summary>
        /// Rebuilds every text from CoreInfo and the window state. It redraws the capsules at rest
        /// unless a roll is animating, expires the toast, and finally calls RefreshState for costs
        /// and buttons. Most actions end by calling it.
        /// </summary>
        private void Refresh()
        {
            if (_root == null)
            {
                return;
            }
            CoreInfo info = CoreLogic.Ensure(_planetId);
            if (_title != null)
            {
                _title.text = "矿脉重构 · " + _planetName;
            }
            // Tier is clamped to 1..6 before indexing C.TierName, so a tier of 0 shows tier 1's
            // name.
            int tier = Mathf.Clamp(info.Tier, 1, 6);
            string fieldLine = info.FullOnline
                ? "时空场 " + C.TierName[tier] + " 运行中"
                : (info.Ignited
                    ? "时空场 " + CoreLogic.PhaseShort(info) + "（未稳定运行）"
                    : (info.Standby ? "时空场已停机" : "时空场未点火"));
            // The pity count is capped at 10 for display, so a count of 12 reads 10/10.
            _sub.text = fieldLine + (tier > 1 ? "　·　高档位提升稀有矿权重" : "") + "　·　极稀有保底 " + Mathf.Min(info.PityEpic, C.RerollPityEpic) + "/" + C.RerollPityEpic;

            // 摇奖进行中由 TickRoll 负责画胶囊。
            if (_stage != StageRoll)
            {
                ShowPendingBalls();
            }

            // The tip takes the first matching case: rolling, landed, drawn but not landed, a past
            // landing recorded in CoreInfo, or the first-use hint. The landing cost it quotes is
            // this planet's, taken before RefreshState runs below.
            _recCost = CoreLogic.RerollRecombinerCost(info.RerollCount);
            if (_stage == StageRoll)
            {
                _tip.text = "摇奖机转动中 —— 抽签结果已经算好，正在逐颗开出来。";
            }
            else if (_pending != null && _applied)
            {
                _tip.text = "已落地 · 上面就是本星当前的矿种构成；想换一批直接再点「抽取」。";
            }
            else if (_pending != null)
            {
                _tip.text = "已抽到结果（未落地）· 点「确认重构」扣 " + _recCost.ToString("N0") + " 物质重组器才会真正重掷矿脉。";
            }
            else if (!string.IsNullOrEmpty(info.LastRoll))
            {
                // Past-landing stars are clamped to 0..5, and the tier suffix appears only for a
                // positive recorded tier.
                _tip.text =
                    "上次重构（第 " + info.RerollCount + " 次）· "
                    + new string('★', Mathf.Clamp(info.LastRollGrade, 0, 5))
                    + (info.LastRollTier > 0 ? " · " + C.TierName[Mathf.Clamp(info.LastRollTier, 1, 6)] + " 档" : "");
            }
            else
            {
                _tip.text = "点「抽取」扣黑雾矩阵开奖；确认重构另扣 " + _recCost.ToString("N0") + " 物质重组器，落地才会改写本星矿脉。";
            }

            // Quality shows only once the roll has settled. Stars are clamped to 1..5, so 3 gives
            // ★★★☆☆ (3/5), followed by the reserve multiplier to two decimals and the total
            // clusters. The gold color tests the unclamped star value against 4.
            if (_pending != null && _stage == StageDone)
            {
                int st = Mathf.Clamp(_pending.Stars, 1, 5);
                _quality.text = "品质 " + new string('★', st) + new string('☆', 5 - st)
                    + "（" + st + "/5）"
                    + "\u3000储量 ×" + _pending.Quality.ToString("0.00")
                    + "　·　共 " + _pending.TotalClusters + " 簇" + (_pending.Pity ? "\u3000·\u3000保底" : "");
                _quality.color = _pending.Stars >= 4 ? CRare : LTxt;
                _grown.text = _pending.GrownText;
                _grown.color = LDim;
            }
            else if (_stage == StageRoll)
            {
                _quality.text = "";
                _quality.color = LAcc;
                _grown.text = "";
            }
            else
            {
                _quality.text = "还没有开奖";
                _quality.color = LFaint;
                _grown.text = "";
            }

            _rules.text = "· 抽取扣 黑雾矩阵：第 1 次 " + C.RerollFogStep.ToString("N0") + "，每次 +" + C.RerollFogStep.ToString("N0") + "（" + C.RerollFogStep.ToString("N0") + " / " + (C.RerollFogStep * 2).ToString("N0") + " / " + (C.RerollFogStep * 3).ToString("N0") + " …，不封顶）\n"
                + "· 确认重构扣 物质重组器：第 1 次 " + C.RerollRecombinerStep.ToString("N0") + "，每次 +" + C.RerollRecombinerStep.ToString("N0") + "（" + C.RerollRecombinerStep.ToString("N0") + " / " + (C.RerollRecombinerStep * 2).ToString("N0") + " / " + (C.RerollRecombinerStep * 3).ToString("N0") + " …，不封顶）；落地成功才扣，并重掷本星矿脉（抽签不改星球）\n"
                + "· 一次掷 4~6 种矿，前两格保底常见矿 · 档位越高稀有矿权重越高 · 连抽 " + C.RerollPityEpic + " 次必出极稀有";
            _foot.text = "v" + C.Version + "　·　矿脉重构走原版 PlanetAlgorithm.GenerateVeins";
            // Expiry is checked only here, so a toast stays up past 240 frames until something
            // calls Refresh again.
            if (_toast != null && Time.frameCount - _toastFrame > 240)
            {
                _toast = null;
            }
            if (_toast != null)
            {
                _foot.text = _toast;
            }

            // RefreshState runs last so the buttons reflect the _stage and _pending the caller has
            // just set.
            RefreshState();
        }

        /// <summary>
        /// True only when the factory, its planet, the planet's data and physics all exist and
        /// GameMain.gpuiManager's active factory is this one; any exception counts as not on the
        /// surface.
        /// </summary>
        private static bool OnSurface(PlanetFactory factory)
        {
            try
            {
                return factory != null
                    && factory.planet != null
                    && factory.planet.data != null
                    && GameMain.gpuiManager != null
                    && GameMain.gpuiManager.activeFactory == factory
                    && factory.planet.physics != null;
            }
            catch
            {
                return false;
            }
        }

        // ------------------------------------------------------------------ 操作

        private void OnRoll()
        {
            // Ignored while a roll animates, so a click cannot start a second draw mid-animation.
            if (_stage == StageRoll)
            {
                return;
            }

            // 联机客户端：交给房主抽签扣费，本端只等回包。
            if (Mp.IsClient)
            {
                // A client checks only the waiting flag, the feature flag and the field state; the
                // reply arrives in OnMpRollResult.
                if (_mpWaiting)
                {
                    Fail("正在等待房主处理，请稍候…");
                    return;
                }

                var info = CoreLogic.Ensure(_planetId);

                if (CoreLogic.FeatureDisabled) { Fail("本档无限资源，功能已禁用"); return; }
                if (!info.FullOnline) { Fail("时空场未进入稳定运行"); return; }

                // A landed result is cleared before asking for a new draw, so empty capsules show
                // while waiting.
                if (_pending != null && _applied) { _pending = null; _applied = false; _stage = StageIdle; }

                Mp.RequestRoll(_planetId);
                _mpWaiting = true;
                _toast = "已向房主请求抽取，等待扣费开奖…";
                _toastFrame = Time.frameCount;
                Refresh();
                return;
            }

            // 单机 / 房主：本地抽签（房主的结果就是开矿的真相）。
            try
            {
                CoreInfo info = CoreLogic.Ensure(_planetId);
                if (CoreLogic.FeatureDisabled)
                {
                    Fail("本档无限资源，功能已禁用");
                    return;
                }
                if (!info.FullOnline)
                {
                    // 硬闸门：未稳定运行不得进入长耗资源链路。
                    Fail("时空场未进入稳定运行");
                    return;
                }
                PlanetFactory factory = CoreLogic.FactoryOf(_planetId);
                if (factory == null)
                {
                    Fail("行星未加载：请进入本星系");
                    return;
                }
                // Sandbox makes the cost 0, which skips both the holding check and the taking
                // step.
                long fogCost = CoreLogic.SandboxMode ? 0L : CoreLogic.RerollFogCost(info.RerollRollCount);
                if (fogCost > 0L)
                {
                    long have = CoreLogic.RerollItemHave(factory, C.DarkFogMatrixId);
                    if (have < fogCost)
                    {
                        Fail("黑雾矩阵不足：需要 " + CoreLogic.Short(fogCost) + "，本星只有 " + CoreLogic.Short(have));
                        return;
                    }
                }
                // The seed mixes the tick count with the planet id and the draw count; unchecked
                // lets the products wrap instead of throwing.
                int seed = unchecked(Environment.TickCount * 31 + _planetId * 7919 + info.RerollRollCount * 104729);
                // The draw is computed before anything is taken; if taking falls short, the draw
                // is dropped and the counters stay unchanged.
                RollResult result = VeinReroll.Roll(info.Tier, info.PityEpic, seed);
                if (fogCost > 0L)
                {
                    long taken = CoreLogic.TakeRerollItem(factory, C.DarkFogMatrixId, fogCost);
                    if (taken < fogCost)
                    {
                        Fail("黑雾矩阵不足：只扣到 " + CoreLogic.Short(taken) + "/" + CoreLogic.Short(fogCost));
                        return;
                    }
                }
                // A successful draw raises the next draw cost through RerollRollCount. It resets
                // the epic pity counter when the result is flagged Pity, otherwise adds one, so
                // pity advances per draw, not per landing.
                info.RerollRollCount++;
                info.PityEpic = result.Pity ? 0 : info.PityEpic + 1;
                _pending = result;
                _applied = false;
                _stage = StageRoll;
                _animT = 0f;
                // Clearing the reveal flags lets TickRoll reveal every capsule again in this roll.
                for (int i = 0; i < Balls; i++)
                {
                    _locked[i] = false;
                }
                _toast = fogCost > 0L
                    ? "已付 " + CoreLogic.Short(fogCost) + " 黑雾矩阵 · 开奖中…"
                    : "沙盒免料 · 开奖中…";
                _toastFrame = Time.frameCount;
                Mp.HostDirty();
                Refresh();
            }
            catch (Exception e)
            {
                // Any exception returns the window to idle, logs it as an error and shows its
                // message in the footer.
                Plugin.Log.LogError("[重构] 抽签异常: " + e);
                _stage = StageIdle;
                Fail("抽签失败：" + e.Message);
            }
        }

        /// <summary>
        /// Gates run in order: a draw exists, the roll has settled, it is not already landed, the
        /// feature is on and the field runs stably. Only then does a client forward the draw, or
        /// the host check factory, planet data, surface and the second material.
        /// </summary>
        private void OnApply()
        {
            CoreInfo info = CoreLogic.Ensure(_planetId);
            if (_pending == null)
            {
                Fail("先点「抽取」抽一次");
                return;
            }
            if (_stage == StageRoll)
            {
                Fail("还在开奖，稍等一下");
                return;
            }
            if (_applied)
            {
                Fail("这次结果已经落地，想换再点「抽取」");
                return;
            }
            if (CoreLogic.FeatureDisabled)
            {
                Fail("本档无限资源，功能已禁用");
                return;
            }
            if (!info.FullOnline)
            {
                Fail("时空场未进入稳定运行");
                return;
            }

            // 联机客户端：交给房主用同一份抽签扣料落地，本端只等回包。
            if (Mp.IsClient)
            {
                if (_mpWaiting)
                {
                    Fail("正在等待房主处理，请稍候…");
                    return;
                }
                // The pending draw itself travels with the request; the outcome returns through
                // OnMpApplyResult.
                Mp.RequestApply(_planetId, _pending);
                _mpWaiting = true;
                _toast = "已向房主请求确认重构，等待房主扣料落地…";
                _toastFrame = Time.frameCount;
                Refresh();
                return;
            }

            // 单机 / 房主：本地落地。
            PlanetFactory factory = CoreLogic.FactoryOf(_planetId);
            if (factory == null)
            {
                Fail("行星未加载：请进入本星系");
                return;
            }
            // 星球数据未加载时直接拦住，避免空引用。
            if (factory.planet == null || factory.planet.data == null)
            {
                Fail("星球地形未加载：请靠近本星再试");
                return;
            }
            if (!OnSurface(factory))
            {
                Fail("需要站在本星球地表：新矿脉的模型必须当场重建");
                return;
            }
            // The landing cost grows with RerollCount, the landing counter, separate from the draw
            // counter behind the first material.
            long recCost = CoreLogic.SandboxMode ? 0L : CoreLogic.RerollRecombinerCost(info.RerollCount);
            if (recCost > 0L)
            {
                long have = CoreLogic.RerollItemHave(factory, C.RerollRecombinerId);
                if (have < recCost)
                {
                    Fail("物质重组器不足：需要 " + CoreLogic.Short(recCost) + "，本星只有 " + CoreLogic.Short(have));
                    return;
                }
            }
            // Apply's result decides the rest: on false or an exception nothing is taken and the
            // draw stays pending, so the player can try again.
            RollResult result = _pending;
            bool ok;
            string why;
            // 落地异常不得冒泡；失败不扣料。
            try
            {
                ok = VeinReroll.Apply(factory, info, result, out why);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[重构] 落地异常: " + e);
                ok = false;
                why = e.Message;
            }
            if (!ok)
            {
                Fail("重构失败：" + (why ?? "未知原因") + "（未扣料）");
                return;
            }
            // Items are taken only after a successful landing; a short take is logged and the
            // landing stands.
            if (recCost > 0L)
            {
                long taken = CoreLogic.TakeRerollItem(factory, C.RerollRecombinerId, recCost);
                if (taken < recCost)
                {
                    // 落地已成功：扣料差额记一笔，但不回滚矿脉。
                    Plugin.Log.LogWarning("[重构] 物质重组器只扣到 " + taken + "/" + recCost + "（落地已成功，记一笔）");
                }
            }
            // Marking the draw landed disables Apply and turns the Roll label into the offer of
            // another draw.
            _applied = true;
            _stage = StageDone;
            _animT = 0f;
            _toast = "重构完成：" + result.Slots.Count + " 种矿 · 品质 ×" + result.Quality.ToString("0.00") + " · 矿脉开始生长" + (recCost > 0L ? "　-" + CoreLogic.Short(recCost) + " 物质重组器" : "（沙盒免料）");
            _toastFrame = Time.frameCount;
            Mp.HostDirty();
            Refresh();
        }

        // ------- 联机回包 -------
        // ok=false 时 msg 是房主给出的拒绝理由，直接写进提示条。
        public static void OnMpRollResult(int planetId, bool ok, string msg, byte[] data)
        {
            // Replies are dropped when no window exists or it is bound to a different planet.
            if (_inst == null || _inst._planetId != planetId)
            {
                return;
            }
            try
            {
                _inst._mpWaiting = false;
                if (!ok)
                {
                    _inst.Fail(!string.IsNullOrEmpty(msg) ? msg : "房主拒绝了抽取");
                    return;
                }
                // A successful reply decodes the host's draw and starts the same roll animation as
                // a local draw; the host's message, if any, becomes the toast.
                RollResult result = Mp.ReadRoll(data);
                if (result == null)
                {
                    _inst.Fail("房主返回的抽签结果为空");
                    return;
                }
                _inst._pending = result;
                _inst._applied = false;
                _inst._stage = StageRoll;
                _inst._animT = 0f;
                for (int i = 0; i < Balls; i++)
                {
                    _inst._locked[i] = false;
                }
                _inst._toast = string.IsNullOrEmpty(msg) ? "开奖中…" : msg;
                _inst._toastFrame = Time.frameCount;
                _inst.Refresh();
            }
            catch (Exception e)
            {
                // Exceptions are logged as warnings and swallowed; the waiting flag has already
                // been cleared by then.
                Plugin.Log.LogWarning("[联机] 抽签回包异常: " + e.Message);
            }
        }

        /// <summary>
        /// Success marks the draw landed and settled, without animation. A decoded result replaces
        /// the pending draw; without one, the locally pending draw is kept as the landed result.
        /// </summary>
        public static void OnMpApplyResult(int planetId, bool ok, string msg, byte[] data)
        {
            if (_inst == null || _inst._planetId != planetId)
            {
                return;
            }
            try
            {
                _inst._mpWaiting = false;
                if (!ok)
                {
                    _inst.Fail(!string.IsNullOrEmpty(msg) ? msg : "房主拒绝/重构失败");
                    return;
                }
                RollResult result = Mp.ReadRoll(data);
                // A null result leaves _pending as it was, which may also be null, and Refresh
                // then shows empty capsules.
                if (result != null)
                {
                    _inst._pending = result;
                }
                _inst._applied = true;
                _inst._stage = StageDone;
                _inst._animT = 0f;
                _inst._toast = string.IsNullOrEmpty(msg) ? "重构完成" : msg;
                _inst._toastFrame = Time.frameCount;
                _inst.Refresh();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[联机] 落地回包异常: " + e.Message);
            }
        }

        /// <summary>
        /// Shows a message in the footer, logs it at info level and refreshes; it also carries
        /// notices such as the waiting message, not only failures.
        /// </summary>
        private void Fail(string why)
        {
            _toast = why;
            _toastFrame = Time.frameCount;
            Plugin.Log.LogInfo("[UI] " + why);
            Refresh();
        }
    }
}
