using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using ImageMagick;
using NPOI.XWPF.UserModel;
using Bitmap = System.Drawing.Bitmap;
using Graphics = System.Drawing.Graphics;
using Font = System.Drawing.Font;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace OcrCardAll.User
{
    /// <summary>
    /// 图片及文件处理：文件夹/文件、缩略图、旋转、裁切、压缩、合并，以及 TIFF/PDF/Word 转 JPG
    /// </summary>
    static class Pic
    {
        /// <summary>PDF 渲染缩放：PDF 以 72dpi 计，约 200dpi 输出</summary>
        const double PdfScale = 200d / 72d;
        /// <summary>Word 页面：A4，150dpi</summary>
        const int DocDpi = 150, DocPageW = 1240, DocPageH = 1754, DocMargin = 100;

        #region 文件及文件夹
        // 以下四个方法在 Data 初始化时就会调用，出错只写 Console

        /// <summary>
        /// 读取文本文件内容，文件不存在返回空
        /// </summary>
        public static string RedText(string path)
        {
            try
            {
                if (!File.Exists(path)) return "";
                // WriteTextCreate 用 WriteLine 写入，去掉末尾换行
                return File.ReadAllText(path, Encoding.UTF8).TrimEnd('\r', '\n');
            }
            catch (Exception ex) { Console.WriteLine("RedText_ex:" + ex); return ""; }
        }

        /// <summary>
        /// 目录不存在时创建，成功或已存在返回 true
        /// </summary>
        public static bool CreateFolder(string path)
        {
            try
            {
                // CreateDirectory is skipped for an existing path, which still returns true.
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception ex) { Console.WriteLine("CreateFolder_ex:" + path + " " + ex.Message); return false; }
        }

        /// <summary>
        /// 复制文件，返回 1 成功，0 失败
        /// </summary>
        public static int CopyFile(string src, string dest, bool overwrite)
        {
            try
            {
                File.Copy(src, dest, overwrite);
                return 1;
            }
            catch (Exception ex) { Console.WriteLine("CopyFile_ex:" + src + " -> " + dest + " " + ex.Message); return 0; }
        }

        /// <summary>
        /// 删除文件，返回 1 成功（文件不存在也算成功），0 失败
        /// </summary>
        public static int DeleteFile(string path)
        {
            try
            {
                // This returns 1 even when the file never existed.
                if (File.Exists(path)) File.Delete(path);
                return 1;
            }
            catch (Exception ex) { Console.WriteLine("DeleteFile_ex:" + path + " " + ex.Message); return 0; }
        }

        /// <summary>
        /// 删除目录及其中所有文件
        /// </summary>
        public static void DeleteFolder(string path)
        {
            try
            {
                if (Directory.Exists(path)) Directory.Delete(path, true);
            }
            catch (Exception ex) { MainClass.WriteLog(MainClass.GetErrLog(path, ex)); }
        }

        /// <summary>
        /// 字节写入文件
        /// </summary>
        public static void WriterByteFile(string path, byte[] bytes)
        {
            try
            {
                File.WriteAllBytes(path, bytes);
            }
            catch (Exception ex) { MainClass.WriteLog(MainClass.GetErrLog(path, ex)); }
        }

        /// <summary>
        /// 文件读入内存流，不占用文件（Excel 打开中也能读取）
        /// </summary>
        public static Stream FileToStream(string path)
        {
            // FileShare.ReadWrite allows reading while another process has the file open for
            // writing. The caller owns and disposes the returned MemoryStream.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                MemoryStream ms = new MemoryStream();
                fs.CopyTo(ms);
                ms.Position = 0;
                return ms;
            }
        }

        /// <summary>
        /// 删除已识别完成（OcrStatus=1）的待识别图片，免得它们计入 MsgMaxJpg 的张数
        /// </summary>
        public static void DelOcrOkFile()
        {
            try
            {
                foreach (string jpg in Directory.GetFiles(Data.JmOcrFile(), "*.jpg", SearchOption.TopDirectoryOnly))
                {
                    // A file with no database row reads as status 0 and is kept.
                    if (SQLiteCalss.GetOcrStatusByOcrJpgPath(jpg) == 1)
                    {
                        DeleteFile(jpg);
                    }
                }
            }
            catch (Exception ex) { MainClass.WriteLog(MainClass.GetErrLog("", ex)); }
        }

        /// <summary>
        /// 从文件名末尾的数字取页码/排序号，如 name.tif12.jpg 为 12，name0.jpg 为 1（最小为 1）
        /// </summary>
        public static int FilePage(string fileName)
        {
            // Digits are read only from the end of the name without extension. "abc" has no
            // digits, and a digit run too long for int fails TryParse; both return 1.
            string name = Path.GetFileNameWithoutExtension(fileName);
            int i = name.Length;
            while (i > 0 && char.IsDigit(name[i - 1])) i--;
            int.TryParse(name.Substring(i), out int page);
            return page < 1 ? 1 : page;
        }
        #endregion

        #region 图片显示
        /// <summary>
        /// 读取图片给 WPF 显示，读入内存后不占用文件（文件随后会被覆盖或删除）
        /// </summary>
        public static ImageSource GetImage(string path)
        {
            try
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole stream during EndInit. Freeze lets an image built on a
                // worker thread be shown on the UI thread. Failure returns null.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = new MemoryStream(File.ReadAllBytes(path));
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog(path, ex));
                return null;
            }
        }

        /// <summary>
        /// 头像文件，没有下载到时用程序目录的默认头像
        /// </summary>
        public static string FaceToPng(string path)
        {
            if (File.Exists(path)) return path;
            return Data.sourceFacePng;
        }
        #endregion

        #region 缩放
        /// <summary>
        /// 按最长边计算缩放比例，使最长边为 max；noEnlarge 为 true 时不放大（最大为 1）
        /// </summary>
        public static decimal Times(string path, int max, bool noEnlarge)
        {
            try
            {
                MagickImageInfo info = new MagickImageInfo(path);
                uint longSide = Math.Max(info.Width, info.Height);
                // Example: 4000x3000 with max 1600 gives 0.4. An unreadable image or a zero size
                // ends in the catch and returns 1.
                decimal times = (decimal)max / longSide;
                if (noEnlarge && times > 1) times = 1;
                return times;
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog(path, ex));
                return 1;
            }
        }

        /// <summary>
        /// 按比例生成图片 dest（JPG），成功后把 dest 写入缓存 sxThumPic，失败时缓存为空
        /// </summary>
        /// <param name="src">原图</param>
        /// <param name="times">缩放比例</param>
        /// <param name="dest">生成的图片</param>
        /// <param name="ocrJpg">true：生成送识别的图片（质量 90，去掉附加信息）；false：预览图（质量 80）</param>
        /// <param name="msn">失败时是否提示用户</param>
        /// <param name="tag">未使用</param>
        public static void GetSmallsx(string src, decimal times, string dest, bool ocrJpg = false, bool msn = false, object tag = null)
        {
            // The cache is cleared first, so a failed call leaves "" instead of the previous
            // image's path. The cache entry is the success signal.
            Cache.UpdateContent("sxThumPic", "");
            try
            {
                using (MagickImage image = new MagickImage(src))
                {
                    // A ratio of 0 or less, or exactly 1, keeps the original size.
                    if (times > 0 && times != 1)
                    {
                        // Each side is scaled separately and kept at least 1 pixel.
                        // IgnoreAspectRatio makes the output exactly w x h. Example: 3000x2000 at
                        // 0.4 gives 1200x800.
                        uint w = (uint)Math.Max(1, Math.Round(image.Width * times));
                        uint h = (uint)Math.Max(1, Math.Round(image.Height * times));
                        image.Resize(new MagickGeometry(w, h) { IgnoreAspectRatio = true });
                    }
                    FlattenOnWhite(image);
                    if (ocrJpg)
                    {
                        // 先按 EXIF 方向摆正再去掉附加信息，否则手机照片会变成横的
                        image.AutoOrient();
                        image.Strip();
                    }
                    image.Quality = ocrJpg ? 90u : 80u;
                    // 按 96dpi 写入：WPF 按像素大小显示，编辑器的裁切和画线才对得上
                    image.Density = new Density(96);
                    image.Format = MagickFormat.Jpeg;
                    image.Write(dest);
                }
                Cache.UpdateContent("sxThumPic", dest);
            }
            catch (Exception ex)
            {
                if (msn) MainClass.InfoMsn("图片处理失败，请重试！");
                MainClass.WriteLog(MainClass.GetErrLog(src, ex));
            }
        }

        /// <summary>
        /// 图片最长边须大于 max（还能缩小）；isMax 未使用
        /// </summary>
        public static bool MssMaxWh(string path, int max, bool isMax, bool msn)
        {
            try
            {
                MagickImageInfo info = new MagickImageInfo(path);
                uint longSide = Math.Max(info.Width, info.Height);
                // This also returns false when the image cannot be read.
                bool ok = longSide > max;
                if (!ok && msn) MainClass.InfoMsn("图片已经是最小了！");
                return ok;
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog(path, ex));
                return false;
            }
        }

        /// <summary>
        /// 百分比文字转小数，如 "70%" 为 0.7，无法识别时为 1
        /// </summary>
        public static decimal PerctangleToDecimal(string percentText)
        {
            string s = percentText.Trim().TrimEnd('%').Trim();
            // Invariant culture means the decimal point must be '.', whatever the system locale.
            // Zero, negative or unparsable text returns 1.
            if (decimal.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal d) && d > 0)
            {
                return d / 100;
            }
            return 1;
        }
        #endregion

        #region 编辑
        /// <summary>
        /// 压缩 JPG。只给文件名（不含目录和后缀，如 NotTif 传的 name0）时指 JmOcrFile 下的 name0.jpg
        /// </summary>
        public static void CompressionImage(string nameOrPath, int quality)
        {
            string path = nameOrPath;
            try
            {
                // GetDirectoryName of a bare name such as name0 is empty. A path that has a
                // directory is used as given. Either way the file is rewritten in place.
                if (string.IsNullOrEmpty(Path.GetDirectoryName(path)))
                {
                    path = Path.Combine(Data.JmOcrFile(), nameOrPath + ".jpg");
                }
                using (MagickImage image = new MagickImage(path))
                {
                    // Orientation is applied before Strip removes the EXIF tag that records it.
                    image.AutoOrient();
                    image.Strip();
                    image.Quality = (uint)quality;
                    image.Format = MagickFormat.Jpeg;
                    image.Write(path);
                }
            }
            catch (Exception ex) { MainClass.WriteLog(MainClass.GetErrLog(path, ex)); }
        }

        /// <summary>
        /// 原图旋转（角度为正顺时针），旋转前备份到 backupPath
        /// </summary>
        public static void RotateImg(string path, float angle, string backupPath)
        {
            try
            {
                // The copy is made before the original is overwritten. An existing backupPath is
                // replaced.
                CopyFile(path, backupPath, true);
                using (MagickImage image = new MagickImage(path))
                {
                    // White fills the corners exposed when the angle is not a multiple of 90, and
                    // the canvas grows to hold the rotated image.
                    image.BackgroundColor = MagickColors.White;
                    image.Rotate(angle);
                    image.Write(path);
                }
            }
            catch (Exception ex) { MainClass.WriteLog(MainClass.GetErrLog(path, ex)); }
        }

        /// <summary>
        /// 旋转后另存，返回新图片路径；角度为 0 时返回原路径，失败返回空
        /// </summary>
        public static string RotateImage(string path, int angle)
        {
            // Any multiple of 360, negatives included, returns the input path and writes nothing.
            if (angle % 360 == 0) return path;
            try
            {
                // Output goes to the same directory with a fixed suffix, so rotating the same file
                // again overwrites the previous output.
                string outPath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "_rotate.jpg");
                using (MagickImage image = new MagickImage(path))
                {
                    image.BackgroundColor = MagickColors.White;
                    image.Rotate(angle);
                    image.Format = MagickFormat.Jpeg;
                    image.Write(outPath);
                }
                return outPath;
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog(path, ex));
                return "";
            }
        }

        /// <summary>
        /// 裁切图片，结果存到临时目录，返回裁切后的路径，失败返回空
        /// </summary>
        public static string CutImage(string path, float x, float y, int width, int height)
        {
            try
            {
                // The original extension stays in the name, e.g. a.jpg gives a.jpg_cut.jpg.
                string outPath = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(path) + "_cut.jpg");
                using (MagickImage image = new MagickImage(path))
                {
                    // Offsets are truncated toward zero and clamped to 0.
                    int left = Math.Max(0, (int)x);
                    int top = Math.Max(0, (int)y);
                    if (width < 1 || height < 1 || left >= image.Width || top >= image.Height) return "";
                    image.Crop(new MagickGeometry(left, top, (uint)width, (uint)height));
                    // ResetPage drops the crop offset from the virtual canvas so it is not carried
                    // into the written file.
                    image.ResetPage();
                    image.Format = MagickFormat.Jpeg;
                    image.Write(outPath);
                }
                return outPath;
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog(path, ex));
                return "";
            }
        }

        /// <summary>
        /// 把编辑画布（按 zoom 缩放的透明底图层）放大回原图尺寸后叠加到原图上
        /// </summary>
        public static void CombinImage(string picPath, string overlayPath, decimal zoom)
        {
            try
            {
                using (MagickImage image = new MagickImage(picPath))
                using (MagickImage overlay = new MagickImage(overlayPath))
                {
                    // Example: zoom 0.5 with an 800x600 overlay gives 1600x1200. It is drawn at
                    // 0,0 with Over, so transparent parts leave the original visible.
                    uint w = (uint)Math.Max(1, Math.Round(overlay.Width / (double)zoom));
                    uint h = (uint)Math.Max(1, Math.Round(overlay.Height / (double)zoom));
                    overlay.Resize(new MagickGeometry(w, h) { IgnoreAspectRatio = true });
                    image.Composite(overlay, 0, 0, CompositeOperator.Over);
                    // picPath is overwritten in place.
                    image.Write(picPath);
                }
            }
            catch (Exception ex) { MainClass.WriteLog(MainClass.GetErrLog(picPath, ex)); }
        }

        /// <summary>
        /// 长图（高超过 Data.cutAuto 且高宽比超过 2.8）按高度等分切成几张，
        /// 存到临时目录 name.cut1.jpg、name.cut2.jpg…；不需切割时返回只含原图的列表
        /// </summary>
        public static List<string> CutImageAuto(string path)
        {
            List<string> list = new List<string>();
            try
            {
                using (MagickImage image = new MagickImage(path))
                {
                    int w = (int)image.Width;
                    int h = (int)image.Height;
                    // Cutting needs both conditions: taller than cutAuto and more than 2.8 times
                    // as tall as wide.
                    if (h <= Data.cutAuto || h <= w * 2.8)
                    {
                        list.Add(path);
                        return list;
                    }
                    // The image is flattened once before cloning, so every piece already has a
                    // white background.
                    FlattenOnWhite(image);
                    // Example with cutAuto = 2000 and a 1000x5000 image: count = 3, pieceH = 1667,
                    // giving pieces of 1667, 1667 and 1666 rows. Math.Min keeps the last piece
                    // inside the image.
                    int count = (h + Data.cutAuto - 1) / Data.cutAuto;
                    int pieceH = (h + count - 1) / count;
                    string name = Path.GetFileNameWithoutExtension(path);
                    for (int i = 0; i < count; i++)
                    {
                        string piecePath = Path.Combine(Data.JmOcrFileLs(), name + ".cut" + (i + 1) + ".jpg");
                        using (IMagickImage<byte> piece = image.Clone())
                        {
                            piece.Crop(new MagickGeometry(0, i * pieceH, (uint)w, (uint)Math.Min(pieceH, h - i * pieceH)));
                            piece.ResetPage();
                            piece.Quality = 90;
                            piece.Format = MagickFormat.Jpeg;
                            piece.Write(piecePath);
                        }
                        list.Add(piecePath);
                    }
                }
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog(path, ex));
                // 切割失败时按整张图处理
                list.Clear();
                list.Add(path);
            }
            return list;
        }
        #endregion

        #region TIFF/PDF/Word 转图片
        /// <summary>
        /// 多页 TIFF 每页转 JPG 加入列表：JmOcrFile 下 name.tif1.jpg、name.tif2.jpg…
        /// </summary>
        public static void ConvertTiff2Jpeg(ListView lv, ProgressBar pb, TextBlock countTxt, string path)
        {
            try
            {
                string name = Path.GetFileNameWithoutExtension(Http2Web.RemoveJpgSymbol(path));
                using (MagickImageCollection frames = new MagickImageCollection(path))
                {
                    // The frame count is checked before any page is written. On false, no page is
                    // added.
                    if (!MainClass.MsgMaxJpg(frames.Count, pb)) return;
                    for (int k = 0; k < frames.Count; k++)
                    {
                        string pageJpg = Path.Combine(Data.JmOcrFileLs(), name + ".tif" + (k + 1) + ".jpg");
                        // Each frame is changed in place before it is written.
                        FlattenOnWhite(frames[k]);
                        frames[k].Quality = 95;
                        frames[k].Format = MagickFormat.Jpeg;
                        frames[k].Write(pageJpg);
                        AddPage(lv, pb, countTxt, path, pageJpg, name, "tif", k);
                    }
                }
            }
            catch (Exception ex)
            {
                MainClass.InfoMsn("添加文件或图片失败，可能格式不支持");
                HidePb(pb);
                MainClass.WriteLog(MainClass.GetErrLog(path, ex));
            }
        }

        /// <summary>
        /// PDF/Word 每页转 JPG（先存到 outPath1.jpg、outPath2.jpg…）后加入列表：JmOcrFile 下 name.pdf1.jpg…
        /// </summary>
        public static void FileToPic(ListView lv, string srcPath, string outPath, ProgressBar pb, TextBlock countTxt)
        {
            try
            {
                string fileEx = Path.GetExtension(srcPath).ToLower().TrimStart('.');
                Action<int, int> step = (i, n) => SetProgress(pb, countTxt, i, n);
                // Any extension other than pdf goes to DocPages, which accepts only .docx.
                List<string> pages = fileEx == "pdf" ? PdfPages(srcPath, outPath, step) : DocPages(srcPath, outPath, step);
                if (pages.Count == 0) { HidePb(pb); return; }
                // The page count is only known after rendering, so this limit check comes after
                // all pages are written. The TIFF path checks before writing anything.
                if (!MainClass.MsgMaxJpg(pages.Count, pb)) return;
                string name = Path.GetFileNameWithoutExtension(outPath);
                for (int k = 0; k < pages.Count; k++)
                {
                    AddPage(lv, pb, countTxt, srcPath, pages[k], name, fileEx, k);
                }
            }
            catch (Exception ex)
            {
                MainClass.InfoMsn("添加文件或图片失败，可能格式不支持");
                HidePb(pb);
                MainClass.WriteLog(MainClass.GetErrLog(srcPath, ex));
            }
        }

        /// <summary>
        /// PDF 每页转 JPG：outPath1.jpg、outPath2.jpg…
        /// </summary>
        public static void PdfToImg(string file, string outPath, ProgressBar pb, TextBlock countTxt, string result)
        {
            try
            {
                PdfPages(file, outPath, (i, n) => SetProgress(pb, countTxt, i, n));
            }
            catch (Exception ex)
            {
                MainClass.InfoMsn("PDF转图片失败，可能文件已加密或损坏！");
                MainClass.WriteLog(MainClass.GetErrLog(file, ex));
            }
        }

        /// <summary>
        /// Word 每页转 JPG：outPath1.jpg、outPath2.jpg…
        /// </summary>
        public static void DocToImg(string file, string outPath, ProgressBar pb, TextBlock countTxt, string result)
        {
            try
            {
                DocPages(file, outPath, (i, n) => SetProgress(pb, countTxt, i, n));
            }
            catch (Exception ex)
            {
                MainClass.InfoMsn("Word转图片失败，可能文件已加密或损坏！");
                MainClass.WriteLog(MainClass.GetErrLog(file, ex));
            }
        }

        /// <summary>
        /// 一页图片经 SetCutImageAuto 加入列表，页码从 1 起
        /// </summary>
        private static void AddPage(ListView lv, ProgressBar pb, TextBlock countTxt, string srcPath, string pageJpg, string name, string fileEx, int k)
        {
            // k is zero-based and the file is numbered from 1, e.g. name.pdf1.jpg for k = 0.
            string outjpg = Path.Combine(Data.JmOcrFile(), name + "." + fileEx + (k + 1) + ".jpg");
            MainClass.SetCutImageAuto(lv, pb, pageJpg, outjpg, name, srcPath, fileEx, k + 1, countTxt);
        }

        /// <summary>
        /// PDF 渲染（PDFium），每页存为 outPath{页码}.jpg，返回各页路径
        /// </summary>
        private static List<string> PdfPages(string file, string outPath, Action<int, int> step)
        {
            List<string> pages = new List<string>();
            // PdfScale is about 2.78, so an A4 page of 595x842 points renders at about 1653x2339
            // pixels.
            using (IDocReader doc = DocLib.Instance.GetDocReader(file, new PageDimensions(PdfScale)))
            {
                int count = doc.GetPageCount();
                for (int i = 0; i < count; i++)
                {
                    // outPath is a prefix: the page number and .jpg are appended directly, e.g.
                    // outPath + "3.jpg".
                    string jpg = outPath + (i + 1) + ".jpg";
                    using (IPageReader page = doc.GetPageReader(i))
                    {
                        int w = page.GetPageWidth();
                        int h = page.GetPageHeight();
                        byte[] bgra = page.GetImage(RenderFlags.RenderAnnotations);
                        using (Bitmap argb = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                        {
                            BitmapData data = argb.LockBits(new System.Drawing.Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                            // Format32bppArgb stores each pixel as B,G,R,A bytes, the same order
                            // PDFium returns. 32-bit rows have no padding (stride = w*4), so one
                            // call copies the whole buffer.
                            Marshal.Copy(bgra, 0, data.Scan0, bgra.Length);
                            argb.UnlockBits(data);
                            // PDFium 未绘制处是透明的，铺白底再存 JPG
                            using (Bitmap white = new Bitmap(w, h, PixelFormat.Format24bppRgb))
                            {
                                using (Graphics g = Graphics.FromImage(white))
                                {
                                    g.Clear(System.Drawing.Color.White);
                                    g.DrawImage(argb, 0, 0, w, h);
                                }
                                SaveJpg(white, jpg);
                            }
                        }
                    }
                    pages.Add(jpg);
                    // Progress is reported after each page file is saved.
                    step(i + 1, count);
                }
            }
            return pages;
        }

        /// <summary>
        /// Word 文字（.docx 的段落和表格，NPOI）按 A4 排版画成图片，每页存为 outPath{页码}.jpg。
        /// NPOI 2.4.1 不能读 .doc，提示另存为 .docx
        /// </summary>
        private static List<string> DocPages(string file, string outPath, Action<int, int> step)
        {
            List<string> pages = new List<string>();
            if (Path.GetExtension(file).ToLower() != ".docx")
            {
                MainClass.InfoMsn("文件格式不支持，请将.doc文件另存为.docx或PDF后再添加！");
                return pages;
            }
            List<string> paras = new List<string>();
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                XWPFDocument doc = new XWPFDocument(fs);
                foreach (IBodyElement element in doc.BodyElements)
                {
                    if (element is XWPFParagraph p) paras.Add(p.Text);
                    else if (element is XWPFTable t)
                    {
                        // Each table row becomes one line with cells separated by four spaces.
                        // Body elements other than paragraphs and tables are skipped.
                        foreach (XWPFTableRow row in t.Rows)
                            paras.Add(string.Join("    ", row.GetTableCells().Select(c => c.GetText())));
                    }
                }
            }
            // 1240 - 2*100 = 1040 pixels of text width.
            int textW = DocPageW - 2 * DocMargin;
            using (Font font = new Font("SimSun", 12f))
            using (System.Drawing.StringFormat sf = new System.Drawing.StringFormat(System.Drawing.StringFormatFlags.LineLimit))
            using (Bitmap probe = new Bitmap(1, 1))
            {
                // Measuring at the same 150dpi as the page bitmaps makes the 12pt font's pixel
                // height and line breaks match what is drawn later. At the default 96dpi lines
                // would break differently.
                probe.SetResolution(DocDpi, DocDpi);
                List<string> lines = new List<string>();
                float lineH;
                using (Graphics g = Graphics.FromImage(probe))
                {
                    lineH = font.GetHeight(g);
                    // 按一行的宽度自动换行
                    System.Drawing.SizeF oneLine = new System.Drawing.SizeF(textW, lineH * 1.5f);
                    foreach (string seg in paras.SelectMany(para => para.Replace("\t", "    ").Split('\n')))
                    {
                        // An empty paragraph still gives one blank line, because the do loop runs
                        // once with charactersFitted 0.
                        string rest = seg.TrimEnd();
                        do
                        {
                            // The layout box is 1.5 lines tall, so with LineLimit charactersFitted
                            // counts only what fits on the first line.
                            g.MeasureString(rest, font, oneLine, sf, out int charactersFitted, out int linesFilled);
                            lines.Add(rest.Substring(0, charactersFitted).TrimEnd());
                            rest = rest.Substring(charactersFitted);
                        } while (rest.Length > 0);
                    }
                }
                // Example: with a 28px line height, (1754 - 200) / 28 gives 55 lines per page.
                // Math.Max keeps at least one.
                int perPage = Math.Max(1, (int)((DocPageH - 2 * DocMargin) / lineH));
                // This is ceiling division. No lines gives zero pages, and FileToPic then hides
                // the progress bar.
                int count = (lines.Count + perPage - 1) / perPage;
                for (int i = 0; i < count; i++)
                {
                    string jpg = outPath + (i + 1) + ".jpg";
                    using (Bitmap page = new Bitmap(DocPageW, DocPageH, PixelFormat.Format24bppRgb))
                    {
                        page.SetResolution(DocDpi, DocDpi);
                        using (Graphics g = Graphics.FromImage(page))
                        {
                            g.Clear(System.Drawing.Color.White);
                            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                            for (int j = 0; j < perPage && i * perPage + j < lines.Count; j++)
                            {
                                g.DrawString(lines[i * perPage + j], font, System.Drawing.Brushes.Black, DocMargin, DocMargin + j * lineH);
                            }
                        }
                        SaveJpg(page, jpg);
                    }
                    pages.Add(jpg);
                    step(i + 1, count);
                }
            }
            return pages;
        }

        /// <summary>
        /// 透明处铺白底，否则存成 JPG 后是黑底
        /// </summary>
        private static void FlattenOnWhite(IMagickImage<byte> image)
        {
            if (!image.HasAlpha) return;
            image.BackgroundColor = MagickColors.White;
            image.Alpha(AlphaOption.Remove);
        }

        private static void SaveJpg(Bitmap bitmap, string path)
        {
            ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using (EncoderParameters ps = new EncoderParameters(1))
            {
                ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                bitmap.Save(path, jpeg, ps);
            }
        }

        /// <summary>
        /// 进度条及进度文字（界面线程）
        /// </summary>
        private static void SetProgress(ProgressBar pb, TextBlock countTxt, int i, int count)
        {
            // Invoke blocks the rendering thread until the UI has applied the update.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Example: page 3 of 8 gives 37.5.
                double value = (i * 100.0) / count;
                pb.Visibility = Visibility.Visible;
                pb.Dispatcher.Invoke(DispatcherPriority.Background, new Action<DependencyProperty, object>(pb.SetValue), ProgressBar.ValueProperty, value);
                countTxt.Visibility = Visibility.Visible;
                countTxt.Text = "正在处理第" + i + "页,共" + count + "页";
            }));
        }

        private static void HidePb(ProgressBar pb)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Only the bar is hidden; the page text stays visible.
                pb.Visibility = Visibility.Hidden;
            }));
        }
        #endregion
    }
}
