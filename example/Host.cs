/*
 * The host's part over the stand-ins in stubs/: the loader (BepInEx root, load TechCrosshair.dll,
 * add the [BepInPlugin] class to a GameObject, let Configgy make its pages), the game (one scene
 * with the camera, player, weapons, hit-stop controller and one enemy) and the player (one method
 * per command; Run takes a command line and answers it).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using BepInEx;
using HarmonyLib;
using PluginConfig.API;
using PluginConfig.API.Decorators;
using PluginConfig.API.Fields;
using UnityEngine;
using UnityEngine.UI;

namespace TechCrosshairExample
{
    /// <summary>
    /// 一个宿主 = 一个全新世界：引擎、补丁和插件静态状态都从头开始。
    /// </summary>
    public class Host
    {
        // 武器键 → 物体名、组件、槽位；名字和组件让插件自己的 Classify 认出这个键
        static readonly (string key, string name, Type comp, int slot)[] WEAPONS =
        {
            ("revolver", "Revolver", typeof(Revolver), 0),
            ("shotgun", "Shotgun", typeof(Shotgun), 1),
            ("nailgun", "Nailgun", typeof(Nailgun), 2),
            ("saw", "Saw Launcher", typeof(Nailgun), 2),
            ("railcannon", "Railcannon", typeof(Railcannon), 3),
            ("rocket", "Rocket Launcher", typeof(RocketLauncher), 4),
            ("hammer", "Hammer", typeof(ShotgunHammer), 1),
            ("arm", "Fist", typeof(Punch), 5),
        };

        /// <summary>
        /// Root is the full form of the constructor's path, and it is handed to
        /// Paths.BepInExRootPath before the plugin assembly is loaded.
        /// </summary>
        public readonly string Root;
        public readonly MonoBehaviour Plugin;
        public readonly Camera Cam;
        public readonly EnemyIdentifier Enemy;
        readonly GunControl gun;
        readonly NewMovement player;
        readonly TimeController timeCtrl;
        readonly Dictionary<string, GameObject> weapons = new Dictionary<string, GameObject>();
        /// <summary>
        /// Key of the active entry in weapons, or null when nothing is held; Fire and Charge refuse
        /// to act while it is null.
        /// </summary>
        string held;
        /// <summary>
        /// Units per second along z; Frames adds runSpeed / 60 to the camera each frame, so "run 6"
        /// moves it 0.1 per frame.
        /// </summary>
        float runSpeed;

        public Host(string root)
        {
            // 文件浏览器替身在 stubs/，放到 PATH 最前
            string stubs = FindStubs();
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // The prefix check keeps a second Host in the same process from putting the directory
            // in front of PATH again; with no directory found, PATH is left as it is.
            if (stubs != null && !path.StartsWith(stubs + Path.PathSeparator))
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            // 上一个世界的补丁按主人全部撤掉（不按补丁方法查找，各世界的插件副本共用一个模块号），引擎清空
            Harmony sweeper = new Harmony("host");
            // The patched methods are copied with ToList first, so the loop does not enumerate a
            // set that Unpatch is changing; the "*" owner removes every owner's patches on each
            // method.
            foreach (MethodBase m in Harmony.GetAllPatchedMethods().ToList()) sweeper.Unpatch(m, HarmonyPatchType.All, "*");
            EngineHost.Reset();
            Root = Path.GetFullPath(root);
            Paths.BepInExRootPath = Root;

            // ---- 游戏：一个场景（游戏程序集先于插件载入）----
            GameObject camGo = new GameObject("Main Camera");
            // Eye height of 1.6 on y; the "run" command moves this camera along z only.
            camGo.transform.position = new Vector3(0f, 1.6f, 0f);
            Cam = camGo.AddComponent<Camera>();
            player = new GameObject("Player").AddComponent<NewMovement>();
            GameObject gunGo = new GameObject("GunControl");
            // worldPositionStays is false, so GunControl and every weapon below it follow the
            // camera.
            gunGo.transform.SetParent(camGo.transform, false);
            gun = gunGo.AddComponent<GunControl>();
            foreach (var w in WEAPONS)
            {
                GameObject go = new GameObject(w.name);
                go.transform.SetParent(gunGo.transform, false);
                // "saw" gets a Nailgun component too, so only its object name tells it apart; Fire
                // on the saw calls Nailgun.Shoot, and Charge answers "saw has no charge".
                go.AddComponent(w.comp);
                // Every weapon starts inactive; Weapon activates just the chosen one.
                go.SetActive(false);
                weapons[w.key] = go;
            }
            timeCtrl = new GameObject("TimeController").AddComponent<TimeController>();
            Enemy = new GameObject("Enemy").AddComponent<EnemyIdentifier>();
            // The revolver, variation 0, is already held when the plugin's Awake runs.
            Weapon("revolver", 0);
            // 游戏先跑一秒（启动画面），加载器随后才运行插件
            for (int i = 0; i < 60; i++) EngineHost.Step(1f / 60f);

            // ---- 加载器：每个世界一份新的插件程序集，加到物体上（Awake 随即运行）----
            Assembly asm = new AssemblyLoadContext(null).LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "TechCrosshair.dll"));
            // First throws InvalidOperationException when no type carries BepInPlugin, so
            // construction fails outright.
            Type type = asm.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            // Because the context is new, this type is distinct from the one any earlier Host
            // loaded from the same file, and its static fields start empty.
            Plugin = (MonoBehaviour)new GameObject(type.Name).AddComponent(type);
            // Configgy 在启动尾声才为每个插件造页
            Configgy.ConfigurationManager.Menus.Clear();
            Configgy.ConfigurationManager.BuildMenus();
        }

        static string FindStubs()
        {
            // Walks from the base directory up to the filesystem root; the nearest ancestor
            // holding stubs/explorer.exe wins, and null means none was found.
            for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "stubs", "explorer.exe"))) return Path.Combine(d.FullName, "stubs");
            return null;
        }

        public string Guid => Plugin.GetType().GetCustomAttribute<BepInPlugin>().GUID;
        /// <summary>
        /// Paths.ConfigPath joined with "&lt;guid&gt;.cfg", the GUID read from the loaded plugin's
        /// BepInPlugin attribute.
        /// </summary>
        public string CfgPath => Path.Combine(Paths.ConfigPath, Guid + ".cfg");

        /// <summary>
        /// 执行一行命令并返回回答 / runs one command line and returns the answer.
        /// </summary>
        public string Run(string line)
        {
            // Empty entries are dropped, so repeated spaces between words do not shift the
            // argument positions.
            string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return "";
            // Invariant culture means "0.5" always parses with a dot; a missing argument or a bad
            // number throws, and Run does not catch it.
            float F(int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
            switch (a[0])
            {
                case "frames": Frames(int.Parse(a[1])); return "ok";
                // The variation is optional and defaults to 0.
                case "weapon": return Weapon(a[1], a.Length > 2 ? int.Parse(a[2]) : 0);
                case "fire": return Fire();
                case "charge": return Charge(F(1));
                case "coin": Coin(); return "ok";
                case "shootcoin": return ShootCoin();
                // Only the exact word "crit" as the second token makes the hit critical.
                case "hit": Hit(a.Length > 1 && a[1] == "crit"); return "ok";
                case "kill": Kill(); return "ok";
                case "hp": player.hp = int.Parse(a[1]); return "ok";
                case "hitstop": timeCtrl.HitStop(F(1)); return "ok";
                case "pause": Time.timeScale = 0f; return "ok";
                // Resume always restores a time scale of 1, whatever it was before the pause.
                case "resume": Time.timeScale = 1f; return "ok";
                case "run": runSpeed = F(1); return "ok";
                // The key name is matched without regard to case, so "key f8" gives KeyCode.F8.
                case "key": EngineHost.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), a[1], true)); return "ok";
                case "click": EngineHost.Click(new Vector2(F(1), F(2))); return "ok";
                case "screen": EngineHost.SetScreen(int.Parse(a[1]), int.Parse(a[2])); return "ok";
                case "panel": return Panel();
                // The remaining words are rejoined with single spaces, so string values may
                // contain spaces but runs of spaces shrink to one.
                case "set": return Set(a[1], string.Join(" ", a.Skip(2)));
                // Sends "true" through Set, which turns on a BoolField.
                case "press": return Set(a[1], "true");
                case "clipboard": return GUIUtility.systemCopyBuffer ?? "";
                case "hud": return Hud();
                default: return "unknown command: " + a[0];
            }
        }

        /// <summary>
        /// N 帧，每帧 1/60 秒；跑动时镜头每帧前移 / N frames of 1/60 s; the camera moves while running.
        /// </summary>
        public void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                // The camera moves before the step, so that frame's updates already see the new
                // position.
                if (runSpeed != 0f) Cam.transform.position += new Vector3(0f, 0f, runSpeed / 60f);
                EngineHost.Step(1f / 60f);
            }
        }

        public string Weapon(string key, int variation)
        {
            GameObject go = null;
            // An unknown key returns before anything changes, so the current weapon stays active.
            if (key != "none" && !weapons.TryGetValue(key, out go)) return "no weapon " + key;
            // Choosing the key already held deactivates and then reactivates the same object.
            if (held != null) weapons[held].SetActive(false);
            // none = 收起武器，GunControl 手里空着 / puts the weapon away
            if (key == "none")
            {
                held = null;
                gun.currentWeapon = null;
                return "holding none";
            }
            go.SetActive(true);
            held = key;
            gun.currentWeapon = go;
            // The slot comes from the table, so "hammer" reports slot 1 like the shotgun.
            gun.currentSlotIndex = WEAPONS.First(w => w.key == key).slot;
            gun.currentVariationIndex = variation;
            return "holding " + key + " " + variation;
        }

        public string Fire()
        {
            if (held == null) return "no weapon held";
            GameObject go = weapons[held];
            // Components are tried in a fixed order and the first match fires; a ShotgunHammer
            // matches none of them, so "hammer has no fire".
            if (go.GetComponent<Revolver>() is Revolver r) r.Shoot();
            else if (go.GetComponent<Shotgun>() is Shotgun s) s.Shoot();
            else if (go.GetComponent<Nailgun>() is Nailgun n) n.Shoot();
            else if (go.GetComponent<Railcannon>() is Railcannon rc) rc.Shoot();
            else if (go.GetComponent<RocketLauncher>() is RocketLauncher rl) rl.Shoot();
            else if (go.GetComponent<Punch>() is Punch p) p.PunchStart();
            else return held + " has no fire";
            return "fired " + held;
        }

        /// <summary>
        /// 0..1 的满蓄力比例，写进该武器自己的字段与门控；0 = 松开 / fraction of full charge; 0 releases.
        /// </summary>
        public string Charge(float x)
        {
            if (held == null) return "no weapon held";
            GameObject go = weapons[held];
            // Each weapon has its own scale: charge 0.5 sets a revolver's pierceCharge to 50, a
            // shotgun's primaryCharge to 1.5 and a railcannon's altCharge to 2.5.
            if (go.GetComponent<Revolver>() is Revolver r) { r.pierceCharge = 100f * x; r.chargingPierce = x > 0f; }
            else if (go.GetComponent<Shotgun>() is Shotgun s) s.primaryCharge = 3f * x;
            else if (go.GetComponent<Railcannon>() is Railcannon rc) rc.altCharge = 5f * x;
            else if (go.GetComponent<RocketLauncher>() is RocketLauncher rl) rl.cbCharge = x;
            else if (go.GetComponent<ShotgunHammer>() is ShotgunHammer h) { h.swingCharge = x; h.chargingSwing = x > 0f; }
            else return held + " has no charge";
            return "charge " + x.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Always throws from the revolver's component, even while another weapon is held and the
        /// revolver object is inactive.
        /// </summary>
        public void Coin() => weapons["revolver"].GetComponent<Revolver>().ThrowCoin();

        public string ShootCoin()
        {
            // Takes the last coin not yet shot, in FindObjectsOfType order; marking it shot is the
            // only change made.
            Coin c = UnityEngine.Object.FindObjectsOfType(typeof(Coin)).Cast<Coin>().LastOrDefault(x => !x.shot);
            if (c == null) return "no coin";
            c.shot = true;
            return "coin shot";
        }

        public void Hit(bool crit)
        {
            // A dead enemy is revived first, so hits and kills keep working after a kill.
            Revive();
            // Deals 1 damage, with 2 as the second argument for a critical hit and 0 otherwise.
            Enemy.DeliverDamage(1f, crit ? 2f : 0f);
        }

        public void Kill()
        {
            Revive();
            // Damage equal to the current health.
            Enemy.DeliverDamage(Enemy.health, 0f);
        }

        void Revive()
        {
            if (!Enemy.dead) return;
            Enemy.dead = false;
            Enemy.health = 10f;
        }

        public ConfigField Field(string guid) => Config().FindField(guid);

        /// <summary>
        /// First throws when no registered configurator carries the plugin's GUID.
        /// </summary>
        PluginConfigurator Config() => PluginConfigurator.Registered.First(p => p.guid == Guid);

        /// <summary>
        /// 玩家在面板里改一个控件 / the player edits one panel field.
        /// </summary>
        public string Set(string guid, string v)
        {
            // A null from Field matches no case and falls to the default answer.
            switch (Field(guid))
            {
                case BoolField b: b.Edit(bool.Parse(v)); break;
                case StringField s: s.Edit(v); break;
                case FloatSliderField f: f.Edit(float.Parse(v, CultureInfo.InvariantCulture)); break;
                case KeyCodeField k: k.Edit((KeyCode)Enum.Parse(typeof(KeyCode), v, true)); break;
                case ColorField c:
                    // The leading '#' is optional; "#FF8000" gives r 1, g 128/255 (about 0.502)
                    // and b 0, with alpha 1.
                    int rgb = Convert.ToInt32(v.TrimStart('#'), 16);
                    c.Edit(new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f));
                    break;
                default: return "no field " + guid;
            }
            // The field is read again after Edit, so the reply shows the value the field holds
            // afterwards.
            return guid + " = " + Value(Field(guid));
        }

        static string Value(ConfigField f)
        {
            switch (f)
            {
                case BoolField b: return b.value ? "true" : "false";
                case StringField s: return s.value;
                case FloatSliderField fs: return fs.value.ToString(CultureInfo.InvariantCulture);
                case KeyCodeField k: return k.value.ToString();
                case ColorField c: return c.value.ToString();
                // Other field types give null, which prints as nothing after the "=".
                default: return null;
            }
        }

        /// <summary>
        /// 面板树：页、标题、控件（guid 与值）/ the settings panel tree.
        /// </summary>
        public string Panel()
        {
            StringBuilder sb = new StringBuilder();
            PluginConfigurator pc = Config();
            // icon shows True or False depending on whether an icon is set.
            sb.AppendLine("plugin " + pc.displayName + " [" + pc.guid + "] icon=" + (pc.icon != null));
            PanelLines(sb, pc.rootPanel, 1);
            return sb.ToString().TrimEnd();
        }

        static void PanelLines(StringBuilder sb, ConfigPanel p, int depth)
        {
            foreach (ConfigField f in p.Children)
            {
                // Two spaces per level; the root panel's children sit at depth 1.
                sb.Append(' ', depth * 2);
                if (f is ConfigPanel sub)
                {
                    sb.AppendLine("page " + sub.displayName + " [" + sub.guid + "] button=" + sub.buttonText);
                    PanelLines(sb, sub, depth + 1);
                }
                else if (f is ConfigHeader h) sb.AppendLine("header " + h.text);
                else sb.AppendLine(f.GetType().Name + " " + f.guid + " = " + Value(f) + "  (" + f.displayName + ")");
            }
        }

        /// <summary>
        /// HUD 画布上每个显示中的图层 / each enabled layer of the HUD canvas.
        /// </summary>
        public string Hud()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Graphic g in Layers()) sb.AppendLine(Describe(g));
            return sb.ToString().TrimEnd();
        }

        public IEnumerable<Graphic> Layers()
        {
            // Only root objects are searched, so the canvas must sit at the scene root under this
            // exact name.
            GameObject canvas = EngineHost.Roots.FirstOrDefault(g => g.name == "TechCrosshairCanvas");
            // A missing or inactive canvas yields no layers at all.
            if (canvas == null || !canvas.activeInHierarchy) return Enumerable.Empty<Graphic>();
            List<Graphic> list = new List<Graphic>();
            Walk(canvas.transform, list);
            return list;
        }

        static void Walk(Transform t, List<Graphic> list)
        {
            // An inactive object hides its whole subtree; the walk lists a parent's graphics
            // before its children's.
            if (!t.gameObject.activeSelf) return;
            foreach (Component c in t.gameObject.GetComponents<Component>())
                if (c is Graphic g && g.enabled) list.Add(g);
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), list);
        }

        /// <summary>
        /// The first match in walk order, or null when that layer is hidden or missing.
        /// </summary>
        public Graphic Layer(string name) => Layers().FirstOrDefault(g => g.name == name);

        public static Texture LayerTexture(Graphic g)
        {
            if (g is RawImage r) return r.texture;
            // An Image without a sprite counts as having no texture.
            if (g is Image im && im.sprite != null) return im.sprite.texture;
            return null;
        }

        /// <summary>
        /// Counts the pixels with alpha above 0; a texture that is not a Texture2D counts as 0.
        /// </summary>
        public static int Opaque(Texture t) => t is Texture2D t2 ? t2.GetPixels().Count(c => c.a > 0f) : 0;

        static string Describe(Graphic g)
        {
            RectTransform rt = g.rectTransform;
            // The z rotation is printed to one decimal place.
            string s = g.name + " size=" + rt.sizeDelta + " pos=" + rt.anchoredPosition
                + " rot=" + rt.localEulerAngles.z.ToString("0.0", CultureInfo.InvariantCulture) + " color=" + g.color;
            Texture t = LayerTexture(g);
            if (t != null) s += " tex=" + t.width + "x" + t.height + " px=" + Opaque(t);
            if (g is Text tx) s += " text=" + tx.text;
            // Image fill is printed to two decimal places.
            if (g is Image im) s += " fill=" + im.fillAmount.ToString("0.00", CultureInfo.InvariantCulture);
            return s;
        }
    }
}
