/*
 * Sets up the plugin's shared state and the screen-space HUD that every overlay draws into.
 * EnsureHud builds one overlay canvas that survives scene loads and creates every layer once,
 * hidden. The order of creation also fixes the draw order, and later code only moves, tints and
 * toggles these layers. The coin bar gets three rows of eleven stacked layers, switched by index
 * through CoinElem. RefreshRealSize finds this process's visible game window through Win32 calls
 * and reads its client size, and UiScale turns that window's DPI into a factor; both fall back to
 * defaults when no window is found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using HarmonyLib;
using PluginConfig.API;
using PluginConfig.API.Decorators;
using PluginConfig.API.Fields;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;

namespace RendaVia
{
    [BepInPlugin("cyraro.ultrakill.techcrosshair", "ULTRAKILL Tech Crosshair", PLUGIN_VERSION)]
    public partial class TechCrosshair : BaseUnityPlugin
    {
        private const string PLUGIN_VERSION = "2.8.1";

        private const int CANVAS = 256;
        private const int SS = 2;
        /// <summary>
        /// Side length in pixels: CANVAS times SS, so 256 × 2 = 512.
        /// </summary>
        private const int TEX = CANVAS * SS;
        private const float BASE_PX = 210f;

        private const string SHARE_TAG  = "TCX1";
        private const string SHARE_TAG2 = "TCX2";

        /// <summary>
        /// Must equal the length of PV_KEYS, PV_NAMES and PV_SUB, which all hold 9 entries.
        /// </summary>
        private const int PV_COUNT = 9;
        /// <summary>
        /// Must equal the number of entries coinTracks gets in the static constructor (3).
        /// CreateCoinBar builds one full set of bar layers per row, indexing every per-row array
        /// from 0 to COIN_ROWS - 1.
        /// </summary>
        private const int COIN_ROWS = 3;
        private const int COIN_CELLS = 8;
        private const float COIN_FLASH1 = 0.35f;
        private const float COIN_FLASH2 = 1f;
        private const int CHARGE_STEPS = 24;
        private const int SHARE_COUNT = 30;
        private const int SHARE_COUNT2 = 45;

        /// <summary>
        /// Bilingual text for the custom-image folder. The per-weapon file names it lists are
        /// exactly the WKEYS entries plus ".png", so renaming a key here without changing WKEYS
        /// would send users to the wrong file name.
        /// </summary>
        private const string IMG_README =
            "把准心 PNG 放在这个文件夹里，游戏里进「自定义图片 / Custom Image」页，点「刷新图片列表」→「下一张图片」。\n" +
            "Drop your crosshair PNGs here, then open the Custom Image page in game and use Refresh -> Next Image.\n\n" +
            "每把武器各用一张图 / One image per weapon\n" +
            "- 文件名直接用武器名：revolver.png、shotgun.png、nailgun.png、railcannon.png、rocket.png、arm.png、hammer.png、saw.png\n" +
            "- 有同名文件就给那把武器用，没有就退回面板里选的那一张。\n" +
            "- Name the file after the weapon; anything without a match falls back to the image picked on the page.\n\n" +
            "建议 / Tips\n" +
            "- 透明背景的 PNG 效果最好；黑底白线图会按亮度自动抠出线条。\n" +
            "- 非方形图会按比例缩放到画布内，不会拉伸。\n" +
            "- 图片自动套用当前描边、缩放、不透明度与每把武器的开关；图像计算在后台线程，切换不卡顿。\n\n" +
            "这个目录在 BepInEx\\config\\TechCrosshair\\crosshairs，更新 mod 不会动它。\n" +
            "This folder lives in BepInEx\\config\\TechCrosshair\\crosshairs and survives mod updates.\n";

        /// <summary>
        /// Static, so static helpers can log without an instance.
        /// </summary>
        private static ManualLogSource Log;

        static float kick;
        static bool fxOn;
        static float rainbowPhase;
        bool on;                     // 准心开关（F7 / 面板）

        // ---- 配置 ----
        ConfigEntry<bool>  CfgEnabled;
        ConfigEntry<bool>  CfgUniform;
        ConfigEntry<bool>  CfgCustom;
        ConfigEntry<int>   CfgColorR, CfgColorG, CfgColorB;
        ConfigEntry<bool>  CfgRainbow;
        ConfigEntry<int>   CfgRainbowSpeed;
        ConfigEntry<bool>  CfgDot;
        ConfigEntry<int>   CfgScale;
        ConfigEntry<int>   CfgOpacity;
        ConfigEntry<KeyboardShortcut> CfgKey;
        ConfigEntry<bool>  CfgPreview;
        ConfigEntry<bool>  CfgFx;
        ConfigEntry<int>   CfgFxPow;
        ConfigEntry<bool>  CfgCoin;
        ConfigEntry<int>   CfgCoinBarScale;
        ConfigEntry<bool>  CfgCoinLand;
        ConfigEntry<int>   CfgCoinHold;
        ConfigEntry<bool>  CfgCoinDebug;
        ConfigEntry<bool>  CfgChg;
        ConfigEntry<int>   CfgChgScale;
        ConfigEntry<int>   CfgChgAlpha;
        ConfigEntry<int>   CfgChgSpin;
        ConfigEntry<bool>  CfgChgDebug;
        ConfigEntry<bool>  CfgNail;
        ConfigEntry<bool>  CfgHitStop;
        ConfigEntry<bool>  CfgCoinMark;
        ConfigEntry<bool>  CfgNailDebug;
        ConfigEntry<bool>  CfgHitDebug;
        ConfigEntry<bool>  CfgCoinMarkDebug;
        ConfigEntry<bool>  CfgRail;
        ConfigEntry<bool>  CfgCoinHit;
        ConfigEntry<bool>  CfgRailDebug;
        ConfigEntry<bool>  CfgCoinHitDebug;
        ConfigEntry<int>   CfgThickness;
        ConfigEntry<int>   CfgCoinMarkSize;
        ConfigEntry<int>   CfgCoinMarkThick;
        ConfigEntry<int>   CfgPvX, CfgPvY;
        ConfigEntry<bool>  CfgOutline;
        ConfigEntry<int>   CfgOutlineW;

        /// <summary>
        /// WKEYS and WNAMES are parallel by index: entry i of one names the same weapon as entry i
        /// of the other. Adding or reordering a weapon means changing both together.
        /// </summary>
        static readonly string[] WKEYS = { "revolver","shotgun","nailgun","railcannon","rocket","arm","hammer","saw" };
        static readonly string[] WNAMES = { "左轮·投币 / Revolver", "霰弹枪·币柱 / Shotgun", "钉枪·铆钉 / Nailgun", "轨道炮·激光 / Railcannon", "火箭炮·长积蓄 / Rocket", "铁拳·骸骨 / Arm", "大锤·地震 / Hammer", "电锯·骸骨 / Saw" };
        ConfigEntry<bool>[] CfgWeaponOn;

        ConfigEntry<bool>  CfgHitmark;
        ConfigEntry<bool>  CfgSpread;
        ConfigEntry<bool>  CfgZhOnly;
        ConfigEntry<bool>  CfgImgOn;
        ConfigEntry<string> CfgImgFile;
        ConfigEntry<int>    CfgImgScale;
        ConfigEntry<bool>   CfgImgColor;
        ConfigEntry<bool>   CfgHpWarn;
        ConfigEntry<int>    CfgHpThr;
        ConfigEntry<bool>   CfgHpDebug;

        ConfigEntry<bool>   CfgCompact;
        ConfigHeader        imgNameHeader;

        Type nmType;
        Component nmComp;
        FieldInfo fHp;
        FieldInfo fMaxHp;
        float nextNm;
        int hpZeroHits;
        bool nmLogged;
        float hpRatio = 1f;          // 首次读到血量前按满血算

        bool shareCodeOk;
        bool syncingPanel;
        bool applying;               // 按钮动作执行中，期间的按下直接丢弃
        string shareCodeText, shareCodeMsg;
        // 面板同步闭包：把配置值推回面板控件
        readonly List<Action> panelSync = new List<Action>();
        readonly List<BoolField> pendingReset = new List<BoolField>();
        PluginConfig.API.Fields.StringField shareField;
        ConfigHeader shareMsgHeader;

        Assembly gameAsm;
        // 补丁实例，ID 即插件 GUID
        readonly Harmony harmony = new Harmony(((BepInPlugin)Attribute.GetCustomAttribute(typeof(TechCrosshair), typeof(BepInPlugin))).GUID);
        Type gunType;
        object gun;
        FieldInfo fWeapon, fSlot, fVar;
        static FieldInfo fCoin;
        float nextFind;
        bool loggedGun;

        // 预览窗口 / Preview
        static readonly string[] PV_KEYS = { "crosshair", "revolver", "shotgun", "nailgun", "railcannon", "rocket", "arm", "hammer", "saw" };
        /// <summary>
        /// PV_KEYS, PV_NAMES and PV_SUB are parallel arrays of PV_COUNT entries. Index 0 is the
        /// plain crosshair, and index i ≥ 1 holds the same weapon as WKEYS[i - 1]; for example,
        /// PV_KEYS[3] is "nailgun", which is WKEYS[2].
        /// </summary>
        static readonly string[] PV_NAMES = { "默认十字 / Default", "左轮 / Revolver", "霰弹枪 / Shotgun", "钉枪 / Nailgun", "轨道炮 / Railcannon", "火箭炮 / Rocket", "铁拳 / Arm", "大锤 / Hammer", "电锯 / Saw" };
        static readonly string[] PV_SUB  = { "静止十字 / Classic cross", "子弹 × 1-2", "弹壳式子弹 × 1-4", "针弹 × 2", "激光+方框 × 3", "爆炸内圈 × 2", "右钩左叉 × 2", "螺旋+实心圆 × 1", "流体火焰外环" };
        GameObject pvGo;
        RectTransform pvRt;
        Text pvTitle;
        RawImage pvCoinBg, pvCoinIco;
        Text pvCoinName, pvCoinSub;
        RectTransform pvCoinBgRt;
        string previewKey;
        bool pvBuilt;          // 预览各图层是否已建
        bool pvCursorSaved;
        CursorLockMode pvOldLock;
        bool pvOldVisible;

        string lastWeaponName;
        readonly Dictionary<int, string> goKeyCache = new Dictionary<int, string>();   // 武器物体 ID → 准心键

        // ---- HUD 元素 ----
        GameObject hudGo;
        Canvas hudCanvas;
        bool geoLogged;
        float dbgLogAt;
        RawImage crossImg, ringImg;
        RectTransform crossRt, ringRt;
        Texture2D shownTex;
        // 贴图 / Sprite 缓存，按键复用
        readonly Dictionary<string, Texture2D> texCache = new Dictionary<string, Texture2D>();
        readonly Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();

        // ---- 命中反馈 / Hit-marker ----
        RawImage hitMarkImg, spreadImg;
        RectTransform hitMarkRt, spreadRt;
        static float hitMarkAt, hitMarkNext;
        static int hitMarkTier;
        float spreadK;

        Vector3 camPrev;
        bool camPrevOk;

        // ---- 投币条 / Coin throw bar ----
        GameObject coinGo;
        RectTransform coinRt;
        // 每行一套图层，下标即行号
        readonly RawImage[] coinGlow = new RawImage[COIN_ROWS], coinBg = new RawImage[COIN_ROWS], coinCells = new RawImage[COIN_ROWS],
            coinZone = new RawImage[COIN_ROWS], coinShine = new RawImage[COIN_ROWS], coinHead = new RawImage[COIN_ROWS],
            coinCapL = new RawImage[COIN_ROWS], coinCapR = new RawImage[COIN_ROWS], coinPip = new RawImage[COIN_ROWS], coinTip = new RawImage[COIN_ROWS];
        readonly Image[] coinFill = new Image[COIN_ROWS];
        readonly RectTransform[] coinGlowRt = new RectTransform[COIN_ROWS], coinBgRt = new RectTransform[COIN_ROWS], coinCellsRt = new RectTransform[COIN_ROWS],
            coinZoneRt = new RectTransform[COIN_ROWS], coinFillRt = new RectTransform[COIN_ROWS], coinShineRt = new RectTransform[COIN_ROWS],
            coinHeadRt = new RectTransform[COIN_ROWS], coinCapLRt = new RectTransform[COIN_ROWS], coinCapRRt = new RectTransform[COIN_ROWS],
            coinPipRt = new RectTransform[COIN_ROWS], coinTipRt = new RectTransform[COIN_ROWS];
        int coinStyleState = 1;      // 非 0：下次显示时套一次经典样式

        /// <summary>
        /// Static readonly, so it can only be assigned in the static constructor, which fills one
        /// entry per coin bar row.
        /// </summary>
        static readonly CoinTrack[] coinTracks;

        static float coinThrowAt;
        static float coinNextScan;
        static bool coinDumpDone;

        static FieldInfo fCoinShot;
        static bool coinDbgOn;

        // ---- 蓄力环 / Charge ring ----
        RawImage chgRing;
        RawImage chgRing2;
        RawImage chgBr;
        RectTransform chgRingRt;
        RectTransform chgRing2Rt;
        RectTransform chgBrRt;
        RawImage chgArc;
        RectTransform chgArcRt;
        Image chgSeg;
        Image chgDots;
        Image chgHead;
        RectTransform chgSegRt, chgDotsRt, chgHeadRt;
        float chgShown;
        Component chgComp;
        FieldInfo chgField;
        FieldInfo chgGate;
        float chgRetryAt;
        float chgReadyAt = -1f;      // 满槽时刻，-1 = 未满
        float chgDiv = 1f;
        int chgCompId;

        // ---- 钉枪自转 / Nailgun spin ----
        static float nailSpinVel;
        static float nailAngle;
        static float nailHeat;
        RawImage nailRot;
        Image nailHeatImg;
        RectTransform nailRotRt;
        RectTransform nailHeatRt;

        // ---- 命中闪光 / Hit burst ----
        RawImage hitImg;
        RectTransform hitRt;
        bool hitWas;                 // 上一帧状态
        float hitAt = -1f;           // 冲击环起始时刻，<0 = 无

        // ---- 时间停 / Time stop ----
        Type timeCtrlType;
        Component timeCtrl;
        FieldInfo fStop;
        FieldInfo fEidDead;
        float nextTimeCtrl;
        static float railAt;
        float nextRailDbg;

        // ---- 轨道炮 / Railcannon ----
        RawImage railSq;
        RawImage railBeamH;
        RawImage railBeamV;
        RectTransform railSqRt;
        RectTransform railBeamHRt;
        RectTransform railBeamVRt;

        static float coinBurstAt;
        static Vector2 coinBurstPos;
        float nextCoinBurstDbg;
        RawImage coinBurst;
        RectTransform coinBurstRt;
        // ---- 投币标记 / Coin mark ----
        RawImage coinMark;
        RectTransform coinMarkRt;
        float nextDbgCoin;
        Camera camCache;
        float nextCam;
        // 游戏窗口：按进程挑可见客户区，不按标题 / Game window by process
        IntPtr gameWnd;
        /// <summary>
        /// Static because MatchWindow runs as an EnumWindows callback and can only reach static
        /// state. RefreshRealSize sets myPid and clears foundWnd before each enumeration.
        /// </summary>
        static int myPid;
        static IntPtr foundWnd;
        /// <summary>
        /// Static handle that BindRadial uses to reach the instance's sprite cache. While it is
        /// null, BindRadial does nothing.
        /// </summary>
        static TechCrosshair main;

        /// <summary>
        /// Cyan and Amber are read by the static constructor. Static field initializers run before
        /// the static constructor body, so these colors are already set when coinTracks is built.
        /// </summary>
        static readonly Color Cyan = new Color(0.20f, 0.85f, 1.00f);
        static readonly Color Amber = new Color(1.00f, 0.70f, 0.25f);
        static readonly Color Lime = new Color(0.55f, 1.00f, 0.45f);
        static readonly Color Violet = new Color(0.65f, 0.55f, 1.00f);
        static readonly Color Red = new Color(1.00f, 0.30f, 0.30f);
        static readonly Color Teal = new Color(0.30f, 0.90f, 0.85f);

        float nextCfgSweep;
        int cfgSweepTries;
        bool cfgSweepDone;

        // ---- 自定义图片 / Custom image ----
        static readonly string[] IMG_EXT = { ".png" };
        float nextImgScan;
        Texture2D lastImgTex;
        string lastImgFile;
        readonly Dictionary<string, string> imgMap = new Dictionary<string, string>();     // 文件夹里的文件名
        readonly Dictionary<string, ImgJob> imgJobs = new Dictionary<string, ImgJob>();    // 后台生成中的图片
        readonly HashSet<string> imgBad = new HashSet<string>();                           // 失败过的缓存键，不再重试
        string imgPickMsg;

        static Action<bool> ac;

        /// <summary>
        /// Builds the three coin tracks, one per COIN_ROWS row; row 1 is the one built with 0.60f
        /// and Amber.
        /// </summary>
        static TechCrosshair() {
            coinTracks = new CoinTrack[] {
                new CoinTrack(1.00f, Cyan, false),
                new CoinTrack(0.60f, Amber, false),
                new CoinTrack(1.00f, Cyan, true)
            };
        }

        /// <summary>
        /// Win32 user32 imports used to find the game window and read its client size and DPI.
        /// </summary>
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr hWnd, out WinRect r);
        [DllImport("user32.dll")] static extern int GetDpiForWindow(IntPtr hWnd);

        // Win32 RECT 与 EnumWindows 回调
        [StructLayout(LayoutKind.Sequential)]
        struct WinRect { public int Left, Top, Right, Bottom; }
        delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// EnumWindows callback: returning true moves on to the next window, and returning false
        /// stops the enumeration. A window is skipped unless it belongs to this process, is
        /// visible, and has a client area of at least 200 × 200. The first window that passes is
        /// stored in foundWnd. This filter matches by process rather than by title, so small helper
        /// windows of the same process are passed over.
        /// </summary>
        static bool MatchWindow(IntPtr h, IntPtr l) {
            uint p; GetWindowThreadProcessId(h, out p);
            if ((int)p != myPid) return true;
            if (!IsWindowVisible(h)) return true;
            WinRect r; if (!GetClientRect(h, out r)) return true;
            if (r.Right < 200 || r.Bottom < 200) return true;
            foundWnd = h; return false;
        }

        /// <summary>
        /// Gives the game window's client size in pixels. The window is only searched for while
        /// gameWnd is still zero; once found, the handle is cached and each later call only
        /// re-reads its client rect, so resizing the window is picked up. If no window is found, or
        /// the rect is not larger than 200 in both directions, the Unity Screen size is used
        /// instead. For example, a 1920 × 1080 client area gives w = 1920 and h = 1080.
        /// </summary>
        void RefreshRealSize(out float w, out float h) {
            if (gameWnd == IntPtr.Zero) {
                myPid = Process.GetCurrentProcess().Id;
                foundWnd = IntPtr.Zero;
                // Any exception from the native call is swallowed. foundWnd then stays zero, and
                // the Screen size fallback is used below.
                try { EnumWindows(MatchWindow, IntPtr.Zero); } catch { }
                if (foundWnd != IntPtr.Zero) gameWnd = foundWnd;
            }
            WinRect r;
            if (gameWnd != IntPtr.Zero && GetClientRect(gameWnd, out r)
                && r.Right > 200 && r.Bottom > 200) {
                w = r.Right; h = r.Bottom;
            } else { w = Screen.width; h = Screen.height; }
        }

        // DPI 缩放系数：96 / 窗口 DPI
        float UiScale() {
            if (gameWnd == IntPtr.Zero) return 1f;
            float dpi = GetDpiForWindow(gameWnd);
            return dpi > 0f ? 96f / dpi : 1f;
        }

        /// <summary>
        /// Idempotent: it builds only while hudGo is null, so it can be called every frame and will
        /// rebuild only if the canvas object has been destroyed. Children draw in the order they
        /// are created, so the charge layers sit at the bottom, followed by the nailgun, hit and
        /// railcannon layers, then the ring and cross, spread ticks, hit marker, coin bar, coin
        /// mark, and finally the coin burst on top. Moving a creation line changes what covers
        /// what.
        /// </summary>
        void EnsureHud() {
            if (hudGo != null) return;
            hudGo = new GameObject("TechCrosshairCanvas");
            // Keeps the canvas alive across scene loads, so the layers are built once per game
            // session rather than once per level.
            DontDestroyOnLoad(hudGo);
            pvBuilt = false; pvGo = null; pvCursorSaved = false;  // 预览随 HUD 重建

            hudCanvas = hudGo.AddComponent<Canvas>();
            hudCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Among overlay canvases, a higher sorting order draws later, so this canvas draws
            // over the game's own overlay canvases that use lower orders.
            hudCanvas.sortingOrder = 32000;

            CanvasScaler cs = hudGo.AddComponent<CanvasScaler>();
            // Constant pixel size at factor 1 means every sizeDelta and position is in raw screen
            // pixels. Nothing here scales with resolution, which is why the real window size and
            // DPI factor are worked out separately.
            cs.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            cs.scaleFactor = 1f;

            hudGo.AddComponent<GraphicRaycaster>();

            chgBr = NewLayer("ChargeBracket", out chgBrRt);
            chgRing = NewLayer("ChargeRing", out chgRingRt);
            chgRing2 = NewLayer("ChargeRing2", out chgRing2Rt);
            chgArc = NewLayer("ChargeArc", out chgArcRt);
            chgSeg = NewRadial("ChargeSeg", out chgSegRt);
            chgDots = NewRadial("ChargeDots", out chgDotsRt);
            chgHead = NewRadial("ChargeHead", out chgHeadRt);
            // The charge, nailgun, hit, rail, spread, hit-marker, coin-mark and coin-burst layers
            // start hidden and are turned on elsewhere. Ring and Cross are left enabled.
            chgBr.enabled = false; chgRing.enabled = false; chgRing2.enabled = false; chgArc.enabled = false;
            chgSeg.enabled = false; chgDots.enabled = false; chgHead.enabled = false;

            nailRot = NewLayer("NailSpin", out nailRotRt);
            nailHeatImg = NewRadial("NailHeat", out nailHeatRt);
            hitImg = NewLayer("HitBurst", out hitRt);
            nailRot.enabled = false; nailHeatImg.enabled = false; hitImg.enabled = false;

            railBeamH = NewLayer("RailBeamH", out railBeamHRt);
            railBeamV = NewLayer("RailBeamV", out railBeamVRt);
            railSq = NewLayer("RailSquare", out railSqRt);
            railBeamH.enabled = false; railBeamV.enabled = false; railSq.enabled = false;

            ringImg = NewImage("Ring");
            crossImg = NewImage("Cross");
            spreadImg = NewLayer("SpreadTicks", out spreadRt);
            hitMarkImg = NewLayer("HitMarker", out hitMarkRt);
            spreadImg.enabled = false; hitMarkImg.enabled = false;

            CreateCoinBar();

            coinMark = NewLayer("CoinMark", out coinMarkRt);
            coinMark.enabled = false;

            coinBurst = NewLayer("CoinBurst", out coinBurstRt);
            coinBurst.enabled = false;
        }

        // 通用 HUD 子节点：白贴图、raycastTarget=false，调用方外面直接拿 RectTransform
        RawImage NewLayer(string name, out RectTransform rt) {
            GameObject go = new GameObject(name);
            go.transform.SetParent(hudGo.transform, false);
            RawImage img = go.AddComponent<RawImage>();
            img.raycastTarget = false;
            img.texture = Texture2D.whiteTexture;
            rt = img.rectTransform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(200f, 200f);
            return img;
        }

        // HUD 子节点 Image（Radial360 填充）
        Image NewRadial(string name, out RectTransform rt) {
            GameObject go = new GameObject(name);
            go.transform.SetParent(hudGo.transform, false);
            Image im = go.AddComponent<Image>();
            im.raycastTarget = false;
            im.type = Image.Type.Filled;
            im.fillMethod = Image.FillMethod.Radial360;
            im.fillOrigin = (int)Image.Origin360.Top;
            im.fillClockwise = true;
            im.fillAmount = 0f;
            rt = im.rectTransform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(200f, 200f);
            return im;
        }

        // 给 Image 绑定 Sprite，按 key 复用缓存
        static void BindRadial(Image im, string key, Texture2D tex) {
            if (im == null || tex == null) return;
            if (main == null) return;
            Sprite sp;
            if (!main.spriteCache.TryGetValue(key, out sp) || sp == null) {
                // Covers the whole texture, with a centered pivot and 100 pixels per unit.
                sp = Sprite.Create(tex, new UnityEngine.Rect(0, 0, tex.width, tex.height),
                                   new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                main.spriteCache[key] = sp;
            }
            // Reassigns only on change, so an unchanged sprite does not make the image rebuild.
            if (im.sprite != sp) im.sprite = sp;
        }

        // ---- 投币条图层 ----
        void CreateCoinBar() {
            coinGo = new GameObject("CoinBar");
            coinGo.transform.SetParent(hudGo.transform, false);
            coinRt = coinGo.AddComponent<RectTransform>();
            coinRt.anchorMin = new Vector2(0.5f, 0.5f);
            coinRt.anchorMax = new Vector2(0.5f, 0.5f);
            coinRt.pivot = new Vector2(0.5f, 0.5f);
            coinRt.sizeDelta = new Vector2(200f, 40f);

            for (int i = 0; i < COIN_ROWS; i++) {
                coinGlow[i]  = NewBar("Glow" + i, coinRt, out coinGlowRt[i]);
                coinBg[i]    = NewBar("Track" + i, coinRt, out coinBgRt[i]);
                coinCells[i] = NewBar("Cells" + i, coinRt, out coinCellsRt[i]);
                coinZone[i]  = NewBar("Zone" + i, coinRt, out coinZoneRt[i]);
                coinFill[i]  = NewFill("Seg" + i, coinRt, out coinFillRt[i]);
                coinShine[i] = NewBar("Shine" + i, coinRt, out coinShineRt[i]);
                coinHead[i]  = NewBar("Head" + i, coinRt, out coinHeadRt[i]);
                coinCapL[i]  = NewBar("CapL" + i, coinRt, out coinCapLRt[i]);
                coinCapR[i]  = NewBar("CapR" + i, coinRt, out coinCapRRt[i]);
                coinPip[i]   = NewBar("Pip" + i, coinRt, out coinPipRt[i]);
                coinTip[i]   = NewBar("Tip" + i, coinRt, out coinTipRt[i]);

                coinBg[i].texture = Texture2D.whiteTexture;
                coinCells[i].texture = GetCoinTrack();
                coinZone[i].texture = GetCoinZone();
                coinGlow[i].texture = GetCoinSoft();
                coinShine[i].texture = GetCoinSoft();
                coinHead[i].texture = GetCoinDot();
                coinCapL[i].texture = GetCoinCap(false);
                coinCapR[i].texture = GetCoinCap(true);
                coinPip[i].texture = GetCoinDiamond();
                coinTip[i].texture = GetCoinDiamond();

                // All rows share one sprite under the key "coin_cell". The image is then switched
                // to a left-to-right horizontal fill, so fillAmount alone sets how much of the bar
                // shows.
                BindRadial(coinFill[i], "coin_cell", GetCoinCell());
                coinFill[i].type = Image.Type.Filled;
                coinFill[i].fillMethod = Image.FillMethod.Horizontal;
                coinFill[i].fillOrigin = (int)Image.OriginHorizontal.Left;
                coinFill[i].fillAmount = 0f;
                // With preserveAspect off, the sprite stretches to whatever rect size later code
                // gives it.
                coinFill[i].preserveAspect = false;

                // Both diamond layers are turned 45 degrees about their centered pivot.
                coinPipRt[i].localEulerAngles = new Vector3(0f, 0f, 45f);
                coinTipRt[i].localEulerAngles = new Vector3(0f, 0f, 45f);

                // Hides all eleven layers of the row. The 11 must match the number of cases in
                // CoinElem.
                for (int e = 0; e < 11; e++) CoinElem(i, e, false);
            }
        }

        // 按序号开关投币条第 i 行的某个图层
        void CoinElem(int i, int e, bool on) {
            switch (e) {
                case 0: coinGlow[i].enabled = on; break;
                case 1: coinBg[i].enabled = on; break;
                case 2: coinCells[i].enabled = on; break;
                case 3: coinZone[i].enabled = on; break;
                case 4: coinFill[i].enabled = on; break;
                case 5: coinShine[i].enabled = on; break;
                case 6: coinHead[i].enabled = on; break;
                case 7: coinCapL[i].enabled = on; break;
                case 8: coinCapR[i].enabled = on; break;
                case 9: coinPip[i].enabled = on; break;
                case 10: coinTip[i].enabled = on; break;
            }
        }

        /// <summary>
        /// Filled-image child of the coin bar, with a default size of 150 × 5 px and no sprite; the
        /// caller binds one.
        /// </summary>
        Image NewFill(string name, RectTransform parent, out RectTransform rt) {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            Image im = go.AddComponent<Image>();
            im.raycastTarget = false;
            rt = im.rectTransform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(150f, 5f);
            return im;
        }

        /// <summary>
        /// RawImage child of the coin bar, centered, with a default size of 150 × 5 px. The caller
        /// sets its texture.
        /// </summary>
        RawImage NewBar(string name, RectTransform parent, out RectTransform rt) {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RawImage img = go.AddComponent<RawImage>();
            img.raycastTarget = false;
            rt = img.rectTransform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(150f, 5f);
            return img;
        }

        // ---- "准星" RawImage ----
        RawImage NewImage(string name) {
            GameObject go = new GameObject(name);
            go.transform.SetParent(hudGo.transform, false);
            RawImage img = go.AddComponent<RawImage>();
            img.raycastTarget = false;
            RectTransform rt = img.rectTransform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(200f, 200f);
            if (name == "Ring") ringRt = rt; else crossRt = rt;
            return img;
        }
    }
}
