using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ZalteVan
{
    /// <summary>
    /// Captura com rolagem: fotografa a região, gira a roda do mouse sobre ela,
    /// fotografa de novo e emenda as linhas novas, até o fim do conteúdo.
    /// </summary>
    internal static class ScrollCapture
    {
        /// <summary>Limite de passos, para que uma página sem fim não prenda o programa.</summary>
        private const int MaxSteps = 50;
        private const int WheelNotch = 120;
        private const int StepDelay = 300;

        /// <summary>Captura a região (coordenadas de tela) rolando-a e abre o diálogo de salvar com o resultado.</summary>
        public static void Run(Rectangle region, Settings settings)
        {
            // The wheel turns whatever is under the pointer.
            Cursor.Position = new Point(region.X + region.Width / 2, region.Y + region.Height / 2);
            using (Bitmap image = Stitch(() => Grab(region),
                () => NativeMethods.mouse_event(NativeMethods.MOUSEEVENTF_WHEEL, 0, 0, -WheelNotch, UIntPtr.Zero)))
            {
                ImageActions.Save(null, image, settings);
            }
        }

        private static Bitmap Grab(Rectangle region)
        {
            // Gives the window under the region time to repaint after the overlay or the last turn.
            Application.DoEvents();
            Thread.Sleep(StepDelay);
            var bmp = new Bitmap(region.Width, region.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.CopyFromScreen(region.Location, Point.Empty, region.Size);
            }
            return bmp;
        }

        /// <summary>
        /// O primeiro quadro inteiro e, de cada quadro seguinte, só as linhas que o
        /// anterior não mostrava. Para num quadro igual ao anterior (fim do conteúdo)
        /// ou quando nenhum deslocamento encaixa.
        /// </summary>
        internal static Bitmap Stitch(Func<Bitmap> grab, Action scroll)
        {
            int width, height;
            int[] previous;
            using (Bitmap first = grab())
            {
                width = first.Width;
                height = first.Height;
                previous = Renderer.Pixels(first, new Rectangle(Point.Empty, first.Size));
            }
            var result = new List<int>(previous);
            for (int step = 0; step < MaxSteps; step++)
            {
                scroll();
                int[] frame;
                using (Bitmap bmp = grab())
                {
                    frame = Renderer.Pixels(bmp, new Rectangle(Point.Empty, bmp.Size));
                }
                int shift = FindShift(previous, frame, width, height);
                if (shift <= 0)
                {
                    break;
                }
                for (int i = (height - shift) * width; i < frame.Length; i++)
                {
                    result.Add(frame[i]);
                }
                previous = frame;
            }

            var image = new Bitmap(width, result.Count / width, PixelFormat.Format32bppArgb);
            BitmapData data = image.LockBits(new Rectangle(Point.Empty, image.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(result.ToArray(), 0, data.Scan0, result.Count);
            image.UnlockBits(data);
            return image;
        }

        /// <summary>
        /// Quantas linhas o conteúdo subiu: o menor deslocamento em que o topo do
        /// quadro novo repete o fim do anterior; 0 se são iguais, -1 se nenhum encaixa.
        /// </summary>
        private static int FindShift(int[] previous, int[] frame, int width, int height)
        {
            for (int shift = 0; shift < height; shift++)
            {
                int offset = shift * width;
                int i = 0;
                while (i < frame.Length - offset && previous[offset + i] == frame[i])
                {
                    i++;
                }
                if (i == frame.Length - offset)
                {
                    return shift;
                }
            }
            return -1;
        }
    }
}
