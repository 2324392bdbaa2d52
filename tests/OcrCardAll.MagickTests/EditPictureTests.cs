using System.IO;
using ImageMagick;
using OcrCardAll.User;
using Xunit;

namespace OcrCardAll.MagickTests
{
    /// <summary>J24: the picture edits PicEdit makes through Pic, and the portrait cut out of a result.</summary>
    public class EditPictureTests
    {
        public EditPictureTests() { TestEnv.Ensure(); }

        [Fact]
        public void RotateImgTurnsClockwiseOnWhiteAndKeepsTheOriginal()
        {
            string dir = TestEnv.NewDir();
            string pic = Img.Make(Path.Combine(dir, "card.jpg"), 200, 100, MagickColors.Blue, (MagickColors.Red, 0, 0, 100, 100));
            byte[] original = File.ReadAllBytes(pic);
            string backup = Path.Combine(dir, "card_or.jpg");

            Pic.RotateImg(pic, 90, backup);

            Assert.Equal(original, File.ReadAllBytes(backup));
            Assert.Equal((100, 200), Img.Size(pic));
            Img.At(pic, 50, 50, MagickColors.Red);    // the left half is now on top
            Img.At(pic, 50, 150, MagickColors.Blue);

            // any angle: the corners it uncovers are white
            Pic.RotateImg(pic, 45, backup);
            Img.At(pic, 2, 2, MagickColors.White);
        }

        [Fact]
        public void CutImageCropsTheRectangleIntoTheTempFolderAndRefusesOneOutside()
        {
            string pic = Img.Make(Path.Combine(TestEnv.NewDir(), "invoice.jpg"), 300, 200, MagickColors.White, (MagickColors.Blue, 100, 50, 80, 60));

            string cut = Pic.CutImage(pic, 100f, 50f, 80, 60);

            Assert.Equal(Path.Combine(Data.JmOcrFileLs(), "invoice.jpg_cut.jpg"), cut);
            Assert.Equal((80, 60), Img.Size(cut));
            Img.At(cut, 3, 3, MagickColors.Blue);
            Img.At(cut, 76, 56, MagickColors.Blue);
            Assert.Equal("", Pic.CutImage(pic, 300f, 10f, 50, 50));   // starts past the right edge
            Assert.Equal("", Pic.CutImage(pic, 10f, 10f, 0, 50));     // no width
        }

        [Fact]
        public void CombinImageScalesTheCanvasBackOntoTheOriginal()
        {
            string dir = TestEnv.NewDir();
            string pic = Img.Make(Path.Combine(dir, "form.jpg"), 400, 200, MagickColors.White);
            // what SaveImg_Click renders: the canvas at zoom 0.5, transparent but for a black stroke
            string overlay = Img.Make(Path.Combine(dir, "overlay.png"), 200, 100, MagickColors.Transparent, (MagickColors.Black, 50, 25, 50, 25));

            Pic.CombinImage(pic, overlay, 0.5m);

            Assert.Equal((400, 200), Img.Size(pic));
            Img.At(pic, 150, 75, MagickColors.Black);
            Img.At(pic, 105, 55, MagickColors.Black);
            Img.At(pic, 90, 40, MagickColors.White);
            Img.At(pic, 300, 150, MagickColors.White);
        }

        [Theory]
        [InlineData(200, true)]   // 300 > 200: may still be reduced
        [InlineData(300, false)]
        public void MssMaxWhComparesTheLongestSide(int max, bool expected)
        {
            string pic = Img.Make(Path.Combine(TestEnv.NewDir(), "p.jpg"), 150, 300, MagickColors.White);
            Assert.Equal(expected, Pic.MssMaxWh(pic, max, false, false));
        }

        [Fact]
        public void PreviewIsWrittenAt96Dpi()
        {
            // a 300 dpi scan: WPF shows the preview at its pixel size, where PicEdit puts crops and lines, only at 96 dpi
            string dir = TestEnv.NewDir();
            string scan = Path.Combine(dir, "scan.jpg");
            using (MagickImage image = new MagickImage(MagickColors.White, 200, 100))
            {
                image.Density = new Density(300);
                image.Write(scan);
            }
            string preview = Path.Combine(dir, "preview.jpg");
            Pic.GetSmallsx(scan, 0.5m, preview);
            Assert.Equal(new Density(96, DensityUnit.PixelsPerInch), new MagickImageInfo(preview).Density);
        }

        [Fact]
        public void PortraitBoxOutsideThePictureGivesNoPortrait()
        {
            // a box past the right edge: no portrait, and no throw that would lose the whole record
            Cache.UpdateContent("upjpgname", Img.Make(Path.Combine(TestEnv.NewDir(), "small.jpg"), 100, 100, MagickColors.White));
            Assert.Equal("", NpoiClass.FigureToBase64("{\"x\":200,\"y\":0,\"w\":50,\"h\":50,\"angle\":90}"));
        }

        [Theory]
        [InlineData("70%", "0.7")]
        [InlineData(" 150 % ", "1.5")]
        [InlineData("abc", "1")]
        [InlineData("0%", "1")]
        public void PerctangleToDecimalReadsTheZoomBox(string text, string expected)
        {
            Assert.Equal(decimal.Parse(expected), Pic.PerctangleToDecimal(text));
        }
    }
}
