/*
 * Shows a modal question and reports which button ended it, and runs a full-screen color test.
 * AskDialog.Show wraps a private AskForm, shows it over the owner's form and returns the index of
 * the Choice whose button closed it, or -1 for any other way out. AskForm does all layout once in
 * its constructor: wrapped title and text beside a status icon, an optional read-only monospace
 * details box, then the buttons in right-aligned rows. OnPaint later draws the icon and text into
 * the rectangles stored there. ScreenTestForm is a borderless, topmost form that steps through a
 * fixed list of colors on each click or key and records whether it reached the end.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Inspector
{
    /// <summary>One answer of an AskDialog. Run runs on click; KeepOpen keeps the dialog open.</summary>
    internal sealed class Choice
    {
        public Choice(string text, ButtonKind kind, string glyph = null)
        {
            Text = text;
            Kind = kind;
            Glyph = glyph;
        }

        public string Text { get; private set; }
        public ButtonKind Kind { get; private set; }
        public string Glyph { get; private set; }
        public bool KeepOpen { get; set; }
        public Action Run { get; set; }
    }

    /// <summary>A modal question: tone icon, title, text, optional details and one button per choice.</summary>
    internal static class AskDialog
    {
        /// <summary>Returns the index of the chosen Choice, or -1 when the dialog is closed.</summary>
        public static int Show(IWin32Window owner, Theme t, Tone tone, string title, string text, string details, params Choice[] choices)
        {
            // A null theme falls back to a new Theme and null choices to an empty array. With no
            // buttons the dialog can still be left with Esc or the close box, which gives -1.
            using (AskForm f = new AskForm(t ?? new Theme(), tone, title, text, details, choices ?? new Choice[0]))
            {
                // An owner that is a control resolves to its containing form. The dialog borrows
                // that form's caption so it reads as part of the same window, and uses the
                // question title when there is no form or its caption is empty.
                Form parent = owner as Form ?? (owner is Control ? ((Control)owner).FindForm() : null);
                f.Text = parent != null && parent.Text.Length > 0 ? parent.Text : title;
                if (owner != null) { f.ShowDialog(owner); } else { f.ShowDialog(); }
                // Result is read after ShowDialog returns but before the using block disposes the
                // form.
                return f.Result;
            }
        }

        private sealed class AskForm : Form
        {
            private readonly Theme t;
            private readonly Tone tone;
            private readonly string title, text;
            private readonly Font mono;
            private Rectangle titleRect, textRect;

            public AskForm(Theme t, Tone tone, string title, string text, string details, Choice[] choices)
            {
                this.t = t;
                this.tone = tone;
                this.title = title;
                this.text = text;
                // Result stays -1 unless a button without KeepOpen is clicked, so Esc, the close
                // box and Alt+F4 all report -1.
                Result = -1;
                // Every size below passes through t.S. With automatic scaling off, WinForms does
                // not resize the layout a second time.
                AutoScaleMode = AutoScaleMode.None;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterParent;
                MinimizeBox = MaximizeBox = false;
                ShowInTaskbar = false;
                KeyPreview = true;
                DoubleBuffered = true;
                BackColor = Palette.Card;
                Font = t.Body;

                int pad = t.S(24), w = t.S(details != null ? 660 : 520);
                // tx leaves room for the padding, the 36-unit icon and a 16-unit gap, and tw is
                // what remains before the right padding. If S returns its input: w=520 gives
                // tx=24+36+16=76 and tw=520-76-24=420. With details, w=660 gives tw=560.
                int tx = pad + t.S(36) + t.S(16), tw = w - tx - pad;
                titleRect = new Rectangle(tx, pad, tw, Ui.WrapHeight(title, t.CardTitle, tw));
                textRect = new Rectangle(tx, titleRect.Bottom + t.S(8), tw, Ui.WrapHeight(text, t.Body, tw));
                // Content below starts under the text or the icon, whichever ends lower, so a
                // one-line text cannot let the buttons overlap the icon.
                int y = Math.Max(textRect.Bottom, pad + t.S(36));
                if (details != null)
                {
                    // This font belongs to the form and is disposed in Dispose. It stays null when
                    // there are no details.
                    mono = new Font(FontFamily.GenericMonospace, 9f);
                    TextBox box = new TextBox
                    {
                        Multiline = true,
                        ReadOnly = true,
                        ScrollBars = ScrollBars.Vertical,
                        BorderStyle = BorderStyle.FixedSingle,
                        BackColor = Palette.Page,
                        Font = mono,
                        // The text box shows line breaks only as CR LF.
                        Text = details.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                        Bounds = new Rectangle(tx, y + t.S(16), tw, t.S(260)),
                    };
                    Controls.Add(box);
                    // Focus would select the whole text; the caret starts at the top instead.
                    Shown += delegate { box.Select(0, 0); };
                    y = box.Bottom;
                }
                y += t.S(24);

                // Buttons in the given order, right-aligned, wrapping onto more rows when needed.
                int right = w - pad, x = right, rowTop = y;
                // row holds every button at its choice index, and first is the index where the
                // current row starts.
                FlatButton[] row = new FlatButton[choices.Length];
                int first = 0;
                // The loop runs one pass past the last choice. On that pass b stays null, which
                // forces the final row to be placed.
                for (int i = 0; i <= choices.Length; i++)
                {
                    FlatButton b = null;
                    if (i < choices.Length)
                    {
                        Choice c = choices[i];
                        int index = i;
                        b = new FlatButton(t, c.Text, c.Kind, c.Glyph);
                        // c and index are declared inside the loop, so each handler keeps its own
                        // choice. Run fires before the KeepOpen check, so a KeepOpen choice runs
                        // its action and leaves the dialog open with Result unchanged.
                        b.Click += delegate
                        {
                            if (c.Run != null) { c.Run(); }
                            if (c.KeepOpen) { return; }
                            Result = index;
                            Close();
                        };
                        Controls.Add(b);
                        row[i] = b;
                    }
                    int used = 0;
                    for (int k = first; k < i; k++) { used += row[k].Width + t.S(10); }
                    // used is the width of the row so far, each button counted with its trailing
                    // 10-unit gap. The i > first test lets a single over-wide button still get a
                    // row of its own. Example with S as identity, w=520 and four 150-wide buttons:
                    // the limit is 472. At i=3, used=480, so the row closes with x=496-480+10=26,
                    // and the buttons land at 26, 186 and 346, the last ending at 496.
                    if (b == null || (i > first && used + b.Width > right - pad))
                    {
                        // Close the row: place its buttons so the last one ends at the right edge.
                        x = right - used + t.S(10);
                        for (int k = first; k < i; k++) { row[k].Location = new Point(x, rowTop); x += row[k].Width + t.S(10); }
                        if (b == null) { break; }
                        // The next row starts one button height plus a gap lower, beginning with
                        // the button that did not fit.
                        rowTop += b.Height + t.S(10);
                        first = i;
                    }
                }
                // rowTop is the top of the last row. Room for that row is added only when there
                // are buttons.
                ClientSize = new Size(w, rowTop + (choices.Length > 0 ? t.S(34) : 0) + pad);
            }

            public int Result { get; private set; }

            protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
            {
                // Esc is caught here rather than in a key event, so it closes the dialog even
                // while the details box has focus. Result stays -1.
                if (keyData == Keys.Escape) { Close(); return true; }
                return base.ProcessCmdKey(ref msg, keyData);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                int s = t.S(36);
                // The icon is centred on the first title line, using the height of "Ag" as that
                // line's height.
                Ui.StatusIcon(g, tone, new RectangleF(t.S(24), titleRect.Top + (Ui.Measure("Ag", t.CardTitle).Height - s) / 2f, s, s));
                Ui.Wrap(g, title, t.CardTitle, Palette.Text, titleRect);
                Ui.Wrap(g, text, t.Body, Palette.Muted, textRect);
            }

            protected override void Dispose(bool disposing)
            {
                // The monospace font is the only font this form creates.
                if (disposing && mono != null) { mono.Dispose(); }
                base.Dispose(disposing);
            }
        }
    }

    /// <summary>Full-screen colors, one after another, for spotting dead pixels and light bleed.</summary>
    internal sealed class ScreenTestForm : Form
    {
        /// <summary>
        /// Index 0 is shown from the start, and each Next call moves one step along this order.
        /// </summary>
        private static readonly Color[] Colors = { Color.Black, Color.White, Color.Red, Color.FromArgb(0, 255, 0), Color.Blue, Color.FromArgb(128, 128, 128) };
        private const string Hint = "Click or press a key for the next color · Esc to stop";
        private readonly Theme t;
        private int index;

        public ScreenTestForm(Theme t, Rectangle bounds)
        {
            this.t = t;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
            TopMost = true;
            ShowInTaskbar = false;
            KeyPreview = true;
            DoubleBuffered = true;
            BackColor = Colors[0];
        }

        /// <summary>True once every color was shown; false when stopped with Esc.</summary>
        public bool Completed { get; private set; }

        private void Next()
        {
            // With six colors, the sixth advance makes index 6, which closes the form with
            // Completed true.
            index++;
            if (index >= Colors.Length)
            {
                Completed = true;
                Close();
                return;
            }
            BackColor = Colors[index];
            Invalidate();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Esc closes here without touching Completed, so a stopped test reports false.
            // OnKeyDown also skips Escape, so Esc never counts as an advance.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode != Keys.Escape) { Next(); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Next();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The weighted sum is brightness times 1000 on a 0–255 scale, compared against 140.
            // White gives 255000 and red 76245, so white gets dark ink and red gets light ink.
            // Pure green gives 149685, so it gets dark ink. The gray gives 128000, so it gets
            // light ink.
            Color c = BackColor;
            // Dark text on light colors, light text on dark ones.
            Color ink = c.R * 299 + c.G * 587 + c.B * 114 > 140000 ? Color.FromArgb(80, 80, 80) : Color.FromArgb(215, 215, 215);
            Size s = Ui.Measure(Hint, t.Small);
            // The hint is centred across the form, with its bottom 24 units above the bottom edge.
            Ui.TextAt(e.Graphics, Hint, t.Small, ink, (ClientSize.Width - s.Width) / 2, ClientSize.Height - s.Height - t.S(24));
        }
    }
}
