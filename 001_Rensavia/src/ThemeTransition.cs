using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Rensavia
{
    // Theme switch as a "fluid ink" bleed: a frozen screenshot of the OLD theme is clipped so that
    // everything inside a wobbling, slightly star-shaped blob plus a trail of drifting droplets is
    // cut away, uncovering the live window beneath. The blob grows from the origin until it covers
    // the whole window, its wobble calming and its rim fading as it goes.
    public static class ThemeTransition
    {
        private const double DurationMs = 1000.0;
        private static bool running;
        public static bool Running { get { return running; } }

        public static void Play(Window window, Grid root, FrameworkElement origin, Action apply)
        {
            // Re-entrant calls while a transition is running are ignored entirely, so apply is not
            // invoked and that theme change is lost.
            if (running) return;
            // Falls back to an instant switch when client-area animation is off or the grid is too
            // small to show the effect.
            if (!SystemParameters.ClientAreaAnimation || root.ActualWidth < 50 || root.ActualHeight < 50)
            { apply(); return; }
            running = true;
            double w = root.ActualWidth, h = root.ActualHeight;
            var full = new Rect(0, 0, w, h);

            var dpi = VisualTreeHelper.GetDpi(window);
            // The whole window is rendered at device pixels; e.g. 800x600 DIPs at 150% scaling
            // gives a 1200x900 bitmap.
            var rtb = new RenderTargetBitmap((int)Math.Ceiling(window.ActualWidth * dpi.DpiScaleX),
                (int)Math.Ceiling(window.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            rtb.Render(window);
            var rp = root.TranslatePoint(new Point(0, 0), window);
            // Maps root's offset into device pixels so the crop lines up with the grid rather than
            // the window chrome.
            var rect = new Int32Rect((int)Math.Round(rp.X * dpi.DpiScaleX), (int)Math.Round(rp.Y * dpi.DpiScaleY), 0, 0);
            // Clamped to the bitmap edge so rounding can never push the crop rectangle past the
            // rendered pixels.
            rect.Width = Math.Min(rtb.PixelWidth - rect.X, (int)Math.Round(w * dpi.DpiScaleX));
            rect.Height = Math.Min(rtb.PixelHeight - rect.Y, (int)Math.Round(h * dpi.DpiScaleY));
            var crop = new CroppedBitmap(rtb, rect);
            // Frozen so the snapshot cannot change while it is shown over the live tree.
            crop.Freeze();

            var shot = new Image { Source = crop, Stretch = Stretch.Fill, IsHitTestVisible = false };
            var rim = new Path { StrokeThickness = 2.5, IsHitTestVisible = false };
            foreach (FrameworkElement el in new FrameworkElement[] { shot, rim })
            {
                // Spans every row and column, at least one each, so the overlay covers the whole
                // grid whatever its layout.
                Grid.SetColumnSpan(el, Math.Max(1, root.ColumnDefinitions.Count));
                Grid.SetRowSpan(el, Math.Max(1, root.RowDefinitions.Count));
                Panel.SetZIndex(el, 10000);
                root.Children.Add(el);
            }
            // The overlay must already be in place before apply runs, so the new theme is never
            // visible uncovered; on failure it is removed and the flag cleared.
            try { apply(); }
            catch { root.Children.Remove(shot); root.Children.Remove(rim); running = false; throw; }
            // Re-resolved from the freshly-applied theme: rim follows live updates.
            rim.SetResourceReference(Shape.StrokeProperty, "Brand");

            Point o;
            // If origin cannot be mapped into root, the blob starts from the centre instead.
            try { o = origin.TranslatePoint(new Point(origin.ActualWidth / 2, origin.ActualHeight / 2), root); }
            catch { o = new Point(w / 2, h / 2); }
            // The blob must reach the farthest corner of the window, plus a margin.
            double maxR = 0;
            foreach (var c in new[] { new Point(0, 0), new Point(w, 0), new Point(0, h), new Point(w, h) })
                maxR = Math.Max(maxR, (c - o).Length);
            // Margin keeps the wobbling rim and droplets from leaving old pixels in the corners at
            // the end.
            maxR += 60;
            var clock = new Stopwatch();
            EventHandler tick = null;
            tick = (s, e) =>
            {
                // Timing starts at the first rendered frame, so a slow theme apply does not eat
                // into the animation.
                if (!clock.IsRunning) clock.Start();   // arm at the first composition, not before
                double raw = Math.Min(1.0, clock.Elapsed.TotalMilliseconds / DurationMs);
                // For example, raw 0.25 gives t 0.125 and raw 0.75 gives t 0.875.
                double t = raw < 0.5 ? 2 * raw * raw : 1 - Math.Pow(-2 * raw + 2, 2) / 2; // spread: ease-in-out
                double r = 8 + (maxR - 8) * t;
                Geometry blob = Blob(o, r, raw);

                var cut = new GeometryGroup { FillRule = FillRule.Nonzero };
                cut.Children.Add(blob);
                // Droplet trail just outside the front; droplets swell and shrink with a sine
                // envelope and are dropped once it has faded.
                double front = Math.Sin(Math.PI * Math.Min(1.0, raw * 1.15));
                if (front > 0.02)
                    for (int i = 0; i < Drops.GetLength(0); i++)
                    {
                        double ang = Drops[i, 0] + 0.25 * Math.Sin(raw * 3 + i);
                        double rd = (6 + 16 * Drops[i, 1]) * front;
                        // Droplets are pulled in onto the front as t approaches 1.
                        double dist = r + (14 + 46 * Drops[i, 2]) * (1 - t);
                        var d = new Point(o.X + dist * Math.Cos(ang), o.Y + dist * Math.Sin(ang));
                        cut.Children.Add(new EllipseGeometry(d, rd, rd));
                    }
                // Everything inside the blob or droplets is removed from the snapshot, uncovering
                // the live window.
                shot.Clip = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(full), cut);
                rim.Data = blob;
                rim.Opacity = 0.9 * (1 - raw);

                // On the last frame the handler unhooks itself and the overlay is removed, so
                // nothing is left behind.
                if (raw >= 1.0)
                {
                    CompositionTarget.Rendering -= tick;
                    root.Children.Remove(shot);
                    root.Children.Remove(rim);
                    running = false;
                }
            };
            CompositionTarget.Rendering += tick;
        }

        // Organic closed shape: circle plus traveling sine bumps that make it bleed slightly
        // star-like as it grows, the bumps calming down as the transition completes.
        private static Geometry Blob(Point c, double r, double t)
        {
            // Wobble scales with the radius up to 70, and at the end is damped to 40 percent.
            double amp = Math.Min(r * 0.12, 70) * (1 - 0.6 * t);
            var p = new Point[120];
            for (int i = 0; i < 120; i++)
            {
                double a = 2 * Math.PI * i / 120;
                double y = 0.55 * Math.Sin(4 * a + 9 * t) + 0.3 * Math.Sin(7 * a - 13 * t) + 0.15 * Math.Sin(11 * a + 5 * t);
                // Radius kept at least 1 so a strong inward bump cannot flip a point across the
                // centre.
                double rr = Math.Max(1, r + amp * y);
                p[i] = new Point(c.X + rr * Math.Cos(a), c.Y + rr * Math.Sin(a));
            }
            var g = new StreamGeometry();
            using (StreamGeometryContext ctx = g.Open())
            {
                // Starting at a midpoint and curving through each sample as a control point gives
                // a smooth closed outline.
                ctx.BeginFigure(Mid(p[119], p[0]), true, true);
                for (int i = 0; i < 120; i++)
                    ctx.QuadraticBezierTo(p[i], Mid(p[i], p[(i + 1) % 120]), true, true);
            }
            g.Freeze();
            return g;
        }

        private static Point Mid(Point a, Point b)
        {
            return new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        }

        // Droplet trail around the front: angle (radians), size factor, distance factor.
        // Angles are spread over the full circle.
        private static readonly double[,] Drops = {
            {0.35, 1.00, 1.00}, {0.95, 0.70, 0.70}, {1.55, 0.85, 1.20}, {2.30, 0.60, 0.80},
            {3.10, 0.90, 1.10}, {4.00, 0.65, 0.90}, {4.80, 0.80, 1.30}, {5.60, 0.55, 0.60} };
    }
}
