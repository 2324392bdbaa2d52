using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace OcrCardAll.User
{
    /// <summary>
    /// 图片编辑画布上可调整大小的选框：Init 按四个角点画出虚线框和四个角柄，拖动角柄改变选框；
    /// ClearCanvas 移除画布上的选框（包括之前的实例画的）。
    /// </summary>
    class VarRectangle
    {
        /// <summary>
        /// The frame and its handles share this tag, so ClearCanvas and Place remove only their own
        /// elements and leave the other canvas children alone.
        /// </summary>
        private const string Mark = "VarRectangle";
        private readonly Canvas canvas;
        private readonly List<Point> points;
        private Rectangle rect;
        private Point fixedCorner;

        public VarRectangle(Canvas canvas, List<Point> points)
        {
            this.canvas = canvas;
            this.points = points;
        }

        public void Init()
        {
            ClearCanvas();
            // The frame is not hit-testable, so it never takes mouse events meant for the handles
            // or the image under it.
            rect = new Rectangle { Stroke = Brushes.Red, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 2 }, Tag = Mark, IsHitTestVisible = false };
            canvas.Children.Add(rect);
            // points must not be empty, because Min and Max throw on an empty list. For example,
            // (10,40) and (50,5) give left 10, top 5, width 40 and height 35.
            Place(new Point(points.Min(p => p.X), points.Min(p => p.Y)), new Point(points.Max(p => p.X), points.Max(p => p.Y)));
        }

        public void ClearCanvas()
        {
            // ToList copies the matches first, since removing from Children while enumerating it
            // throws.
            foreach (var el in canvas.Children.OfType<FrameworkElement>().Where(e => Mark.Equals(e.Tag)).ToList())
            {
                canvas.Children.Remove(el);
            }
        }

        /// <summary>把选框放在两个对角点之间，并在四角重画角柄</summary>
        private void Place(Point a, Point b)
        {
            double left = Math.Min(a.X, b.X), top = Math.Min(a.Y, b.Y);
            double right = Math.Max(a.X, b.X), bottom = Math.Max(a.Y, b.Y);
            Canvas.SetLeft(rect, left);
            Canvas.SetTop(rect, top);
            rect.Width = right - left;
            rect.Height = bottom - top;
            // Old handles go before new ones are added, so each Place leaves exactly four.
            foreach (var h in canvas.Children.OfType<Ellipse>().Where(e => Mark.Equals(e.Tag)).ToList())
            {
                canvas.Children.Remove(h);
            }
            foreach (var c in new[] { new Point(left, top), new Point(left, bottom), new Point(right, top), new Point(right, bottom) })
            {
                // 拖动一个角柄时，对角保持不动
                var opposite = new Point(c.X == left ? right : left, c.Y == top ? bottom : top);
                var handle = new Ellipse { Width = 10, Height = 10, Fill = Brushes.Red, Tag = Mark, Cursor = Cursors.SizeAll };
                // The offset is half the 10-pixel size, so the handle is centred on the corner.
                Canvas.SetLeft(handle, c.X - 5);
                Canvas.SetTop(handle, c.Y - 5);
                // Capture keeps MouseMove coming after the pointer leaves the small handle.
                // Handled stops the press from reaching the canvas.
                handle.MouseLeftButtonDown += (s, e) => { fixedCorner = opposite; handle.CaptureMouse(); e.Handled = true; };
                handle.MouseMove += (s, e) =>
                {
                    if (!handle.IsMouseCaptured) return;
                    var p = e.GetPosition(canvas);
                    // Dragging past the fixed corner flips the frame instead of giving a negative
                    // size.
                    double l = Math.Min(p.X, fixedCorner.X), t = Math.Min(p.Y, fixedCorner.Y);
                    Canvas.SetLeft(rect, l);
                    Canvas.SetTop(rect, t);
                    rect.Width = Math.Abs(p.X - fixedCorner.X);
                    rect.Height = Math.Abs(p.Y - fixedCorner.Y);
                    Canvas.SetLeft(handle, p.X - 5);
                    Canvas.SetTop(handle, p.Y - 5);
                };
                handle.MouseLeftButtonUp += (s, e) =>
                {
                    handle.ReleaseMouseCapture();
                    // This redraws all four handles, because each handler captured its own
                    // opposite corner and the old ones are now stale.
                    Place(fixedCorner, e.GetPosition(canvas));
                };
                canvas.Children.Add(handle);
            }
        }
    }
}
