/*
 * Takes the finished bitmap and copies it to the clipboard, saves it to a file or prints it. Copy
 * encodes the image twice, as a 24-bit DIB through ToDib and as PNG, then passes each buffer to
 * the clipboard through SetClipboard while a short-lived control holds the clipboard open. Save
 * takes its starting folder and format from Settings through EnsureFolder, picks the encoder from
 * the extension of the chosen file, and writes the folder and format back into Settings only after
 * the file is written. Print scales the image to fit the page margins and never enlarges it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ZalteVan
{
    /// <summary>
    /// Ações da toolbar sobre a imagem final renderizada:
    /// copiar para a área de transferência, salvar em arquivo, imprimir.
    /// </summary>
    internal static class ImageActions
    {
        /// <summary>
        /// Coloca o bitmap na área de transferência como CF_DIB (24 bits) e,
        /// além disso, como PNG no formato registrado "PNG".
        /// </summary>
        public static bool Copy(Bitmap bmp)
        {
            // Both encodings are built before the clipboard is opened, so it stays open only for
            // the handoff.
            byte[] dib = ToDib(bmp);
            byte[] png;
            using (var ms = new MemoryStream())
            {
                // Unlike the 24-bit DIB, the PNG keeps any alpha the bitmap has.
                bmp.Save(ms, ImageFormat.Png);
                png = ms.ToArray();
            }
            // OpenClipboard needs a window that will own the data; this one is destroyed at the
            // end. A Control rather than a bare NativeWindow, which Mono can neither create
            // without a caption nor destroy.
            var clipboard = new Control();
            try
            {
                // OpenClipboard fails while another window holds the clipboard, so the code tries
                // up to 10 times, 100 ms apart, giving up after about one second.
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    if (NativeMethods.OpenClipboard(clipboard.Handle))
                    {
                        try
                        {
                            // A failure to place the DIB makes the whole copy fail, but a PNG
                            // failure at the next line is ignored and Copy still returns true
                            // because the DIB is already there.
                            if (!NativeMethods.EmptyClipboard() || !SetClipboard(NativeMethods.CF_DIB, dib))
                            {
                                return false;
                            }
                            SetClipboard(NativeMethods.RegisterClipboardFormat("PNG"), png);
                            return true;
                        }
                        finally
                        {
                            // This runs on both return paths inside the try, so the clipboard is
                            // never left open.
                            NativeMethods.CloseClipboard();
                        }
                    }
                    System.Threading.Thread.Sleep(100);
                }
                return false;
            }
            finally
            {
                // The owner control is disposed only after CloseClipboard, even when every attempt
                // failed.
                clipboard.Dispose();
            }
        }

        // CF_DIB é o BMP sem os 14 bytes do BITMAPFILEHEADER.
        private static byte[] ToDib(Bitmap bmp)
        {
            // Cloning to 24bpp makes the BMP encoder write 3 bytes per pixel with no alpha.
            using (var flat = bmp.Clone(new Rectangle(Point.Empty, bmp.Size), PixelFormat.Format24bppRgb))
            using (var ms = new MemoryStream())
            {
                flat.Save(ms, ImageFormat.Bmp);
                byte[] bmpData = ms.ToArray();
                // For a 100x50 image, each row is 300 bytes, already a multiple of 4, so the BMP
                // is 15000 + 54 = 15054 bytes and the DIB keeps 15040 of them, starting with the
                // 40-byte info header.
                var dib = new byte[bmpData.Length - 14];
                Buffer.BlockCopy(bmpData, 14, dib, 0, dib.Length);
                return dib;
            }
        }

        private static bool SetClipboard(uint format, byte[] data)
        {
            // SetClipboardData takes memory from GlobalAlloc, and GMEM_MOVEABLE returns a handle
            // that must be locked to get a pointer.
            IntPtr hMem = NativeMethods.GlobalAlloc(NativeMethods.GMEM_MOVEABLE, (UIntPtr)(uint)data.Length);
            if (hMem == IntPtr.Zero)
            {
                return false;
            }
            IntPtr ptr = NativeMethods.GlobalLock(hMem);
            if (ptr != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.Copy(data, 0, ptr, data.Length);
                NativeMethods.GlobalUnlock(hMem);
                if (NativeMethods.SetClipboardData(format, hMem) != IntPtr.Zero)
                {
                    return true; // o sistema passa a ser o dono da memória
                }
            }
            // This is reached only if the lock or the handoff failed, so the memory still belongs
            // to this process.
            NativeMethods.GlobalFree(hMem);
            return false;
        }

        /// <summary>Salvar com o diálogo de salvamento do sistema. Retorna false se cancelado.</summary>
        public static bool Save(IWin32Window owner, Bitmap bmp, Settings settings)
        {
            using (var dialog = new SaveFileDialog
            {
                Title = "Salvar captura",
                Filter = "Imagem PNG (*.png)|*.png|Imagem JPEG (*.jpg)|*.jpg|Bitmap (*.bmp)|*.bmp",
                FilterIndex = settings.Format == "jpg" ? 2 : settings.Format == "bmp" ? 3 : 1,
                FileName = string.Format("ZalteVan {0:yyyy-MM-dd HH.mm.ss}", DateTime.Now),
                InitialDirectory = EnsureFolder(settings.SaveFolder),
                AddExtension = true,
                OverwritePrompt = true
            })
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                {
                    return false;
                }
                string path = dialog.FileName;
                // The encoder follows the extension of the final path, not the selected filter, so
                // an unknown extension gets PNG content.
                string ext = Path.GetExtension(path).ToLowerInvariant();
                try
                {
                    if (ext == ".jpg" || ext == ".jpeg")
                    {
                        // Quality is on the encoder's 0 to 100 scale.
                        SaveJpeg(bmp, path, 92);
                    }
                    else if (ext == ".bmp")
                    {
                        bmp.Save(path, ImageFormat.Bmp);
                    }
                    else
                    {
                        bmp.Save(path, ImageFormat.Png);
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(owner, "Não foi possível salvar a imagem:\n" + e.Message, "ZalteVan", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                // Settings are updated only after a successful write, so the next dialog opens in
                // this folder with the same format selected.
                settings.SaveFolder = Path.GetDirectoryName(path);
                settings.Format = ext == ".jpg" || ext == ".jpeg" ? "jpg" : ext == ".bmp" ? "bmp" : "png";
                settings.Save();
                return true;
            }
        }

        /// <summary>Imprimir pelo diálogo de impressão do sistema. Retorna false se cancelado ou em erro.</summary>
        public static bool Print(IWin32Window owner, Bitmap bmp)
        {
            using (var doc = new System.Drawing.Printing.PrintDocument { DocumentName = "ZalteVan" })
            {
                // Only an image wider than tall switches to landscape; a square one stays
                // portrait.
                doc.DefaultPageSettings.Landscape = bmp.Width > bmp.Height;
                doc.PrintPage += (sender, e) =>
                {
                    Rectangle area = e.MarginBounds;
                    float pageW = bmp.Width * 100f / 96f, pageH = bmp.Height * 100f / 96f; // Graphics trabalha em centésimo de polegada
                    // A 960x720 image becomes 1000x750 hundredths of an inch. With 650x900 margins
                    // the scale is min(1, 0.65, 1.2) = 0.65, giving 650x487.5 centred vertically;
                    // the cap at 1 keeps small images at their natural size.
                    float scale = Math.Min(1f, Math.Min(area.Width / pageW, area.Height / pageH));
                    pageW *= scale;
                    pageH *= scale;
                    e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    e.Graphics.DrawImage(bmp, area.X + (area.Width - pageW) / 2, area.Y + (area.Height - pageH) / 2, pageW, pageH);
                    e.HasMorePages = false;
                };
                using (var dialog = new PrintDialog { Document = doc, UseEXDialog = true })
                {
                    if (dialog.ShowDialog(owner) != DialogResult.OK)
                    {
                        return false;
                    }
                    try
                    {
                        // Errors from the printer driver during printing land in the catch below
                        // and are shown to the user.
                        doc.Print();
                        return true;
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(owner, "Não foi possível imprimir:\n" + e.Message, "ZalteVan", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
            }
        }

        /// <summary>Garante a pasta de salvamento; se não for possível criá-la, cai em Imagens.</summary>
        public static string EnsureFolder(string folder)
        {
            try
            {
                // CreateDirectory also succeeds when the folder already exists; a null or empty
                // path throws and falls back to the Pictures folder.
                Directory.CreateDirectory(folder);
                return folder;
            }
            catch (Exception)
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            }
        }

        private static void SaveJpeg(Bitmap bmp, string path, long quality)
        {
            // If no JPEG encoder is installed, First throws, and the catch in Save reports the
            // error.
            ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using (var parameters = new EncoderParameters(1))
            {
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                bmp.Save(path, codec, parameters);
            }
        }
    }
}
