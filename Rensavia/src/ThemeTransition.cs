/*
 * Plays a radial wipe when the theme changes. It screenshots the root grid, lays the picture over
 * all children, calls apply so the new theme paints underneath, and then, on every rendered frame,
 * cuts a growing wobbly hole plus droplets out of the screenshot's clip while a fading rim strokes
 * the hole's edge. The static running flag is set before the overlay is added and cleared either
 * when apply fails or when progress reaches 1. While it is set, further calls are ignored.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Rensavia
{
    /// <summary>
    /// Radial wipe between themes: a screenshot of the old theme keeps the
    /// window but its ever-growing hole reveals the new theme, fringed by a
    /// handful of droplets. The blob grows slowly at first and then speeds up.
    /// </summary>
    public static class ThemeTransition
    {
        /// <summary>
        /// Progress p is the elapsed time divided by this value, clamped to 1.
        /// </summary>
        const double DurationMs = 1000;
        // Relative sizes and phases of the droplets on the fringe.
        static readonly double[,] Drops = {
            {0.35, 1.0, 1.0}, {0.95, 0.7, 0.7}, {1.55, 0.85, 1.2}, {2.3, 0.6, 0.8},
            {3.1, 0.9, 1.1}, {4.0, 0.65, 0.9}, {4.8, 0.8, 1.3}, {5.6, 0.55, 0.6}
        };

        /// <summary>
        /// Static, so only one transition can run per process, across all windows.
        /// </summary>
        static bool running;
        public static bool Running { get { return running; } }

        /// <summary>
        /// Runs the transition. apply() must switch the theme; if animations
        /// are off or the window is tiny, it is called directly.
        /// </summary>
        public static void Play(Window window, Grid root, FrameworkElement origin, Action apply)
        {
            // A call during a running transition returns without calling apply, so that theme
            // switch does not happen.
            if (running) return;
            if (!SystemParameters.ClientAreaAnimation || root.ActualWidth < 50 || root.ActualHeight < 50)
            {
                apply();
                return;
            }
            running = true;
            double w = root.ActualWidth, h = root.ActualHeight;
            Rect full = new Rect(0, 0, w, h);

            // Screenshot of the whole window at its DPI.
            DpiScale dpi = VisualTreeHelper.GetDpi(window);
            // The bitmap is sized in device pixels. For example, an 800-DIP-wide window at scale
            // 1.5 gives 1200 pixels.
            RenderTargetBitmap bmp = new RenderTargetBitmap(
                (int)Math.Ceiling(window.ActualWidth * dpi.DpiScaleX),
                (int)Math.Ceiling(window.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bmp.Render(window);
            // The root's offset inside the window is converted to pixels to crop out just the
            // root. Min keeps the crop inside the bitmap when rounding would push it past the
            // edge.
            Point off = root.TranslatePoint(new Point(0, 0), window);
            Int32Rect crop = new Int32Rect(
                (int)Math.Round(off.X * dpi.DpiScaleX), (int)Math.Round(off.Y * dpi.DpiScaleY), 0, 0);
            crop.Width = Math.Min(bmp.PixelWidth - crop.X, (int)Math.Round(w * dpi.DpiScaleX));
            crop.Height = Math.Min(bmp.PixelHeight - crop.Y, (int)Math.Round(h * dpi.DpiScaleY));
            CroppedBitmap shot = new CroppedBitmap(bmp, crop);
            shot.Freeze();

            // Fill stretches the pixel crop back to the root's DIP size. With hit testing off,
            // clicks pass through to the new theme below.
            Image img = new Image
            {
                Source = shot, Stretch = Stretch.Fill, IsHitTestVisible = false
            };
            Path rim = new Path
            {
                StrokeThickness = 2.5, IsHitTestVisible = false
            };
            // Spanning every row and column makes the overlay cover the whole grid. Max(1) handles
            // a grid with no definitions.
            Grid.SetColumnSpan(img, Math.Max(1, root.ColumnDefinitions.Count));
            Grid.SetRowSpan(img, Math.Max(1, root.RowDefinitions.Count));
            Grid.SetColumnSpan(rim, Math.Max(1, root.ColumnDefinitions.Count));
            Grid.SetRowSpan(rim, Math.Max(1, root.RowDefinitions.Count));
            Panel.SetZIndex(img, 10000); Panel.SetZIndex(rim, 10000);
            root.Children.Add(img); root.Children.Add(rim);

            try { apply(); } // the new theme is already painted below the screenshot
            catch
            {
                // If apply throws, the overlay is removed and the flag is cleared before
                // rethrowing, so no frozen screenshot stays on screen.
                root.Children.Remove(img); root.Children.Remove(rim);
                running = false;
                throw;
            }
            // Bound only after apply, so the rim uses the new theme's Brand brush.
            rim.SetResourceReference(Shape.StrokeProperty, "Brand");

            Point c;
            // Uses the origin's centre in root coordinates. If it cannot be translated (for
            // example, it is not in the root's tree), the root's centre is used instead.
            try { c = origin.TranslatePoint(new Point(origin.ActualWidth / 2, origin.ActualHeight / 2), root); }
            catch { c = new Point(w / 2, h / 2); }
            double maxR = 0;
            Point[] corners = { new Point(0, 0), new Point(w, 0), new Point(0, h), new Point(w, h) };
            foreach (Point p in corners) maxR = Math.Max(maxR, (p - c).Length);
            // The distance to the farthest corner plus a margin, so the wobbly edge still clears
            // every corner at the end. Example: centre (100,100) in an 800×600 root gives about
            // 860 + 60 = 920, and the final inward wobble is at most 28.
            maxR += 60;

            // Started on the first frame, so any delay before rendering begins does not eat into
            // the animation.
            Stopwatch clock = new Stopwatch();
            EventHandler tick = null;
            tick = delegate
            {
                if (!clock.IsRunning) clock.Start();
                double p = Math.Min(1, clock.Elapsed.TotalMilliseconds / DurationMs);
                // ease-in-out: first the droplet grows (slow first part),
                // then quick
                double e = p < 0.5 ? 2 * p * p : 1 - Math.Pow(-2 * p + 2, 2) / 2;
                // The radius grows from 8 to maxR. For example, e is 0.125 at p = 0.25 and 0.875
                // at p = 0.75.
                double r = 8 + (maxR - 8) * e;

                Geometry blob = Blob(c, r, p);
                // Nonzero makes the blob and all droplets union into one hole, even where they
                // overlap.
                GeometryGroup hole = new GeometryGroup { FillRule = FillRule.Nonzero };
                hole.Children.Add(blob);
                // The droplet amplitude rises and then falls, reaching 0 at about p = 0.87 and
                // staying there. Below 0.02 the droplets are skipped.
                double dropAmp = Math.Sin(Math.PI * Math.Min(1, p * 1.15));
                if (dropAmp > 0.02)
                {
                    for (int i = 0; i < Drops.GetLength(0); i++)
                    {
                        double a = Drops[i, 0] + 0.25 * Math.Sin(p * 3 + i);
                        double dr = (6 + 16 * Drops[i, 1]) * dropAmp;
                        // Droplets sit outside the rim by a gap that shrinks with 1 − e, so they
                        // merge into the blob as it finishes.
                        double dist = r + (14 + 46 * Drops[i, 2]) * (1 - e);
                        Point dp = new Point(c.X + dist * Math.Cos(a), c.Y + dist * Math.Sin(a));
                        hole.Children.Add(new EllipseGeometry(dp, dr, dr));
                    }
                }
                // The screenshot stays visible only outside the hole, which reveals the new theme
                // inside it.
                img.Clip = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(full), hole);
                rim.Data = blob;
                rim.Opacity = 0.9 * (1 - p);

                // On the final frame the handler detaches itself through the tick variable, which
                // is why that variable is declared first as null.
                if (p >= 1)
                {
                    CompositionTarget.Rendering -= tick;
                    root.Children.Remove(img);
                    root.Children.Remove(rim);
                    running = false;
                }
            };
            CompositionTarget.Rendering += tick;
        }

        // A wobbly circle: droplet rim with sine bumps.
        static Geometry Blob(Point c, double r, double t)
        {
            const int N = 120;
            // The wobble is 12% of the radius, capped at 70, and drops to 40% of that as t goes to
            // 1, so the edge calms down near the end.
            double amp = Math.Min(r * 0.12, 70) * (1 - 0.6 * t);
            Point[] pts = new Point[N];
            for (int i = 0; i < N; i++)
            {
                double a = 2 * Math.PI * i / N;
                // The weights sum to 1, so |d| ≤ 1. Because the frequencies 4, 7 and 11 are whole
                // numbers, the outline closes seamlessly at 2π.
                double d = 0.55 * Math.Sin(4 * a + 9 * t) + 0.3 * Math.Sin(7 * a - 13 * t)
                         + 0.15 * Math.Sin(11 * a + 5 * t);
                // Max keeps every sample radius at least 1, even while r is small.
                double rr = Math.Max(1, r + amp * d);
                pts[i] = new Point(c.X + rr * Math.Cos(a), c.Y + rr * Math.Sin(a));
            }
            StreamGeometry sg = new StreamGeometry();
            // smooth closed curve through the midpoints (Chaikin)
            using (StreamGeometryContext ctx = sg.Open())
            {
                // Each Bézier uses a sample as its control point and ends at the next midpoint;
                // starting at the midpoint between the last and first samples closes the ring.
                ctx.BeginFigure(Mid(pts[N - 1], pts[0]), true, true);
                for (int i = 0; i < N; i++)
                    ctx.QuadraticBezierTo(pts[i], Mid(pts[i], pts[(i + 1) % N]), true, true);
            }
            sg.Freeze();
            return sg;
        }

        static Point Mid(Point a, Point b) { return new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2); }
    }
}
