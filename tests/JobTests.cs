/*
 * One test per job in shared/JOBS.md, each played through the start's Host as a player would.
 */
using System;
using System.IO;
using System.Linq;
using PluginConfig.API;
using TechCrosshairExample;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TechCrosshair.Tests
{
    public class JobTests : World
    {
        [Fact]
        public void J01_StartUp()
        {
            // The image is placed in the plugin folder's crosshairs folder before the first frame.
            // After start-up it must be found in ImgDir, next to the read-me.
            Png(Path.Combine(Root, "plugins", "zz-TechCrosshair", "crosshairs", "old.png"), 4, 4, (x, y) => 0xFFFFFFFF);
            Do("frames 20");
            // This counts config lines that are not comments and contain " = ", so adding or
            // removing a setting changes the 61.
            Assert.Equal(61, File.ReadAllLines(H.CfgPath).Count(l => !l.StartsWith("#") && l.Contains(" = ")));
            Assert.Contains("开关准心 = F7", Cfg);
            Assert.True(File.Exists(Path.Combine(ImgDir, "old.png")));
            Assert.True(File.Exists(Path.Combine(ImgDir, "说明 - Read Me.txt")));
            // texCache is read as a non-generic IDictionary. Its keys show that the charge-ring
            // and coin textures exist after start-up, before any charge or coin has happened.
            var cache = (System.Collections.IDictionary)Private("texCache");
            Assert.True(cache.Contains("chg_ring") && cache.Contains("coin_dia"));
            Assert.Contains("开火动效钩子 6 个", Log);
            Assert.Contains("已启动，武器系统=已识别", Log);
            Assert.Contains(PluginConfigurator.Registered, p => p.guid == H.Guid);
        }

        [Fact]
        public void J02_WeaponCrosshair()
        {
            Do("frames 30");
            Near(155.4, Rt("Cross").sizeDelta.x);
            Assert.Equal(new Color(0.2f, 0.85f, 1f, 0.92f).ToString(), Layer("Cross").color.ToString());
            Texture rev = Tex("Cross");
            Do("weapon shotgun", "frames 30");
            Near(197.4, Rt("Cross").sizeDelta.x);
            Near(0.7, Layer("Cross").color.g);
            // Switching weapon must replace the texture object, not recolour the old one.
            Assert.NotSame(rev, Tex("Cross"));
            int plain = Px("Cross");
            // The extra argument 1 must change the Px value for the same shotgun.
            Do("weapon shotgun 1", "frames 1");
            Assert.NotEqual(plain, Px("Cross"));
            Do("screen 1920 2160", "frames 1");
            // 394.8 is exactly twice the shotgun's 197.4, so the size follows the new screen size.
            Near(394.8, Rt("Cross").sizeDelta.x);
            // Having no weapon hides the crosshair. Pausing hides it too, and so does turning off
            // the shotgun's own switch while holding the shotgun.
            Do("weapon none", "frames 2");
            Assert.Null(Layer("Cross"));
            Do("weapon shotgun", "frames 1");
            Assert.NotNull(Layer("Cross"));
            Do("pause", "frames 1");
            Assert.Null(Layer("Cross"));
            Do("resume", "set weapon_shotgun false", "frames 1");
            Assert.Null(Layer("Cross"));
        }

        [Fact]
        public void J03_Toggle()
        {
            // The first F7 press turns the crosshair off and writes the new state to both the
            // config file and the panel field.
            Do("frames 2", "key F7", "frames 1");
            Assert.Null(Layer("Cross"));
            Assert.Contains("启用准心 = false", Cfg);
            Assert.Contains("enabled = false", PanelLine("BoolField enabled "));
            Do("key F7", "frames 1");
            Assert.Contains("enabled = true", PanelLine("BoolField enabled "));
            // The third press turns it off again, and setting enabled from the panel must bring it
            // back just as the key does.
            Do("key F7", "frames 1", "set enabled true", "frames 1");
            Assert.NotNull(Layer("Cross"));
            Assert.Contains("启用准心 = true", Cfg);
            // After rebinding to F8, F7 must do nothing, and the new binding is saved.
            Do("set togglekey F8", "key F7", "frames 1");
            Assert.NotNull(Layer("Cross"));
            Do("key F8", "frames 1");
            Assert.Null(Layer("Cross"));
            Assert.Contains("开关准心 = F8", Cfg);
        }

        [Fact]
        public void J04_Looks()
        {
            Do("frames 30");
            // Px values are only compared by order: removing the dot or the outline lowers the
            // value, and a thicker line raises it.
            int full = Px("Cross");
            Do("set uniform true", "frames 1");
            // Uniform colouring must change the tint to this value while alpha stays at 0.92.
            Assert.Equal(new Color(0.68f, 0.92f, 1f, 0.92f).ToString(), Layer("Cross").color.ToString());
            Do("set customcolor true", "set crosscolor #FF0000", "frames 1");
            Assert.Equal(new Color(1f, 0f, 0f, 0.92f).ToString(), Layer("Cross").color.ToString());
            // With rainbow on, the colour must differ after 60 more frames, so it changes over
            // time.
            Do("set rainbow true", "frames 1");
            Color c = Layer("Cross").color;
            Do("frames 60");
            Assert.NotEqual(c.ToString(), Layer("Cross").color.ToString());
            Do("set dot false", "frames 1");
            int noDot = Px("Cross");
            Assert.True(noDot < full);
            Do("set thickness 200", "frames 1");
            int thick = Px("Cross");
            Assert.True(thick > noDot);
            Do("set outline false", "frames 1");
            Assert.True(Px("Cross") < thick);
            // Opacity 50 gives alpha 0.5, and scale 200 doubles the 155.4 rest size to 310.8.
            Do("set opacity 50", "set scale 200", "frames 1");
            Near(0.5, Layer("Cross").color.a);
            Near(310.8, Rt("Cross").sizeDelta.x);
        }

        [Fact]
        public void J05_FireKick()
        {
            // After one shot the crosshair must be larger than its 155.4 rest size, rotated, and
            // fully opaque instead of its resting 0.92 alpha.
            Do("frames 30", "fire", "frames 1");
            Assert.NotNull(Layer("Ring"));
            float grown = Rt("Cross").sizeDelta.x;
            Assert.True(grown > 156f);
            Assert.NotEqual(0f, Rt("Cross").localEulerAngles.z);
            Assert.Equal(1f, Layer("Cross").color.a);
            // The 30 frames first let the earlier kick settle, so fxpow 300 can be compared with
            // the default kick.
            Do("set fxpow 300", "frames 30", "fire", "frames 1");
            Assert.True(Rt("Cross").sizeDelta.x > grown);
            Do("frames 30");
            Assert.Null(Layer("Ring"));
            // With firefx off, a shot shows no ring and leaves the size at rest.
            Do("set firefx false", "fire", "frames 1");
            Assert.Null(Layer("Ring"));
            Near(155.4, Rt("Cross").sizeDelta.x);
        }

        [Fact]
        public void J06_ChargeRings()
        {
            // A charge of 0.5 must give a segment fill of 0.5 and an arc about 391 wide, within 1.
            Do("weapon shotgun", "charge 0.5", "frames 20");
            foreach (string n in new[] { "ChargeBracket", "ChargeRing", "ChargeRing2", "ChargeArc", "ChargeDots", "ChargeHead" }) Assert.NotNull(Layer(n));
            Near(0.5, ((Image)Layer("ChargeSeg")).fillAmount);
            Near(391, Rt("ChargeArc").sizeDelta.x, 1);
            float g = Layer("ChargeRing").color.g;
            Do("charge 1", "frames 20");
            Near(1, ((Image)Layer("ChargeSeg")).fillAmount);
            Assert.True(Rt("ChargeHead").anchoredPosition.y > 140f);
            Assert.True(Layer("ChargeRing").color.g > g + 0.1f);
            // chgscale 200 doubles the arc from 391 to 782, within 2. Dropping the charge to 0
            // then removes the rings within 30 frames.
            Do("charge 0.5", "set chgscale 200", "frames 20");
            Near(782, Rt("ChargeArc").sizeDelta.x, 2);
            Do("charge 0", "frames 30");
            Assert.Null(Layer("ChargeRing"));
        }

        [Fact]
        public void J07_NailgunSpinAndHeat()
        {
            // Three quick shots spin the crosshair and fill NailHeat to about 0.155. Six frames
            // later the fill is under 0.1, so the heat drains, and after 120 frames both layers
            // are gone.
            Do("weapon nailgun", "frames 30", "fire", "fire", "fire", "frames 1");
            Assert.NotNull(Layer("NailSpin"));
            Assert.NotEqual(0f, Rt("Cross").localEulerAngles.z);
            Near(0.155, ((Image)Layer("NailHeat")).fillAmount);
            Do("frames 6");
            Assert.True(((Image)Layer("NailHeat")).fillAmount < 0.1f);
            Do("frames 120");
            Assert.Null(Layer("NailSpin"));
            Assert.Null(Layer("NailHeat"));
            // The saw must get the spin layer as well.
            Do("weapon saw", "frames 30", "fire", "frames 1");
            Assert.NotNull(Layer("NailSpin"));
        }

        [Fact]
        public void J08_HitStopBurst()
        {
            // hitstop holds Time.timeScale at 0 while frames still advance, yet the burst and the
            // kicked crosshair show during the stop. Forty frames later, time is back at 1.
            Do("frames 30", "hitstop 0.3", "frames 5");
            Assert.Equal(0f, Time.timeScale);
            Assert.NotNull(Layer("HitBurst"));
            Assert.NotNull(Layer("Cross"));
            Assert.True(Rt("Cross").sizeDelta.x > 156f);
            Do("frames 40");
            Assert.Null(Layer("HitBurst"));
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void J09_RailcannonFlash()
        {
            // The railcannon beams have fixed spans, 2400 across and 1350 tall, and the flash is
            // gone within 30 more frames.
            Do("weapon railcannon", "frames 30", "fire", "frames 3");
            Assert.NotNull(Layer("RailSquare"));
            Assert.Equal(2400f, Rt("RailBeamH").sizeDelta.x);
            Assert.Equal(1350f, Rt("RailBeamV").sizeDelta.y);
            Do("frames 30");
            Assert.Null(Layer("RailSquare"));
            Assert.Null(Layer("RailBeamH"));
        }

        [Fact]
        public void J10_CoinTimeline()
        {
            // The timings assume 60 frames a second. After 30 frames, 0.5 s, the first segment is
            // 0.5/1.4 full, about 0.357, and no second segment exists yet.
            Do("frames 30", "coin", "frames 30");
            Near(0.5 / 1.4, ((Image)Layer("Seg0")).fillAmount);
            Assert.Null(Layer("Seg1"));
            Do("frames 90");
            Assert.Null(Layer("Seg0"));
            // With coinland off, the bar runs to a fill of 1 and then disappears within 40 frames.
            Do("set coinland false", "coin", "frames 120");
            Assert.NotNull(Layer("Seg0"));
            Near(1, ((Image)Layer("Seg0")).fillAmount);
            Do("frames 40");
            Assert.Null(Layer("Seg0"));
            // 几乎竖直上抛：顶点附近很慢，但硬币自身的碰撞体不算落地 / a coin thrown nearly straight up is not landed at its peak
            Do("set coinland true", "coin");
            ((Coin)UnityEngine.Object.FindObjectsOfType(typeof(Coin)).Last()).gameObject.GetComponent<Rigidbody>().velocity = new Vector3(0f, 7f, 1f);
            // 50 frames is 50/60 s, so a fill of 50/60/1.4, about 0.595, shows the bar still
            // running and not ended at the coin's peak.
            Do("frames 50");
            Near(50 / 60.0 / 1.4, ((Image)Layer("Seg0")).fillAmount);
        }

        [Fact]
        public void J11_CoinMarker()
        {
            // At 21 frames the marker sits above centre with blue near 0.36, within 0.02. Eighteen
            // frames later, blue must reach 1.
            Do("frames 30", "coin", "frames 21");
            Assert.True(Rt("CoinMark").anchoredPosition.y > 0f);
            Near(0.36, Layer("CoinMark").color.b, 0.02);
            Do("frames 18");
            Near(1, Layer("CoinMark").color.b);
        }

        [Fact]
        public void J12_CoinHitBurst()
        {
            // Shooting the coin 10 frames after the throw must give a burst above centre, kick the
            // crosshair past its rest size and end the coin bar.
            Do("frames 30", "coin", "frames 10", "shootcoin", "frames 2");
            Assert.NotNull(Layer("CoinBurst"));
            Assert.True(Rt("CoinBurst").anchoredPosition.y > 0f);
            Assert.True(Rt("Cross").sizeDelta.x > 156f);
            Assert.Null(Layer("Seg0"));
        }

        [Fact]
        public void J13_HitMarker()
        {
            // Normal hits, crits and kills each give their own RGB. Each case waits 30 frames
            // first so the earlier marker is gone, as the last check shows.
            Do("frames 30", "hit", "frames 1");
            Assert.Equal(Rgb(new Color(0.95f, 0.97f, 1f)), Rgb(Layer("HitMarker").color));
            Do("frames 30", "hit crit", "frames 1");
            Assert.Equal(Rgb(new Color(1f, 0.8f, 0.3f)), Rgb(Layer("HitMarker").color));
            Do("frames 30", "kill", "frames 1");
            Assert.Equal(Rgb(new Color(1f, 0.34f, 0.32f)), Rgb(Layer("HitMarker").color));
            Do("frames 30");
            Assert.Null(Layer("HitMarker"));
        }

        [Fact]
        public void J14_DynamicSpread()
        {
            // Spread ticks appear only while moving. run 40 gives a width of 155.4 × (1 + 0.28 ×
            // 28/55), about 177.6 within 1, and run 0 removes them.
            Do("frames 30");
            Assert.Null(Layer("SpreadTicks"));
            Do("run 40", "frames 60");
            Near(155.4 * (1 + 0.28 * 28 / 55), Rt("SpreadTicks").sizeDelta.x, 1);
            Do("run 0", "frames 60");
            Assert.Null(Layer("SpreadTicks"));
        }

        [Fact]
        public void J15_LowHpWarning()
        {
            // At hp 10 the colour turns mostly red, and the size must vary by more than 1 across
            // 20 single frames. hp 100 brings red back to 0.2.
            Do("frames 30", "hp 10", "frames 30");
            Color c = Layer("Cross").color;
            Assert.True(c.r > 0.8f && c.b < 0.5f);
            float[] sizes = Enumerable.Range(0, 20).Select(i => { Do("frames 1"); return Rt("Cross").sizeDelta.x; }).ToArray();
            Assert.True(sizes.Max() - sizes.Min() > 1f);
            Do("hp 100", "frames 30");
            Near(0.2, Layer("Cross").color.r);
        }

        [Fact]
        public void J16_ShareCode()
        {
            // The copied code must start with "TCX2." and also appear in the panel's sharecode
            // field. Applying it after changing both settings must restore them.
            Do("frames 2", "set scale 150", "set hitmark false", "press sharecopy");
            string code = Do("clipboard");
            Assert.StartsWith("TCX2.", code);
            Assert.Contains("sharecode = " + code, H.Panel());
            Do("set scale 80", "set hitmark true", "set sharecode " + code, "press shareapply");
            Assert.Contains("缩放百分比 = 150", Cfg);
            Assert.Contains("命中反馈 = false", Cfg);
            // The status reports 45 applied settings. A code that cannot be parsed reports a
            // format error instead.
            Assert.Contains("已套用分享码（45 项，TCX2）", PanelLine("状态："));
            Do("set sharecode nonsense", "press shareapply");
            Assert.Contains("格式不对", PanelLine("状态："));
        }

        [Fact]
        public void J17_Presets()
        {
            // Each preset writes its values to the config and, as the thickness field shows, to
            // the panel.
            Do("press preset0");
            Assert.Contains("准心粗细 = 92", Cfg);
            Assert.Contains("动效强度 = 120", Cfg);
            Assert.Contains("thickness = 92", PanelLine("FloatSliderField thickness"));
            Do("press preset1");
            Assert.Contains("缩放百分比 = 84", Cfg);
            Assert.Contains("开火动效 = false", Cfg);
            Assert.Contains("硬币判定条 = false", Cfg);
            Do("press preset2");
            Assert.Contains("彩虹色 = true", Cfg);
            Assert.Contains("动效强度 = 200", Cfg);
            Assert.Contains("准心描边 = false", Cfg);
        }

        [Fact]
        public void J18_CustomImage()
        {
            // plain.png is drawn only in its 8×8 centre, with x and y from 4 to 11. shotgun.png is
            // the per-weapon image loaded later.
            Png(Path.Combine(ImgDir, "plain.png"), 16, 16, (x, y) => x >= 4 && x < 12 && y >= 4 && y < 12 ? 0xFF0000FF : 0);
            Png(Path.Combine(ImgDir, "shotgun.png"), 16, 16, (x, y) => x == y ? 0xFFFFFFFF : 0x000000FF);
            Do("frames 2");
            int builtin = Px("Cross");
            // Refreshing must switch imgon on. The load is awaited with Until instead of a fixed
            // frame count, and the custom image draws with a white tint.
            Do("press imgrefresh");
            Assert.Contains("imgon = true", PanelLine("BoolField imgon "));
            Until(() => Log.Contains("已载入自定义准心：plain.png"));
            Do("frames 1");
            Assert.Equal(Rgb(Color.white), Rgb(Layer("Cross").color));
            int square = Px("Cross");
            Assert.NotEqual(builtin, square);
            // With imgscale 50, Px must drop below half its full-size value.
            Do("set imgscale 50");
            Until(() => Px("Cross") < square / 2);
            // With imgcolor off, the tint returns to the crosshair colour, whose green is 0.85.
            Do("set imgcolor false", "frames 1");
            Near(0.85, Layer("Cross").color.g);
            Do("weapon shotgun");
            Until(() => Log.Contains("已载入自定义准心：shotgun.png"));
            // Back on the revolver with imgon off, the built-in crosshair returns with an
            // identical Px value. imgnext then turns the custom image back on.
            Do("weapon revolver", "set imgon false", "frames 1");
            Assert.Equal(builtin, Px("Cross"));
            Do("press imgnext");
            Assert.Contains("imgon = true", PanelLine("BoolField imgon "));
        }

        [Fact]
        public void J19_OpenImageFolder()
        {
            Do("press imgfolder");
            Assert.Contains("已打开文件夹", PanelLine("当前图片："));
        }

        [Fact]
        public void J20_PreviewPanel()
        {
            // Opening the preview frees and shows the cursor, and closing it locks and hides the
            // cursor again.
            Do("frames 30", "set previewcross true", "frames 5");
            Assert.NotNull(Layer("TechCrosshairPreviewPanel"));
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);
            // 九格图标都是活贴图，且没变化的一帧里不重建 / live icons, not rebuilt on a quiet frame
            Texture[] Icons() => H.Layers().Where(g => g.name == "Icon").Select(Host.LayerTexture).ToArray();
            // The nine icons are taken once and must still be the same texture objects one frame
            // later. Assert.True(t) relies on Object's conversion to bool for each icon.
            Texture[] icons = Icons();
            Do("frames 1");
            Assert.Equal(9, icons.Length);
            Assert.All(icons, t => Assert.True(t));
            Assert.Equal(icons, Icons());
            // The click at (1848, 560) must pick the rocket, whose crosshair is 210 wide after 30
            // frames.
            Do("click 1848 560", "frames 30");
            Assert.Contains("预览切换 → rocket", Log);
            Near(210, Rt("Cross").sizeDelta.x);
            Do("set previewcross false", "frames 1");
            Assert.Null(Layer("TechCrosshairPreviewPanel"));
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.False(Cursor.visible);
        }

        [Fact]
        public void J21_DebugTests()
        {
            // The crosshair is switched off first and no layers remain. Each debug switch must
            // still show its layer and remove it within 40 frames of being turned off.
            Do("frames 2", "key F7", "frames 1");
            Assert.Empty(H.Layers());
            (string guid, string layer)[] plays =
            {
                ("testchg", "ChargeRing"), ("testnail", "NailSpin"), ("testrail", "RailSquare"),
                ("testcoinhit", "CoinBurst"), ("testcoinbar", "Seg0"), ("testcoinmark", "CoinMark"),
            };
            foreach (var p in plays)
            {
                Do("set " + p.guid + " true", "frames 1");
                Assert.NotNull(Layer(p.layer));
                Do("set " + p.guid + " false", "frames 40");
                Assert.Null(Layer(p.layer));
            }
            // testcoinmark with the revolver must spawn a real Coin object.
            Do("set testcoinmark true", "weapon revolver", "frames 2");
            Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType(typeof(Coin)));
            Do("set testhit true", "frames 30");
            Assert.NotNull(Layer("HitBurst"));
            // F7 turns the crosshair back on, and testhp must tint it towards red.
            Do("key F7", "set testhp true", "frames 30");
            Assert.True(Layer("Cross").color.r > 0.4f && Layer("Cross").color.b < 0.8f);
        }

        [Fact]
        public void J22_SettingsPanel()
        {
            // Settings must survive Restart, so after a restart the panel reads back scale 150.
            Do("set scale 150");
            Assert.Contains("缩放百分比 = 150", Cfg);
            Restart();
            Assert.Contains("scale = 150", PanelLine("FloatSliderField scale "));
            Assert.Contains("icon=True", H.Panel());
            Assert.Contains("page 调校 / Tuning [page_tuning]", H.Panel());
            // Together, zhonly and compact drop the English page title and help text and turn the
            // page entry into a button. Both settings must hold after another restart.
            Do("set zhonly true", "set compact true");
            Restart();
            Assert.Contains("page 调校 [page_tuning] button=打开", H.Panel());
            Assert.DoesNotContain("Keep all off normally", H.Panel());
        }

        [Fact]
        public void J23_ConfiggyCleanUp()
        {
            // Before any frame, Configgy lists a menu for this plugin. One frame later that menu
            // is removed, and the log reports one duplicate page removed.
            string guid = H.Guid;
            Assert.Contains(Configgy.ConfigurationManager.Menus, m => m.GUID == guid);
            Do("frames 1");
            Assert.DoesNotContain(Configgy.ConfigurationManager.Menus, m => m.GUID == guid);
            Assert.Contains("已移除 Configgy 为本插件自动生成的 1 个重复配置页", Log);
        }

        [Fact]
        public void J24_WeaponLog()
        {
            // The hammer's in-game name and its mapped key must appear both in the log and in
            // weapons.log under the config folder.
            Do("weapon hammer", "frames 2");
            Assert.Contains("武器=Hammer → hammer", Log);
            Assert.Contains("Hammer  ->  hammer", File.ReadAllText(Path.Combine(Root, "config", "TechCrosshair", "weapons.log")));
        }
    }
}
