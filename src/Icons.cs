/*
 * Draws the toolbar and overlay icons as vector shapes. Draw saves the caller's Graphics state,
 * maps the 24x24 icon grid onto the target rectangle by translating and scaling, then builds one
 * pen and two brushes in the requested colour that every case shares. It picks the shapes with a
 * switch on the string id and restores the state at the end. Letter draws glyphs through
 * Fonts.Create, so the letter icons follow whichever family Fonts ended up with. Pts turns a flat
 * list of x,y numbers into points for the polygon and polyline calls.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZalteVan
{
    /// <summary>
    /// Ícones da barra de ferramentas e do overlay, desenhados em vetor
    /// numa grade 24x24 com traço de 1.8.
    /// </summary>
    internal static class Icons
    {
        /// <summary>Desenha o ícone <paramref name="id"/> dentro do retângulo, na cor dada.</summary>
        public static void Draw(Graphics g, string id, Rectangle r, Color c)
        {
            // The antialiasing, text hint and transform set below are undone by the Restore at the
            // end; without it, later painting by the caller would stay scaled and shifted.
            GraphicsState state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.TranslateTransform(r.X, r.Y);
            // For a 32x32 rectangle the factor is 1.333, so grid point (24,24) lands on the
            // bottom-right corner and the 1.8 stroke becomes 2.4 px wide; a rectangle that is not
            // square stretches the icon.
            g.ScaleTransform(r.Width / 24f, r.Height / 24f);
            // All cases share these three objects; soft is the same colour at alpha 110 of 255. An
            // id that matches no case draws nothing, and the state is still restored.
            using (var pen = new Pen(c, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (var fill = new SolidBrush(c))
            using (var soft = new SolidBrush(Color.FromArgb(110, c)))
            {
                switch (id)
                {
                    case "pen":
                        // The pencil is a closed five-point outline starting at its tip in the
                        // lower left; the short line near the top end crosses the body.
                        g.DrawPolygon(pen, Pts(5, 19, 6, 15, 16, 5, 19, 8, 9, 18));
                        g.DrawLine(pen, 14, 7, 17, 10);
                        break;

                    case "line":
                        g.DrawLine(pen, 5, 19, 19, 5);
                        break;

                    case "arrow":
                        g.DrawLine(pen, 5, 19, 18, 6);
                        // The head is an open corner at (18,6) with two 8-unit legs along the grid
                        // axes, which meets the shaft at its end point.
                        g.DrawLines(pen, Pts(10, 6, 18, 6, 18, 14));
                        break;

                    case "rect":
                        g.DrawRectangle(pen, 4, 6, 16, 12);
                        break;

                    case "ellipse":
                        // Starting at 3.5 centres the 17-unit-wide ellipse on x = 12.
                        g.DrawEllipse(pen, 3.5f, 6, 17, 12);
                        break;

                    case "highlight":
                        g.FillRectangle(soft, 3, 19, 18, 3);
                        // The soft bar along the bottom is the ink stroke; the tilted polygon is
                        // the marker body, and the polyline after it draws the tip under the
                        // body's lower corners.
                        g.DrawPolygon(pen, Pts(8, 14, 14, 4, 18, 6.5f, 12, 16.5f));
                        g.DrawLines(pen, Pts(8, 14, 7.5f, 17, 10.5f, 17, 12, 16.5f));
                        break;

                    case "text":
                        g.DrawLine(pen, 6, 6, 18, 6);
                        g.DrawLine(pen, 12, 6, 12, 19);
                        g.DrawLine(pen, 9.5f, 19, 14.5f, 19);
                        break;

                    case "pixelate": // grade 3x3 em xadrez.
                        for (int x = 0; x < 3; x++)
                        {
                            for (int y = 0; y < 3; y++)
                            {
                                // Cells where x + y is even (the four corners and the centre, 5 of
                                // 9) get full colour and the rest get the soft brush; a 5.5 step
                                // with 5-unit cells leaves 0.5-unit gaps, and the last cell ends
                                // at 4 + 11 + 5 = 20.
                                g.FillRectangle((x + y) % 2 == 0 ? fill : soft, 4 + x * 5.5f, 4 + y * 5.5f, 5, 5);
                            }
                        }
                        break;

                    case "undo":
                        g.DrawLines(pen, Pts(8, 5, 4.5f, 8.5f, 8, 12));
                        g.DrawLine(pen, 4.5f, 8.5f, 14, 8.5f);
                        // The arc's box spans x 9.5 to 18.5 with its centre at x = 14. It sweeps
                        // 180 degrees clockwise from the top, so its ends meet the line above at
                        // (14, 8.5) and the return line below at (14, 18.5).
                        g.DrawArc(pen, 9.5f, 8.5f, 9, 10, -90, 180);
                        g.DrawLine(pen, 14, 18.5f, 8, 18.5f);
                        break;

                    case "copy":
                        g.DrawRectangle(pen, 8.5f, 8.5f, 11, 11);
                        g.DrawLines(pen, Pts(5, 15, 5, 5, 15, 5));
                        break;

                    case "save":
                        // The floppy outline repeats its first point to close itself and clips the
                        // top-right corner with the diagonal from (16,4) to (20,8).
                        g.DrawLines(pen, Pts(4, 4, 16, 4, 20, 8, 20, 20, 4, 20, 4, 4));
                        g.DrawLines(pen, Pts(8, 4, 8, 9, 15, 9, 15, 4));
                        g.DrawRectangle(pen, 7, 13, 10, 7);
                        break;

                    case "print":
                        g.DrawLines(pen, Pts(7, 8, 7, 3, 17, 3, 17, 8));
                        // The body is an open polyline that stops at x = 7 and x = 17, so the
                        // paper rectangle drawn next fills the gap in the bottom edge.
                        g.DrawLines(pen, Pts(7, 17, 3.5f, 17, 3.5f, 8, 20.5f, 8, 20.5f, 17, 17, 17));
                        g.DrawRectangle(pen, 7, 13, 10, 8);
                        break;

                    case "close":
                        g.DrawLine(pen, 6, 6, 18, 18);
                        g.DrawLine(pen, 18, 6, 6, 18);
                        break;

                    case "bold":
                        // How this glyph looks depends on whether Fonts loaded the embedded family
                        // or fell back.
                        Letter(g, "B", FontStyle.Bold, 16, fill, 0, 0);
                        break;

                    case "underline":
                        Letter(g, "U", FontStyle.Regular, 15, fill, 0, -2);
                        g.DrawLine(pen, 6, 20.5f, 18, 20.5f);
                        break;

                    case "font-smaller":
                        Letter(g, "A", FontStyle.Regular, 12, fill, -3, 2);
                        // A short dash beside the small A works as a minus sign; the larger
                        // variant below adds a vertical stroke at x = 19 to form a plus.
                        g.DrawLine(pen, 16, 6, 21, 6);
                        break;

                    case "font-larger":
                        Letter(g, "A", FontStyle.Regular, 18, fill, -3, 1);
                        g.DrawLine(pen, 16, 6, 22, 6);
                        g.DrawLine(pen, 19, 3, 19, 9);
                        break;

                    case "w1":
                    case "w2":
                    case "w3":
                        // The widths are in grid units: in a 24 px rectangle they come to 1.5, 3.5
                        // and 6 px, and they grow with the scale.
                        float w = id == "w1" ? 1.5f : id == "w2" ? 3.5f : 6f;
                        using (var width = new Pen(c, w) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        {
                            g.DrawLine(width, 5, 12, 19, 12);
                        }
                        break;

                    case "arrow-filled":
                        g.DrawLine(pen, 3, 12, 14, 12);
                        // The shaft stops at x = 14, just inside the filled head that runs from
                        // its base at 13 to its tip at 21, so the shaft's rounded end is hidden.
                        g.FillPolygon(fill, Pts(21, 12, 13, 6.5f, 13, 17.5f));
                        break;

                    case "arrow-open":
                        g.DrawLine(pen, 3, 12, 20, 12);
                        g.DrawLines(pen, Pts(14, 6.5f, 20, 12, 14, 17.5f));
                        break;

                    case "arrow-double":
                        g.DrawLine(pen, 8, 12, 16, 12);
                        g.FillPolygon(fill, Pts(2, 12, 9, 6.5f, 9, 17.5f));
                        g.FillPolygon(fill, Pts(22, 12, 15, 6.5f, 15, 17.5f));
                        break;

                    case "hl-marker":
                        // This pen is semi-transparent at alpha 120 and has the default flat caps,
                        // so the 6-unit stroke ends square.
                        using (var marker = new Pen(Color.FromArgb(120, c), 6))
                        {
                            g.DrawLine(marker, 4, 15, 20, 9);
                        }
                        break;

                    case "hl-box":
                        g.FillRectangle(soft, 3, 7, 18, 10);
                        break;

                    case "hl-spot":
                        using (var hole = new Region(new RectangleF(2, 4, 20, 16)))
                        {
                            // Cutting the inner rectangle out of the region leaves a dimmed frame
                            // around a clear window, which is then outlined with a thin 1-unit
                            // pen.
                            hole.Exclude(new RectangleF(7, 8.5f, 10, 7));
                            g.FillRegion(soft, hole);
                        }
                        using (var ring = new Pen(c, 1))
                        {
                            g.DrawRectangle(ring, 7, 8.5f, 10, 7);
                        }
                        break;

                    case "palette":
                        // roda de 4 cores (vermelho/amarelo/verde/azul) com miolo branco e a cor atual no centro.
                        var ring2 = new[] { Color.FromArgb(255, 59, 48), Color.FromArgb(255, 204, 0), Color.FromArgb(52, 199, 89), Color.FromArgb(0, 122, 255) };
                        for (int i = 0; i < ring2.Length; i++)
                        {
                            using (var b = new SolidBrush(ring2[i]))
                            {
                                // Angles run clockwise from the positive x axis, so starting at
                                // i*90 - 90 puts red in the top-right quadrant, then yellow, green
                                // and blue going clockwise.
                                g.FillPie(b, 2, 2, 20, 20, i * 90 - 90, 90);
                            }
                        }
                        // The white disc (diameter 11) and the current-colour disc (diameter 8)
                        // share the centre at (12,12).
                        g.FillEllipse(Brushes.White, 6.5f, 6.5f, 11, 11);
                        g.FillEllipse(fill, 8, 8, 8, 8);
                        break;
                }
            }
            g.Restore(state);
        }

        /// <summary>Letra no centro do retângulo 24x24 do ícone, com deslocamento fino.</summary>
        private static void Letter(Graphics g, string s, FontStyle style, float px, Brush brush, float dx, float dy)
        {
            // The size is in pixels, but it is drawn under the grid scale, so it counts in grid
            // units: 16 inside a 48 px rectangle gives a 32 px glyph.
            using (var font = Fonts.Create(px, style))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // Centring in the full 24x24 box and then shifting it by dx and dy lets each
                // letter icon nudge its glyph.
                g.DrawString(s, font, brush, new RectangleF(dx, dy, 24, 24), sf);
            }
        }

        private static PointF[] Pts(params float[] v)
        {
            // The division truncates, so with an odd count the last value is dropped; ten values
            // give five points.
            var pts = new PointF[v.Length / 2];
            for (int i = 0; i < pts.Length; i++)
            {
                pts[i] = new PointF(v[2 * i], v[2 * i + 1]);
            }
            return pts;
        }
    }
}
