/*
 * Draws the charge and coin-marker parts of a crosshair overlay on a Unity UI canvas. Per-frame
 * updates read game state through reflection: the held weapon's charge field, a hit-stop timer and
 * the live coin tracks. Those values drive transparency, size and spin on a stack of RawImage and
 * radial-fill layers. The ring, bracket, dot and head textures are drawn once in white into pixel
 * arrays, cached in texCache by key, and tinted at runtime. Camera and component lookups are
 * cached and retried on fixed intervals so a missing object does not trigger a scene search every
 * frame.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace RendaVia
{
    public partial class TechCrosshair : BaseUnityPlugin
    {
        // 硬币命中开始计时
        private void TriggerCoinBurst(GameObject go)
        {
            // The burst time is set before anything can throw, so the burst still plays when the
            // camera or coin is missing; its position then stays at zero, the screen centre.
            coinBurstAt = Time.unscaledTime;
            Vector2 p = Vector2.zero;
            try
            {
                Camera cam = GetCam();
                if (cam != null && go != null)
                {
                    Vector3 sp = cam.WorldToScreenPoint(go.transform.position);
                    // A depth of 0.05 or less means the coin is at or behind the camera plane,
                    // where the projected x/y would be mirrored, so the burst stays centred
                    // instead.
                    if (sp.z > 0.05f)
                        p = new Vector2(sp.x - Screen.width * 0.5f, sp.y - Screen.height * 0.5f);
                }
            }
            catch { }
            coinBurstPos = p;
            // Max keeps a larger kick already in progress from being shortened.
            kick = Mathf.Max(kick, 0.9f); // 让准星本身也冲一下
        }

        // HitStop / 子弹时间判定
        private bool ReadHitStop()
        {
            // Both reflected members must have been resolved beforehand; without them hit-stop
            // always reads as off.
            if (timeCtrlType == null || fStop == null) return false;
            bool lost = false;
            // The cast to object catches a true null, while Unity's overloaded == also catches a
            // destroyed component; an exception is treated as lost too.
            try { lost = ((object)timeCtrl == null) || (timeCtrl == null); }
            catch { lost = true; }
            if (lost)
            {
                // The FindObjectOfType search runs at most once per second while the controller is
                // missing, and every frame in between reports no hit-stop.
                if (Time.realtimeSinceStartup < nextTimeCtrl) return false;
                nextTimeCtrl = Time.realtimeSinceStartup + 1f;
                try { UnityEngine.Object o = FindObjectOfType(timeCtrlType); timeCtrl = o as Component; }
                catch { }
                if (timeCtrl == null) return false;
            }
            try
            {
                object v = fStop.GetValue(timeCtrl);
                // Only a boxed float above 0.0001 counts as active, so a field of any other type
                // reads as false.
                return v is float && (float)v > 0.0001f;
            }
            catch { return false; }
        }

        // 主摄像机（缓存；丢失后最多每 2 秒重取一次）
        private Camera GetCam()
        {
            // Unity's == makes a destroyed camera compare equal to null, which sends a dead cache
            // down the refetch path.
            if (camCache != null) return camCache;
            // Between retries this returns null, so callers must handle a missing camera for up to
            // 2 seconds.
            if (Time.realtimeSinceStartup < nextCam) return null;
            nextCam = Time.realtimeSinceStartup + 2f;
            try { camCache = Camera.main; }
            catch { }
            return camCache;
        }

        // 硬币轨迹标记：取第一枚存活的硬币，把它投影到屏幕上标出方向（偏移夹到不超过屏幕短边 48%）
        private void UpdateCoinMark(float k, float alpha)
        {
            if (coinMark == null) return;
            if (!CfgCoinMark.Value)
            {
                coinMark.enabled = false;
                return;
            }
            GameObject bestGo = null;
            float bestLife = 0f;
            // The scan stops at the first live track in slot order, not at the newest or closest
            // coin.
            for (int i = 0; i < COIN_ROWS; i++)
            {
                CoinTrack t = coinTracks[i];
                if (!t.Alive || t.Obj == null) continue;
                bestGo = t.Obj;
                bestLife = t.Life;
                break;
            }
            float dx = 0f, dy = 0f, appear = 0f;
            bool tracking = false;
            if (bestGo != null)
            {
                Camera cam = GetCam();
                if (cam != null)
                {
                    // 把硬币的世界坐标投影进屏幕
                    Vector3 sp = Vector3.zero;
                    // If projection throws, sp stays zero, fails the depth test below, and the
                    // coin counts as not tracked.
                    try { sp = cam.WorldToScreenPoint(bestGo.transform.position); }
                    catch { }
                    if (sp.z > 0.05f)
                    {
                        dx = sp.x - Screen.width * 0.5f;
                        dy = sp.y - Screen.height * 0.5f;
                        // For example, at 1920x1080 the cap is 1080 * 0.48 = 518.4, so a coin at
                        // dx = 900, dy = 0 is pulled in to (518.4, 0) and the marker stays on
                        // screen pointing toward it.
                        float cap = Mathf.Min(Screen.width, Screen.height) * 0.48f;
                        float len = Mathf.Sqrt(dx * dx + dy * dy);
                        if (len > cap) { dx = dx / len * cap; dy = dy / len * cap; }
                        // 寿命接近 COIN_FLASH1 或 1 时高亮
                        float dFlash = Mathf.Min(Mathf.Abs(bestLife - COIN_FLASH1), Mathf.Abs(bestLife - COIN_FLASH2));
                        // appear peaks at 1 when life equals either target and falls linearly to 0
                        // at 0.1 away; life 0.95 is 0.05 from 1 and gives 0.5, unless it is nearer
                        // COIN_FLASH1.
                        appear = Mathf.Clamp01(1f - dFlash / 0.1f);
                        tracking = true;
                    }
                }
            }
            if (!tracking)
            {
                if (!CfgCoinMarkDebug.Value)
                {
                    coinMark.enabled = false;
                    return;
                }
                // 调试：没有硬币时让标记绕圈演示，方便调大小
                float ph = Time.unscaledTime * 1.1f;
                // An ellipse of 170 by 120 units scaled by k, one loop about every 5.7 seconds.
                dx = Mathf.Cos(ph) * 170f * k;
                dy = Mathf.Sin(ph) * 120f * k;
                appear = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3f);
                tracking = true;
            }
            // appear blends the tint from pale blue at 0 to amber at 1.
            Color rc = Color.Lerp(new Color(0.72f, 0.90f, 1f), new Color(1f, 0.85f, 0.36f), appear);
            float scale = 1f + 0.1f * Mathf.Sin(Time.unscaledTime * 12f) * appear; // 随高亮跳动
            coinMark.enabled = true;
            coinMark.texture = GetCoinMark(); // 首次需要时生成
            // Worked size: with k = 1, a pulse scale of 1 and CfgCoinMarkSize 150, the factor is
            // 1.5 and the marker is 87 px; the setting is clamped to 0.4 to 3 times the base.
            float sizePx = 58f * k * scale * Mathf.Clamp(CfgCoinMarkSize.Value / 100f, 0.4f, 3f);
            coinMarkRt.sizeDelta = new Vector2(sizePx, sizePx);
            coinMarkRt.anchoredPosition = new Vector2(dx, dy);
            coinMarkRt.localEulerAngles = new Vector3(0f, 0f, Time.unscaledTime * 40f);
            // Even at appear 0 the marker keeps 45% of the passed alpha, rising to 95% at full
            // highlight.
            rc.a = Mathf.Clamp01(alpha * (0.45f + 0.5f * appear));
            coinMark.color = rc;
        }

        // 内部调试：CfgCoinMarkDebug 打开时，每 1.8 秒通过反射调用当前 Revolver 的 ThrowCoin 扔一枚硬币，
        // 用来检验轨迹标记在真实轨迹上的表现。
        private void DebugThrowCoin()
        {
            if (!CfgCoinMarkDebug.Value) return;
            if (Time.unscaledTime < nextDbgCoin) return;
            // The timer advances before any lookup, so a failed attempt also waits the full 1.8
            // seconds.
            nextDbgCoin = Time.unscaledTime + 1.8f;
            try
            {
                if (fWeapon == null || gun == null) return;
                GameObject w = fWeapon.GetValue(gun) as GameObject;
                if (w == null) return;
                Component[] comps = w.GetComponents<Component>();
                for (int i = 0; i < comps.Length; i++)
                {
                    Component c = comps[i];
                    // Components are matched by type name only, and the loop stops at the first
                    // Revolver even when it has no ThrowCoin method.
                    if (c == null || c.GetType().Name != "Revolver") continue;
                    MethodInfo m = c.GetType().GetMethod("ThrowCoin",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    // Invoking with no arguments only succeeds for a parameterless ThrowCoin; any
                    // exception is swallowed by the catch below.
                    if (m != null) m.Invoke(c, null);
                    break;
                }
            }
            catch { }
        }

        // 蓄力进度读取：返回是否处于蓄力状态 + 0..1 进度值
        private bool ReadCharge(out float v)
        {
            v = 0f;

            GameObject wep = null;
            try { if (fWeapon != null && gun != null) wep = fWeapon.GetValue(gun) as GameObject; }
            catch { }
            if (wep == null) return false;

            // The reflected field lookup is cached per weapon instance ID, so switching weapons
            // forces a rescan.
            int id = wep.GetInstanceID();
            // While no charge field has been found on the current weapon, the scan is retried at
            // most once per second instead of every frame.
            if (id != chgCompId || (chgField == null && Time.unscaledTime > chgRetryAt))
            {
                chgCompId = id;
                chgRetryAt = Time.unscaledTime + 1f;
                // Old bindings are cleared first so a failed scan cannot leave the previous
                // weapon's field attached to this one.
                chgComp = null; chgField = null; chgGate = null; chgDiv = 1f;
                try
                {
                    Component[] comps = wep.GetComponents<Component>();
                    for (int i = 0; i < comps.Length; i++)
                    {
                        Component c = comps[i];
                        if (c == null) continue;
                        string tn = c.GetType().Name;
                        string fName, gName; float div;
                        // ChargeSpec decides per component type name which value field, optional
                        // gate field and divisor to use; components it rejects are skipped.
                        if (!ChargeSpec(tn, out fName, out gName, out div)) continue;
                        Type t = c.GetType();
                        FieldInfo f = t.GetField(fName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (f == null) continue;
                        chgComp = c; chgField = f; chgDiv = div;
                        // A gate name with no matching field leaves chgGate null, and the value is
                        // then read ungated.
                        if (gName != null) chgGate = t.GetField(gName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        break;
                    }
                }
                catch { }
            }
            if (chgField == null || chgComp == null) return false;

            try
            {
                if (chgGate != null)
                {
                    object g = chgGate.GetValue(chgComp);
                    // A gate that is missing or not a bool also counts as not charging.
                    if (!(g is bool) || !(bool)g) return false; // 门控为假：当前未在蓄力
                }
                object val = chgField.GetValue(chgComp);
                float raw = 0f;
                // Only int and float values are read; any other type gives a raw value of 0 but
                // still returns true with progress 0.
                if (val is int) raw = (int)val;
                else if (val is float) raw = (float)val;
                // Example: raw 50 with a divisor of 100 gives 0.5. The 0.0001 floor avoids
                // division by zero, and the clamp caps overcharge at 1.
                v = Mathf.Clamp01(raw / Mathf.Max(0.0001f, chgDiv));
                return true;
            }
            catch { return false; }
        }

        // 蓄力反馈：背景四角 bracket、主环、反向旋转的次环、底轨，以及随进度径向填充的扇段、轨道点和进度头；
        // 满槽时整体提亮、闪烁并触发一次指数回落的脉冲。
        private void UpdateChargeFx(string key, float baseSize, float alpha, Color wc)
        {
            if (chgRing == null) return;

            float tgt = 0f;
            float vv;
            // When the debug sweep is on it overrides the real reading and ping-pongs progress
            // between 0 and 1, one way about every 1.8 seconds.
            if (CfgChg.Value) { if (ReadCharge(out vv)) tgt = vv; }
            if (CfgChgDebug.Value) tgt = Mathf.PingPong(Time.unscaledTime * 0.55f, 1f);

            // 入场快、松手慢
            float rate = tgt > chgShown ? 5.5f : 4f;
            // chgShown eases toward the target; at 60 fps that is about 0.092 per frame rising and
            // 0.067 falling, so the rings do not snap on release.
            chgShown = Mathf.MoveTowards(chgShown, tgt, Time.unscaledDeltaTime * rate);
            // Below 0.015 every layer is hidden and none of the state below is touched, so
            // chgReadyAt keeps its last value until charge shows again.
            if (chgShown <= 0.015f) { HideCharge(); return; }

            float sc = Mathf.Clamp(CfgChgScale.Value / 100f, 0.4f, 3f);
            float spin = Mathf.Clamp(CfgChgSpin.Value / 100f, 0f, 3f);
            baseSize *= sc;
            alpha = Mathf.Clamp01(alpha * Mathf.Clamp(CfgChgAlpha.Value / 100f, 0f, 2f));

            float cr = Mathf.Clamp01(chgShown);
            // Values of 0.97 and above count as full, so the easing tail does not hold back the
            // full effects.
            bool full = cr >= 0.97f;
            float gpulse = 0f; // 满槽一次性脉冲（指数回落）
            if (full)
            {
                // chgReadyAt is -1 whenever not full, so the timestamp and the 0.3 kick fire only
                // on the first full frame.
                if (chgReadyAt < 0f) { chgReadyAt = Time.unscaledTime; kick = Mathf.Max(kick, 0.3f); }
                // The pulse starts at 1 and decays as exp(-4.2 * elapsed), about 0.12 after half a
                // second.
                gpulse = Mathf.Exp(-(Time.unscaledTime - chgReadyAt) * 4.2f);
            }
            else chgReadyAt = -1f;

            float t = Time.unscaledTime;
            float flick = Mathf.Sin(t * 13f);
            // sin(13t) swings roughly twice a second, remapped from -1..1 to 0..1 for the flicker
            // multipliers used only while full.
            float fk = 0.5f + 0.5f * flick; // 0..1 不稳定闪烁（满槽时）
            // The weapon colour is saturated by Vivid and then pulled toward white by 0.35
            // times the charge.
            Color baseC = Color.Lerp(Vivid(wc), Color.white, cr * 0.35f);
            if (full) baseC = Color.Lerp(baseC, key == "hammer" || key == "saw" ? new Color(0.95f, 0.98f, 1f) : new Color(1f, 0.88f, 0.52f), 0.9f);
            // 近战武器（hammer/saw）的蓄力环略大、转得更慢
            bool melee = key == "hammer" || key == "saw";
            float sizeK = melee ? 1.12f : 1f;
            float spinK = melee ? 0.55f : 1f;

            // ---- 背景基底：四角 bracket ----
            float brSize = baseSize * (2.6f - 0.4f * cr) * sizeK;
            Color brC = baseC;
            // While full, alpha is multiplied by a flicker between 0.82 and 1; otherwise the
            // factor is exactly 1.
            brC.a = Mathf.Clamp01(alpha * (0.26f + 0.44f * cr) + 0.30f * gpulse) * (full ? 0.82f + 0.18f * fk : 1f);
            // The bracket does not spin; it rocks by sin(1.6 * spin * t) degrees with an amplitude
            // that grows from 1.2 to 3 as charge rises.
            SetChgLayer(chgBr, chgBrRt, GetTechBracket(), brSize, (Mathf.Sin(t * 1.6f * spin) * (1.2f + 1.8f * cr)) * spinK, brC);

            // ---- 主环：外框 + 装饰弧，随蓄力渐入 ----
            float ringSize = baseSize * (2.5f - 0.22f * cr) * sizeK * (full ? 1f + 0.015f * flick : 1f);
            Color ringC = baseC;
            ringC.a = Mathf.Clamp01(alpha * (0.40f + 0.55f * cr) + 0.35f * gpulse) * (full ? 0.8f + 0.2f * fk : 1f);
            // The rotation angle is time times a rate of 60 + 520 * cr^2 degrees, so the rate
            // climbs steeply near full, up to 580 at cr = 1 with spin 1.
            SetChgLayer(chgRing, chgRingRt, GetTechRing(), ringSize, t * (60f + 520f * cr * cr) * spinK * spin, ringC);

            // ---- 次纹理环：虚线小弧，反向旋转 ----
            float ring2Size = baseSize * (1.42f - 0.06f * cr) * sizeK;
            Color ring2C = baseC;
            ring2C.a = Mathf.Clamp01(alpha * (0.14f + 0.40f * cr) + 0.30f * gpulse);
            // The negative sign turns this ring the other way from the main ring.
            SetChgLayer(chgRing2, chgRing2Rt, GetTechRing2(), ring2Size, -t * (46f + 260f * cr * cr) * spinK * spin, ring2C);

            // ---- 中层：空心轨道底轨 ----
            float arcSize = baseSize * 1.98f * sizeK * (full ? 1f + 0.012f * flick : 1f);
            Color arcC = baseC;
            arcC.a = Mathf.Clamp01(alpha * (0.20f + 0.16f * cr)); // 底轨，蓄力越高越亮
            // The base track is never rotated, so the fills and the head bound below line up with
            // its ticks and studs.
            SetChgLayer(chgArc, chgArcRt, GetChargeTrack(), arcSize, 0f, arcC);

            // 随进度径向填充的扇段、轨道点与进度头
            BindRadial(chgSeg, "chg_seg", GetChargeSeg());
            chgSeg.enabled = true;
            // fillAmount reveals the segment ring in proportion to charge, uncovering the 13°
            // segments drawn by GetChargeSeg as it fills.
            chgSeg.fillAmount = Mathf.Clamp01(cr);
            chgSegRt.sizeDelta = new Vector2(arcSize, arcSize);
            chgSegRt.anchoredPosition = Vector2.zero;
            chgSegRt.localEulerAngles = Vector3.zero;
            Color segC = baseC;
            segC.a = Mathf.Clamp01(alpha * (0.55f + 0.45f * cr) + 0.45f * gpulse) * (full ? 0.85f + 0.15f * fk : 1f);
            chgSeg.color = segC;

            BindRadial(chgDots, "chg_dots", GetChargeDots());
            chgDots.enabled = true;
            // The dots share the segments' size and fill, so each of the 8 dots appears as the
            // fill sweeps past it.
            chgDots.fillAmount = Mathf.Clamp01(cr);
            chgDotsRt.sizeDelta = new Vector2(arcSize, arcSize);
            chgDotsRt.anchoredPosition = Vector2.zero;
            chgDotsRt.localEulerAngles = Vector3.zero;
            Color dotC = baseC;
            dotC.a = Mathf.Clamp01(alpha * (0.60f + 0.40f * cr) + 0.5f * gpulse);
            chgDots.color = dotC;

            BindRadial(chgHead, "chg_head", GetChargeHead());
            chgHead.enabled = true;
            chgHead.fillAmount = 1f;
            // 0.5 * 0.78 = 0.39 of the layer size, the same fraction as the segment radius (CANVAS
            // * 0.39), so the head rides on the segment arc.
            float hr = arcSize * 0.5f * 0.78f;
            // In UI space, where y points up, cr = 0 puts the head at 90°, the top; cr = 0.25
            // gives 0°, the right, so it moves clockwise with the fill.
            float ha = ((90f - 360f * cr) * Mathf.Deg2Rad);
            chgHeadRt.sizeDelta = new Vector2(arcSize * 0.17f, arcSize * 0.17f);
            chgHeadRt.anchoredPosition = new Vector2(Mathf.Cos(ha) * hr, Mathf.Sin(ha) * hr);
            chgHeadRt.localEulerAngles = Vector3.zero;
            Color headC = Color.Lerp(baseC, Color.white, 0.55f);
            headC.a = Mathf.Clamp01(alpha * (0.75f + 0.25f * cr) + 0.45f * gpulse);
            chgHead.color = headC;
        }

        // 蓄力图层的同款更新：纹理按需取用，旋转/缩放参数自己传进来
        private void SetChgLayer(RawImage img, RectTransform rt, Texture2D tex, float size, float rotZ, Color col)
        {
            if (img == null) return;
            // A missing texture hides the layer, because a RawImage with no texture draws a solid
            // rectangle.
            if (tex == null) { img.enabled = false; return; } // 缺贴图就当不存在处理，别退化成实心白斑
            img.enabled = true;
            // The texture is only reassigned when it differs.
            if (img.texture != tex) img.texture = tex;
            rt.sizeDelta = new Vector2(size, size);
            rt.anchoredPosition = Vector2.zero;
            rt.localEulerAngles = new Vector3(0f, 0f, rotZ);
            img.color = col;
        }

        // 蓄力辅助：调亮武器颜色
        private static Color Vivid(Color c)
        {
            // Weighted luminance with weights 0.3 / 0.59 / 0.11.
            float l = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
            // Each channel is pushed 1.55x further from that gray and clamped; for (1, 0.5, 0.5),
            // l = 0.65, r becomes 1 and g and b become about 0.42. Alpha is kept.
            return new Color(Mathf.Clamp01(l + (c.r - l) * 1.55f), Mathf.Clamp01(l + (c.g - l) * 1.55f), Mathf.Clamp01(l + (c.b - l) * 1.55f)) { a = c.a };
        }

        // ----- 程序合成的蓄力贴图（白色绘制，运行时着色） -----

        // 主环贴图：内外细线 + 4 段装饰弧 + 定位弧 + 4 个刻度
        private Texture2D GetTechRing()
        {
            Texture2D cached;
            // The cached != null test catches a texture Unity has destroyed, which is then rebuilt
            // and replaces the cache entry.
            if (texCache.TryGetValue("chg_ring", out cached) && cached != null) return cached;
            Texture2D tex = new Texture2D(320, 320, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            Color[] p = new Color[320 * 320];
            // Every pixel is cleared to transparent first, so only the drawn shapes show.
            for (int i = 0; i < p.Length; i++) p[i] = new Color(0, 0, 0, 0);
            Ctx ctx = new Ctx(p, 320);
            // 128 is 0.4 of the 320 px canvas, centred at 160.
            float R = 128f;

            ctx.Circle(160, 160, 153.92f, 1.2f, new Color(1, 1, 1, 0.11f)); // 外圈细线
            ctx.Circle(160, 160, 111.2f, 1f, new Color(1, 1, 1, 0.06f));
            for (int i = 0; i < 4; i++)
            {
                // Arcs start at 14°, 104°, 194° and 284° and each spans 62°, leaving 28° gaps;
                // each is drawn as a wide faint glow under a narrow bright stroke.
                float s = 14f + i * 90f;
                ctx.Arc(160, 160, R, 8.5f, s, s + 62f, new Color(1, 1, 1, 0.14f));
                ctx.Arc(160, 160, R, 4f, s, s + 62f, new Color(1, 1, 1, 0.8f));
            }
            // 定位弧（0°）+ 渐隐尾迹
            ctx.Arc(160, 160, R, 7.6f, 0f, 26f, new Color(1, 1, 1, 1f));
            // Two short fading arcs trail the 0° marker on the negative side, at 30% and then 14%
            // opacity.
            ArcRing(ctx, 160, 160, R, 5.6f, -12f, 0f, new Color(1, 1, 1, 0.30f));
            ArcRing(ctx, 160, 160, R, 4.6f, -24f, -12f, new Color(1, 1, 1, 0.14f));
            for (int k = 0; k < 4; k++)
            {
                float a = k * 90f * Mathf.Deg2Rad;
                // The sine is negated because pixel rows run opposite to the math y-axis.
                float cs = Mathf.Cos(a), sn = -Mathf.Sin(a);
                // Tick marks run from 0.72 to 0.94 of the half size, that is from 115.2 to 150.4
                // px out from the centre.
                ctx.Line(160 + cs * 160f * 0.72f, 160 + sn * 160f * 0.72f, 160 + cs * 160f * 0.94f, 160 + sn * 160f * 0.94f, 2.4f, new Color(1, 1, 1, 0.55f));
            }
            // Apply without mipmaps; the pixel array is discarded after upload.
            tex.SetPixels(p); tex.Apply(false, false);
            texCache["chg_ring"] = tex;
            return tex;
        }

        // 次纹理环：12 段虚线小弧，每 3 段一段加长加粗
        private Texture2D GetTechRing2()
        {
            Texture2D cached;
            if (texCache.TryGetValue("chg_ring2", out cached) && cached != null) return cached;
            Texture2D tex = new Texture2D(192, 192, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            Color[] p = new Color[192 * 192];
            for (int i = 0; i < p.Length; i++) p[i] = new Color(0, 0, 0, 0);
            Ctx ctx = new Ctx(p, 192);
            float R = 192 * 0.5f - 192 * (0.5f * 0.225f); // = 74.4
            for (int i = 0; i < 12; i++)
            {
                // Arcs 0, 3, 6 and 9 are the emphasised ones, at 15° long, against 11° for the
                // others.
                bool tick = i % 3 == 0; // 每 3 弧一段加粗
                float s = i * 30f + 5f; // 每 30° 一弧
                float len = tick ? 15f : 11f;
                ctx.Arc(96, 96, R, tick ? 7.5f : 5f, s, s + len, new Color(1, 1, 1, tick ? 0.20f : 0.08f));
                ctx.Arc(96, 96, R, tick ? 3.2f : 2.1f, s, s + len, new Color(1, 1, 1, tick ? 0.95f : 0.55f));
            }
            tex.SetPixels(p); tex.Apply(false, false);
            texCache["chg_ring2"] = tex;
            return tex;
        }

        // 四角 bracket：每角 L 形折角（暗底 + 亮线）+ 角点圆 + 末端短横
        private Texture2D GetTechBracket()
        {
            Texture2D cached;
            if (texCache.TryGetValue("chg_br", out cached) && cached != null) return cached;
            Texture2D tex = new Texture2D(320, 320, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            Color[] p = new Color[320 * 320];
            for (int i = 0; i < p.Length; i++) p[i] = new Color(0, 0, 0, 0);
            Ctx ctx = new Ctx(p, 320);
            float Rk = 115.2f;  // 角点到中心的偏移
            float leg = 36.8f;  // 折角边长
            float st = 4.6f;    // 亮线线宽
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sy = -1; sy <= 1; sy += 2)
                {
                    // Corner points land at 160 ± 115.2, that is 44.8 or 275.2, on each axis; the
                    // legs run back toward the centre by 36.8 px.
                    float cr0 = 320f * 0.5f + sx * Rk, cr1 = 320f * 0.5f + sy * Rk;
                    // The dark underlay is 2.4 times the stroke width, 11.04 px, drawn first so
                    // the bright line sits on top of it.
                    ctx.Line(cr0, cr1, cr0 - sx * leg, cr1, st * 2.4f, new Color(1, 1, 1, 0.12f)); // 暗底
                    ctx.Line(cr0, cr1, cr0, cr1 - sy * leg, st * 2.4f, new Color(1, 1, 1, 0.12f));
                    ctx.Line(cr0, cr1, cr0 - sx * leg, cr1, st, new Color(1, 1, 1, 1f));
                    ctx.Line(cr0, cr1, cr0, cr1 - sy * leg, st, new Color(1, 1, 1, 1f));
                    ctx.Disc(cr0, cr1, 3.2f, new Color(1, 1, 1, 1f)); // 角点实心圆
                    // End caps are short 5.2 px strokes across the end of each leg.
                    ctx.Line(cr0 - sx * leg, cr1 - 2.6f, cr0 - sx * leg, cr1 + 2.6f, 2f, new Color(1, 1, 1, 0.6f)); // 末端短横
                    ctx.Line(cr0 - 2.6f, cr1 - sy * leg, cr0 + 2.6f, cr1 - sy * leg, 2f, new Color(1, 1, 1, 0.6f));
                }
            tex.SetPixels(p); tex.Apply(false, false);
            texCache["chg_br"] = tex;
            return tex;
        }

        // ---- 中层底轨：内外两圈细线 + 24 个刻度 + 8 个圆形轨栓 ----
        private Texture2D GetChargeTrack()
        {
            Texture2D cached;
            if (texCache.TryGetValue("chg_track", out cached) && cached != null) return cached;
            Texture2D tex = new Texture2D(CANVAS, CANVAS, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            Color[] p = new Color[CANVAS * CANVAS];
            for (int i = 0; i < p.Length; i++) p[i] = new Color(0, 0, 0, 0);
            Ctx ctx = new Ctx(p, CANVAS);
            float pr = CANVAS * 0.39f;   // = 99.84 内轨
            float pr2 = 113.28f;         // 外轨
            ctx.Circle(CANVAS * 0.5f, CANVAS * 0.5f, pr, 2.2f, new Color(1, 1, 1, 0.13f));
            ctx.Circle(CANVAS * 0.5f, CANVAS * 0.5f, pr2, 1.4f, new Color(1, 1, 1, 0.09f));
            for (int i = 0; i < CHARGE_STEPS; i++) // 轨道刻度
            {
                // Ticks are 15° apart starting at 90°, matching the segment positions in
                // GetChargeSeg.
                float a = (90f - i * 15f) * Mathf.Deg2Rad;
                float x = Mathf.Cos(a), y = Mathf.Sin(a);
                // Each tick spans 9 px either side of the inner track radius.
                ctx.Line(128 + x * (pr - 9f), 128 - y * (pr - 9f), 128 + x * (pr + 9f), 128 - y * (pr + 9f), 1.3f, new Color(1, 1, 1, 0.16f));
            }
            for (int i = 0; i < 8; i++) // 圆形轨栓
            {
                // The 8 studs sit every 45° on the outer track, in the same places GetChargeDots
                // puts its dots, so lit dots cover the stud outlines.
                float a = (90f - i * 45f) * Mathf.Deg2Rad;
                float x = CANVAS * 0.5f + Mathf.Cos(a) * pr2, y = CANVAS * 0.5f - Mathf.Sin(a) * pr2;
                ctx.Circle(x, y, 3.4f, 1.4f, new Color(1, 1, 1, 0.20f));
            }
            tex.SetPixels(p); tex.Apply(false, false); texCache["chg_track"] = tex;
            return tex;
        }

        // ---- 扇段贴图：24 段弧（每段 13°，从上方顺时针排列），配合径向填充随蓄力显示 ----
        private Texture2D GetChargeSeg()
        {
            Texture2D cached;
            if (texCache.TryGetValue("chg_seg", out cached) && cached != null) return cached;
            Texture2D tex = new Texture2D(CANVAS, CANVAS, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            Color[] p = new Color[CANVAS * CANVAS];
            for (int i = 0; i < p.Length; i++) p[i] = new Color(0, 0, 0, 0);
            Ctx ctx = new Ctx(p, CANVAS);
            float pr = CANVAS * 0.39f; // = 99.84
            for (int i = 0; i < CHARGE_STEPS; i++)
            {
                // Each 15° step holds a 13° segment ending at the step angle, leaving a 2° gap
                // between neighbours.
                float end = 90f - i * 15f, start = end - 13f;
                ArcRing(ctx, 128, 128, pr, 9f, start, end, new Color(1, 1, 1, 0.14f)); // 外层柔光
                ArcRing(ctx, 128, 128, pr, 4.2f, start, end, new Color(1, 1, 1, 1f));
            }
            tex.SetPixels(p); tex.Apply(false, false); texCache["chg_seg"] = tex;
            return tex;
        }

        // 轨道点：8 个带光晕的亮点
        private Texture2D GetChargeDots()
        {
            Texture2D cached;
            if (texCache.TryGetValue("chg_dots", out cached) && cached != null) return cached;
            Texture2D tex = new Texture2D(CANVAS, CANVAS, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            Color[] p = new Color[CANVAS * CANVAS];
            for (int i = 0; i < p.Length; i++) p[i] = new Color(0, 0, 0, 0);
            Ctx ctx = new Ctx(p, CANVAS);
            float pr = 113.28f; // 与外轨同半径
            for (int i = 0; i < 8; i++)
            {
                float a = (90f - i * 45f) * Mathf.Deg2Rad;
                float x = CANVAS * 0.5f + Mathf.Cos(a) * pr, y = CANVAS * 0.5f - Mathf.Sin(a) * pr;
                // A faint 7 px halo under a solid 3.8 px core.
                ctx.Disc(x, y, 7f, new Color(1, 1, 1, 0.28f));
                ctx.Disc(x, y, 3.8f, new Color(1, 1, 1, 1f));
            }
            tex.SetPixels(p); tex.Apply(false, false); texCache["chg_dots"] = tex;
            return tex;
        }

        // 进度头：三层同心圆点
        private Texture2D GetChargeHead()
        {
            Texture2D cached;
            if (texCache.TryGetValue("chg_head", out cached) && cached != null) return cached;
            // The texture is 64 px and displayed at 0.17 of the track size, so its detail holds up
            // when scaled down.
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            Color[] p = new Color[64 * 64];
            for (int i = 0; i < p.Length; i++) p[i] = new Color(0, 0, 0, 0);
            Ctx ctx = new Ctx(p, 64);
            ctx.Disc(32, 32, 20f, new Color(1, 1, 1, 0.22f)); // 外层光晕
            ctx.Disc(32, 32, 13f, new Color(1, 1, 1, 0.45f)); // 中层光环
            ctx.Disc(32, 32, 7.5f, new Color(1, 1, 1, 1f));    // 亮芯
            tex.SetPixels(p); tex.Apply(false, false); texCache["chg_head"] = tex;
            return tex;
        }
    }
}
