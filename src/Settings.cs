using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace ZalteVan
{
    /// <summary>
    /// Escolhas do usuário (cor, traço, estilos, texto, formato, pasta e atalhos),
    /// num arquivo texto <c>chave=valor</c> em ApplicationData\ZalteVan.
    /// </summary>
    internal sealed class Settings
    {
        public Color Color = Color.FromArgb(255, 59, 48);
        public int WidthLevel = 1;
        public ArrowStyle ArrowStyle = ArrowStyle.Filled;
        public HighlightStyle HighlightStyle = HighlightStyle.Marker;
        public bool TextBold;
        public bool TextUnderline;
        public int TextSize = 1;
        public string Format = "png";
        public string SaveFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        public Keys CaptureHotkey = Keys.Snapshot;
        public Keys ScrollCaptureHotkey = Keys.Control | Keys.Snapshot;

        // Read on every call, so the folder follows the environment the program runs in.
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalteVan", "settings.txt");

        /// <summary>Lê o arquivo; o que faltar ou não for entendido fica no padrão.</summary>
        public static Settings Load()
        {
            var s = new Settings();
            if (!File.Exists(FilePath))
            {
                return s;
            }
            foreach (string line in File.ReadAllLines(FilePath))
            {
                int eq = line.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                string value = line.Substring(eq + 1).Trim();
                switch (line.Substring(0, eq).Trim())
                {
                    case "Color":
                        int argb;
                        if (int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out argb))
                        {
                            s.Color = Color.FromArgb(argb);
                        }
                        break;
                    case "WidthLevel":
                        s.WidthLevel = Parse(value, s.WidthLevel);
                        break;
                    case "ArrowStyle":
                        s.ArrowStyle = ParseEnum(value, s.ArrowStyle);
                        break;
                    case "HighlightStyle":
                        s.HighlightStyle = ParseEnum(value, s.HighlightStyle);
                        break;
                    case "TextBold":
                        s.TextBold = value == bool.TrueString;
                        break;
                    case "TextUnderline":
                        s.TextUnderline = value == bool.TrueString;
                        break;
                    case "TextSize":
                        s.TextSize = Parse(value, s.TextSize);
                        break;
                    case "Format":
                        s.Format = value;
                        break;
                    case "SaveFolder":
                        s.SaveFolder = value;
                        break;
                    case "CaptureHotkey":
                        s.CaptureHotkey = ParseEnum(value, s.CaptureHotkey);
                        break;
                    case "ScrollCaptureHotkey":
                        s.ScrollCaptureHotkey = ParseEnum(value, s.ScrollCaptureHotkey);
                        break;
                }
            }
            return s;
        }

        private static int Parse(string value, int fallback) =>
            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : fallback;

        private static T ParseEnum<T>(string value, T fallback) where T : struct =>
            Enum.TryParse(value, out T e) ? e : fallback;

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, new[]
            {
                "Color=" + Color.ToArgb().ToString("X8", CultureInfo.InvariantCulture),
                "WidthLevel=" + WidthLevel.ToString(CultureInfo.InvariantCulture),
                "ArrowStyle=" + ArrowStyle,
                "HighlightStyle=" + HighlightStyle,
                "TextBold=" + TextBold,
                "TextUnderline=" + TextUnderline,
                "TextSize=" + TextSize.ToString(CultureInfo.InvariantCulture),
                "Format=" + Format,
                "SaveFolder=" + SaveFolder,
                "CaptureHotkey=" + CaptureHotkey,
                "ScrollCaptureHotkey=" + ScrollCaptureHotkey
            });
        }
    }
}
