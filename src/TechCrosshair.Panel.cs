/*
 * Turns the crosshair settings into a short, checked share code and back, applies the built-in
 * presets, and builds the in-game PluginConfigurator panel that calls these actions. A share code
 * is made in three steps: ShareValues collects every shared setting as an int, BuildShareCode
 * joins them with commas, Base64url-encodes the text and appends a three-character checksum.
 * ApplyShareCode reverses those steps, checks each one, and clamps every value into its slider
 * range. Code applies and presets both end with RefreshCrosshairTextures and SyncPanel, which drop
 * cached textures and push the shared fields (shareCodeText, shareCodeMsg, shareCodeOk) back into
 * the panel widgets. SweepConfiggy is polled repeatedly and uses reflection to remove the
 * duplicate pages that Configgy generates for this plugin.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using HarmonyLib;
using PluginConfig.API;
using PluginConfig.API.Fields;
using PluginConfig.API.Decorators;

namespace RendaVia
{
    public partial class TechCrosshair : BaseUnityPlugin
    {
        // ---------------- 分享码 ----------------
        private void FillShare30(int[] v)
        {
            // Each slot index here is part of the code format, and ApplyShare30 reads the same
            // indices, so moving one breaks every code already shared. Bools are stored as 1 or 0.
            v[0] = CfgOutline.Value ? 1 : 0;
            v[1] = CfgOutlineW.Value;
            v[2] = CfgScale.Value;
            v[3] = CfgThickness.Value;
            v[4] = CfgOpacity.Value;
            v[5] = CfgDot.Value ? 1 : 0;
            v[6] = CfgUniform.Value ? 1 : 0;
            v[7] = CfgCustom.Value ? 1 : 0;
            v[8] = CfgColorR.Value;
            v[9] = CfgColorG.Value;
            v[10] = CfgColorB.Value;
            v[11] = CfgRainbow.Value ? 1 : 0;
            v[12] = CfgRainbowSpeed.Value;
            v[13] = CfgFx.Value ? 1 : 0;
            v[14] = CfgFxPow.Value;
            v[15] = CfgChg.Value ? 1 : 0;
            v[16] = CfgChgScale.Value;
            v[17] = CfgChgAlpha.Value;
            v[18] = CfgChgSpin.Value;
            v[19] = CfgNail.Value ? 1 : 0;
            v[20] = CfgHitStop.Value ? 1 : 0;
            v[21] = CfgRail.Value ? 1 : 0;
            v[22] = CfgCoinHit.Value ? 1 : 0;
            v[23] = CfgCoin.Value ? 1 : 0;
            v[24] = CfgCoinBarScale.Value;
            v[25] = CfgCoinLand.Value ? 1 : 0;
            v[26] = CfgCoinHold.Value;
            v[27] = CfgCoinMark.Value ? 1 : 0;
            v[28] = CfgCoinMarkSize.Value;
            v[29] = CfgCoinMarkThick.Value;
        }

        /// <summary>
        /// Builds the full value array: the first thirty slots from FillShare30, then hit marker,
        /// spread, one slot per weapon from index 32, image settings and the low-HP warning. The
        /// array length comes from SHARE_COUNT2, which ApplyShareCode also expects for the newer
        /// tag.
        /// </summary>
        private int[] ShareValues()
        {
            int[] v = new int[SHARE_COUNT2];
            FillShare30(v);
            v[SHARE_COUNT] = CfgHitmark.Value ? 1 : 0;
            v[31] = CfgSpread.Value ? 1 : 0;
            // The weapon toggles take one slot each, in WKEYS order starting at 32, and are read
            // back in the same order.
            for (int i = 0; i < WKEYS.Length; i++) v[32 + i] = CfgWeaponOn[i].Value ? 1 : 0;
            v[40] = CfgImgOn.Value ? 1 : 0;
            v[41] = CfgImgScale.Value;
            v[42] = CfgImgColor.Value ? 1 : 0;
            v[43] = CfgHpWarn.Value ? 1 : 0;
            v[44] = CfgHpThr.Value;
            return v;
        }

        /// <summary>
        /// Produces "TCX2.&lt;body&gt;.&lt;check&gt;". The body is the comma-joined values, for
        /// example "1,2,100,…", encoded as Base64url. Base64url never produces '.', so splitting on
        /// '.' always yields exactly three parts.
        /// </summary>
        private string BuildShareCode()
        {
            int[] v = ShareValues();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < v.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(v[i]);
            }
            string body = sb.ToString();
            // The checksum is taken over the plain comma text, not over the encoded form, so
            // ApplyShareCode has to decode before it can verify.
            return SHARE_TAG2 + "." + B64UrlEncode(body) + "." + Checksum3(body);
        }

        /// <summary>
        /// Bools are read as "any non-zero value is on". Numbers are clamped to the same ranges as
        /// the panel sliders (Scale 60–200, Outline Width 1–4 and so on), so a tampered code can't
        /// push a setting outside what the UI allows.
        /// </summary>
        private void ApplyShare30(int[] v)
        {
            CfgOutline.Value = v[0] != 0;
            CfgOutlineW.Value = Mathf.Clamp(v[1], 1, 4);
            CfgScale.Value = Mathf.Clamp(v[2], 60, 200);
            CfgThickness.Value = Mathf.Clamp(v[3], 40, 300);
            CfgOpacity.Value = Mathf.Clamp(v[4], 30, 100);
            CfgDot.Value = v[5] != 0;
            CfgUniform.Value = v[6] != 0;
            CfgCustom.Value = v[7] != 0;
            CfgColorR.Value = Mathf.Clamp(v[8], 0, 255);
            CfgColorG.Value = Mathf.Clamp(v[9], 0, 255);
            CfgColorB.Value = Mathf.Clamp(v[10], 0, 255);
            CfgRainbow.Value = v[11] != 0;
            CfgRainbowSpeed.Value = Mathf.Clamp(v[12], 10, 500);
            CfgFx.Value = v[13] != 0;
            CfgFxPow.Value = Mathf.Clamp(v[14], 50, 300);
            CfgChg.Value = v[15] != 0;
            CfgChgScale.Value = Mathf.Clamp(v[16], 40, 300);
            CfgChgAlpha.Value = Mathf.Clamp(v[17], 0, 200);
            CfgChgSpin.Value = Mathf.Clamp(v[18], 0, 300);
            CfgNail.Value = v[19] != 0;
            CfgHitStop.Value = v[20] != 0;
            CfgRail.Value = v[21] != 0;
            CfgCoinHit.Value = v[22] != 0;
            CfgCoin.Value = v[23] != 0;
            CfgCoinBarScale.Value = Mathf.Clamp(v[24], 40, 300);
            CfgCoinLand.Value = v[25] != 0;
            CfgCoinHold.Value = Mathf.Clamp(v[26], 60, 500);
            CfgCoinMark.Value = v[27] != 0;
            CfgCoinMarkSize.Value = Mathf.Clamp(v[28], 40, 300);
            CfgCoinMarkThick.Value = Mathf.Clamp(v[29], 40, 300);
        }

        /// <summary>
        /// Validates the code in order: not empty, three dot-separated parts, a known tag,
        /// decodable body, matching checksum, the right field count for that tag, and every field
        /// an integer. It returns false with a user-facing message at the first failure, and it
        /// changes no setting until every check has passed.
        /// </summary>
        private bool ApplyShareCode(string code, out string msg)
        {
            msg = "";
            if (string.IsNullOrEmpty(code)) { msg = "分享码是空的"; return false; }
            string s = code.Trim();
            string[] parts = s.Split('.');
            if (parts.Length != 3) { msg = "格式不对，应为 TCX2.xxxx.yyy（TCX1 旧码也能读）"; return false; }
            // Codes with the older SHARE_TAG carry only SHARE_COUNT fields. Codes with SHARE_TAG2
            // carry SHARE_COUNT2 fields.
            bool v2 = parts[0] == SHARE_TAG2;
            if (parts[0] != SHARE_TAG && !v2) { msg = "不是本模组的分享码（应以 TCX2 或 TCX1 开头）"; return false; }
            string body;
            // B64UrlDecode throws on a bad length or bad characters, and Convert and UTF8 decoding
            // can throw too. All of these are reported as one copy error.
            try { body = B64UrlDecode(parts[1]); }
            catch { msg = "内容解不开，多半是复制时漏了字符"; return false; }
            // The received check is lower-cased before comparing, so a code typed in upper case
            // still passes. Checksum3 only ever produces lower-case characters.
            if (Checksum3(body) != parts[2].ToLowerInvariant()) { msg = "校验不通过，分享码可能被截断或改过"; return false; }
            string[] f = body.Split(',');
            int need = v2 ? SHARE_COUNT2 : SHARE_COUNT;
            // A field count that doesn't match the tag is rejected, which stops a partial array
            // from reaching the fixed indices below.
            if (f.Length != need) { msg = "字段数不对（" + f.Length + "/" + need + "），八成是别的版本生成的码"; return false; }
            int[] v = new int[need];
            for (int i = 0; i < need; i++)
            {
                if (!int.TryParse(f[i], out v[i])) { msg = "第 " + (i + 1) + " 项不是数字"; return false; }
            }
            // ApplyShare30 only reads the first thirty slots, so it runs for both tags.
            ApplyShare30(v);
            // TCX2 才携带 30 项之外的功能；旧码一律保持本机原样
            if (v2)
            {
                CfgHitmark.Value = v[SHARE_COUNT] != 0;
                CfgSpread.Value = v[31] != 0;
                for (int i = 0; i < WKEYS.Length; i++) CfgWeaponOn[i].Value = v[32 + i] != 0;
                CfgImgOn.Value = v[40] != 0;
                CfgImgScale.Value = Mathf.Clamp(v[41], 30, 160);
                CfgImgColor.Value = v[42] != 0;
                CfgHpWarn.Value = v[43] != 0;
                CfgHpThr.Value = Mathf.Clamp(v[44], 10, 60);
            }
            // fxOn is copied by hand because the value was written straight to CfgFx, not through
            // the Muzzle FX field whose callback normally sets it.
            fxOn = CfgFx.Value;
            RefreshCrosshairTextures();
            SyncPanel();
            msg = "已套用分享码（" + need + " 项" + (v2 ? "，TCX2" : "，TCX1 旧码") + "）";
            return true;
        }

        /// <summary>
        /// The generated code is stored in shareCodeText, and SyncPanel's first closure writes it
        /// into the text box even if the clipboard write throws.
        /// </summary>
        private void CopyShareCode()
        {
            shareCodeText = BuildShareCode();
            try { GUIUtility.systemCopyBuffer = shareCodeText; } catch { }
            shareCodeMsg = "已复制到剪贴板，直接发给别人就行";
            shareCodeOk = true;
            SyncPanel();
        }

        /// <summary>
        /// The live text-box value is preferred over the cached text. Reading it is guarded, and a
        /// null result becomes an empty string, so ApplyShareCode reports "empty" instead of
        /// failing. The trimmed text is written back to the box by SyncPanel.
        /// </summary>
        private void ApplyShareFromBox()
        {
            string s = shareCodeText;
            if (shareField != null) { try { s = shareField.value; } catch { } }
            shareCodeText = s == null ? "" : s.Trim();
            string msg;
            shareCodeOk = ApplyShareCode(shareCodeText, out msg);
            shareCodeMsg = msg;
            SyncPanel();
        }

        private void RefreshCrosshairTextures()
        {
            // 设置变了就把武器贴图和图片贴图都删掉重烤，不然会留下旧形状
            List<string> dead = new List<string>();
            // The last chosen image texture and file are forgotten, and pending and failed image
            // loads are cleared, so images are rebuilt with the new settings.
            lastImgTex = null;
            lastImgFile = null;
            imgJobs.Clear();
            imgBad.Clear();
            EnsureImgMap(true);
            // Keys are collected first and removed afterwards, because removing entries from
            // texCache while enumerating it would throw.
            foreach (KeyValuePair<string, Texture2D> kv in texCache)
                if (kv.Key.StartsWith("w_") || kv.Key.StartsWith("img_")) dead.Add(kv.Key);
            for (int i = 0; i < dead.Count; i++)
            {
                // Each removed texture is Destroyed as well as dropped from the cache, so the
                // Unity object does not stay alive after it leaves the dictionary.
                if (texCache.TryGetValue(dead[i], out var t) && t != null) Destroy(t);
                texCache.Remove(dead[i]);
            }
        }

        /// <summary>
        /// Runs every closure registered in panelSync. Each closure has its own try, so one failing
        /// widget doesn't stop the others from updating.
        /// </summary>
        private void SyncPanel()
        {
            // syncingPanel stays raised while the widgets are rewritten, and the finally clears it
            // even if the loop itself throws.
            syncingPanel = true;
            try
            {
                for (int i = 0; i < panelSync.Count; i++)
                {
                    try { panelSync[i](); } catch { }
                }
            }
            finally
            {
                syncingPanel = false;
            }
        }

        /// <summary>
        /// Standard Base64 made URL-safe: '+' becomes '-', '/' becomes '_', and the '=' padding is
        /// dropped. For example, "1" encodes to "MQ==" and is emitted as "MQ".
        /// </summary>
        private static string B64UrlEncode(string s)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(s);
            return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        /// <summary>
        /// Restores the padding from the length: remainder 2 adds "==", remainder 3 adds "=". So
        /// "MQ" becomes "MQ==" and decodes to "1". A remainder of 1 can never come from valid
        /// Base64, so it throws.
        /// </summary>
        private static string B64UrlDecode(string s)
        {
            string t = s.Replace('-', '+').Replace('_', '/');
            int rem = t.Length % 4;
            if (rem == 1) throw new FormatException("base64");
            if (rem == 2) t += "==";
            else if (rem == 3) t += "=";
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(t));
        }

        /// <summary>
        /// A rolling hash seeded with 7, multiplying by 31 and masking to 20 bits each step.
        /// Because h stays below 2^20, h*31 never overflows an int. The result is reduced modulo
        /// 36^3 (46656) so it always fits three base-36 digits. For example, "1" gives 7*31+49 =
        /// 266, which becomes "07e".
        /// </summary>
        private static string Checksum3(string s)
        {
            int h = 7;
            for (int i = 0; i < s.Length; i++) h = (h * 31 + s[i]) & 0xFFFFF;
            return Base36(h % 46656);
        }

        /// <summary>
        /// Always writes exactly three digits, least significant last, with leading zeros. For
        /// example, 266 gives digits 0, 7 and 14, so "07e". Inputs of 46656 or more would lose
        /// their high digits, which is why Checksum3 reduces first.
        /// </summary>
        private static string Base36(int v)
        {
            const string digits = "0123456789abcdefghijklmnopqrstuvwxyz";
            char[] c = new char[3];
            for (int i = 2; i >= 0; i--)
            {
                c[i] = digits[v % 36];
                v /= 36;
            }
            return new string(c);
        }

        // ---------------- 预设 ----------------
        private void ApplyPreset(int which)
        {
            // 0, 1 and any other value select the three presets in panel order. Anything that
            // isn't 0 or 1 falls through to the last one. Only the settings listed are
            // overwritten; colours, coin sizes, weapon toggles and image settings stay as they
            // were.
            if (which == 0)
            {
                CfgScale.Value = 100; CfgThickness.Value = 92; CfgOpacity.Value = 100;
                CfgDot.Value = true; CfgOutline.Value = true; CfgOutlineW.Value = 2;
                CfgFx.Value = true; CfgFxPow.Value = 120;
                CfgRainbow.Value = false;
                CfgChg.Value = true; CfgCoin.Value = true; CfgCoinMark.Value = true;
            }
            else if (which == 1)
            {
                CfgScale.Value = 84; CfgThickness.Value = 78; CfgOpacity.Value = 86;
                CfgDot.Value = true; CfgOutline.Value = true; CfgOutlineW.Value = 1;
                // This preset leaves FxPow untouched because FX is switched off. The third preset
                // likewise keeps the current outline width because it turns the outline off.
                CfgFx.Value = false;
                CfgRainbow.Value = false;
                CfgChg.Value = false; CfgCoin.Value = false; CfgCoinMark.Value = false;
            }
            else
            {
                CfgScale.Value = 112; CfgThickness.Value = 118; CfgOpacity.Value = 100;
                CfgDot.Value = true; CfgOutline.Value = false;
                CfgFx.Value = true; CfgFxPow.Value = 200;
                CfgRainbow.Value = true;
                CfgChg.Value = true; CfgCoin.Value = true; CfgCoinMark.Value = true;
            }
            // As in ApplyShareCode, fxOn is mirrored by hand, then textures are rebuilt and the
            // panel refreshed, so the open panel shows the preset values.
            fxOn = CfgFx.Value;
            RefreshCrosshairTextures();
            SyncPanel();
        }

        // ---------------- 干掉 Configgy 生成的重复页 ----------------
        // Configgy 会为 cfg 条目自动造一个同名页面，只能在菜单建好之后反射删掉那些页面。
        // 只删「看起来就是本插件自动生成」的、含 techcrosshair 的页面，绝不碰 PluginConfigurator 那边带分享码的真页面。
        private void SweepConfiggy()
        {
            // Meant to be called repeatedly. After the first early return this becomes a cheap
            // no-op, and after the second it does at most one attempt every five seconds.
            if (cfgSweepDone) return;
            if (Time.realtimeSinceStartup < nextCfgSweep) return;
            nextCfgSweep = Time.realtimeSinceStartup + 5f; // Configgy 是启动尾声才去造页面的，所以得等
            // The counter increments before the check, so attempts 1 to 24 run and the 25th call
            // gives up for good.
            if (++cfgSweepTries > 24) { cfgSweepDone = true; return; } // 大约两分钟都等不到就放弃，别空耗
            try
            {
                Type t = null;
                foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Only the first assembly named Configgy is inspected. If it lacks the type, t
                    // stays null and the sweep stops.
                    if (asm.GetName().Name != "Configgy") continue;
                    t = asm.GetType("Configgy.ConfigurationManager");
                    break;
                }
                if (t == null) { cfgSweepDone = true; return; } // 没装 Configgy，啥也不用管
                // menus is read through reflection as a static field, public or not. If it is
                // missing or isn't an IList, the sweep ends without retrying.
                System.Reflection.FieldInfo f = t.GetField("menus",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (f == null) { cfgSweepDone = true; return; }
                System.Collections.IList menus = f.GetValue(null) as System.Collections.IList;
                if (menus == null) { cfgSweepDone = true; return; }
                int removed = 0;
                // The loop walks backwards so that RemoveAt doesn't shift entries that haven't
                // been checked yet.
                for (int i = menus.Count - 1; i >= 0; i--)
                {
                    object m = menus[i];
                    if (m == null) continue;
                    string dn = PropStr(m, "DisplayName");
                    string gid = PropStr(m, "GUID");
                    if (!LooksLikeOurDup(dn, gid)) continue;
                    menus.RemoveAt(i);
                    removed++;
                }
                // If nothing was removed, cfgSweepDone stays false and a later call tries again,
                // in case the pages haven't been created yet.
                if (removed > 0)
                {
                    cfgSweepDone = true;
                    Log.LogInfo("[TechCrosshair] 已移除 Configgy 为本插件自动生成的 " + removed + " 个重复配置页");
                }
            }
            catch (Exception e)
            {
                // Any reflection or list failure stops the sweep for good. Only the exception's
                // type name is logged.
                cfgSweepDone = true;
                Log.LogWarning("[TechCrosshair] 清理 Configgy 重复页失败：" + e.GetType().Name);
            }
        }

        /// <summary>
        /// Reads a public instance property as text. A missing property, a null value or a getter
        /// that throws all give an empty string, so the matching below never sees null.
        /// </summary>
        private static string PropStr(object o, string name)
        {
            try
            {
                System.Reflection.PropertyInfo pi = o.GetType().GetProperty(name,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (pi == null) return "";
                object v = pi.GetValue(o, null);
                return v == null ? "" : v.ToString();
            }
            catch { return ""; }
        }

        private static bool LooksLikeOurDup(string dn, string gid)
        {
            // Display name and GUID are joined and lower-cased, so a match in either one counts.
            // For example, a GUID containing "techcrosshair" matches even if its display name does
            // not.
            string h = ((dn ?? "") + "|" + (gid ?? "")).ToLowerInvariant();
            return h.IndexOf("techcrosshair") >= 0 || h.IndexOf("tech crosshair") >= 0 || h.IndexOf("科技准心") >= 0;
        }

        // ---------------- PluginConfigurator 游戏内面板 ----------------
        private void TryBuildPluginPanel()
        {
            // If PluginConfigurator isn't loaded, the failure surfaces when BuildPluginPanel is
            // entered. Keeping the build in a separate method lets this catch log it instead of
            // breaking the plugin.
            try { BuildPluginPanel(); }
            catch (Exception e)
            {
                Log.LogWarning("[TechCrosshair] 游戏内配置面板没挂上（多半是没装 PluginConfigurator）：" + e);
            }
        }

        private void BuildPluginPanel()
        {
            PluginConfigurator rootPc = PluginConfigurator.Create("科技准心 Tech Crosshair", "cyraro.ultrakill.techcrosshair");
            ConfigPanel root = rootPc.rootPanel;
            // panelSync and shareField are reset first, so a rebuild doesn't leave closures
            // pointing at the old panel's widgets.
            panelSync.Clear();
            shareField = null;
            // n counts the widgets actually created, for the log line at the end. Notes hidden by
            // compact mode add 0.
            int n = 0;

            // ---- 分享码（置顶，最显眼）----
            ConfigPanel pCode = PcPage(root, "分享码与预设 / Share & Presets", "page_home");
            n += PcHeader(pCode, "科技准心 Tech Crosshair   v" + PLUGIN_VERSION);
            n += PcNote(pCode, "浅色场景看不清就打开「描边」；配色与动效在同级其它页里 / Turn on Outline for bright scenes; colours and FX sit on the other pages", 24);
            n += PcHeader(pCode, "分享码 / Share Code");
            n += PcNote(pCode, "① 先复制自己的码发人；② 收到别人的码就粘进输入框，再点套用 / 1) copy your code 2) paste one and hit Apply", 22);
            // The text box is created directly rather than through a wrapper and kept in
            // shareField, so ApplyShareFromBox and the sync closure can read and write it. Its
            // label is not passed through L.
            shareField = new StringField(pCode, "分享码 / Code", "sharecode", "", true, false, true);
            n++;
            n += PcTrigger(pCode, "① 生成并复制我的分享码 / Copy My Code", "sharecopy", CopyShareCode);
            n += PcTrigger(pCode, "② 套用输入框里的分享码 / Apply Code Above", "shareapply", ApplyShareFromBox);
            // The status line is kept in shareMsgHeader so the sync closure can change its text
            // and colour after each copy or apply.
            shareMsgHeader = new ConfigHeader(pCode, "状态：等待操作", 22);
            shareMsgHeader.textColor = new Color(0.7f, 0.76f, 0.84f);
            n++;
            // ---- 预设 ----
            n += PcHeader(pCode, "预设（点一下整套换掉）/ Presets — one click swaps the whole setup");
            n += PcTrigger(pCode, "竞技：细线 + 描边，关掉多余动效 / Esports", "preset0", () => ApplyPreset(0));
            n += PcTrigger(pCode, "极简：只剩准心本体，最不挡视线 / Minimal", "preset1", () => ApplyPreset(1));
            n += PcTrigger(pCode, "霓虹：加粗 + 彩虹 + 全套动效 / Neon", "preset2", () => ApplyPreset(2));
            // ---- 说明 ----
            n += PcHeader(pCode, "说明 / Notes");
            n += PcNote(pCode, "分享码含外观、动效、硬币、武器开关、图片与警示；热键、调试和本机图片路径不跟着走 / Codes carry looks, FX, coins, weapon toggles, image and warning settings; hotkeys, debug switches and local image paths do not travel", 22);
            n += PcNote(pCode, "所有改动都写回 BepInEx 的 cfg，重开游戏不会丢 / Everything goes to the BepInEx cfg and survives a restart", 22);

            ConfigPanel pTun = PcPage(root, "调校 / Tuning", "page_tuning");
            ConfigPanel pAp = PcPage(pTun, "外观 / Appearance", "page_appearance");
            n += PcHeader(pAp, "颜色 / Color");
            n += PcBool(pAp, "统一颜色 / Uniform Color", "uniform", CfgUniform);
            n += PcBool(pAp, "自定义颜色 / Custom Color", "customcolor", CfgCustom);
            n += PcColor(pAp, "准星颜色 / Crosshair Color", "crosscolor", CfgColorR, CfgColorG, CfgColorB);
            n += PcBool(pAp, "彩虹色 / Rainbow", "rainbow", CfgRainbow);
            n += PcSlider(pAp, "彩虹速度 / Rainbow Speed", "rainbowspeed", CfgRainbowSpeed, 10, 500);
            n += PcHeader(pAp, "形状 / Shape");
            n += PcBool(pAp, "中心瞄准点 / Center Dot", "dot", CfgDot);
            n += PcSlider(pAp, "缩放百分比 / Scale", "scale", CfgScale, 60, 200);
            n += PcSlider(pAp, "准心粗细 / Thickness", "thickness", CfgThickness, 40, 300);
            n += PcSlider(pAp, "不透明度 / Opacity", "opacity", CfgOpacity, 30, 100);
            n += PcHeader(pAp, "可读性 / Readability");
            n += PcNote(pAp, "描边是给准心外侧压一圈深色，白墙、雪地这类浅色场景才不会糊掉 / A dark rim outside the strokes keeps them readable on white walls and snow", 22);
            n += PcBool(pAp, "准心描边 / Outline", "outline", CfgOutline);
            n += PcSlider(pAp, "描边宽度 / Outline Width", "outlinew", CfgOutlineW, 1, 4);
            // Besides storing CfgEnabled, the callback sets on immediately, so the crosshair
            // toggles without waiting for anything else.
            n += PcBool(pAp, "启用准心 / Enabled", "enabled", CfgEnabled, (bool v) => { on = v; });
            n += PcHeader(pAp, "反馈 / Feedback");
            n += PcNote(pAp, "打中敌人的那一瞬给个眼色：白＝普通、金＝弱点、红＝击杀 / White = hit, gold = weak point, red = kill", 22);
            n += PcBool(pAp, "命中反馈 / Hit Marker", "hitmark", CfgHitmark);
            n += PcBool(pAp, "动态扩散 / Dynamic Spread", "spread", CfgSpread);
            n += PcHeader(pAp, "危险警示 / Danger");
            n += PcNote(pAp, "血量掉到阈值以下准心转红并脉动，血越少跳得越快；只改颜色和一点点缩放 / Turns red and pulses below the threshold, faster as HP drops", 22);
            n += PcBool(pAp, "低血量警示 / Low HP Warning", "hpwarn", CfgHpWarn);
            n += PcSlider(pAp, "警示阈值 / Threshold", "hpthr", CfgHpThr, 10, 60);

            ConfigPanel pImg = PcPage(root, "自定义图片 / Custom Image", "page_image");
            n += PcHeader(pImg, "用自己的 PNG 当准心：丢进 crosshairs 文件夹，点刷新就能用 / Drop your own PNGs into the crosshairs folder, then hit Refresh");
            n += PcNote(pImg, "图片自动套用描边、缩放和不透明度；透明 PNG 最好，黑底白线也会自动认成白线 / Outline, scale and opacity all apply; transparent PNG works best, white-on-black is auto-detected", 22);
            n += PcNote(pImg, "想让每把武器各用一张图：按武器名命名放进去即可——revolver.png、shotgun.png、nailgun.png、railcannon.png、rocket.png、arm.png、hammer.png、saw.png / One image per weapon: name the file after the weapon", 22);
            imgNameHeader = new ConfigHeader(pImg, "当前图片：内置形状", 22);
            imgNameHeader.textColor = new Color(0.7f, 0.76f, 0.84f);
            n++;
            // Switching images on calls EnsureImagePicked. Switching them off only stores the
            // value.
            n += PcBool(pImg, "启用自定义图片 / Use Custom Image", "imgon", CfgImgOn, (bool v) => { if (v) EnsureImagePicked(); });
            n += PcSlider(pImg, "图片缩放 / Image Scale", "imgscale", CfgImgScale, 30, 160);
            n += PcBool(pImg, "保留原图颜色 / Keep Colors", "imgcolor", CfgImgColor);
            n += PcTrigger(pImg, "刷新图片列表 / Refresh", "imgrefresh", RefreshImages);
            n += PcTrigger(pImg, "下一张图片 / Next Image", "imgnext", NextImage);
            n += PcTrigger(pImg, "打开图片文件夹 / Open Folder", "imgfolder", OpenImageFolder);
            n += PcNote(pImg, "关掉「启用」就回到内置形状；武器页与热键页照旧生效 / Switch this off to return to the built-in shapes", 22);
            // Called once here, after imgNameHeader exists, so the header shows the current image
            // straight away. Later updates come through panelSync.
            SyncImageHeader();

            ConfigPanel pFx = PcPage(pTun, "动效 / Effects", "page_effects");
            n += PcNote(pFx, "开火 / Firing");
            n += PcBool(pFx, "开火动效 / Muzzle FX", "firefx", CfgFx, (bool v) => { fxOn = v; });
            n += PcSlider(pFx, "动效强度 / FX Strength", "fxpow", CfgFxPow, 50, 300);
            n += PcHeader(pFx, "蓄力 / Charge");
            n += PcBool(pFx, "蓄力特动效 / Charge FX", "chargefx", CfgChg);
            n += PcSlider(pFx, "特效大小 / FX Size", "chgscale", CfgChgScale, 40, 300);
            n += PcSlider(pFx, "特效不透明度 / FX Opacity", "chgalpha", CfgChgAlpha, 0, 200);
            n += PcSlider(pFx, "特效转速 / FX Spin", "chgspin", CfgChgSpin, 0, 300);
            n += PcHeader(pFx, "其它 / Other");
            n += PcBool(pFx, "钉枪旋转动效 / Nailgun Spin", "nailspin", CfgNail);
            n += PcBool(pFx, "命中停顿动效 / Hit Stop FX", "hitstop", CfgHitStop);
            n += PcBool(pFx, "轨道炮发射动效 / Railcannon FX", "railfx", CfgRail);
            n += PcBool(pFx, "硬币命中反馈 / Coin Hit FX", "coinhit", CfgCoinHit);

            ConfigPanel pCoin = PcPage(pTun, "硬币 / Coins", "page_coins");
            n += PcHeader(pCoin, "判定条 / Timeline");
            n += PcBool(pCoin, "硬币判定条 / Coin Bar", "coinbar", CfgCoin);
            n += PcSlider(pCoin, "判定条缩放 / Coin Bar Scale", "coinbarscale", CfgCoinBarScale, 40, 300);
            n += PcBool(pCoin, "落地即收起 / Hide On Land", "coinland", CfgCoinLand);
            n += PcSlider(pCoin, "兜底保留(x0.01s) / Hold", "coinhold", CfgCoinHold, 60, 500);
            n += PcHeader(pCoin, "追踪标记 / Marker");
            n += PcBool(pCoin, "硬币追踪标记 / Coin Marker", "coinmark", CfgCoinMark);
            n += PcSlider(pCoin, "追踪标记大小 / Marker Size", "coinmarksize", CfgCoinMarkSize, 40, 300);
            n += PcSlider(pCoin, "追踪标记粗细 / Marker Thickness", "coinmarkthick", CfgCoinMarkThick, 40, 300);

            ConfigPanel pDbg = PcPage(pTun, "调试 / Debug", "page_debug");
            n += PcNote(pDbg, "平时全部关掉，只在自己调东西时打开 / Keep all off normally", 22);
            n += PcBool(pDbg, "预览面板 / Preview Panel", "previewcross", CfgPreview);
            n += PcSlider(pDbg, "面板水平位置 / Panel X %", "pvx", CfgPvX, 0, 100);
            n += PcSlider(pDbg, "面板垂直位置 / Panel Y %", "pvy", CfgPvY, 0, 100);
            n += PcBool(pDbg, "测试蓄力动效 / Test Charge", "testchg", CfgChgDebug);
            n += PcBool(pDbg, "测试钉枪动效 / Test Nailgun", "testnail", CfgNailDebug);
            n += PcBool(pDbg, "测试命中动效 / Test Hit Stop", "testhit", CfgHitDebug);
            n += PcBool(pDbg, "测试轨道炮动效 / Test Rail", "testrail", CfgRailDebug);
            n += PcBool(pDbg, "测试硬币命中 / Test Coin Hit", "testcoinhit", CfgCoinHitDebug);
            n += PcBool(pDbg, "测试硬币判定条 / Test Coin Bar", "testcoinbar", CfgCoinDebug);
            n += PcBool(pDbg, "测试硬币追踪 / Test Coin Marker", "testcoinmark", CfgCoinMarkDebug);
            n += PcBool(pDbg, "测试低血量 / Test Low HP", "testhp", CfgHpDebug);
            // This note goes on the Tuning page itself, after its subpages have been created.
            n += PcNote(pTun, "外观、动效、硬币、调试各一页，点进去调；返回上一级就回到这里 / Outline, effects, coins and debug each have their own page in here", 24);

            // ---- 武器 ----
            ConfigPanel pW = PcPage(root, "武器 / Weapons", "page_weapons");
            n += PcNote(pW, "关掉的武器改用游戏原版准心，其余照旧 / Off = vanilla crosshair for that weapon only", 24);
            n += PcNote(pW, "只改左轮和霰弹、轨道炮想用原版圆点，都在这一页调 / Customise just a few weapons, or send one back to the vanilla dot", 22);
            // WNAMES, WKEYS and CfgWeaponOn are indexed together, so they must stay the same
            // length and order. Each field id is "weapon_" followed by the key.
            for (int i = 0; i < WKEYS.Length; i++) n += PcBool(pW, WNAMES[i], "weapon_" + WKEYS[i], CfgWeaponOn[i]);

            // ---- 通用 ----
            ConfigPanel pGen = PcPage(root, "通用 / General", "page_general");
            ConfigPanel pHk = PcPage(pGen, "热键 / Bind", "page_hotkeys");
            n += PcNote(pHk, "游戏里随时按一下就能开关自定义准心 / One press toggles the custom crosshair", 22);
            n += PcKey(pHk, "开关准心 / Toggle Key", "togglekey", CfgKey);
            n += PcHeader(pGen, "面板语言 / Language");
            n += PcBool(pGen, "面板只显示中文 / Chinese Only", "zhonly", CfgZhOnly);
            n += PcBool(pGen, "简洁模式 / Compact Mode", "compact", CfgCompact);
            n += PcNote(pGen, "汉化 mod 会把面板里的英文当单词翻掉，打开这个只留中文；改完重开游戏生效 / Localisation mods mangle English labels; this keeps Chinese only. Restart to apply", 22);
            n += PcNote(pGen, "如果同时装了 Configgy，本插件会自动清掉它基于 cfg 生成的重复页 / Configgy's auto-generated duplicate page is removed automatically", 22);

            // 同步闭包：分享码框、状态行、图片状态名
            panelSync.Add(() => { if (shareField != null) shareField.value = shareCodeText; });
            panelSync.Add(SyncImageHeader);
            panelSync.Add(() =>
            {
                if (shareMsgHeader == null) return;
                shareMsgHeader.text = "状态：" + (string.IsNullOrEmpty(shareCodeMsg) ? "等待操作" : shareCodeMsg);
                // Green after a successful copy or apply, orange when the last apply failed.
                shareMsgHeader.textColor = shareCodeOk ? new Color(0.62f, 0.92f, 0.72f) : new Color(0.86f, 0.74f, 0.62f);
            });
            try
            {
                Sprite icon = MakePanelIcon();
                // An icon that fails to build or comes back null leaves the default icon in place.
                if (icon != null) { rootPc.image = icon; rootPc.icon = icon; }
            }
            catch { }
            Log.LogInfo("[TechCrosshair] 游戏内配置面板已注册，字段 " + n + " 个");
        }

        // ---------------- PluginConfigurator 友好包装 ----------------
        private string L(string s)
        {
            // With Chinese-only on, an "中文 / English" label keeps only the part before the first "
            // / ". For example, "调校 / Tuning" becomes "调校". A label whose text after the separator
            // starts with a CJK ideograph (U+4E00–U+9FFF) is kept whole. Labels with no separator,
            // or with it at position 0, are returned unchanged.
            if (!CfgZhOnly.Value || string.IsNullOrEmpty(s)) return s;
            int i = s.IndexOf(" / ", StringComparison.Ordinal);
            if (i <= 0) return s;
            string tail = s.Substring(i + 3);
            if (tail.Length > 0 && tail[0] >= 0x4E00 && tail[0] <= 0x9FFF) return s;
            return s.Substring(0, i);
        }

        private ConfigPanel PcPage(ConfigPanel parent, string name, string guid)
        {
            ConfigPanel p = new ConfigPanel(parent, L(name), guid);
            // 页面入口按钮的文字也跟着语言设置走
            try { p.buttonText = CfgZhOnly.Value ? "打开" : "进入 / Open"; } catch { }
            return p;
        }

        /// <summary>
        /// Header helpers return 1 so callers can add up the widget count. Notes return 0 in
        /// compact mode, where they aren't created.
        /// </summary>
        private int PcHeader(ConfigPanel p, string text) { new ConfigHeader(p, L(text), 40); return 1; }
        private int PcHeader(ConfigPanel p, string text, int size) { new ConfigHeader(p, L(text), size); return 1; }
        private int PcNote(ConfigPanel p, string text) { return PcNote(p, text, 40); }
        private int PcNote(ConfigPanel p, string text, int size) { if (CfgCompact.Value) return 0; new ConfigHeader(p, L(text), size); return 1; }

        // 执行型按钮用一个开关顶着，点亮即触发
        private int PcTrigger(ConfigPanel p, string name, string id, Action act)
        {
            // f is declared before the handler is attached so the handler can reset that same
            // field.
            BoolField f = new BoolField(p, L(name), id, false, false, true);
            // The toggle acts as a button. Only the off-to-on change does anything, and the field
            // is always set back to false so it can be pressed again. While applying is set, the
            // press is dropped and the toggle cleared. Otherwise the action runs through
            // RunApplying, and any exception from it is swallowed.
            f.postValueChangeEvent += delegate(bool v)
            {
                if (!v) return;
                if (applying) { f.value = false; return; }
                RunApplying(() => { try { act(); } catch { } });
                f.value = false;
            };
            return 1;
        }

        // 执行按钮动作期间举起 applying，抛异常也会放下
        private void RunApplying(Action a)
        {
            applying = true;
            try { a(); }
            finally { applying = false; }
        }
    }
}
