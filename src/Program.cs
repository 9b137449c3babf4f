using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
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

            var hotkeys = new HotkeyWindow();
            RegisterHotkeys(hotkeys, settings);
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

            var tray = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = AppInfo.Name + " " + AppInfo.Version,
                Visible = true
            };
            tray.ContextMenuStrip = CreateMenu(settings, hotkeys, () =>
            {
                tray.Visible = false;
                tray.Dispose();
                hotkeys.Dispose();
                Application.Exit();
            });
            Application.Run();
        }

        /// <summary>Menu da bandeja.</summary>
        internal static ContextMenuStrip CreateMenu(Settings settings, HotkeyWindow hotkeys, Action exit)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Capturar", null, (s, e) => Capture(settings));
            menu.Items.Add("Captura com rolagem", null, (s, e) => StartScrollCapture(settings));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Atalhos…", null, (s, e) => EditShortcuts(settings, hotkeys));
            menu.Items.Add("Site do ZalteVan", null, (s, e) => OpenInBrowser(AppInfo.WebsiteUrl));
            menu.Items.Add("Verificar atualizações", null, (s, e) => OpenInBrowser(AppInfo.UpdateCheckUrl));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Sair", null, (s, e) => exit());
            return menu;
        }

        private static void OpenInBrowser(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch (Win32Exception)
            {
                // Mono 6.8 finds xdg-open for an address but never runs it; named, it runs.
                Process.Start("xdg-open", url);
            }
        }

        /// <summary>Registra de novo os atalhos das configurações; devolve os que o sistema recusou.</summary>
        private static List<Keys> RegisterHotkeys(HotkeyWindow hotkeys, Settings settings)
        {
            var refused = new List<Keys>();
            hotkeys.UnregisterAll();
            var shortcuts = new[] { (CaptureHotkeyId, settings.CaptureHotkey), (ScrollCaptureHotkeyId, settings.ScrollCaptureHotkey) };
            foreach (var (id, keys) in shortcuts)
            {
                // No key is a cleared shortcut: nothing to register.
                if ((keys & Keys.KeyCode) != Keys.None && !hotkeys.Register(id, keys))
                {
                    refused.Add(keys);
                }
            }
            return refused;
        }

        private static void EditShortcuts(Settings settings, HotkeyWindow hotkeys)
        {
            using (var dialog = new ShortcutsDialog(settings))
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
            }
            List<Keys> refused = RegisterHotkeys(hotkeys, settings);
            if (refused.Count > 0)
            {
                MessageBox.Show("Atalho já usado por outro programa: " + string.Join(", ", refused.Select(Hotkeys.Format)) + ".",
                    AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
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
