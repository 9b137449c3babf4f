using System.Drawing;
using System.Linq;
using Xunit;

namespace ZalteVan.Tests
{
    public class ScrollCaptureTests
    {
        // Every row of the tall page has a colour of its own, so only the true shift fits.
        private static Color Row(int y) => Color.FromArgb(255, y % 256, (y * 7) % 256, y / 256);

        private static Bitmap Frame(int top, int height)
        {
            var bmp = new Bitmap(6, height);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < 6; x++)
                {
                    bmp.SetPixel(x, y, Row(top + y));
                }
            }
            return bmp;
        }

        private static Bitmap Stitch(params int[] tops)
        {
            int next = 0;
            return ScrollCapture.Stitch(() => Frame(tops[next++], 30), () => { });
        }

        [Fact]
        public void FramesJoinAtTheirShiftAndTheLoopStopsAtAnEqualFrameOrWhenNoShiftFits()
        {
            // Shifts of 7, 13 and 1 rows, then the end of the page: the same frame again.
            using (Bitmap page = Stitch(0, 7, 20, 21, 21))
            {
                Assert.Equal(51, page.Height);
                Assert.True(Enumerable.Range(0, 51).All(y => page.GetPixel(3, y).ToArgb() == Row(y).ToArgb()));
            }
            // A jump past the frame's height leaves no overlap: what was joined so far is kept.
            using (Bitmap page = Stitch(0, 10, 45, 46))
            {
                Assert.Equal(40, page.Height);
                Assert.Equal(Row(39).ToArgb(), page.GetPixel(0, 39).ToArgb());
            }
        }
    }
}
