/*
 * Four hardware test cards (touchpad, microphone, USB ports, charger) share one lifecycle from
 * TestCard. OnBegin resets state and starts listening, OnPreview fills in sample values with inert
 * buttons, and OnStop tears down whatever OnBegin started. Input handlers and timers check
 * IsRunning first, so events that arrive after Finish or OnStop change nothing. Each card reports
 * its outcome through Finish and sizes and draws its own area through BodyHeight and PaintBody.
 * The touchpad card reads raw input events, the microphone card polls a recorder, the USB card
 * decodes forwarded device-change messages, and the charger card polls the power status.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Inspector
{
    /// <summary>
    /// Wheel messages go to the focused window, not the window under the pointer, so this card also
    /// filters messages for the whole application to see scrolling over the pad.
    /// </summary>
    internal sealed class TouchpadCard : TestCard, IMessageFilter
    {
        /// <summary>
        /// One flag per check, in the same order as Labels: indices 0 to 3 are the corners, 4 is
        /// left click, 5 is right click and 6 is scroll.
        /// </summary>
        private readonly bool[] done = new bool[7];
        private static readonly string[] Labels =
		{
			"Top-left corner", "Top-right corner", "Bottom-left corner", "Bottom-right corner",
			"Left click", "Right click", "Scroll",
		};
        /// <summary>
        /// Adds a 700 ms delay between the last check turning green and the card finishing with a
        /// pass.
        /// </summary>
        private readonly Timer finishTimer;
        private bool filterAdded;
        private Point mouse = new Point(-1, -1);

        public TouchpadCard(Theme t) : base(t, "touchpad", "Touchpad test")
        {
            finishTimer = new Timer { Interval = 700 };
            // Stopping the timer first means each Start leads to only one Finish.
            finishTimer.Tick += delegate
            {
                finishTimer.Stop();
                Finish(CheckStatus.Pass, "All checks passed", "Clicks, scrolling and all four corners worked.");
            };
        }

        protected override void OnBegin()
        {
            // Clears every flag, so a rerun starts again from zero of seven.
            for (int i = 0; i < done.Length; i++) done[i] = false;
            Instruction = "Use the laptop's touchpad (unplug any mouse). Move the pointer into each corner of the grey area, " +
                          "click, right-click and scroll with two fingers inside it.";
            StatusText = "0 of 7 checks done"; StatusTone = Tone.Info; StatusBusy = true;
            Cursor = Cursors.Cross;
            // The flag keeps the filter from being added twice if OnBegin runs again before OnStop
            // removes it.
            if (!filterAdded)
            {
                Application.AddMessageFilter(this);
                filterAdded = true;
            }
            SetButtons(new ButtonSpec("Something didn't work", ButtonKind.Secondary, "\uE7BA", ReportProblem),
                       new ButtonSpec("Cancel", ButtonKind.Link, null, UserCancel));
        }

        protected override void OnPreview()
        {
            // Marks indices 0, 1, 4 and 6 (top-left, top-right, left click, scroll), which matches
            // the "4 of 7" status text.
            for (int i = 0; i < done.Length; i++) done[i] = i == 0 || i == 1 || i == 4 || i == 6;
            Instruction = "Use the laptop's touchpad (unplug any mouse). Move the pointer into each corner of the grey area, " +
                          "click, right-click and scroll with two fingers inside it.";
            StatusText = "4 of 7 checks done"; StatusTone = Tone.Info; StatusBusy = true;
            SetButtons(new ButtonSpec("Something didn't work", ButtonKind.Secondary, "\uE7BA", null),
                       new ButtonSpec("Cancel", ButtonKind.Link, null, null));
        }

        protected override void OnStop()
        {
            // Stopping the timer here keeps a pending tick from calling Finish after the card has
            // stopped.
            finishTimer.Stop();
            Cursor = Cursors.Default;
            if (filterAdded)
            {
                Application.RemoveMessageFilter(this);
                filterAdded = false;
            }
            SetButtons();
        }

        /// <summary>
        /// Builds the failure text from the checks that are still open. For example, if only right
        /// click and scroll are missing, the result is "2 checks failed" with "Did not work: right
        /// click, scroll." If every check is already done and the timer has not fired yet, the card
        /// passes instead.
        /// </summary>
        private void ReportProblem()
        {
            List<string> problems = new List<string>();
            foreach (int i in Enumerable.Range(0, done.Length))
            {
                if (!done[i]) problems.Add(Labels[i].ToLowerInvariant());
            }
            if (problems.Count == 0)
            {
                Finish(CheckStatus.Pass, "All checks passed", "Clicks, scrolling and all four corners worked.");
                return;
            }
            Finish(CheckStatus.Fail, (problems.Count == 1 ? "1 check failed" : problems.Count + " checks failed"),
                "Did not work: " + string.Join(", ", problems) + ".");
        }

        /// <summary>
        /// The pad is always T.S(250) tall. If the body is at least T.S(700) wide, the pad is
        /// narrowed to min(width − T.S(270), T.S(680)) to leave room for the checklist on its
        /// right; otherwise it spans the full width. BodyHeight and PaintBody use the same
        /// threshold, and all three must change together.
        /// </summary>
        private Rectangle PadRect(Rectangle body)
        {
            bool wide = body.Width >= T.S(700);
            int width = wide ? Math.Min(body.Width - T.S(270), T.S(680)) : body.Width;
            return new Rectangle(body.Left, body.Top, width, T.S(250));
        }

        protected override int BodyHeight(int innerWidth)
        {
            if (!Showing) return 0;
            bool wide = innerWidth >= T.S(700);
            // The narrow layout adds a T.S(16) gap plus four T.S(28) rows. That is enough for
            // seven labels in two columns of four.
            return T.S(250) + (wide ? 0 : T.S(16) + 4 * T.S(28));
        }

        /// <summary>
        /// The same corner size is used for hit-testing in OnMouseMove and for drawing in
        /// PaintBody.
        /// </summary>
        private int CornerSize => T.S(64);

        /// <summary>
        /// Returns early for checks already done, so each check counts once. When the seventh check
        /// arrives, the status turns good and the finish timer starts. The whole control is
        /// invalidated so the checklist beside the pad is repainted too.
        /// </summary>
        private void Mark(int i)
        {
            if (!IsRunning || done[i]) return;
            done[i] = true;
            int n = done.Count(d => d);
			StatusText = n == done.Length ? $"All {done.Length} checks done" : $"{n} of {done.Length} checks done";
            if (n == done.Length)
            {
                StatusTone = Tone.Good;
                StatusBusy = false;
                finishTimer.Start();
            }
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!IsRunning) return;
            Rectangle pad = PadRect(BodyRect);
            mouse = e.Location;

            if (pad.Contains(e.Location))
            {
                int c = CornerSize;
                // The comparisons are strict, so a point exactly c pixels in from an edge does not
                // count as being in the corner.
                bool left = e.X < pad.Left + c, right = e.X > pad.Right - c;
                bool top = e.Y < pad.Top + c, bottom = e.Y > pad.Bottom - c;
                if (top && left) Mark(0);
                if (top && right) Mark(1);
                if (bottom && left) Mark(2);
                if (bottom && right) Mark(3);
            }
            // Only the pad area is repainted on every move, not the whole card.
            Invalidate(pad);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            mouse = new Point(-1, -1);
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Clicks outside the pad are ignored, and so is any button other than left or right.
            if (!IsRunning || !PadRect(BodyRect).Contains(e.Location)) return;
            if (e.Button == MouseButtons.Left) Mark(4);
            else if (e.Button == MouseButtons.Right) Mark(5);
        }

        /// <summary>
        /// Runs for every message in the application's message loop. Returning true only for a
        /// wheel message with the pointer over the pad consumes that message, so the focused
        /// control never receives it. Everything else is passed on untouched.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            if (!IsRunning || (m.Msg != NativeMethods.WM_MOUSEWHEEL && m.Msg != NativeMethods.WM_MOUSEHWHEEL)) return false;
            // PointToClient needs a created handle, and a hidden card should not count scrolls.
            if (!Visible || !IsHandleCreated) return false;
            // Uses the current cursor position rather than the message parameters, converted into
            // this control's coordinates.
            Point p = PointToClient(Cursor.Position);
            if (!PadRect(BodyRect).Contains(p)) return false;
            Mark(6);
            return true;
        }

        protected override void PaintBody(Graphics g, Rectangle r)
        {
            Rectangle pad = PadRect(r);
            Ui.Fill(g, Palette.Page, pad, T.F(14));
            Ui.Stroke(g, Palette.Border, 1f, pad, T.F(14));

            int c = CornerSize;
            // The corner order matches done indices 0 to 3, so done[i] colours corners[i].
            Rectangle[] corners =
			{
				new Rectangle(pad.Left, pad.Top, c, c),
				new Rectangle(pad.Right - c, pad.Top, c, c),
				new Rectangle(pad.Left, pad.Bottom - c, c, c),
				new Rectangle(pad.Right - c, pad.Bottom - c, c, c),
			};
            for (int i = 0; i < 4; i++)
            {
                Rectangle cr = corners[i];
                // The tile is inset by 6 on each side, so it is 12 smaller than the hit zone.
                Ui.Fill(g, done[i] ? Palette.GreenSoft : Palette.IndigoSoft, new RectangleF(cr.X + T.F(6), cr.Y + T.F(6), cr.Width - T.F(12), cr.Height - T.F(12)), T.F(10));
                RectangleF mark = new RectangleF(cr.X + cr.Width / 2f - T.F(11), cr.Y + cr.Height / 2f - T.F(11), T.F(22), T.F(22));
                if (done[i]) Ui.StatusIcon(g, Tone.Good, mark);
                else Ui.Dot(g, Palette.Indigo, mark.X + mark.Width / 2f, mark.Y + mark.Height / 2f, T.F(5));
            }

            // Only clicks and scroll (indices 4 to 6) switch this message; the corners do not
            // affect it.
            string msg = done[4] && done[5] && done[6] ? "Great — everything responded" : "Click, right-click and scroll here";
            Size s = Ui.Measure(msg, T.CardTitle);
            Ui.TextAt(g, msg, T.CardTitle, Palette.Muted, pad.Left + (pad.Width - s.Width) / 2, pad.Top + pad.Height / 2 - s.Height);
            string hint = "then move the pointer into all four corners";
            Size hs = Ui.Measure(hint, T.Small);
            Ui.TextAt(g, hint, T.Small, Palette.Faint, pad.Left + (pad.Width - hs.Width) / 2, pad.Top + pad.Height / 2 + T.S(4));

            bool wide = r.Width >= T.S(700);
            int listX = wide ? pad.Right + T.S(28) : r.Left;
            int y = wide ? r.Top + T.S(6) : pad.Bottom + T.S(16);
            int colWidth = wide ? r.Right - listX : (r.Width - T.S(16)) / 2;
            for (int i = 0; i < Labels.Length; i++)
            {
                // In the wide layout there is one column of seven rows 33 apart. In the narrow
                // layout, i / 4 and i % 4 split the labels into two columns of four rows 28 apart.
                // For example, i = 5 goes to column 1, row 1.
                int col = wide ? 0 : i / 4, row = wide ? i : i % 4;
                PaintStep(g, listX + col * (colWidth + T.S(16)), y + row * T.S(wide ? 33 : 28), colWidth, done[i], false, Labels[i]);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) finishTimer.Dispose();
            base.Dispose(disposing);
        }
    }

    // ---------------- Microphone ----------------
    internal sealed class MicCard : TestCard
    {
        /// <summary>
        /// Length of the listening window, in seconds, before the test fails.
        /// </summary>
        private const int Seconds = 10;
        private readonly Timer timer;
        /// <summary>
        /// Created in OnBegin. Disposed and set to null in OnStop or when opening it fails.
        /// </summary>
        private WaveRecorder rec;
        private DateTime started;
        /// <summary>
        /// The displayed level: the RMS of the latest block, or the previous level decayed,
        /// whichever is higher.
        /// </summary>
        private double level;
        private double peakSeen;
        /// <summary>
        /// Number of polled blocks that crossed the loudness threshold. Three of them mean a pass.
        /// </summary>
        private int loudBlocks;
        /// <summary>
        /// Set by any block with a nonzero peak. Used only to add the "completely silent" hint on
        /// failure.
        /// </summary>
        private bool anySignal;

        public MicCard(Theme t) : base(t, "microphone", "Microphone test")
        {
            timer = new Timer { Interval = 40 };
            timer.Tick += delegate { Tick(); };
        }

        protected override void OnBegin()
        {
            level = 0; peakSeen = 0; loudBlocks = 0; anySignal = false;
            // With no capture device, a laptop fails because it is expected to have a microphone,
            // while a desktop is skipped.
            if (NativeMethods.SafeWaveInCount() == 0)
            {
                if (Context.IsLaptop)
                    Finish(CheckStatus.Fail, "No microphone", "Windows doesn't see a microphone. It may be turned off in Device Manager or Windows settings, or broken.");
                else
                    Finish(CheckStatus.Skip, "No microphone", "No microphone is connected, which is normal for many desktop PCs.");
                return;
            }
            rec = new WaveRecorder();
            int err = rec.Open();
            // A nonzero code means the device could not be opened. Code 4 gets the in-use message;
            // any other code is shown as a number.
            if (err != 0)
            {
                rec.Dispose(); rec = null;
                Finish(CheckStatus.Fail, "Can't open", err == 4
					? "The microphone is in use by another app. Close it and run the test again."
					: $"Windows could not open the microphone (error {err}).");
                return;
            }
            // Set just before the timer starts, so the ten-second window counts from the first
            // tick.
            started = DateTime.Now;
            Instruction = "Say a few words or clap near the laptop. The sound is only measured, never recorded or saved.";
            StatusText = "Listening…"; StatusTone = Tone.Info; StatusBusy = true;
            timer.Start();
            SetButtons(new ButtonSpec("Cancel", ButtonKind.Secondary, null, UserCancel),
                       new ButtonSpec("Microphone settings", ButtonKind.Link, "\uE713", OpenSettings));
        }

        protected override void OnPreview()
        {
            // A level of 0.13 is about −17.7 dB. That gives (−17.7 + 60) / 60 ≈ 0.70, so 23 of 32
            // segments are lit: 20 green and 3 amber.
            level = 0.13; loudBlocks = 1; started = DateTime.Now;
            Instruction = "Say a few words or clap near the laptop. The sound is only measured, never recorded or saved.";
            StatusText = "Listening… 7 s left"; StatusTone = Tone.Info; StatusBusy = true;
            SetButtons(new ButtonSpec("Cancel", ButtonKind.Secondary, null, null),
                       new ButtonSpec("Microphone settings", ButtonKind.Link, "\uE713", null));
        }

        /// <summary>
        /// Launch failures are swallowed, so a missing settings page leaves the test running. The
        /// returned process is disposed at once.
        /// </summary>
        private void OpenSettings()
        {
            try
            {
                using (System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true }))
                {
                }
            }
            catch (System.ComponentModel.Win32Exception) { }
            catch (InvalidOperationException) { }
        }

        protected override void OnStop()
        {
            timer.Stop();
            if (rec != null) { rec.Dispose(); rec = null; }
            SetButtons();
        }

        /// <summary>
        /// Runs every 40 ms and drains all blocks collected since the last poll. Decay is applied
        /// per block, not per tick: a level of 0.1 followed by silent blocks becomes 0.06, then
        /// 0.036.
        /// </summary>
        private void Tick()
        {
            if (!IsRunning || rec == null) return;
            foreach (AudioLevel a in rec.Poll())
            {
                if (a.Peak > 0) anySignal = true;
                peakSeen = Math.Max(peakSeen, a.Peak);
                level = Math.Max(a.Rms, level * 0.6);
                // A block counts as loud if its peak is at least 0.08 or its RMS is at least 0.02.
                if (a.Peak >= 0.08 || a.Rms >= 0.02) loudBlocks++;
            }
            double left = Seconds - (DateTime.Now - started).TotalSeconds;
            // The pass check comes before the timeout check, so three loud blocks on the last tick
            // still pass.
            if (loudBlocks >= 3)
            {
                Finish(CheckStatus.Pass, "Sound detected", "The microphone picked up your voice (peak level " + Db(peakSeen).ToString("0") + " dB).");
                return;
            }
            if (left <= 0)
            {
				string why = $"The microphone picked up no clear sound in {Seconds} seconds.";
                if (!anySignal) why += " The signal was completely silent: the microphone may be muted, or Windows may block microphone access for desktop apps (Settings › Privacy › Microphone).";
                Finish(CheckStatus.Fail, "No sound", why);
                return;
            }
            // Ceiling rounds up, so 6.2 seconds left is shown as "7 s left".
            StatusText = "Listening… " + Math.Ceiling(left).ToString("0") + " s left";
            Invalidate();
        }

        /// <summary>
        /// Converts amplitude to decibels, so 0.1 is −20 dB and 1.0 is 0 dB. Values at or below
        /// 0.00001 give −100 instead of a huge negative number or the log of zero.
        /// </summary>
        private static double Db(double v) { return v <= 0.00001 ? -100 : 20 * Math.Log10(v); }

        protected override int BodyHeight(int innerWidth)
        {
            if (!Showing) return 0;
            return T.S(70);
        }

        protected override void PaintBody(Graphics g, Rectangle r)
        {
            if (T.IconsLarge != null)
            {
                Ui.Dot(g, Palette.IndigoSoft, r.Left + T.F(26), r.Top + T.F(30), T.F(26));
                Size s = Ui.Measure("\uE720", T.IconsLarge);
                Ui.TextAt(g, "\uE720", T.IconsLarge, Palette.Indigo, r.Left + T.S(26) - s.Width / 2, r.Top + T.S(30) - s.Height / 2 + T.S(1));
            }

            // The meter starts T.S(72) in from the left, past the icon, and is capped at T.S(620)
            // wide.
            int barX = r.Left + T.S(72), barWidth = Math.Min(r.Width - T.S(72), T.S(620));
            Ui.TextAt(g, "Input level", T.SmallBold, Palette.Muted, barX, r.Top + T.S(4));

            // A 32-segment meter that spans -60 dB to 0 dB.
            const int segments = 32;
            int segmentGap = T.S(3);
            // The float width spreads what remains after the 31 gaps evenly over 32 segments.
            float segmentWidth = (barWidth - segmentGap * (segments - 1)) / (float)segments;
            double db = Db(level);
            // Clamped to 0..1: −60 dB or below lights nothing, and 0 dB or above lights all 32
            // segments.
            double fraction = Math.Max(0, Math.Min(1, (db + 60) / 60));
            int lit = (int)Math.Round(fraction * segments);

            for (int i = 0; i < segments; i++)
            {
                Color c;
                // Since 0.6 × 32 = 19.2 and 0.85 × 32 = 27.2, lit segments 0 to 19 are green, 20
                // to 27 are amber and 28 to 31 are red.
                if (i >= lit) c = Palette.Track;
                else if (i < segments * 0.6) c = Palette.Green;
                else if (i < segments * 0.85) c = Palette.Amber;
                else c = Palette.Red;
                Ui.Fill(g, c, new RectangleF(barX + i * (segmentWidth + segmentGap), r.Top + T.F(26), segmentWidth, T.F(22)), T.F(3));
            }

            Ui.TextAt(g, loudBlocks > 0 ? "Sound detected…" : "Waiting for sound", T.Small,
                loudBlocks > 0 ? Palette.Ink(Tone.Good) : Palette.Faint, barX, r.Top + T.S(52));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }

    // ---------------- USB ----------------
    internal sealed class UsbCard : TestCard
    {
        /// <summary>
        /// Counts arrivals only. Removals are listed in events but not counted.
        /// </summary>
        private int arrivals;
        /// <summary>
        /// Newest first, trimmed to four entries after each event.
        /// </summary>
        private readonly List<string> events = new List<string>();
        /// <summary>
        /// Handle returned by the device-notification registration. It is zero when nothing is
        /// registered.
        /// </summary>
        private IntPtr notify = IntPtr.Zero;

        public UsbCard(Theme t) : base(t, "usb", "USB port test") { }

        protected override void OnBegin()
        {
            arrivals = 0; events.Clear();
            Instruction = "Plug a USB device (flash drive, mouse or phone cable) into each USB port, one after another, " +
                          "and unplug it again. Include USB-C ports. Every connection is counted.";
            StatusText = "Waiting for the first USB device…"; StatusTone = Tone.Info; StatusBusy = true;

            // Registration uses the form's window handle, so USB notifications are sent to that
            // window. Without a form or a created handle, nothing is registered.
            Form f = FindForm();
            if (f != null && f.IsHandleCreated)
            {
                DevBroadcastInterface filter = new DevBroadcastInterface();
                filter.Size = Marshal.SizeOf(typeof(DevBroadcastInterface));
                filter.DeviceType = NativeMethods.DBT_DEVTYP_DEVICEINTERFACE;
                filter.ClassGuid = NativeMethods.UsbDeviceInterface;
                notify = NativeMethods.SafeRegisterDeviceNotification(f.Handle, ref filter, NativeMethods.DEVICE_NOTIFY_WINDOW_HANDLE);
            }
            UpdateButtons();
        }

        /// <summary>
        /// Called again on each arrival, so the pass button becomes enabled after the first
        /// connection. The delegates read arrivals only when clicked.
        /// </summary>
        private void UpdateButtons()
        {
            ButtonSpec pass = new ButtonSpec("All ports worked", ButtonKind.Primary, "\uE73E", delegate
            {
                Finish(CheckStatus.Pass, arrivals == 1 ? "1 connection" : arrivals + " connections",
                    (arrivals == 1 ? "1 USB connection was" : arrivals + " USB connections were") + " detected and you confirmed every port works.");
            });
            pass.Disabled = arrivals == 0;
            SetButtons(pass,
                       new ButtonSpec("A port didn't work", ButtonKind.Secondary, "\uE7BA", delegate
                       {
                           Finish(CheckStatus.Fail, "Port not working", "At least one USB port did not detect a device (" +
                               (arrivals == 1 ? "1 connection" : arrivals + " connections") + " detected on the others).");
                       }),
                       new ButtonSpec("Cancel", ButtonKind.Link, null, UserCancel));
        }

        protected override void OnStop()
        {
            // Setting notify back to zero means a second OnStop does not unregister again. A
            // missing entry point is ignored.
            if (notify != IntPtr.Zero) { try { NativeMethods.UnregisterDeviceNotification(notify); } catch (EntryPointNotFoundException) { } notify = IntPtr.Zero; }
            SetButtons();
        }

        /// <summary>
        /// wParam carries the event type. lParam points to a device-broadcast structure whose
        /// layout is a 4-byte size, a 4-byte device type, 4 reserved bytes and then the class GUID.
        /// That is why the device type is read at offset 4 and the GUID at offset 12.
        /// </summary>
        public void OnDeviceChange(IntPtr wParam, IntPtr lParam)
        {
            if (!IsRunning || lParam == IntPtr.Zero) return;
            int type = (int)wParam.ToInt64();
            if (type != NativeMethods.DBT_DEVICEARRIVAL && type != NativeMethods.DBT_DEVICEREMOVECOMPLETE) return;
            int devType = Marshal.ReadInt32(lParam, 4);
            if (devType != NativeMethods.DBT_DEVTYP_DEVICEINTERFACE) return;
            byte[] g = new byte[16];
            Marshal.Copy(new IntPtr(lParam.ToInt64() + 12), g, 0, 16);
            // Events for other interface classes are ignored, so only the USB device-interface
            // class is counted.
            if (new Guid(g) != NativeMethods.UsbDeviceInterface) return;

            string when = DateTime.Now.ToString("HH:mm:ss");
            if (type == NativeMethods.DBT_DEVICEARRIVAL)
            {
                arrivals++;
                events.Insert(0, when + "  ·  USB device connected (#" + arrivals + ")");
                StatusText = (arrivals == 1 ? "1 connection" : arrivals + " connections") + " detected. Try the next port.";
                StatusTone = Tone.Good;
                UpdateButtons();
            }
            else events.Insert(0, when + "  ·  USB device removed");
            while (events.Count > 4) events.RemoveAt(events.Count - 1);
            Invalidate();
        }

        protected override int BodyHeight(int innerWidth)
        {
            if (!Showing) return 0;
            return T.S(92);
        }

        /// <summary>
        /// The count tile is T.S(150) wide. The event lines start at T.S(176) and are T.S(21)
        /// apart.
        /// </summary>
        protected override void PaintBody(Graphics g, Rectangle r)
        {
            // Tile with the count, plus the most recent events beside it.
            Ui.Fill(g, Palette.Page, new RectangleF(r.Left, r.Top, T.F(150), r.Height), T.F(12));
            string n = arrivals.ToString();
            Size s = Ui.Measure(n, T.Huge);
            Ui.TextAt(g, n, T.Huge, arrivals > 0 ? Palette.Ink(Tone.Good) : Palette.Text, r.Left + (T.S(150) - s.Width) / 2, r.Top + T.S(8));
            Size s2 = Ui.Measure("connections", T.Small);
            Ui.TextAt(g, "connections", T.Small, Palette.Muted, r.Left + (T.S(150) - s2.Width) / 2, r.Top + T.S(8) + s.Height);

            int x = r.Left + T.S(176), y = r.Top + T.S(4);
            if (events.Count == 0) Ui.TextFit(g, "Nothing plugged in yet.", T.Body, Palette.Faint, x, y, r.Right - x);
            foreach (string e in events)
            {
                Ui.TextFit(g, e, T.Body, Palette.Text, x, y, r.Right - x);
                y += T.S(21);
            }
        }
    }

    // ---------------- Charger ----------------
    internal sealed class ChargerCard : TestCard
    {
        private readonly Timer timer;
        private int step;          // 0 wait for unplug, 1 wait for plug-in, 2 wait for charging
        private DateTime pluggedAt;
        /// <summary>
        /// Status line rebuilt on every Read and drawn under the three steps.
        /// </summary>
        private string now;

        public ChargerCard(Theme t) : base(t, "charger", "Charger test")
        {
            timer = new Timer { Interval = 500 };
            timer.Tick += delegate { Tick(); };
        }

        protected override void OnBegin()
        {
            // Without a battery, unplugging would power off a laptop, so a laptop fails here while
            // a desktop is skipped.
            if (!Context.HasBattery)
            {
                if (Context.IsLaptop) Finish(CheckStatus.Fail, "No battery", "Without a working battery the charger can't be tested: the laptop turns off when it is unplugged.");
                else Finish(CheckStatus.Skip, "Not a laptop", "This PC has no battery, so there is no laptop charger to test.");
                return;
            }
            step = 0;
            Instruction = "Unplug the charger from the laptop, wait a moment, then plug it back in. Windows reports each change.";
            StatusTone = Tone.Info; StatusBusy = true;
            // Reading once before the timer starts sets the status text at once. If the laptop is
            // already on battery, step moves to 1 right away.
            Read();
            timer.Start();
            SetButtons(new ButtonSpec("Charger doesn't work", ButtonKind.Secondary, "\uE7BA", delegate
            {
                // The failure text depends on how far the steps got when the button was pressed.
                Finish(CheckStatus.Fail, "Not detected", step < 2
                    ? "Windows did not detect the charger being plugged in."
                    : "The charger is detected, but the battery does not charge.");
            }), new ButtonSpec("Cancel", ButtonKind.Link, null, UserCancel));
        }

        protected override void OnStop()
        {
            timer.Stop();
            SetButtons();
        }

        private void Read()
        {
            PowerStatus p = SystemInformation.PowerStatus;
            bool online = p.PowerLineStatus == PowerLineStatus.Online;
            bool offline = p.PowerLineStatus == PowerLineStatus.Offline;
            bool charging = (p.BatteryChargeStatus & BatteryChargeStatus.Charging) != 0;
            // The fraction 0..1 becomes a whole percentage, for example 0.8 becomes 80. Any value
            // outside 0..1 becomes −1, meaning unknown.
            int pct = p.BatteryLifePercent >= 0 && p.BatteryLifePercent <= 1 ? (int)Math.Round(p.BatteryLifePercent * 100) : -1;
            now = "Now: " + (online ? (charging ? "charger connected, charging" : "charger connected") : (offline ? "on battery" : "unknown")) +
                  (pct >= 0 ? " · " + pct + "%" : "");

            // The else-if allows at most one step per reading, so unplugging and replugging
            // between two readings is seen only as it appears at each poll.
            if (step == 0 && offline) step = 1;
            else if (step == 1 && online) { step = 2; pluggedAt = DateTime.Now; }

            // In step 2, charging passes at once. Going back to battery returns to step 1, and the
            // next plug-in resets pluggedAt. After 20 seconds plugged in without charging, the
            // result depends on the percentage: 95 or more passes as full, 75 to 94 passes with
            // the charge-limit note, and anything lower fails, including unknown (−1). For
            // example, 80% passes.
            if (step == 2)
            {
                if (charging) { Finish(CheckStatus.Pass, "Charging", "Unplugging and plugging in were detected, and charging started."); return; }
                if (offline) step = 1;
                else if ((DateTime.Now - pluggedAt).TotalSeconds >= 20)
                {
                    if (pct >= 95) Finish(CheckStatus.Pass, "Detected", "The charger is detected. The battery is full (" + pct + "%), so it doesn't need to charge.");
                    else if (pct >= 75) Finish(CheckStatus.Pass, "Detected", "The charger is detected, but the battery did not start charging at " + pct + "%. That is normal when a battery charge limit is set.");
                    else Finish(CheckStatus.Fail, "Not charging", "The charger is detected, but the battery does not charge (" + (pct >= 0 ? pct + "%" : "level unknown") + ").");
                    // Returning here keeps the status text from being overwritten after Finish.
                    return;
                }
            }
            StatusText = step == 0 ? "Unplug the charger now…" : (step == 1 ? "Now plug the charger back in…" : "Waiting for charging to start…");
        }

        private void Tick()
        {
            if (!IsRunning) return;
            Read();
            Invalidate();
        }

        protected override int BodyHeight(int innerWidth)
        {
            if (!Showing) return 0;
            // Three rows T.S(30) apart, plus T.S(24) for the "Now:" line.
            return T.S(30) * 3 + T.S(24);
        }

        protected override void PaintBody(Graphics g, Rectangle r)
        {
            // A step is shown done once step has moved past it and active while step equals it.
            // The third row is never drawn as done, because charging finishes the card.
            PaintStep(g, r.Left, r.Top, r.Width, step > 0, step == 0, "1   Unplug the charger");
            PaintStep(g, r.Left, r.Top + T.S(30), r.Width, step > 1, step == 1, "2   Plug it back in");
            PaintStep(g, r.Left, r.Top + T.S(60), r.Width, false, step == 2, "3   Charging starts");
            Ui.TextFit(g, now, T.Small, Palette.Muted, r.Left + T.S(30), r.Top + T.S(94), r.Width - T.S(30));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
