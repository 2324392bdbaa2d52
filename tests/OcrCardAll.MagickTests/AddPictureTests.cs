using System.Collections.Generic;
using System.IO;
using ImageMagick;
using ImageMagick.Drawing;
using OcrCardAll.User;
using Xunit;

namespace OcrCardAll.MagickTests
{
    /// <summary>J17: what adding a picture runs (PicHandle → NotTif / SetCutImageAuto, TestJpg), without the WPF list.</summary>
    public class AddPictureTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so this runs before each one.
        /// </summary>
        public AddPictureTests() { TestEnv.Ensure(); }

        [Fact]
        public void TallPictureIsCutIntoPiecesInOrderAndEachBecomesAnOcrJpg()
        {
            // a long screenshot over Data.maxJpgZip, in three colour bands: NotTif's path for a big picture
            string src = Img.Make(Path.Combine(TestEnv.NewDir(), "longshot.jpg"), 300, 8000, MagickColors.Red,
                (MagickColors.Lime, 0, 2667, 300, 2667), (MagickColors.Blue, 0, 5334, 300, 2666));
            // A JPEG comes back as the same path, so the cut works on the original file.
            Assert.Equal(src, MainClass.ConvertImageToJpg(src));

            List<string> pieces = Pic.CutImageAuto(src);

            // The bands are 2667, 2667 and 2666 rows, 8000 in all, so three pieces line up with
            // them.
            Assert.Equal(3, pieces.Count);
            MagickColor[] bands = { MagickColors.Red, MagickColors.Lime, MagickColors.Blue };
            int total = 0;
            for (int i = 0; i < pieces.Count; i++)
            {
                // Pieces go to the temporary folder, numbered from 1 in top-to-bottom order.
                Assert.Equal(Path.Combine(Data.JmOcrFileLs(), "longshot.cut" + (i + 1) + ".jpg"), pieces[i]);
                var size = Img.Size(pieces[i]);
                Assert.Equal(300, size.w);
                Assert.True(size.h <= Data.cutAuto);
                total += size.h;
                // Sampling 10 rows inside each edge makes a cut that strays into a neighbouring
                // band fail.
                Img.At(pieces[i], 150, 10, bands[i]);
                Img.At(pieces[i], 150, size.h - 10, bands[i]);

                // The size check below holds only while Times gives 1, which noEnlarge allows for
                // this 300 px width.
                decimal times = Pic.Times(pieces[i], Data.picMax, true);
                string savejpg = Path.Combine(Data.JmOcrFile(), "longshot.tif" + (i + 1) + ".jpg");
                Pic.GetSmallsx(pieces[i], times, savejpg, true, false, null);
                // GetSmallsx records the JPG it wrote under the cache key "sxThumPic".
                Assert.Equal(savejpg, Cache.GetCache("sxThumPic"));
                Assert.Equal(MagickFormat.Jpeg, Img.Format(savejpg));
                Assert.Equal(size, Img.Size(savejpg));
            }
            // No rows are lost or repeated between pieces.
            Assert.Equal(8000, total);
        }

        [Theory]
        [InlineData(300, 3800)]   // not taller than Data.cutAuto
        [InlineData(1500, 4000)]  // taller, but not 2.8 times its width
        public void PictureNotTallAndNarrowIsNotCut(int w, int h)
        {
            string src = Img.Make(Path.Combine(TestEnv.NewDir(), "page" + w + ".jpg"), w, h, MagickColors.White);
            // An uncut picture comes back as a one-item list of its own path, and no piece file is
            // written.
            Assert.Equal(new[] { src }, Pic.CutImageAuto(src));
            Assert.False(File.Exists(Path.Combine(Data.JmOcrFileLs(), "page" + w + ".cut1.jpg")));
        }

        [Theory]
        [InlineData(100, true, "0.25")]
        [InlineData(800, true, "1")]   // never enlarged when asked not to
        [InlineData(800, false, "2")]
        public void TimesScalesTheLongestSideToMax(int max, bool noEnlarge, string expected)
        {
            string src = Img.Make(Path.Combine(TestEnv.NewDir(), "wide.png"), 400, 200, MagickColors.White);
            // InlineData cannot hold decimal constants, so the expected factor is parsed. For
            // 400×200: max 100 gives 100/400 = 0.25, max 800 gives 2, capped at 1 by noEnlarge.
            Assert.Equal(decimal.Parse(expected), Pic.Times(src, max, noEnlarge));
        }

