/*
 * Freehand, shape and text annotations that share a color and a width. A caller creates one at a
 * start point, calls Update with each later pointer position, can test IsEmpty to discard a drag
 * too small to matter, and calls Draw to paint it onto a Graphics. Draw gets the source bitmap,
 * but among these annotations only the pixelate shape reads it. Each Draw saves and restores the
 * Graphics state, so its anti-aliasing does not carry over to later drawing. A text annotation's
 * size is measured from its font and text on every call and grows while it is being edited.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZalteVan
{
    abstract class Annotation
    {
        public Color Color;
        public float Width;

        /// <summary>
        /// Only shapes override this, so freehand strokes and text boxes are never reported empty.
        /// </summary>
        public virtual bool IsEmpty { get { return false; } }
        public virtual void Update(Point p) { }
        public abstract void Draw(Graphics g, Bitmap source);
    }

    /// <summary>Trail of points: freehand pen, highlighter or censor brush.</summary>
    sealed class FreehandAnnotation : Annotation
    {
        readonly System.Collections.Generic.List<Point> points = new System.Collections.Generic.List<Point>();
        public bool Marker;

        public FreehandAnnotation(Point start) { points.Add(start); }

        public override void Update(Point p)
        {
            // drop near-duplicate points so the stroke stays light
            Point last = points[points.Count - 1];
            // Manhattan distance filter: with the last point at (10,10), the point (11,10) is one
            // pixel away and dropped, while (11,11) is two away and kept.
            if (Math.Abs(last.X - p.X) + Math.Abs(last.Y - p.Y) >= 2) points.Add(p);
        }

        public override void Draw(Graphics g, Bitmap source)
        {
            // Marker strokes use alpha 110 of 255, so they stay translucent over the image.
            Color col = Marker ? Color.FromArgb(110, Color) : Color;
            var state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // DrawLines needs at least two points, so a click without movement is painted as a
            // filled dot whose diameter is Width, centred on the point.
            if (points.Count == 1)
            {
                using (var brush = new SolidBrush(col))
                {
                    float r = Width / 2f;
                    g.FillEllipse(brush, points[0].X - r, points[0].Y - r, Width, Width);
                }
            }
            else
            {
                using (var pen = new Pen(col, Width) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(pen, points.ToArray());
            }
            g.Restore(state);
        }
    }

    /// <summary>Shapes defined by a drag between A and B.</summary>
    sealed class ShapeAnnotation : Annotation
    {
        public readonly ShapeKind Kind;
        public ArrowStyle ArrowStyle;
        public Point A, B;

        public ShapeAnnotation(ShapeKind kind, Point start) { Kind = kind; A = B = start; }

        public Rectangle Rect
        {
            // FromLTRB on the min and max corners normalises the drag in any direction: A=(50,40),
            // B=(10,20) gives X 10, Y 20, width 40, height 20.
            get { return Rectangle.FromLTRB(Math.Min(A.X, B.X), Math.Min(A.Y, B.Y), Math.Max(A.X, B.X), Math.Max(A.Y, B.Y)); }
        }

        public override bool IsEmpty
        {
            get
            {
                // Lines and arrows count as empty below a Manhattan length of 4; other shapes do
                // when either side of Rect is under 3 pixels.
                if (Kind == ShapeKind.Line || Kind == ShapeKind.Arrow)
                    return Math.Abs(A.X - B.X) + Math.Abs(A.Y - B.Y) < 4;
                return Rect.Width < 3 || Rect.Height < 3;
            }
        }

        public override void Update(Point p) { B = p; }

        public override void Draw(Graphics g, Bitmap source)
        {
            if (IsEmpty) return;
            var state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(Color, Width) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                switch (Kind)
                {
                    case ShapeKind.Line:
                        g.DrawLine(pen, A, B);
                        break;
                    case ShapeKind.Arrow:
                        DrawArrow(g, pen, A, B);
                        break;
                    case ShapeKind.Rectangle:
                        // Miter joins give the rectangle square corners instead of the rounded
                        // joins set on the pen above.
                        pen.LineJoin = LineJoin.Miter;
                        g.DrawRectangle(pen, Rect);
                        break;
                    case ShapeKind.Ellipse:
                        g.DrawEllipse(pen, Rect);
                        break;
                    case ShapeKind.HighlightBox:
                        // Alpha 90 lets the underlying image show through the box.
                        using (var brush = new SolidBrush(Color.FromArgb(90, Color)))
                            g.FillRectangle(brush, Rect);
                        break;
                    case ShapeKind.Pixelate:
                        // Width serves here as the pixel block size, with a floor of 4.
                        Renderer.Pixelate(g, source, Rect, Math.Max(4, (int)Width));
                        break;
                    case ShapeKind.Spotlight:
                        break;
                }
            }
            g.Restore(state);
        }

        void DrawArrow(Graphics g, Pen pen, PointF a, PointF b)
        {
            float vx = b.X - a.X, vy = b.Y - a.Y;
            float len = (float)Math.Sqrt(vx * vx + vy * vy);
            // Guards the division into a unit vector when both ends coincide.
            if (len < 1) return;
            float ux = vx / len, uy = vy / len;                 // unit direction a → b
            // The head length scales with stroke width and is at least 12: a Width of 5 gives 20.
            float head = Math.Max(12, Width * 4);

            using (var fill = new SolidBrush(Color))
            {
                switch (ArrowStyle)
                {
                    case ArrowStyle.Filled:
                        {
                            // shaft stops at the head base so the shaft doesn't poke through
                            float h = Math.Min(head, len * 0.7f);
                            g.DrawLine(pen, a, Along(b, -ux, -uy, h * 0.8f));
                            g.FillPolygon(fill, Head(b, ux, uy, h));
                        }
                        break;
                    case ArrowStyle.Double:
                        {
                            // Two heads are each capped at 45% of the length, together 90%, so
                            // they cannot overlap.
                            float h = Math.Min(head, len * 0.45f);
                            g.DrawLine(pen, Along(a, ux, uy, h * 0.8f), Along(b, -ux, -uy, h * 0.8f));
                            g.FillPolygon(fill, Head(b, ux, uy, h));
                            g.FillPolygon(fill, Head(a, -ux, -uy, h));
                        }
                        break;
                    case ArrowStyle.Open:
                        {
                            float h = Math.Min(head, len * 0.7f);
                            g.DrawLine(pen, a, b);
                            // Two wings plus the tip form an open V drawn with the same
                            // round-capped pen as the shaft.
                            g.DrawLines(pen, new[] { Wing(b, ux, uy, h, 1), b, Wing(b, ux, uy, h, -1) });
                        }
                        break;
                }
            }
        }

        /// <summary>Point at distance <paramref name="distance"/> from p along the unit direction (ux,uy).</summary>
        static PointF Along(PointF p, float ux, float uy, float distance)
        {
            return new PointF(p.X + ux * distance, p.Y + uy * distance);
        }

        static PointF[] Head(PointF tip, float ux, float uy, float head)
        {
            // The base centre lies head units behind the tip; (px,py) is the direction
            // perpendicular to it, and the base width is head. With the tip at (100,0), u=(1,0)
            // and head 20, the corners are (80,10) and (80,-10).
            float bx = tip.X - ux * head, by = tip.Y - uy * head;
            float px = -uy, py = ux;
            float s = head * 0.5f;
            return new[] { tip, new PointF(bx + px * s, by + py * s), new PointF(bx - px * s, by - py * s) };
        }

        /// <summary>
        /// Side 1 and -1 give the two wings, each head units long, pointing back from the tip at
        /// 28° either side of the shaft.
        /// </summary>
        static PointF Wing(PointF tip, float ux, float uy, float head, int side)
        {
            // rotate (-ux,-uy) by ±28°
            double ang = 28 * Math.PI / 180.0;
            double cos = Math.Cos(ang), sin = Math.Sin(ang) * side;
            float dx = (float)(-ux * cos - (-uy) * sin);
            float dy = (float)(-ux * sin + (-uy) * cos);
            return new PointF(tip.X + dx * head, tip.Y + dy * head);
        }
    }

    /// <summary>Editable text box. Click to place, type, click outside to commit.</summary>
    sealed class TextAnnotation : Annotation
    {
        public Point Location;            // top-left corner of the text area
        public string Text = "";
        public float FontPx = 18;
        /// <summary>
        /// The background fill is the annotation color; the text itself is always drawn white.
        /// </summary>
        public Color Back { get { return Color; } set { Color = value; } }
        public bool Bold, Underline;
        public bool Editing;

        public const TextFormatFlags Flags =
            TextFormatFlags.ExpandTabs | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

        public int Pad
        {
            get
            {
                // For FontPx 18 the padding is ceil(8.1) = 9 pixels on every side.
                return (int)Math.Ceiling(FontPx * 0.45f);
            }
        }

        public Font CreateFont()
        {
            FontStyle style = FontStyle.Regular;
            if (Bold) style |= FontStyle.Bold;
            if (Underline) style |= FontStyle.Underline;
            return Fonts.ForText(Text, FontPx, style);
        }

        /// <summary>Size of the rendered (non-padded) text.</summary>
        public Size MeasureText()
        {
            using (Font font = CreateFont())
            {
                // Empty text is measured as a space, so an empty box still has the height of one
                // line.
                string text = string.IsNullOrEmpty(Text) ? " " : Text;
                if (text.EndsWith("\n", StringComparison.Ordinal)) text += " ";   // show the new empty line
                return TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.ExpandTabs | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>Outer bounds of the editable box (text + padding).</summary>
        public Rectangle Bounds
        {
            get
            {
                Size m = MeasureText();
                int pad = Pad;
                // While editing, the box is ceil(FontPx*0.6) wider and 2 taller: 11 and 2 pixels
                // at FontPx 18.
                int extra = Editing ? (int)Math.Ceiling(FontPx * 0.6f) : 0;   // room for the caret
                return new Rectangle(Location.X, Location.Y, m.Width + 2 * pad + extra, m.Height + 2 * pad + (Editing ? 2 : 0));
            }
        }

        public override void Draw(Graphics g, Bitmap source)
        {
            Rectangle r = Bounds;
            var state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The corner radius is half the font size but never more than half the box height, so
            // short boxes still get a valid rounded rectangle.
            using (var path = Renderer.RoundedRect(r, Math.Min(FontPx * 0.5f, r.Height / 2f)))
            using (var fill = new SolidBrush(Back))
                g.FillPath(fill, path);
            g.Restore(state);
            // While Editing, only the background box is painted and the text is not drawn here.
            if (Editing) return;

            int pad = Pad;
            using (Font font = CreateFont())
                TextRenderer.DrawText(g, Text, font, new Rectangle(r.X + pad, r.Y + pad, r.Width - 2 * pad, r.Height - 2 * pad), Color.White, Back,
                    Flags | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform);
        }
    }
}
