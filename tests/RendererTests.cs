using System.Drawing;
using Xunit;

namespace ZalteVan.Tests
{
    public class RendererTests
    {
        private static Bitmap Filled(int w, int h, Color c)
        {
            var bmp = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(bmp))
            using (var brush = new SolidBrush(c))
            {
                g.FillRectangle(brush, 0, 0, w, h);
            }
            return bmp;
        }

        [Fact]
        public void PixelateFillsEachBlockWithTheAverageOfItsSourcePixels()
        {
            using (var source = new Bitmap(3, 2))
            using (var target = Filled(3, 2, Color.Blue))
            {
                source.SetPixel(0, 0, Color.FromArgb(0, 0, 0));
                source.SetPixel(1, 0, Color.FromArgb(100, 40, 8));
                source.SetPixel(0, 1, Color.FromArgb(200, 80, 16));
                source.SetPixel(1, 1, Color.FromArgb(100, 0, 0));
                source.SetPixel(2, 0, Color.FromArgb(10, 20, 30));
                source.SetPixel(2, 1, Color.FromArgb(30, 40, 50));
                using (Graphics g = Graphics.FromImage(target))
                {
                    Renderer.Pixelate(g, source, new Rectangle(0, 0, 3, 2), 2);
                }
                // A 2x2 block, then the 1x2 block left at the edge.
                Assert.Equal(Color.FromArgb(100, 30, 6).ToArgb(), target.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.FromArgb(100, 30, 6).ToArgb(), target.GetPixel(1, 1).ToArgb());
                Assert.Equal(Color.FromArgb(20, 30, 40).ToArgb(), target.GetPixel(2, 0).ToArgb());
                Assert.Equal(Color.FromArgb(20, 30, 40).ToArgb(), target.GetPixel(2, 1).ToArgb());
            }
        }

        [Fact]
        public void DrawSceneDarkensOutsideTheSpotlightAndPaintsNothingOutsideTheSelection()
        {
            Color gray = Color.FromArgb(200, 200, 200);
            using (Bitmap source = Filled(60, 60, gray))
            using (Bitmap target = Filled(60, 60, Color.Blue))
            {
                var spot = new ShapeAnnotation(ShapeKind.Spotlight, new Point(20, 20));
                spot.Update(new Point(30, 30));
                // A thick line along the selection's edge would spill out without the clip.
                var line = new ShapeAnnotation(ShapeKind.Line, new Point(10, 10)) { Color = Color.Red, Width = 8 };
                line.Update(new Point(49, 10));
                using (Graphics g = Graphics.FromImage(target))
                {
                    Renderer.DrawScene(g, source, new Rectangle(10, 10, 40, 40), new Annotation[] { line, spot });
                }
                Assert.Equal(gray.ToArgb(), target.GetPixel(25, 25).ToArgb());
                Color shaded = target.GetPixel(40, 40);
                Assert.True(shaded.R < 200 && shaded.R == shaded.G && shaded.G == shaded.B);
                Assert.True(target.GetPixel(30, 11).R < 255);
                Assert.Equal(Color.Blue.ToArgb(), target.GetPixel(30, 8).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), target.GetPixel(55, 25).ToArgb());
            }
        }
    }
}
