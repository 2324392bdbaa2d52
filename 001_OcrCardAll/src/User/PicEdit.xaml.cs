/*
 * Lets the user draw lines on an image, crop, rotate and zoom it in a WPF window. Its working
 * files are built by Pic in the folder from Data.JmOcrFileLs(), each named after the image file
 * plus a suffix. Horizontal and vertical strokes are WPF Line children of answerCard. Diagonal
 * strokes are drawn with GDI+ into the bitmap bt, saved to a file and shown in img. A stroke
 * starts on one click and ends on the next: each start pushes a copy of bt onto history, and each
 * end records answerCard's child count in lineArray, which Redo_Click uses to take back the last
 * stroke. The zoom percendec is shared by every handler that rebuilds the preview, and crop
 * coordinates are divided by it to reach the full-size image.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Color = System.Drawing.Color;
using Pen = System.Drawing.Pen;
using Point = System.Windows.Point;
using Path = System.IO.Path;
using Brushes = System.Windows.Media.Brushes;
namespace OcrCardAll.User
{
    /// <summary>
    /// PicEdit.xaml 的交互逻辑
    /// </summary>
    public partial class PicEdit : Window
    {
        #region 变量
        /// <summary>
        /// Path of the image being edited; every handler derives its working-file names from
        /// Path.GetFileName of this value and writes edits back to it.
        /// </summary>
        public string picpath;
        /// <summary>
        /// Suffix added to the image file name for the zoomed preview shown in imgjpg.
        /// </summary>
        public static string thumbnainame = "_thumbnail.jpg";
        /// <summary>
        /// Win32 call returning the current cursor handle as an int; the press and release handlers
        /// only start or continue a stroke when it equals one fixed value.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int GetCursor();
        /// <summary>
        /// Where the current stroke began, in answerCard coordinates, set on the first press of a
        /// stroke.
        /// </summary>
        private Point startPoint;
        /// <summary>
        /// Overlay bitmap for diagonal strokes, 1000 by 1000 with alpha, so cleared areas stay
        /// transparent.
        /// </summary>
        private Bitmap bt;
        /// <summary>
        /// Copy of bt taken when a stroke starts; XiaX_MouseMove repaints it under the moving line
        /// so only one segment is added per stroke.
        /// </summary>
        private Bitmap sbt;
        /// <summary>
        /// Drawing surface bound to bt; it must be disposed and made again whenever bt is replaced,
        /// as Redo_Click does.
        /// </summary>
        private Graphics g;
        private Pen pen;
        private int x1;
        private int y1;
        private int x2;
        private int y2;
        /// <summary>
        /// Copies of bt pushed at the start of every stroke, in any mode, and popped by Redo_Click
        /// to restore the overlay.
        /// </summary>
        private Stack<Bitmap> history;
        /// <summary>
        /// Receives a copy of bt each time Redo_Click pops history.
        /// </summary>
        private Stack<Bitmap> now;
        /// <summary>
        /// Working size value, set to cwh (1000) in the constructor and rescaled from the zoom by
        /// the save and zoom handlers; Narrow_Click lowers it by 100 per click.
        /// </summary>
        private int CangridWH = 0;
        private int cwh = 1000;
        /// <summary>
        /// Zoom factor, where 1.00 means 100%; it scales previews and converts crop coordinates
        /// back to the full image.
        /// </summary>
        decimal percendec = (decimal)1.00;
        List<int> linecount = new List<int>();
        /// <summary>
        /// answerCard child counts recorded each time a stroke ends; consecutive entries mark which
        /// children belong to each stroke.
        /// </summary>
        System.Collections.ArrayList lineArray = new System.Collections.ArrayList();
        /// <summary>
        /// Line currently following the mouse; set to null at stroke start so the finished line is
        /// not removed by the next stroke.
        /// </summary>
        Line line = null;
        private Color pencolor = Color.Black;
        private Color bgcolor = Color.Transparent;
        private int penwidth = 1;
        /// <summary>
        /// Suffix of the file holding the diagonal-stroke overlay saved from bt.
        /// </summary>
        private string XiaXBt = "_XiaXBt.jpg";
        /// <summary>
        /// Press and release counters; the first press or release of a stroke counts 1, the second
        /// resets the counter to 0 and ends the stroke.
        /// </summary>
        private int iD = 0;
        private int iU = 0;
        bool isMouseDown = false;
        /// <summary>
        /// Drawing-mode flags for vertical, horizontal and diagonal strokes; each mode button sets
        /// its own flag and clears the other two.
        /// </summary>
        bool iSx = false;
        bool iHx = false;
        bool XiaX = false;
        /// <summary>
        /// Handler slots filled by a mode button and consumed by F_MouseMove, which attaches only
        /// the first and detaches all three.
        /// </summary>
        MouseEventHandler MouseMove_Main;
        MouseEventHandler MouseMove_History;
        MouseEventHandler MouseMove_History2;
        /// <summary>
        /// Suffix of the backup copy made before a crop, which RedoCut_Click copies back.
        /// </summary>
        string cutimg = "_Cutimg_or.jpg";
        /// <summary>
        /// True between a press and release on canvas2 while a crop rectangle is being dragged;
        /// _downPoint is where the drag began.
        /// </summary>
        private bool _started;
        private Point _downPoint;
        /// <summary>
        /// Top-left of the crop rectangle in preview coordinates, updated on each drag move.
        /// </summary>
        float X;
        float Y;
        Rect rect;
        Point point;
        /// <summary>
        /// Armed by CutImage_Click; while true, dragging shows the crop rectangle and releasing
        /// asks whether to crop.
        /// </summary>
        bool rectup = false;
        /// <summary>
        /// The returned factor is always percendec, the current zoom, so callers rebuild previews
        /// at the zoom already on screen.
        /// </summary>
        private decimal GetTtimes(string picname)
        {
            var times = Pic.Times(picname, CangridWH, false);
            return percendec;
        }
        /// <summary>
        /// Sizes Cangrid to the pixel width and height of the given image file; the image is
        /// disposed right away so the file is not held open, and load errors are shown and logged.
        /// </summary>
        private void SetGridWH(string picname)
        {
            try
            {
                var imgs = System.Drawing.Image.FromFile(picname);
                var imgw = imgs.Width;
                var imgh = imgs.Height;
                Cangrid.Width = imgw;
                Cangrid.Height = imgh;
                imgs.Dispose();
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
        #endregion
        #region 构造函数
        /// <summary>
        /// Sets up the overlay bitmap, its Graphics and the undo stacks, then sizes the grid from
        /// PicPath and shows a preview built at the starting zoom of 1.00.
        /// </summary>
        public PicEdit(string PicPath)
        {
            InitializeComponent();
            try
            {
                CangridWH = cwh;
                pen = new Pen(pencolor, penwidth);
                bt = new Bitmap(CangridWH, CangridWH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                g = Graphics.FromImage(bt);
                history = new Stack<Bitmap>();
                now = new Stack<Bitmap>();
                picedit.Text = Data.jianch + "识别图片编辑器";

                SetGridWH(PicPath);
                // Preview path: working folder plus the image file name plus "_thumbnail.jpg".
                var newpicpath = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(PicPath) + thumbnainame);
                Pic.GetSmallsx(PicPath, percendec, newpicpath);
                imgjpg.Source = Pic.GetImage(newpicpath);
                GC.SuppressFinalize(imgjpg.Source);
                GC.Collect();
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// Four corner points of a 400 by 300 box from (100,100) to (500,400), listed top-left,
        /// bottom-left, top-right, bottom-right, used to seed VarRectangle.
        /// </summary>
        List<Point> GetPoints()
        {
            List<Point> list = new List<Point>();
            list.Add(new Point(100, 100));
            list.Add(new Point(100, 400));
            list.Add(new Point(500, 100));
            list.Add(new Point(500, 400));
            return list;
        }
        #endregion
        #region 画虚线事件

        /// <summary>
        /// Switches to horizontal strokes: its own move handler is attached and the vertical and
        /// diagonal ones are detached through F_MouseMove.
        /// </summary>
        private void HenX__Click(object sender, RoutedEventArgs e)
        {
            try
            {
                iHx = true;
                MouseMove_Main = new MouseEventHandler(HenX_MouseMove);
                MouseMove_History = new MouseEventHandler(ShuX_MouseMove);
                MouseMove_History2 = new MouseEventHandler(XiaX_MouseMove);
                F_MouseMove();
                iSx = false;
                XiaX = false;
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// Switches to diagonal strokes, which are drawn into bt rather than added as Line
        /// children.
        /// </summary>
        private void XiaX__Click(object sender, RoutedEventArgs e)
        {
            try
            {
                XiaX = true;
                MouseMove_Main = new MouseEventHandler(XiaX_MouseMove);
                MouseMove_History = new MouseEventHandler(HenX_MouseMove);
                MouseMove_History2 = new MouseEventHandler(ShuX_MouseMove);
                F_MouseMove();
                iSx = false;
                iHx = false;
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }

        }

        /// <summary>
        /// Switches to vertical strokes; the vertical flag is only set when the window cursor is
        /// not the north-south sizing cursor.
        /// </summary>
        private void ShuX__Click(object sender, RoutedEventArgs e)
        {

            try
            {
                if (this.Cursor != Cursors.SizeNS)
                {
                    iSx = true;
                }
                else
                {
                    iSx = false;
                }
                MouseMove_Main = new MouseEventHandler(ShuX_MouseMove);
                MouseMove_History = new MouseEventHandler(HenX_MouseMove);
                MouseMove_History2 = new MouseEventHandler(XiaX_MouseMove);
                F_MouseMove();
                iHx = false;
                XiaX = false;
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
        //鼠标左键按下
        private void MouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            // A stroke takes two clicks. On the first press iD becomes 1: the start point is taken
            // and bt is copied to history and to sbt. On the second press iD becomes 2, the else
            // branch records the child count and ends the stroke. Example: press, move, press
            // gives counts 1 then 2, then iD is back to 0.
            iD = iD + 1;
            try
            {
                if (iD < 2 && GetCursor() == 65539)
                {
                    isMouseDown = true;
                    line = null;
                    startPoint = e.GetPosition(answerCard);
                    Bitmap newbt1 = new Bitmap(bt);
                    history.Push(newbt1);
                    sbt = new Bitmap(bt);
                }
                else
                {
                    // Child count after the stroke's line was added, e.g. 3 when one line sits
                    // after the two leading children; Redo_Click removes back to the previous
                    // entry.
                    lineArray.Add(answerCard.Children.Count);
                    isMouseDown = false;
                    iD = 0;
                }
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
        //鼠标左键松开
        private void MouseLeftButtonUp(object sender, MouseEventArgs e)
        {
            try
            {
                // The first release keeps the stroke live so moves keep drawing. The second
                // release ends it and disposes the snapshot sbt taken on the first press.
                iU = iU + 1;
                if (iU < 2 && GetCursor() == 65539)
                {
                    isMouseDown = true;
                }
                else
                {
                    isMouseDown = false;
                    iU = 0;
                    sbt.Dispose();
                }
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }

        }
        //横虚线
        private void HenX_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (isMouseDown && iHx)
                {
                    // The previous move's line is replaced, so only the latest segment stays.
                    if (line != null) answerCard.Children.Remove(line);
                    line = new Line();
                    line.X1 = startPoint.X;
                    line.Y1 = startPoint.Y;
                    line.X2 = e.GetPosition(answerCard).X;
                    line.Y2 = startPoint.Y;
                    line.Stroke = Brushes.Black;
                    line.StrokeThickness = 1.0;
                    line.HorizontalAlignment = HorizontalAlignment.Left;
                    line.VerticalAlignment = VerticalAlignment.Center;
                    answerCard.Children.Add(line);
                    iSx = false;
                    XiaX = false;
                }
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }

        }
        //斜线
        private void XiaX_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (isMouseDown && XiaX)
                {
                    var newpicpath = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + XiaXBt);
                    x1 = (int)startPoint.X;
                    y1 = (int)startPoint.Y;
                    x2 = (int)e.GetPosition(answerCard).X;
                    y2 = (int)e.GetPosition(answerCard).Y;
                    g.Clear(bgcolor);
                    g.DrawImage(sbt, 0, 0);
                    g.DrawLine(pen, x1, y1, x2, y2);
                    bt.Save(newpicpath);
                    img.Source = Pic.GetImage(newpicpath);
                    GC.Collect();
                    iSx = false;
                    iHx = false;
                }
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
        //竖虚线
        private void ShuX_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (isMouseDown && iSx)
                {
                    // The previous move's line is replaced, so only the latest segment stays.
                    if (line != null) answerCard.Children.Remove(line);
                    line = new Line();
                    line.X1 = startPoint.X;
                    line.Y1 = startPoint.Y;
                    line.X2 = startPoint.X;
                    line.Y2 = e.GetPosition(answerCard).Y;
                    line.Stroke = Brushes.Black;
                    line.StrokeThickness = 1.0;
                    line.HorizontalAlignment = HorizontalAlignment.Left;
                    line.VerticalAlignment = VerticalAlignment.Center;
                    answerCard.Children.Add(line);
                    iHx = false;
                    XiaX = false;
                }
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// Removing each handler before adding it keeps at most one copy attached. Delegates are
        /// matched by target and method, so a new MouseEventHandler for the same method removes an
        /// earlier one. The three slots are cleared afterwards, so each mode button must fill them
        /// again before calling this.
        /// </summary>
        private void F_MouseMove()
        {
            try
            {
                answerCard.MouseDown -= new MouseButtonEventHandler(MouseLeftButtonDown);
                answerCard.MouseUp -= new MouseButtonEventHandler(MouseLeftButtonUp);
                answerCard.MouseMove -= MouseMove_History;
                answerCard.MouseMove -= MouseMove_History2;
                answerCard.MouseMove -= MouseMove_Main;
                answerCard.MouseDown += new MouseButtonEventHandler(MouseLeftButtonDown);
                answerCard.MouseMove += MouseMove_Main;
                answerCard.MouseUp += new MouseButtonEventHandler(MouseLeftButtonUp);
                MouseMove_Main = null;
                MouseMove_History = null;
                MouseMove_History2 = null;
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// Detaches the crop drag handlers from answerCard, then shows a VarRectangle on answerCard
        /// seeded with the four fixed corners from GetPoints.
        /// </summary>
        private void Rectangle_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                answerCard.MouseDown -= new MouseButtonEventHandler(MainWindow_MouseDown);
                answerCard.MouseMove -= new MouseEventHandler(MainWindow_MouseMove);
                answerCard.MouseUp -= new MouseButtonEventHandler(MainWindow_MouseUp);
                VarRectangle varRectangle = new VarRectangle(answerCard, GetPoints());
                varRectangle.Init();
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// Clears the VarRectangle from answerCard and, when the overlay file exists, wipes bt to
        /// transparent and saves it so img shows an empty overlay.
        /// </summary>
        private void ClearCanvas_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                VarRectangle varRectangle = new VarRectangle(answerCard, GetPoints());
                varRectangle.ClearCanvas();
                var newpicpath = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + XiaXBt);
                if (File.Exists(newpicpath) && bt != null)
                {
                    g.Clear(bgcolor);
                    bt.Save(newpicpath);
                    img.Source = Pic.GetImage(newpicpath);
                    // Graphics is made again for bt, matching Redo_Click, where bt may have been
                    // replaced; the old one is disposed first.
                    g.Dispose();
                    g = Graphics.FromImage(bt);
                    GC.Collect();
                }
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// Takes back the last stroke. Line children and bitmap are restored separately.
        /// </summary>
        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int i = 0;
                if (lineArray.Count > 0)
                {
                    // The empty loop only leaves i equal to lineArray.Count; the next step turns
                    // it into the last index.
                    for (i = 0; i < lineArray.Count; i++)
                    { }
                }
                else { return; }
                if (i > 0)
                {
                    i = i - 1;
                }
                else
                {
                    i = 0;
                }
                // j is the child count before the last stroke; with no earlier entry it is 2, so
                // the first two children of answerCard are never removed. Example: lineArray [3,5]
                // gives i=1, j=3 and removes the two children at 3 and 4, leaving [3]; the next
                // call removes the child at index 2.
                int j = 0;
                if (i > 0)
                {
                    j = (int)lineArray[i - 1];
                }
                else
                {
                    j = 2;
                }
                if ((int)lineArray[i] > 2)
                {
                    answerCard.Children.RemoveRange(j, (int)lineArray[i] - j);
                    lineArray.RemoveAt(i);
                }
                var newpicpath = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + XiaXBt);
                // Bitmap undo: the current bt is copied to now, then replaced by the snapshot from
                // history. The snapshot is saved to the overlay file and shown, and g is rebound
                // to it.
                if (File.Exists(newpicpath) && history.Count > 0 && bt != null)
                {
                    Bitmap newbt1 = new Bitmap(bt);
                    now.Push(newbt1);
                    g.Dispose();
                    bt.Dispose();
                    bt = history.Pop();
                    bt.Save(newpicpath);
                    img.Source = Pic.GetImage(newpicpath);
                    g = Graphics.FromImage(bt);
                }
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// Asks whether to save before closing. Only an explicit false closes without saving; any
        /// other answer, null included, saves first and then deletes the overlay file.
        /// </summary>
        private void X_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string stby = "是否保存后再关闭？";
                bool? result = MainClass.ChoiceMsn(null, "Choice", stby);
                if (result == false)
                { Close(); return; }
                SaveImg_Click(sender, e);
                Close();
                var newpicpath = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + XiaXBt);
                Pic.DeleteFile(newpicpath);
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        private void ___Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.WindowState = System.Windows.WindowState.Minimized;
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
        /// <summary>
        /// Toggles between maximized and normal; failures are ignored.
        /// </summary>
        private void WindowMax_Click(object sender, EventArgs e)
        {
            try
            {
                if (this.WindowState == System.Windows.WindowState.Maximized)
                {
                    this.WindowState = WindowState.Normal;
                }
                else
                {
                    this.WindowState = System.Windows.WindowState.Maximized;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Lets the window be dragged by pressing the left button anywhere on it; failures are
        /// ignored.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    DragMove();
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Merges the drawn lines into the image. answerCard is rendered to a "_sx.jpg" file and
        /// passed with the zoom to Pic.CombinImage. The overlay is then cleared, and a new preview
        /// is built from picpath and shown.
        /// </summary>
        private void SaveImg_Click(object sender, RoutedEventArgs e)
        {
            // Resets the working size from the zoom, e.g. zoom 0.8 gives 1000 * 0.8 = 800.
            CangridWH = Convert.ToInt32(cwh * percendec);
            try
            {
                var cutimgpic1 = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + "_sx.jpg");
                SaveImg(cutimgpic1);
                Pic.CombinImage(picpath, cutimgpic1, percendec);
                ClearCanvas_Click(sender, e);
                string newpicpathsmall = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + "_rvt.jpg");
                var cutimgpic = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + "_or.jpg");
                imgjpg.Visibility = System.Windows.Visibility.Visible;
                Pic.GetSmallsx(picpath, percendec, newpicpathsmall);
                SetGridWH(newpicpathsmall);
                imgjpg.Source = Pic.GetImage(newpicpathsmall);
                GC.SuppressFinalize(imgjpg.Source);
                GC.Collect();
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
        /// <summary>
        /// Renders answerCard at its current size into the given file. The data is TIFF-encoded
        /// whatever the file extension.
        /// </summary>
        private void SaveImg(string path)
        {
          
            // imgjpg stays hidden after this; SaveImg_Click makes it visible again once the merge
            // is done.
            imgjpg.Visibility = Visibility.Hidden;
            try
            {

                FileStream fs = new FileStream(path, FileMode.Create);
                RenderTargetBitmap bmp = new RenderTargetBitmap((int)answerCard.ActualWidth, (int)answerCard.ActualHeight, 0d, 0d, System.Windows.Media.PixelFormats.Pbgra32);
                bmp.Render(answerCard);
                BitmapEncoder encoder = new TiffBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmp));
                encoder.Save(fs);
                fs.Close();
                fs.Dispose();
                GC.Collect();
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }

        }
        /// <summary>
        /// Rotates the image file by 180 degrees through Pic.RotateImg, then rebuilds the preview
        /// at the current zoom and resizes the grid to it.
        /// </summary>
        private void RevPicUD_Click(object sender, EventArgs e)
        {
            try
            {
                string newpicpathsmall = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + "_rvt.jpg");
                var cutimgpic = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + "_or.jpg");
                Pic.RotateImg(picpath, 180, cutimgpic);
                Pic.GetSmallsx(picpath, GetTtimes(picpath), newpicpathsmall);
                SetGridWH(newpicpathsmall);
                imgjpg.Source = Pic.GetImage(newpicpathsmall);
                GC.SuppressFinalize(imgjpg.Source);
                GC.Collect();
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// Same as the 180-degree turn but with 270 degrees.
        /// </summary>
        private void RevPicLR_Click(object sender, EventArgs e)
        {
            try
            {
                string newpicpathsmall = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + "_rvt.jpg");
                var cutimgpic = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + "_or.jpg");
                Pic.RotateImg(picpath, 270, cutimgpic);
                Pic.GetSmallsx(picpath, GetTtimes(picpath), newpicpathsmall);
                SetGridWH(newpicpathsmall);
                imgjpg.Source = Pic.GetImage(newpicpathsmall);
                GC.SuppressFinalize(imgjpg.Source);
                GC.Collect();
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// Same as the other turns but with 90 degrees.
        /// </summary>
        private void RotateImg_Click(object sender, EventArgs e)
        {
            try
            {
                string newpicpathsmall = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + "_rvt.jpg");
                var cutimgpic = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + "_or.jpg");
                Pic.RotateImg(picpath, 90, cutimgpic);
                Pic.GetSmallsx(picpath, GetTtimes(picpath), newpicpathsmall);
                SetGridWH(newpicpathsmall);
                imgjpg.Source = Pic.GetImage(newpicpathsmall);
                GC.SuppressFinalize(imgjpg.Source);
                GC.Collect();
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// Opens the popup where a free rotation angle is entered.
        /// </summary>
        private void AngleMouse(object sender, EventArgs e)
        {
            try
            {
                pop1.IsOpen = true;
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// Rotates by a typed angle. The left field's value is passed to Pic.RotateImg negated and
        /// the right field's value as is. Example: left "15", right empty gives RotateImg(picpath,
        /// -15, ...). Text that is not a number makes Convert.ToSingle throw, and the catch reports
        /// it.
        /// </summary>
        private void OKAngle_Click(object sender, EventArgs e)
        {
            try
            {
                string newpicpathsmall = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + "_rvt.jpg");
                var cutimgpic = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + "_or.jpg");
                if (anglel.Text == "" && angler.Text == "")
                { MainClass.InfoMsn("旋转角度不能为空！"); return; }
                float angle = 0;
                float anglel2 = 0;
                if (anglel.Text != "") anglel2 = Convert.ToSingle(anglel.Text.ToString().Trim());
                if (angler.Text != "") angle = Convert.ToSingle(angler.Text.ToString().Trim());
                // Values below 1 count as not given; with both below 1, e.g. 0.5 and empty,
                // nothing is rotated.
                if (anglel2 < 1 && angle < 1)
                { MainClass.InfoMsn("旋转角度不能小于1！"); return; }
                // After this message the fields are cleared. When both values are at least 1
                // neither rotation below runs, but the preview is still rebuilt and the popup
                // closed.
                if (anglel2 > 0 && angle > 0)
                {
                    MainClass.InfoMsn("左右不能同时旋转！");
                    anglel.Text = ""; angler.Text = "";
                }
                if (anglel2 > 0 && angle < 1)
                {
                    angler.Text = "";
                    Pic.RotateImg(picpath, -anglel2, cutimgpic);
                }
                if (angle > 0 && anglel2 < 1)
                {
                    anglel.Text = "";
                    Pic.RotateImg(picpath, angle, cutimgpic);
                }
                Pic.GetSmallsx(picpath, GetTtimes(picpath), newpicpathsmall);
                SetGridWH(newpicpathsmall);
                imgjpg.Source = Pic.GetImage(newpicpathsmall);
                pop1.IsOpen = false;
                GC.SuppressFinalize(imgjpg.Source);
                GC.Collect();
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
        /// <summary>
        /// Closes the angle popup without rotating.
        /// </summary>
        private void NotAngle_Click(object sender, EventArgs e)
        {
            try { pop1.IsOpen = false; }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
        /// <summary>
        /// Rebuilds the preview from the image at the current zoom and shows it, without resizing
        /// the grid.
        /// </summary>
        private void Deskew_Click(object sender, EventArgs e)
        {
            try
            {
                string newpicpathsmall = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + "_rvt.jpg");
                var cutimgpic = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + "_or.jpg");
                Pic.GetSmallsx(picpath, GetTtimes(picpath), newpicpathsmall);
                imgjpg.Source = Pic.GetImage(newpicpathsmall);
                GC.SuppressFinalize(imgjpg.Source);
                GC.Collect();
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
        /// <summary>
        /// Shrinks the preview. CangridWH is lowered by 100 before the size check, so the decrease
        /// stays even when the check stops the rest.
        /// </summary>
        private void Narrow_Click(object sender, EventArgs e)
        {
            try
            {
                string newpicpath = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + thumbnainame);
                CangridWH = CangridWH - 100;
                // Stops when Pic.MssMaxWh reports false for the current preview against the value
                // 600.
                var mssbool = Pic.MssMaxWh(newpicpath, 600, false, true);
                if (mssbool == false) { return; }
                // The zoom becomes the factor that fits the longest side to the lowered size (never
                // above 1), so the preview shrinks and saving, cutting and turning use that zoom.
                percendec = Pic.Times(picpath, CangridWH, true);
                DecimaltoText(percendec);
                Pic.GetSmallsx(picpath, percendec, newpicpath);
                SetGridWH(newpicpath);
                imgjpg.Source = Pic.GetImage(newpicpath);
                GC.SuppressFinalize(imgjpg.Source);
                GC.Collect();
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// Sets the zoom from the percentage text via Pic.PerctangleToDecimal, writes it back in
        /// normal form and rebuilds the preview at that zoom.
        /// </summary>
        private void Enlarge_Click(object sender, EventArgs e)
        {
            string percent = "";
            try
            {
                percent = percentage.Text.ToString();
                percendec = Pic.PerctangleToDecimal(percent);
                DecimaltoText(percendec);
                string newpicpath = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + thumbnainame);
                CangridWH = Convert.ToInt32(cwh * percendec);
                Pic.GetSmallsx(picpath, percendec, newpicpath, false, true);
                SetGridWH(newpicpath);
                imgjpg.Source = Pic.GetImage(newpicpath);
                GC.SuppressFinalize(imgjpg.Source);
                GC.Collect();
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
        /// <summary>
        /// Raises the zoom by 0.1, capped at 1.0. Example: 0.9 becomes 1.0, but 0.95 would give
        /// 1.05 and is refused.
        /// </summary>
        private void EnlargeJia_Click(object sender, EventArgs e)
        {
            decimal b = percendec + (decimal)0.1;
            if (b > (decimal)1.0) //1.0为100%，
            {
                return;
            }
            try
            {
                percendec = b;
                DecimaltoText(percendec);
                string newpicpath = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + thumbnainame);
                CangridWH = Convert.ToInt32(cwh * percendec);
                Pic.GetSmallsx(picpath, percendec, newpicpath, false, true);
                SetGridWH(newpicpath);
                imgjpg.Source = Pic.GetImage(newpicpath);
                GC.SuppressFinalize(imgjpg.Source);
                GC.Collect();
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
        /// <summary>
        /// Lowers the zoom by 0.1; results of 0.1 or less are refused. Example: 0.3 becomes 0.2,
        /// but 0.2 stays.
        /// </summary>
        private void EnlargeJian_Click(object sender, EventArgs e)
        {
            decimal b = percendec - (decimal)0.1;
            if (b <= (decimal)0.1)
            {
                return;
            }
            try
            {
                percendec = b;
                DecimaltoText(percendec);
                string newpicpath = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + thumbnainame);
                CangridWH = Convert.ToInt32(cwh * percendec);
                Pic.GetSmallsx(picpath, percendec, newpicpath, false, true);
                SetGridWH(newpicpath);
                imgjpg.Source = Pic.GetImage(newpicpath);
                GC.SuppressFinalize(imgjpg.Source);
                GC.Collect();
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
        /// <summary>
        /// Shows a zoom factor as a whole percentage. Convert.ToInt32 rounds halves to even, so
        /// 0.845 gives "84%" and 0.9 gives "90%".
        /// </summary>
        private void DecimaltoText(decimal v)
        {
            try
            {
                decimal b = v * (decimal)100;
                int a = Convert.ToInt32(b);
                string c = a.ToString();
                percentage.Text = c + "%";
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
        /// <summary>
        /// Arms cropping. Drawing modes are turned off and the drag handlers are attached to
        /// canvas2; they are detached again only after a crop is confirmed.
        /// </summary>
        private void CutImage_Click(object sender, EventArgs e)
        {
            try
            {
                iHx = false;
                iSx = false;
                XiaX = false;
                rectup = true;
                canvas2.MouseDown += new MouseButtonEventHandler(MainWindow_MouseDown);
                canvas2.MouseMove += new MouseEventHandler(MainWindow_MouseMove);
                canvas2.MouseUp += new MouseButtonEventHandler(MainWindow_MouseUp);
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
        /// <summary>
        /// Undoes the last crop by copying the backup taken before it back over the image and
        /// rebuilding the preview. Each crop overwrites the backup, so only one crop can be undone.
        /// </summary>
        private void RedoCut_Click(object sender, EventArgs e)
        {
            string cutimgpic = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + cutimg);
            try
            {
                if (File.Exists(cutimgpic) && cutimgpic.Contains(Path.GetFileName(picpath)))
                {
                    Pic.CopyFile(cutimgpic, picpath, true);
                    string newpicpathsmall = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + thumbnainame);
                    Pic.GetSmallsx(picpath, GetTtimes(picpath), newpicpathsmall);
                    SetGridWH(newpicpathsmall);
                    imgjpg.Source = Pic.GetImage(newpicpathsmall);
                    GC.SuppressFinalize(imgjpg.Source);
                    GC.Collect();
                }
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
        /// <summary>
        /// Crops the full-size image. The file is first backed up for RedoCut_Click. The selection
        /// is then divided by the zoom, e.g. at zoom 0.5 a box at (100,40) of 200 by 120 becomes
        /// (200,80) of 400 by 240. Pic.CutImage's result is copied over the image and the preview
        /// rebuilt.
        /// </summary>
        private void CutImageOk()
        {
            try
            {
                string cutimgpic = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + cutimg);
                Pic.CopyFile(picpath, cutimgpic, true);
                float ppercent = (float)percendec;
                var cuimg = Pic.CutImage(picpath, X / ppercent, Y / ppercent, (int)(rectangle.Width / ppercent), (int)(rectangle.Height / ppercent));
                Pic.CopyFile(cuimg, picpath, true);
                var newpicpath = Path.Combine(Data.JmOcrFileLs(), Path.GetFileName(picpath) + thumbnainame);
                Pic.GetSmallsx(picpath, percendec, newpicpath);
                SetGridWH(newpicpath);
                imgjpg.Source = Pic.GetImage(newpicpath);
                GC.SuppressFinalize(imgjpg.Source);
                GC.Collect();
               rectangle.Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }
        private void CutImageNot()
        {
            rectangle.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Ends a drag. In crop mode it asks whether to crop: an explicit false hides the rectangle
        /// and leaves the handlers attached for another try, and any other answer crops and
        /// detaches them.
        /// </summary>
        private void MainWindow_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                _started = false;
                if (rectup)
                {
                    string stby = "是否裁切？";
                    bool? result = MainClass.ChoiceMsn(null, "Choice", stby);
                    if (result == false) { CutImageNot(); rectangle.Visibility = Visibility.Hidden; rectup = false; return; };
                    CutImageOk();
                    rectup = false;
                    canvas2.MouseDown -= new MouseButtonEventHandler(MainWindow_MouseDown);
                    canvas2.MouseMove -= new MouseEventHandler(MainWindow_MouseMove);
                    canvas2.MouseUp -= new MouseButtonEventHandler(MainWindow_MouseUp);
                }
                rectup = false;
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }

        /// <summary>
        /// While dragging, sizes the crop rectangle from the press point to the mouse. Rect orders
        /// the two corners, so dragging up or left still gives a positive width and height. The
        /// top-left is stored in X and Y for CutImageOk.
        /// </summary>
        private void MainWindow_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                if (_started)
                {
                    if (rectup) { rectangle.Visibility = Visibility.Visible; }
                    point = e.GetPosition(answerCard);
                    rect = new Rect(_downPoint, point);
                    rectangle.Margin = new Thickness(rect.Left, rect.Top, 0.0d, 0.0d);
                    rectangle.Width = rect.Width;
                    rectangle.Height = rect.Height;
                    int iw = Convert.ToInt32(rect.Width);
                    int ih = Convert.ToInt32(rect.Height);
                    X = (float)rect.X;
                    Y = (float)rect.Y;
                }
            }
            catch (Exception ex)
            {
                MainClass.ExMsnStr(ex.ToString());
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }

        }

        /// <summary>
        /// Starts a drag and records the press point in answerCard coordinates, the same space
        /// MainWindow_MouseMove uses for the rectangle.
        /// </summary>
        private void MainWindow_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                _started = true;
                _downPoint = e.GetPosition(answerCard);
            }
            catch (Exception ex)
            {
                MainClass.WriteLog(MainClass.GetErrLog("", ex));
            }
        }


        #endregion
    }
}
