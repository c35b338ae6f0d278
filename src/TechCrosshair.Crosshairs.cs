/*
 * Picks the crosshair texture for a weapon key and builds it. If an image file is chosen for the
 * key, GetTexture reads and decodes the file on the main thread and hands scaling and outlining to
 * a background thread through an ImgJob. It then polls that job on later calls and uploads the
 * finished pixels to a texture. Until the job finishes, or if it fails, the last image texture of
 * the same file or a drawn built-in shape is shown instead. Built-in shapes are drawn white into a
 * pixel buffer by per-weapon painters, optionally outlined by ApplyOutline, and cached in texCache
 * under keys built from the settings that change their pixels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PluginConfig.API;
using PluginConfig.API.Fields;

namespace RendaVia
{
    // 准心贴图：自定义图片（后台线程缩放、描边）和按武器画出来的内置形状。
    public partial class TechCrosshair : BaseUnityPlugin
    {
        // ---------------- 自定义准心图片 ----------------

        private void NextImage()
        {
            // The index is looked up in this same list, so the order ImgFiles returns decides the
            // cycling order.
            List<string> files = ImgFiles();
            if (files.Count == 0)
            {
                imgPickMsg = "文件夹是空的";
                SyncImageHeader();
                return;
            }
            // A stored file name that is no longer in the folder leaves current at -1, so the next
            // pick is the first file.
            int current = -1;
            for (int i = 0; i < files.Count; i++)
            {
                if (files[i] == CfgImgFile.Value)
                {
                    current = i;
                    break;
                }
            }
            // Wraps around: with 3 files and the current one at index 2, next is (2 + 1) % 3 = 0
            // and the message reads 1/3.
            int next = (current + 1) % files.Count;
            CfgImgFile.Value = files[next];
            // Choosing a file also switches image mode on, and the textures are refreshed before
            // the panel shows the switch and the header's new message.
            CfgImgOn.Value = true;
            RefreshCrosshairTextures();
            imgPickMsg = "切换到第 " + (next + 1) + "/" + files.Count + " 张";
            SyncPanel();
        }

        /// <summary>
        /// Opens the picture folder in the system file explorer; success or the exception type name
        /// is shown as the picker message.
        /// </summary>
        private void OpenImageFolder()
        {
            try
            {
                string dir = ImgDir();
                // The path is wrapped in quotes so a folder path with spaces stays one argument.
                Process.Start("explorer.exe", "\"" + dir + "\"");
                imgPickMsg = "已打开文件夹";
            }
            catch (Exception ex)
            {
                imgPickMsg = "打不开文件夹：" + ex.GetType().Name;
                Log.LogWarning("[TechCrosshair] 打开图片文件夹失败：" + ex.Message);
            }
            SyncImageHeader();
        }

        /// <summary>
        /// Matches on file name only, so an older texture of the same file can still stand in while
        /// a version with other scale or outline settings is being built.
        /// </summary>
        private bool SameImg(string file)
        {
            return lastImgTex != null && lastImgFile == file;
        }

        /// <summary>
        /// 图片任务：主线程与后台线程共用，ready 最后由后台置位。
        /// </summary>
        private class ImgJob
        {
            public string name;
            public bool failed;
            public string err;
            public volatile bool ready;
            public Color[] buf;
            public int w, h;
            public bool plate;
        }

        /// <summary>
        /// Records a finished, failed job so the next TakeImageTex call marks the key bad and logs
        /// the reason.
        /// </summary>
        private ImgJob FailJob(string key, string file, string why)
        {
            ImgJob job = new ImgJob();
            job.name = file;
            job.failed = true;
            job.err = why;
            job.ready = true;
            // An existing job under the same key is kept; the failed job is still returned to the
            // caller.
            if (!imgJobs.ContainsKey(key)) imgJobs[key] = job;
            return job;
        }

        /// <summary>
        /// Limits cached picture textures to keep entries in total, counting keepKey, and leaves
        /// built-in "w_" entries alone.
        /// </summary>
        private void TrimImageCache(string keepKey, int keep)
        {
            List<string> keys = new List<string>();
            foreach (KeyValuePair<string, Texture2D> entry in texCache)
            {
                if (entry.Key.StartsWith("img_") && entry.Key != keepKey) keys.Add(entry.Key);
            }
            // With keep = 3 and four other picture keys, 4 - 2 = 2 are removed in enumeration
            // order, leaving two plus keepKey.
            int remove = keys.Count - (keep - 1);
            for (int i = 0; i < remove && i < keys.Count; i++)
            {
                Texture2D tex;
                // lastImgTex is dropped from the cache but not destroyed, because GetTexture may
                // still return it as the fallback.
                if (texCache.TryGetValue(keys[i], out tex) && tex != null && tex != lastImgTex) UnityEngine.Object.Destroy(tex);
                texCache.Remove(keys[i]);
            }
        }

        /// <summary>
        /// Polls the job for key: it starts the job on first call, returns null while it runs, and
        /// on completion removes it and either uploads the pixels or marks the key bad.
        /// </summary>
        private Texture2D TakeImageTex(string key, string file)
        {
            ImgJob job;
            // Only the first call for a key starts a job; later calls find it in imgJobs and just
            // check readiness.
            if (!imgJobs.TryGetValue(key, out job))
            {
                job = StartImgJob(key, file);
                if (job == null) return null;
            }
            // ready is set by the worker after buf, so a ready job already carries its result or
            // its failure.
            if (!job.ready) return null;
            // The job is removed once it is consumed, so a key succeeds or fails only once and is
            // then answered from texCache or imgBad.
            imgJobs.Remove(key);
            // A bad key is not retried; the cache key changes only when the file's write time or a
            // relevant setting changes.
            if (job.failed || job.buf == null)
            {
                imgBad.Add(key);
                Log.LogWarning("[TechCrosshair] 图片准心生成失败：" + file + " " + (job.err ?? "空缓冲") + "，先用内置形状");
                return null;
            }
            try
            {
                // Built with the TEX size that ResampleImage filled, with no mipmaps and clamped
                // edges so the picture does not bleed across borders.
                Texture2D tex = new Texture2D(TEX, TEX, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.SetPixels(job.buf);
                tex.Apply(false, false);
                lastImgTex = tex;
                lastImgFile = file;
                Log.LogInfo("[TechCrosshair] 已载入自定义准心：" + file + " (" + job.w + "x" + job.h + (job.plate ? "，按亮度取形状" : "，使用透明通道") + ")");
                return tex;
            }
            catch (Exception ex)
            {
                Log.LogWarning("[TechCrosshair] 上传图片贴图失败：" + file + " " + ex.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// Reads and decodes the file on the calling thread, decides whether it is a plate, and
        /// starts a background thread that resamples and outlines it. The job is stored under key
        /// and returned; null comes back only when the inline fallback also throws.
        /// </summary>
        private ImgJob StartImgJob(string key, string file)
        {
            string path = Path.Combine(ImgDir(), file);
            byte[] bytes = null;
            try
            {
                if (File.Exists(path)) bytes = File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                Log.LogWarning("[TechCrosshair] 读图片失败：" + file + " " + ex.GetType().Name);
                return FailJob(key, file, "读取异常");
            }
            // A missing file, a read that gave nothing, and an empty file all fail the same way.
            if (bytes == null || bytes.Length == 0) return FailJob(key, file, "文件不存在或为空");

            ImgJob job = new ImgJob();
            job.name = file;
            Color[] pixels = null;
            int srcW = 0;
            int srcH = 0;
            // Texture2D.LoadImage resizes this 2x2 probe to the decoded image, so the probe only
            // serves to get the source size and pixels.
            Texture2D probe = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                // Every early return inside this try still runs the finally block, so the probe is
                // destroyed on every path.
                if (!probe.LoadImage(bytes)) return FailJob(key, file, "不是有效图片");
                srcW = probe.width;
                srcH = probe.height;
                if (srcW < 2 || srcH < 2) return FailJob(key, file, "尺寸太小");
                pixels = probe.GetPixels();
                // About 4096 pixels are checked: a 512x512 image has 262144 pixels, so step = 64
                // and 4096 samples; images with 4096 pixels or fewer are checked in full.
                int step = Mathf.Max(1, pixels.Length / 4096);
                int samples = 0;
                int transparent = 0;
                for (int i = 0; i < pixels.Length; i += step)
                {
                    samples++;
                    if (pixels[i].a < 0.1f) transparent++;
                }
                // 几乎没有透明像素的图当作底板，按亮度取形状
                job.plate = samples > 0 && transparent * 50 < samples;
                job.w = srcW;
                job.h = srcH;
            }
            finally
            {
                // A failure while destroying the probe is swallowed so it cannot hide the result
                // of the decode.
                try
                {
                    UnityEngine.Object.Destroy(probe);
                }
                catch
                {
                }
            }
            if (pixels == null) return FailJob(key, file, "取不到像素");

            // The settings are copied into locals here, in the same call that built the cache key
            // from them, so the worker's result matches its key even if the settings change while
            // it runs.
            int scale = CfgImgScale.Value;
            bool keepColor = CfgImgColor.Value;
            bool outline = CfgOutline.Value;
            int outlineW = CfgOutlineW.Value;
            bool plate = job.plate;
            // With more than six jobs listed, the whole table is dropped; any unfinished job is
            // started again the next time its key is asked for.
            if (imgJobs.Count > 6) imgJobs.Clear();
            try
            {
                // The worker writes only to this job; an exception becomes a failed job, and ready
                // is set in either case so polling always ends.
                Thread worker = new Thread(() =>
                {
                    try
                    {
                        Color[] result = ResampleImage(pixels, srcW, srcH, scale, keepColor, plate);
                        if (outline) ApplyOutline(result, outlineW);
                        job.buf = result;
                    }
                    catch (Exception err)
                    {
                        job.err = err.GetType().Name;
                        job.failed = true;
                    }
                    job.ready = true;
                });
                // Background threads do not keep the process alive, and below-normal priority
                // keeps resampling from competing with the game thread.
                worker.IsBackground = true;
                worker.Priority = System.Threading.ThreadPriority.BelowNormal;
                worker.Start();
            }
            catch (Exception ex)
            {
                // If the thread cannot start, the same work runs here and the job is ready before
                // it is returned.
                Log.LogWarning("[TechCrosshair] 图片线程起不来，改主线程计算：" + ex.GetType().Name);
                try
                {
                    Color[] result = ResampleImage(pixels, srcW, srcH, scale, keepColor, plate);
                    if (outline) ApplyOutline(result, outlineW);
                    job.buf = result;
                    job.ready = true;
                }
                catch
                {
                    // Nothing is stored for the key in this case, so the next GetTexture call
                    // starts over.
                    return null;
                }
            }
            // The job is listed right after the worker starts; TakeImageTex checks ready before it
            // reads buf.
            imgJobs[key] = job;
            return job;
        }

        /// <summary>
        /// Fits the source image, keeping its aspect ratio, into a square box of scalePct percent
        /// of TEX (clamped to 30–160%), centred on a transparent TEX x TEX canvas. Each target
        /// pixel averages up to 4x4 evenly spaced source samples. Rows are read and written in the
        /// same order, so the picture is not flipped.
        /// </summary>
        private static Color[] ResampleImage(Color[] sp, int sw, int sh, int scalePct, bool keep, bool plate)
        {
            Color[] result = new Color[TEX * TEX];
            for (int i = 0; i < result.Length; i++) result[i] = new Color(0f, 0f, 0f, 0f);
            // The scale is clamped before use: 20 becomes 0.3 and 200 becomes 1.6, times TEX.
            float box = Mathf.Clamp(scalePct / 100f, 0.3f, 1.6f) * TEX;
            // The longer side fills the box: a 512x256 source at 100% gets k = TEX/512, so drawW =
            // TEX, drawH = TEX/2 and offY = TEX/4.
            float k = Mathf.Min(box / sw, box / sh);
            float drawW = sw * k;
            float drawH = sh * k;
            float offX = (TEX - drawW) * 0.5f;
            float offY = (TEX - drawH) * 0.5f;
            // Above 100% the drawn size is larger than TEX, and these bounds crop to the canvas.
            int x0 = Mathf.Max(0, Mathf.FloorToInt(offX));
            int x1 = Mathf.Min(TEX, Mathf.CeilToInt(offX + drawW));
            int y0 = Mathf.Max(0, Mathf.FloorToInt(offY));
            int y1 = Mathf.Min(TEX, Mathf.CeilToInt(offY + drawH));
            for (int y = y0; y < y1; y++)
            {
                // srcY0..srcY1 is the span of source rows that this target row covers, found by
                // inverting the offset and scale.
                float srcY0 = (y - offY) / k;
                float srcY1 = (y + 1 - offY) / k;
                float spanY = srcY1 - srcY0;
                // Two samples per source pixel covered, at most 4: shrinking by 4 gives a span of
                // 4, ceil(8) = 8, clamped to 4; enlarging gives a span below 0.5 and a single
                // sample.
                int stepsY = Mathf.Clamp(Mathf.CeilToInt(spanY * 2f), 1, 4);
                for (int x = x0; x < x1; x++)
                {
                    float srcX0 = (x - offX) / k;
                    float srcX1 = (x + 1 - offX) / k;
                    float spanX = srcX1 - srcX0;
                    int stepsX = Mathf.Clamp(Mathf.CeilToInt(spanX * 2f), 1, 4);
                    float r = 0f;
                    float g = 0f;
                    float b = 0f;
                    float a = 0f;
                    float count = 0f;
                    for (int iy = 0; iy < stepsY; iy++)
                    {
                        // Samples sit at the middles of equal sub-spans and are clamped, so
                        // rounding at the edges cannot index outside the source.
                        int sy = Mathf.Clamp((int)(srcY0 + spanY * (iy + 0.5f) / stepsY), 0, sh - 1);
                        for (int ix = 0; ix < stepsX; ix++)
                        {
                            int sx = Mathf.Clamp((int)(srcX0 + spanX * (ix + 0.5f) / stepsX), 0, sw - 1);
                            Color s = sp[sy * sw + sx];
                            r += s.r;
                            g += s.g;
                            b += s.b;
                            a += s.a;
                            count++;
                        }
                    }
                    if (count <= 0f) continue;
                    r /= count;
                    g /= count;
                    b /= count;
                    a /= count;
                    // In plate mode brightness becomes opacity and the colour becomes white.
                    if (plate)
                    {
                        // Rec. 709 luma weights.
                        float lum = 0.2126f * r + 0.7152f * g + 0.0722f * b;
                        // Luma 0.05 or below is fully transparent, and opacity reaches 1 at about
                        // 0.78; luma 0.5 gives 0.45 / 0.95 * 1.3 ≈ 0.62.
                        a = Mathf.Clamp01((lum - 0.05f) / 0.95f * 1.3f);
                        r = 1f;
                        g = 1f;
                        b = 1f;
                    }
                    else if (!keep)
                    {
                        // Without keep, an image with transparency keeps its own alpha but is
                        // drawn white.
                        r = 1f;
                        g = 1f;
                        b = 1f;
                    }
                    result[y * TEX + x] = new Color(r, g, b, a);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the texture for a weapon key: cached image, freshly uploaded image, the same
        /// file's previous texture, or the built-in shape, tried in that order. It is meant to be
        /// called again while a job runs, since a pending job yields a fallback.
        /// </summary>
        private Texture2D GetTexture(string key)
        {
            // A null file means no picture applies to this key, and the built-in shape is used.
            string file = ImgFileFor(key);
            if (file == null) return GetBuiltin(key);
            // If the write time cannot be read the stamp stays 0, so the key still forms but does
            // not track file edits.
            long stamp = 0L;
            try
            {
                stamp = File.GetLastWriteTimeUtc(Path.Combine(ImgDir(), file)).Ticks;
            }
            catch
            {
            }
            // Every setting that changes the pixels is part of the key, for example "img_" + file
            // + "_" + ticks + "_s100c_o2" for 100% scale, kept colour and a width-2 outline;
            // changing any of them starts a new job.
            string cacheKey = "img_" + file + "_" + stamp + "_s" + CfgImgScale.Value + (CfgImgColor.Value ? "c" : "m") + "_o" + (CfgOutline.Value ? CfgOutlineW.Value.ToString() : "0");
            Texture2D cached;
            // A cache entry whose texture was destroyed compares equal to null and is treated as
            // missing.
            if (texCache.TryGetValue(cacheKey, out cached) && cached != null) return cached;
            // A key that failed once is not decoded again; the old texture of the same file or the
            // built-in shape is shown.
            if (imgBad.Contains(cacheKey)) return SameImg(file) ? lastImgTex : GetBuiltin(key);
            Texture2D tex = TakeImageTex(cacheKey, file);
            if (tex != null)
            {
                // Only completed uploads enter the cache, and trimming then keeps this entry plus
                // at most two older picture textures.
                texCache[cacheKey] = tex;
                TrimImageCache(cacheKey, 3);
                return tex;
            }
            // While the job is still running, the previous texture of the same file stays on
            // screen instead of the built-in shape flashing in.
            if (SameImg(file)) return lastImgTex;
            return GetBuiltin(key);
        }

        // ---------------- 内置形状 ----------------

        private Texture2D GetBuiltin(string key)
        {
            // Built white, so colour is not part of the key; dot, variation, thickness and outline
            // width are, because they change the drawn pixels.
            string cacheKey = "w_" + key + "_" + (CfgDot.Value ? "d" : "n") + "_" + VariationIndex() + "_t" + CfgThickness.Value + "_o" + (CfgOutline.Value ? CfgOutlineW.Value.ToString() : "0");
            Texture2D tex;
            if (texCache.TryGetValue(cacheKey, out tex) && tex != null) return tex;
            // Once the cache holds 24 built-in "w_" shapes (effect and image entries
            // not counted), every other built-in texture is destroyed before a new one is built.
            int shapes = 0;
            foreach (string k in texCache.Keys) if (k.StartsWith("w_")) shapes++;
            if (shapes >= 24) EvictCrosshairTextures(cacheKey);
            tex = Build(key, Color.white);
            texCache[cacheKey] = tex;
            return tex;
        }

        /// <summary>
        /// Destroys and removes every built-in "w_" texture except keepKey; picture "img_" entries
        /// are left alone.
        /// </summary>
        private void EvictCrosshairTextures(string keepKey)
        {
            List<string> keys = new List<string>();
            foreach (KeyValuePair<string, Texture2D> entry in texCache)
            {
                if (entry.Key == keepKey) continue;
                if (entry.Key.StartsWith("w_")) keys.Add(entry.Key);
            }
            for (int i = 0; i < keys.Count; i++)
            {
                Texture2D tex;
                if (texCache.TryGetValue(keys[i], out tex) && tex != null) UnityEngine.Object.Destroy(tex);
                texCache.Remove(keys[i]);
            }
        }

        /// <summary>
        /// Colour priority: rainbow first, then custom RGB, then one shared colour, then the
        /// per-weapon colour.
        /// </summary>
        private Color CurrentColor(string key)
        {
            if (CfgRainbow.Value) return RainbowNow();
            if (CfgCustom.Value)
            {
                // The settings are on a 0–255 scale; 128 gives about 0.50, and values beyond the
                // range are clamped to 0 or 1.
                return new Color(Mathf.Clamp01(CfgColorR.Value / 255f), Mathf.Clamp01(CfgColorG.Value / 255f), Mathf.Clamp01(CfgColorB.Value / 255f));
            }
            if (CfgUniform.Value) return new Color(0.68f, 0.92f, 1f);
            return WeaponColor(key);
        }

        /// <summary>
        /// rainbowPhase is wrapped into [0, 1) and used as hue, with saturation 0.7 and full value.
        /// </summary>
        private Color RainbowNow()
        {
            return Color.HSVToRGB(Mathf.Repeat(rainbowPhase, 1f), 0.7f, 1f);
        }

        /// <summary>
        /// Unknown keys get the same colour as the revolver.
        /// </summary>
        private static Color WeaponColor(string key)
        {
            switch (key)
            {
                case "revolver": return Cyan;
                case "shotgun": return Amber;
                case "nailgun": return Lime;
                case "railcannon": return Violet;
                case "rocket": return Red;
                case "arm": return Teal;
                case "hammer": return new Color(0.78f, 0.83f, 0.92f);
                case "saw": return new Color(1f, 0.68f, 0.28f);
                default: return Cyan;
            }
        }

        /// <summary>
        /// Draws one weapon's shape in colour c into a fresh TEX x TEX transparent buffer, adds the
        /// optional centre dot and outline, and uploads it. A new texture is returned on every
        /// call, and GetBuiltin caches it.
        /// </summary>
        private Texture2D Build(string key, Color c)
        {
            Texture2D tex = new Texture2D(TEX, TEX, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            Color[] buf = new Color[TEX * TEX];
            for (int i = 0; i < buf.Length; i++) buf[i] = new Color(0f, 0f, 0f, 0f);
            Ctx ctx = new Ctx(buf, TEX);
            ctx.SS = SS;
            // Thickness is a percentage: 100 gives 1.0, and values outside 40–300% are clamped to
            // 0.4–3.
            ctx.WScale = Mathf.Clamp(CfgThickness.Value / 100f, 0.4f, 3f);
            float cx = 128f;
            float cy = 128f;
            int v = VariationIndex();
            // Slight gives the secondary colour, dimmed more as the variation rises, and the
            // painters also use v to add extra strokes.
            Color c2 = Slight(c, v);
            switch (key)
            {
                case "revolver": DrawRevolver(ctx, cx, cy, c, c2, v); break;
                case "shotgun": DrawShotgun(ctx, cx, cy, c, c2, v); break;
                case "nailgun": DrawNailgun(ctx, cx, cy, c, c2, v); break;
                case "railcannon": DrawRailcannon(ctx, cx, cy, c, c2, v); break;
                case "rocket": DrawRocket(ctx, cx, cy, c, c2, v); break;
                case "arm": DrawArm(ctx, cx, cy, c, c2, v); break;
                case "hammer": DrawHammer(ctx, cx, cy, c, c2, v); break;
                case "saw": DrawSaw(ctx, cx, cy, c, c2, v); break;
                default: DrawDefault(ctx, cx, cy, c, c2, v); break;
            }
            // The "arm" shape never gets the centre dot, even when the dot is on.
            if (CfgDot.Value && key != "arm") DrawDot(ctx, cx, cy, c);
            // The outline runs after every stroke, the dot included, so it surrounds the whole
            // finished shape.
            if (CfgOutline.Value) ApplyOutline(buf, CfgOutlineW.Value);
            tex.SetPixels(buf);
            tex.Apply(false, false);
            return tex;
        }

        // ---------------- 描边 ----------------
        // 实心块按 8 邻接分块；贴着外部的块描外侧，被包住的块描它所在的洞。

        private static void ApplyOutline(Color[] buf, int wCanvas)
        {
            // A width of 0 or less means no outline; otherwise edge pixels are painted within 2 *
            // wCanvas chamfer distance of their nearest solid block, e.g. 4 for width 2.
            if (wCanvas <= 0) return;
            int maxDist = wCanvas * 2;
            int n = TEX * TEX;
            float[] alpha = new float[n];
            for (int i = 0; i < n; i++) alpha[i] = buf[i].a;

            // Pixels with alpha of 0.6 or more are solid and are grouped into 8-connected blocks
            // numbered from 1; the stack holds n entries, and since a pixel is labelled before it
            // is pushed, it is pushed at most once.
            int[] label = new int[n];
            int[] stack = new int[n];
            int labels = 0;
            for (int i = 0; i < n; i++)
            {
                if (label[i] != 0 || alpha[i] < 0.6f) continue;
                labels++;
                int sp = 0;
                stack[sp++] = i;
                label[i] = labels;
                while (sp > 0)
                {
                    int cur = stack[--sp];
                    int x = cur % TEX;
                    int y = cur / TEX;
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        int ny = y + dy;
                        if (ny < 0 || ny >= TEX) continue;
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            if (dx == 0 && dy == 0) continue;
                            int nx = x + dx;
                            if (nx < 0 || nx >= TEX) continue;
                            int ni = ny * TEX + nx;
                            if (label[ni] != 0 || alpha[ni] < 0.6f) continue;
                            label[ni] = labels;
                            stack[sp++] = ni;
                        }
                    }
                }
            }

            // Two-pass chamfer distance, 1 for straight steps and 1.4142 for diagonals: dist is
            // the distance to the nearest solid pixel, and near carries that pixel's block label
            // with it.
            float[] dist = new float[n];
            int[] near = new int[n];
            for (int i = 0; i < n; i++)
            {
                dist[i] = label[i] != 0 ? 0f : 9999f;
                near[i] = label[i];
            }
            // The forward pass pulls from the left and from the three pixels above; solid pixels
            // stay at 0.
            for (int y = 0; y < TEX; y++)
            {
                for (int x = 0; x < TEX; x++)
                {
                    int i = y * TEX + x;
                    if (dist[i] <= 0f) continue;
                    if (x > 0) RelaxOutline(dist, near, i, i - 1, 1f);
                    if (y > 0)
                    {
                        RelaxOutline(dist, near, i, i - TEX, 1f);
                        if (x > 0) RelaxOutline(dist, near, i, i - TEX - 1, 1.4142f);
                        if (x < TEX - 1) RelaxOutline(dist, near, i, i - TEX + 1, 1.4142f);
                    }
                }
            }
            // The backward pass pulls from the right and from the three pixels below, finishing
            // the estimate.
            for (int y = TEX - 1; y >= 0; y--)
            {
                for (int x = TEX - 1; x >= 0; x--)
                {
                    int i = y * TEX + x;
                    if (dist[i] <= 0f) continue;
                    if (x < TEX - 1) RelaxOutline(dist, near, i, i + 1, 1f);
                    if (y < TEX - 1)
                    {
                        RelaxOutline(dist, near, i, i + TEX, 1f);
                        if (x < TEX - 1) RelaxOutline(dist, near, i, i + TEX + 1, 1.4142f);
                        if (x > 0) RelaxOutline(dist, near, i, i + TEX - 1, 1.4142f);
                    }
                }
            }

            // Flood-fills the non-solid pixels reachable from the canvas border, using 4-neighbour
            // steps and reusing the stack from labelling; these pixels form the outside.
            bool[] outside = new bool[n];
            int top = 0;
            for (int x = 0; x < TEX; x++)
            {
                top = SidePush(label, outside, stack, top, x);
                top = SidePush(label, outside, stack, top, (TEX - 1) * TEX + x);
            }
            for (int y = 0; y < TEX; y++)
            {
                top = SidePush(label, outside, stack, top, y * TEX);
                top = SidePush(label, outside, stack, top, y * TEX + TEX - 1);
            }
            while (top > 0)
            {
                int cur = stack[--top];
                int x = cur % TEX;
                int y = cur / TEX;
                if (x > 0) top = SidePush(label, outside, stack, top, cur - 1);
                if (x < TEX - 1) top = SidePush(label, outside, stack, top, cur + 1);
                if (y > 0) top = SidePush(label, outside, stack, top, cur - TEX);
                if (y < TEX - 1) top = SidePush(label, outside, stack, top, cur + TEX);
            }

            // Non-solid pixels not reached from the border are enclosed, and each 4-connected
            // group of them becomes a numbered hole.
            int[] hole = new int[n];
            int holes = 0;
            for (int i = 0; i < n; i++)
            {
                if (label[i] != 0 || outside[i] || hole[i] != 0) continue;
                holes++;
                int sp = 0;
                stack[sp++] = i;
                hole[i] = holes;
                while (sp > 0)
                {
                    int cur = stack[--sp];
                    int x = cur % TEX;
                    int y = cur / TEX;
                    if (x > 0) sp = HolePush(label, outside, hole, stack, sp, cur - 1, holes);
                    if (x < TEX - 1) sp = HolePush(label, outside, hole, stack, sp, cur + 1, holes);
                    if (y > 0) sp = HolePush(label, outside, hole, stack, sp, cur - TEX, holes);
                    if (y < TEX - 1) sp = HolePush(label, outside, hole, stack, sp, cur + TEX, holes);
                }
            }

            // The outline colour is always near-opaque black and replaces the pixel; faint glow
            // pixels below the solid threshold can be painted over.
            Color edge = new Color(0f, 0f, 0f, 0.92f);
            // A block that has outside pixels among its 8 neighbours is outlined only on the
            // outside, even if it has holes; a block with no outside contact is outlined inside
            // each hole it touches.
            for (int l = 1; l <= labels; l++)
            {
                bool touchesOutside = false;
                List<int> holeIds = new List<int>();
                for (int i = 0; i < n; i++)
                {
                    if (label[i] != l) continue;
                    int x = i % TEX;
                    int y = i / TEX;
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        int ny = y + dy;
                        if (ny < 0 || ny >= TEX) continue;
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            int nx = x + dx;
                            if (nx < 0 || nx >= TEX) continue;
                            int ni = ny * TEX + nx;
                            if (label[ni] != 0) continue;
                            if (outside[ni]) touchesOutside = true;
                            else if (hole[ni] != 0 && !holeIds.Contains(hole[ni])) holeIds.Add(hole[ni]);
                        }
                    }
                }
                if (touchesOutside)
                {
                    for (int i = 0; i < buf.Length; i++)
                    {
                        if (!outside[i]) continue;
                        // Only pixels that are nearest to this block are painted, so two blocks
                        // close together split the gap between their outlines.
                        if (dist[i] > maxDist || near[i] != l) continue;
                        buf[i] = edge;
                    }
                }
                else
                {
                    // Holes are painted under the same distance and nearest-block test as outside
                    // pixels.
                    for (int h = 0; h < holeIds.Count; h++)
                    {
                        int id = holeIds[h];
                        for (int i = 0; i < buf.Length; i++)
                        {
                            if (hole[i] != id) continue;
                            if (dist[i] > maxDist || near[i] != l) continue;
                            buf[i] = edge;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks pixel i as outside and pushes it if it is not solid and not yet marked; returns
        /// the new stack top.
        /// </summary>
        private static int SidePush(int[] label, bool[] side, int[] stack, int sp, int i)
        {
            if (side[i] || label[i] != 0) return sp;
            side[i] = true;
            stack[sp++] = i;
            return sp;
        }

        /// <summary>
        /// Assigns hole id h to pixel i and pushes it if it is in range, not solid, not outside and
        /// not yet in a hole; returns the new stack top.
        /// </summary>
        private static int HolePush(int[] label, bool[] outside, int[] hole, int[] stack, int sp, int i, int h)
        {
            if (i < 0 || i >= label.Length) return sp;
            if (hole[i] != 0 || outside[i] || label[i] != 0) return sp;
            hole[i] = h;
            stack[sp++] = i;
            return sp;
        }

        /// <summary>
        /// Moves pixel i to neighbour j's nearest block when going through j is shorter.
        /// </summary>
        private static void RelaxOutline(float[] dist, int[] near, int i, int j, float cost)
        {
            float d = dist[j] + cost;
            if (d < dist[i])
            {
                dist[i] = d;
                near[i] = near[j];
            }
        }

        // ---------------- 画笔 ----------------

        private static Color Slight(Color c, int v)
        {
            // Variation 0 keeps the colour; 1 scales RGB by 0.82 and 2 or more by 0.68. The result
            // always has alpha 1.
            if (v <= 0) return c;
            float k = v == 1 ? 0.82f : 0.68f;
            return new Color(c.r * k, c.g * k, c.b * k);
        }

        private static void GlowLine(Ctx ctx, float x0, float y0, float x1, float y1, float w, Color c)
        {
            // Three passes along the same line: widest and faintest first (3.2x width, alpha
            // 0.16), then 1.7x at 0.55, then the full-alpha core at the given width.
            Color outer = c;
            outer.a = 0.16f;
            ctx.Line(x0, y0, x1, y1, w * 3.2f, outer);
            Color mid = c;
            mid.a = 0.55f;
            ctx.Line(x0, y0, x1, y1, w * 1.7f, mid);
            c.a = 1f;
            ctx.Line(x0, y0, x1, y1, w, c);
        }

        /// <summary>
        /// A faint glow disc of radius 7 in the weapon colour with a near-opaque white core of
        /// radius 3.1 on top.
        /// </summary>
        private static void DrawDot(Ctx ctx, float cx, float cy, Color c)
        {
            Color core = new Color(1f, 1f, 1f, 0.95f);
            Color glow = c;
            glow.a = 0.22f;
            ctx.Disc(cx, cy, 7f, glow);
            ctx.Disc(cx, cy, 3.1f, core);
        }

        private static void DrawRevolver(Ctx ctx, float cx, float cy, Color c, Color c2, int v)
        {
            // A faint ring of radius 20 with four ticks on the axes from r+3 to r+10 and fainter
            // tails out to r+16.
            float r = 20f;
            Color ring = c;
            ring.a = 0.58f;
            ctx.Circle(cx, cy, r, 1.5f, ring);
            for (int i = 0; i < 4; i++)
            {
                float ang = i * 90f * Mathf.Deg2Rad;
                float dx = Mathf.Cos(ang);
                float dy = -Mathf.Sin(ang);
                ctx.Line(cx + dx * (r + 3f), cy + dy * (r + 3f), cx + dx * (r + 10f), cy + dy * (r + 10f), 2.4f, c);
                Color tail = c;
                tail.a = 0.45f;
                ctx.Line(cx + dx * (r + 10f), cy + dy * (r + 10f), cx + dx * (r + 16f), cy + dy * (r + 16f), 1.3f, tail);
            }
            // Four dimmed pips on the diagonals at radius r+9; variation 1 or higher adds an outer
            // ring at r+7.
            Color pip = c2;
            pip.a = 0.45f;
            for (int i = 0; i < 4; i++)
            {
                float ang = (45f + i * 90f) * Mathf.Deg2Rad;
                ctx.Disc(cx + Mathf.Cos(ang) * (r + 9f), cy - Mathf.Sin(ang) * (r + 9f), 1.6f, pip);
            }
            if (v >= 1)
            {
                Color outer = c2;
                outer.a = 0.4f;
                ctx.Circle(cx, cy, r + 7f, 1f, outer);
            }
        }

        private static void DrawSaw(Ctx ctx, float cx, float cy, Color c, Color c2, int v)
        {
            // v is not used: the saw shape is the same for every variation.
            float r = 38f;
            GlowLine(ctx, cx - r, cy, cx - 16f, cy, 2.2f, c);
            GlowLine(ctx, cx + 16f, cy, cx + r, cy, 2.2f, c);
            ctx.Circle(cx, cy, r, 2.2f, c);
            Color halo = c;
            halo.a = 0.3f;
            ctx.Circle(cx, cy, r + 7f, 1.2f, halo);
            // Eight teeth, 45° apart, stick out from radius r+1 to r+7 in the secondary colour.
            for (int i = 0; i < 8; i++)
            {
                float ang = i * 45f * Mathf.Deg2Rad;
                float x0 = cx + Mathf.Cos(ang) * (r + 1f);
                float y0 = cy - Mathf.Sin(ang) * (r + 1f);
                float x1 = cx + Mathf.Cos(ang) * (r + 7f);
                float y1 = cy - Mathf.Sin(ang) * (r + 7f);
                ctx.Line(x0, y0, x1, y1, 2f, c2);
            }
            ctx.Circle(cx, cy, 12f, 1.8f, c2);
            // Four 50° arcs at radius 20, one per quadrant, at alpha 0.35.
            Color arc = c;
            arc.a = 0.35f;
            ctx.Arc(cx, cy, 20f, 1.4f, 20f, 70f, arc);
            ctx.Arc(cx, cy, 20f, 1.4f, 110f, 160f, arc);
            ctx.Arc(cx, cy, 20f, 1.4f, 200f, 250f, arc);
            ctx.Arc(cx, cy, 20f, 1.4f, 290f, 340f, arc);
        }

        private static void DrawShotgun(Ctx ctx, float cx, float cy, Color c, Color c2, int v)
        {
            // Four corner brackets 44 px from the centre on each axis, each with two 16 px glow
            // arms pointing inward.
            float reach = 44f;
            float len = 16f;
            float w = 3.4f;
            Color faint = c;
            faint.a = 0.3f;
            for (int sx = -1; sx <= 1; sx += 2)
            {
                for (int sy = -1; sy <= 1; sy += 2)
                {
                    float px = cx + sx * reach;
                    float py = cy + sy * reach;
                    GlowLine(ctx, px, py, px - sx * len, py, w, c);
                    GlowLine(ctx, px, py, px, py - sy * len, w, c);
                    // A faint diagonal joins the inner parts of each bracket's two arms, cutting
                    // across the corner.
                    ctx.Line(px - sx * len, py - sy * len * 0.6f, px - sx * len * 0.6f, py - sy * len, 2f, faint);
                }
            }
            Color inner = c2;
            inner.a = 0.55f;
            // Short dimmed dashes from 12 to 26 px on each side of the centre.
            ctx.Line(cx - 26f, cy, cx - 12f, cy, 2f, inner);
            ctx.Line(cx + 12f, cy, cx + 26f, cy, 2f, inner);
            // Variation 1 or higher adds a chevron above the centre, from (±14, -30) to (0, -20).
            if (v >= 1)
            {
                ctx.Line(cx - 14f, cy - 30f, cx, cy - 20f, 2f, inner);
                ctx.Line(cx + 14f, cy - 30f, cx, cy - 20f, 2f, inner);
            }
        }

        private static void DrawNailgun(Ctx ctx, float cx, float cy, Color c, Color c2, int v)
        {
            // A full-colour ring of radius 34 and width 3, with a fainter ring at 41.
            Color ring = c;
            ring.a = 0.45f;
            ctx.Circle(cx, cy, 34f, 3f, c);
            ctx.Circle(cx, cy, 41f, 1.4f, ring);
            // Three dots 120° apart at radius 22, starting at 90°.
            for (int i = 0; i < 3; i++)
            {
                float ang = (90f + i * 120f) * Mathf.Deg2Rad;
                float px = cx + Mathf.Cos(ang) * 22f;
                float py = cy - Mathf.Sin(ang) * 22f;
                ctx.Disc(px, py, 2.4f, c2);
            }
            Color arc = c;
            arc.a = 0.28f;
            // Four faint 50° arcs at radius 54, leaving gaps on the axes.
            ctx.Arc(cx, cy, 54f, 2f, 20f, 70f, arc);
            ctx.Arc(cx, cy, 54f, 2f, 110f, 160f, arc);
            ctx.Arc(cx, cy, 54f, 2f, 200f, 250f, arc);
            ctx.Arc(cx, cy, 54f, 2f, 290f, 340f, arc);
            // Only variation 2 or higher adds diagonal ticks from radius 44 to 52; variation 1
            // looks the same as 0.
            if (v >= 2)
            {
                for (int i = 0; i < 4; i++)
                {
                    float ang = (45f + i * 90f) * Mathf.Deg2Rad;
                    ctx.Line(cx + Mathf.Cos(ang) * 44f, cy - Mathf.Sin(ang) * 44f, cx + Mathf.Cos(ang) * 52f, cy - Mathf.Sin(ang) * 52f, 2f, c2);
                }
            }
        }

        private static void DrawRailcannon(Ctx ctx, float cx, float cy, Color c, Color c2, int v)
        {
            float w = 2.6f;
            // Two glow chevrons, one above and one below, each with its point on the vertical axis
            // 46 px out and its ends at (±26, ±34).
            GlowLine(ctx, cx - 26f, cy - 34f, cx, cy - 46f, 2.4f, c);
            GlowLine(ctx, cx + 26f, cy - 34f, cx, cy - 46f, 2.4f, c);
            GlowLine(ctx, cx - 26f, cy + 34f, cx, cy + 46f, 2.4f, c);
            GlowLine(ctx, cx + 26f, cy + 34f, cx, cy + 46f, 2.4f, c);
            // Horizontal glow lines from 22 to 40 px on each side use width w; the chevrons use
            // 2.4.
            GlowLine(ctx, cx - 40f, cy, cx - 22f, cy, w, c);
            GlowLine(ctx, cx + 22f, cy, cx + 40f, cy, w, c);
            Color bracket = c;
            bracket.a = 0.7f;
            float reach = 14f;
            float len = 8f;
            // Small inner brackets 14 px out on each axis with 8 px arms at alpha 0.7.
            for (int sx = -1; sx <= 1; sx += 2)
            {
                for (int sy = -1; sy <= 1; sy += 2)
                {
                    float px = cx + sx * reach;
                    float py = cy + sy * reach;
                    ctx.Line(px, py, px - sx * len, py, 2f, bracket);
                    ctx.Line(px, py, px, py - sy * len, 2f, bracket);
                }
            }
            Color ring = c;
            ring.a = 0.28f;
            ctx.Circle(cx, cy, 30f, 1.4f, ring);
            // Variation 1 or higher adds a small diamond with corners 5 px out on each axis.
            if (v >= 1)
            {
                float d = 5f;
                ctx.Line(cx, cy - d, cx + d, cy, 2f, c2);
                ctx.Line(cx + d, cy, cx, cy + d, 2f, c2);
                ctx.Line(cx, cy + d, cx - d, cy, 2f, c2);
                ctx.Line(cx - d, cy, cx, cy - d, 2f, c2);
            }
        }

        private static void DrawRocket(Ctx ctx, float cx, float cy, Color c, Color c2, int v)
        {
            // Six 40° arcs on radius 36 around a faint inner ring at 22, with four glow spikes on
            // the axes from 42 to 52 like a blast front.
            for (int i = 0; i < 6; i++)
            {
                float s = i * 60f + 10f;
                ctx.Arc(cx, cy, 36f, 3f, s, s + 40f, c);
            }
            Color inner = c;
            inner.a = 0.5f;
            ctx.Circle(cx, cy, 22f, 1.6f, inner);
            for (int i = 0; i < 4; i++)
            {
                float ang = i * 90f * Mathf.Deg2Rad;
                float dx = Mathf.Cos(ang);
                float dy = -Mathf.Sin(ang);
                GlowLine(ctx, cx + dx * 42f, cy + dy * 42f, cx + dx * 52f, cy + dy * 52f, 2.4f, c);
            }
            // Variation 1 or higher adds a second inner ring of eight 30° arcs at radius 14.
            if (v >= 1)
            {
                Color burst = c2;
                burst.a = 0.6f;
                for (int i = 0; i < 8; i++)
                {
                    float s = i * 45f + 7f;
                    ctx.Arc(cx, cy, 14f, 1.4f, s, s + 30f, burst);
                }
            }
        }

        private static void DrawArm(Ctx ctx, float cx, float cy, Color c, Color c2, int v)
        {
            // Right: a hook, a glow stem at x + 22 from y - 20 down to y + 8 that bends back left
            // through the lower half circle of radius 8 and ends in a short barb. Build draws no
            // centre dot for this shape.
            GlowLine(ctx, cx + 22f, cy - 20f, cx + 22f, cy + 8f, 2.4f, c);
            ctx.Arc(cx + 14f, cy + 8f, 8f, 2.4f, 180f, 360f, c);
            ctx.Line(cx + 6f, cy + 8f, cx + 6f, cy + 2f, 2.4f, c);
            // Left: a cross of two glow diagonals centred 18 px left of the centre.
            GlowLine(ctx, cx - 26f, cy - 8f, cx - 10f, cy + 8f, 2.4f, c);
            GlowLine(ctx, cx - 26f, cy + 8f, cx - 10f, cy - 8f, 2.4f, c);
            // Variation 1 or higher adds two faint 80° arcs at radius 36, one on each side.
            if (v >= 1)
            {
                Color side = c2;
                side.a = 0.45f;
                ArcRing(ctx, cx, cy, 36f, 1.4f, -40f, 40f, side);
                ctx.Arc(cx, cy, 36f, 1.4f, 140f, 220f, side);
            }
        }

        private static void DrawHammer(Ctx ctx, float cx, float cy, Color c, Color c2, int v)
        {
            // v is not used: one shape only. A spiral of short strokes winds 1.5 turns outward
            // from radius 12 to 42 around a solid disc of radius 6 in the secondary colour.
            float lx = 0f;
            float ly = 0f;
            for (int i = 0; i <= 48; i++)
            {
                float t = i / 48f;
                float ang = t * 540f * Mathf.Deg2Rad;
                float r = 12f + 30f * t;
                float x = cx + Mathf.Cos(ang) * r;
                float y = cy - Mathf.Sin(ang) * r;
                if (i > 0) ctx.Line(lx, ly, x, y, 2.4f, c);
                lx = x;
                ly = y;
            }
            Color halo = c;
            halo.a = 0.3f;
            ctx.Circle(cx, cy, 48f, 1.2f, halo);
            ctx.Disc(cx, cy, 6f, c2);
        }

        private static void DrawDefault(Ctx ctx, float cx, float cy, Color c, Color c2, int v)
        {
            // v is not used: the classic cross, four glow arms from 8 to 26 px with an open
            // centre.
            float gap = 8f;
            float len = 26f;
            GlowLine(ctx, cx - len, cy, cx - gap, cy, 2.6f, c);
            GlowLine(ctx, cx + gap, cy, cx + len, cy, 2.6f, c);
            GlowLine(ctx, cx, cy - len, cx, cy - gap, 2.6f, c);
            GlowLine(ctx, cx, cy + gap, cx, cy + len, 2.6f, c);
        }
    }
}
