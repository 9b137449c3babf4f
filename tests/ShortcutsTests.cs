/*
 * Tests the shortcut code end to end: HotkeyWindow raising Pressed for a registered global key,
 * Hotkeys.Validate choosing which keys may stand alone, HotkeyBox turning keys into a value,
 * ShortcutsDialog refusing or saving values, and the tray menu's update item. Real key events are
 * faked through XTest, so a running X display with libX11 and libXtst is needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZalteVan.Tests
{
    public class ShortcutsTests
    {
        /// <summary>
        /// ProcessCmdKey is protected, so it is invoked by reflection with an empty Message to feed
        /// the box a key combination as if typed.
        /// </summary>
        private static void Press(HotkeyBox box, Keys keys)
        {
            typeof(HotkeyBox).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(box, new object[] { new Message(), keys });
        }

        /// <summary>
        /// Relies on the boxes sitting in the dialog's first child, capture box first and scroll
        /// capture box second, as the OK test's saved values confirm.
        /// </summary>
        private static HotkeyBox[] Boxes(ShortcutsDialog dialog) =>
            dialog.Controls[0].Controls.OfType<HotkeyBox>().ToArray();

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(string name);

        [DllImport("libX11.so.6")]
        private static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);

        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        [DllImport("libXtst.so.6")]
        private static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, int isPress, UIntPtr delay);

        // Presses and releases Print Screen on the test's display, then lets the messages arrive.
        private static void PressPrintScreen()
        {
            IntPtr display = XOpenDisplay(null);
            byte code = XKeysymToKeycode(display, new IntPtr(0xFF61) /* XK_Print */);
            // 1 presses and 0 releases the key; the zero delay sends each event at once.
            XTestFakeKeyEvent(display, code, 1, UIntPtr.Zero);
            XTestFakeKeyEvent(display, code, 0, UIntPtr.Zero);
            XCloseDisplay(display);
            // The hotkey arrives as a window message, so messages are pumped for about one second
            // (20 × 50 ms) before the caller asserts.
            for (int i = 0; i < 20; i++)
            {
                Thread.Sleep(50);
                Application.DoEvents();
            }
        }

        [Fact]
        public void PrintScreenRaisesTheRegisteredIdUntilUnregistered()
        {
            using (var hotkeys = new HotkeyWindow())
            {
                var pressed = new List<int>();
                hotkeys.Pressed += pressed.Add;
                Assert.True(hotkeys.Register(1, Keys.Snapshot));
                PressPrintScreen();
                Assert.Equal(new[] { 1 }, pressed);

                // After UnregisterAll the second press must add nothing, leaving only the id from
                // the first press.
                hotkeys.UnregisterAll();
                PressPrintScreen();
                Assert.Equal(new[] { 1 }, pressed);
            }
        }

        [Fact]
        public void ValidateRefusesPlainTypingKeysOnly()
        {
            // A non-null result is the refusal: of these cases, only a letter alone or with just
            // Shift is refused.
            Assert.NotNull(Hotkeys.Validate(Keys.A));
            Assert.NotNull(Hotkeys.Validate(Keys.Shift | Keys.A));
            Assert.Null(Hotkeys.Validate(Keys.F5));
            Assert.Null(Hotkeys.Validate(Keys.Snapshot));
            Assert.Null(Hotkeys.Validate(Keys.Control | Keys.A));
            Assert.Null(Hotkeys.Validate(Keys.Alt | Keys.D1));
            Assert.Null(Hotkeys.Validate(Keys.None));
        }

        [Fact]
        public void HotkeyBoxShowsHeldModifiersRestoresOnEscapeClearsOnBackspaceAndTakesPrintScreenOnKeyUp()
        {
            using (var dialog = new ShortcutsDialog(new Settings()))
            {
                HotkeyBox box = Boxes(dialog)[0];
                // Holding Ctrl alone arrives as ControlKey plus the Control flag, which the box
                // shows as an unfinished combination.
                Press(box, Keys.ControlKey | Keys.Control);
                Assert.Equal("Ctrl + …", box.Text);
                // Escape drops the unfinished combination and shows the box's starting value, the
                // default Print Screen.
                Press(box, Keys.Escape);
                Assert.Equal("Print Screen", box.Text);
                Press(box, Keys.Back);
                Assert.Equal(Keys.None, box.Value);
                Assert.Equal("Nenhum", box.Text);
                // Print Screen is fed through the protected OnKeyUp instead of Press and must
                // still become the value.
                typeof(HotkeyBox).GetMethod("OnKeyUp", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(box, new object[] { new KeyEventArgs(Keys.Snapshot) });
                Assert.Equal(Keys.Snapshot, box.Value);
            }
        }

        [Fact]
        public void OkKeepsTheDialogAndSettingsWhileAValueIsRefusedThenSavesTheValues()
        {
            var settings = new Settings();
            using (var dialog = new ShortcutsDialog(settings))
            {
                // Shown first because Button.PerformClick does nothing while the button cannot be
                // selected, as on a hidden form.
                dialog.Show();
                HotkeyBox[] boxes = Boxes(dialog);
                Button ok = dialog.Controls[0].Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "OK");
                Press(boxes[0], Keys.Control | Keys.Shift | Keys.A);
                // The plain letter is refused, so OK must leave DialogResult at None, keep the
                // settings object unchanged and show a label naming the refused key.
                Press(boxes[1], Keys.A);
                ok.PerformClick();
                Assert.Equal(DialogResult.None, dialog.DialogResult);
                Assert.Equal(Keys.Snapshot, settings.CaptureHotkey);
                Assert.Contains(dialog.Controls[0].Controls.OfType<Label>(), l => l.Text.StartsWith("A: combine"));

                // Clearing the box to None makes both values valid, so OK now closes the dialog
                // and writes both hotkeys to the file Load reads back.
                Press(boxes[1], Keys.Back);
                ok.PerformClick();
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                Assert.Equal(Keys.Control | Keys.Shift | Keys.A, Settings.Load().CaptureHotkey);
                Assert.Equal(Keys.None, Settings.Load().ScrollCaptureHotkey);
            }
        }

        [Fact]
        public void UpdateCheckItemHandsTheVersionedAddressToTheBrowser()
        {
            string log = System.Environment.GetEnvironmentVariable("XDG_OPEN_LOG");
            // The variable names a file that receives the address handed to the browser opener;
            // deleting it first leaves only this click's address.
            File.Delete(log);
            ToolStripItem item = Program.CreateMenu(new Settings(), null, () => { }).Items.Cast<ToolStripItem>()
                .Single(i => i.Text == "Verificar atualizações");
            item.PerformClick();
            // The opener runs apart from the test, so the file is polled for up to five seconds
            // (50 × 100 ms).
            for (int i = 0; i < 50 && !File.Exists(log); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal("https://screenshots.example/zaltevan/?verificar=1.0.0", File.ReadAllText(log).Trim());
        }
    }
}
