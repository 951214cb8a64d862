/*
 * Finds the embedded brand image and application icon among the executing assembly's manifest
 * resources and caches each one. Loading happens on first request and is guarded by one shared
 * lock. Picture and AppIcon each test a loaded flag before the lock and again inside it, so each
 * resource scan runs at most once per process. Draw takes the image from Picture, paints it
 * clipped to a rounded rectangle, and then gives the caller's Graphics settings back.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Telvoro.Pos.App
{
    /// <summary>
    /// 品牌 Logo：延迟解码、线程安全，绘制时按圆角区域裁剪。
    /// </summary>
    internal static class BrandLogo
    {
        private static readonly object Gate = new object();
        private static Image _picture;
        /// <summary>
        /// Set to true even when Load returns null, so a missing or unreadable image is not
        /// searched for again on every access.
        /// </summary>
        private static bool _loaded;
        private static Icon _icon;
        private static bool _iconLoaded;

        /// <summary>品牌原图（512 的正方形），未取到返回 null。</summary>
        public static Image Picture
        {
            get
            {
                if (!_loaded)
                {
                    lock (Gate)
                    {
                        if (!_loaded) { _picture = Load(); _loaded = true; }
                    }
                }
                return _picture;
            }
        }

        /// <summary>窗体/任务栏用的应用图标（优先嵌入的 app.ico；取不到返回 null）。</summary>
        public static Icon AppIcon()
        {
            if (!_iconLoaded) lock (Gate) { if (!_iconLoaded) { _icon = LoadIcon(); _iconLoaded = true; } }
            return _icon;
        }

        private static Icon LoadIcon()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                foreach (string n in asm.GetManifestResourceNames())
                {
                    // Names are matched by suffix and case is ignored, so any namespace or folder
                    // prefix in the resource name does not matter; the first match whose stream
                    // opens is used.
                    if (n.EndsWith("app.ico", StringComparison.OrdinalIgnoreCase))
                    {
                        using (Stream s = asm.GetManifestResourceStream(n))
                        {
                            // The icon is read at SystemInformation.IconSize, the system's
                            // standard large icon size.
                            if (s != null) return new Icon(s, SystemInformation.IconSize);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 图标取失败不影响运行
            }
            return null;
        }

        private static Image Load()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                foreach (string n in asm.GetManifestResourceNames())
                {
                    if (n.EndsWith("logo-512.png", StringComparison.OrdinalIgnoreCase))
                    {
                        using (Stream s = asm.GetManifestResourceStream(n))
                        {
                            if (s == null) continue;
                            // The decoded image is copied into a new Bitmap so the resource stream
                            // can be closed; an image from Image.FromStream needs its stream kept
                            // open for its whole life.
                            using (Image decoded = Image.FromStream(s)) return new Bitmap(decoded);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 品牌图取不到不影响运行
            }
            return null;
        }

        /// <summary>在 rect 内按圆角 radius 裁剪绘制 Logo；未取到资源时不绘制。</summary>
        public static void Draw(Graphics g, Rectangle rect, int radius)
        {
            Image pic = Picture;
            if (pic == null || rect.Width <= 0 || rect.Height <= 0) return;

            SmoothingMode oldSm = g.SmoothingMode;
            InterpolationMode oldIm = g.InterpolationMode;
            // The clip and both quality modes are saved so the finally block returns the Graphics
            // unchanged; without that, the caller's later drawing would stay clipped to the
            // rounded shape.
            Region oldClip = g.Clip;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            try
            {
                using (GraphicsPath path = UiKit.RoundedRect(rect, radius))
                {
                    g.SetClip(path);
                    // 略超出原边，避免圆角边缘透出底色
                    g.DrawImage(pic, new Rectangle(rect.X - 1, rect.Y - 1, rect.Width + 2, rect.Height + 2));
                }
            }
            finally
            {
                g.Clip = oldClip; g.SmoothingMode = oldSm; g.InterpolationMode = oldIm;
            }
        }
    }
}
