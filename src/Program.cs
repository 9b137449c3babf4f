using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteVan
{
    /// <summary>Início: ícone na bandeja, atalho global e a captura que os dois abrem.</summary>
    internal static class Program
    {
        private const int CaptureHotkeyId = 1;
        private const int ScrollCaptureHotkeyId = 2;

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Fonts.Load();
            Settings settings = Settings.Load();

            HotkeyWindow hotkeys = null;
            try
            {
                hotkeys = new HotkeyWindow();
                hotkeys.Register(CaptureHotkeyId, settings.CaptureHotkey);
                hotkeys.Register(ScrollCaptureHotkeyId, settings.ScrollCaptureHotkey);
                hotkeys.Pressed += id =>
                {
                    if (id == ScrollCaptureHotkeyId)
                    {
                        StartScrollCapture(settings);
                    }
                    else
                    {
                        Capture(settings);
                    }
                };
            }
            catch (Exception)
            {
                // Where no message-only window can be made (Mono), there are no global shortcuts
                // and the tray menu starts every capture.
                hotkeys = null;
            }

            var menu = new ContextMenuStrip();
            var tray = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = AppInfo.Name + " " + AppInfo.Version,
                ContextMenuStrip = menu,
                Visible = true
            };
            menu.Items.Add("Capturar", null, (s, e) => Capture(settings));
            menu.Items.Add("Captura com rolagem", null, (s, e) => StartScrollCapture(settings));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Sair", null, (s, e) =>
            {
                tray.Visible = false;
                tray.Dispose();
                hotkeys?.Dispose();
                Application.Exit();
            });
            Application.Run();
        }

        private static void StartScrollCapture(Settings settings)
        {
            Capture(settings, CaptureFormMode.ScrollSelect).RegionChosen += region => ScrollCapture.Run(region, settings);
        }

        /// <summary>Congela a tela virtual inteira e abre o overlay sobre ela; o form fica dono do bitmap.</summary>
        internal static CaptureForm Capture(Settings settings, CaptureFormMode mode = CaptureFormMode.Edit)
        {
            Rectangle bounds = SystemInformation.VirtualScreen;
            var shot = new Bitmap(bounds.Width, bounds.Height);
            using (Graphics g = Graphics.FromImage(shot))
            {
                g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            }
            var form = new CaptureForm(shot, bounds, settings, mode);
            form.Show();
            return form;
        }
    }
}
