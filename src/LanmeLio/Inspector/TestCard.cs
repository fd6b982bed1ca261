using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Inspector
{
    /// <summary>A button that a test card shows under its body. A null Action does nothing.</summary>
    internal sealed class ButtonSpec
    {
        public ButtonSpec(string text, ButtonKind kind, string glyph, Action action)
        {
            Text = text;
            Kind = kind;
            Glyph = glyph;
            Action = action;
        }

        public string Text { get; private set; }
        public ButtonKind Kind { get; private set; }
        public string Glyph { get; private set; }
        public Action Action { get; private set; }
        public bool Disabled { get; set; }
    }

    /// <summary>
    /// A hands-on test shown as a card: the title, the instruction, a status line, the card's own
    /// body and a row of buttons, top to bottom. The card's height follows what is shown, and the
    /// board lays out again whenever that height changes.
    /// </summary>
    internal abstract class TestCard : CardBase
    {
        private readonly List<FlatButton> buttons = new List<FlatButton>();
        private string instruction, statusText;
        private Tone statusTone = Tone.Info;
        private bool statusBusy;

        protected TestCard(Theme t, string testId, string title) : base(t)
        {
            TestId = testId;
            Title = title;
        }

        public string TestId { get; private set; }
        public bool IsRunning { get; private set; }
        /// <summary>True while the test runs or is previewed.</summary>
        public bool Showing { get; private set; }
        public Inspection Context { get; private set; }
        public Action<TestResult> Completed { get; set; }
        public Action Cancelled { get; set; }

        /// <summary>The window the card is on, for dialogs.</summary>
        public IWin32Window Owner { get { return FindForm(); } }

        public string Instruction
        {
            get { return instruction; }
            set { if (instruction != value) { instruction = value; Changed(); } }
        }

        public string StatusText
        {
            get { return statusText; }
            set { if (statusText != value) { statusText = value; Changed(); } }
        }

        public Tone StatusTone
        {
            get { return statusTone; }
            set { statusTone = value; Invalidate(); }
        }

        /// <summary>Shows the busy mark before the status text.</summary>
        public bool StatusBusy
        {
            get { return statusBusy; }
            set { statusBusy = value; Invalidate(); }
        }

        /// <summary>Where PaintBody draws, in card coordinates.</summary>
        public Rectangle BodyRect { get { return Plan(Width).Body; } }

        public void Begin(Inspection context)
        {
            Context = context;
            Reset();
            IsRunning = true;
            Showing = true;
            OnBegin();
            Changed();
        }

        public void Preview(Inspection context)
        {
            Context = context;
            Reset();
            IsRunning = false;
            Showing = true;
            OnPreview();
            Changed();
        }

        public void Cancel() { Stop(); }

        protected void UserCancel() { Stop(); }

        private void Reset()
        {
            instruction = statusText = null;
            statusTone = Tone.Info;
            statusBusy = false;
        }

        private void Stop()
        {
            bool was = IsRunning;
            IsRunning = false;
            Showing = false;
            statusBusy = false;
            if (!was) { return; }
            OnStop();
            if (Cancelled != null) { Cancelled(); }
        }

        protected void Finish(CheckStatus status, string value, string detail)
        {
            if (!IsRunning) { return; }
            IsRunning = false;
            Showing = false;
            statusBusy = false;
            OnStop();
            TestResult r = new TestResult(status, value, detail);
            FillResult(r);
            if (Completed != null) { Completed(r); }
        }

        protected virtual void OnBegin() { }
        protected virtual void OnPreview() { }
        protected virtual void OnStop() { }
        protected virtual void FillResult(TestResult r) { }
        protected abstract int BodyHeight(int innerWidth);
        protected abstract void PaintBody(Graphics g, Rectangle r);

        /// <summary>Replaces the button row. The old buttons are disposed after the current event,
        /// because one of them may be the button being clicked.</summary>
        protected void SetButtons(params ButtonSpec[] specs)
        {
            foreach (FlatButton old in buttons)
            {
                Controls.Remove(old);
                if (IsHandleCreated && !IsDisposed) { BeginInvoke((MethodInvoker)old.Dispose); } else { old.Dispose(); }
            }
            buttons.Clear();
            foreach (ButtonSpec s in specs ?? new ButtonSpec[0])
            {
                FlatButton b = new FlatButton(T, s.Text, s.Kind, s.Glyph);
                b.Enabled = !s.Disabled;
                Action a = s.Action;
                b.Click += delegate { if (a != null) { a(); } };
                buttons.Add(b);
                Controls.Add(b);
            }
            Changed();
        }

        /// <summary>Parts may have moved or the height changed: the buttons follow and the board re-measures.</summary>
        private void Changed()
        {
            PlaceButtons();
            RequestLayout();
        }

        /// <summary>A checklist row: a green tick when done, an indigo ring when current, else grey.</summary>
        protected void PaintStep(Graphics g, int x, int y, int width, bool done, bool current, string text)
        {
            float s = T.F(18);
            int lineH = Ui.Measure("Ag", T.Body).Height;
            RectangleF r = new RectangleF(x + T.F(1), y + (lineH - s) / 2f, s, s);
            if (done) { Ui.StatusIcon(g, Tone.Good, r); }
            else
            {
                Ui.Stroke(g, current ? Palette.Indigo : Palette.Faint, current ? T.F(2.5) : T.F(1.5), r, s / 2);
                if (current) { Ui.Dot(g, Palette.Indigo, r.X + s / 2, r.Y + s / 2, T.F(3.5)); }
            }
            Font f = current ? T.BodyBold : T.Body;
            Ui.TextFit(g, text, f, done ? Palette.Muted : Palette.Text, x + T.S(30), y, width - T.S(30));
        }

        private struct Parts
        {
            public int Instruction, Status, Buttons, Height;
            public Rectangle Body;
        }

        /// <summary>Where each part goes at this width; a part not shown takes no room.</summary>
        private Parts Plan(int width)
        {
            Parts p = new Parts();
            int inner = Math.Max(1, width - 2 * Pad), y = Pad + TitleHeight - T.S(4);
            p.Instruction = y;
            if (!string.IsNullOrEmpty(instruction)) { y += Ui.WrapHeight(instruction, T.Body, inner) + T.S(12); }
            p.Status = y;
            if (!string.IsNullOrEmpty(statusText)) { y += Ui.WrapHeight(statusText, T.BodyBold, inner - T.S(28)) + T.S(14); }
            int bh = BodyHeight(inner);
            p.Body = new Rectangle(Pad, y + T.S(2), inner, Math.Max(0, bh));
            if (bh > 0) { y += bh + T.S(18); }
            p.Buttons = y;
            if (buttons.Count > 0) { y += buttons[0].Height + T.S(8); }
            p.Height = y + Pad - T.S(8);
            return p;
        }

        private void PlaceButtons()
        {
            int x = Pad, y = Plan(Width).Buttons;
            foreach (FlatButton b in buttons)
            {
                b.Location = new Point(x, y);
                x += b.Width + T.S(10);
            }
        }

        protected override int MeasureHeight(int width) { return Plan(width).Height; }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            PlaceButtons();
        }

        protected override void PaintCard(Graphics g)
        {
            PaintTitle(g, IsRunning ? "Running" : null);
            Parts p = Plan(Width);
            int inner = Width - 2 * Pad;
            Ui.Wrap(g, instruction, T.Body, Palette.Muted, new Rectangle(Pad, p.Instruction, inner, 0));
            if (!string.IsNullOrEmpty(statusText))
            {
                int lineH = Ui.Measure("Ag", T.BodyBold).Height;
                float s = T.F(18), cy = p.Status + lineH / 2f;
                if (statusBusy)
                {
                    Ui.Dot(g, Palette.IndigoSoft, Pad + s / 2, cy, s / 2);
                    Ui.Dot(g, Palette.Indigo, Pad + s / 2, cy, T.F(4.5));
                }
                else { Ui.StatusIcon(g, statusTone, new RectangleF(Pad, cy - s / 2, s, s)); }
                Color ink = statusTone == Tone.Neutral ? Palette.Muted : (statusTone == Tone.Info ? Palette.Text : Palette.Ink(statusTone));
                Ui.Wrap(g, statusText, T.BodyBold, ink, new Rectangle(Pad + T.S(28), p.Status, inner - T.S(28), 0));
            }
            if (p.Body.Height > 0) { PaintBody(g, p.Body); }
        }
    }
}
