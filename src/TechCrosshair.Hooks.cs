/*
 * Finds the game's weapon, time and enemy types by reflection, then patches firing, coin throws,
 * coin updates, enemy damage and death so that static state (kick, nailgun spin and heat, rail
 * fire time, coin tracks) is updated when they run. Each frame, Update decays the kick, handles
 * the hotkey, retries type and weapon lookup, advances the three coin track slots and then calls
 * UpdateHud. Coin binding has three paths: the Revolver coin field after ThrowCoin, the Coin
 * component's own update method, and a throttled scene scan as fallback. Settings-panel helpers
 * pair each PluginConfigurator field with a BepInEx config entry in both directions.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PluginConfig.API;
using PluginConfig.API.Decorators;
using PluginConfig.API.Fields;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RendaVia
{
    public partial class TechCrosshair : BaseUnityPlugin
    {
        // ---------- 配置面板 ----------
        private int PcBool(ConfigPanel p, string name, string id, ConfigEntry<bool> e, Action<bool> extra = null)
        {
            // The field starts from the stored value; the handler writes every change back to the
            // entry and then runs the optional extra callback with the new value.
            var f = new BoolField(p, L(name), id, e.Value);
            f.postValueChangeEvent += v => { e.Value = v; if (extra != null) extra(v); };
            // Registers a refresh action in panelSync that copies the entry back into the field,
            // so a change made outside the panel (such as the hotkey writing CfgEnabled) can be
            // shown.
            panelSync.Add(() => f.value = e.Value);
            return 1;
        }
        private int PcColor(ConfigPanel p, string name, string id, ConfigEntry<int> r, ConfigEntry<int> g, ConfigEntry<int> b)
        {
            // Channels are stored as 0–255 ints, so they are divided by 255 for the field; alpha
            // is always 1.
            var init = new Color(r.Value / 255f, g.Value / 255f, b.Value / 255f, 1f);
            var f = new ColorField(p, L(name), id, init);
            f.postValueChangeEvent += v =>
            {
                // Each channel is rounded and clamped back to 0–255, for example 0.2 × 255 = 51.
                r.Value = Mathf.Clamp(Mathf.RoundToInt(v.r * 255f), 0, 255);
                g.Value = Mathf.Clamp(Mathf.RoundToInt(v.g * 255f), 0, 255);
                b.Value = Mathf.Clamp(Mathf.RoundToInt(v.b * 255f), 0, 255);
            };
            panelSync.Add(() => f.value = new Color(r.Value / 255f, g.Value / 255f, b.Value / 255f, 1f));
            return 1;
        }
        private int PcSlider(ConfigPanel p, string name, string id, ConfigEntry<int> e, int min, int max)
        {
            // The slider works in floats over [min, max]; the handler rounds back to int, so 42.6
            // is stored as 43.
            var f = new FloatSliderField(p, L(name), id, new Tuple<float, float>(min, max), e.Value, 0);
            f.postValueChangeEvent += v => e.Value = Mathf.RoundToInt(v);
            panelSync.Add(() => f.value = e.Value);
            return 1;
        }
        private int PcKey(ConfigPanel p, string name, string id, ConfigEntry<KeyboardShortcut> e)
        {
            // Only the main key is shown and edited; modifiers of the stored shortcut are not
            // represented.
            var f = new KeyCodeField(p, L(name), id, e.Value.MainKey);
            f.postValueChangeEvent += v =>
            {
                var cur = e.Value;
                // The entry is written only when the key actually changed, and the new shortcut is
                // built from the key alone, so any modifiers are dropped at that point.
                if (v != cur.MainKey) e.Value = new KeyboardShortcut(v);
            };
            panelSync.Add(() => f.value = e.Value.MainKey);
            return 1;
        }
        // 生成模组列表里的小图标：白色准心环（透明底）
        private Sprite MakePanelIcon()
        {
            // 64×64 icon with centre and radius both 32: the outer ring lies at 0.78 × 32 ≈ 25 px,
            // the half-transparent inner ring at 12.8 px, and each of the four ticks runs from 8.3
            // to 30.7 px out, which leaves the centre open.
            var tex = new Texture2D(64, 64, TextureFormat.ARGB32, false);
            tex.filterMode = FilterMode.Bilinear;
            Color[] pix = new Color[64 * 64];
            // The buffer is cleared to fully transparent before being handed to Ctx, so untouched
            // pixels stay see-through.
            for (int i = 0; i < pix.Length; i++) pix[i] = new Color(0f, 0f, 0f, 0f);
            Ctx ctx = new Ctx(pix, 64);
            float c = 32f, r = 32f;
            Color wht = Color.white;
            ctx.Circle(c, c, r * 0.78f, 3f, wht);
            Color dot = Color.white; dot.a = 0.55f;
            ctx.Circle(c, c, r * 0.40f, 1.8f, dot);
            ctx.Line(c - r * 0.96f, c, c - r * 0.26f, c, 2.6f, wht);
            ctx.Line(c + r * 0.26f, c, c + r * 0.96f, c, 2.6f, wht);
            ctx.Line(c, c - r * 0.96f, c, c - r * 0.26f, 2.6f, wht);
            ctx.Line(c, c + r * 0.26f, c, c + r * 0.96f, 2.6f, wht);
            tex.SetPixels(pix);
            tex.Apply(false, false);
            // Pivot at the centre, 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Searches the loaded assemblies for the game's Assembly-CSharp and caches GunControl with
        /// its weapon, slot and variation fields. The loop only breaks once GunControl is found.
        /// Until then, Update calls this every frame, because nextFind is only advanced by the
        /// weapon search, which needs gunType.
        /// </summary>
        private void ResolveTypes()
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.GetName().Name != "Assembly-CSharp") continue;
                gameAsm = a;
                gunType = a.GetType("GunControl");
                if (gunType != null)
                {
                    fWeapon = gunType.GetField("currentWeapon", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    fSlot = gunType.GetField("currentSlotIndex", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    fVar = gunType.GetField("currentVariationIndex", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    break;
                }
            }
            // Revolver.coin and TimeController.currentStop are resolved once the assembly is
            // known; a missing field only logs a warning and leaves its reference null.
            if (gameAsm != null)
            {
                Type rev = gameAsm.GetType("Revolver");
                if (rev != null) fCoin = rev.GetField("coin", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                timeCtrlType = gameAsm.GetType("TimeController");
                if (timeCtrlType != null)
                {
                    fStop = timeCtrlType.GetField("currentStop", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    if (fStop == null) Log.LogWarning("[TechCrosshair] TimeController 没有 currentStop 字段，命中停顿动效会失效");
                }
                else Log.LogWarning("[TechCrosshair] 没找到 TimeController，命中停顿动效会失效");
            }
        }

        private void InstallHooks()
        {
            Log.LogInfo("[TechCrosshair] 准备安装开火钩子，程序集=" + (gameAsm != null ? "有" : "无"));
            // Every hook needs the game assembly, so nothing is patched before ResolveTypes has
            // found it.
            if (gameAsm == null) return;
            string[] names = { "Revolver", "Shotgun", "Nailgun", "Railcannon", "RocketLauncher", "Punch" };
            // Patch targets are found by name as static non-public methods of this class, so
            // renaming OnShot, OnCoinThrow, OnCoinTick, OnEnemyDeliverDamage or OnEnemyDeath makes
            // that lookup fail.
            MethodInfo miShot = typeof(TechCrosshair).GetMethod("OnShot", BindingFlags.Static | BindingFlags.NonPublic);
            int count = 0;
            foreach (string tn in names)
            {
                Type t = gameAsm.GetType(tn);
                if (t == null) continue;
                // DeclaredOnly limits the search to methods each weapon class declares itself;
                // every overload whose name is in the list gets the same OnShot prefix.
                MethodInfo[] all = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                foreach (MethodInfo m in all)
                {
                    string n = m.Name;
                    bool ok = (n == "Shoot") || (n == "ShootMagnet") || (n == "ShootZapper") || (n == "SuperSaw") || (n == "ShootCannonball") || (n == "ShootNapalm") || (n == "PunchStart");
                    if (!ok) continue;
                    // A failed patch is caught per method, so one bad target only costs that hook
                    // and the rest are still counted.
                    try
                    {
                        harmony.Patch(m, prefix: new HarmonyMethod(miShot));
                        count++;
                    }
                    catch (Exception ex)
                    {
                        Log.LogWarning("[TechCrosshair] 挂钩失败 " + t.Name + "." + n + "：" + ex.GetType().Name);
                    }
                }
            }
            Log.LogInfo("[TechCrosshair] 开火动效钩子 " + count + " 个");
            // 硬币：从枪的 coin 字段直接拿那枚硬币对象
            try
            {
                Type rev = gameAsm.GetType("Revolver");
                if (rev != null)
                {
                    MethodInfo mt = rev.GetMethod("ThrowCoin", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    MethodInfo post = typeof(TechCrosshair).GetMethod("OnCoinThrow", BindingFlags.Static | BindingFlags.NonPublic);
                    // The postfix reads fCoin, so it is installed only when that field was
                    // resolved as well as ThrowCoin.
                    if (mt != null && post != null && fCoin != null)
                    {
                        harmony.Patch(mt, postfix: new HarmonyMethod(post));
                        Log.LogInfo("[TechCrosshair] 硬币钩子已挂载");
                    }
                }
            }
            catch (Exception ex) { Log.LogWarning("[TechCrosshair] 硬币钩子失败：" + ex.GetType().Name); }
            // 命中反馈 / 击杀判定
            try
            {
                Type eid = gameAsm.GetType("EnemyIdentifier");
                if (eid != null)
                {
                    // dead is looked up as a public instance field only.
                    fEidDead = eid.GetField("dead", BindingFlags.Public | BindingFlags.Instance);
                    MethodInfo dmg = null;
                    MethodInfo[] eidMethods = eid.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    foreach (MethodInfo m in eidMethods)
                    {
                        if (m.Name != "DeliverDamage") continue;
                        ParameterInfo[] ps = m.GetParameters();
                        bool hasCrit = false;
                        // Of the DeliverDamage overloads, the first one with a float parameter
                        // named critMultiplier is chosen; when none matches, hit feedback stays
                        // off.
                        for (int k = 0; k < ps.Length; k++)
                            if (ps[k].Name == "critMultiplier" && ps[k].ParameterType == typeof(float)) hasCrit = true;
                        if (hasCrit) { dmg = m; break; }
                    }
                    MethodInfo postDmg = typeof(TechCrosshair).GetMethod("OnEnemyDeliverDamage", BindingFlags.Static | BindingFlags.NonPublic);
                    if (dmg != null && postDmg != null)
                    {
                        harmony.Patch(dmg, postfix: new HarmonyMethod(postDmg));
                        Log.LogInfo("[TechCrosshair] 命中反馈钩子已挂载");
                    }
                    else Log.LogWarning("[TechCrosshair] 没找到 EnemyIdentifier.DeliverDamage，命中反馈关闭");
                    MethodInfo postDeath = typeof(TechCrosshair).GetMethod("OnEnemyDeath", BindingFlags.Static | BindingFlags.NonPublic);
                    // Death(bool) is preferred, and the parameterless Death is the fallback.
                    MethodInfo death = eid.GetMethod("Death", new Type[] { typeof(bool) });
                    if (death == null) death = eid.GetMethod("Death", Type.EmptyTypes);
                    if (death != null && postDeath != null)
                    {
                        harmony.Patch(death, postfix: new HarmonyMethod(postDeath));
                        Log.LogInfo("[TechCrosshair] 击杀判定钩子已挂载");
                    }
                }
            }
            catch (Exception ex) { Log.LogWarning("[TechCrosshair] 命中反馈钩子失败：" + ex.GetType().Name); }
            // Coin 类自身的更新：硬币一出现就能绑定
            try
            {
                Type coinType = gameAsm.GetType("Coin");
                if (coinType != null)
                {
                    MethodInfo tick = null;
                    MethodInfo[] coinMethods = coinType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    string[] tickNames = { "CoinUpdate", "Start", "Awake" };
                    // Tries the names in priority order (CoinUpdate, then Start, then Awake) and
                    // takes the first parameterless method the Coin class declares; the outer loop
                    // stops as soon as one is found.
                    for (int k = 0; k < tickNames.Length && tick == null; k++)
                    {
                        foreach (MethodInfo m in coinMethods)
                        {
                            if (m.Name == tickNames[k] && m.GetParameters().Length == 0) { tick = m; break; }
                        }
                    }
                    MethodInfo pre = typeof(TechCrosshair).GetMethod("OnCoinTick", BindingFlags.Static | BindingFlags.NonPublic);
                    if (tick != null && pre != null)
                    {
                        harmony.Patch(tick, prefix: new HarmonyMethod(pre));
                        Log.LogInfo("[TechCrosshair] Coin 类钩子已挂载：" + tick.Name);
                    }
                    else Log.LogInfo("[TechCrosshair] Coin 类钩子跳过（方法=" + (tick != null) + "）");
                }
            }
            catch (Exception ex) { Log.LogWarning("[TechCrosshair] Coin 类钩子失败：" + ex.GetType().Name); }
        }

        // 武器开火：准心 Kick；钉枪加转速和热量，电磁炮记下开火时刻
        private static void OnShot(object __instance)
        {
            // The kick is set before the type checks, so every patched weapon method resets it to
            // full; Update then lowers it by 6 per unscaled second.
            kick = 1f;
            try
            {
                Component c = __instance as Component;
                if (c == null) return;
                string tn = c.GetType().Name;
                // Any component type name containing "Nail" (any case) counts as a nailgun. Each
                // shot adds 380 spin up to 1900, so five shots from rest reach the cap. Heat rises
                // by 0.055 up to 1, which takes about 19 shots from cold.
                if (tn.IndexOf("Nail", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    nailSpinVel = Mathf.Min(nailSpinVel + 380f, 1900f);
                    nailHeat = Mathf.Clamp01(nailHeat + 0.055f);
                }
                else if (tn == "Railcannon")
                {
                    // Unscaled time is used, so slowed or stopped game time does not shift the
                    // rail fire timestamp.
                    railAt = Time.unscaledTime;
                }
            }
            catch { }
        }
        // 投硬币后：从枪的 coin 字段取硬币对象，启动计时镜面。挂不了就退回扫场景
        private static void OnCoinThrow(object __instance)
        {
            // The throw time uses scaled Time.time; both the 1.2 s binding window in OnCoinTick
            // and the 1.5 s retry window in UpdateCoin are measured from it.
            coinThrowAt = Time.time;
            coinNextScan = Time.time + 0.03f;
            try
            {
                if (fCoin != null)
                {
                    GameObject go = fCoin.GetValue(__instance) as GameObject;
                    // The fast path binds the coin object read from the revolver and returns; a
                    // null or inactive value falls through to a scene scan right away.
                    if (go != null && go.activeInHierarchy) { BindCoin(go, "字段"); return; }
                }
            }
            catch (Exception ex) { Log.LogWarning("[TechCrosshair] 读硬币字段失败：" + ex.GetType().Name); }
            FindThrownCoin("抛出后扫描");
        }

        // 站在硬币 Coin 组件自己的更新里绑定它：不必反射扫整个场景
        private static void OnCoinTick(object __instance)
        {
            // A value of 0 or less means no coin has been thrown yet, so coin updates outside a
            // recent throw are ignored.
            if (coinThrowAt <= 0f) return;
            if (Time.time - coinThrowAt > 1.2f) return;
            try
            {
                Component c = __instance as Component;
                if (c == null) return;
                GameObject go = c.gameObject;
                if (go == null || !go.activeInHierarchy) return;
                // Coins that are already tracked or already lying on the ground are skipped, so a
                // coin update after binding does not reset its track.
                if (FindTrack(go) != null) return;
                if (CoinGrounded(go, null)) return; // 落地的硬币不绑
                BindCoin(go, "Coin 更新");
            }
            catch { }
        }

        /// <summary>
        /// 一枚硬币的追踪槽：就地复用，不会重新分配。
        /// </summary>
        internal class CoinTrack
        {
            public readonly float Scale;     // 构造时给定的行参数
            public readonly Color Tint;
            public readonly bool Alt;
            public bool Alive;
            public GameObject Obj;
            public Rigidbody Rb;
            public float Life;               // 绑定后经过的秒数
            public bool WasShot;
            public bool Landed;
            public float Still;              // 静止累计秒数

            public CoinTrack(float scale, Color tint, bool alt)
            {
                Scale = scale;
                Tint = tint;
                Alt = alt;
            }
        }

        private static CoinTrack FindTrack(GameObject go)
        {
            // Linear scan of the three fixed slots; only a live slot holding the same object
            // counts as a match.
            for (int i = 0; i < COIN_ROWS; i++)
            {
                CoinTrack t = coinTracks[i];
                if (t.Alive && t.Obj == go) return t;
            }
            return null;
        }

        // 硬币是否已经落地：脚下一个点射线命中地面，且竖直速度接近 0
        private static bool CoinGrounded(GameObject go, Rigidbody rb)
        {
            if (go == null) return false;
            try
            {
                if (rb == null) rb = go.GetComponent<Rigidbody>();
                // Casts 0.45 units straight down against all layers, ignoring triggers. With no
                // ground below, the coin is never grounded, whatever its speed.
                if (!Physics.Raycast(go.transform.position, Vector3.down, 0.45f, -1, QueryTriggerInteraction.Ignore)) return false;
                // When there is ground but no rigidbody, the coin counts as grounded.
                if (rb == null) return true;
                // Requires vertical velocity below 0.6 and speed below √3 ≈ 1.73; for example (0,
                // −1, 1) has a squared speed of 2 and passes. Any exception reports not grounded.
                return rb.velocity.y < 0.6f && rb.velocity.sqrMagnitude < 3f;
            }
            catch { return false; }
        }

        // 绑定刚刚抛出的硬币
        private static void BindCoin(GameObject go, string how)
        {
            if (go == null) return;
            // Slot choice: reuse the coin's own track, else the first dead slot, else evict the
            // live track with the largest Life, which is the oldest binding.
            CoinTrack t = FindTrack(go);
            if (t == null)
            {
                for (int i = 0; i < COIN_ROWS; i++) if (!coinTracks[i].Alive) { t = coinTracks[i]; break; }
                if (t == null)
                {
                    t = coinTracks[0];
                    for (int i = 1; i < COIN_ROWS; i++) if (coinTracks[i].Life > t.Life) t = coinTracks[i];
                }
            }
            // All per-coin state is reset, so a reused slot carries nothing over from the coin it
            // held before.
            t.Obj = go;
            t.Rb = go.GetComponent<Rigidbody>();
            t.Life = 0f;
            t.Alive = true;
            t.WasShot = false;
            t.Landed = false;
            t.Still = 0f;
            // The Coin "shot" field is looked up once from the first Coin component found and then
            // cached statically for every later coin.
            if (fCoinShot == null)
            {
                Component[] cs = go.GetComponents<Component>();
                for (int i = 0; i < cs.Length; i++)
                {
                    if (cs[i] == null || cs[i].GetType().Name != "Coin") continue;
                    fCoinShot = cs[i].GetType().GetField("shot", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    break;
                }
            }
            if (coinDbgOn) Log.LogInfo("[TechCrosshair] 硬币绑定(" + how + ")： " + go.name + " 刚体=" + (t.Rb != null ? "有" : "无"));
            if (coinDbgOn) DumpCoin(go);
        }

        private static void DumpCoin(GameObject go)
        {
            // Runs at most once per session, and only while coin debugging is on.
            if (coinDumpDone || !coinDbgOn) return;
            coinDumpDone = true;
            try
            {
                Component[] comps = go.GetComponents<Component>();
                for (int i = 0; i < comps.Length; i++)
                {
                    Component c = comps[i];
                    if (c == null) continue;
                    Type ct = c.GetType();
                    if (ct.Name != "Coin") continue;
                    Log.LogInfo("[coin类] 类型=" + ct.FullName);
                    FieldInfo[] fs = ct.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    for (int j = 0; j < fs.Length; j++)
                    {
                        FieldInfo f = fs[j];
                        // Each value is logged as "?" when reading it throws, "null" when empty,
                        // the object name for Unity objects, and ToString otherwise.
                        string v = "?";
                        try
                        {
                            object o = f.GetValue(c);
                            if (o == null) v = "null";
                            else if (o is UnityEngine.Object) v = ((UnityEngine.Object)o).name;
                            else v = o.ToString();
                        }
                        catch { }
                        Log.LogInfo("[coin类] 字段 " + f.FieldType.Name + " " + f.Name + " = " + v);
                    }
                    MethodInfo[] ms = ct.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    for (int j = 0; j < ms.Length; j++) Log.LogInfo("[coin类] 方法 " + ms[j].Name);
                }
            }
            catch (Exception ex) { Log.LogWarning("[TechCrosshair] Coin 字段导出失败：" + ex.GetType().Name); }
        }

        // 退回方案：扫场景里所有带 Rigidbody 的"coin"物体，取仍在动且竖直速度最大的那枚
        private static void FindThrownCoin(string why)
        {
            try
            {
                // Fallback search over every Rigidbody in the scene; only active objects whose
                // name contains "coin" (any case) and that are not grounded are candidates.
                UnityEngine.Object[] rbs = UnityEngine.Object.FindObjectsOfType(typeof(Rigidbody));
                GameObject best = null;
                float bestVy = -999f;
                GameObject first = null;
                for (int i = 0; i < rbs.Length; i++)
                {
                    Rigidbody rb = (Rigidbody)rbs[i];
                    if (rb == null) continue;
                    GameObject go = rb.gameObject;
                    if (go == null || !go.activeInHierarchy) continue;
                    if (go.name.IndexOf("coin", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (CoinGrounded(go, rb)) continue; // 落地的硬币不绑
                    if (first == null) first = go;
                    float vy = rb.velocity.y;
                    // The candidate with the highest upward velocity is preferred, because a coin
                    // that was just thrown is still rising. The first candidate is used only if
                    // none beat the −999 starting value.
                    if (vy > bestVy) { bestVy = vy; best = go; }
                }
                if (best != null) BindCoin(best, why + "，上升最快");
                else if (first != null) BindCoin(first, why + "，取第一枚");
                else if (coinDbgOn) Log.LogInfo("[TechCrosshair] " + why + "：场上没有找到硬币刚体");
            }
            catch (Exception ex) { Log.LogWarning("[TechCrosshair] 扫描硬币失败：" + ex.GetType().Name); }
        }

        // 每帧推进所有硬币追踪：判定落地和被枪打中
        private void UpdateCoin()
        {
            // dt is floored at 0.0001 so Life and Still still advance when deltaTime is 0.
            float dt = Mathf.Max(0.0001f, Time.deltaTime);
            for (int i = 0; i < COIN_ROWS; i++)
            {
                CoinTrack t = coinTracks[i];
                if (!t.Alive) continue;
                try
                {
                    // A destroyed or deactivated coin frees its slot at once.
                    if (t.Obj == null || !t.Obj.activeInHierarchy) { t.Alive = false; continue; }
                    t.Life += dt;
                    // 落地判定：竖直速度≈0 且脚下 Raycast 命中地面
                    t.Landed = false;
                    // Landing is only judged after 0.35 s of tracked life and only for coins with
                    // a rigidbody.
                    if (t.Rb != null && t.Life > 0.35f)
                    {
                        Vector3 p = t.Obj.transform.position;
                        bool groundHit = false;
                        try { groundHit = Physics.Raycast(p, Vector3.down, 0.55f, -1, QueryTriggerInteraction.Ignore); } catch { }
                        bool overlap = false;
                        // 球形检测跳过硬币自身的碰撞体 / the coin's own colliders are not ground contact
                        try { foreach (Collider c in Physics.OverlapSphere(p, 0.30f, -1, QueryTriggerInteraction.Ignore)) if (c.attachedRigidbody != t.Rb) overlap = true; } catch { }
                        float vy = t.Rb.velocity.y;
                        float speed = t.Rb.velocity.sqrMagnitude;
                        // 静止近似落地：刚停下速度几乎为 0 也算落地
                        bool slow = Mathf.Abs(vy) < 0.8f && speed < 3f;
                        bool moving = speed < 0.35f; // 几乎不动：即使没测到地面也更快计入静止
                        // Still builds up at 1× while slow with ground contact, at 1.5× while
                        // nearly stopped without it, and any other frame resets it to 0. At 0.06
                        // the coin has landed: at 60 fps (dt ≈ 0.0167) that takes 4 frames with
                        // ground contact, or 3 frames when nearly stopped (0.025 per frame).
                        if (slow && (groundHit || overlap)) t.Still += dt;
                        else if (moving) t.Still += dt * 1.5f; else t.Still = 0f;
                        if (t.Still >= 0.06f) t.Landed = true;
                    }
                    // 被枪打中检测
                    bool shot = false;
                    try
                    {
                        if (fCoinShot != null)
                        {
                            // Reads the cached shot field from the coin's Coin component, which is
                            // found by the field's declaring type; anything other than a true bool
                            // counts as not shot.
                            object o = fCoinShot.GetValue(t.Obj.GetComponent(fCoinShot.DeclaringType));
                            shot = (o is bool) && (bool)o;
                        }
                    }
                    catch { }
                    if (shot)
                    {
                        // WasShot makes the burst fire only on the first frame the flag is seen;
                        // tracking then ends.
                        if (!t.WasShot) { t.WasShot = true; TriggerCoinBurst(t.Obj); } // 被打中瞬间：命中闪光
                        t.Alive = false; // 硬币曝光已通知，不再追踪
                    }
                    if (t.Life > 5f) t.Alive = false;
                    // 落地（开启时）或超过保持时间就停止追踪
                    float hold = Mathf.Clamp(CfgCoinHold.Value / 100f, 0.6f, 5f);
                    // Landing ends tracking only when CfgCoinLand is enabled; otherwise the coin
                    // stays tracked until the hold time runs out.
                    if (t.Landed && CfgCoinLand.Value) t.Alive = false;
                    else if (t.Life > hold) t.Alive = false;
                }
                catch { t.Alive = false; }
            }
            // 没有追踪中的硬币：抛出后有效期内重试绑定
            bool any = false;
            for (int i = 0; i < COIN_ROWS; i++) if (coinTracks[i].Alive) { any = true; break; }
            // With no live track, rescans every 0.15 s for up to 1.5 s after a throw, starting
            // once coinNextScan (set 0.03 s after the throw) has passed.
            if (!any && coinThrowAt > 0f && Time.time - coinThrowAt < 1.5f && Time.time > coinNextScan)
            {
                coinNextScan = Time.time + 0.15f;
                FindThrownCoin("重试扫描");
            }
        }

        private void Update()
        {
            if (pendingReset.Count > 0)
            {
                // Each queued field is set back to false once and the queue is emptied, so it is
                // handled only once; errors on single fields are ignored.
                for (int i = 0; i < pendingReset.Count; i++) { try { pendingReset[i].value = false; } catch { } }
                pendingReset.Clear();
            }
            // Decays at 6 per unscaled second, so a full kick of 1 fades out in about 0.17 s even
            // while game time is slowed.
            if (kick > 0f) kick = Mathf.Max(0f, kick - Time.unscaledDeltaTime * 6f);
            SweepConfiggy();
            fxOn = CfgFx.Value;
            if (CfgKey.Value.MainKey != KeyCode.None && Input.GetKeyDown(CfgKey.Value.MainKey))
            {
                // The hotkey flips the local flag and also writes it to CfgEnabled, which saves
                // the toggle to the config entry; SyncPanel then shows it on the Enabled switch.
                on = !on;
                CfgEnabled.Value = on;
                SyncPanel();
                Log.LogInfo(on ? "[TechCrosshair] 自定义准心已开启" : "[TechCrosshair] 自定义准心已关闭");
            }
            // 游戏类型可能晚一些才注册，没找到就继续重试
            if (gunType == null && Time.realtimeSinceStartup > nextFind) ResolveTypes();
            UpdateCoin();
            DebugThrowCoin();
            // The cast lets Unity's destroyed-object check apply, so a stale controller reference
            // is cleared and the search below runs again.
            if (gun != null && !(gun as UnityEngine.Object)) gun = null;
            if (gun == null && Time.realtimeSinceStartup > nextFind && gunType != null)
            {
                // Searches for GunControl at most every 2 s of real time while no controller is
                // held.
                nextFind = Time.realtimeSinceStartup + 2f;
                try
                {
                    UnityEngine.Object g = UnityEngine.Object.FindObjectOfType(gunType);
                    if (g != null)
                    {
                        gun = g;
                        if (!loggedGun) { loggedGun = true; Log.LogInfo("[TechCrosshair] 已定位玩家武器控制器"); }
                    }
                }
                catch { }
            }
            // The HUD update runs last, so it sees this frame's kick, toggle and coin state.
            UpdateHud();
        }

        private void OnGUI()
        {
        }

        // 出手方式 -> 枪的形状因子
        private static float Factor(string key)
        {
            // Keys must match exactly in lower case; an unknown key gives 1.0, while the literal
            // key "default" gives 0.8.
            switch (key)
            {
                case "revolver": return 0.74f;
                case "shotgun": return 0.94f;
                case "nailgun": return 0.94f;
                case "railcannon": return 0.86f;
                case "rocket": return 1.0f;
                case "arm": return 0.62f;
                case "hammer": return 1.0f;
                case "saw": return 0.9f;
                case "default": return 0.8f;
                default: return 1.0f;
            }
        }
        // 出手方式 -> 开火强度
        private static float FireStrength(string key)
        {
            // There is no "hammer" case here, so it falls to the default strength of 0.65 like any
            // unknown key.
            switch (key)
            {
                case "revolver": return 0.55f;
                case "shotgun": return 1.0f;
                case "nailgun": return 0.35f;
                case "railcannon": return 0.8f;
                case "rocket": return 1.15f;
                case "arm": return 0.7f;
                case "saw": return 0.75f;
                default: return 0.65f;
            }
        }

        private Texture2D GetRing(Color c)
        {
            // The key is fixed and c is never read, so every call shares one cached white texture.
            string key = "ring_w"; // 固定缓存键：白色环
            Texture2D t;
            // The null check also catches a cached texture that Unity has destroyed, and the
            // texture is then rebuilt.
            if (texCache.TryGetValue(key, out t) && t != null) return t;
            Texture2D tex = new Texture2D(CANVAS, CANVAS, TextureFormat.ARGB32, false);
            tex.filterMode = FilterMode.Bilinear;
            Color[] pix = new Color[CANVAS * CANVAS];
            for (int i = 0; i < pix.Length; i++) pix[i] = new Color(0f, 0f, 0f, 0f);
            Ctx ctx = new Ctx(pix);
            const float cx = 128f, cy = 128f;
            Color wht = Color.white; wht.a = 0.9f;
            // Drawn around (128, 128): a thick main ring at radius 74 and a thin outer ring at 84
            // at alpha 0.35.
            ctx.Circle(cx, cy, 74f, 3.5f, wht); // 主环（粗）
            Color faint = Color.white; faint.a = 0.35f;
            ctx.Circle(cx, cy, 84f, 1.6f, faint); // 外圈（细）
            tex.SetPixels(pix);
            tex.Apply(false, false);
            texCache[key] = tex;
            return tex;
        }

        private UnityEngine.Font PvFont()
        {
            try
            {
                // LegacyRuntime.ttf is tried first and Arial.ttf second, since Unity ships one or
                // the other depending on engine version; null is returned if both fail.
                UnityEngine.Font builtin = UnityEngine.Resources.GetBuiltinResource<UnityEngine.Font>("LegacyRuntime.ttf");
                if (builtin != null) return builtin;
            }
            catch (System.Exception) { }
            try { return UnityEngine.Resources.GetBuiltinResource<UnityEngine.Font>("Arial.ttf"); }
            catch (System.Exception) { return null; }
        }

        private UnityEngine.UI.Text PvText(UnityEngine.Transform parent, UnityEngine.Font font, string s, int size, UnityEngine.TextAnchor anchor)
        {
            UnityEngine.GameObject go = new UnityEngine.GameObject("PvText");
            // Anchor and pivot both sit at the parent's left middle, so anchoredPosition.x is
            // measured from the parent's left edge and the text grows to the right.
            go.transform.SetParent(parent, false);
            UnityEngine.RectTransform rt = go.AddComponent<UnityEngine.RectTransform>();
            rt.anchorMin = new Vector2(0f, 0.5f);
            rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            UnityEngine.UI.Text t = go.AddComponent<UnityEngine.UI.Text>();
            t.font = font;
            t.text = s;
            t.fontSize = size;
            t.alignment = anchor;
            t.color = new Color(0.85f, 0.95f, 1f, 0.9f);
            // The text does not take raycasts, so it never blocks clicks on panel controls beneath
            // it.
            t.raycastTarget = false;
            // Both overflow modes let the text spill past its rect rather than wrap or be clipped.
            t.horizontalOverflow = UnityEngine.HorizontalWrapMode.Overflow;
            t.verticalOverflow = UnityEngine.VerticalWrapMode.Overflow;
            return t;
        }
    }
}
