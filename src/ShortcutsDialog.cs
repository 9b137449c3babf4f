using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteVan
{
    /// <summary>
    /// Diálogo "Atalhos": um campo por atalho global. OK só fecha com todos os
    /// valores aceitos por Hotkeys.Validate; aí grava as configurações.
    /// </summary>
    internal sealed class ShortcutsDialog : Form
    {
        private readonly Settings settings;
        private readonly HotkeyBox capture = new HotkeyBox();
        private readonly HotkeyBox scrollCapture = new HotkeyBox();
        private readonly Label captureError = ErrorLabel();
        private readonly Label scrollCaptureError = ErrorLabel();

        public ShortcutsDialog(Settings settings)
        {
            this.settings = settings;
            capture.Value = settings.CaptureHotkey;
            scrollCapture.Value = settings.ScrollCaptureHotkey;

            Text = "Atalhos — " + AppInfo.Name;
            Font = Fonts.Ui();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            var grid = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, Dock = DockStyle.Fill };
            AddRow(grid, "Capturar", capture, captureError);
            AddRow(grid, "Captura com rolagem", scrollCapture, scrollCaptureError);

            var ok = new Button { Text = "OK", AutoSize = true };
            var cancel = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
            ok.Click += Accept;
            var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            grid.Controls.Add(buttons, 0, 2);
            grid.SetColumnSpan(buttons, 3);
            Controls.Add(grid);
            CancelButton = cancel;
        }

        private static Label ErrorLabel() =>
            new Label { AutoSize = true, ForeColor = Color.Firebrick, MaximumSize = new Size(260, 0), Anchor = AnchorStyles.Left };

        private static void AddRow(TableLayoutPanel grid, string name, HotkeyBox box, Label error)
        {
            box.Width = 200;
            grid.Controls.Add(new Label { Text = name, AutoSize = true, Anchor = AnchorStyles.Left });
            grid.Controls.Add(box);
            grid.Controls.Add(error);
        }

        private void Accept(object sender, EventArgs e)
        {
            // Both fields are checked, so each refused value shows its message at once.
            bool captureOk = Check(capture, captureError);
            bool scrollCaptureOk = Check(scrollCapture, scrollCaptureError);
            if (!captureOk || !scrollCaptureOk)
            {
                return;
            }
            settings.CaptureHotkey = capture.Value;
            settings.ScrollCaptureHotkey = scrollCapture.Value;
            settings.Save();
            DialogResult = DialogResult.OK;
        }

        private static bool Check(HotkeyBox box, Label error)
        {
            string message = Hotkeys.Validate(box.Value);
            error.Text = message == null ? "" : Hotkeys.Format(box.Value) + ": " + message;
            return message == null;
        }
    }
}
