/*
 * Shows a frozen screenshot full-screen and dimmed, lets the user drag out a region, and either
 * hands that region back in screen coordinates through RegionChosen (ScrollSelect mode) or lets
 * the user annotate it and copy, save or print the rendered result (Edit mode). The mouse handlers
 * run a small state machine held in drag: OnMouseDown picks the mode, OnMouseMove updates sel or
 * the annotation in progress, and OnMouseUp finishes it. BuildToolbars recomputes every button and
 * its Bounds from sel, tool and settings, and hit testing reads those Bounds, so it is rerun
 * whenever any of these change. Text is edited through one TextBox laid over the annotation, and
 * CommitText is called before most other actions so that at most one editor exists. OnPaint
 * redraws the whole client area from the bitmaps on each Invalidate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace ZalteVan {
    enum CaptureFormMode {
        Edit,          // capturar e editar
        ScrollSelect   // apenas escolher a região (para a captura com rolagem)
    }

    sealed class CaptureForm : Form {
        /// <summary>
        /// The undimmed capture; the inside of the selection and the final output are both drawn
        /// from it.
        /// </summary>
        private readonly Bitmap source;
        /// <summary>
        /// A copy of source with a translucent black layer over it, built once in the constructor
        /// so each paint only blits it as the background outside the selection.
        /// </summary>
        private readonly Bitmap dimmed;
        /// <summary>
        /// Screen rectangle the form covers; client coordinates are screen coordinates minus its X
        /// and Y, and the code converts in both directions with Offset.
        /// </summary>
        private readonly Rectangle screenBounds;
        private readonly Settings settings;
        /// <summary>
        /// Finished annotations in the order they were added; Undo removes from the end and TextAt
        /// takes the last match.
        /// </summary>
        private readonly List<Annotation> annotations = new List<Annotation>();
        private readonly CaptureFormMode mode;
        private readonly float scale;
        private readonly Font uiFont;

        /// <summary>
        /// Selection in client coordinates; during a NewSelection drag it changes on every move
        /// while hasSel is still false.
        /// </summary>
        private Rectangle sel;
        private bool hasSel;
        private Tool tool = Tool.None;
        /// <summary>
        /// Annotation being dragged out; it joins annotations only on mouse up, and only if it is
        /// not empty.
        /// </summary>
        private Annotation drawing;
        private DragMode drag = DragMode.None;
        private Point dragStart;
        /// <summary>
        /// Snapshot of sel taken at mouse down, so Move and Resize apply the total mouse offset to
        /// it and do not accumulate rounding.
        /// </summary>
        private Rectangle selAtDragStart;
        /// <summary>
        /// Index into HandlePoints for the handle being dragged, or -1.
        /// </summary>
        private int resizeHandle = -1;
        /// <summary>
        /// Toolbar backgrounds; clicks inside them that miss a button are ignored and do not start
        /// a selection or drawing.
        /// </summary>
        private Rectangle vbarRect, hbarRect;
        private readonly List<ToolButton> buttons = new List<ToolButton>();
        /// <summary>
        /// X centres of the separator lines in the horizontal bar.
        /// </summary>
        private readonly List<int> separators = new List<int>();
        private ToolButton hover;
        /// <summary>
        /// editor and editing are set together in BeginEdit and cleared together in CommitText.
        /// </summary>
        private TextBox editor;
        private TextAnnotation editing;

        private static readonly Color[] Palette = { Color.FromArgb(255, 59, 48), Color.FromArgb(255, 149, 0),
            Color.FromArgb(255, 204, 0), Color.FromArgb(52, 199, 89), Color.FromArgb(0, 122, 255),
            Color.FromArgb(175, 82, 222), Color.FromArgb(28, 28, 30), Color.FromArgb(255, 255, 255) };
        /// <summary>
        /// Indexed by settings.TextSize after clamping; values are multiplied by scale before use.
        /// </summary>
        private static readonly float[] FontSizes = { 14, 18, 24, 32, 44 };
        /// <summary>
        /// Indexed by settings.WidthLevel after clamping, in the same order as the three width
        /// buttons.
        /// </summary>
        private static readonly float[] StrokeWidths = { 2, 4, 7 };

        private enum DragMode { None, NewSelection, Move, Resize, Draw }

        /// <summary>
        /// Raised once, from OnMouseUp after the form has been closed, with the region already
        /// converted to screen coordinates.
        /// </summary>
        public event Action<Rectangle> RegionChosen;   // na captura com rolagem

        public CaptureForm(Bitmap screenshot, Rectangle bounds, Settings settings,
                           CaptureFormMode mode = CaptureFormMode.Edit, Rectangle? initialSelection = null) {
            this.mode = mode;
            this.source = screenshot;
            this.screenBounds = bounds;
            this.settings = settings;

            // The display's horizontal DPI divided by 96 scales every UI measure; at 144 DPI scale
            // is 1.5.
            using (Graphics probe = Graphics.FromHwnd(IntPtr.Zero)) scale = probe.DpiX / 96f;
            uiFont = Fonts.Create(13f * scale, FontStyle.Regular);

            // The premultiplied-alpha format is used for the background that OnPaint copies on
            // every repaint.
            dimmed = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(dimmed))
            using (SolidBrush mask = new SolidBrush(Color.FromArgb(110, 0, 0, 0))) {
                Rectangle full = new Rectangle(Point.Empty, source.Size);
                // Rectangles are given explicitly in pixels, so the copy is 1:1 whatever
                // resolution the screenshot bitmap reports.
                g.DrawImage(source, full, full, GraphicsUnit.Pixel);
                g.FillRectangle(mask, full);
            }

            Text = "ZalteVan";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            // Bounds is set to the full capture area, which can start at negative coordinates when
            // a monitor lies left of or above the primary one.
            Bounds = bounds;
            TopMost = true;
            ShowInTaskbar = false;
            KeyPreview = true;
            Cursor = Cursors.Cross;
            // Opaque together with UserPaint means no background erase; OnPaint covers every pixel
            // itself, and double buffering keeps the repaints from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);

            // A preset selection is used only in Edit mode; it is taken in client coordinates and
            // clipped to the form, and if nothing is left hasSel stays false and BuildToolbars
            // leaves the bars empty.
            if (initialSelection.HasValue && mode == CaptureFormMode.Edit) {
                sel = Rectangle.Intersect(initialSelection.Value, new Rectangle(Point.Empty, bounds.Size));
                hasSel = sel.Width > 0 && sel.Height > 0;
                BuildToolbars();
            }
        }

        /// <summary>
        /// Scales a layout measure and rounds to whole pixels; at scale 1.5, S(30) is 45.
        /// </summary>
        private int S(float v) { return (int)Math.Round(v * scale); }

        // ---------------- ciclo de vida ----------------
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // The full bounds are applied again once the window exists, and the form is pushed to
            // the foreground so Escape and the shortcuts reach it without a first click.
            Bounds = screenBounds;
            Activate();
            NativeMethods.SetForegroundWindow(Handle);
            Focus();
        }

        /// <summary>
        /// Settings are saved on every close, so colour, width and style choices persist. The
        /// source bitmap is owned and disposed here, and text still being edited is committed so
        /// the editor's font is disposed too.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) {
            CommitText();
            settings.Save();
            base.OnFormClosed(e);
            source.Dispose();
            // dimmed and uiFont were created in the constructor and belong to this form as well.
            dimmed.Dispose();
            uiFont.Dispose();
        }

        // ---------------- mouse ----------------
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);

            // Right click commits text being edited; otherwise it closes the form only before any
            // selection exists, so with a selection it does nothing.
            if (e.Button == MouseButtons.Right) {
                if (editor != null) CommitText();
                else if (!hasSel && drag == DragMode.None) Close();
                return;
            }
            if (e.Button != MouseButtons.Left) return;

            // Toolbar buttons are tested before anything else, so a button drawn inside the
            // selection still takes the click.
            ToolButton btn = ButtonAt(e.Location);
            if (btn != null) {
                btn.Click();
                // Copy, save, print and close buttons may have closed the form, so nothing else
                // may touch it.
                if (IsDisposed) return;
                // Options shown depend on tool and settings (choosing the marker highlight style
                // adds width buttons, for example), so the bars are rebuilt after every click.
                BuildToolbars(); Invalidate();
                if (editor != null) editor.Focus();      // os botões de formato não devem tirar o foco do texto
                return;
            }
            if (hasSel && (vbarRect.Contains(e.Location) || hbarRect.Contains(e.Location))) return;

            // With the Text tool a click on existing text edits it, a click on empty space inside
            // the selection starts new text, and a click outside only commits the current edit.
            if (hasSel && tool == Tool.Text) {
                TextAnnotation t = TextAt(e.Location);
                if (t != null && t == editing) return;            // clique dentro do texto que se edita
                CommitText();
                if (t != null) BeginEdit(t, false);
                else if (sel.Contains(e.Location)) BeginEdit(NewText(e.Location), true);
                return;
            }

            // Every other click path finishes text editing first so the editor never survives a
            // change of mode.
            CommitText();
            if (!hasSel) { StartNewSelection(e.Location); return; }

            if (tool == Tool.None) {
                // Handles are tested before the interior because they straddle the border and
                // their hit squares reach inside it.
                int handle = HandleAt(e.Location);
                if (handle >= 0) {
                    drag = DragMode.Resize; resizeHandle = handle; dragStart = e.Location;
                    selAtDragStart = sel; return;
                }
                if (sel.Contains(e.Location)) {
                    drag = DragMode.Move; dragStart = e.Location; selAtDragStart = sel; return;
                }
                // fora da área selecionada, sem ferramenta escolhida: reabre a seleção
                if (annotations.Count == 0) StartNewSelection(e.Location);
            }
            else {
                // Drawing starts only inside the selection, and ClampToSel keeps later points
                // there too.
                if (!sel.Contains(e.Location)) return;
                drawing = CreateAnnotation(e.Location);
                drag = DragMode.Draw;
                Invalidate();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            switch (drag) {
                case DragMode.NewSelection: {
                    Point p = ClampToClient(e.Location);
                    // Normalises the corners so dragging up or left works: start (100,100) and
                    // pointer (40,60) give X 40, Y 60, width 60, height 40.
                    sel = Rectangle.FromLTRB(Math.Min(dragStart.X, p.X), Math.Min(dragStart.Y, p.Y),
                                             Math.Max(dragStart.X, p.X), Math.Max(dragStart.Y, p.Y));
                    Invalidate();
                    break;
                }
                case DragMode.Move: {
                    Rectangle r = selAtDragStart;
                    r.Offset(e.X - dragStart.X, e.Y - dragStart.Y);
                    // Keeps the moved selection inside the client area by limiting its left and
                    // top edges; its size does not change.
                    r.X = Renderer.Clamp(r.X, 0, ClientSize.Width - r.Width);
                    r.Y = Renderer.Clamp(r.Y, 0, ClientSize.Height - r.Height);
                    sel = r;
                    BuildToolbars();
                    Invalidate();
                    break;
                }
                case DragMode.Resize: {
                    sel = ResizeRect(selAtDragStart, resizeHandle, e.X - dragStart.X, e.Y - dragStart.Y);
                    BuildToolbars();
                    Invalidate();
                    break;
                }
                case DragMode.Draw: {
                    // Points are clamped to the selection so a shape cannot extend past what is
                    // rendered.
                    drawing.Update(ClampToSel(e.Location));
                    Invalidate();
                    break;
                }
                default: {
                    ToolButton b = ButtonAt(e.Location);
                    // Repaints only when the hovered button changes, which shows or hides its
                    // highlight and tooltip.
                    if (!ReferenceEquals(b, hover)) { hover = b; Invalidate(); }
                    UpdateCursor(e.Location, b);
                    break;
                }
            }
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            DragMode was = drag;
            // drag is reset before the switch so the cursor update and repaint below see the
            // finished state.
            drag = DragMode.None;

            switch (was) {
                case DragMode.NewSelection:
                    // Under 5 pixels in either direction counts as a click and selects the whole
                    // monitor under the pointer.
                    if (sel.Width < 5 || sel.Height < 5) {
                        // clique sem arrastar: captura o monitor (da tela) onde o clique aconteceu
                        Rectangle shot = Screen.FromPoint(PointToScreen(e.Location)).Bounds;
                        // Monitor bounds are in screen coordinates; subtracting the form's origin
                        // converts them to client coordinates before clipping to the form.
                        shot.Offset(-screenBounds.X, -screenBounds.Y);
                        sel = Rectangle.Intersect(shot, ClientRectangle);
                    }
                    if (mode == CaptureFormMode.ScrollSelect) {
                        Rectangle chosen = sel;
                        // Converted back to screen coordinates, since listeners work outside this
                        // form.
                        chosen.Offset(screenBounds.X, screenBounds.Y);
                        // The form is closed (and its bitmaps disposed) before listeners run;
                        // chosen is a value copy so it stays valid.
                        Close();
                        RegionChosen?.Invoke(chosen);
                        return;
                    }
                    hasSel = true;
                    BuildToolbars();
                    break;
                case DragMode.Draw:
                    // A plain click with a drawing tool gives an empty annotation, which is
                    // dropped here.
                    if (drawing != null && !drawing.IsEmpty) annotations.Add(drawing);
                    drawing = null;
                    break;
                case DragMode.Move:
                case DragMode.Resize:
                    BuildToolbars();
                    break;
            }
            UpdateCursor(e.Location, ButtonAt(e.Location));
            Invalidate();
        }

        /// <summary>
        /// Toolbar buttons and bar rectangles are emptied so nothing on screen can be clicked while
        /// the new region is dragged out.
        /// </summary>
        private void StartNewSelection(Point p) {
            hasSel = false;
            drag = DragMode.NewSelection;
            dragStart = p;
            sel = new Rectangle(p, Size.Empty);
            buttons.Clear(); separators.Clear();
            hover = null;
            vbarRect = hbarRect = Rectangle.Empty;
            Invalidate();
        }

        /// <summary>
        /// Picks the cursor by priority: button, bar background, no selection, then the current
        /// tool's rules for handles, interior and outside.
        /// </summary>
        private void UpdateCursor(Point p, ToolButton button) {
            Cursor c;
            if (button != null) c = Cursors.Hand;
            else if (hasSel && (vbarRect.Contains(p) || hbarRect.Contains(p))) c = Cursors.Default;
            else if (!hasSel) c = Cursors.Cross;
            else if (tool == Tool.None) {
                int h = HandleAt(p);
                // Outside the selection the crosshair shows only while a click there would start a
                // new selection, which OnMouseDown allows only with no annotations.
                c = h >= 0 ? HandleCursor(h) : sel.Contains(p) ? Cursors.SizeAll
                    : (annotations.Count == 0 ? Cursors.Cross : Cursors.Default);
            }
            else if (tool == Tool.Text) c = TextAt(p) != null ? Cursors.Hand : (sel.Contains(p) ? Cursors.IBeam : Cursors.Default);
            else c = sel.Contains(p) ? Cursors.Cross : Cursors.Default;
            // Assigning only on change avoids resetting the cursor on every mouse move.
            if (Cursor != c) Cursor = c;
        }

        // ---------------- teclado ----------------
        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);

            // While text is edited, Escape and Ctrl+Enter commit instead of closing; with
            // KeyPreview the form sees keys first, and unhandled ones go on to the TextBox.
            if (editor != null) {
                bool handled = true;
                if (e.KeyCode == Keys.Escape || (e.KeyCode == Keys.Enter && e.Control)) CommitText();
                else if (e.Control && e.KeyCode == Keys.B) ToggleBold();
                else if (e.Control && e.KeyCode == Keys.U) ToggleUnderline();
                else handled = false;                     // o resto vai para o texto
                if (handled) { e.Handled = e.SuppressKeyPress = true; Invalidate(); }
                return;
            }

            if (e.KeyCode == Keys.Escape) { Close(); return; }
            // Shortcuts need a selection and the Ctrl key; all of them act on the selected region.
            if (!hasSel || !e.Control) return;

            switch (e.KeyCode) {
                case Keys.C: CopyAndClose(); break;
                case Keys.S: SaveImage(); break;
                case Keys.P: PrintImage(); break;
                case Keys.Z: Undo(); break;
                // Other Ctrl combinations are left unhandled so they keep their normal effect.
                default: return;
            }
            e.Handled = e.SuppressKeyPress = true;
        }

        // ---------------- ferramentas ----------------
        private Annotation CreateAnnotation(Point p) {
            Color color = settings.Color;
            // Width level is clamped before indexing; level 1 at scale 1.25 gives 4 × 1.25 = 5
            // pixels.
            float width = StrokeWidths[Renderer.Clamp(settings.WidthLevel, 0, StrokeWidths.Length - 1)] * scale;
            switch (tool) {
                case Tool.Pen:
                    return new FreehandAnnotation(p) { Color = color, Width = width };
                case Tool.Line:
                    return new ShapeAnnotation(ShapeKind.Line, p) { Color = color, Width = width };
                case Tool.Arrow:
                    return new ShapeAnnotation(ShapeKind.Arrow, p) { Color = color, Width = width, ArrowStyle = settings.ArrowStyle };
                case Tool.Rectangle:
                    return new ShapeAnnotation(ShapeKind.Rectangle, p) { Color = color, Width = width };
                case Tool.Ellipse:
                    return new ShapeAnnotation(ShapeKind.Ellipse, p) { Color = color, Width = width };
                case Tool.Pixelate:
                    // Pixelate ignores colour and width level and uses its own fixed width scaled
                    // for DPI.
                    return new ShapeAnnotation(ShapeKind.Pixelate, p) { Width = 10f * scale };
                case Tool.Highlight:
                    switch (settings.HighlightStyle) {
                        case HighlightStyle.Box:
                            // Box highlight takes the colour but no stroke width, and Spotlight
                            // takes neither.
                            return new ShapeAnnotation(ShapeKind.HighlightBox, p) { Color = color };
                        case HighlightStyle.Spotlight:
                            return new ShapeAnnotation(ShapeKind.Spotlight, p);
                        default:
                            // Marker is the fallback style: a freehand stroke four times the
                            // chosen width with the Marker flag set.
                            return new FreehandAnnotation(p) { Color = color, Width = width * 4f, Marker = true };
                    }
                default:
                    // Tool.None and Tool.Text return null; OnMouseDown never reaches this for
                    // either, because Text is handled earlier and None takes the selection branch.
                    return null;
            }
        }

        private void SelectTool(Tool t) {
            CommitText();
            // Choosing the active tool again turns it off, which brings back the move and resize
            // handles.
            tool = tool == t ? Tool.None : t;
        }

        private void SetColor(Color c) {
            settings.Color = c;
            // For text the chosen colour is the background; the text itself is drawn white, so the
            // editor box is recoloured to match.
            if (editing != null) { editing.Back = c; editor.BackColor = c; }
        }

        private void PickColor() {
            using (ColorDialog dlg = new ColorDialog()) {
                dlg.Color = settings.Color;
                dlg.FullOpen = true;
                dlg.AnyColor = true;
                // The colour changes only when the dialog is confirmed.
                if (dlg.ShowDialog(this) == DialogResult.OK) SetColor(dlg.Color);
            }
        }

        private void Undo() {
            // Committing first closes any open editor before the last annotation is removed.
            CommitText();
            if (annotations.Count > 0) { annotations.RemoveAt(annotations.Count - 1); Invalidate(); }
        }

        // ---------------- texto ----------------
        private TextAnnotation NewText(Point p) {
            return new TextAnnotation {
                Location = ClampToSel(p), Back = settings.Color,
                Bold = settings.TextBold, Underline = settings.TextUnderline,
                FontPx = FontSizes[Renderer.Clamp(settings.TextSize, 0, FontSizes.Length - 1)] * scale
            };
        }

        private TextAnnotation TextAt(Point p) {
            // When text boxes overlap, the one added latest wins.
            return annotations.OfType<TextAnnotation>().LastOrDefault(t => t.Bounds.Contains(p));
        }

        private void BeginEdit(TextAnnotation t, bool isNew) {
            // Any other open edit is committed first, so only one editor ever exists.
            CommitText();
            editing = t;
            t.Editing = true;
            // New text is added at once so it is drawn and hit-tested while typed; CommitText
            // removes it again if it ends blank.
            if (isNew) annotations.Add(t);

            editor = new TextBox {
                Multiline = true, AcceptsReturn = true, WordWrap = false, ScrollBars = ScrollBars.None,
                BorderStyle = BorderStyle.None, ForeColor = Color.White, BackColor = t.Back,
                Font = t.CreateFont(), Text = t.Text
            };
            Controls.Add(editor);
            NativeMethods.SendMessage(editor.Handle, 0xD3,
                                      (IntPtr)(1 | 2), IntPtr.Zero);     // sem margens internas
            // Each keystroke copies the text into the annotation so its Bounds grow, then lays the
            // editor out again over the new bounds.
            editor.TextChanged += (s, e) => {
                if (editing == null) return;
                editing.Text = editor.Text;
                // A throwaway font from the annotation is compared with the editor's by family
                // name, and the editor font is replaced only when they differ.
                using (Font f = editing.CreateFont()) if (f.Name != editor.Font.Name) RefreshEditorFont();
                LayoutEditor();
                Invalidate();
            };
            LayoutEditor();
            editor.Focus();
            // Puts the caret at the end so typing continues an existing text.
            editor.SelectionStart = editor.TextLength;
            BuildToolbars();
            Invalidate();
        }

        private void LayoutEditor() {
            if (editor == null) return;
            Rectangle b = editing.Bounds;
            int pad = editing.Pad;
            // The editor sits inside the annotation, inset by its padding on every side: bounds
            // (100,50,200,40) with pad 6 give (106,56,188,28).
            editor.Bounds = new Rectangle(b.X + pad, b.Y + pad, b.Width - 2 * pad, b.Height - 2 * pad);
        }

        private void CommitText() {
            if (editor == null) return;
            TextAnnotation t = editing;
            TextBox box = editor;
            // Both fields are cleared before the box is touched, so the TextChanged handler and
            // any nested CommitText call see no edit in progress.
            editing = null; editor = null;
            t.Text = box.Text;
            t.Editing = false;
            Controls.Remove(box);
            // The editor's font came from CreateFont and is owned here, so it is disposed
            // explicitly after the box.
            Font f = box.Font;
            box.Dispose();
            f.Dispose();
            // Blank or whitespace-only text is discarded rather than kept as an empty box.
            if (string.IsNullOrWhiteSpace(t.Text)) annotations.Remove(t);
            // Focus returns to the form so shortcuts work again.
            Focus();
            Invalidate();
        }

        private void RefreshEditorFont() {
            if (editor == null) return;
            Font old = editor.Font;
            // The new font is assigned before the old one is disposed, so the editor never holds a
            // disposed font.
            editor.Font = editing.CreateFont();
            old.Dispose();
            LayoutEditor();
        }

        private void ToggleBold() {
            // While editing, the flag changes on that text and becomes the default for new text;
            // otherwise only the default changes.
            if (editing != null) { editing.Bold = !editing.Bold; settings.TextBold = editing.Bold; RefreshEditorFont(); }
            else settings.TextBold = !settings.TextBold;
        }

        private void ToggleUnderline() {
            if (editing != null) { editing.Underline = !editing.Underline; settings.TextUnderline = editing.Underline; RefreshEditorFont(); }
            else settings.TextUnderline = !settings.TextUnderline;
        }

        private void ChangeFontSize(int delta) {
            // The size index stays within FontSizes; index 4 plus one stays 4.
            settings.TextSize = Renderer.Clamp(settings.TextSize + delta, 0, FontSizes.Length - 1);
            if (editing != null) {
                editing.FontPx = FontSizes[settings.TextSize] * scale;
                RefreshEditorFont();
            }
        }

        // ---------------- renderização / saída ----------------
        private Bitmap RenderSelection() {
            // Commits text first so an open editor's content is included and no annotation is
            // still marked as editing.
            CommitText();
            // A 24-bit output has no alpha channel, and the fixed 96 DPI keeps the reported
            // resolution the same on every display.
            Bitmap result = new Bitmap(sel.Width, sel.Height, PixelFormat.Format24bppRgb);
            result.SetResolution(96f, 96f);
            using (Graphics g = Graphics.FromImage(result)) {
                // The translation puts the selection's top-left at the bitmap origin, so scene
                // coordinates can stay in client space.
                g.TranslateTransform(-sel.X, -sel.Y);
                g.SetClip(sel);
                Renderer.DrawScene(g, source, sel, annotations);
            }
            return result;
        }

        private void CopyAndClose() {
            using (Bitmap img = RenderSelection()) {
                // The form closes only when the copy succeeds; the rendered bitmap is disposed
                // either way.
                if (ImageActions.Copy(img)) Close();
                else MessageBox.Show(this, "Não foi possível copiar para a área de transferência.", "ZalteVan");
            }
        }

        private void SaveImage() {
            using (Bitmap img = RenderSelection()) {
                // If saving fails or the dialog is cancelled, the form stays open with the work
                // intact.
                if (ImageActions.Save(this, img, settings)) Close();
            }
        }

        private void PrintImage() {
            using (Bitmap img = RenderSelection()) {
                if (ImageActions.Print(this, img)) Close();
            }
        }

        // ---------------- barras ----------------
        private static ToolButton Option(string icon, string tip, Func<bool> active, Action click) {
            return new ToolButton { Icon = icon, Tip = tip, Active = active, Click = click };
        }

        private void BuildToolbars() {
            buttons.Clear();
            separators.Clear();
            hover = null;
            if (!hasSel) { vbarRect = hbarRect = Rectangle.Empty; return; }

            // At scale 1 buttons are 30 pixels with 4 of padding, so the tool column is 38 wide
            // and 8 × 30 + 8 = 248 high.
            int size = S(30), pad = S(4), gap = S(6);
            int sepWidth = S(9);

            // coluna de ferramentas, à direita da seleção
            (Tool tool, string icon, string tip)[] tools = {
                (Tool.Pen, "pen", "Lápis"), (Tool.Line, "line", "Linha"),
                (Tool.Arrow, "arrow", "Seta"), (Tool.Rectangle, "rect", "Retângulo"),
                (Tool.Ellipse, "ellipse", "Elipse"), (Tool.Highlight, "highlight", "Realce"),
                (Tool.Text, "text", "Texto"), (Tool.Pixelate, "pixelate", "Pixelar (esconder dados)")
            };
            int vw = size + 2 * pad, vh = tools.Length * size + 2 * pad;
            int vx = sel.Right + gap;
            // The tool column goes right of the selection, else left of it, else inside its right
            // edge when neither side has room.
            if (vx + vw > ClientSize.Width) vx = sel.Left - gap - vw;
            if (vx < 0) vx = sel.Right - vw - gap;             // seleção cobre o monitor: desenha dentro dela
            int vy = Renderer.Clamp(sel.Top, 0, Math.Max(0, ClientSize.Height - vh));
            vbarRect = new Rectangle(vx, vy, vw, vh);
            for (int i = 0; i < tools.Length; i++) {
                Tool t = tools[i].tool;
                buttons.Add(new ToolButton {
                    Bounds = new Rectangle(vx + pad, vy + pad + i * size, size, size),
                    Icon = tools[i].icon, Tip = tools[i].tip,
                    Active = () => tool == t, Click = () => SelectTool(t)
                });
            }

            // faixa horizontal abaixo da seleção: opções da ferramenta, paleta e ações
            List<ToolButton> items = new List<ToolButton>();
            AddToolOptions(items);
            // A null entry marks a separator, not a button.
            if (items.Count > 0) items.Add(null);
            foreach (Color c in Palette) {
                // Each lambda needs its own copy of the loop colour.
                Color cc = c;
                items.Add(new ToolButton {
                    Swatch = cc, Tip = tool == Tool.Text ? "Cor do fundo do texto" : "Cor",
                    Active = () => settings.Color.ToArgb() == cc.ToArgb(), Click = () => SetColor(cc)
                });
            }
            items.Add(Option("palette", "Mais cores…", null, PickColor));
            items.Add(null);
            items.Add(Option("undo", "Desfazer (Ctrl+Z)", null, Undo));
            items.Add(Option("copy", "Copiar (Ctrl+C)", null, CopyAndClose));
            items.Add(Option("save", "Salvar (Ctrl+S)", null, SaveImage));
            items.Add(Option("print", "Imprimir (Ctrl+P)", null, PrintImage));
            items.Add(Option("close", "Fechar (Esc)", null, Close));

            // Width is padding plus one button size per item and one separator width per null;
            // with no tool there are 14 buttons and 1 separator, so 8 + 420 + 9 = 437 at scale 1.
            int hw = 2 * pad + items.Sum(it => it == null ? sepWidth : size);
            int hh = size + 2 * pad;
            int hy = sel.Bottom + gap;
            // The option bar goes below the selection, else above it, else inside its bottom edge;
            // horizontally it lines up with the selection's right edge.
            if (hy + hh > ClientSize.Height) hy = sel.Top - gap - hh;
            if (hy < 0) hy = sel.Bottom - gap - hh;
            int hx = Renderer.Clamp(sel.Right - hw, 0, Math.Max(0, ClientSize.Width - hw));
            hbarRect = new Rectangle(hx, hy, hw, hh);
            // If the two bars overlap, the horizontal one moves left of the tool column, stopping
            // at the form edge.
            if (hbarRect.IntersectsWith(vbarRect)) hbarRect.X = Math.Max(0, vbarRect.Left - gap - hw);

            int bx = hbarRect.X + pad;
            foreach (ToolButton it in items) {
                // The separator line is drawn at the middle of its slot.
                if (it == null) { separators.Add(bx + sepWidth / 2); bx += sepWidth; continue; }
                it.Bounds = new Rectangle(bx, hbarRect.Y + pad, size, size);
                buttons.Add(it);
                bx += size;
            }
        }

        private void AddToolOptions(List<ToolButton> items) {
            switch (tool) {
                case Tool.Pen:
                case Tool.Line:
                case Tool.Rectangle:
                case Tool.Ellipse:
                    AddWidthOptions(items);
                    break;
                case Tool.Arrow:
                    items.Add(Option("arrow-filled", "Seta cheia", () => settings.ArrowStyle == ArrowStyle.Filled, () => settings.ArrowStyle = ArrowStyle.Filled));
                    items.Add(Option("arrow-open", "Seta aberta", () => settings.ArrowStyle == ArrowStyle.Open, () => settings.ArrowStyle = ArrowStyle.Open));
                    items.Add(Option("arrow-double", "Seta dupla", () => settings.ArrowStyle == ArrowStyle.Double, () => settings.ArrowStyle = ArrowStyle.Double));
                    items.Add(null);
                    AddWidthOptions(items);
                    break;
                case Tool.Highlight:
                    items.Add(Option("hl-marker", "Marca-texto", () => settings.HighlightStyle == HighlightStyle.Marker, () => settings.HighlightStyle = HighlightStyle.Marker));
                    items.Add(Option("hl-box", "Caixa de realce", () => settings.HighlightStyle == HighlightStyle.Box, () => settings.HighlightStyle = HighlightStyle.Box));
                    items.Add(Option("hl-spot", "Holofote (escurece o resto)", () => settings.HighlightStyle == HighlightStyle.Spotlight, () => settings.HighlightStyle = HighlightStyle.Spotlight));
                    // Width buttons appear only for the marker style, the one highlight style that
                    // uses a stroke width.
                    if (settings.HighlightStyle == HighlightStyle.Marker) {
                        items.Add(null);
                        AddWidthOptions(items);
                    }
                    break;
                case Tool.Text:
                    // Bold and underline show the state of the text being edited, or the default
                    // for new text when none is.
                    items.Add(Option("bold", "Negrito (Ctrl+B)", () => editing != null ? editing.Bold : settings.TextBold, ToggleBold));
                    items.Add(Option("underline", "Sublinhado (Ctrl+U)", () => editing != null ? editing.Underline : settings.TextUnderline, ToggleUnderline));
                    items.Add(Option("font-smaller", "Diminuir texto", null, () => ChangeFontSize(-1)));
                    items.Add(Option("font-larger", "Aumentar texto", null, () => ChangeFontSize(1)));
                    break;
            }
        }

        private void AddWidthOptions(List<ToolButton> items) {
            string[] names = { "Traço fino", "Traço médio", "Traço grosso" };
            for (int i = 0; i < names.Length; i++) {
                int level = i;
                // Icon names w1 to w3 follow the level index.
                items.Add(Option("w" + (level + 1), names[level], () => settings.WidthLevel == level, () => settings.WidthLevel = level));
            }
        }

        private ToolButton ButtonAt(Point p) {
            // Returns the first hit in list order, so the tool column wins over the option bar.
            foreach (ToolButton b in buttons) if (b.Bounds.Contains(p)) return b;
            return null;
        }

        // ---------------- alças de redimensionamento ----------------
        private Point[] HandlePoints() {
            // Handles run clockwise from the top-left corner: corners at even indexes, edge
            // midpoints at odd ones; ResizeRect and HandleCursor rely on this order.
            int mx = sel.Left + sel.Width / 2, my = sel.Top + sel.Height / 2;
            return new[] {
                new Point(sel.Left, sel.Top), new Point(mx, sel.Top), new Point(sel.Right, sel.Top),
                new Point(sel.Right, my), new Point(sel.Right, sel.Bottom), new Point(mx, sel.Bottom),
                new Point(sel.Left, sel.Bottom), new Point(sel.Left, my)
            };
        }

        private int HandleAt(Point p) {
            int r = S(7);
            Point[] hp = HandlePoints();
            for (int i = 0; i < hp.Length; i++)
                if (Math.Abs(p.X - hp[i].X) <= r && Math.Abs(p.Y - hp[i].Y) <= r) return i;
            return -1;
        }

        private static Cursor HandleCursor(int handle) {
            // Opposite handles are four indexes apart and share a cursor, so 0 and 4 give the
            // diagonal NWSE cursor and 3 and 7 the horizontal one.
            switch (handle % 4) {
                case 0: return Cursors.SizeNWSE;
                case 1: return Cursors.SizeNS;
                case 2: return Cursors.SizeNESW;
                default: return Cursors.SizeWE;
            }
        }

        private Rectangle ResizeRect(Rectangle r, int handle, int dx, int dy) {
            int left = r.Left, top = r.Top, right = r.Right, bottom = r.Bottom;
            // Handles on the left side move the left edge; the three lines below do the same for
            // the right, top and bottom.
            if (handle == 0 || handle == 6 || handle == 7) left += dx;
            if (handle == 2 || handle == 3 || handle == 4) right += dx;
            if (handle == 0 || handle == 1 || handle == 2) top += dy;
            if (handle == 4 || handle == 5 || handle == 6) bottom += dy;
            // Normalising lets a handle be dragged past the opposite edge: width 100 at X 10,
            // bottom-right dragged 130 left, gives edges -20 and 10, and clipping to the form
            // leaves X 0 width 10.
            Rectangle n = Rectangle.FromLTRB(Math.Min(left, right), Math.Min(top, bottom),
                                             Math.Max(left, right), Math.Max(top, bottom));
            n.Intersect(ClientRectangle);
            // Width and height are kept at least one pixel so later rendering never gets an empty
            // rectangle.
            if (n.Width < 1) n.Width = 1;
            if (n.Height < 1) n.Height = 1;
            return n;
        }

        private Point ClampToClient(Point p) {
            // The bound is inclusive of ClientSize so a drag can reach the far edge and include
            // the last column and row.
            return new Point(Renderer.Clamp(p.X, 0, ClientSize.Width), Renderer.Clamp(p.Y, 0, ClientSize.Height));
        }

        private Point ClampToSel(Point p) {
            // Clamps to Right-1 and Bottom-1 so points land on pixels inside the selection.
            return new Point(Renderer.Clamp(p.X, sel.Left, sel.Right - 1), Renderer.Clamp(p.Y, sel.Top, sel.Bottom - 1));
        }

        // ---------------- pintura ----------------
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Rectangle full = new Rectangle(Point.Empty, source.Size);
            // SourceCopy overwrites instead of blending, which the Opaque style needs since
            // nothing erased the background.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.DrawImage(dimmed, full, full, GraphicsUnit.Pixel);
            g.CompositingMode = CompositingMode.SourceOver;

            // Before any selection exists only the dimmed screen and the hint are shown.
            if (!(hasSel || drag == DragMode.NewSelection)) {
                DrawHint(g);
                // libgdiplus (Mono) may still hold queued drawing when the double buffer is copied
                // to the window, which would then show the previous frame.
                g.Flush();
                return;
            }

            // a seleção, desenhada nítida e sobre o fundo escurecido
            if (sel.Width > 0 && sel.Height > 0) {
                GraphicsState state = g.Save();
                g.SetClip(sel);
                // The stroke being dragged is shown by drawing from a temporary list, leaving
                // annotations unchanged until mouse up.
                List<Annotation> shown = drawing == null ? annotations
                    : annotations.Concat(new[] { drawing }).ToList();
                Renderer.DrawScene(g, source, sel, shown);
                g.Restore(state);
            }
            DrawSelectionFrame(g);
            DrawSizeLabel(g);

            if (hasSel) DrawToolbars(g);
            g.Flush();
        }

        private void DrawHint(Graphics g) {
            Rectangle screenMonitor = Screen.PrimaryScreen.Bounds;
            // The hint is centred on the primary monitor, converted from screen to client
            // coordinates.
            screenMonitor.Offset(-screenBounds.X, -screenBounds.Y);
            string hint = mode == CaptureFormMode.ScrollSelect
                ? "Captura com rolagem: selecione a área que rola (ex.: a página no navegador)   •   Esc para sair"
                : "Arraste para selecionar uma área   •   Clique para o monitor inteiro   •   Esc para sair";
            Size s = TextRenderer.MeasureText(hint, uiFont);
            Rectangle box = new Rectangle(screenMonitor.X + (screenMonitor.Width - s.Width) / 2 - S(14),
                                          screenMonitor.Y + (screenMonitor.Height - s.Height) / 2 - S(9),
                                          s.Width + S(28), s.Height + S(18));
            DrawLabel(g, box, hint);
        }

        private void DrawSizeLabel(Graphics g) {
            if (sel.Width <= 0 || sel.Height <= 0) return;
            string text = string.Format("{0} × {1}", sel.Width, sel.Height);
            Size s = TextRenderer.MeasureText(text, uiFont);
            int w = s.Width + S(12), h = s.Height + S(6);
            int y = sel.Top - h - S(5);
            // If there is no room above the selection, the size label goes just inside its top
            // edge.
            if (y < 0) y = sel.Top + S(5);
            DrawLabel(g, new Rectangle(sel.Left, y, w, h), text);
        }

        private void DrawLabel(Graphics g, Rectangle box, string text) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath pill = Renderer.RoundedRect(box, S(5)))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(210, 20, 20, 20)))
                g.FillPath(fill, pill);
            TextRenderer.DrawText(g, text, uiFont, box, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        private void DrawSelectionFrame(Graphics g) {
            if (sel.Width <= 0 || sel.Height <= 0) return;
            g.SmoothingMode = SmoothingMode.None;
            // One pixel is taken off width and height because DrawRectangle covers width+1 pixels,
            // so the frame stays on the selection's outer pixels.
            Rectangle rect = new Rectangle(sel.X, sel.Y, sel.Width - 1, sel.Height - 1);
            using (Pen light = new Pen(Color.White)) g.DrawRectangle(light, rect);
            using (Pen dark = new Pen(Color.FromArgb(40, 40, 40))) {
                // A dark dashed line over a white one keeps the frame visible on both light and
                // dark content.
                dark.DashPattern = new[] { 4f, 4f };
                g.DrawRectangle(dark, rect);
            }
            // Handles are hidden while a new selection is still being dragged.
            if (drag == DragMode.NewSelection) return;
            int r = S(3);
            foreach (Point hp in HandlePoints()) {
                // Each handle is a square of odd size, 2r+1, centred on its point.
                Rectangle h = new Rectangle(hp.X - r, hp.Y - r, 2 * r + 1, 2 * r + 1);
                g.FillRectangle(Brushes.White, h);
                g.DrawRectangle(Pens.Black, h);
            }
        }

        private void DrawToolbars(Graphics g) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            DrawBar(g, vbarRect);
            DrawBar(g, hbarRect);
            using (Pen line = new Pen(Color.FromArgb(60, 0, 0, 0)))
                foreach (int sx in separators) g.DrawLine(line, sx, hbarRect.Top + S(8), sx, hbarRect.Bottom - S(8));

            Color accent = Color.FromArgb(10, 100, 216);
            foreach (ToolButton b in buttons) {
                bool active = b.Active != null && b.Active();
                bool over = ReferenceEquals(b, hover);
                if (b.Swatch != null) {
                    Rectangle r = Rectangle.Inflate(b.Bounds, -S(7), -S(7));
                    // A hovered swatch grows by one pixel; an active one gets a ring in the accent
                    // colour instead.
                    if (over && !active) r.Inflate(S(1), S(1));
                    using (SolidBrush sb = new SolidBrush(b.Swatch.Value)) g.FillEllipse(sb, r);
                    using (Pen edge = new Pen(Color.FromArgb(90, 0, 0, 0))) g.DrawEllipse(edge, r);
                    if (active) using (Pen ring = new Pen(accent, S(2))) g.DrawEllipse(ring, Rectangle.Inflate(r, S(3), S(3)));
                } else {
                    if (active || over) {
                        using (GraphicsPath face = Renderer.RoundedRect(Rectangle.Inflate(b.Bounds, -S(2), -S(2)), S(4)))
                        using (SolidBrush fill = new SolidBrush(active ? Color.FromArgb(214, 228, 255) : Color.FromArgb(232, 232, 232)))
                            g.FillPath(fill, face);
                    }
                    // The palette icon is drawn in the current colour so it also shows the active
                    // choice.
                    Color ink = b.Icon == "palette" ? settings.Color
                        : (active ? accent : Color.FromArgb(50, 50, 50));
                    Icons.Draw(g, b.Icon, Rectangle.Inflate(b.Bounds, -S(5), -S(5)), ink);
                }
            }
            // The tooltip is drawn last so it sits above both bars.
            if (hover != null && hover.Tip != null) DrawTooltip(g, hover);
        }

        private void DrawBar(Graphics g, Rectangle r) {
            using (GraphicsPath p = Renderer.RoundedRect(r, S(6)))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(250, 248, 248, 248)))
            using (Pen border = new Pen(Color.FromArgb(70, 0, 0, 0))) {
                g.FillPath(fill, p);
                g.DrawPath(border, p);
            }
        }

        private void DrawTooltip(Graphics g, ToolButton b) {
            Size s = TextRenderer.MeasureText(b.Tip, uiFont);
            int w = s.Width + S(12), h = s.Height + S(6);
            // The tooltip is centred under its button but shifted to stay within the form's width.
            int x = Renderer.Clamp(b.Bounds.X + b.Bounds.Width / 2 - w / 2, 0, Math.Max(0, ClientSize.Width - w));
            int y = b.Bounds.Bottom + S(8);
            // If it would fall off the bottom, it is placed above the button.
            if (y + h > ClientSize.Height) y = b.Bounds.Top - h - S(8);
            DrawLabel(g, new Rectangle(x, y, w, h), b.Tip);
        }
    }
}
