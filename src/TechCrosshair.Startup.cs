/*
 * Draws the coin-timing bars under the crosshair and sets up the plugin at startup.
 * UpdateCoinBarClassic lays out up to three bar rows, one per coin track. Each row's size and
 * position come from the crosshair base size and the factor k, and its brightness comes from the
 * shared alpha passed in. Awake binds every config entry in the order the panel lists them, copies
 * the start-up values into runtime flags, then resolves game types, installs hooks, moves the
 * image folder, starts texture warmup and builds the panel. WarmupOne builds one effect texture
 * per index, so one failure only skips that texture.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RendaVia
{
    /// <summary>
    /// ULTRAKILL 科技风武器准心 Mod。
    /// 游戏内 F7 切换开关。
    /// </summary>
    public partial class TechCrosshair : BaseUnityPlugin
    {
        /// <summary>
        /// Lays out every row's pieces once per call. rows only sets the container height, while
        /// the loop always walks three tracks. Example with baseSize 200 and k 1: len = clamp(100,
        /// 74, 158) = 100, barH = 5.6, capW = 2.4, rowH = clamp(10.5, 11, 19) = 11, rowGap = 20.35,
        /// and firstCenterY = -(17 + 5 + 6.05) = -28.05.
        /// </summary>
        private void UpdateCoinBarClassic(float baseSize, float k, float alpha, int rows, bool dbg)
        {
            // 准心下方一条"硬币时间轴"，每枚硬币占一行，进度按 1.4 秒走满
            float len = Mathf.Clamp(baseSize * 0.5f, 74f, 158f);        // 条长
            // The clamps keep the bar readable at extreme k. For example, k 2 gives 11.2, which is
            // capped to 8.8.
            float barH = Mathf.Clamp(5.6f * k, 4.4f, 8.8f);             // 条高（缩一点）
            float capW = Mathf.Clamp(2.4f * k, 2.2f, 3.9f);
            // The lower bound 11 is above 10.5·k at k 1, so rowH only starts to grow once k is
            // about 1.05 or more.
            float rowH = Mathf.Clamp(10.5f * k, 11f, 19f);              // 硬币多时每枚再占一行
            // Rows are spaced 1.85 row heights apart, so stacked rows never touch, even with the
            // caps at full rowH height.
            float rowGap = rowH * 1.85f;
            // 第一行的中线相对准心中心的高度，所有几何量都以它为起点
            float firstCenterY = -(baseSize * 0.085f + 5f * k + rowH * 0.55f);

            // Moves the whole container below the crosshair. Each row is then offset downward
            // inside it by -r·rowGap.
            coinRt.anchoredPosition = new Vector2(0f, firstCenterY);
            // The extra 16 units of width leave room for the caps. The height holds every row:
            // rows 3 with rowH 11 gives 22 + 2·20.35 = 62.7. rows 0 is treated as 1.
            coinRt.sizeDelta = new Vector2(len + 12f + 4f, rowH * 2f + rowGap * (Mathf.Max(rows, 1) - 1));

            // 两个端点刻度在条上的位置：左端 25%，右端在 1.0 秒处（1/1.4）
            float pNear = COIN_FLASH1 / 1.4f;
            // With len 100: zLeft = -50 + 25 = -25 and zRight = -50 + 71.43 ≈ 21.43. Both
            // positions are measured from the bar centre.
            float pFar = COIN_FLASH2 / 1.4f;

            // The flag is set before logging, so the geometry line is written at most once while
            // geoLogged stays true.
            if (!geoLogged)
            {
                geoLogged = true;
                // If hudGo is missing, the log prints "null" for the canvas instead of failing.
                RectTransform c = hudGo != null ? hudGo.GetComponent<RectTransform>() : null;
                Logger.LogInfo("[Geo] screen=" + Screen.width + "x" + Screen.height
                    + " canvas=" + (c != null ? c.rect.size.ToString() : "null")
                    + " coinWorld=" + coinRt.position + " bw=" + len + " bh=" + barH);
            }
            Color cBlue = new Color(0.16f, 0.42f, 0.92f);
            Color cCyan = new Color(0.58f, 0.90f, 1f);
            Color cGold = new Color(1f, 0.82f, 0.30f);
            // zLeft and zRight are measured from the bar centre, the same origin as every
            // anchoredPosition below.
            float zLeft = -len * 0.5f + len * pNear;
            float zRight = -len * 0.5f + len * pFar;

            // Always every row, one per coin track.
            for (int r = 0; r < COIN_ROWS; r++)
            {
                // 该行对应的硬币还在就显示；调试模式下始终显示
                bool on = dbg || (CfgCoin.Value && coinTracks[r].Alive);
                // CoinElem gets indices 0–10 with the row's flag before the skip. That way, an
                // inactive row still has the call made for it before its layout is skipped.
                for (int i = 0; i < 11; i++) CoinElem(r, i, on);
                if (!on) continue;
                // In debug mode with no live coin, life loops from 0 to 1.4 on unscaled time, so
                // the sweep keeps moving during pause or slow motion.
                float life = dbg && !coinTracks[r].Alive ? Time.unscaledTime % 1.4f : coinTracks[r].Life;

                // 进度 = life/1.4
                float x = Mathf.Clamp01(life / 1.4f);
                // Example with len 100 and x 0.5: bx = 0, the bar centre.
                float bx = -len * 0.5f + len * x;                            // 进度所在的横坐标
                // 两个闪光点附近的亮度：COIN_FLASH1 处与 1.0 秒处
                float st = Mathf.Exp(-Mathf.Abs(life - COIN_FLASH1) * 18f);
                float peak = Mathf.Exp(-Mathf.Abs(life - COIN_FLASH2) * 14f);
                float y = -r * rowGap;
                float zoneW = Mathf.Max(1f, zRight - zLeft);                 // 命中窗宽度
                // Once past 1.05 s, the fill drops to 0.62 of alpha and the playhead to 0.05, so a
                // stale coin reads dimmer.
                bool over = life > 1.05f;

                // 不用的元素关掉
                coinCells[r].enabled = false;
                coinPip[r].enabled = false;
                coinTip[r].enabled = false;

                // 底
                Color bgc = cBlue;
                // The glow's alpha is 0.09·alpha, so the check on the next line hides it whenever
                // alpha is about 0.22 or less.
                bgc.a = Mathf.Clamp01(alpha * 0.09f);
                coinGlow[r].enabled = bgc.a > 0.02f;
                coinGlow[r].color = bgc;
                // The glow grows with progress. Its centre sits at -len/2 + len·x/2, which keeps
                // its left edge pinned to the bar start.
                coinGlowRt[r].sizeDelta = new Vector2(len * x, barH * 1.55f);
                coinGlowRt[r].anchoredPosition = new Vector2(-len * 0.5f + len * x * 0.5f, y);

                // The background always spans the full length. Only its alpha follows the shared
                // alpha.
                coinBg[r].color = new Color(0.07f, 0.12f, 0.22f, Mathf.Clamp01(alpha * 0.90f));
                coinBgRt[r].sizeDelta = new Vector2(len, barH * 1.55f);
                coinBgRt[r].anchoredPosition = new Vector2(0f, y);

                // 填充
                Color fc = cBlue;
                fc.a = Mathf.Clamp01(alpha * (over ? 0.62f : 0.96f));
                coinFill[r].enabled = true;
                coinFill[r].color = fc;
                // Progress is drawn through fillAmount on a full-length rect, not by resizing it.
                coinFill[r].fillAmount = x;
                coinFillRt[r].sizeDelta = new Vector2(len, barH * 1.25f);
                coinFillRt[r].anchoredPosition = new Vector2(0f, y);

                // 播放头：一条细白线，标出当前进度
                float headX = len * x;
                Color headc = Color.white;
                headc.a = Mathf.Clamp01(alpha * (over ? 0.05f : 0.13f));
                // The playhead stays hidden while headX ≤ 2. With len 100, that is the first 0.028
                // s. It also needs alpha above about 0.154 before 0.13·alpha clears 0.02.
                coinHead[r].enabled = headX > 2f && headc.a > 0.02f;
                coinHead[r].color = headc;
                coinHeadRt[r].sizeDelta = new Vector2(headX, Mathf.Max(1f, barH * 0.13f));
                // The thin line is centred on its own width from the bar start and raised 0.4 bar
                // heights above the row centre.
                coinHeadRt[r].anchoredPosition = new Vector2(-len * 0.5f + headX * 0.5f, y + barH * 0.4f);

                // 命中窗：两个端点刻度之间，当前透明度为 0 不显示
                Color zc = cCyan;
                zc.a = Mathf.Clamp01(alpha * 0f);
                coinZone[r].enabled = zc.a > 0.02f;
                coinZone[r].color = zc;
                // The window spans exactly from zLeft to zRight. With len 100, it is about 46.43
                // wide, centred at about -1.79.
                coinZoneRt[r].sizeDelta = new Vector2(zoneW, barH * 1.25f);
                coinZoneRt[r].anchoredPosition = new Vector2((zLeft + zRight) * 0.5f, y);

                // 落点光：跟在进度后面的一小段，当前不显示
                float shw = zoneW * 0.3f;
                // The shine segment is the last 30% of the window width behind bx, clipped to the
                // window. Example with len 100 and bx 10: shw ≈ 13.93, shx ≈ -3.93, shr = 10, shs
                // ≈ 13.93.
                float shx = Mathf.Max(zLeft, bx - shw);
                float shr = Mathf.Min(zRight, bx);
                float shs = Mathf.Max(0f, shr - shx);
                // Outside the window, the width is forced to 0. The size line then falls back to
                // its minimum of 1.
                if (bx <= zLeft || bx > zRight) shs = 0f;
                // The colour moves from gold toward white by at most 0.6, when st and peak are
                // both 1.
                Color sc = Color.Lerp(cGold, Color.white, Mathf.Clamp01(st * 0.5f + peak * 0.4f) * 0.6f);
                sc.a = Mathf.Clamp01(alpha * 0.97f);
                coinShine[r].enabled = false;
                coinShine[r].color = sc;
                coinShineRt[r].sizeDelta = new Vector2(Mathf.Max(1f, shs), barH * 1.25f);
                coinShineRt[r].anchoredPosition = new Vector2(shx + shs * 0.5f, y);

                // 两个端点刻度：金色，靠近各自的闪光点时转白变亮
                float cw = Mathf.Max(capW * 1.5f, barH * 0.92f);
                Color cLw = new Color(1f, 0.80f, 0.24f);
                // The left cap follows st (the COIN_FLASH1 mark) and the right cap follows peak
                // (the 1.0 s mark). Each one whitens and gains up to 0.22·alpha extra opacity near
                // its own mark.
                Color cL = Color.Lerp(cLw, Color.white, Mathf.Clamp01(st * 0.9f));
                // Example with alpha 0.9 and st 1: 0.828 + 0.198 = 1.026, which is clamped to 1.
                cL.a = Mathf.Clamp01(alpha * 0.92f + alpha * 0.22f * st);
                coinCapL[r].enabled = true; coinCapL[r].color = cL;
                coinCapLRt[r].sizeDelta = new Vector2(cw, rowH);
                coinCapLRt[r].anchoredPosition = new Vector2(zLeft, y);

                Color cRw = new Color(1f, 0.80f, 0.24f);
                Color cR = Color.Lerp(cRw, Color.white, Mathf.Clamp01(peak * 0.9f));
                cR.a = Mathf.Clamp01(alpha * 0.92f + alpha * 0.22f * peak);
                coinCapR[r].enabled = true; coinCapR[r].color = cR;
                coinCapRRt[r].sizeDelta = new Vector2(cw, rowH);
                coinCapRRt[r].anchoredPosition = new Vector2(zRight, y);
            }

            // 调试日志：每 2 秒一行，带层级状态与本帧传入的共享 alpha
            if (dbg && Time.unscaledTime > dbgLogAt)
            {
                dbgLogAt = Time.unscaledTime + 2f;
                Logger.LogInfo("[Bar] go=" + coinGo.activeSelf + "/" + coinGo.activeInHierarchy
                    + " canvas=" + hudCanvas.enabled + " alpha=" + alpha
                    + " capL=" + coinCapL[0].enabled + " col=" + coinCapL[0].color
                    + " capPos=" + coinCapLRt[0].position + " capSize=" + coinCapLRt[0].sizeDelta
                    + " goLocal=" + coinRt.anchoredPosition + " goRect=" + coinRt.rect.size);
            }
        }
        /// <summary>
        /// Binds all settings first, then does the runtime setup. Log is assigned before anything
        /// else, so the later steps and WarmupOne can log through it.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            // 顺序即面板显示顺序，跟使用方向一致：开枪必备 → 怎么用 → 外观细节 → 快捷键 → 调试
            CfgEnabled = Config.Bind("开关", "启用准心", true, "关掉后使用游戏原版准心（热键 F7 也能切） / Uses the vanilla crosshair when off (F7 toggles too)");
            CfgUniform = Config.Bind("外观", "统一颜色", false, "开：全部用同一青色；关：每种武器一套配色 / On: one cyan for all. Off: per-weapon palette");
            CfgCustom = Config.Bind("外观", "自定义颜色", false, "开：所有准心统一用下面三个 RGB 值组成的颜色，优先级高于“统一颜色”和每武器配色 / On: every crosshair uses the RGB color below, overriding uniform and per-weapon colors");
            CfgColorR = Config.Bind("外观", "颜色 R", 79, new ConfigDescription("自定义颜色的红色分量 0~255 / Red component of the custom color, 0-255", new AcceptableValueRange<int>(0, 255)));
            CfgColorG = Config.Bind("外观", "颜色 G", 216, new ConfigDescription("自定义颜色的绿色分量 0~255 / Green component of the custom color, 0-255", new AcceptableValueRange<int>(0, 255)));
            CfgColorB = Config.Bind("外观", "颜色 B", 255, new ConfigDescription("自定义颜色的蓝色分量 0~255 / Blue component of the custom color, 0-255", new AcceptableValueRange<int>(0, 255)));
            CfgRainbow = Config.Bind("外观", "彩虹色", false, "开：准心颜色沿色相环不断流动，优先级最高，会盖掉自定义颜色和每武器配色 / On: the crosshair cycles through the hue wheel. Highest priority");
            CfgRainbowSpeed = Config.Bind("外观", "彩虹速度", 100, new ConfigDescription("变色快慢，100 为默认（约 6 秒走完一整圈），调大更快，10 为极慢 / Hue cycle speed. 100 = about 6 s per cycle, higher is faster", new AcceptableValueRange<int>(10, 500)));
            CfgDot = Config.Bind("外观", "中心瞄准点", true, "准心正中间加一个高亮点，方便压枪和点射 / Adds a bright dot in the center for tracking and tapping");
            CfgScale = Config.Bind("外观", "缩放百分比", 100, new ConfigDescription("准心大小，80~140 比较合适 / Crosshair size, 80-140 works best", new AcceptableValueRange<int>(60, 200)));
            CfgThickness = Config.Bind("外观", "准心粗细", 100, new ConfigDescription("线条粗细百分比，只影响准心的线条与圆环，中心点和四角小点不变；100 为原样，调大更粗更醒目，调小更纤细 / Stroke thickness in percent. Affects lines and rings only, not the center dot. 100 = original", new AcceptableValueRange<int>(40, 300)));
            // The lower bound is 30, so opacity cannot be set below that value.
            CfgOpacity = Config.Bind("外观", "不透明度", 92, new ConfigDescription("0~100，怕挡视线就调低 / 0-100, lower it if it blocks your view", new AcceptableValueRange<int>(30, 100)));
            CfgOutline = Config.Bind("外观", "准心描边", true, "给准心线条外侧压一圈深色轮廓，1-4 白墙、7-1 雪地这类浅色场景里也能看清（颜色由准心本体决定，描边始终是深色）/ Dark keyline around the strokes so the crosshair stays readable on bright scenes");
            CfgOutlineW = Config.Bind("外观", "描边宽度", 2, new ConfigDescription("描边粗细，1~4（按 256 画布计）。只需描最外侧一圈，圆环内孔不会被染色。1080p 约 1.6 倍于此值，4K 约 3.3 倍 / Outline width 1-4 (canvas units). Only the outer silhouette is outlined", new AcceptableValueRange<int>(1, 4)));
            CfgKey = Config.Bind("热键", "开关准心", new KeyboardShortcut(KeyCode.F7), "游戏内按一下开/关自定义准心 / Press in game to toggle the custom crosshair");
            // 预览面板只作调试用（测试形状/缩放用）
            CfgPreview = Config.Bind("调试", "预览面板", false, "打开后屏幕左侧出现一个 3×3 的准心小窗，点格子切换预览的武器，主准心即时跟着变；鼠标会被临时解锁（平时关掉） / Opens a 3×3 crosshair panel on the left; click a cell to switch the previewed weapon (keep off normally)");
            CfgPvX = Config.Bind("调试", "面板水平位置", 96, new ConfigDescription("预览面板的水平位置，按屏幕宽度的百分比；96 贴右边，4 贴左边，50 在中间。会自动夹在屏幕内 / Horizontal position of the preview panel as a percentage of the screen width", new AcceptableValueRange<int>(0, 100)));
            CfgPvY = Config.Bind("调试", "面板垂直位置", 50, new ConfigDescription("预览面板的垂直位置，按屏幕高度的百分比；50 在正中间，100 贴顶，0 贴底。会自动夹在屏幕内 / Vertical position of the preview panel as a percentage of the screen height", new AcceptableValueRange<int>(0, 100)));
            CfgFx = Config.Bind("外观", "开火动效", true, "开火时准心外扩、轻微抖动并闪出一圈冲击环 / Crosshair expands, shakes and pops an impact ring on fire");
            CfgFxPow = Config.Bind("外观", "动效强度", 150, new ConfigDescription("开火外扩/抖动/冲击环的幅度百分比，100 为原版，嫌小可以调到 200 / Kick strength in percent. 100 = baseline, try 200", new AcceptableValueRange<int>(50, 300)));
            CfgCoin = Config.Bind("外观", "硬币判定条", true, "抛硬币后在准心下方显示硬币时间轴：0.35 秒第一下闪光（CoinFlash）、1.0 秒第二下光环，走到刻度处会亮金色，那一下就是可打的时机；一次抛多枚会并排显示多行 / One row per coin when you toss several");
            CfgCoinDebug = Config.Bind("调试", "测试硬币判定条", false, "不用抛硬币，判定条自动来回扫描，用来确认位置和配色（平时关掉） / Sweeps the coin bar automatically for testing (keep off normally)");
            CfgCoinBarScale = Config.Bind("硬币", "判定条缩放", 100, new ConfigDescription("只影响准心下方那条硬币时间轴的大小与位置，不动准心本体；100 为默认，想更细更靠上就调小 / Scales the coin timeline only, not the crosshair", new AcceptableValueRange<int>(40, 300)));
            CfgCoinLand = Config.Bind("硬币", "落地即收起", true, "硬币砸到地面（或卡住不动）的那一帧就把它的判定条收掉，不用再干等硬币 5 秒后自动销毁；关掉则只有被打中才收 / Hides the bar as soon as the coin lands or stalls");
            // Stored in hundredths of a second: 250 means 2.5 s, and the range 60–500 means 0.6–5
            // s.
            CfgCoinHold = Config.Bind("硬币", "兜底保留", 250, new ConfigDescription("硬币一直没落地（掉下悬崖、卡在墙角、被慢动作拖住）时，判定条最多显示多久，单位 0.01 秒；250 = 2.5 秒，调小收得更快 / Max lifetime of the bar when the coin never lands, in 0.01 s", new AcceptableValueRange<int>(60, 500)));
            CfgChg = Config.Bind("外观", "蓄力特动效", true, "左轮蓄力穿刺、轨道炮蓄力、霰弹泵充能、气锤蓄力挥击、火箭筒炮弹蓄力时，准心外围出现科技感四层环：外环分段扫描 + 内环反向刻度 + 顺时针进度弧（八个节点逐个点亮）+ 从外向内收的锁定括号，蓄满转色并闪一下（气锤蓄满转冷白） / Turns color and blinks when full (cold white for the hammer)");
            CfgChgDebug = Config.Bind("调试", "测试蓄力动效", false, "不用蓄力，特效自动来回演示（平时关掉） / Demos the charge effect automatically (keep off normally)");
            CfgChgScale = Config.Bind("蓄力", "特效大小", 100, new ConfigDescription("只影响蓄力时的四层环/括号/进度弧，不动准心本体，也不受“缩放百分比”影响；100 为默认，想让特效铺得更开就调大 / Scales the charge effect only, not the crosshair", new AcceptableValueRange<int>(40, 300)));
            CfgChgAlpha = Config.Bind("蓄力", "特效不透明度", 100, new ConfigDescription("只影响蓄力特效的亮度/透明度，和准心本身的“不透明度”互相独立；100 为默认，想让特效更淡就调小，准心调淡了但特效想保持清晰就调大 / Opacity of the charge effect, independent of the crosshair opacity", new AcceptableValueRange<int>(0, 200)));
            CfgChgSpin = Config.Bind("蓄力", "特效转速", 100, new ConfigDescription("蓄力时外环扫描、内环反向刻度、锁定括号摇摆的快慢；100 为默认，调低更沉稳，调高更躁 / Spin speed of the charge rings", new AcceptableValueRange<int>(0, 300)));
            CfgNail = Config.Bind("外观", "钉枪旋转动效", true, "钉枪/锯片发射时准心整体自转，外侧多一圈三叶涡轮；连续射击会积热，外圈热度表由绿转橙红，停火自动冷却 / Cools down when you stop firing");
            CfgHitStop = Config.Bind("外观", "命中停顿动效", true, "游戏触发 hit stop（时间几乎静止的那一下）时，准心外炸开一圈冲击环并抖一下；暂停菜单不会误触发 / Never triggers in the pause menu");
            CfgCoinMark = Config.Bind("外观", "硬币追踪标记", true, "抛币后硬币所在位置会跟一个菱形标记，靠近 0.35 秒 / 1.0 秒两个闪光点时转金，方便判断何时开枪 / Helps you time the shot");
            CfgCoinMarkSize = Config.Bind("外观", "追踪标记大小", 100, new ConfigDescription("跟随硬币的菱形标记大小，100 为默认；硬币飞远看不清标记时调大，嫌它挡视线就调小。与全局“缩放百分比”独立相乘 / Size of the diamond that follows the coin. 100 = default, stacks with the global scale", new AcceptableValueRange<int>(40, 300)));
            CfgCoinMarkThick = Config.Bind("外观", "追踪标记粗细", 100, new ConfigDescription("跟随硬币的菱形标记线条粗细，100 为原样；硬币在天上标记太细看不清就调大 / Stroke thickness of the coin marker. 100 = original", new AcceptableValueRange<int>(40, 300)));
            CfgNailDebug = Config.Bind("调试", "测试钉枪动效", false, "不用开火，钉枪旋转与热度表自动来回演示（平时关掉） / Demos the nailgun spin automatically (keep off normally)");
            CfgHitDebug = Config.Bind("调试", "测试命中动效", false, "每 1.4 秒自动触发一次命中冲击环，用来确认效果（平时关掉） / Triggers a hit stop ring every 1.4 s for testing (keep off normally)");
            CfgCoinMarkDebug = Config.Bind("调试", "测试硬币追踪", false, "自动抛硬币，用来检查硬币标记是否跟得上（平时关掉） / Tosses coins automatically to check the marker (keep off normally)");
            CfgRail = Config.Bind("外观", "轨道炮发射动效", true, "轨道炮开火的瞬间，一个四角带刺的方框从屏幕外砸向准心并拧正，同时横竖各闪一道贯穿屏幕的能量线 / Plus full-screen energy lines horizontally and vertically");
            CfgCoinHit = Config.Bind("外观", "硬币命中反馈", true, "子弹打中硬币的那一瞬，在硬币当时的位置炸开一圈金色碎环（八向尖刺 + 双层断弧），准心同时吃一下冲击 / The crosshair takes a kick too");
            CfgRailDebug = Config.Bind("调试", "测试轨道炮动效", false, "每 1.15 秒自动放一次轨道炮发射特效，用来确认效果（平时关掉） / Plays the railcannon effect every 1.15 s for testing (keep off normally)");
            CfgCoinHitDebug = Config.Bind("调试", "测试硬币命中", false, "每 1.15 秒在屏幕正中自动放一次硬币命中爆环（平时关掉） / Plays a coin hit burst in the center every 1.15 s (keep off normally)");
            // Copies the coin-bar debug setting into coinDbgOn once, at start-up.
            coinDbgOn = CfgCoinDebug.Value;
            CfgHitmark = Config.Bind("外观", "命中反馈", true, "打中敌人时准心四角弹一组斜刺：普通命中白色、打中弱点金色、击杀红色，0.3 秒淡出。钉枪那种连射会自动限流 / White on a normal hit, gold on a weak point, red on a kill; fades in 0.3 s");
            CfgSpread = Config.Bind("外观", "动态扩散", true, "随移动速度向外张开的一圈短刻：站定收拢，跑动/冲刺张开，用来提示当前机动状态。只在准心外圈，不挡视线 / Four ticks that open up with your movement speed, so you can read your momentum at a glance");
            CfgZhOnly = Config.Bind("通用", "面板只显示中文", false, "打开后游戏内配置面板只显示中文名，去掉“中文 / English”里的英文部分。汉化 mod 会乱翻面板英文（比如把 keys 翻成“把钥匙”），打开这个可以彻底避开。改完重开游戏生效 / Hides the English half of every label; takes effect after a restart");
            // 每把武器单独一个开关
            CfgWeaponOn = new ConfigEntry<bool>[WKEYS.Length];
            for (int wi = 0; wi < WKEYS.Length; wi++)
            {
                CfgWeaponOn[wi] = Config.Bind("武器", WNAMES[wi] + " 准心", true, "关掉后这把武器使用游戏原版准心，其它武器不受影响 / Off: this weapon keeps the vanilla crosshair, the rest stay custom");
            }
            CfgImgOn = Config.Bind("自定义图片", "启用自定义图片", false, "用自己的 PNG 当准心。图片放在 BepInEx\\config\\TechCrosshair\\crosshairs 里（面板里有「打开文件夹」），启用后套用当前的描边、缩放和不透明度 / Use your own PNG as the crosshair. Files live in BepInEx\\config\\TechCrosshair\\crosshairs (the panel has an Open Folder button); outline, scale and opacity still apply");
            // Defaults to an empty file name. The description says an empty name keeps the
            // built-in shapes.
            CfgImgFile = Config.Bind("自定义图片", "图片文件名", "", "crosshairs 文件夹里的文件名（留空或用面板的「下一张」来选；按武器名命名可让每把武器各用一张）/ File name inside the crosshairs folder (empty keeps the built-in shapes; name it after a weapon for per-weapon images)");
            CfgImgScale = Config.Bind("自定义图片", "图片缩放", 100, new ConfigDescription("图片在画布里的占比，100 = 铺满画布，原图留白多就调大 / How much of the canvas the image covers. 100 = full canvas", new AcceptableValueRange<int>(30, 160)));
            CfgImgColor = Config.Bind("自定义图片", "保留原图颜色", true, "开：图片保持自己的配色（彩虹/自定义颜色对它不生效）；关：统一染成准心颜色，跟着每武器配色和彩虹走 / On: keep the image's own colors. Off: tint it like a built-in shape");
            CfgHpWarn = Config.Bind("外观", "低血量警示", true, "血量掉到阈值以下时准心转红并脉动，血越少跳得越快；只改颜色和一点点缩放，不动动效 / Below the threshold the crosshair turns red and pulses, faster as HP drops");
            CfgHpThr = Config.Bind("外观", "警示阈值", 30, new ConfigDescription("血量百分比低于这个值开始警示，10~60 / Warning starts below this HP percentage", new AcceptableValueRange<int>(10, 60)));
            CfgHpDebug = Config.Bind("调试", "测试低血量警示", false, "不用真的掉血，血量按 12%~22% 来回摆，用来确认颜色和脉动（平时关掉）/ Simulates 12-22% HP for testing (keep off normally)");
            CfgCompact = Config.Bind("通用", "简洁模式", false, "只留标题和控件，把所有说明行藏起来，面板短一半；改完重开游戏生效 / Hides every description line, keeping only titles and controls. Takes effect after a restart");
            // on and fxOn start from the saved settings. The F7 toggle and the panel then take
            // over at runtime.
            on = CfgEnabled.Value;
            fxOn = CfgFx.Value;
            // main is set to this instance before the hooks are installed.
            main = this;

            // Types are resolved before hooks are installed, and both happen after every config
            // entry above is bound.
            ResolveTypes();
            InstallHooks();
            MigrateImgDir();
            // 提前预热特效贴图
            StartCoroutine(WarmupFx());
            TryBuildPluginPanel();
            // The start-up line reports whether gunType was found.
            Log.LogInfo("[TechCrosshair] 已启动，武器系统=" + (gunType != null ? "已识别" : "未找到"));
        }
        /// <summary>
        /// Builds the effect texture for index i. Indices 0–17 are handled, and any other index
        /// does nothing. An exception only logs its type name, so the warmup can go on with the
        /// next index.
        /// </summary>
        void WarmupOne(int i)
        {
            try
            {
                switch (i)
                {
                    case 0: GetChargeTrack(); break;
                    case 1: GetChargeSeg(); break;
                    case 2: GetChargeDots(); break;
                    case 3: GetChargeHead(); break;
                    case 4: GetTechRing(); break;
                    case 5: GetTechRing2(); break;
                    case 6: GetTechBracket(); break;
                    case 7: GetHitBurst(); break;
                    case 8: GetRailSquare(); break;
                    case 9: GetCoinMark(); break;   // 硬币追踪标记
                    case 10: GetCoinBurst(); break; // 硬币命中爆环
                    case 11: GetNailRotor(); break; // 钉枪旋转特效
                    case 12: GetCoinCell(); break;      // 判定条发光填充
                    // This step builds two textures, the bar background and the hit window.
                    case 13: GetCoinTrack(); GetCoinZone(); break;  // 判定条底 + 命中窗
                    case 14: GetCoinSoft(); break;      // 条上的柔光
                    case 15: GetCoinDot(); break;       // 落点光
                    // Both cap variants are built, one with false and one with true.
                    case 16: GetCoinCap(false); GetCoinCap(true); break;   // 两端刻度
                    case 17: GetCoinDiamond(); break;   // 菱形反馈
                }
            }
            catch (Exception e) { Log.LogWarning("[TechCrosshair] 预热第 " + i + " 张失败：" + e.GetType().Name); }
        }

        // 预热协程：每帧烤一张特效贴图，避免启动卡顿
        System.Collections.IEnumerator WarmupFx()
        {
            for (int i = 0; i <= 17; i++)
            {
                WarmupOne(i);
                yield return null;
            }
        }
    }
}
