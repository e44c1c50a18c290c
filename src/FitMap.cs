using System;
using System.Drawing;

namespace MatchSnap
{
    // The picker's geometry: a snapshot fitted into an area, and points and rectangles mapped
    // between the two.
    public struct FitMap
    {
        public RectangleF Dst;      // the snapshot on screen, fractional
        public float Scale;         // screen pixels per image pixel

        /// <summary>
        /// Uncapped, so the image may be scaled up.
        /// </summary>
        public static FitMap Compute(Size image, Size area) { return Compute(image, area, float.MaxValue); }

        // maxScale caps the scale; the picker passes 1 so a screenshot is never scaled up.
        public static FitMap Compute(Size image, Size area, float maxScale)
        {
            // Uniform scale: the smaller of the two fit ratios, capped. Example: 3840×2160 into
            // 1920×1000 gives s ≈ 0.463, w ≈ 1778, h = 1000, and Dst at (71, 0).
            float s = Math.Min(maxScale, Math.Min((float)area.Width / image.Width,
                                                  (float)area.Height / image.Height));
            float w = image.Width * s, h = image.Height * s;
            return new FitMap
            {
                Scale = s,
                Dst = new RectangleF((float)Math.Floor((area.Width - w) / 2), (float)Math.Floor((area.Height - h) / 2),
                                     (float)Math.Round(w), (float)Math.Round(h))
            };
        }

        // A point in client coordinates mapped into the image and clamped to its bounds.
        public PointF ToImage(Point p, Size image)
        {
            // Inverse of ToView.
            float x = (p.X - Dst.X) / Scale;
            float y = (p.Y - Dst.Y) / Scale;
            // Clamped, so dragging past the image edge stops at the edge.
            return new PointF(Math.Max(0, Math.Min(image.Width, x)), Math.Max(0, Math.Min(image.Height, y)));
        }

        // An image-space rectangle put where it will be painted.
        public RectangleF ToView(RectangleF r)
        {
            return new RectangleF(Dst.X + r.X * Scale, Dst.Y + r.Y * Scale, r.Width * Scale, r.Height * Scale);
        }

        // The smallest whole-pixel rectangle that covers r.
        public static Rectangle ToPixels(RectangleF r)
        {
            // Floor and Ceiling round outward, so the whole selection is included.
            int left = (int)Math.Floor(r.Left), top = (int)Math.Floor(r.Top);
            int right = (int)Math.Ceiling(r.Right), bottom = (int)Math.Ceiling(r.Bottom);
            return Rectangle.FromLTRB(left, top, right, bottom);
        }
    }
}
