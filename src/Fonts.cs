using System.Drawing;
using System.Drawing.Text;

namespace ZalteVan
{
    /// <summary>
    /// Tipografia da interface: Barlow, embutida no próprio executável como
    /// recursos <c>.ttf</c> da pasta <c>fonts/</c>; Segoe UI quando a fonte
    /// embutida não pode ser carregada.
    /// </summary>
    internal static class Fonts
    {
        /// <summary>
        /// Name passed straight to the Font constructor in ForText, so it must stay a family name
        /// installed on the system.
        /// </summary>
        private const string Fallback = "Segoe UI";
        private static readonly PrivateFontCollection collection = new PrivateFontCollection();
        private static FontFamily barlow;

        /// <summary>Família da interface (Segoe UI no pior caso).</summary>
        public static FontFamily Family => barlow ?? new FontFamily(Fallback);

        /// <summary>Registra Barlow embutida: de arquivos <c>.ttf</c> em <c>fonts/</c> (uma por peso).</summary>
        public static void Load()
        {
            try
            {
                // Cada arquivo vai também para a tabela de fontes privadas do GDI.
                foreach (string file in new[] { "Barlow-Regular.ttf", "Barlow-Bold.ttf" })
                {
                    // Resource names are the default namespace plus the folder and file name, so
                    // moving or renaming the .ttf breaks the lookup.
                    using (var stream = typeof(Fonts).Assembly.GetManifestResourceStream("ZalteVan.fonts." + file))
                    {
                        if (stream == null)
                        {
                            // A missing resource leaves barlow null even if an earlier weight was
                            // already added, so Family falls back to Segoe UI.
                            return;
                        }
                        var data = new byte[stream.Length];
                        stream.Read(data, 0, data.Length);
                        // The block is never freed because GDI+ and the GDI font table keep using
                        // it while the process runs.
                        var unmanaged = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(data.Length);
                        System.Runtime.InteropServices.Marshal.Copy(data, 0, unmanaged, data.Length);
                        collection.AddMemoryFont(unmanaged, data.Length);
                        uint count;
                        NativeMethods.AddFontMemResourceEx(unmanaged, (uint)data.Length, System.IntPtr.Zero, out count);
                    }
                }
                // The family is read only after both weights are in, so Regular and Bold resolve
                // to the same family.
                barlow = collection.Families.Length > 0 ? collection.Families[0] : null;
            }
            catch
            {
                // Any failure while loading ends in the fallback instead of stopping the start of
                // the program.
                barlow = null;
            }
        }

        /// <summary>Fonte de texto da interface (SystemFonts + 1pt).</summary>
        public static Font Ui(FontStyle style = FontStyle.Regular) =>
            new Font(Family, System.Drawing.SystemFonts.MessageBoxFont.SizeInPoints + 1f, style, GraphicsUnit.Point);

        /// <summary>Fonte por tamanho exato (pixels).</summary>
        public static Font Create(float px, FontStyle style = FontStyle.Regular) =>
            new Font(Family, px, style, GraphicsUnit.Pixel);

        /// <summary>
        /// Fonte adequada ao texto: Barlow para texto em alfabeto latino,
        /// Segoe UI para o resto.
        /// </summary>
        public static Font ForText(string text, float px, FontStyle style) =>
            barlow != null && IsLatin(text)
                ? new Font(barlow, px, style, GraphicsUnit.Pixel)
                : new Font(Fallback, px, style, GraphicsUnit.Pixel);

        /// <summary>
        /// True se o texto é todo de alfabeto latino: até 0x024F, o latim
        /// estendido adicional (0x1E00—0x1EFF) e a pontuação geral, sobrescritos
        /// e símbolos de moeda (0x2000—0x20CF).
        /// </summary>
        private static bool IsLatin(string text)
        {
            // Empty or null text counts as Latin, so it gets Barlow when Barlow is loaded.
            if (string.IsNullOrEmpty(text))
            {
                return true;
            }
            foreach (char c in text)
            {
                // Compares single UTF-16 units, so each half of a surrogate pair is above 0x20CF
                // and sends the text to Segoe UI.
                if (c > 0x024F && !(c >= 0x1E00 && c <= 0x1EFF) && !(c >= 0x2000 && c <= 0x20CF))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