        [Fact]
        public void OcrJpgIsScaledUprightStrippedAndOnWhite()
        {
            string dir = TestEnv.NewDir();
            // a phone photo stored sideways: EXIF orientation 6 (turn 90° clockwise to view); its left half is red
            string photo = Path.Combine(dir, "photo.jpg");
            using (MagickImage image = new MagickImage(MagickColors.White, 200, 100))
            {
                new Drawables().FillColor(MagickColors.Red).Rectangle(0, 0, 99, 99).Draw(image);
                ExifProfile exif = new ExifProfile();
                exif.SetValue(ExifTag.Orientation, (ushort)6);
                image.SetProfile(exif);
                // The EXIF value and the image's own orientation are both set, so the written file
                // carries orientation 6.
                image.Orientation = OrientationType.RightTop;
                image.Write(photo);
            }
            string ocrJpg = Path.Combine(dir, "photo0.jpg");
            Pic.GetSmallsx(photo, 0.5m, ocrJpg, true, false, null);
            Assert.Equal(ocrJpg, Cache.GetCache("sxThumPic"));
            // Turned upright 200×100 becomes 100×200, and the 0.5 factor gives 50×100. The red
            // left half becomes the top half.
            Assert.Equal((50, 100), Img.Size(ocrJpg));
            Img.At(ocrJpg, 25, 20, MagickColors.Red);
            Img.At(ocrJpg, 25, 80, MagickColors.White);
            using (MagickImage result = new MagickImage(ocrJpg))
            {
                // The profile is dropped, so a viewer does not turn the upright result a second
                // time.
                Assert.Null(result.GetExifProfile());
            }

            // a transparent PNG with a black box: the background must not turn black in the JPG
            string png = Img.Make(Path.Combine(dir, "logo.png"), 200, 100, MagickColors.Transparent, (MagickColors.Black, 0, 0, 50, 50));
            string pngJpg = Path.Combine(dir, "logo0.jpg");
            Pic.GetSmallsx(png, 1, pngJpg, true, false, null);
            Assert.Equal(pngJpg, Cache.GetCache("sxThumPic"));
            Assert.Equal(MagickFormat.Jpeg, Img.Format(pngJpg));
            Img.At(pngJpg, 20, 20, MagickColors.Black);
            Img.At(pngJpg, 150, 70, MagickColors.White);
        }

        [Fact]
        public void OversizedJpgIsRecompressedByNameAndFileIfoReportsItsSize()
        {
            // TestJpg: FileIfo's size in KB, CompressionImage with the name as NotTif passes it, FileIfo again
            string jpg = Path.Combine(Data.JmOcrFile(), "bigscan0.jpg");
            using (MagickImage image = new MagickImage(MagickColors.Gray, 800, 800))
            {
                // Noise at quality 100 makes the file large, so recompressing at 80 must shrink
                // it.
                image.AddNoise(NoiseType.Gaussian);
                image.Quality = 100;
                image.Write(jpg);
            }
            Dictionary<string, string> before = MainClass.FileIfo(jpg);
            Assert.Equal("bigscan0.jpg", before["name"]);
            Assert.Equal(".jpg", before["extension"]);
            Assert.Equal(jpg, before["Path"]);
            // FileIfo gives the length in whole KB, by integer division.
            Assert.Equal((new FileInfo(jpg).Length / 1024).ToString(), before["length"]);

            // The name has no extension and the file was written to Data.JmOcrFile(), where the
            // call looks for it.
            Pic.CompressionImage("bigscan0", 80);

            Dictionary<string, string> after = MainClass.FileIfo(jpg);
            Assert.True(int.Parse(after["length"]) < int.Parse(before["length"]), before["length"] + " KB -> " + after["length"] + " KB");
            using (MagickImage result = new MagickImage(jpg))
            {
                Assert.Equal(80u, result.Quality);
                Assert.Equal(800u, result.Width);
            }
        }

        [Theory]
        [InlineData("scan.tif12.jpg", 12)]
        [InlineData("scan0.jpg", 1)]
        [InlineData("photo.jpg", 1)]
        public void FilePageTakesTheNumberAtTheEndOfTheName(string name, int page)
        {
            // The number just before the extension is the page. A 0 or no number counts as page 1.
            Assert.Equal(page, Pic.FilePage(name));
        }

        [Fact]
        public void ConvertImageToJpgKeepsCommonFormatsAndConvertsOthers()
        {
            string dir = TestEnv.NewDir();
            string png = Img.Make(Path.Combine(dir, "shot.png"), 120, 80, MagickColors.White, (MagickColors.Blue, 0, 0, 60, 80));
            // PNG is kept as is; the format is judged by content, not extension.
            Assert.Equal(png, MainClass.ConvertImageToJpg(png));

            // the format is read from the content: a WebP saved by a browser as .jpg
            string webp = Path.Combine(dir, "download.jpg");
            using (MagickImage image = new MagickImage(png))
            {
                image.Write(webp, MagickFormat.WebP);
            }
            string converted = MainClass.ConvertImageToJpg(webp);
            Assert.Equal(Data.JmOcrFileLs(), Path.GetDirectoryName(converted));
            // The converted copy goes to the temporary folder with "_ToJpg.jpg" appended.
            Assert.EndsWith("_ToJpg.jpg", converted);
            Assert.Equal(MagickFormat.Jpeg, Img.Format(converted));
            Assert.Equal((120, 80), Img.Size(converted));
            Img.At(converted, 30, 40, MagickColors.Blue);
        }
    }
}
