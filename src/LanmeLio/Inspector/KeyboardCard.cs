using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Inspector
{
    // Keyboard test. The laptop keyboard is drawn as a grid of keys; each key turns green
    // the first time it is reported while the test runs, and shows bright while it is held
    // down. Done passes the test once every main key has been pressed; otherwise the user
    // can keep testing or record the missing keys as not working.
    //
    // The key reports come from a low-level keyboard hook; presses are only counted (and
    // swallowed) while the test window is the active window.
    sealed class KeyboardCard : TestCard
    {
        readonly KeyboardHook hook = new KeyboardHook();
        HashSet<int> pressed = new HashSet<int>();
        readonly HashSet<int> held = new HashSet<int>();
        List<int> dead = new List<int>();
        IntPtr window;
        // Start of the current Esc hold. The hook stops Esc from reaching the app while
        // keys are blocked, so the test finishes when Esc is held for a while instead of
        // with a button under the cursor.
        DateTime? escSince;
        bool finishing;         // hand-off to the main thread is already under way

        public KeyboardCard(Theme t) : base(t, "keyboard", "Keyboard test")
        {
            hook.Handler = OnKey;
        }

        // The result opens this card again: the same drawing, finished, with the
        // result's detail as the status.
        public void ShowResult(TestResult r)
        {
            // A null result or null lists give an empty map with nothing pressed or dead.
            pressed = r != null && r.PressedKeys != null
                ? new HashSet<int>(r.PressedKeys) : new HashSet<int>();
            dead = r != null && r.DeadKeys != null
                ? new List<int>(r.DeadKeys) : new List<int>();
            held.Clear();
            Title = "Keyboard map";
            Instruction = null;
            if (r == null) { StatusText = null; }
            else if (r.Status == CheckStatus.Pass) { StatusText = r.Detail; StatusTone = Tone.Good; }
            else if (r.Status == CheckStatus.Fail) { StatusText = r.Detail; StatusTone = Tone.Bad; }
            else { StatusText = r.Detail; StatusTone = Tone.Neutral; }
            Invalidate();
        }

        public Action RetestAction { get; set; }

        public void SetResultButtons()
        {
            SetButtons(new ButtonSpec("Test the keyboard again", ButtonKind.Secondary, "\uE72C",
                delegate { if (RetestAction != null) RetestAction(); }));
        }

        protected override void OnBegin()
        {
            Title = "Keyboard test";
            pressed = new HashSet<int>();
            dead = new List<int>();
            held.Clear();
            escSince = null;
            finishing = false;
            Form f = FindForm();
            // The window is captured once per run. If the form has no handle yet, it stays zero
            // and OnKey never counts a press.
            window = f != null && f.IsHandleCreated ? f.Handle : IntPtr.Zero;
            Instruction = "Press every key once. Keys turn green when they work. Shortcuts like Alt+Tab and the Windows key are blocked while the test runs. F-keys may need the Fn key. Click Done or hold Esc for 2 seconds when you're finished.";
            StatusTone = Tone.Info;
            StatusBusy = true;
            UpdateStatus();
            if (!hook.Install())
                Instruction = "Press every key once. (Some system keys can't be captured on this PC.) Click Done when you're finished.";
            SetButtons(
                new ButtonSpec("Done", ButtonKind.Primary, "\uE73E", Done),
                new ButtonSpec("Start over", ButtonKind.Secondary, "\uE72C",
                    delegate { pressed.Clear(); UpdateStatus(); Invalidate(); }),
                new ButtonSpec("Cancel", ButtonKind.Link, null, UserCancel));
        }

        // Designer mode: the card shows a test in progress, with part of the keys
        // already pressed and one held, without asking for any keys.
        protected override void OnPreview()
        {
            Title = "Keyboard test";
            dead = new List<int>();
            held.Clear();
            pressed = new HashSet<int>();
            var missing = new HashSet<string> { "A", "S", "D", "F", "G", "Caps Lock", "Left Shift",
                "Z", "X", "C", "Space", "Left Ctrl", "Left Alt", "Enter" };
            for (int i = 0; i < KeyboardLayout.Keys.Count; i++)
            {
                KeyDef k = KeyboardLayout.Keys[i];
                if (k.Undetectable) continue;
                // Y and X are in key units: keys between the first and the bottom row, the top-row
                // keys left of 7.0, and the named keys show as pressed.
                if (k.Y > 0.5 && k.Y < 2.9 || (k.Y < 0.5 && k.X < 7.0) || missing.Contains(k.Name))
                    pressed.Add(i);
            }
            held.Add(KeyboardLayout.IndexOf("H"));
            pressed.Add(KeyboardLayout.IndexOf("H"));
            Instruction = "Press every key once. Keys turn green when they work. Shortcuts like Alt+Tab and the Windows key are blocked while the test runs. F-keys may need the Fn key. Click Done or hold Esc for 2 seconds when you're finished.";
            StatusBusy = true; UpdateStatus();
            SetButtons(
                new ButtonSpec("Done", ButtonKind.Primary, "\uE73E", null),
                new ButtonSpec("Start over", ButtonKind.Secondary, "\uE72C", null),
                new ButtonSpec("Cancel", ButtonKind.Link, null, null));
        }

        protected override void OnStop()
        {
            // Stopping the hook ends the blocking of keys. Clearing held leaves no key bright in
            // the finished drawing.
            hook.Dispose();
            held.Clear();
            SetButtons();
        }

        protected override void FillResult(TestResult r)
        {
            // The result gets copies, so clearing or retesting later does not change a result that
            // has been recorded.
            r.PressedKeys = new HashSet<int>(pressed);
            r.DeadKeys = new List<int>(dead);
        }

        // How the keyboard is progressing. Finishing is always allowed.
        void UpdateStatus()
        {
            int required = KeyboardLayout.RequiredCount;
            int got = KeyboardLayout.Keys.Where((k, i) => k.Required && pressed.Contains(i)).Count();
            StatusText = got + " of " + required + " main keys work so far"
                + (got == required ? " — all main keys done!" : "");
            StatusTone = got == required ? Tone.Good : Tone.Info;
        }

        // Reports arrive from the hook: turn each into a key and light it up.
        // Returns true to swallow the press globally.
        bool OnKey(int vk, int scan, int flags, bool down)
        {
            if (!IsRunning || finishing) return false;
            // Bit 0x10 of the flags marks input injected by software; it is passed through
            // uncounted, so a key only turns green from the physical keyboard.
            if ((flags & 0x10) != 0) return false;   // injected: played down in software, not a keyboard
            // Only for presses made while this window is active; anything done elsewhere
            // must reach its real recipient untouched.
            if (window == IntPtr.Zero || NativeMethods.GetForegroundWindow() != window)
                return false;
            int i = Map(vk, scan, flags);
            if (i >= 0)
            {
                if (down)
                {
                    // Add is true only the first time a key is seen, so auto-repeat does not
                    // recount the status.
                    if (pressed.Add(i)) UpdateStatus();
                    held.Add(i);
                }
                else held.Remove(i);
                Invalidate();
            }
            // Held Esc keeps sending down reports through key auto-repeat, so the elapsed time is
            // checked on each repeat. The timer starts at the first down and a release resets it.
            if (vk == 27)           // Esc: holding it finishes the test
            {
                if (!down) escSince = null;
                else if (escSince == null) escSince = DateTime.Now;
                else if ((DateTime.Now - escSince.Value).TotalSeconds >= 1.6)
                {
                    escSince = null;
                    // Set before queueing so the repeats that still arrive cannot queue Done a
                    // second time. While it is set, reports pass through untouched.
                    finishing = true;
                    // Cleared on the UI thread just before Done, so if the user picks "Keep
                    // testing" the hook counts keys again.
                    MethodInvoker doneInvoker = delegate { finishing = false; Done(); };
                    // Done opens a dialog, so it runs after this report has been handled, not
                    // inside the hook callback.
                    BeginInvoke(doneInvoker);
                }
            }
            // Every report from the physical keyboard is swallowed while this window is active,
            // mapped or not. This is what blocks Alt+Tab, the Windows key and other shortcuts
            // during the test.
            return true;
        }

        // Modifier keys, the Windows keys and Print Screen are mapped by virtual key;
        // Left Shift and Left Ctrl are ignored when the scan code or extended flag marks
        // them as synthesized companions of other keys. Everything else goes by scan code.
        static int Map(int vk, int scan, int flags)
        {
            bool ext = (flags & 0x01) != 0;
            switch (vk)
            {
                // Left Shift counts only when it is not extended and bit 0x200 of the scan value
                // is clear; otherwise -1 drops it.
                case 0xA0: return !ext && (scan & 0x200) == 0 ? KeyboardLayout.IndexOf("Left Shift") : -1;
                case 0xA1: return KeyboardLayout.IndexOf("Right Shift");
                case 0xA2: return (scan & 0x200) == 0 ? KeyboardLayout.IndexOf("Left Ctrl") : -1;
                case 0xA3: return KeyboardLayout.IndexOf("Right Ctrl");
                case 0xA4: return KeyboardLayout.IndexOf("Left Alt");
                case 0xA5: return KeyboardLayout.IndexOf("Right Alt");
                // Both Windows keys light the single "Windows" key.
                case 0x5B: case 0x5C: return KeyboardLayout.IndexOf("Windows");
                case 0x2C: return KeyboardLayout.IndexOf("Print Screen");
            }
            // Only the low byte of the scan code is used, together with the extended flag, to tell
            // apart keys that share a code. The result is -1 when the key is not in the layout.
            return KeyboardLayout.Find(scan & 0xFF, ext);
        }

        void Done()
        {
            if (!IsRunning) return;
            List<int> missing = Enumerable.Range(0, KeyboardLayout.Keys.Count)
                .Where(i => KeyboardLayout.Keys[i].Required && !pressed.Contains(i)).ToList();
            // Optional keys that can be detected but were not pressed are listed as not tested.
            // They never stop a pass.
            List<int> extra = Enumerable.Range(0, KeyboardLayout.Keys.Count)
                .Where(i => !KeyboardLayout.Keys[i].Required && !KeyboardLayout.Keys[i].Undetectable
                    && !pressed.Contains(i)).ToList();
            string extras = extra.Count == 0 ? "" : " Not tested: " + Names(extra, 6) + ".";
            if (missing.Count == 0)
            {
                Finish(CheckStatus.Pass, "All keys work",
                    "All " + KeyboardLayout.RequiredCount + " main keys responded." + extras);
                return;
            }
            StatusBusy = false;
            int choice = AskDialog.Show(Owner, T, Tone.Warn,
                missing.Count == 1 ? "1 key did not respond"
                    : missing.Count + " keys did not respond",
                "Not pressed yet: " + Names(missing, 12)
                    + ". Did you try them? If they don't work, they are marked as not working.", null,
                new Choice("Keep testing", ButtonKind.Primary),
                new Choice("Mark as not working", ButtonKind.Secondary));
            // Index 1 is "Mark as not working". Any other answer, including closing the dialog,
            // returns to testing.
            if (choice == 1)
            {
                dead = missing;
                string summary = missing.Count == 1 ? "1 key not working"
                    : missing.Count + " keys not working";
                string explain = (missing.Count == 1
                    ? "The " + Names(missing, 12) + " key did not respond."
                    : "These keys did not respond: " + Names(missing, 12) + ".")
                    + " All other " + (KeyboardLayout.RequiredCount - missing.Count) + " main keys work.";
                Finish(CheckStatus.Fail, summary, explain);
            }
            else if (IsRunning) StatusBusy = true;
        }

        static string Names(List<int> keys, int max)
        {
            List<string> list = keys.Take(max).Select(i => KeyboardLayout.Keys[i].Name).ToList();
            string s = string.Join(", ", list);
            // For example, 15 keys with max 12 list 12 names followed by "and 3 more".
            if (keys.Count > max) s += " and " + (keys.Count - max) + " more";
            return s;
        }

        // Key unit chosen to fit the test column, capped so keys don't grow too large.
        float Unit(int width)
        {
            // The grid is 15 key units wide. A 600 px column gives 40 px per unit; a 900 px column
            // gives 60, which is then capped at T.F(56).
            return Math.Min(width / 15f, T.F(56));
        }

        protected override int BodyHeight(int innerWidth)
        {
            float u = Unit(innerWidth);
            // This must match PaintBody: the keyboard, the same 14 px gap before the legend (ly),
            // then one line of small text.
            return (int)Math.Ceiling(u * KeyboardLayout.Height) + T.S(14) + LegendHeight;
        }

        int LegendHeight { get { return Ui.Measure("Ag", T.Small).Height + T.S(4); } }

        protected override void PaintBody(Graphics g, Rectangle r)
        {
            float u = Unit(r.Width);
            float gridW = u * 15f;
            float left = r.Left + (r.Width - gridW) / 2f;
            float top = r.Top;
            // There is at least 1.5 px between neighbouring keys; at 40 px per unit the inset is 2
            // px.
            float inset = Math.Max(1.5f, u * 0.05f);

            var deadSet = new HashSet<int>(dead);
            for (int i = 0; i < KeyboardLayout.Keys.Count; i++)
            {
                KeyDef k = KeyboardLayout.Keys[i];
                // Each key sits inset within its own cell of the grid.
                var cell = new RectangleF(left + (float)k.X * u + inset, top + (float)k.Y * u + inset,
                    (float)k.W * u - inset * 2, (float)k.H * u - inset * 2);
                Color fill, edge, ink;
                // The order sets priority: undetectable keys never change, and a held key shows
                // bright even if it is marked dead or already pressed.
                if (k.Undetectable) { fill = Palette.Track; edge = Palette.Track; ink = Palette.Faint; }
                else if (held.Contains(i)) { fill = Palette.Green; edge = Palette.GreenDark; ink = Color.White; }
                else if (deadSet.Contains(i)) { fill = Palette.RedSoft; edge = Palette.Red; ink = Palette.Ink(Tone.Bad); }
                else if (pressed.Contains(i)) { fill = Palette.GreenSoft; edge = Palette.GreenLine; ink = Palette.Ink(Tone.Good); }
                else if (k.Required) { fill = Palette.Card; edge = Palette.Faint; ink = Palette.Text; }
                else { fill = Palette.Page; edge = Palette.Border; ink = Palette.Faint; }

                float radius = Math.Min(T.F(6), cell.Height / 3);
                Ui.Fill(g, fill, cell, radius);
                // Dead keys get a heavier outline so they stand out from keys that are only
                // unpressed.
                Ui.Stroke(g, edge, deadSet.Contains(i) ? T.F(1.6) : 1f, cell, radius);
                // Compact keys get smaller type first, then no label, so letters stay readable.
                Font f = k.Label.Length <= 1 ? (u >= T.F(40) ? T.BodyBold : T.SmallBold) : T.Small;
                var m = Ui.Measure(k.Label, f);
                if (m.Width > cell.Width - T.F(4)) { f = T.Small; m = Ui.Measure(k.Label, f); }
                if (m.Width <= cell.Width - T.F(2))
                    Ui.TextAt(g, k.Label, f, ink,
                        (int)(cell.X + (cell.Width - m.Width) / 2), (int)(cell.Y + (cell.Height - m.Height) / 2));
            }

            // Legend: the same keys in their states.
            int ly = (int)(top + u * KeyboardLayout.Height) + T.S(14);
            int lx = (int)left;
            lx = Legend(g, lx, ly, Palette.GreenSoft, Palette.GreenLine, "Works");
            lx = Legend(g, lx, ly, Palette.Card, Palette.Faint,
                Showing ? "Not pressed yet" : "Not pressed");
            if (dead.Count > 0)
                lx = Legend(g, lx, ly, Palette.RedSoft, Palette.Red, "Did not respond");
            lx = Legend(g, lx, ly, Palette.Page, Palette.Border, "Optional");
            Legend(g, lx, ly, Palette.Track, Palette.Track, "Fn can't be detected by Windows");
        }

        int Legend(Graphics g, int x, int y, Color fill, Color edge, string text)
        {
            float s = T.F(12);
            var box = new RectangleF(x, y + T.F(2), s, s);
            Ui.Fill(g, fill, box, T.F(3));
            Ui.Stroke(g, edge, 1f, box, T.F(3));
            Ui.TextAt(g, text, T.Small, Palette.Muted, x + T.S(18), y);
            // Returns the x where the next legend entry starts: the box, the label and an 18 px
            // gap.
            return x + T.S(18) + Ui.Measure(text, T.Small).Width + T.S(18);
        }

        protected override void Dispose(bool disposing)
        {
            // The hook is also released here in case the card is disposed while a test is still
            // running.
            if (disposing) hook.Dispose();
            base.Dispose(disposing);
        }
    }
}
