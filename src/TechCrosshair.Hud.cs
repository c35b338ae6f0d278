/*
 * Drives a crosshair overlay pinned to the screen centre, frame by frame. UpdateHud picks a weapon
 * key and sizes the crosshair from screen height and settings, tints it, then runs each effect
 * updater on its own centre-anchored image: charge, nail spin and heat, hit-stop burst, rail beam,
 * coin burst, coin bar and mark, movement spread and hit marker. The effects share timestamp
 * fields such as hitAt, railAt, coinBurstAt and hitMarkAt, plus the kick value, and fade them by
 * Time.unscaledTime so they keep animating while the game time is stopped. Harmony postfixes
 * forward enemy damage and death to the instance in main, which records a hit-marker tier; health
 * comes from reflection on the game's NewMovement type. When no crosshair is wanted, debug toggles
 * can still play single effects; otherwise HideCharge and HideExtras reset their state.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PluginConfig;

namespace RendaVia
{
    public partial class TechCrosshair : BaseUnityPlugin
    {
        /// <summary>
        /// EnsureHud must run first so the images exist. Every branch below must either update or
        /// hide each extra image, or a stale image stays on screen.
        /// </summary>
        void UpdateHud()
        {
            EnsureHud();
            //RGB 流光：每帧缓慢旋转色相
            if (CfgRainbow.Value)
            {
                // CfgRainbowSpeed is a percent: 100 gives rsp 1, so the phase advances 0.17 per
                // second, a full hue cycle in about 5.9 s; rsp is clamped to 0.1..5.
                float rsp = Mathf.Clamp(CfgRainbowSpeed.Value / 100f, 0.1f, 5f);
                // Repeat wraps the phase into [0,1), so it never grows without bound.
                rainbowPhase = Mathf.Repeat(rainbowPhase + Time.unscaledDeltaTime * 0.17f * rsp, 1f);
            }
            //每帧恢复被禁用/隐藏的 HUD
            if (hudGo != null && !hudGo.activeSelf) hudGo.SetActive(true);
            // Because this runs every frame, anything that disables the HUD object or its canvas
            // is undone on the next frame.
            if (hudCanvas != null && !hudCanvas.enabled) hudCanvas.enabled = true;
            //设置菜单预览面板：由 CfgPreview 独立控制
            bool preview = CfgPreview.Value;
            // The cursor state is saved only on the first preview frame; the pvCursorSaved flag
            // stops later frames from overwriting it.
            if (preview)
            {
                UpdatePreviewPanel();
                //保存一次光标状态，关闭预览时恢复
                if (!pvCursorSaved) { pvCursorSaved = true; pvOldLock = Cursor.lockState; pvOldVisible = Cursor.visible; }
            }
            else
            {
                if (pvGo != null && pvGo.activeSelf) pvGo.SetActive(false);
                // Restores the saved lock state and visibility once, and clears the flag so the
                // next preview saves afresh.
                if (pvCursorSaved) { pvCursorSaved = false; Cursor.lockState = pvOldLock; Cursor.visible = pvOldVisible; }
            }
            //仅在 timeScale≈0（菜单 / 暂停）时隐藏；撞击停顿期间保持显示
            bool hitStopNow = ReadHitStop();
            // Shows only if preview or on is set, game time runs (timeScale above 0.001) or a
            // hit-stop is active, and gun exists unless previewing. For example, a pause with
            // timeScale 0 and no hit-stop hides it.
            bool wantsCross = (preview || on)
                && (Time.timeScale > 0.001f || hitStopNow)
                && (preview || gun != null);
            string key = null; Texture2D tex = null;
            if (wantsCross)
            {
                if (preview)
                {   //预览展示当前武器，无则回退为 revolver
                    // previewKey is cached from the first preview frame and UpdateHud never clears
                    // it, so the preview keeps that weapon.
                    if (previewKey == null) previewKey = ResolveWeaponKey();
                    if (previewKey == null) previewKey = "revolver";
                    key = previewKey;
                }
                else key = ResolveWeaponKey();
                //某武器类型被禁用 → 不显示（预览始终展示）
                if (key != null && !preview && !WeaponOn(key)) wantsCross = false;
                if (wantsCross && key != null) tex = GetTexture(key);
                // A null texture, including the one left when key is null, also hides the
                // crosshair.
                if (tex == null) wantsCross = false;
            }
            crossImg.enabled = wantsCross;
            // The ring is switched off every frame and switched back on below only while kick is
            // above 0.02.
            ringImg.enabled = false;
            if (!wantsCross)
            {
                // Only the images are hidden; hitMarkAt and spreadK keep their values.
                if (hitMarkImg != null) hitMarkImg.enabled = false; if (spreadImg != null) spreadImg.enabled = false;
                // The coin bar debug draws with the revolver key even with no crosshair, using the
                // same screen-height and scale factor as kk.
                if (CfgCoinDebug.Value) UpdateCoinBar("revolver", BASE_PX * 0.74f * (Screen.height / 1080f * (CfgScale.Value / 100f)), (Screen.height / 1080f * (CfgScale.Value / 100f)), CfgOpacity.Value / 100f);
                else if (coinGo != null && coinGo.activeSelf) coinGo.SetActive(false);
                //CfgChgDebug 不受武器/timeScale 限制
                if (CfgChgDebug.Value)
                {
                    // Alternates every 3 s: unscaledTime 7.5 gives 1.5 mod 6, so revolver; 10
                    // gives 4, so hammer.
                    string ck = (Time.unscaledTime % 6f) < 3f ? "revolver" : "hammer";
                    UpdateChargeFx(ck, BASE_PX * Factor(ck) * (Screen.height / 1080f * (CfgScale.Value / 100f)), CfgOpacity.Value / 100f, CurrentColor(ck));
                }
                else HideCharge();
                //各调试开关不受武器/timeScale 限制，独立播放对应动效
                if (CfgNailDebug.Value || CfgHitDebug.Value || CfgCoinMarkDebug.Value || CfgRailDebug.Value || CfgCoinHitDebug.Value)
                {
                    // Scale relative to a 1080-pixel-high screen: 1440 high at CfgScale 100 gives
                    // 1.333.
                    float kkW = Screen.height / 1080f * (CfgScale.Value / 100f);
                    float baseSizeW = BASE_PX * 0.74f * kkW;
                    float alphaW = CfgOpacity.Value / 100f;
                    if (CfgNailDebug.Value) UpdateNailFx("nailgun", baseSizeW, alphaW, CurrentColor("nailgun"));
                    if (CfgHitDebug.Value) UpdateHitFx(baseSizeW, alphaW, CurrentColor("revolver"), false);
                    if (CfgCoinMarkDebug.Value) UpdateCoinMark(kkW, alphaW);
                    if (CfgRailDebug.Value) UpdateRailFx(baseSizeW, alphaW, CurrentColor("railcannon"));
                    if (CfgCoinHitDebug.Value) UpdateCoinBurst(kkW, alphaW);
                }
                else HideExtras();
            }
            else
            {
                // For example, 2160 high at CfgScale 50 gives kk = 2 × 0.5 = 1.
                float kk = Screen.height / 1080f * (CfgScale.Value / 100f);
                float baseSize = BASE_PX * Factor(key) * kk;
                float alpha = CfgOpacity.Value / 100f;
                Color wc = CurrentColor(key);
                // hpRatio refreshes at most every 0.2 s; between polls hp holds the last value.
                PollHp();
                float hp = hpRatio;
                // The debug health swings between 0.12 and 0.22 to exercise the warning.
                if (CfgHpDebug.Value) hp = 0.17f + 0.05f * Mathf.Sin(Time.unscaledTime * 1.7f);
                float hpWarn = 0f;
                if (CfgHpWarn.Value)
                {
                    // The threshold percent is clamped to 5..95 before it becomes a ratio.
                    float thr = Mathf.Clamp(CfgHpThr.Value, 5, 95) / 100f;    //*最小5%
                    // hpWarn rises linearly from 0 at the threshold to 1 at zero health: thr 0.3
                    // and hp 0.15 give 0.5.
                    hpWarn = Mathf.Clamp01((thr - hp) / Mathf.Max(0.01f, thr));
                }
                // The 1.25 factor makes the red tint complete at hpWarn 0.8; hpWarn 0.5 blends
                // 62.5% red.
                if (hpWarn > 0f) wc = Color.Lerp(wc, new Color(1f, 0.26f, 0.24f), Mathf.Clamp01(hpWarn * 1.25f));
                UpdateChargeFx(key, baseSize, alpha, wc);
                UpdateNailFx(key, baseSize, alpha, wc);
                // UpdateHitFx can raise kick on a hit-stop rising edge, so it must run before k is
                // read below for the recoil to appear in the same frame.
                UpdateHitFx(baseSize, alpha, wc, hitStopNow);
                UpdateRailFx(baseSize, alpha, wc);
                UpdateCoinBurst(kk, alpha);
                // With fxOn false the recoil term is zero, so size, angle, alpha flash and ring
                // all ignore kick.
                float k = fxOn ? kick : 0f;
                float fire = FireStrength(key);
                // CfgFxPow is a percent clamped to 0.5..3 times.
                float fxMul = Mathf.Clamp(CfgFxPow.Value / 100f, 0.5f, 3f);
                //后坐回弹按 CfgFxPow 缩放；充能时略微收缩
                float size = baseSize * (1f + 0.13f * fxMul * k * fire) * (1f - 0.055f * Mathf.Clamp01(chgShown));
                // The wobble amplitude is scaled by k, so the rotation dies out as kick decays.
                float angle = k > 0f ? Mathf.Sin(k * 16f) * 3.2f * fxMul * k * fire : 0f;
                // The pulse frequency rises from 7 to 14 rad/s as hpWarn goes from 0 to 1.
                float hpPulse = hpWarn > 0.01f ? Mathf.Sin(Time.unscaledTime * (7f + 7f * hpWarn)) : 0f;       //危险脉动：尺寸脉冲，高危时加旋转抖动
                // Adds at most 3.5% size, at full warning and pulse peak.
                if (hpWarn > 0f) size *= 1f + 0.035f * hpWarn * (0.5f + 0.5f * hpPulse);
                // The jitter starts only above 0.6, peaking at 0.4 × 3.2 = 1.28 degrees.
                if (hpWarn > 0.6f) angle += hpPulse * (hpWarn - 0.6f) * 3.2f;
                // shownTex tracks the current texture, so it is reassigned only on a weapon
                // change.
                if (shownTex != tex) { crossImg.texture = tex; shownTex = tex; }
                crossRt.sizeDelta = new Vector2(size, size);
                crossRt.anchoredPosition = Vector2.zero;     //锚点固定在屏幕中心
                //钉枪/锯的准星随 nailAngle 旋转
                float rot = ((key == "nailgun" || key == "saw" || CfgNailDebug.Value) ? -nailAngle : 0f);
                crossRt.localEulerAngles = new Vector3(0f, 0f, angle + rot);
                //原图着色模式下保持白色（危险时仍着色）；透明度叠加后坐闪光、充能与危险脉冲
                bool origCol = ImgFileFor(key) != null && CfgImgColor.Value;
                Color cc = origCol && hpWarn < 0.02f ? Color.white : wc;
                // The summed alpha is clamped, so flash, charge and pulse terms saturate at fully
                // opaque.
                cc.a = Mathf.Clamp01(alpha + 0.35f * fxMul * k + 0.10f * Mathf.Clamp01(chgShown) + 0.12f * hpWarn * (0.5f + 0.5f * hpPulse));
                crossImg.color = cc;
                if (k > 0.02f)
                {
                    Texture2D ring = GetRing(wc);
                    if (ring != null)
                    {
                        // With fxMul 1 the ring grows from 1.02 to 1.64 times the base size as k
                        // falls from 1 to 0.
                        float rs = baseSize * (1.02f + 0.62f * fxMul * (1f - k));
                        ringImg.enabled = true; ringImg.texture = ring;
                        ringRt.sizeDelta = new Vector2(rs, rs);
                        ringRt.anchoredPosition = Vector2.zero;
                        // Alpha follows k squared, so it fades faster than the ring grows: k 0.5
                        // gives 0.1375.
                        Color rc = wc; rc.a = Mathf.Clamp01(k * k * 0.55f * fire * fxMul);
                        ringImg.color = rc;
                    }
                }
                UpdateCoinBar(key, baseSize, kk, alpha);
                UpdateCoinMark(kk, alpha);
                UpdateSpreadShown(baseSize, wc, alpha);      //随移动速度扩散的刻度
                UpdateHitMarkShown(baseSize);
            }
        }

        //按武器类型启停
        bool WeaponOn(string key)
        {
            // A null config array or a key missing from WKEYS counts as enabled; WKEYS and
            // CfgWeaponOn share indices.
            if (CfgWeaponOn == null) return true;
            for (int k = 0; k < WKEYS.Length; k++) if (WKEYS[k] == key) return CfgWeaponOn[k].Value;
            return true;
        }
        float PlayerSpeed()
        {
            // Speed is estimated from camera movement between frames, kept in camPrev and
            // camPrevOk.
            Camera mc = GetCam();
            if (mc == null) return 0f;
            Vector3 p = mc.transform.position;     //比较相机位移估算速度
            // The first sample only records the position and reports 0.
            if (!camPrevOk) { camPrev = p; camPrevOk = true; return 0f; }
            float d = Vector3.Distance(p, camPrev); camPrev = p;
            // A jump over 6 units in one frame reports 0, but camPrev is already updated, so the
            // next frame measures from the new spot.
            if (d > 6f) return 0f;                 //瞬移，地图载入
            // The floor on dt prevents division by zero on a zero-length frame.
            float dt = Mathf.Max(Time.unscaledDeltaTime, 0.0001f);
            return d / dt;
        }

        //速度扩散刻度：移动速度超过 12 时扩大，最多约 +28%
        void UpdateSpreadShown(float baseSize, Color wc, float alpha)
        {
            // Disabling resets spreadK, so re-enabling starts from no spread.
            if (!CfgSpread.Value) { spreadK = 0f; if (spreadImg != null) spreadImg.enabled = false; return; }
            float spd = PlayerSpeed();
            // Speed 39.5 gives (39.5 − 12) / 55 = 0.5.
            float targetK = Mathf.Clamp01((spd - 12f) / 55f);   //约~12左右启动, ~67左右锁最大
            // Exponential smoothing that does not depend on frame rate: at 60 fps each frame
            // closes about 14% of the gap.
            spreadK = Mathf.Lerp(spreadK, targetK, 1f - Mathf.Exp(-9f * Time.unscaledDeltaTime));
            // Below 0.02 the ticks hide, so a nearly settled value does not leave a faint image.
            if (spreadK < 0.02f || spreadImg == null) { if (spreadImg != null) spreadImg.enabled = false; return; }
            Texture2D st = GetSpreadTicks();
            if (st == null) { spreadImg.enabled = false; return; }
            spreadImg.enabled = true;
            if (spreadImg.texture != st) spreadImg.texture = st;
            float s = baseSize * (1f + 0.28f * spreadK);
            spreadRt.sizeDelta = new Vector2(s, s);
            spreadRt.anchoredPosition = Vector2.zero;
            // At full spread the ticks reach 60% of the configured opacity.
            Color sc = wc; sc.a = Mathf.Clamp01(alpha * 0.60f * spreadK);
            spreadImg.color = sc;
        }

        //通过反射读取 NewMovement 的 hp / maxHp，得出血量比例
        void PollHp()
        {
            float now = Time.unscaledTime;
            if (now < nextNm) return;     //节流：每 200 毫秒
            nextNm = now + 0.2f;
            // The lookup runs only while nmType is null, so a missing NewMovement type is retried
            // on each throttled poll.
            if (nmType == null && gameAsm != null)
            {
                nmType = gameAsm.GetType("NewMovement");
                if (nmType != null)
                {
                    fHp = nmType.GetField("hp", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    fMaxHp = nmType.GetField("maxHp", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    // Falls back to a field named health when hp is absent.
                    if (fHp == null) fHp = nmType.GetField("health", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (!nmLogged) { nmLogged = true; Log.LogInfo("[TechCrosshair] 血量字段 hp=" + (fHp != null ? fHp.Name : "无") + " maxHp=" + (fMaxHp != null ? fMaxHp.Name : "无")); }
                }
            }
            if (nmType == null) return;
            if (nmComp == null)
            {
                // The component is cached; a destroyed Unity component compares equal to null, so
                // a new search follows. Exceptions leave it null to retry.
                try { nmComp = UnityEngine.Object.FindObjectOfType(nmType) as Component; } catch { nmComp = null; }
            }
            if (nmComp == null || fHp == null) return;
            try
            {
                object v = fHp.GetValue(nmComp); if (v == null) return;
                // Convert.ToSingle accepts integer or float field types.
                float h = Convert.ToSingle(v);
                float mx = 100f;
                // The maximum defaults to 100 and is floored at 1 to avoid dividing by zero.
                if (fMaxHp != null) { object mv = fMaxHp.GetValue(nmComp); if (mv != null) mx = Mathf.Max(1f, Convert.ToSingle(mv)); }
                // For example, h 150 with maxHp 100 raises mx to 150, giving ratio 1.
                if (h > mx) mx = h;       //保险：比例不超过 1
                float ratio = Mathf.Clamp01(h / mx);
                //连续读到 0 才更新，避免短暂的 0 值
                if (ratio <= 0.001f)
                {
                    hpZeroHits++;
                    // At the 0.2 s poll rate, a zero is accepted only on the third consecutive
                    // reading, about 0.4 s after the first.
                    if (hpZeroHits < 3) return;     //前两次零值忽略
                }
                else hpZeroHits = 0;
                hpRatio = ratio;
            }
            catch { }
        }

        /// <summary>
        /// hitMarkAt and hitMarkTier come from EnemyHurt and UpgradeHitMark. The marker grows from
        /// 0.74 to 1.06 times the base size while alpha falls linearly from 0.95.
        /// </summary>
        void UpdateHitMarkShown(float baseSize)      //命中标记：0.32 秒内放大并淡出；爆头黄色，击杀红色
        {
            if (hitMarkImg == null) return;
            float t = Time.unscaledTime - hitMarkAt;
            if (t < 0f || t > 0.32f) { hitMarkImg.enabled = false; return; }
            Texture2D hm = GetHitMark();
            if (hm == null) { hitMarkImg.enabled = false; return; }
            float fade = 1f - t / 0.32f;
            hitMarkImg.enabled = true;
            if (hitMarkImg.texture != hm) hitMarkImg.texture = hm;
            float hs = baseSize * (0.74f + 0.32f * (1f - fade));
            hitMarkRt.sizeDelta = new Vector2(hs, hs);
            hitMarkRt.anchoredPosition = Vector2.zero;
            Color hc = HitMarkColor(hitMarkTier);
            hc.a = Mathf.Clamp01(0.95f * fade);
            hitMarkImg.color = hc;
        }
        static Color HitMarkColor(int tier)          //* 0=白 正常, 1=黄 爆头, 2=红 击杀
        {
            if (tier == 2) return new Color(1f, 0.34f, 0.32f);
            if (tier == 1) return new Color(1f, 0.80f, 0.30f);
            return new Color(0.95f, 0.97f, 1f);
        }

        //命中源：EnemyIdentifier.DeliverDamage 后置补丁；critMultiplier>1 视为爆头，已死亡视为击杀
        void EnemyHurt(float critMultiplier, object eid)
        {
            if (!CfgHitmark.Value) return;
            //节流：35 毫秒内只记一次
            if (Time.unscaledTime < hitMarkNext) return;
            bool kill = false;
            // Reads the dead flag through the reflected field; any failure, including a non-bool
            // value, leaves kill false.
            try { if (fEidDead != null && eid != null) kill = (bool)fEidDead.GetValue(eid); } catch { }
            // Kill outranks crit: critMultiplier 1.5 on a living enemy gives 1, on a dead one 2.
            hitMarkTier = kill ? 2 : (critMultiplier > 1.01f ? 1 : 0);
            hitMarkAt = Time.unscaledTime;
            // Hits within the next 35 ms are dropped entirely, kills included.
            hitMarkNext = Time.unscaledTime + 0.035f;
        }
        void UpgradeHitMark()                        //死亡源：0.2 秒内的命中标记升级为击杀
        {
            // Only a death within 0.2 s of the last marker upgrades it and restarts its 0.32 s
            // fade; otherwise a death shows nothing.
            if (Time.unscaledTime - hitMarkAt > 0.20f) return;
            hitMarkTier = 2;
            hitMarkAt = Time.unscaledTime;
        }
        static void OnEnemyDeliverDamage(object __instance, float critMultiplier)   //Harmony 后置：DeliverDamage
        {
            if (main == null) return;
            // Exceptions are swallowed so they never propagate into the patched game method.
            try { main.EnemyHurt(critMultiplier, __instance); } catch { }
        }
        static void OnEnemyDeath(object __instance)  //Harmony：敌人死亡
        {
            if (main == null) return;
            try { main.UpgradeHitMark(); } catch { }
        }

        //各武器的充能字段、门控字段与归一化除数
        static bool ChargeSpec(string typeName, out string field, out string gate, out float div)
        {
            // The out values are set before the switch so they are defined when the method returns
            // false for an unknown type.
            field = null; gate = null; div = 1f;
            switch (typeName)
            {
                // field names the charge value, gate an optional boolean field name (null where
                // none is given), and div the divisor named for that weapon.
                case "Revolver": field = "pierceCharge"; gate = "chargingPierce"; div = 100f; return true;
                case "Railcannon": field = "altCharge"; div = 5f; return true;
                case "Shotgun": field = "primaryCharge"; div = 3f; return true;
                case "ShotgunHammer": field = "swingCharge"; gate = "chargingSwing"; div = 1f; return true;
                case "RocketLauncher": field = "cbCharge"; div = 1f; return true;
            }
            return false;
        }
        void HideCharge()
        {
            // chgReadyAt -1 is the not-ready sentinel.
            chgShown = 0f; chgReadyAt = -1f;       //复位充能显示状态，进菜单/换武器不残留旧进度
            if (chgBr != null) chgBr.enabled = false;
            if (chgRing != null) chgRing.enabled = false;
            if (chgRing2 != null) chgRing2.enabled = false;
            if (chgArc != null) chgArc.enabled = false;
            if (chgSeg != null) chgSeg.enabled = false;
            if (chgDots != null) chgDots.enabled = false;
            if (chgHead != null) chgHead.enabled = false;
        }

        void HideExtras()
        {
            // Resetting spin and heat stops a later frame from resuming the old animation.
            nailSpinVel = 0f; nailHeat = 0f;       //复位钉枪转速与热量
            if (nailRot != null) nailRot.enabled = false;
            if (nailHeatImg != null) nailHeatImg.enabled = false;
            if (hitImg != null) hitImg.enabled = false;
            if (coinMark != null) coinMark.enabled = false;
            if (railSq != null) railSq.enabled = false;
            if (railBeamH != null) railBeamH.enabled = false;
            if (railBeamV != null) railBeamV.enabled = false;
            if (coinBurst != null) coinBurst.enabled = false;
        }
        void UpdateNailFx(string key, float baseSize, float alpha, Color wc)
        {
            //钉枪/锯：转速驱动准星与转子旋转，热量以径向填充显示
            bool isGun = (key == "nailgun" || key == "saw");
            float dt = Time.unscaledDeltaTime;
            // Disabled with debug off: spin and heat are zeroed and both images hidden.
            if (!CfgNail.Value && !CfgNailDebug.Value) { nailSpinVel = 0f; nailHeat = 0f; if (nailRot != null) nailRot.enabled = false; if (nailHeatImg != null) nailHeatImg.enabled = false; return; }
            // The debug spin swings between 530 and 1770 and the heat between 0.1 and 1.0.
            if (CfgNailDebug.Value) { nailSpinVel = 1150f + 620f * Mathf.Sin(Time.unscaledTime * 1.7f); nailHeat = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 0.9f); isGun = true; }   //调试：模拟转速与热量
            else
            {
                // Spin decays by 820 per second, so 1500 reaches 0 in about 1.8 s; heat at 0.62
                // per second drains from 1 in about 1.6 s.
                nailSpinVel = Mathf.MoveTowards(nailSpinVel, 0f, dt * 820f);     //转速与热量逐渐衰减
                nailHeat = Mathf.MoveTowards(nailHeat, 0f, dt * 0.62f);
            }
            nailAngle += nailSpinVel * dt;
            // 36000 is 100 full turns, and 1.35 × 36000 is 135 turns, so resetting to 0 causes no
            // visible jump on the crosshair or the rotor.
            if (nailAngle > 36000f || nailAngle < -36000f) nailAngle = 0f;

            // A spin of 1500 or more counts as full speed.
            float t = Mathf.Clamp01(nailSpinVel / 1500f);
            // For other weapons the images hide, but spin and heat keep decaying.
            if (!isGun || (t < 0.02f && nailHeat < 0.02f)) { if (nailRot != null) nailRot.enabled = false; if (nailHeatImg != null) nailHeatImg.enabled = false; return; }

            if (t > 0.02f)
            {
                nailRot.enabled = true; nailRot.texture = GetNailRotor();
                // The rotor spans 1.7 to 1.82 times the base size as spin rises.
                float ns = baseSize * (1.7f + 0.12f * t);
                nailRotRt.sizeDelta = new Vector2(ns, ns); nailRotRt.anchoredPosition = Vector2.zero;
                nailRotRt.localEulerAngles = new Vector3(0f, 0f, -nailAngle * 1.35f);   //转子以 1.35 倍角度旋转
                // Alpha runs from 0.22 to 1.07 times opacity and is clamped to 1 at high spin.
                Color rc = Color.Lerp(Vivid(wc), Color.white, 0.10f); rc.a = Mathf.Clamp01(alpha * (0.22f + 0.85f * t));   //透明度随转速增加
                nailRot.color = rc;
            }
            else nailRot.enabled = false;

            if (nailHeat > 0.02f)
            {
                BindRadial(nailHeatImg, "chg_seg", GetChargeSeg()); nailHeatImg.enabled = true;
                // Heat is drawn as a radial fill amount from 0 to 1.
                nailHeatImg.fillAmount = Mathf.Clamp01(nailHeat);
                float hs = baseSize * 1.26f;
                nailHeatRt.sizeDelta = new Vector2(hs, hs); nailHeatRt.anchoredPosition = Vector2.zero; nailHeatRt.localEulerAngles = Vector3.zero;
                //热量色：绿色渐变到橙色，高热时偏白
                Color heatC = Color.Lerp(Vivid(new Color(0.55f, 1f, 0.34f)), new Color(1f, 0.42f, 0.10f), Mathf.Clamp01(nailHeat));
                // Whitening grows with heat squared, reaching 18% at full heat.
                heatC = Color.Lerp(heatC, Color.white, 0.18f * nailHeat * nailHeat);
                heatC.a = Mathf.Clamp01(alpha * (0.35f + 0.62f * nailHeat));
                nailHeatImg.color = heatC;
            }
            else nailHeatImg.enabled = false;
        }
        //撞击停顿反馈：hitStop 上升沿触发扩散圆环，0.62 秒淡出
        void UpdateHitFx(float baseSize, float alpha, Color wc, bool hitStopNow)
        {
            bool stopNow = hitStopNow;
            if (CfgHitDebug.Value)
            {
                //调试：每 1.4 秒模拟 0.22 秒撞击停顿
                float ph = Time.unscaledTime % 1.4f;
                // Debug hit-stop is true for the first 0.22 s of every 1.4 s, giving one rising
                // edge per cycle.
                stopNow = ph < 0.22f;
            }
            // hitWas keeps the last state, so only the transition into hit-stop restarts the
            // burst; kick is raised to at least 0.62.
            if (stopNow && !hitWas) { hitAt = Time.unscaledTime; kick = Mathf.Max(kick, 0.62f); }   //上升沿：重新计时并给出后坐
            hitWas = stopNow;
            if (hitImg == null) return;
            // hitAt below 0 means no burst is running.
            if (hitAt < 0f) { hitImg.enabled = false; return; }
            float e = Time.unscaledTime - hitAt;                 //使用 unscaledTime，撞击停顿期间照常播放
            // With CfgHitStop off the image stays hidden, yet kick was still raised above; hitAt
            // clears only after 0.62 s.
            if (e >= 0.62f || !CfgHitStop.Value) { if (e >= 0.62f) hitAt = -1f; hitImg.enabled = false; return; }
            float u = e / 0.62f;
            // The square root makes early growth fast: u 0.25 gives 1.05 + 0.64 = 1.69 times the
            // base size.
            float hs = baseSize * (1.05f + 1.28f * Mathf.Sqrt(u));
            Color hc = Color.Lerp(Color.white, wc, 0.32f);
            // Alpha may start at 1.25 times opacity before clamping and falls slightly faster than
            // linear.
            hc.a = Mathf.Clamp01(Mathf.Pow(1f - u, 1.2f) * alpha * 1.25f);
            hitImg.enabled = true; hitImg.texture = GetHitBurst();
            hitRt.sizeDelta = new Vector2(hs, hs); hitRt.anchoredPosition = Vector2.zero;
            hitRt.localEulerAngles = new Vector3(0f, 0f, 24f * u);   //小幅旋转
            hitImg.color = hc;
        }

        //电磁炮：方框收缩 + 十字光束闪光，0.46 秒
        void UpdateRailFx(float baseSize, float alpha, Color wc)
        {
            if (railSq == null) return;
            // Debug re-fires the shot every 1.15 s; railAt is set by the same clock.
            if (CfgRailDebug.Value) { if (Time.unscaledTime > nextRailDbg) { railAt = Time.unscaledTime; nextRailDbg = Time.unscaledTime + 1.15f; } }
            else if (!CfgRail.Value) { railAt = -1f; railSq.enabled = false; railBeamH.enabled = false; railBeamV.enabled = false; return; }
            if (railAt < 0f) { railSq.enabled = false; railBeamH.enabled = false; railBeamV.enabled = false; return; }
            float e = Time.unscaledTime - railAt;
            if (e >= 0.46f) { railAt = -1f; railSq.enabled = false; railBeamH.enabled = false; railBeamV.enabled = false; return; }
            float u = Mathf.Clamp01(e / 0.46f);
            float w = 1f - u; float ease = 1f - w * w;   //EaseOutQuad
            // The square shrinks from 2.45 to 1.30 times the base size: at u 0.5, ease 0.75 gives
            // about 1.59.
            float s = baseSize * (2.45f - 1.15f * ease);
            railSq.enabled = true; railSq.texture = GetRailSquare();
            railSqRt.sizeDelta = new Vector2(s, s); railSqRt.anchoredPosition = Vector2.zero;
            railSqRt.localEulerAngles = new Vector3(0f, 0f, 32f * (1f - ease));   //小幅倾斜
            Color rc = Color.Lerp(Color.white, Vivid(wc), 0.42f); rc.a = Mathf.Clamp01(alpha * w * w * 1.75f);
            railSq.color = rc;
            //十字光束：0.16 秒内变细淡出
            {
                // The beams last only the first 0.16 s of the 0.46 s effect.
                float blt = Mathf.Clamp01(e / 0.16f);
                float bw = 1f - blt; float beam = Mathf.Clamp01(bw * bw * alpha * 0.72f);
                if (beam > 0.01f)
                {
                    // Thickness narrows from 7 to 2.4 units and is not multiplied by the scale
                    // factor.
                    float bt = 2.4f + 4.6f * (1f - blt);
                    Color bc = Color.Lerp(Color.white, Vivid(wc), 0.30f); bc.a = beam;
                    railBeamH.enabled = true; railBeamH.texture = Texture2D.whiteTexture;
                    railBeamHRt.sizeDelta = new Vector2(Screen.width * 1.25f, bt); railBeamHRt.anchoredPosition = Vector2.zero; railBeamHRt.localEulerAngles = Vector3.zero;
                    railBeamH.color = bc;
                    railBeamV.enabled = true; railBeamV.texture = Texture2D.whiteTexture;
                    railBeamVRt.sizeDelta = new Vector2(bt, Screen.height * 1.25f); railBeamVRt.anchoredPosition = Vector2.zero; railBeamVRt.localEulerAngles = Vector3.zero;
                    railBeamV.color = bc;
                }
                else { railBeamH.enabled = false; railBeamV.enabled = false; }
            }
        }
        //硬币命中爆闪：0.52 秒扩散、旋转并淡出
        void UpdateCoinBurst(float k, float alpha)
        {
            if (coinBurst == null) return;
            // Debug bursts re-fire every 1.15 s and are reset to the screen centre.
            if (CfgCoinHitDebug.Value) { if (Time.unscaledTime > nextCoinBurstDbg) { coinBurstAt = Time.unscaledTime; coinBurstPos = Vector2.zero; nextCoinBurstDbg = Time.unscaledTime + 1.15f; } }
            else if (!CfgCoinHit.Value) { coinBurstAt = -1f; coinBurst.enabled = false; return; }
            if (coinBurstAt < 0f) { coinBurst.enabled = false; return; }
            float e = Time.unscaledTime - coinBurstAt;
            if (e >= 0.52f) { coinBurstAt = -1f; coinBurst.enabled = false; return; }
            float u = Mathf.Clamp01(e / 0.52f); float w = 1f - u; float ease = 1f - w * w;   //EaseOutQuad
            // Here k is the screen scale factor, not kick: the burst grows from 92 to 342 times
            // it.
            float s = k * (92f + 250f * ease);
            coinBurst.enabled = true; coinBurst.texture = GetCoinBurst();
            // coinBurstPos offsets the burst from the centre, unlike the other effects.
            coinBurstRt.sizeDelta = new Vector2(s, s); coinBurstRt.anchoredPosition = coinBurstPos;
            coinBurstRt.localEulerAngles = new Vector3(0f, 0f, -72f * u);
            // The colour shifts from pale cream to orange over the burst while alpha falls with w
            // squared.
            Color cc = Color.Lerp(new Color(1f, 0.96f, 0.80f), new Color(1f, 0.70f, 0.16f), u);
            cc.a = Mathf.Clamp01(alpha * w * w * 1.4f);
            coinBurst.color = cc;
        }

    }
}
