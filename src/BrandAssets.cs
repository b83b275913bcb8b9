/*
 * Loads images embedded in the assembly and caches each one in its own static field after the
 * first successful read. Logo is copied as is. The four portfolio logos go through Load, which
 * also crops away the near-white or transparent border around the artwork. Each image is copied
 * into a fresh Bitmap before its stream is disposed, because an image read with Image.FromStream
 * needs its stream to stay open. A missing resource returns null and is not cached, so every later
 * access tries the lookup again.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;

namespace RaldaLia.PCBoosterPro
{
    internal static class BrandAssets
    {
        private static Image _logo;
        private static Image _uerpLogo;
        private static Image _uhrmLogo;
        private static Image _uwebmailLogo;
        private static Image _um365Logo;

        public static Image Logo
        {
            get
            {
                if (_logo == null)
                {
                    // Nothing is cached when the resource is absent, so the getter keeps returning
                    // null and keeps retrying.
                    Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BrandLogo");
                    if (stream != null)
                    {
                        using (stream)
                        {
                            using (Image original = Image.FromStream(stream))
                            {
                                _logo = new Bitmap(original);
                            }
                        }
                    }
                }

                return _logo;
            }
        }

        public static Image UerpLogo
        {
            get { return Load(ref _uerpLogo, "PortfolioUerp"); }
        }

        public static Image UhrmLogo
        {
            get { return Load(ref _uhrmLogo, "PortfolioUhrm"); }
        }

        public static Image UwebmailLogo
        {
            get { return Load(ref _uwebmailLogo, "PortfolioUwebmail"); }
        }

        public static Image Um365Logo
        {
            get { return Load(ref _um365Logo, "PortfolioUm365"); }
        }

        /// <summary>
        /// The caller's backing field is passed by ref, so the first successful load fills that
        /// field and later calls return it at once.
        /// </summary>
        private static Image Load(ref Image image, string resourceName)
        {
            if (image != null)
            {
                return image;
            }

            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                return null;
            }

            using (stream)
            using (Image original = Image.FromStream(stream))
            using (Bitmap source = new Bitmap(original))
            {
                // CropWhitespace returns a new bitmap, so the cached image does not depend on
                // source, which is disposed when this block ends.
                image = CropWhitespace(source);
            }

            return image;
        }

        /// <summary>
        /// Scans every pixel for the bounding box of visible content. A pixel counts as visible
        /// unless its alpha is below 18 or all three channels are above 246.
        /// </summary>
        private static Bitmap CropWhitespace(Bitmap source)
        {
            int left = source.Width;
            int top = source.Height;
            int right = -1;
            int bottom = -1;

            for (int y = 0; y < source.Height; y++)
            {
                for (int x = 0; x < source.Width; x++)
                {
                    Color c = source.GetPixel(x, y);
                    bool nearWhite = c.R > 246 && c.G > 246 && c.B > 246;
                    if (c.A < 18 || nearWhite)
                    {
                        continue;
                    }

                    left = Math.Min(left, x); top = Math.Min(top, y);
                    right = Math.Max(right, x); bottom = Math.Max(bottom, y);
                }
            }

            // If no pixel counted as content, right and bottom are still -1, so the whole image is
            // copied unchanged.
            if (right < left || bottom < top)
            {
                return new Bitmap(source);
            }

            // Adds a 4 px margin, kept inside the image. Example: content at x 10..50 in a 100 px
            // wide image gives left 6 and right 54.
            int pad = 4;
            left = Math.Max(0, left - pad);
            top = Math.Max(0, top - pad);
            right = Math.Min(source.Width - 1, right + pad);
            bottom = Math.Min(source.Height - 1, bottom + pad);
            // FromLTRB treats its right and bottom edges as exclusive, hence the +1, so the 6..54
            // example gives a width of 49.
            Rectangle rect = Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
            return source.Clone(rect, PixelFormat.Format32bppArgb);
        }
    }
}
