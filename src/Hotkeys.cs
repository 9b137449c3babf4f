using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace ZalteVan
{
    /// <summary>Formatação e validação de atalhos de teclado.</summary>
    internal static class Hotkeys
    {
        /// <summary>Bits de modificador do <c>RegisterHotKey</c>: <c>ALT=1</c> <c>CTRL=2</c> <c>SHIFT=4</c>.</summary>
        public static uint ToModifiers(Keys keys)
        {
            // Each flag is read on its own, so Ctrl+Shift gives 2 | 4 = 6.
            uint mods = 0;
            if ((keys & Keys.Control) != 0)
            {
                mods |= 2;
            }
            if ((keys & Keys.Shift) != 0)
            {
                mods |= 4;
            }
            if ((keys & Keys.Alt) != 0)
            {
                mods |= 1;
            }
            return mods;
        }

        /// <summary>Rótulo de um atalho: <c>Ctrl + Shift + S</c>.</summary>
        public static string Format(Keys keys)
        {
            // The low bits hold the key and the high bits hold the modifiers; only the key decides
            // whether there is a shortcut.
            Keys key = keys & Keys.KeyCode;
            if (key == Keys.None)
            {
                return "Nenhum";
            }
            // Modifiers always come in the order Ctrl, Shift, Alt, whatever order they were
            // pressed in.
            var parts = ModifierNames(keys);
            parts.Add(KeyName(key));
            return string.Join(" + ", parts.ToArray());
        }

        /// <summary>Rótulo parcial enquanto o usuário segura modificadores, sem tecla final: <c>Ctrl + Shift + …</c>.</summary>
        public static string FormatPartial(Keys keys)
        {
            var parts = ModifierNames(keys);
            parts.Add("…");
            return string.Join(" + ", parts.ToArray());
        }

        private static List<string> ModifierNames(Keys keys)
        {
            var parts = new List<string>();
            if ((keys & Keys.Control) != 0)
            {
                parts.Add("Ctrl");
            }
            if ((keys & Keys.Shift) != 0)
            {
                parts.Add("Shift");
            }
            if ((keys & Keys.Alt) != 0)
            {
                parts.Add("Alt");
            }
            return parts;
        }

        private static string KeyName(Keys key)
        {
            switch (key)
            {
                case Keys.Snapshot:
                    return "Print Screen";
                case Keys.Scroll:
                    return "Scroll Lock";
                case Keys.Prior:
                    return "Page Up";
                case Keys.Next:
                    return "Page Down";
                case Keys.Space:
                    return "Espaço";
                case Keys.Return:
                    return "Enter";
                case Keys.Back:
                    return "Backspace";
                default:
                    // D0..D9 are consecutive, so D7 - D0 gives 7 and the label is "7" rather than
                    // "D7".
                    if (key >= Keys.D0 && key <= Keys.D9)
                    {
                        return ((int)(key - Keys.D0)).ToString();
                    }
                    if (key >= Keys.NumPad0 && key <= Keys.NumPad9)
                    {
                        // NumPad3 is labelled "Num 3", so it stays distinct from the digit row.
                        return "Num " + (int)(key - Keys.NumPad0);
                    }
                    return key.ToString();
            }
        }

        /// <summary>
        /// Covers both the generic and the left/right codes, because ProcessCmdKey can report
        /// either.
        /// </summary>
        public static bool IsModifierKey(Keys key) =>
            key == Keys.ControlKey || key == Keys.ShiftKey || key == Keys.Menu ||
            key == Keys.LControlKey || key == Keys.RControlKey ||
            key == Keys.LShiftKey || key == Keys.RShiftKey ||
            key == Keys.LMenu || key == Keys.RMenu ||
            key == Keys.LWin || key == Keys.RWin;

        /// <summary>
        /// null se o atalho pode ser registrado. Teclas funcionais (Print Screen,
        /// Pause, Scroll Lock) e as F-keys dispensam modificador.
        /// </summary>
        public static string Validate(Keys keys)
        {
            Keys key = keys & Keys.KeyCode;
            if (key == Keys.None)
            {
                // No key means the shortcut is cleared, and that is a valid value.
                return null;
            }
            // Shift alone does not count, since Shift+letter is ordinary typing.
            bool hasModifier = (keys & (Keys.Control | Keys.Alt)) != 0;
            bool functional = key == Keys.Snapshot || key == Keys.Pause || key == Keys.Scroll ||
                              (key >= Keys.F1 && key <= Keys.F24);
            if (!hasModifier && !functional)
            {
                return "combine essa tecla com Ctrl ou Alt, para não atrapalhar a digitação.";
            }
            return null;
        }
    }

    /// <summary>
    /// Campo "toque para atribuir atalho". <c>ReadOnly</c> deixa o texto legível
    /// e não editável; a captura do atalho entra via override de
    /// <c>ProcessCmdKey</c>/<c>OnKeyUp</c>.
    /// </summary>
    internal sealed class HotkeyBox : TextBox
    {
        private Keys value;

        public HotkeyBox()
        {
            ReadOnly = true;
            BackColor = System.Drawing.SystemColors.Window;
            ShortcutsEnabled = false;
            TextAlign = HorizontalAlignment.Center;
            Cursor = Cursors.Hand;
        }

        public Keys Value
        {
            get => value;
            set
            {
                this.value = value;
                Text = Hotkeys.Format(value);
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            // Any modifier held makes Escape, Backspace and Delete become shortcuts themselves,
            // not editing commands.
            bool noModifiers = (keyData & Keys.Modifiers) == 0;
            // Tab é a navegação do form: o campo não a prende.
            if (key == Keys.Tab && (keyData & (Keys.Control | Keys.Alt)) == 0)
            {
                return base.ProcessCmdKey(ref msg, keyData);
            }
            if (Hotkeys.IsModifierKey(key))
            {
                // Only modifiers are held so far, so the label is shown without committing a
                // value.
                Text = Hotkeys.FormatPartial(keyData);
            }
            else if (noModifiers && key == Keys.Escape)
            {
                // Escape restores the label of the stored value and leaves the value unchanged.
                Text = Hotkeys.Format(value);
            }
            else if (noModifiers && (key == Keys.Back || key == Keys.Delete))
            {
                Value = Keys.None;
            }
            else
            {
                // Stored without calling Validate; the caller has to check the result before
                // registering it.
                Value = keyData;
            }
            // Returning true also keeps the TextBox from handling Ctrl+A and similar keys.
            return true; // o atalho é consumido aqui, sem vazar para o form.
        }

        // Print Screen não chega ao ProcessCmdKey: captura-se por OnKeyUp.
        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Snapshot)
            {
                Value = e.KeyData;
            }
            else if (Hotkeys.IsModifierKey(e.KeyCode))
            {
                // Releasing a modifier without a final key puts back the label of the stored
                // value.
                Text = Hotkeys.Format(value);
            }
            base.OnKeyUp(e);
        }

        protected override void OnGotFocus(System.EventArgs e)
        {
            base.OnGotFocus(e);
            // Putting the caret at the end clears any selection focus would have made.
            SelectionStart = TextLength; // sem barra azul de seleção.
        }

        protected override void OnLeave(System.EventArgs e)
        {
            // Leaving the field discards a partial "…" label.
            Text = Hotkeys.Format(value);
            base.OnLeave(e);
        }
    }

    /// <summary>
    /// Janela de mensagens que recebe <c>WM_HOTKEY</c>. O handle é criado no
    /// construtor (no Windows com <c>hWndParent = HWND_MESSAGE</c>), então os atalhos podem
    /// ser registrados antes de qualquer Form abrir.
    /// </summary>
    internal sealed class HotkeyWindow : NativeWindow, IDisposable
    {
        // Mono can neither make a message-only window nor destroy a bare NativeWindow's handle.
        private static readonly bool Mono = Type.GetType("Mono.Runtime") != null;

        private readonly List<int> ids = new List<int>();

        /// <summary>Chamado na thread de UI (a da mensagem) com o id do atalho.</summary>
        public event Action<int> Pressed;

        public HotkeyWindow()
        {
            // HWND_MESSAGE makes a message-only window that receives WM_HOTKEY but is never shown.
            // Under Mono a parentless window that is never shown does the same; it needs a caption.
            CreateHandle(Mono ? new CreateParams { Caption = "" } : new CreateParams { Parent = new System.IntPtr(-3) /* HWND_MESSAGE */ });
        }

        /// <summary>Registra o atalho; false, sem registrar nada, se o sistema recusar (já em uso).</summary>
        public bool Register(int id, Keys keys)
        {
            Keys key = keys & Keys.KeyCode;
            if (key == Keys.None)
            {
                return false;
            }
            // MOD_NOREPEAT keeps a held key from firing the shortcut again and again.
            uint mods = Hotkeys.ToModifiers(keys) | NativeMethods.MOD_NOREPEAT;
            if (!NativeMethods.RegisterHotKey(Handle, id, mods, (uint)key))
            {
                return false;
            }
            // Only ids that registered go into the list, so UnregisterAll never frees an id it
            // does not own.
            ids.Add(id);
            return true;
        }

        public void UnregisterAll()
        {
            foreach (var id in ids)
            {
                NativeMethods.UnregisterHotKey(Handle, id);
            }
            ids.Clear();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == NativeMethods.WM_HOTKEY)
            {
                // For WM_HOTKEY, WParam carries the id given to Register.
                Pressed?.Invoke(m.WParam.ToInt32());
            }
            base.WndProc(ref m);
        }

        public void Dispose()
        {
            // Unregistering comes before DestroyHandle because the ids are bound to this handle.
            UnregisterAll();
            if (!Mono)
            {
                DestroyHandle();
            }
        }
    }
}
