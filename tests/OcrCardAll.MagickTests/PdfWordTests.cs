using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ImageMagick;
using NPOI.XWPF.UserModel;
using OcrCardAll.User;
using Xunit;

namespace OcrCardAll.MagickTests
{
    /// <summary>
    /// J17/J25: PDF and Word files become one JPG a page. FileToPic, PdfToImg and DocToImg take WPF controls; the page
    /// conversion they share is Pic's private PdfPages / DocPages, called here as FileToPic calls them.
    /// </summary>
    public class PdfWordTests
    {
        public PdfWordTests() { TestEnv.Ensure(); }

        static List<string> Pages(string method, string file, List<string> steps)
        {
            // The method is found by name, so renaming PdfPages or DocPages breaks these tests
            // only at run time.
            MethodInfo m = typeof(Pic).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static);
            string outPath = Path.Combine(Data.JmOcrFileLs(), Http2Web.RemoveJpgSymbol(file));   // as PicHandle builds it
            // Each step is recorded as "page/total".
            Action<int, int> step = (i, n) => steps.Add(i + "/" + n);
            try
            {
                // Unwrapping the reflection exception makes a test fail with the conversion's own
                // exception.
                return (List<string>)m.Invoke(null, new object[] { file, outPath, step });
            }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        /// <summary>A PDF whose pages hold the given drawing operators (612×792 pt).</summary>
        static string WritePdf(string path, params string[] contents)
        {
            List<string> objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>" };
            // Object 1 is the catalog and 2 the page tree. Page i is object 3+2i and its content
            // stream 4+2i, e.g. page 0 is 3 with content 4.
            string kids = string.Join(" ", contents.Select((c, i) => (3 + 2 * i) + " 0 R"));
            objs.Add("<< /Type /Pages /Kids [" + kids + "] /Count " + contents.Length + " >>");
            for (int i = 0; i < contents.Length; i++)
            {
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents " + (4 + 2 * i) + " 0 R >>");
                // Length counts characters, which equal bytes only because the content is ASCII.
                objs.Add("<< /Length " + contents[i].Length + " >>\nstream\n" + contents[i] + "\nendstream");
            }
            StringBuilder sb = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int k = 0; k < objs.Count; k++)
            {
                // StringBuilder positions serve as byte offsets for the xref table, valid only
                // while everything written is ASCII.
                offsets.Add(sb.Length);
                sb.Append((k + 1) + " 0 obj\n" + objs[k] + "\nendobj\n");
            }
            int xref = sb.Length;
            sb.Append("xref\n0 " + (objs.Count + 1) + "\n0000000000 65535 f \n");
            // Each xref entry must be exactly 20 bytes, hence the space before the newline.
            foreach (int off in offsets) sb.Append(off.ToString("D10") + " 00000 n \n");
            sb.Append("trailer\n<< /Size " + (objs.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
            return path;
        }

        [Fact]
        public void PdfPagesBecomeJpgsOnWhite()
        {
            // page 1: a blue square at 72..216 pt from the bottom left; page 2: a red square at (300, 500) pt
            string pdf = WritePdf(Path.Combine(TestEnv.NewDir(), "report.pdf"), "0 0 1 rg 72 72 144 144 re f", "1 0 0 rg 300 500 100 100 re f");
            List<string> steps = new List<string>();

            List<string> pages = Pages("PdfPages", pdf, steps);

            string ls = Data.JmOcrFileLs();
            Assert.Equal(new[] { Path.Combine(ls, "report.pdf1.jpg"), Path.Combine(ls, "report.pdf2.jpg") }, pages);
            Assert.Equal(new[] { "1/2", "2/2" }, steps);
            // about 200 dpi: 612×792 pt → 1700×2200 px
            Assert.Equal((1700, 2200), Img.Size(pages[0]));
            Assert.Equal(MagickFormat.Jpeg, Img.Format(pages[0]));
            // The square spans 72..216 pt, i.e. 200..600 px across, and 1600..2000 px down from
            // the top after flipping. (400, 1800) is its centre; page 2's square centres at (972,
            // 672) px the same way.
            Img.At(pages[0], 400, 1800, MagickColors.Blue);
            Img.At(pages[0], 100, 100, MagickColors.White);   // unpainted PDF is transparent: white, not black
            Img.At(pages[1], 972, 672, MagickColors.Red);
            Img.At(pages[1], 400, 1800, MagickColors.White);
        }

        [Fact]
        public void DocxTextIsLaidOutOnA4Pages()
        {
            string docx = Path.Combine(TestEnv.NewDir(), "notes.docx");
            XWPFDocument doc = new XWPFDocument();
            for (int i = 1; i <= 80; i++)
            {
                doc.CreateParagraph().CreateRun().SetText("Line " + i + " of the contract, paid in full by the buyer.");
            }
            XWPFTable table = doc.CreateTable(1, 2);
            table.GetRow(0).GetCell(0).SetText("Total");
            table.GetRow(0).GetCell(1).SetText("1000");
            using (FileStream fs = new FileStream(docx, FileMode.Create)) doc.Write(fs);
            List<string> steps = new List<string>();

            List<string> pages = Pages("DocPages", docx, steps);

            Assert.True(pages.Count >= 2, "81 lines fit one A4 page: " + pages.Count);
            // The last step reports the final page as n/n.
            Assert.Equal(pages.Count + "/" + pages.Count, steps.Last());
            Assert.Equal(Path.Combine(Data.JmOcrFileLs(), "notes.docx1.jpg"), pages[0]);
            foreach (string page in pages)
            {
                // 1240×1754 px is A4 at 150 dpi.
                Assert.Equal((1240, 1754), Img.Size(page));
            }
            using (MagickImage first = new MagickImage(pages[0]))
            {
                // text inside the margins, nothing in the left margin
                using (IMagickImage<byte> text = first.Clone())
                {
                    text.Crop(new MagickGeometry(100, 100, 1040, 200));
                    // Some dark pixel in the top text area shows the lines were drawn.
                    Assert.True(text.Statistics().GetChannel(PixelChannel.Red).Minimum < 100);
                }
                using (IMagickImage<byte> margin = first.Clone())
                {
                    margin.Crop(new MagickGeometry(0, 0, 90, 1754));
                    // Every pixel in the left 90 columns must stay light.
                    Assert.True(margin.Statistics().GetChannel(PixelChannel.Red).Minimum > 200);
                }
            }
        }
    }
}
