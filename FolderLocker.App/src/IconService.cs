using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace FolderLocker.App
{
    /// <summary>
    /// Chose in the folder icons "Use my image" takes a picture and makes it the locked folder's
    /// icon: we write it out as a real .ico (Explorer needs one) and point the shell at it.
    /// </summary>
    public static class IconService
    {
        private static string IconsDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FolderLocker", "icons");

        // Versioned so an updated shieldgold icon reaches existing installs — the old
        // default.ico file would otherwise be kept forever by the copy-once guard.
        private const string DefaultIconFileName = "flock-default-v2.ico";

        /// <summary>The shipped Flockey icon, copied out once so it can live on disk like any other icon.</summary>
        public static string DefaultIconPath => Path.Combine(IconsDir, DefaultIconFileName);

        public static string CustomIconPath => Path.Combine(IconsDir, "custom.ico");

        // Icons are referenced by shortcuts and associations as a bare path, which the shell mishandles
        // once it has a space in it, as many user profile paths do. The quoted form
        // plus the resource index is what makes it reliable.
        public static string? IconRef
        {
            get
            {
                EnsureBuiltIn();
                // A custom icon always wins over the default one; deleting custom.ico is what
                // brings the default back.
                var chosen = File.Exists(CustomIconPath) ? CustomIconPath : DefaultIconPath;
                // Null when neither file exists, so callers leave the registry alone instead of
                // pointing it at a missing file.
                return File.Exists(chosen) ? "\"" + chosen + "\",0" : null;
            }
        }

        /// <summary>
        /// Puts the shipped icon on disk once so the rest can reference it as a plain path, and clears
        /// the unversioned icon file an older build left behind.
        /// </summary>
        public static void EnsureBuiltIn()
        {
            try
            {
                // Once the versioned file exists nothing is redone, including the cleanup of the
                // legacy file, so a changed shipped icon needs a new file name.
                if (File.Exists(DefaultIconPath)) return;

                Directory.CreateDirectory(IconsDir);
                foreach (var legacy in new[] { "default.ico" })
                    try { var p = Path.Combine(IconsDir, legacy); if (File.Exists(p)) File.Delete(p); } catch { }

                var res = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/flock.ico"));
                // With no embedded resource there is nothing to copy, and IconRef then returns
                // null unless a custom icon exists.
                if (res == null) return;
                using var s = res.Stream;
                using var f = File.Create(DefaultIconPath);
                s.CopyTo(f);
            }
            catch { /* fall back to the generic folder icon */ }
        }

        /// <summary>Builds a multi‑size .ico from a picture and registers it. Returns an error, or null.</summary>
        public static string? SetCustom(string imagePath)
        {
            try
            {
                var ico = BuildIcoFromImage(imagePath);
                Directory.CreateDirectory(IconsDir);
                // Written only after the whole icon has been built, so a picture that fails to
                // decode leaves the previous custom.ico in place.
                File.WriteAllBytes(CustomIconPath, ico);
                ApplyToShell();
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>Puts the shipped shieldgold‑padlock icon back.</summary>
        public static void ResetCustom()
        {
            try { if (File.Exists(CustomIconPath)) File.Delete(CustomIconPath); } catch { }
            ApplyToShell();
        }

        /// <summary>Makes sure every *locked* folder shows the current icon in Explorer.</summary>
        public static void ApplyToShell()
        {
            var icon = IconRef;
            // Without an icon file the existing DefaultIcon value is kept as it is.
            if (icon == null) return;
            using var cls = Registry.CurrentUser.CreateSubKey(@"Software\Classes\FolderLocker.LockedFolder");
            using var di = cls!.CreateSubKey("DefaultIcon");
            di!.SetValue(null, icon);
            // Explorer caches association icons, so the change shows only after this notification.
            ShellIntegration.NotifyAssociationChanged();
        }

        // .ico holding the picture ×7 — 256 down to 16. Explorer picks the size it needs, so a missing
        // small size just means it has to resample a bigger one.
        private static byte[] BuildIcoFromImage(string imagePath)
        {
            var src = LoadBitmap(imagePath);
            int[] sizes = { 256, 128, 64, 48, 32, 24, 16 };
            var chunks = new System.Collections.Generic.List<(int size, byte[] png)>();
            foreach (var sz in sizes) chunks.Add((sz, EncodePng(Resize(src, sz))));

            using var mem = new MemoryStream();
            using (var bw = new BinaryWriter(mem))
            {
                // Header: reserved 0, type 1 for an icon (2 would mark a cursor), then the frame
                // count.
                bw.Write((ushort)0); bw.Write((ushort)1); bw.Write((ushort)chunks.Count);
                // The directory is a 6-byte header plus one 16-byte entry per frame, so the first
                // image starts after it: with 7 frames that is 6 + 16 × 7 = 118.
                int dataOffset = 6 + 16 * chunks.Count;
                foreach (var (size, png) in chunks)
                {
                    // An ICO entry stores width and height in one byte each, where 0 means 256; a
                    // 256 px frame is written as 0.
                    bw.Write((byte)(size >= 256 ? 0 : size));
                    bw.Write((byte)(size >= 256 ? 0 : size));
                    bw.Write((byte)0);            // palette
                    bw.Write((byte)0);            // reserved
                    bw.Write((ushort)1);          // planes
                    bw.Write((ushort)32);         // bits per pixel
                    bw.Write((uint)png.Length);
                    bw.Write((uint)dataOffset);
                    dataOffset += png.Length;
                }
                // The images have to follow in the same order as their directory entries, since
                // each entry's offset was summed in that order.
                foreach (var (_, png) in chunks) bw.Write(png);
                bw.Flush();
                return mem.ToArray();
            }
        }

        private static BitmapSource LoadBitmap(string path)
            => BitmapDecoder.Create(new Uri(path), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];

        // Shrinks as well as grows: every frame has to fit its square slot, and an ICO slot holds at
        // most 256 px. Min, so a non-square picture keeps all of itself and is letterboxed instead of
        // clipped.
        private static BitmapSource Resize(BitmapSource src, int size)
        {
            var v = new DrawingVisual();
            using (var dc = v.RenderOpen())
            {
                RenderOptions.SetBitmapScalingMode(v, BitmapScalingMode.HighQuality);
                // Example: a 400×200 picture in the 256 slot scales by 0.64 to 256×128 and is
                // centred with 64 px bands above and below.
                double scale = Math.Min((double)size / src.PixelWidth, (double)size / src.PixelHeight);
                double w = src.PixelWidth * scale, h = src.PixelHeight * scale;
                dc.DrawImage(src, new Rect((size - w) / 2, (size - h) / 2, w, h));
            }
            // Pbgra32 keeps an alpha channel, so the letterbox bands stay transparent.
            var rtb = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(v);
            return rtb;
        }

        private static byte[] EncodePng(BitmapSource bmp)
        {
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using var stream = new MemoryStream();
            enc.Save(stream);
            return stream.ToArray();
        }
    }
}
