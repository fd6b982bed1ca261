/*
 * Runs a fan check: it keeps every processor busy for a fixed time so the fan spins up, then asks
 * the user how it sounded and records pass, fail or skip. OnBegin starts the worker threads, notes
 * the start time and starts a UI timer. Tick updates the countdown and, when time is up, calls
 * Ask; the "Stop and answer" button calls Ask directly. Ask, OnStop and Dispose all end the load
 * by setting the volatile flag the workers poll. The flag is the only state shared with those
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace LanmeLio.Inspector
{
    internal sealed class FanCard : TestCard
    {
        /// <summary>
        /// Used by both the countdown in Tick and the bar fraction in PaintBody.
        /// </summary>
        private const int Seconds = 20;
        private readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// Volatile so the worker threads see the UI thread's write and leave their loops.
        /// </summary>
        private volatile bool stopLoad;
        private DateTime started;
        /// <summary>
        /// Set once Ask runs, so a later tick or a second click does not ask again; OnBegin resets
        /// it.
        /// </summary>
        private bool asking;
        /// <summary>
        /// StopLoad only clears this list; each thread ends by itself at its next check of
        /// stopLoad.
        /// </summary>
        private readonly List<Thread> threads = new List<Thread>();

        public FanCard(LanmeLio.Kit.Theme t) : base(t, "fan", "Fan test")
        {
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 250;
            // A Forms timer raises Tick on the UI thread, so Tick may change card state and
            // repaint.
            timer.Tick += delegate { Tick(); };
        }

        protected override void OnBegin()
        {
            asking = false;
            Instruction = "The processor is kept busy for " + Seconds
                + " seconds so the fan speeds up. Put your ear near the air vents and listen.";
            StatusText = "Working…";
            StatusTone = LanmeLio.Kit.Tone.Info;
            StatusBusy = true;
            StartLoad();
            // Tick and PaintBody measure elapsed time from here.
            started = DateTime.Now;
            timer.Start();
            SetButtons(
                new ButtonSpec("Stop and answer", LanmeLio.Kit.ButtonKind.Secondary, "\uE71A", Ask),
                new ButtonSpec("Cancel", LanmeLio.Kit.ButtonKind.Link, null, UserCancel));
        }

        private void StartLoad()
        {
            stopLoad = false;
            // One thread per logical processor, and at least one.
            int cores = Math.Max(1, Environment.ProcessorCount);
            for (int i = 0; i < cores; i++)
            {
                Thread th = new Thread(delegate()
                {
                    double acc = 1.0001;
                    while (!stopLoad)
                    {
                        // The flag is read only after each 200000-step batch; the % 1000 keeps acc
                        // bounded.
                        for (int k = 0; k < 200000; k++) acc = Math.Sqrt(acc * 1.0000001 + k) % 1000.0 + 1.0;
                    }
                });
                // Background threads do not keep the process alive on exit.
                th.IsBackground = true;
                th.Priority = ThreadPriority.BelowNormal;
                th.Start();
                threads.Add(th);
            }
        }
        private void StopLoad() { stopLoad = true; threads.Clear(); }
        /// <summary>
        /// Stopping also removes the buttons, so no stale Ask or cancel stays clickable.
        /// </summary>
        protected override void OnStop() { timer.Stop(); StopLoad(); SetButtons(new ButtonSpec[0]); }

        private void Tick()
        {
            if (!IsRunning || asking) return;
            // At 7.3 s elapsed, left is 12.7 and the status shows "13 s left".
            double left = Seconds - (DateTime.Now - started).TotalSeconds;
            if (left <= 0) { Ask(); return; }
            StatusText = "Processor busy · " + Math.Ceiling(left).ToString("0") + " s left";
            Invalidate();
        }

        private void Ask()
        {
            if (!IsRunning || asking) return;
            asking = true;
            // The timer and load stop before the modal dialog, so the processor is idle while the
            // user answers.
            timer.Stop();
            StopLoad();
            StatusBusy = false;
            StatusText = "How did the fan sound?";
            Invalidate();
            int choice = AskDialog.Show(Owner, T, LanmeLio.Kit.Tone.Info,
                "How did the fan sound?",
                "A healthy fan spins up and makes a smooth whooshing sound. "
                + "Grinding, rattling, clicking or a very loud whine means it is worn or dusty.", null,
                new Choice("Sounds fine", LanmeLio.Kit.ButtonKind.Primary),
                new Choice("Grinding or rattling", LanmeLio.Kit.ButtonKind.Secondary),
                new Choice("Couldn't hear it", LanmeLio.Kit.ButtonKind.Secondary));
            // Choice indexes follow the order the choices were passed in; any other result, such
            // as a closed dialog, cancels.
            if (choice == 0) Finish(CheckStatus.Pass, "Sounds fine",
                "The fan sped up under load and sounded normal.");
            else if (choice == 1) Finish(CheckStatus.Fail, "Noisy fan",
                "The fan made grinding or rattling noises under load. Cleaning or a new fan usually fixes that.");
            else if (choice == 2) Finish(CheckStatus.Skip, "Not heard",
                "The fan could not be heard during the test. Quiet laptops often don't need it for a short load.");
            else UserCancel();
        }

        protected override int BodyHeight(int innerWidth)
        {
            // Collapses the body to zero height while the card is not showing.
            if (!Showing) return 0;
            return T.S(30);
        }

        protected override void PaintBody(Graphics g, Rectangle r)
        {
            // Elapsed time over Seconds, clamped to 0 to 1: 5 s gives 0.25.
            double frac = Math.Max(0, Math.Min(1.0, (DateTime.Now - started).TotalSeconds / Seconds));
            // The bar reads full once the question is asked, even if the user stopped early.
            if (asking) frac = 1.0;
            LanmeLio.Kit.Ui.Bar(g, new RectangleF(r.Left, r.Top + T.F(10), Math.Min(r.Width, T.S(620)), T.F(10)),
                frac, LanmeLio.Kit.Palette.Indigo, LanmeLio.Kit.Palette.Track);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing while running also ends the worker threads.
            if (disposing) { StopLoad(); timer.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
