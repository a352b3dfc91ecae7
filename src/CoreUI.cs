/*
 * Builds the panel's Unity UI elements from code and restyles them with parts taken from the
 * game's exchangerWindow. LoadSkinOnce walks that window's hierarchy by child name and stores the
 * sprites, font and colours it finds in the static fields. Those fields start with built-in
 * defaults and keep them wherever a part is missing. The factory helpers (Node, Rect, Panel, Card,
 * Label, Btn, Bar) read the shared fields when they run, so only elements created after a
 * successful capture get the captured look. Positions are top-left based with y growing downward,
 * and font sizes go through Size.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ResonanceCore
{
    // 面板视觉层。只换皮，不动原版甲辑窗口；原版的标题 / 按钮底 / 进度条 / 外壳
    // 贴图照抠。固定里不是贴图的部分一律黑白，颜色由代码上色，跟当前外观走。
    internal static class CoreUI
    {
        /// <summary>
        /// Inactive clone of panel-bg made by LoadSkinOnce that survives scene loads. It stays null
        /// when the capture fails, and it is one of the two parts that mark the skin as ready.
        /// </summary>
        public static GameObject ShellTemplate;
        /// <summary>
        /// Sprites filled by LoadSkinOnce. Each stays null when its part isn't found, and the
        /// helpers then fall back to White or skip that overlay.
        /// </summary>
        public static Sprite HexBg, HexBorder, CloseSprite, BarSprite, GlassSprite, BorderSprite;
        /// <summary>
        /// Cached font returned by UIFont. LoadSkinOnce may replace it with the title text's font,
        /// so labels made before and after that call can use different fonts.
        /// </summary>
        public static Font Font;
        // 进度条上色。原版是橙色，代码上这里盖成亮蓝，和真气点连成一个家族。
        public static Color BarTint = new Color(0.42f, 0.80f, 0.98f, 1f);
        // 主题色板，换皮时由代码覆盖。
        // 装饰块色。贴图一拿到就改用原版的颜色。
        public static Color GlassTint = new Color(1f, 1f, 1f, 0.06f);
        /// <summary>
        /// Card uses this only when BorderSprite has slice borders, and it clamps the alpha to
        /// 0.08–0.22 there.
        /// </summary>
        public static Color BorderTint = new Color(0.45f, 0.78f, 0.95f, 0.30f);
        /// <summary>
        /// LoadSkinOnce replaces this only with a dark, mostly opaque panel colour, and forces the
        /// alpha to 0.96.
        /// </summary>
        public static Color BodyColor = new Color(0.035f, 0.055f, 0.075f, 0.95f);
        public static Color LineColor  = new Color(0.62f, 0.80f, 0.92f, 0.13f);
        public static Color HeadColor  = new Color(1.00f, 1.00f, 1.00f, 0.045f);
        // 字号取原版的大致值，原版抠到就覆盖。
        public static int TitleSize = 16;
        // 全体字号的加成量。换任何字体都会偏小，按钮扁、行高紧时几何尺寸不好跟着变，
        // 所以统一在这里把字号抬起来。
        public static int FontBoost = 2;
        // 放大后的字号。所有尺寸一律过这一层，绝不混用。
        public static int Size(int size)
        {
            // When the boost isn't positive, the floor and the cap are skipped as well, so Size(8)
            // stays 8.
            if (FontBoost <= 0) return size;
            // 小字号保底 10，再整体抬。避免被压成不可读。
            int boosted = size + FontBoost;
            // With FontBoost 2: Size(12) gives 14, Size(8) and Size(10) both give 12, and Size(30)
            // gives 32 before the cap cuts it to 26.
            if (size <= 10) boosted = 10 + FontBoost;
            // 上限 26：太大会顶出框外。
            return boosted <= 26 ? boosted : 26;
        }
        /// <summary>
        /// Overwritten by the captured title text colour, alpha included.
        /// </summary>
        public static Color TitleColor = new Color(0.86f, 0.92f, 0.97f);
        /// <summary>
        /// TextColor and DimColor are replaced by the value-1 and label-0 text colours under
        /// power-network-desc. TextColor also colours secondary button labels.
        /// </summary>
        public static Color TextColor  = new Color(0.83f, 0.90f, 0.96f);
        public static Color DimColor   = new Color(0.50f, 0.62f, 0.70f);
        public static Color SectionColor = new Color(0.62f, 0.76f, 0.85f);
        public static Color FaintColor = new Color(0.40f, 0.50f, 0.58f);
        public static Color AccentColor = new Color(0.34f, 0.86f, 1.00f);
        public static Color OkColor    = new Color(0.45f, 0.95f, 0.62f);
        public static Color WarnColor  = new Color(1.00f, 0.67f, 0.30f);
        // 按钮主色。主按钮按原版高亮青蓝抠；次要按钮压暗成灰，跟当前外观走。
        public static Color HexBgTint    = new Color(0.22f, 0.27f, 0.33f, 1f);
        /// <summary>
        /// Captured through PickTint from btn-border. Btn draws it at 0.72 alpha for secondary
        /// buttons and through Boost for primary ones.
        /// </summary>
        public static Color HexBorderTint = new Color(0.58f, 0.76f, 0.88f, 1f);
        /// <summary>
        /// Captured through PickTint from close-wnd-btn, together with CloseSprite.
        /// </summary>
        public static Color CloseTint    = new Color(0.30f, 0.35f, 0.42f, 1f);

        /// <summary>
        /// Resolves the font in this order: the cached field, then the first Text anywhere under
        /// UIRoot.instance (inactive ones included), then a list of system CJK fonts tried in turn,
        /// then the built-in Arial. The first success is stored in Font, which ends the search. If
        /// every step fails, each later access searches again and logs the warning again.
        /// </summary>
        public static Font UIFont
        {
            get
            {
                if (Font != null) return Font;
                // Any exception while reaching the UI root is swallowed so that the fallbacks
                // still run.
                try
                {
                    var ui = UIRoot.instance;
                    if (ui != null)
                    {
                        var t = ui.GetComponentInChildren<Text>(true);
                        if (t != null && t.font != null) Font = t.font;
                    }
                }
                catch { }
                // 游戏里是中文界面，内建 Arial 没有 CJK 字形，中文会显示成方框。
                // 必须先拿带 CJK 的系统字体。
                if (Font == null)
                {
                    string[] cjk = { "Microsoft YaHei", "SimHei", "微软雅黑", "Noto Sans CJK SC" };
                    foreach (var name in cjk)
                    {
                        try
                        {
                            // The first name that yields a font wins. An exception for one name
                            // just moves on to the next.
                            var f = Font.CreateDynamicFontFromOSFont(name, 16);
                            if (f != null) { Font = f; break; }
                        }
                        catch { }
                    }
                }
                if (Font == null) Font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                if (Font == null) ResonanceCore.Plugin.Log.LogWarning("拿不到任何字体，面板文字可能不显示");
                return Font;
            }
        }

        /// <summary>
        /// Set only when LoadSkinOnce captures both ShellTemplate and HexBg. Until then, each call
        /// runs the whole capture again.
        /// </summary>
        static bool _skinReady;
        static Sprite _white;

        /// <summary>
        /// Lazily builds a 4x4 opaque white sprite once and reuses it. Image multiplies sprite
        /// pixels by its color, so every solid fill in this class takes its colour from Image.color
        /// alone.
        /// </summary>
        public static Sprite White
        {
            get
            {
                if (_white != null) return _white;
                var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                var px = new Color32[16];
                for (int i = 0; i < 16; i++) px[i] = new Color32(255, 255, 255, 255);
                tex.SetPixels32(px); tex.Apply();
                tex.wrapMode = TextureWrapMode.Clamp;
                _white = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f);
                return _white;
            }
        }

        // 第一次创建甲辑窗口之后再调：此时原版按钮等部件已经初始化完毕。
        public static void LoadSkinOnce()
        {
            // Each early return below keeps the built-in defaults and leaves _skinReady false, so
            // a later call can retry.
            if (_skinReady) return;
            try
            {
                var ui = UIRoot.instance;
                var ugui = ui != null ? ui.uiGame : null;
                if (ugui == null) { Plugin.Log.LogInfo("[UI] UIGame 未就绪，使用内置配色"); return; }
                var exch = ugui.exchangerWindow;
                if (exch == null) { Plugin.Log.LogInfo("[UI] 原版窗口尚未创建，使用内置配色"); return; }
                var root = exch.transform;
                // Every lookup below matches a child by name, searched depth-first from panel-bg
                // or from the window root, so the capture depends on those names and not on
                // positions.
                var panel = FindDeep(root, "panel-bg");
                if (panel == null) { Plugin.Log.LogInfo("[UI] 找不到 panel-bg，使用内置配色"); return; }

                // 标题文字
                var titleText = FindDeep(panel, "title-text");
                var tt = titleText != null ? titleText.GetComponent<Text>() : null;
                // Uses the window's titleText field when no title-text child carries a Text.
                if (tt == null && exch.titleText != null) tt = exch.titleText;
                // TitleSize only takes a positive size, while the colour is taken as it is.
                if (tt != null) { if (tt.font != null) Font = tt.font; if (tt.fontSize > 0) TitleSize = tt.fontSize; TitleColor = tt.color; }

                // 按钮圆角底（Button1）
                var btnBox = FindDeep(panel, "btn-box");
                if (btnBox != null)
                {
                    var img = btnBox.GetComponent<Image>();
                    // The sprite is kept only when present. The tint goes through PickTint, so a
                    // nearly invisible or very bright colour keeps the default.
                    if (img != null) { if (img.sprite != null) HexBg = img.sprite; HexBgTint = PickTint(img.color, HexBgTint); }
                }
                // 按钮高光边（Button5）
                var btnBorder = FindDeep(panel, "btn-border");
                if (btnBorder != null)
                {
                    var img = btnBorder.GetComponent<Image>();
                    if (img != null) { if (img.sprite != null) HexBorder = img.sprite; HexBorderTint = PickTint(img.color, HexBorderTint); }
                }
                // 关闭按钮底
                var closeBtn = FindDeep(panel, "close-wnd-btn");
                if (closeBtn != null)
                {
                    var img = closeBtn.GetComponent<Image>();
                    if (img != null) { if (img.sprite != null) CloseSprite = img.sprite; CloseTint = PickTint(img.color, CloseTint); }
                }
                // 装饰块：按名取，不绑定坐标
                var glass = PickImage(panel, "glass");
                // Unlike the button parts, glass and border take their colour unfiltered, alpha
                // included. Card clamps that alpha later.
                if (glass != null) { GlassSprite = glass.sprite; GlassTint = glass.color; }
                // PickImage with "border" skips images whose names start with btn, so the button's
                // highlight edge isn't taken as the frame.
                var deco = PickImage(panel, "border");
                if (deco != null) { BorderSprite = deco.sprite; BorderTint = deco.color; }
                // 外壳：只有原版底色够实、偏暗且带贴图时才拿它当体色，
                // 否则会把好好的底色盖成另一个色。
                var pimg = panel.GetComponent<Image>();
                // Example: a panel colour of (0.10, 0.10, 0.12, 0.90) has mean 0.107 and alpha
                // above 0.5, so BodyColor becomes (0.10, 0.10, 0.12, 0.96). A white,
                // half-transparent or sprite-less panel leaves the default.
                if (pimg != null && pimg.sprite != null && pimg.color.a > 0.5f &&
                    (pimg.color.r + pimg.color.g + pimg.color.b) / 3f < 0.55f)
                {
                    BodyColor = new Color(pimg.color.r, pimg.color.g, pimg.color.b, 0.96f);
                }

                // 真气读数这一行是原版"位面远程换电能力已激活"那一条的现成模板，
                // 把它的文字颜色抠出来当本 Mod 的正文色。
                var pw = FindDeep(root, "power-network-desc");
                if (pw != null)
                {
                    // Find only checks direct children, unlike FindDeep.
                    var label = pw.Find("label-0");
                    var value = pw.Find("value-1");
                    if (label != null) { var t = label.GetComponent<Text>(); if (t != null) DimColor = t.color; }
                    if (value != null) { var t = value.GetComponent<Text>(); if (t != null) TextColor = t.color; }
                }

                // 进度条的裁剪条
                if (exch.progressImages != null && exch.progressImages.Length > 0 && exch.progressImages[0] != null
                    && exch.progressImages[0].sprite != null)
                {
                    BarSprite = exch.progressImages[0].sprite;
                    var pc = exch.progressImages[0].color;
                    // The sprite is taken whenever it is present. The tint is taken only if it is
                    // visible and not near black (mean above 0.15); otherwise BarTint keeps its
                    // value.
                    if (pc.a > 0.05f && (pc.r + pc.g + pc.b) / 3f > 0.15f)
                        BarTint = new Color(pc.r, pc.g, pc.b, 1f);
                }

                // If cloning fails, ShellTemplate stays null and the skin stays not ready. A clone
                // left by an earlier, unready capture is destroyed first.
                if (ShellTemplate != null) UnityEngine.Object.Destroy(ShellTemplate);
                ShellTemplate = CloneTemplate(panel.gameObject, "ResonanceShell");
                Plugin.Log.LogInfo(
                    $"[UI] 原版件: 外壳={(ShellTemplate != null ? "有" : "无")} 按钮底={Name(HexBg)} 高光={Name(HexBorder)} " +
                    $"关闭底={Name(CloseSprite)} 玻璃={Name(GlassSprite)} 边框={Name(BorderSprite)} 进度条={Name(BarSprite)} " +
                    $"字体={(Font != null ? Font.name : "无")} 标题字号={TitleSize} " +
                    $"底色={Col(HexBgTint)} 框色={Col(HexBorderTint)} 关色={Col(CloseTint)} 体色={Col(BodyColor)} 条色={Col(BarTint)}");
                // Readiness needs only the shell template and the button base. Other parts may
                // still be missing and use their fallbacks.
                _skinReady = ShellTemplate != null && HexBg != null;
            }
            catch (Exception e)
            {
                // An exception stops the rest of the capture, but fields assigned before it keep
                // their captured values.
                Plugin.Log.LogWarning("[UI] 抓取原版样式失败，使用内置配色: " + e);
            }
        }

        // 复制原版窗口留作模板：禁用后常驻，不随场景销毁。
        static GameObject CloneTemplate(GameObject src, string name)
        {
            if (src == null) return null;
            try
            {
                // Instantiate without a parent places the copy at scene root, which
                // DontDestroyOnLoad requires.
                var go = UnityEngine.Object.Instantiate(src);
                go.name = name;
                go.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(go);
                return go;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[UI] 克隆模板失败（{src.name}）: {e.Message}");
                return null;
            }
        }

        static string Name(Sprite s) { return s != null ? s.name : "无"; }
        /// <summary>
        /// Writes each channel with two decimals for the capture log, e.g. (0.22,0.27,0.33,1.00).
        /// </summary>
        static string Col(Color c) { return "(" + c.r.ToString("0.00") + "," + c.g.ToString("0.00") + "," + c.b.ToString("0.00") + "," + c.a.ToString("0.00") + ")"; }

        // 原版件的底色取过来；几乎全透明或偏亮（均值超过 0.75）就用内置值兜底。
        static Color PickTint(Color src, Color fallback)
        {
            // Example: (0.20, 0.30, 0.40, 0.50) passes both checks with mean 0.30 and comes back
            // with alpha raised to 0.85. Pure white has mean 1 and returns the fallback. An alpha
            // of 0.01 returns the fallback whatever the colour.
            if (src.a <= 0.02f) return fallback;
            float mean = (src.r + src.g + src.b) / 3f;
            if (mean > 0.75f) return fallback;
            return new Color(src.r, src.g, src.b, Mathf.Max(0.85f, src.a));
        }

        // 单色提亮：主按钮只加亮度、不改色相，不顶靛紫。
        static Color Boost(Color c, float k, float addG, float addB)
        {
            // Scales each channel by k, then adds extra green and blue, clamping each to 0–1 and
            // keeping alpha. The default HexBgTint (0.22, 0.27, 0.33) with k 1.25 and adds
            // 0.05/0.11 becomes about (0.275, 0.388, 0.523).
            return new Color(Mathf.Clamp01(c.r * k), Mathf.Clamp01(c.g * k + addG), Mathf.Clamp01(c.b * k + addB), c.a);
        }

        // ---------- 抓原版件 ----------
        public static Transform FindDeep(Transform t, string name)
        {
            // Case-insensitive, pre-order depth-first search. The first match in that order wins,
            // even when a shallower node in a later branch also matches.
            if (t == null) return null;
            if (string.Equals(t.name, name, StringComparison.OrdinalIgnoreCase)) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var f = FindDeep(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        // 在 root 子树里按名字找 Image。keys 按优先级给：先全等匹配（忽略大小写），
        // 再允许"名字以 key 开头"，最后再降到包含匹配。原版的装饰块会带序号后缀，
        // 全等能直接命中它；真正没有时由调用方留着内置硬画的兜底。
        public static Image PickImage(Transform root, params string[] keys)
        {
            if (root == null) return null;
            // Passing true includes inactive objects and also any Image on root itself.
            var imgs = root.GetComponentsInChildren<Image>(true);
            // Each round checks all keys before loosening the match, so an exact hit for a later
            // key beats a prefix hit for the first key.
            for (int round = 0; round < 3; round++)
            {
                for (int k = 0; k < keys.Length; k++)
                {
                    for (int i = 0; i < imgs.Length; i++)
                    {
                        var im = imgs[i];
                        if (im == null) continue;
                        string n = im.name;
                        bool hit = round == 0 ? string.Equals(n, keys[k], StringComparison.OrdinalIgnoreCase)
                                 : round == 1 ? n.StartsWith(keys[k], StringComparison.OrdinalIgnoreCase)
                                 : n.IndexOf(keys[k], StringComparison.OrdinalIgnoreCase) >= 0;
                        // 名字以 btn 开头的是按钮自己，不是全局边框
                        if (hit && keys[k].Equals("border", StringComparison.OrdinalIgnoreCase) &&
                            n.IndexOf("btn", StringComparison.OrdinalIgnoreCase) == 0) hit = false;
                        if (hit) return im;
                    }
                }
            }
            return null;
        }

        // 边框图在原版里是 Simple，那是满幅紫光遮罩，原样铺上去会把底一起蒙成
        // 另一个色，浅灰也一样。带 border 元数据的才按 9-slice 铺，其余不画。
        public static bool HasBorder(Sprite s)
        {
            // Sprite.border holds the left, bottom, right and top slice sizes. A total above 0.5
            // counts as sliceable, so (8,8,8,8) passes and all zeros doesn't.
            if (s == null) return false;
            var b = s.border;
            return (b.x + b.y + b.z + b.w) > 0.5f;
        }

        // ---------- 通用 ----------
        static void Stretch(RectTransform rt)
        {
            // Anchors to the parent's full rect with zero offsets, so the child follows the
            // parent's size.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        }

        public static RectTransform Node(Transform parent, string name)
        {
            // The node is anchored and pivoted at the parent's top-left. SetParent with false
            // keeps local values, so the node starts exactly at that corner.
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0, 1); rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = Vector2.zero;
            return rt;
        }

        public static void Rect(RectTransform rt, float x, float y, float w, float h)
        {
            // y is negated so callers give downward distances. Rect(rt, 10, 20, 100, 30) puts a
            // Node-made element 10 right and 20 down from the parent's top-left, at 100 by 30.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        public static Image Panel(Transform parent, string name, float x, float y, float w, float h, Color color)
        {
            var rt = Node(parent, name);
            Rect(rt, x, y, w, h);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = White; img.color = color; img.type = Image.Type.Simple;
            // Decoration doesn't take raycasts, so clicks pass through to the controls.
            img.raycastTarget = false;
            return img;
        }

        // 卡片：先铺一层暗底，再叠原版的玻璃和描边。
        public static Image Card(Transform parent, string name, float x, float y, float w, float h)
        {
            var rt = Node(parent, name);
            Rect(rt, x, y, w, h);
            var img = rt.gameObject.AddComponent<Image>();
            img.raycastTarget = false;
            img.sprite = White; img.type = Image.Type.Simple;
            // This dark base is drawn even when no glass or border was captured, so a card still
            // shows.
            img.color = new Color(0f, 0f, 0f, 0.20f);

            // 玻璃带 border 元数据时按 9-slice 铺，否则原样铺；透明度压在一个小范围里。
            if (GlassSprite != null)
            {
                var gl = Node(rt, "glass");
                Stretch(gl);
                var g = gl.gameObject.AddComponent<Image>();
                g.sprite = GlassSprite;
                g.type = HasBorder(GlassSprite) ? Image.Type.Sliced : Image.Type.Simple;
                // Example: a captured glass alpha of 0.5 is cut to 0.18, while the default 0.06
                // stays 0.06.
                float a = Mathf.Clamp(GlassTint.a, 0.04f, 0.18f);
                g.color = new Color(GlassTint.r, GlassTint.g, GlassTint.b, a);
                g.raycastTarget = false;
            }
            // A border sprite without slice data isn't drawn at all, unlike glass, which falls
            // back to Simple.
            if (BorderSprite != null && HasBorder(BorderSprite))
            {
                var bd = Node(rt, "border");
                Stretch(bd);
                var b = bd.gameObject.AddComponent<Image>();
                b.sprite = BorderSprite; b.type = Image.Type.Sliced;
                b.color = new Color(BorderTint.r, BorderTint.g, BorderTint.b,
                                    Mathf.Clamp(BorderTint.a, 0.08f, 0.22f));
                b.raycastTarget = false;
            }
            return img;
        }

        public static Text Label(Transform parent, string name, string text, float x, float y,
                                 float w, float h, int size, Color color, TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            var rt = Node(parent, name);
            Rect(rt, x, y, w, h);
            var t = rt.gameObject.AddComponent<Text>();
            // The size goes through Size, so a requested 12 renders at 14 with the default boost.
            t.font = UIFont; t.text = text; t.fontSize = Size(size); t.color = color;
            t.alignment = anchor; t.raycastTarget = false;
            // Both overflow modes let text run past the rect instead of wrapping or clipping, so w
            // and h mainly set the alignment box.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        public static void Divider(Transform parent, string name, float x, float y, float w)
        {
            // A strip one unit tall of faint white, built through Panel.
            Panel(parent, name, x, y, w, 1f, new Color(1f, 1f, 1f, 0.08f));
        }

        // 按钮：靠盖一块底（主按钮加点青蓝），原版高光边叠在上面。
        // size 为原始字号，由 Size 放大。
        public static GameObject Btn(Transform parent, string name, string text,
                                     float x, float y, float w, float h, bool primary, Action onClick, int size = 13)
        {
            var rt = Node(parent, name);
            Rect(rt, x, y, w, h);
            var img = rt.gameObject.AddComponent<Image>();
            // Without HexBg, the fallback uses White with fixed colours and ignores HexBgTint.
            if (HexBg != null)
            {
                img.sprite = HexBg;
                // 原版底座带软圆角，9-slice 铺出来是四邻平直的方圆角
                img.type = Image.Type.Sliced;
                // 主按钮加点青蓝、次要不动；黑白调性下压暗会统一发黑挤成一坨，所以不压暗。
                img.color = primary ? Boost(HexBgTint, 1.25f, 0.05f, 0.11f) : HexBgTint;
            }
            else
            {
                img.sprite = White; img.type = Image.Type.Simple;
                img.color = primary ? new Color(0.16f, 0.44f, 0.58f, 1f) : new Color(0.27f, 0.29f, 0.32f, 1f);
            }
            // Only the base image takes raycasts; the border overlay and the label don't.
            img.raycastTarget = true;
            // 光污染装饰叠在上面，让按钮本身亮起来
            if (HexBorder != null)
            {
                var fxrt = Node(rt, "border");
                // Same full stretch as Stretch, so the highlight edge follows the button's size.
                fxrt.anchorMin = Vector2.zero; fxrt.anchorMax = Vector2.one;
                fxrt.offsetMin = Vector2.zero; fxrt.offsetMax = Vector2.zero;
                var fx = fxrt.gameObject.AddComponent<Image>();
                fx.sprite = HexBorder; fx.type = Image.Type.Sliced;
                fx.color = primary ? Boost(HexBorderTint, 1.15f, 0.1f, 0.1f)
                                   : new Color(HexBorderTint.r, HexBorderTint.g, HexBorderTint.b, 0.72f);
                fx.raycastTarget = false;
            }
            var btn = rt.gameObject.AddComponent<Button>();
            // Colour transitions act only on the base image, multiplying its tint by 1.18 on hover
            // and 0.82 on press. The edge and label keep their colours.
            btn.targetGraphic = img;
            var cb = btn.colors;
            cb.normalColor = Color.white;
            cb.highlightedColor = new Color(1.18f, 1.18f, 1.18f, 1f);
            cb.pressedColor = new Color(0.82f, 0.82f, 0.82f, 1f);
            cb.disabledColor = new Color(0.55f, 0.55f, 0.55f, 0.5f);
            cb.fadeDuration = 0.06f;
            btn.colors = cb;
            // With a null onClick the button still clicks, but it runs no listener.
            if (onClick != null)
                btn.onClick.AddListener(() => onClick());
            // 主按钮亮青白字，次要按钮用正文色
            float sp = Mathf.Min(16f, w * 0.12f);
            // Side padding is 12% of the width, capped at 16. A 100-wide button gets 12 per side
            // and a 76-wide label; a 200-wide one gets 16 and 168.
            var t = Label(rt, "label", text, sp, 0, w - sp * 2f, h, size,
                          primary ? new Color(0.92f, 0.99f, 1f) : TextColor, TextAnchor.MiddleCenter);
            // 字号放大后文字可能顶出按钮。
            // 给标签开缩放、锁上限=放大后的字号，文字过长时自行收一点。
            t.resizeTextForBestFit = true;
            // The floor of 9 doesn't pass through Size, so fitted text can drop to 9 while the
            // normal size is boosted, e.g. 15 for the default 13.
            t.resizeTextMinSize = 9;
            t.resizeTextMaxSize = Size(size);
            return rt.gameObject;
        }

        // 按钮内文字标签。按钮是"底 Image + 子 Text"两层，文字在子物体上。
        public static Text ButtonText(GameObject btn)
        {
            if (btn == null) return null;
            // Returns the first Text under the button, inactive ones included. For buttons made by
            // Btn that is its label.
            return btn.GetComponentInChildren<Text>(true);
        }

        public static void SetBtnEnabled(GameObject btn, bool on)
        {
            if (btn == null) return;
            // interactable drives the Button's disabled tint. The CanvasGroup is added on first
            // use and reused afterwards, and it fades the whole button, border and label included,
            // to 0.4.
            var b = btn.GetComponent<Button>();
            if (b != null) b.interactable = on;
            var cg = btn.GetComponent<CanvasGroup>();
            if (cg == null) cg = btn.AddComponent<CanvasGroup>();
            cg.alpha = on ? 1f : 0.4f;
        }

        // 进度条。底下铺一块半透明黑底，
        // 真气部分用原版的裁剪条，没有裁剪条时退回纯色矩形。
        public static Image Bar(Transform parent, string name, float x, float y,
                                float w, float h, Color fill)
        {
            // The background is a separate sibling named name + "-bg" with the same rect. It is
            // created first, so the fill draws over it.
            Panel(parent, name + "-bg", x, y, w, h, new Color(0f, 0f, 0f, 0.55f));
            var rt = Node(parent, name);
            Rect(rt, x, y, w, h);
            var img = rt.gameObject.AddComponent<Image>();
            img.raycastTarget = false;
            if (BarSprite != null)
            {
                img.sprite = BarSprite; img.type = Image.Type.Filled;
                img.fillMethod = Image.FillMethod.Horizontal; img.fillOrigin = 0;
                // A filled bar starts empty and only grows through SetBar. Its colour takes fill's
                // RGB with alpha forced to 1.
                img.fillAmount = 0f;
                img.color = new Color(fill.r, fill.g, fill.b, 1f);
            }
            else
            {
                img.sprite = White; img.type = Image.Type.Simple;
                // Without BarSprite the fill is a plain rect at full width until SetBar narrows
                // it, and it keeps fill's own alpha.
                img.color = fill;
            }
            return img;
        }

        public static void SetBar(Image bar, float ratio, float fullWidth)
        {
            if (bar == null) return;
            // Ratios outside 0–1 are clamped, so 1.4 fills the bar and a negative value empties
            // it.
            float r = Mathf.Clamp01(ratio);
            if (bar.type == Image.Type.Filled) { bar.fillAmount = r; return; }
            // Plain bars change width instead: ratio 0.5 with fullWidth 200 gives 100, and the
            // top-left pivot keeps the left edge fixed. fullWidth should match the w given to Bar,
            // since the width isn't stored.
            bar.rectTransform.sizeDelta = new Vector2(r * fullWidth, bar.rectTransform.sizeDelta.y);
        }
    }
}
