/*
 * Builds and drives an on-screen crosshair preview panel, tells which weapon the player holds,
 * draws the shared spread and hit-marker textures, and manages the folder of custom crosshair
 * images. UpdatePreviewPanel builds the panel once under hudGo, then recomputes its whole layout
 * from the screen height on every call, highlights the cell for previewKey, and lets a left click
 * on a cell change it through SetPreview. ResolveWeaponKey reads the held weapon from gun by
 * reflection and caches the key that Classify works out for each weapon object. The image helpers
 * keep imgMap, a throttled listing of the crosshairs folder, which ImgFileFor searches by weapon
 * key before falling back to the configured file.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PluginConfig.API;
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace RendaVia
{
    public partial class TechCrosshair : BaseUnityPlugin
    {
        // === 预览面板 ===
        /// <summary>
        /// The nine-slot arrays are indexed in step with PV_KEYS, so slot i always belongs to cell
        /// i of the row-major 3×3 grid.
        /// </summary>
        RawImage[] pvBg = new RawImage[PV_COUNT];
        RectTransform[] pvBgRt = new RectTransform[PV_COUNT];
        RawImage[] pvIco = new RawImage[PV_COUNT];
        Text[] pvLbl = new Text[PV_COUNT];
        Text[] pvLbl2 = new Text[PV_COUNT];

        /// <summary>
        /// Creates the objects only and sets their anchors. Every size, position and colour that
        /// depends on the screen is set later by UpdatePreviewPanel.
        /// </summary>
        void BuildPreviewPanel()
        {
            // pvBuilt is set only once hudGo exists, so calls made before the HUD is ready return
            // early and leave the build to a later call.
            if (pvBuilt || hudGo == null) return;
            pvBuilt = true;

            pvGo = new GameObject("TechCrosshairPreviewPanel");
            pvGo.transform.SetParent(hudGo.transform, false);
            pvRt = pvGo.AddComponent<RectTransform>();
            pvRt.anchorMin = new Vector2(0.5f, 0.5f);
            pvRt.anchorMax = new Vector2(0.5f, 0.5f);
            pvRt.pivot = new Vector2(0.5f, 0.5f);
            pvRt.anchoredPosition = Vector2.zero;

            RawImage pbg = pvGo.AddComponent<RawImage>();
            pbg.texture = Texture2D.whiteTexture;
            pbg.color = new Color(0.03f, 0.05f, 0.08f, 0.9f);
            // Only the panel background receives UI raycasts. Bars, cells, icons and the coin row
            // all switch raycastTarget off.
            pbg.raycastTarget = true;

            // 顶边亮条
            PvBar(pvRt, 0f, 1f, 2f, true);
            // 底边细线
            PvBar(pvRt, 0f, 0f, 2f, true);
            // 左右竖线
            PvBar(pvRt, 0f, 0.5f, 2f, false);
            PvBar(pvRt, 1f, 0.5f, 2f, false);

            // With no font, no Text objects are made at all. The label arrays and the coin texts
            // stay null, and UpdatePreviewPanel skips them.
            Font f = PvFont();
            if (f != null) pvTitle = PvText(pvGo.transform, f, "CROSSHAIR  PREVIEW", 13, TextAnchor.MiddleLeft);
            if (pvTitle != null) pvTitle.color = new Color(0.55f, 0.9f, 1f, 0.95f);

            for (int i = 0; i < PV_COUNT; i++)
            {
                GameObject cell = new GameObject("Cell" + i);
                cell.transform.SetParent(pvGo.transform, false);
                RawImage b = cell.AddComponent<RawImage>();
                b.texture = Texture2D.whiteTexture;
                b.raycastTarget = false;
                b.color = new Color(0.08f, 0.12f, 0.17f, 0.92f);
                RectTransform br = b.rectTransform;
                // Cells anchor at the panel's left-middle, so anchoredPosition x is measured from
                // the left edge and y from the vertical centre.
                br.anchorMin = new Vector2(0f, 0.5f);
                br.anchorMax = new Vector2(0f, 0.5f);
                br.pivot = new Vector2(0.5f, 0.5f);
                pvBg[i] = b;
                pvBgRt[i] = br;

                GameObject icoGo = new GameObject("Icon");
                icoGo.transform.SetParent(cell.transform, false);
                RawImage ico = icoGo.AddComponent<RawImage>();
                ico.texture = Texture2D.whiteTexture;
                ico.raycastTarget = false;
                RectTransform ir = ico.rectTransform;
                ir.anchorMin = new Vector2(0.5f, 0.5f);
                ir.anchorMax = new Vector2(0.5f, 0.5f);
                ir.pivot = new Vector2(0.5f, 0.5f);
                pvIco[i] = ico;

                if (f != null)
                {
                    // Labels hang from the panel, not the cell, and share the cells' left-middle
                    // anchor, so UpdatePreviewPanel can place them with the same cx, cy it uses
                    // for the cell.
                    Text l = PvText(pvGo.transform, f, PV_NAMES[i], 15, TextAnchor.MiddleCenter);
                    l.rectTransform.anchorMin = new Vector2(0f, 0.5f);
                    l.rectTransform.anchorMax = new Vector2(0f, 0.5f);
                    l.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                    pvLbl[i] = l;

                    Text l2 = PvText(pvGo.transform, f, PV_SUB[i], 10, TextAnchor.MiddleCenter);
                    l2.rectTransform.anchorMin = new Vector2(0f, 0.5f);
                    l2.rectTransform.anchorMax = new Vector2(0f, 0.5f);
                    l2.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                    l2.color = new Color(0.55f, 0.66f, 0.76f, 0.85f);
                    pvLbl2[i] = l2;
                }
            }

            // v2.8.0：硬币标记预览行（贴在预览框正下方，始终可见）
            GameObject cRowGo = new GameObject("CoinMarkRow");
            // The coin row is built even without a font, so its background and icon always exist.
            cRowGo.transform.SetParent(pvGo.transform, false);
            pvCoinBg = cRowGo.AddComponent<RawImage>();
            pvCoinBg.texture = Texture2D.whiteTexture;
            pvCoinBg.raycastTarget = false;
            pvCoinBg.color = new Color(0.07f, 0.1f, 0.14f, 0.95f);
            pvCoinBgRt = pvCoinBg.rectTransform;
            pvCoinBgRt.anchorMin = new Vector2(0f, 0.5f);
            pvCoinBgRt.anchorMax = new Vector2(0f, 0.5f);
            pvCoinBgRt.pivot = new Vector2(0.5f, 0.5f);

            GameObject cIcoGo = new GameObject("CoinMarkIcon");
            cIcoGo.transform.SetParent(cRowGo.transform, false);
            pvCoinIco = cIcoGo.AddComponent<RawImage>();
            pvCoinIco.texture = Texture2D.whiteTexture;
            pvCoinIco.raycastTarget = false;
            RectTransform cir = pvCoinIco.rectTransform;
            cir.anchorMin = new Vector2(0.5f, 0.5f);
            cir.anchorMax = new Vector2(0.5f, 0.5f);
            cir.pivot = new Vector2(0.5f, 0.5f);

            if (f != null)
            {
                pvCoinName = PvText(cRowGo.transform, f, "硬币标记", 15, TextAnchor.MiddleLeft);
                pvCoinSub = PvText(cRowGo.transform, f, "COIN MARKER", 10, TextAnchor.MiddleLeft);
            }

            Log.LogInfo("[TechCrosshair] 预览面板已构建，9 格准心格子 + 硬币标记预览");
        }

        /// <summary>
        /// Draws one 2-pixel frame edge. The point anchors set first are replaced in either branch:
        /// a horizontal bar stretches the full width at height ay, and a vertical bar stretches the
        /// full height at ax. For example, (0, 1, 2, true) is a 2-pixel line along the top edge.
        /// </summary>
        void PvBar(RectTransform parent, float ax, float ay, float thick, bool horizontal)
        {
            GameObject go = new GameObject("Bar");
            go.transform.SetParent(parent, false);
            RawImage ri = go.AddComponent<RawImage>();
            ri.texture = Texture2D.whiteTexture;
            ri.raycastTarget = false;
            ri.color = new Color(0.1f, 0.5f, 0.68f, 0.85f);
            RectTransform rt = ri.rectTransform;
            rt.anchorMin = new Vector2(ax, ay);
            rt.anchorMax = new Vector2(ax, ay);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            if (horizontal)
            {
                rt.anchorMin = new Vector2(0f, ay);
                rt.anchorMax = new Vector2(1f, ay);
                rt.sizeDelta = new Vector2(0f, thick);
            }
            else
            {
                rt.anchorMin = new Vector2(ax, 0f);
                rt.anchorMax = new Vector2(ax, 1f);
                rt.sizeDelta = new Vector2(thick, 0f);
            }
        }

        /// <summary>
        /// Repeating the current key does nothing. A new key is only stored and logged, and the
        /// highlight moves on the next UpdatePreviewPanel call.
        /// </summary>
        void SetPreview(string key)
        {
            if (key == previewKey) return;
            previewKey = key;
            Log.LogInfo("[TechCrosshair] 预览切换 → " + key);
        }

        void UpdatePreviewPanel()
        {
            // Builds lazily. pvGo stays null until hudGo exists, so this returns early until then.
            BuildPreviewPanel();
            if (pvGo == null) return;

            if (!pvGo.activeSelf) pvGo.SetActive(true);

            // Everything scales with screen height against 1080. At 720 lines s is about 0.667,
            // and at 480 lines the 0.444 result is raised to the 0.5 floor.
            float s = Screen.height / 1080f;
            if (s < 0.5f) s = 0.5f;

            float cellSize = 112f * s;
            float gap = 6f * s;
            float pad = 10f * s;
            float topBar = 28f * s;
            float coinRowH = 62f * s;

            // At s = 1: gridW = 3·112 + 2·6 = 348, panelW = 368, and panelH = 20 + 28 + 348 + 6 +
            // 62 = 464.
            float gridW = cellSize * 3f + gap * 2f;
            float panelW = pad * 2f + cellSize * 3f + gap * 2f;
            float panelH = pad * 2f + topBar + gridW + gap + coinRowH;
            pvRt.sizeDelta = new Vector2(panelW, panelH);

            // 按 CfgPvX/Y 百分比定位，并保持整个面板在屏幕内
            float curW = Screen.width;
            float curH = Screen.height;
            // The config values are percentages of the screen, clamped to 0..1. The centre is then
            // clamped so the panel plus a 6·s margin stays on screen. On a 1920-wide screen at s =
            // 1, halfW = 190, so px is kept within 190..1730.
            float px = curW * Mathf.Clamp01(CfgPvX.Value / 100f);
            float py = curH * Mathf.Clamp01(CfgPvY.Value / 100f);
            float halfW = panelW * 0.5f + 6f * s;
            float halfH = panelH * 0.5f + 6f * s;
            px = Mathf.Clamp(px, halfW, curW - halfW);
            py = Mathf.Clamp(py, halfH, curH - halfH);
            // The panel anchors at its parent's centre, so bottom-left screen pixels are shifted
            // by half the screen to become a centre offset.
            pvRt.anchoredPosition = new Vector2(px - curW * 0.5f, py - curH * 0.5f);

            if (pvTitle != null)
            {
                pvTitle.fontSize = (int)(15f * s);
                pvTitle.rectTransform.sizeDelta = new Vector2(panelW - pad * 2f, topBar);
                pvTitle.rectTransform.anchoredPosition = new Vector2(pad, panelH * 0.5f - pad - topBar * 0.5f);
            }

            // gridTop is the grid's upper edge relative to the panel centre. At s = 1 it is 232 −
            // 10 − 28 = 194.
            float gridTop = panelH * 0.5f - pad - topBar;
            string cur = previewKey ?? "revolver";

            for (int i = 0; i < PV_COUNT; i++)
            {
                int col = i % 3;
                int row = i / 3;
                // Row-major placement. For i = 4 at s = 1, col = 1 and row = 1, so cx = 10 + 118 +
                // 56 = 184 and cy = 194 − 118 − 56 = 20.
                float cx = pad + col * (cellSize + gap) + cellSize * 0.5f;
                float cy = gridTop - row * (cellSize + gap) - cellSize * 0.5f;
                bool on = PV_KEYS[i] == cur;

                pvBgRt[i].sizeDelta = new Vector2(cellSize, cellSize);
                pvBgRt[i].anchoredPosition = new Vector2(cx, cy);
                pvBg[i].color = on ? new Color(0.09f, 0.4f, 0.58f, 0.96f) : new Color(0.08f, 0.12f, 0.17f, 0.92f);

                // The icon texture is replaced only when GetTexture returns a different, non-null
                // texture. A null result keeps the previous one, which starts as the white
                // texture.
                Texture2D tex = GetTexture(PV_KEYS[i]);
                if (tex != null && pvIco[i].texture != tex) pvIco[i].texture = tex;
                RectTransform ir = pvIco[i].rectTransform;
                ir.sizeDelta = new Vector2(cellSize * 0.54f, cellSize * 0.54f);
                ir.anchoredPosition = new Vector2(0f, cellSize * 0.14f);
                Color ic = CurrentColor(PV_KEYS[i]);
                // The weapon's colour is kept, but unselected cells are dimmed to 0.68 alpha.
                ic.a = on ? 1f : 0.68f;
                pvIco[i].color = ic;

                Text l1 = pvLbl[i];
                if (l1 != null)
                {
                    l1.fontSize = (int)(15f * s);
                    l1.rectTransform.sizeDelta = new Vector2(cellSize, 20f * s);
                    // Both labels sit below the icon, at 24% and 40% of a cell below its centre,
                    // while the icon is raised 14% above it.
                    l1.rectTransform.anchoredPosition = new Vector2(cx, cy - cellSize * 0.24f);
                    l1.color = on ? new Color(0.85f, 0.98f, 1f, 1f) : new Color(0.7f, 0.8f, 0.88f, 0.88f);
                }
                Text l2 = pvLbl2[i];
                if (l2 != null)
                {
                    l2.fontSize = (int)(10f * s);
                    l2.rectTransform.sizeDelta = new Vector2(cellSize, 14f * s);
                    l2.rectTransform.anchoredPosition = new Vector2(cx, cy - cellSize * 0.4f);
                    l2.color = on ? new Color(0.72f, 0.92f, 1f, 0.95f) : new Color(0.5f, 0.62f, 0.72f, 0.72f);
                }
            }

            // v2.8.0：硬币标记预览行 —— 硬币标记图 + 名称 + 英文小字
            if (pvCoinBgRt != null)
            {
                float cw = panelW - pad * 2f;
                float cx = pad + cw * 0.5f;
                // 硬币条紧贴预览框底边
                float cy = -panelH * 0.5f + pad + coinRowH * 0.5f;
                pvCoinBgRt.sizeDelta = new Vector2(cw, coinRowH);
                pvCoinBgRt.anchoredPosition = new Vector2(cx, cy);

                // 图标：46 × 倍率 × 设置比例，且不超过硬币条高减去边距
                float icoAvail = coinRowH - 8f * s;
                // The size setting is a percentage clamped to 40..300%. At s = 1, icoAvail = 54,
                // so 100% gives min(54, 46) = 46 and 200% is capped at 54.
                float scv = Mathf.Clamp(CfgCoinMarkSize.Value / 100f, 0.4f, 3f);
                float side = Mathf.Min(icoAvail, 46f * s * scv);
                // A ±5% pulse on unscaled time at 4 rad/s (a period of about 1.57 s) keeps
                // animating while the game is paused. At its peak the icon can exceed icoAvail by
                // 5%.
                side *= 1f + 0.05f * Mathf.Sin(Time.unscaledTime * 4f);
                Texture2D ct = GetCoinMark();
                if (ct != null && pvCoinIco.texture != ct) pvCoinIco.texture = ct;
                RectTransform cir = pvCoinIco.rectTransform;
                cir.sizeDelta = new Vector2(side, side);
                // The icon is centred in a square slot icoAvail wide, starting 8·s in from the
                // row's left edge, so the chosen size does not move it.
                cir.anchoredPosition = new Vector2(-cw * 0.5f + 8f * s + icoAvail * 0.5f, 0f);
                pvCoinIco.color = new Color(1f, 1f, 1f, 0.95f);

                // 名称 + 英文小字
                float txtX = -cw * 0.5f + 8f * s + icoAvail + 12f * s;
                Text cn = pvCoinName;
                if (cn != null)
                {
                    cn.fontSize = (int)(15f * s);
                    cn.rectTransform.sizeDelta = new Vector2(cw * 0.6f, 18f * s);
                    cn.rectTransform.anchoredPosition = new Vector2(txtX, 8f * s);
                    cn.color = new Color(0.85f, 0.98f, 1f, 1f);
                }
                Text cs = pvCoinSub;
                if (cs != null)
                {
                    cs.fontSize = (int)(10f * s);
                    cs.rectTransform.sizeDelta = new Vector2(cw * 0.6f, 14f * s);
                    cs.rectTransform.anchoredPosition = new Vector2(txtX, -10f * s);
                    cs.color = new Color(0.5f, 0.62f, 0.72f, 0.8f);
                }
            }

            // 点格子选准心
            if (Input.GetMouseButtonDown(0))
            {
                Vector2 m = Input.mousePosition;
                for (int i = 0; i < PV_COUNT; i++)
                {
                    if (RectTransformUtility.RectangleContainsScreenPoint(pvBgRt[i], m))
                    {
                        SetPreview(PV_KEYS[i]);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// LateUpdate runs after all Update calls. While the panel is active, it unlocks and shows
        /// the cursor every frame, which overrides any relocking done earlier in the frame.
        /// </summary>
        void LateUpdate()
        {
            if (pvGo == null || !pvGo.activeSelf) return;
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
        }

        /// <summary>
        /// Returns null when gun, the weapon field or its GameObject value is missing. Otherwise it
        /// returns the key cached under the weapon object's instance id, or classifies the object
        /// once and caches the result.
        /// </summary>
        string ResolveWeaponKey()
        {
            if (gun == null) return null;
            object wo = fWeapon != null ? fWeapon.GetValue(gun) : null;
            GameObject wgo = wo as GameObject;
            if (wgo == null) return null;
            int id = wgo.GetInstanceID();
            string cached;
            if (goKeyCache.TryGetValue(id, out cached) && cached != null) return cached;
            string key = Classify(wgo);
            goKeyCache[id] = key;
            // Only a fresh classification raises kick to at least 0.35. Cache hits leave it
            // as it is.
            kick = Mathf.Max(kick, 0.35f);
            return key;
        }

        /// <summary>
        /// Tries, in order: the object's name, then each component's type name in component order,
        /// then the slot number read from gun. Logging happens whichever path decides the key.
        /// </summary>
        string Classify(GameObject go)
        {
            string nm = go.name ?? "";
            string k = ByName(nm);
            if (k == null)
            {
                try
                {
                    Component[] comps = go.GetComponents<Component>();
                    for (int i = 0; i < comps.Length; i++)
                    {
                        if (comps[i] == null) continue;
                        k = ByName(comps[i].GetType().Name);
                        if (k != null) break;
                    }
                }
                catch { }
            }
            if (k == null)
            {
                // A missing field or a non-int value leaves slot at 0, which maps to "revolver".
                // Slots 6 and above map to "default".
                int slot = 0;
                if (fSlot != null)
                {
                    object o2 = fSlot.GetValue(gun);
                    if (o2 is int) slot = (int)o2;
                }
                switch (slot)
                {
                    case 0: k = "revolver"; break;
                    case 1: k = "shotgun"; break;
                    case 2: k = "nailgun"; break;
                    case 3: k = "railcannon"; break;
                    case 4: k = "rocket"; break;
                    case 5: k = "arm"; break;
                    default: k = "default"; break;
                }
            }
            LogWeapon(go, k);
            return k;
        }

        /// <summary>
        /// Lowercases the text and returns the first rule that matches, so rule order decides
        /// overlaps. "RailcannonX" hits "rail" before "cannon" and gives "railcannon", not
        /// "rocket". "ShotgunHammer" gives "shotgun", and "RocketRevolver" gives "revolver".
        /// </summary>
        static string ByName(string raw)
        {
            if (raw == null) return null;
            string n = raw.ToLowerInvariant();
            if (n.Contains("revolver")) return "revolver";
            if (n.Contains("saw")) return "saw";
            if (n.Contains("shotgun") || n.Contains("pump")) return "shotgun";
            if (n.Contains("nail")) return "nailgun";
            if (n.Contains("rail")) return "railcannon";
            if (n.Contains("rocket") || n.Contains("cannon")) return "rocket";
            if (n.Contains("hammer") || n.Contains("jack")) return "hammer";
            if (n.Contains("punch") || n.Contains("feedback") || n.Contains("knuckle")) return "arm";
            if (n.Contains("whiplash") || n.Contains("hook")) return "arm";
            return null;
        }

        /// <summary>
        /// Holds the last "name|key" pair logged, so a repeat of the same pair in a row is skipped.
        /// </summary>
        string lastLogKey;

        /// <summary>
        /// Writes one line to the BepInEx log and appends the same details with a time of day to
        /// weapons.log under config/TechCrosshair, as UTF-8 without BOM. Failures to list
        /// components or to write the file are ignored.
        /// </summary>
        void LogWeapon(GameObject go, string key)
        {
            string sig = go.name + "|" + key;
            if (sig == lastLogKey) return;
            lastLogKey = sig;
            string comps = "";
            try
            {
                Component[] arr = go.GetComponents<Component>();
                for (int i = 0; i < arr.Length; i++)
                {
                    if (arr[i] == null) continue;
                    if (comps.Length > 0) comps += ",";
                    comps += arr[i].GetType().Name;
                }
            }
            catch { }
            Log.LogInfo("[TechCrosshair] 武器=" + go.name + " → " + key + " 组件[" + comps + "]");
            try
            {
                string dir = Path.Combine(Paths.ConfigPath, "TechCrosshair");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "weapons.log");
                File.AppendAllText(file,
                    DateTime.Now.ToString("HH:mm:ss") + "  " + go.name + "  ->  " + key + "  [" + comps + "]\r\n",
                    new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Returns the int read from gun through fVar. A missing field, a non-int value or an
        /// exception all give 0.
        /// </summary>
        int VariationIndex()
        {
            if (fVar == null) return 0;
            try { object o = fVar.GetValue(gun); if (o is int) return (int)o; } catch { }
            return 0;
        }

        /// <summary>
        /// Built once and cached under "fx_spread": a transparent TEX×TEX texture with four white
        /// radial ticks around (128, 128), from radius 92 to 112. For k = 1 the angle is 90°, which
        /// gives a tick from (128, 220) to (128, 240).
        /// </summary>
        Texture2D GetSpreadTicks()
        {
            Texture2D t;
            if (texCache.TryGetValue("fx_spread", out t) && t != null) return t;
            t = new Texture2D(TEX, TEX, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            Color[] px = new Color[TEX * TEX];
            for (int i = 0; i < px.Length; i++) px[i] = new Color(0f, 0f, 0f, 0f);
            Ctx c = new Ctx(px, TEX);
            c.SS = SS;
            float cx = 128f, cy = 128f;
            for (int k = 0; k < 4; k++)
            {
                float a = k * 90f * Mathf.Deg2Rad;
                float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                c.Line(cx + ca * 92f, cy + sa * 92f, cx + ca * 112f, cy + sa * 112f, 4.5f, Color.white);
            }
            t.SetPixels(px);
            // Apply with no mipmaps and without making the texture unreadable, so the pixel data
            // stays available.
            t.Apply(false, false);
            texCache["fx_spread"] = t;
            return t;
        }

        /// <summary>
        /// Same build-once-and-cache pattern as GetSpreadTicks, under "fx_hitmark". Here the four
        /// strokes are diagonal, 7 wide, at 45° plus k·90°. For k = 0, cos 45° ≈ 0.707 gives a
        /// stroke from about (153.5, 153.5) to (171.8, 171.8).
        /// </summary>
        Texture2D GetHitMark()
        {
            Texture2D t;
            if (texCache.TryGetValue("fx_hitmark", out t) && t != null) return t;
            t = new Texture2D(TEX, TEX, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            Color[] px = new Color[TEX * TEX];
            for (int i = 0; i < px.Length; i++) px[i] = new Color(0f, 0f, 0f, 0f);
            Ctx c = new Ctx(px, TEX);
            c.SS = SS;
            float cx = 128f, cy = 128f;
            for (int k = 0; k < 4; k++)
            {
                float a = (45f + k * 90f) * Mathf.Deg2Rad;
                float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                c.Line(cx + ca * 36f, cy + sa * 36f, cx + ca * 62f, cy + sa * 62f, 7f, Color.white);
            }
            t.SetPixels(px);
            t.Apply(false, false);
            texCache["fx_hitmark"] = t;
            return t;
        }

        // ---------- 自定义准心图片：目录 / 扫描 / 按武器键匹配 ----------
        // 迁移：把旧版 zz-TechCrosshair/crosshairs/ 目录里的图片搬到新位置 → config/TechCrosshair/crosshairs/
        //   并写入 UTF-8（无 BOM）的说明 txt
        static void MigrateImgDir()
        {
            // Copies .png, .jpg and .jpeg files from the plugin-folder crosshairs directory into
            // ImgDir. Files already present there are never overwritten, and a failed copy is
            // skipped without counting.
            string src = Path.Combine(BepInEx.Paths.PluginPath, "zz-TechCrosshair", "crosshairs");
            string dst = ImgDir();
            try
            {
                // Compares plain path strings, so migration is skipped only when both paths are
                // spelled the same way.
                if (Directory.Exists(src) && src != dst)
                {
                    string[] files = Directory.GetFiles(src);
                    int copied = 0;
                    for (int i = 0; i < files.Length; i++)
                    {
                        string ext = Path.GetExtension(files[i]).ToLowerInvariant();
                        if (ext != ".png" && ext != ".jpg" && ext != ".jpeg") continue;
                        string dest = Path.Combine(dst, Path.GetFileName(files[i]));
                        if (File.Exists(dest)) continue;
                        try { File.Copy(files[i], dest); copied++; } catch { }
                    }
                    if (copied > 0)
                    {
                        Log.LogInfo("[TechCrosshair] 已迁移 " + copied + " 张准心图到 " + dst + "（旧目录可手动删除）");
                    }
                }
                string readme = Path.Combine(dst, "说明 - Read Me.txt");
                // The readme is written only if it does not exist, so a user's edits survive.
                if (!File.Exists(readme)) File.WriteAllText(readme, IMG_README, new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                Log.LogWarning("[TechCrosshair] 图片目录迁移失败：" + e.GetType().Name);
            }
        }

        /// <summary>
        /// Creates the folder on every call as needed and ignores failures. The path is returned
        /// even if creation failed.
        /// </summary>
        static string ImgDir()
        {
            string d = Path.Combine(Paths.ConfigPath, "TechCrosshair", "crosshairs");
            try { if (!Directory.Exists(d)) Directory.CreateDirectory(d); } catch { }
            return d;
        }

        /// <summary>
        /// Case-insensitive only on the file side. The lowercased extension, dot included, must
        /// equal an IMG_EXT entry exactly, so those entries have to be lowercase with a leading
        /// dot.
        /// </summary>
        static bool IsImgFile(string p)
        {
            string ex = Path.GetExtension(p);
            if (string.IsNullOrEmpty(ex)) return false;
            ex = ex.ToLowerInvariant();
            for (int i = 0; i < IMG_EXT.Length; i++) if (IMG_EXT[i] == ex) return true;
            return false;
        }

        /// <summary>
        /// Returns bare file names, not paths, sorted ordinally ignoring case. Dot-prefixed names
        /// are skipped. On any directory error the list comes back empty and a warning is logged.
        /// </summary>
        static List<string> ImgFiles()
        {
            List<string> list = new List<string>();
            try
            {
                string[] all = Directory.GetFiles(ImgDir());
                Array.Sort(all, StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < all.Length; i++)
                {
                    string name = Path.GetFileName(all[i]);
                    if (name.StartsWith(".")) continue;
                    if (IsImgFile(all[i])) list.Add(name);
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("[TechCrosshair] 读图片目录失败：" + e.GetType().Name);
            }
            return list;
        }

        /// <summary>
        /// Rescans at most every 1.5 s of unscaled time unless force is true. Each scan clears the
        /// map and rebuilds it with every file name mapped to itself.
        /// </summary>
        void EnsureImgMap(bool force)
        {
            float now = Time.unscaledTime;
            if (!force && now < nextImgScan) return;
            nextImgScan = now + 1.5f;
            imgMap.Clear();
            List<string> files = ImgFiles();
            for (int i = 0; i < files.Count; i++)
                imgMap[files[i]] = files[i];
        }

        /// <summary>
        /// Returns null when images are turned off. Otherwise it tries key plus each IMG_EXT entry
        /// in order (a null key counts as "default"), returns the first match still on disk, and
        /// falls back to the configured file name, or null if none is set.
        /// </summary>
        string ImgFileFor(string key)
        {
            if (!CfgImgOn.Value) return null;
            EnsureImgMap(false);
            string k = (key == null ? "default" : key).ToLowerInvariant();
            for (int x = 0; x < IMG_EXT.Length; x++)
            {
                string src;
                if (imgMap.TryGetValue(k + IMG_EXT[x], out src))
                {
                    try
                    {
                        // The map may be up to 1.5 s old, so the file is checked again before its
                        // name is returned.
                        if (File.Exists(Path.Combine(ImgDir(), src))) return src;
                    }
                    catch { }
                }
            }
            // The fallback name is returned without checking that the file exists.
            if (!string.IsNullOrEmpty(CfgImgFile.Value)) return CfgImgFile.Value;
            return null;
        }

        /// <summary>
        /// Builds the status line shown in imgNameHeader: the current file with the folder count,
        /// or a hint when nothing is picked or the folder is empty. It adds the number of weapon
        /// keys that have a matching named image, then any pick message.
        /// </summary>
        void SyncImageHeader()
        {
            if (imgNameHeader == null) return;
            List<string> files = ImgFiles();
            string cur = CfgImgFile.Value;
            string head;
            if (!string.IsNullOrEmpty(cur) && File.Exists(Path.Combine(ImgDir(), cur)))
                head = "当前图片：" + cur + "（文件夹里共 " + files.Count + " 张）";
            else if (files.Count > 0)
                head = "当前图片：未选择（文件夹里共 " + files.Count + " 张，点「下一张」）";
            else
                head = "当前图片：没有图片（把 PNG 丢进 crosshairs 文件夹）";
            // 「按武器命名」的图先数一下给个提示
            int named = 0;
            // A weapon counts once even if images with several extensions exist for it. The count
            // uses imgMap from the last scan, not the fresh list.
            for (int i = 0; i < WKEYS.Length; i++)
            {
                for (int x = 0; x < IMG_EXT.Length; x++)
                {
                    string junk;
                    if (imgMap.TryGetValue(WKEYS[i] + IMG_EXT[x], out junk)) { named++; break; }
                }
            }
            if (named > 0) head = head + "　·　按武器命名 " + named + " 张";
            if (!string.IsNullOrEmpty(imgPickMsg)) head = head + "　·　" + imgPickMsg;
            try { imgNameHeader.text = head; } catch { }
        }

        /// <summary>
        /// Forces a rescan. If the configured file is not among the folder's files, it switches to
        /// the first file in sorted order and turns image mode on, or clears the choice when the
        /// folder is empty. It then rebuilds the textures and syncs the panel, header included.
        /// </summary>
        void RefreshImages()
        {
            List<string> files = ImgFiles();
            EnsureImgMap(true);
            string cur = CfgImgFile.Value;
            bool found = false;
            for (int i = 0; i < files.Count; i++) if (files[i] == cur) found = true;
            if (!found)
            {
                CfgImgFile.Value = files.Count > 0 ? files[0] : "";
                if (files.Count > 0) CfgImgOn.Value = true;
            }
            RefreshCrosshairTextures();
            imgPickMsg = files.Count > 0 ? "已刷新，找到 " + files.Count + " 张" : "文件夹是空的";
            SyncPanel();
            Log.LogInfo("[TechCrosshair] 图片列表刷新：" + files.Count + " 张，当前=" + (CfgImgFile.Value ?? ""));
        }

        /// <summary>
        /// Acts only when no file is chosen. It picks the first file in sorted order but, unlike
        /// RefreshImages, leaves CfgImgOn as it is.
        /// </summary>
        void EnsureImagePicked()
        {
            if (!string.IsNullOrEmpty(CfgImgFile.Value)) return;
            List<string> files = ImgFiles();
            if (files.Count > 0) CfgImgFile.Value = files[0];
            RefreshCrosshairTextures();
            SyncImageHeader();
        }
    }
}
