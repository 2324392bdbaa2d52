using System;
using ImageMagick;
using ImageMagick.Drawing;
using Xunit;

namespace OcrCardAll.MagickTests
{
    /// <summary>Test pictures made with Magick.NET, and what a picture on disk holds.</summary>
    static class Img
    {
        /// <summary>A w×h picture of one colour with filled boxes (x, y, width, height); the format follows the extension.</summary>
        public static string Make(string path, int w, int h, MagickColor background, params (MagickColor color, int x, int y, int w, int h)[] boxes)
        {
            using (MagickImage image = new MagickImage(background, (uint)w, (uint)h))
            {
                foreach (var b in boxes)
                {
                    new Drawables().FillColor(b.color).Rectangle(b.x, b.y, b.x + b.w - 1, b.y + b.h - 1).Draw(image);
                }
                image.Quality = 95;
                image.Write(path);
            }
            return path;
        }

        public static (int w, int h) Size(string path)
        {
            MagickImageInfo info = new MagickImageInfo(path);
            return ((int)info.Width, (int)info.Height);
        }

        public static MagickFormat Format(string path)
        {
            return new MagickImageInfo(path).Format;
        }

        /// <summary>Asserts the pixel at (x, y) is about the given colour (JPEG is lossy).</summary>
        public static void At(string path, int x, int y, MagickColor expected)
        {
            using (MagickImage image = new MagickImage(path))
            using (IPixelCollection<byte> pixels = image.GetPixels())
            {
                IMagickColor<byte> c = pixels.GetPixel(x, y).ToColor();
                bool near = Math.Abs(c.R - expected.R) < 40 && Math.Abs(c.G - expected.G) < 40 && Math.Abs(c.B - expected.B) < 40;
                Assert.True(near, path + " (" + x + "," + y + ") is " + c + ", expected " + expected);
            }
        }
    }
}
