using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalteVan.Tests
{
    public class CaptureTests
    {
        private static void Call(CaptureForm form, string method, EventArgs args)
        {
            typeof(CaptureForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { args });
        }

        private static void Mouse(CaptureForm form, string method, int x, int y)
        {
            Call(form, method, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }

        private static void Drag(CaptureForm form, int x1, int y1, int x2, int y2)
        {
            Mouse(form, "OnMouseDown", x1, y1);
            Mouse(form, "OnMouseMove", (x1 + x2) / 2, (y1 + y2) / 2);
            Mouse(form, "OnMouseMove", x2, y2);
            Mouse(form, "OnMouseUp", x2, y2);
        }

        [Fact]
        public void CopyPutsTheMarkedSelectionOnTheClipboardAndCloses()
        {
            string dir = Environment.GetEnvironmentVariable("CLIPBOARD_DIR") ?? "/tmp/clipboard";
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
            CaptureForm form = Program.Capture(new Settings());
            Application.DoEvents();

            Drag(form, 100, 100, 300, 250);
            var buttons = (List<ToolButton>)typeof(CaptureForm).GetField("buttons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            Rectangle rect = buttons.Single(b => b.Icon == "rect").Bounds;
            Mouse(form, "OnMouseDown", rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            Mouse(form, "OnMouseUp", rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            Drag(form, 150, 130, 250, 200);
            Call(form, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.C));

            Assert.True(form.IsDisposed);
            using (var png = new Bitmap(Path.Combine(dir, "PNG")))
            {
                Assert.Equal(new Size(200, 150), png.Size);
                Assert.Equal(Color.FromArgb(255, 59, 48).ToArgb(), png.GetPixel(100, 30).ToArgb());
                Assert.NotEqual(Color.FromArgb(255, 59, 48).ToArgb(), png.GetPixel(100, 65).ToArgb());
            }
            byte[] dib = File.ReadAllBytes(Path.Combine(dir, "CF_DIB"));
            Assert.Equal(200, BitConverter.ToInt32(dib, 4));
            Assert.Equal(150, BitConverter.ToInt32(dib, 8));
        }
    }
}
