/*
 * Runs the inspection window for a laptop: it collects hardware and Windows facts on a background
 * task, scores them with Evaluator, and lays out report cards that are rebuilt from scratch on
 * every Render. Hands-on tests come in two kinds. Card tests run inside the board and are tracked
 * in active. Dialog tests (screen, speakers, webcam) run from modal dialogs and are tracked in
 * runningTest. Every result goes through OnTestDone into data.Tests and triggers a fresh Render.
 * Save writes the report as one HTML file; Share uploads a JSON copy and accepts only a returned
 * link whose host passes SafeLink.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Inspector
{
    /// <summary>
    /// Actions that show a dialog go through Later(), which defers them until the
    /// current event handler has returned.
    /// </summary>
    internal sealed class MainWindow : AppWindow
    {
        /// <summary>
        /// Kept so RestartElevated can pass the same command line to the elevated copy; never null
        /// after the constructor.
        /// </summary>
        private readonly string[] args;
        /// <summary>
        /// The in-board test cards, in the order the constructor adds them; OnTestDone scans this
        /// list to clear active.
        /// </summary>
        private readonly List<TestCard> testCards = new List<TestCard>();
        /// <summary>
        /// When true, data comes from DemoData instead of this PC; SwitchMode flips it.
        /// </summary>
        private bool demo;
        /// <summary>
        /// Current inspection, null until the first check finishes or after SwitchMode; most Fill
        /// methods assume it is set.
        /// </summary>
        private Inspection data;
        /// <summary>
        /// Recomputed from data on every Render, so it always matches the test results stored at
        /// that moment.
        /// </summary>
        private Evaluation eval;

        // Header
        private readonly NoticeCard notice;

        // Report cards
        private readonly ScoreCard score;
        /// <summary>
        /// Machine facts, with the Activation row coloured by its value.
        /// </summary>
        private readonly KeyValueCard machine;
        /// <summary>
        /// Headline tiles for battery, first internal drive, main display and Windows activation.
        /// </summary>
        private readonly StatCard batteryStat, storageStat, screenStat, windowsStat;
        /// <summary>
        /// Lists score deductions and tips, plus a reminder row while hands-on tests remain.
        /// </summary>
        private readonly ItemsCard attention;
        /// <summary>
        /// The two halves of the automatic checks, split by DeviceIds in FillAutoChecks.
        /// </summary>
        private readonly ItemsCard autoChecks, deviceChecks;
        /// <summary>
        /// One row per hands-on test, with Test, Test again or Cancel actions.
        /// </summary>
        private readonly ItemsCard tests;
        /// <summary>
        /// Also shown on its own after a keyboard test that recorded pressed keys, so the key map
        /// stays visible.
        /// </summary>
        private readonly KeyboardCard keyboard;
        private readonly TouchpadCard touchpad;
        private readonly MicCard mic;
        private readonly UsbCard usb;
        private readonly ChargerCard charger;
        private readonly FanCard fan;
        /// <summary>
        /// Call-to-action card whose two buttons open the parts finder and the buying guide.
        /// </summary>
        private readonly CtaCard cta;
        private readonly ToolsCard tools;
        /// <summary>
        /// Disabled until a Render has data to save or share.
        /// </summary>
        private readonly FlatButton saveButton, shareButton;

        // Test flow
        private TestCard active;
        /// <summary>
        /// Id of a dialog-based test in progress (speakers, webcam); card tests use active instead.
        /// </summary>
        private string runningTest;
        /// <summary>
        /// Set after a successful upload so FillNotice shows the link; Start clears it.
        /// </summary>
        private string sharedUrl;
        /// <summary>
        /// Demo-only option naming a test card to show in preview state at the top of the board.
        /// </summary>
        private string previewTest;

        /// <summary>
        /// Builds all cards once; later renders only refill and reorder them, never recreate them.
        /// </summary>
        public MainWindow(bool demo, string[] args)
            : base(MarkStyle.Inspector)
        {
            this.demo = demo;
            // A null argument list becomes empty so the LINQ in RestartElevated never sees null.
            this.args = args ?? new string[0];
            // The preview option is read only in demo mode, so a real check never shows a preview
            // card.
            previewTest = demo ? KitProgram.Option(this.args, "--demo-test") : null;
            InitialSize = new Size(1240, 880);
            MinimumWindowSize = new Size(820, 600);
            PrivacyText = "Everything is checked on this PC. Nothing is sent anywhere unless you click \"Share report\": that uploads the report (model, processor, memory, Windows version, check results, battery and drive details) to lanmelio.com to create a link. Serial numbers, product keys, user and computer names, files and network addresses are never read or sent. The microphone test only measures the sound level; nothing is recorded.";

            AddHeaderButton("Check again", "\uE72C", ButtonKind.Secondary,
                "Run the automatic checks again (F5)", Start);
            saveButton = AddHeaderButton("Save report", "\uE74E",
                ButtonKind.Secondary, "Save the report as a web page (Ctrl+S)", SaveReport);
            shareButton = AddHeaderButton("Share report", "\uE72D", ButtonKind.Primary,
                "Upload the report to lanmelio.com and copy a link", ShareReport);
            AddStandardButtons("/apps/used-laptop-inspector");

            notice = new NoticeCard(T);

            score = new ScoreCard(T, "Overall score");
            machine = new KeyValueCard(T, "This laptop");
            batteryStat = new StatCard(T, "Battery health");
            storageStat = new StatCard(T, "Storage");
            screenStat = new StatCard(T, "Screen");
            windowsStat = new StatCard(T, "Windows");

            attention = new ItemsCard(T, "What needs attention");
            attention.TitleNote = "Points taken off the score of 100";
            autoChecks = new ItemsCard(T, "System checks");
            autoChecks.TitleNote = "Automatic";
            deviceChecks = new ItemsCard(T, "Devices and power");
            deviceChecks.TitleNote = "Automatic";
            tests = new ItemsCard(T, "Hands-on tests");
            tests.TitleNote = "About 5 minutes";

            keyboard = new KeyboardCard(T);
            touchpad = new TouchpadCard(T);
            mic = new MicCard(T);
            usb = new UsbCard(T);
            charger = new ChargerCard(T);
            fan = new FanCard(T);
            // Only these six tests run inside a card; screen, speakers and webcam run from dialogs
            // and have no entry here.
            testCards.AddRange(new TestCard[] { keyboard, touchpad, mic, usb, charger, fan });
            foreach (TestCard card in testCards)
            {
                // Each delegate closes over its own card, so Completed reports the right TestId
                // and Cancelled compares the right card.
                TestCard captured = card;
                card.Completed = delegate(TestResult r) { OnTestDone(captured.TestId, r); };
                card.Cancelled = delegate
                {
                    // Clears active only if this card is still the one running, so a late cancel
                    // from a replaced card cannot drop the current test.
                    if (ReferenceEquals(active, captured)) { active = null; }
                    Render(false);
                };
            }
            // Retest from the keyboard result view goes through StartTest, which stops any other
            // running card first.
            keyboard.RetestAction = delegate { StartTest("keyboard"); };
            cta = new CtaCard(T);
            // With no data yet, the link is built from a null machine.
            cta.PrimaryAction = delegate { Links.Open(this, SiteLinks.Go("laptop", SiteLinks.Machine(data == null ? null : data.Machine))); };
            cta.SecondaryAction = delegate { Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", "used-laptop-checklist"))); };
            tools = new ToolsCard(T, this);

            // Both stay off until Render has data; Start turns them off again while a new check
            // runs.
            saveButton.Enabled = false;
            shareButton.Enabled = false;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The first check starts once the window is visible, so the busy view can show
            // progress.
            Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancels a running card test (microphone, USB polling and so on) before the window
            // goes away.
            StopActiveTest();
            base.OnFormClosing(e);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // F5 repeats the check and Ctrl+S saves. Both return true so the key does not also
            // reach the focused control.
            if (keyData == Keys.F5) { Start(); return true; }
            if (keyData == (Keys.S | Keys.Control)) { SaveReport(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private const int WmDeviceChange = 0x0219;

        protected override void WndProc(ref Message m)
        {
            // Device-change messages are forwarded only while the USB test runs. usb is
            // null-checked because window messages can arrive before the constructor has set it.
            if (m.Msg == WmDeviceChange && usb != null && usb.IsRunning)
            {
                usb.OnDeviceChange(m.WParam, m.LParam);
            }
            base.WndProc(ref m);
        }

        protected override void OnResize(EventArgs e)
        {
            // score is null while the base constructor runs, so spans are applied only once the
            // cards exist.
            if (score != null) { ApplySpans(); }
            base.OnResize(e);
        }

        /// <summary>Defers an action out of the current event handler, so any dialog it
        /// shows opens only after the handler has returned.</summary>
        private Action Later(Action a)
        {
            // Returns a new action that defers a on each call. Buttons can then run code that
            // opens a dialog without blocking inside the click handler that triggered it.
            return delegate { Defer(delegate { a(); }); };
        }

        // ------------------------------------------------------------------ checking

        private void Start()
        {
            // Any card test is stopped and the dialog-test flag cleared, because a new check
            // replaces the data those tests would write into.
            StopActiveTest();
            runningTest = null;
            sharedUrl = null;
            if (demo)
            {
                // Demo data is built synchronously, with no busy view and no carried-over test
                // results.
                data = DemoData.Create();
                Render(true);
                return;
            }

            // A re-check keeps the manual test results.
            Dictionary<string, TestResult> keep = data != null && !data.Demo
                ? new Dictionary<string, TestResult>(data.Tests) : null;
            // keep is a copy made before the background work starts. Merging it into the new
            // inspection keeps every earlier manual result, overriding whatever the collector put
            // under the same id.
            saveButton.Enabled = false;
            shareButton.Enabled = false;
            SetSubtitle("Checking this PC…");
            ShowBusy("Checking this laptop",
                     "Reading the battery, storage, screen, devices and Windows activation. This takes a few seconds.");
            // Collector.Collect runs off the UI thread. The success and failure callbacks then
            // update data and the UI, and a failure offers Try again, which re-enters Start.
            RunAsync<Inspection>(delegate { return Collector.Collect(); }, delegate(Inspection r)
            {
                if (keep != null)
                {
                    foreach (KeyValuePair<string, TestResult> kv in keep)
                    {
                        r.Tests[kv.Key] = kv.Value;
                    }
                }
                data = r;
                Render(true);
            }, delegate(Exception ex)
            {
                KitProgram.LogError(ex);
                ShowMessage(Tone.Bad, "Could not check this PC", ex.Message)
                    .AddAction("Try again", ButtonKind.Primary, "\uE72C", Start);
            });
        }

        private void SwitchMode(bool toDemo)
        {
            // data is cleared before Start, so no test results are carried across a switch between
            // demo and real mode.
            demo = toDemo;
            previewTest = null;
            data = null;
            Start();
        }

        private void Render(bool scrollToTop)
        {
            // Nothing can be shown before the first inspection arrives.
            if (data == null) { return; }
            // Evaluation runs first because every Fill method below reads eval.
            eval = Evaluator.Run(data);
            SetSubtitle(data.Machine.DisplayName + (demo ? " · demo" : " · checked " + data.When.ToString("HH:mm")));
            saveButton.Enabled = true;
            shareButton.Enabled = true;

            FillNotice();
            score.Set(eval.Score, null, eval.Verdict, eval.Tone, eval.Caption);
            FillMachine();
            FillStats();
            FillAttention();
            FillAutoChecks();
            FillTests();
            FillCta();

            List<CardBase> cards = new List<CardBase>();
            if (notice.HasContent) { cards.Add(notice); }
            // A preview card appears only in demo mode, when an option named it and no card test
            // is running. FirstOrDefault gives null for an unknown name, and then nothing is
            // added.
            TestCard preview = demo && previewTest != null && active == null
                ? testCards.FirstOrDefault(delegate(TestCard c) { return c.TestId == previewTest; }) : null;
            if (preview != null)
            {
                preview.Preview(data);
                cards.Add(preview);
            }
            cards.Add(score);
            cards.Add(machine);
            cards.Add(batteryStat);
            cards.Add(storageStat);
            cards.Add(screenStat);
            cards.Add(windowsStat);
            cards.Add(attention);
            cards.Add(tests);
            // The running card sits right after the hands-on test list so its controls appear next
            // to the rows that launched it.
            if (active != null) { cards.Add(active); }
            // The keyboard card is shown in result mode only when a keyboard result with pressed
            // keys exists and the card is neither running nor previewed. This keeps one card from
            // being added twice.
            TestResult keyboardResult = data.Test("keyboard");
            if (!ReferenceEquals(active, keyboard) && !ReferenceEquals(preview, keyboard) && keyboardResult != null && keyboardResult.PressedKeys != null)
            {
                keyboard.ShowResult(keyboardResult);
                keyboard.SetResultButtons();
                cards.Add(keyboard);
            }
            cards.Add(autoChecks);
            cards.Add(deviceChecks);
            cards.Add(cta);
            cards.Add(tools);

            // Spans are set before ShowCards so the layout uses the current window width.
            ApplySpans();
            ShowCards(scrollToTop, cards.ToArray());
            ContentReady();
        }

        private void ApplySpans()
        {
            if (T == null) { return; }
            // board is the usable width in unscaled units: the client width less T.S(44) and 20
            // scaled pixels, divided by the scale. At 1000 or more the score and machine cards
            // share a row (3 + 9) and the two check lists sit side by side (6 + 6). Below that
            // they split 6 + 6 and each list takes the full 12.
            int board = (int)(((ClientSize.Width - T.S(44)) - 20 * T.Scale) / T.Scale);
            bool wide = board >= 1000;
            score.Span = wide ? 3 : 6;
            machine.Span = wide ? 9 : 6;
            autoChecks.Span = wide ? 6 : 12;
            deviceChecks.Span = wide ? 6 : 12;
        }

        private void FillNotice()
        {
            // The notice shows one message, picked in this order: shared link, demo, virtual
            // machine, desktop, tests still to run while idle, all done, and otherwise an empty
            // notice.
            if (sharedUrl != null)
            {
                // Copied into a local so the Open link action keeps this link even after sharedUrl
                // is cleared.
                string url = sharedUrl;
                notice.Set(Tone.Good, "Report shared. The link is copied to the clipboard: " + url,
                    "Open link", Later(delegate { Links.Open(this, url); }));
                return;
            }
            MachineInfo m = data.Machine;
            if (demo)
            {
                notice.Set(Tone.Info, "Demo data: a used Lenovo ThinkPad T480s with a worn battery and one dead key. Click \"Check this PC\" to inspect the laptop you are using.",
                    "Check this PC", Later(delegate { SwitchMode(false); }));
                return;
            }
            if (m.IsVirtualMachine)
            {
                notice.Set(Tone.Warn, "This looks like a virtual machine, so the battery, screen and devices of a real laptop can't be checked here. Click \"Show demo\" to see a complete check.",
                    "Show demo", Later(delegate { SwitchMode(true); }));
                return;
            }
            if (!m.IsLaptop)
            {
                notice.Set(Tone.Info, "This PC looks like a desktop, so battery and charger checks don't apply. Run the app on the laptop you want to check, or click \"Show demo\" to see a full report.",
                    "Show demo", Later(delegate { SwitchMode(true); }));
                return;
            }
            string next = eval.NextTest;
            // While a test is running this case is skipped and the notice ends up empty. Example:
            // with 9 tests and 3 done it reads "6 hands-on tests left" and the button says Next
            // test.
            if (next != null && active == null && runningTest == null)
            {
                notice.Set(Tone.Info, eval.TestsDone == 0
                        ? "Automatic checks are done. Now run the hands-on tests (keyboard, screen, speakers and more): they take about 5 minutes."
                        : (eval.TestsTotal - eval.TestsDone) + " hands-on tests left. Run them for a complete score.",
                    eval.TestsDone == 0 ? "Start tests" : "Next test",
                    Later(delegate { StartTest(next); }));
                return;
            }
            // next is null only when the evaluation finds no test left to run.
            if (next == null)
            {
                notice.Set(Tone.Good, "All checks are done. Save the report or share a link with the buyer or seller.",
                    "Save report", Later(SaveReport));
                return;
            }
            // Setting null text clears the notice, so Render's HasContent check leaves the card
            // off the board.
            notice.Set(Tone.Info, null, null, null);
        }

        private void FillMachine()
        {
            machine.Clear();
            foreach (KeyValuePair<string, string> row in ReportWriter.MachineRows(data))
            {
                Tone vt = Tone.Neutral;
                if (row.Key == "Activation")
                {
                    // Only the Activation row gets a colour: Activated is good, Not activated is
                    // bad, and any other text stays neutral.
                    vt = row.Value == "Activated" ? Tone.Good
                       : row.Value == "Not activated" ? Tone.Bad : Tone.Neutral;
                }
                machine.Add(row.Key, row.Value, vt);
            }
            machine.Title = (data.IsLaptop || demo) ? "This laptop" : "This PC";
        }

        private void FillStats()
        {
            BatteryInfo b = data.Battery;
            // Relies on the evaluation always containing a check with the id "battery"; First
            // throws InvalidOperationException when there is none.
            Check bc = eval.Auto.First(delegate(Check c) { return c.Id == "battery"; });
            // Example: a HealthPct of 72.4 shows "72%" and sets the bar fraction to 0.724. With
            // FullWh 41.3 and DesignWh 57 the detail starts with "41.3 of 57 Wh".
            if (b != null && b.Present && b.HealthPct.HasValue)
            {
                List<string> bits = new List<string>();
                if (b.FullWh.HasValue && b.DesignWh.HasValue)
                {
                    bits.Add(b.FullWh.Value.ToString("0.#") + " of " + b.DesignWh.Value.ToString("0.#") + " Wh");
                }
                if (b.Cycles.HasValue) { bits.Add(Fmt.Plural(b.Cycles.Value, "cycle", "cycles")); }
                batteryStat.Set(b.HealthPct.Value.ToString("0") + "%", null, bits.Count > 0 ? string.Join(" · ", bits.ToArray()) : "Capacity compared with new", Check.ToneOf(bc.Status));
                batteryStat.Fraction = b.HealthPct.Value / 100.0;
                // The chip follows the battery check: Pass gives Good, Warn gives Worn, and any
                // other status gives Replace.
                batteryStat.ChipText = bc.Status == CheckStatus.Pass ? "Good" : (bc.Status == CheckStatus.Warn ? "Worn" : "Replace");
            }
            else
            {
                // Without a health figure, the bar and chip are cleared so values from an earlier
                // render do not stay behind.
                batteryStat.Fraction = null;
                batteryStat.ChipText = null;
                if (b != null && b.Present)
                {
                    batteryStat.Set("?", null, "The battery doesn't report its capacity", Tone.Neutral);
                }
                else
                {
                    batteryStat.Set("None", null, data.IsLaptop ? "No battery detected" : "No battery (desktop PC)", data.IsLaptop ? Tone.Bad : Tone.Neutral);
                }
            }

            // Only internal drives count. External drives are skipped both for the headline and
            // for the "+N more" count; with three internal drives the detail ends in "+2 more".
            DiskInfo d = data.Disks.FirstOrDefault(delegate(DiskInfo x) { return !x.External; });
            Check dc = eval.Auto.FirstOrDefault(delegate(Check c) { return c.Id == "disk-1"; });
            if (d != null)
            {
                int more = data.Disks.Count(delegate(DiskInfo x) { return !x.External; }) - 1;
                string kind = d.Kind ?? "drive";
                storageStat.Set(Fmt.Bytes(d.SizeBytes), kind,
                    (d.Bus != null ? d.Bus + " · " : "") + (d.Health ?? "Health unknown") + (more > 0 ? " · +" + more + " more" : ""),
                    dc == null ? Tone.Neutral : (dc.Status == CheckStatus.Pass ? Tone.Good : Check.ToneOf(dc.Status)));
                storageStat.ChipText = d.Health;
            }
            else
            {
                storageStat.ChipText = null;
                storageStat.Set("—", null, "No drive information", Tone.Neutral);
            }

            DisplayInfo dp = data.MainDisplay;
            if (dp != null)
            {
                // With a known diagonal, the inch text is the main value and the resolution goes
                // underneath. Without it, the resolution becomes the main value. A refresh rate of
                // 1 Hz or less is left out.
                screenStat.Set(dp.Inches.HasValue ? Evaluator.InchText(dp.Inches.Value) : dp.Width + "×" + dp.Height,
                    dp.Inches.HasValue ? dp.Width + " × " + dp.Height : null,
                    (dp.RefreshHz > 1 ? dp.RefreshHz + " Hz · " : "") + (dp.Internal ? "built-in screen" : "monitor"),
                    Tone.Neutral);
            }
            else
            {
                screenStat.Set("—", null, "No display information", Tone.Neutral);
            }

            // LicenseStatus 1 counts as activated. Every other non-null value counts as not
            // activated, and null means the status could not be read.
            if (!data.LicenseStatus.HasValue)
            {
                windowsStat.Set("Unknown", null, data.OsText, Tone.Neutral);
                windowsStat.ChipText = null;
            }
            else if (data.LicenseStatus.Value == 1)
            {
                windowsStat.Set("Activated", null, data.OsText, Tone.Good);
                windowsStat.ChipText = null;
            }
            else
            {
                windowsStat.Set("Not activated", null, data.OsText, Tone.Bad);
                windowsStat.ChipText = null;
            }
            windowsStat.Label = "Windows";
        }

        private void FillAttention()
        {
            List<Item> items = new List<Item>();
            foreach (Check c in eval.Attention)
            {
                // Tips are always shown as info. Otherwise Fail maps to bad, Warn to warn, and
                // anything else to info.
                Tone t = c.Tip ? Tone.Info : (c.Status == CheckStatus.Fail ? Tone.Bad : (c.Status == CheckStatus.Warn ? Tone.Warn : Tone.Info));
                // ?? binds looser than +, so a check without a Headline shows "Title: Value".
                Item it = new Item(t, c.Headline ?? c.Title + ": " + c.Value, c.Detail);
                // A deduction of 5 shows "−5". Tips with no deduction are marked "Tip" instead.
                if (c.Deduction > 0) { it.Value = "−" + c.Deduction; }
                else if (c.Tip) { it.Value = "Tip"; }
                if (c.PartKind != null)
                {
                    string kind = c.PartKind;
                    // Part links use the check's own parameters when present, and fall back to the
                    // machine description.
                    Dictionary<string, string> p = c.PartParams ?? SiteLinks.Machine(data.Machine);
                    it.WithAction(c.PartLabel ?? "Find parts", "\uE7BF", delegate { Links.Open(this, SiteLinks.Go(kind, p)); });
                }
                items.Add(it);
            }

            // The reminder row lists the titles of tests not run, in lower case. Its Start or Next
            // test button appears only while no test of either kind is running.
            int left = eval.TestsTotal - eval.TestsDone;
            string nextTest = eval.NextTest;
            if (left > 0 && nextTest != null)
            {
                List<string> notRun = eval.Tests.Where(delegate(Check t) { return t.Status == CheckStatus.NotRun; }).Select(delegate(Check t) { return t.Title.ToLowerInvariant(); }).ToList();
                Item it = new Item(Tone.Neutral, left == 1 ? "1 hands-on test not done yet" : left + " hands-on tests not done yet", "Not tested: " + string.Join(", ", notRun.ToArray()) + ". Problems found there would lower the score.");
                it.Glyph = "\uE823";
                if (active == null && runningTest == null)
                {
                    it.WithAction(eval.TestsDone == 0 ? "Start tests" : "Next test", "\uE768", Later(delegate { StartTest(nextTest); }));
                    it.ActionKind = ButtonKind.Primary;
                }
                items.Add(it);
            }

            // An empty list would look broken, so a single "No problems found" row stands in for
            // it.
            if (items.Count == 0)
            {
                items.Add(new Item(Tone.Good, "No problems found", "Everything that was checked works as it should."));
            }
            attention.SetItems(items);
        }

        private void FillAutoChecks()
        {
            List<Item> system = new List<Item>();
            List<Item> devs = new List<Item>();
            foreach (Check c in eval.Auto)
            {
                Item it = new Item(Check.ToneOf(c.Status), c.Title, c.Detail);
                it.Value = c.Value;
                // Checks that need elevation get an extra sentence and a button that restarts the
                // app as administrator.
                if (c.AdminHint)
                {
                    it.Detail += " Run as administrator to see power-on hours and SSD wear.";
                    it.WithAction("Run as admin", "\uEA18", Later(RestartElevated));
                }
                // Ids in DeviceIds go to the devices card; all other automatic checks go to the
                // system card.
                if (DeviceIds.Contains(c.Id)) { devs.Add(it); } else { system.Add(it); }
            }
            autoChecks.SetItems(system);
            deviceChecks.SetItems(devs);
        }

        /// <summary>
        /// Automatic check ids that belong on the devices and power card rather than the system
        /// card.
        /// </summary>
        private static readonly string[] DeviceIds = new string[] { "wifi", "bluetooth", "camera", "microphone", "speakers", "power" };

        private void FillTests()
        {
            List<Item> items = new List<Item>();
            string nextTest = eval.NextTest;
            foreach (Check c in eval.Tests)
            {
                // The test id is the check id without its first five characters. It must match the
                // card TestId values and the StartTest cases, and check ids shorter than five
                // characters would throw here.
                string id = c.Id.Substring(5);
                // A row counts as running for either test kind: an active card with this id, or a
                // dialog test recorded in runningTest.
                bool running = (active != null && active.TestId == id) || runningTest == id;
                Item it = new Item(Check.ToneOf(c.Status), c.Title, c.Detail);
                it.Value = c.Status == CheckStatus.NotRun ? null : Evaluator.StatusLabel(c.Status);
                if (c.Status == CheckStatus.NotRun) { it.Glyph = c.Glyph; }
                it.Running = running;
                if (running)
                {
                    it.Value = "Running";
                    // Only card tests can be cancelled from the list; dialog tests end when their
                    // dialog is answered.
                    if (active != null) { it.WithAction("Cancel", "\uE711", Later(delegate { StopActiveTest(); Render(false); })); }
                }
                else
                {
                    it.WithAction(c.Status == CheckStatus.NotRun ? "Test" : "Test again", c.Status == CheckStatus.NotRun ? "\uE768" : "\uE72C", Later(delegate { StartTest(id); }));
                    // Only the next suggested test gets the primary style, and only while nothing
                    // is running.
                    if (id == nextTest && active == null && runningTest == null) { it.ActionKind = ButtonKind.Primary; }
                }
                items.Add(it);
            }
            tests.SetItems(items);
        }

        private void FillCta()
        {
            MachineInfo m = data.Machine;
            // Demo data is always treated as a laptop, so the parts wording is used there too.
            if (data.IsLaptop || demo)
            {
                string model = m.FriendlyModel ?? m.DisplayName ?? "this laptop";
                cta.Set("Parts for " + model, "Batteries, chargers, keyboards, screens and upgrades that fit this exact model, plus our checklist for buying a used laptop.", "Find parts", "Used laptop checklist");
            }
            else
            {
                cta.Set("Checking a used laptop?", "Run this app on the laptop itself. lanmelio.com finds batteries, chargers, keyboards and screens that fit the exact model.", "Open the parts finder", "Used laptop checklist");
            }
        }

        // ------------------------------------------------------------------ hands-on tests

        private void StartTest(string id)
        {
            // Buttons can fire before the first inspection arrives, so a missing inspection is
            // ignored.
            if (data == null) { return; }
            // Any running card is cancelled first, so at most one card test runs at a time. An
            // unknown id then does nothing more.
            StopActiveTest();
            switch (id)
            {
                case "keyboard": RunCardTest(keyboard); break;
                case "touchpad": RunCardTest(touchpad); break;
                case "microphone": RunCardTest(mic); break;
                case "usb": RunCardTest(usb); break;
                case "charger": RunCardTest(charger); break;
                case "fan": RunCardTest(fan); break;
                case "screen": RunScreenTest(); break;
                case "speakers": RunSpeakerTest(); break;
                case "webcam": RunWebcamTest(); break;
            }
        }

        private void RunCardTest(TestCard card)
        {
            // active is set before Render so the card is placed on the board and its row shows
            // Running.
            active = card;
            // The card joins the board before it begins: OnBegin needs the window and its handle.
            Render(false);
            card.Begin(data);
            // The card may refuse to start.
            if (!card.IsRunning) { return; }
            ScrollIntoView(card);
        }

        private void StopActiveTest()
        {
            if (active != null)
            {
                // active is cleared before Cancel, so nothing that runs during Cancel still sees
                // the card as active.
                TestCard a = active;
                active = null;
                a.Cancel();
            }
        }

        private void OnTestDone(string id, TestResult r)
        {
            // active is cleared only when the finishing card is the active one and its id matches;
            // a result from any other card leaves the running test alone.
            foreach (TestCard card in testCards)
            {
                if (ReferenceEquals(card, active) && card.TestId == id) { active = null; }
            }
            runningTest = null;
            if (data == null) { return; }
            // The result replaces any earlier one for the same id, and the next Render recomputes
            // the score from it.
            data.Tests[id] = r;
            Render(false);
            // After a keyboard test with recorded keys the view scrolls to the keyboard card's key
            // map; otherwise it scrolls to the test list.
            Control target = (id == "keyboard" && r.PressedKeys != null) ? (Control)keyboard : tests;
            ScrollIntoView(target);
        }

        private void RunScreenTest()
        {
            bool completed;
            // The full-screen pattern form covers the screen the window is on and blocks until it
            // closes. Only a completed run leads to the question.
            using (ScreenTestForm form = new ScreenTestForm(T, Screen.FromControl(this).Bounds))
            {
                form.ShowDialog(this);
                completed = form.Completed;
            }
            if (!completed) { return; }
            int c = AskDialog.Show(this, T, Tone.Info, "Did the screen look right?",
                "Did you see dots that stayed black or colored (dead or stuck pixels), bright patches near the edges (backlight bleed) or uneven brightness?",
                null,
                new Choice("Screen looks fine", ButtonKind.Primary),
                new Choice("I saw a problem", ButtonKind.Secondary),
                new Choice("Run again", ButtonKind.Secondary, "\uE72C"));
            switch (c)
            {
                case 0: OnTestDone("screen", new TestResult(CheckStatus.Pass, "Looks fine", "No dead pixels, bright spots or light bleed seen.")); break;
                case 1: OnTestDone("screen", new TestResult(CheckStatus.Fail, "Screen problem", "You saw dead or stuck pixels, light bleed or uneven brightness.")); break;
                // Run again is deferred so this dialog has closed before the pattern form reopens.
                // Any other return value leaves the screen result unchanged.
                case 2: Defer(RunScreenTest); break;
            }
        }

        private void RunSpeakerTest()
        {
            // With no audio output device, no tone can play. A laptop fails the test, while a
            // desktop skips it because speakers are optional there.
            if (NativeMethods.SafeWaveOutCount() == 0)
            {
                if (data.IsLaptop)
                {
                    OnTestDone("speakers", new TestResult(CheckStatus.Fail, "No audio output", "Windows has no audio output device. The audio driver may be missing or the speakers broken."));
                }
                else
                {
                    OnTestDone("speakers", new TestResult(CheckStatus.Skip, "No audio output", "No speakers or headphones are connected."));
                }
                return;
            }
            // The Running state is shown while the tone plays. AskSpeakers clears it once the
            // dialog is answered.
            runningTest = "speakers";
            Render(false);
            byte[] wav = ToneWav.LeftThenRight();
            PlayAsync(wav, delegate
            {
                // The window may close while the tone plays, so the question is asked only if it
                // still exists.
                if (!IsDisposed) { AskSpeakers(wav); }
            });
        }

        private void PlayAsync(byte[] wav, MethodInvoker then)
        {
            // Playback runs on its own thread because PlaySync blocks until the tone ends; the UI
            // stays responsive meanwhile.
            Thread t = new Thread(delegate()
            {
                try
                {
                    using (MemoryStream ms = new MemoryStream(wav))
                    using (System.Media.SoundPlayer p = new System.Media.SoundPlayer(ms))
                    {
                        p.PlaySync();
                    }
                }
                catch (Exception ex) { KitProgram.LogError(ex); }
                try
                {
                    // The callback goes back to the UI thread through BeginInvoke. The catch
                    // covers the handle being destroyed between the check and the call.
                    if (then != null && !IsDisposed && IsHandleCreated) { BeginInvoke(then); }
                }
                catch (InvalidOperationException) { }
            });
            // A background thread does not keep the process alive if the window closes mid-tone.
            t.IsBackground = true;
            t.Start();
        }

        private void AskSpeakers(byte[] wav)
        {
            Choice replay = new Choice("Play again", ButtonKind.Link, "\uE768");
            // Play again stays in the dialog and replays the tone without a callback, so no second
            // dialog opens. Because it is choice 0, the real answers are 1 to 3.
            replay.KeepOpen = true;
            replay.Run = delegate { PlayAsync(wav, null); };
            int c = AskDialog.Show(this, T, Tone.Info, "Which tones did you hear?",
                "A tone played on the left speaker, then on the right one. Listen for crackling or buzzing too. Use the built-in speakers, not headphones.",
                null,
                replay,
                new Choice("Heard both clearly", ButtonKind.Primary),
                new Choice("Only one side", ButtonKind.Secondary),
                new Choice("Nothing or distorted", ButtonKind.Secondary));
            // Cleared before OnTestDone so the next Render no longer shows speakers as running.
            // Closing the dialog without an answer just redraws.
            runningTest = null;
            if (c == 1) { OnTestDone("speakers", new TestResult(CheckStatus.Pass, "Both sides", "The tone was heard clearly on the left and on the right.")); }
            else if (c == 2) { OnTestDone("speakers", new TestResult(CheckStatus.Fail, "One side only", "Only one speaker played the tone.")); }
            else if (c == 3) { OnTestDone("speakers", new TestResult(CheckStatus.Fail, "No sound", "The speakers played nothing, or the sound was distorted.")); }
            else { Render(false); }
        }

        private void RunWebcamTest()
        {
            if (data.Devices.Cameras.Count == 0)
            {
                // With no camera found, a laptop fails. A camera-less desktop skips only when the
                // device list was actually queried; an unqueried list counts as a failure.
                if (data.IsLaptop || !data.Devices.Queried)
                {
                    OnTestDone("webcam", new TestResult(CheckStatus.Fail, "No camera found", "Windows doesn't see a camera. It may be switched off in the BIOS, covered by a privacy switch or broken."));
                }
                else
                {
                    OnTestDone("webcam", new TestResult(CheckStatus.Skip, "No camera", "No camera is connected to this PC."));
                }
                return;
            }
            runningTest = "webcam";
            Render(false);
            // Hand the job to the Windows Camera app and ask how the picture looks.
            bool opened = true;
            try
            {
                // The Windows Camera app is started through its URI scheme with shell execute. If
                // it cannot start, the dialog asks the user to open it by hand.
                ProcessStartInfo psi = new ProcessStartInfo("microsoft.windows.camera:");
                psi.UseShellExecute = true;
                // Process.Start can return null for shell launches; using tolerates that, and the
                // handle is released without waiting for the app.
                using (Process.Start(psi)) { /* the Camera app runs on its own */ }
            }
            catch (Win32Exception) { opened = false; }
            catch (InvalidOperationException) { opened = false; }
            int c = AskDialog.Show(this, T, Tone.Info, opened
                    ? "Does the Camera app show a clear picture?"
                    : "Open the Camera app",
                (opened ? "The Windows Camera app is open. " : "The Camera app could not be opened automatically: open it from the Start menu. ") +
                "Check that the picture is sharp and moves smoothly, then come back here and answer. Nothing is recorded by this app.",
                null,
                new Choice("Picture looks good", ButtonKind.Primary),
                new Choice("No picture or a bad picture", ButtonKind.Secondary),
                new Choice("Couldn't test", ButtonKind.Secondary));
            // The dialog blocks until answered, so Running shows only while the question is open.
            // Choice 2 records a skip, and any other return value leaves the result as it was.
            runningTest = null;
            if (c == 0) { OnTestDone("webcam", new TestResult(CheckStatus.Pass, "Picture OK", "The Camera app showed a clear picture.")); }
            else if (c == 1) { OnTestDone("webcam", new TestResult(CheckStatus.Fail, "Bad picture", "The camera showed no picture or a poor one.")); }
            else if (c == 2) { OnTestDone("webcam", new TestResult(CheckStatus.Skip, "Not tested", "The camera could not be checked.")); }
            else { Render(false); }
        }

        private void ScrollIntoView(Control card)
        {
            // The card's parent panel scrolls inside a host by moving its Top into negative
            // values. The vertical scroll bar is looked up among the host's controls.
            Control panel = card.Parent;
            if (panel == null || !card.Visible) { return; }
            Control host = panel.Parent;
            if (host == null) { return; }
            VScrollBar bar = host.Controls.OfType<VScrollBar>().FirstOrDefault();
            if (bar == null || !bar.Visible) { return; }
            // The visible window runs from -panel.Top to that value plus the host height. A card
            // already fully inside it is left where it is.
            int top = -panel.Top;
            int height = host.ClientSize.Height;
            if (card.Top >= top && card.Bottom <= top + height) { return; }
            // The highest reachable scroll value is Maximum - LargeChange + 1. For example,
            // Maximum 3000 and LargeChange 800 give 2201, so a card at 2500 scrolls only to 2201.
            int max = Math.Max(0, bar.Maximum - bar.LargeChange + 1);
            // The target leaves a T.S(16) gap above the card and is clamped between 0 and that
            // maximum.
            int want = Math.Max(0, Math.Min(max, card.Top - T.S(16)));
            bar.Value = want;
            panel.Top = -want;
            panel.Update();
        }

        private void RestartElevated()
        {
            // Shell execute with the runas verb makes Windows ask for elevation before the new
            // copy starts.
            ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath);
            psi.UseShellExecute = true;
            psi.Verb = "runas";
            // The original arguments are passed on, less --demo once this copy checks this PC, so
            // the elevated copy starts in the same mode.
            psi.Arguments = string.Join(" ", args.Where(delegate(string s) { return demo || s != "--demo"; }).Select(delegate(string s) { return Quote(s); }).ToArray());
            try
            {
                using (Process.Start(psi)) { /* the new elevated copy starts its own check */ }
                // This copy closes only after the elevated copy has started.
                Close();
            }
            catch (Win32Exception) { /* elevation declined: keep this copy and its results */ }
        }

        private static string Quote(string a)
        {
            // An empty argument becomes a pair of quotes so it is not lost. An argument with a
            // space, tab or quote is wrapped in quotes with inner quotes backslash-escaped: my
            // file becomes "my file". Other arguments pass unchanged.
            if (string.IsNullOrEmpty(a)) { return "\"\""; }
            if (a.IndexOfAny(new char[] { ' ', '\t', '"' }) >= 0) { return "\"" + a.Replace("\"", "\\\"") + "\""; }
            return a;
        }

        private void SaveReport()
        {
            // Saving needs both the inspection and its evaluation; before the first Render there
            // is nothing to write.
            if (data == null || eval == null) { return; }
            string path;
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "Save the laptop report";
                dlg.Filter = "Web page (*.html)|*.html";
                dlg.DefaultExt = "html";
                dlg.AddExtension = true;
                dlg.OverwritePrompt = true;
                dlg.FileName = ReportWriter.SuggestedFileName(data);
                if (dlg.ShowDialog(this) != DialogResult.OK) { return; }
                path = dlg.FileName;
            }
            try
            {
                // The whole report is one HTML string from ReportWriter, written in UTF-8.
                File.WriteAllText(path, ReportWriter.Html(data, eval), new UTF8Encoding(false)); // no BOM
            }
            catch (Exception ex)
            {
                // File-system, permission and security errors are shown to the user. Every other
                // exception is rethrown unchanged.
                if (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
                {
                    AskDialog.Show(this, T, Tone.Bad, "The report could not be saved", ex.Message, null, new Choice("Close", ButtonKind.Secondary));
                    return;
                }
                throw;
            }
            int c = AskDialog.Show(this, T, Tone.Good, "Report saved", Path.GetFileName(path) + " is a single web page: open it in any browser, print it or send it to the buyer or seller.",
                null, new Choice("Open report", ButtonKind.Primary, "\uE8E5"), new Choice("Close", ButtonKind.Secondary));
            if (c == 0)
            {
                try
                {
                    // The saved page is opened with the default handler for .html files. A failure
                    // to launch is ignored because the file is already saved.
                    ProcessStartInfo psi = new ProcessStartInfo(path);
                    psi.UseShellExecute = true;
                    using (Process.Start(psi)) { }
                }
                catch (Win32Exception) { }
                catch (InvalidOperationException) { }
            }
        }

        private void ShareReport()
        {
            if (data == null || eval == null) { return; }
            // Two JSON forms are built: the one with false as its third argument is uploaded, and
            // the one with true is only shown in the confirmation dialog.
            string safe = ReportWriter.Json(data, eval, false);
            // Show the report with \uXXXX escapes turned back into readable characters.
            string shown = Regex.Replace(ReportWriter.Json(data, eval, true),
                "\\\\u([0-9a-fA-F]{4})", delegate(Match mm) { return ((char)Convert.ToInt32(mm.Groups[1].Value, 16)).ToString(); });
            int c = AskDialog.Show(this, T, Tone.Info, "Share this report?",
                "The report below is uploaded to lanmelio.com and you get a link that anyone can open. It contains the laptop model, processor, memory, Windows version, the check results and battery and drive details. It never contains serial numbers, product keys, your user or computer name, files or network addresses.",
                shown, new Choice("Upload and copy link", ButtonKind.Primary, "\uE898"), new Choice("Cancel", ButtonKind.Secondary));
            if (c != 0) { return; }
            // Disabled during the upload so a second click cannot start another. ShareDone and
            // ShareFailed both turn it back on.
            shareButton.Enabled = false;
            SetSubtitle("Uploading the report…");
            string url = AppInfo.SiteBase + "/api/v1/reports";
            // The POST runs off the UI thread. The response goes to ShareDone and any exception to
            // ShareFailed.
            RunAsync<string>(delegate { return Http.PostJson(url, safe, 20000); }, ShareDone, ShareFailed, true);
        }

        private void ShareDone(string response)
        {
            shareButton.Enabled = true;
            string link = null;
            try
            {
                object o = Json.Parse(response);
                // Malformed JSON leaves link null. So does a url field whose address SafeLink
                // rejects.
                link = SafeLink(Json.Str(o, "url"));
            }
            catch (FormatException) { link = null; }
            // A response without an accepted link is handled like a failure with no exception, so
            // the dialog reports an unexpected answer.
            if (link == null) { ShareFailed(null); return; }
            // Clipboard errors are ignored because the link also appears in the notice.
            try { Clipboard.SetText(link); }
            catch (ExternalException) { /* the link is shown anyway */ }
            catch (ThreadStateException) { }
            // Render(true) scrolls to the top, where FillNotice now shows the shared link first.
            sharedUrl = link;
            Render(true);
            Links.Open(this, link);
        }

        /// <summary>A returned link is only used if it is a lanmelio.com (or
        /// configured-origin) URL; anything else is dropped rather than copied and opened.</summary>
        private static string SafeLink(string s)
        {
            Uri uri;
            // Only absolute http or https addresses are considered; blank or unparsable text gives
            // null.
            if (string.IsNullOrWhiteSpace(s) || !Uri.TryCreate(s.Trim(), UriKind.Absolute, out uri)) { return null; }
            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) { return null; }
            string host = uri.Host.ToLowerInvariant();
            // The site's own domain matches, and so does any subdomain. The leading dot means a
            // host that merely ends in the same letters does not match.
            bool trusted = host == "lanmelio.com" || host.EndsWith(".lanmelio.com", StringComparison.Ordinal);
            Uri configured;
            // Other hosts pass only when they equal the host of AppInfo.SiteBase, ignoring case.
            if (!trusted && Uri.TryCreate(AppInfo.SiteBase, UriKind.Absolute, out configured))
            {
                trusted = string.Equals(configured.Host, uri.Host, StringComparison.OrdinalIgnoreCase);
            }
            // A plain-http link to the site's own host is not accepted.
            if (uri.Scheme == Uri.UriSchemeHttp && (host == "lanmelio.com" || host.EndsWith(".lanmelio.com", StringComparison.Ordinal))) { trusted = false; }
            if (!trusted) { return null; }
            // AbsoluteUri returns the parsed, normalised form rather than the raw server text.
            return uri.AbsoluteUri;
        }

        private void ShareFailed(Exception ex)
        {
            // HttpFailure is an expected outcome and is not logged; any other exception is logged.
            if (ex != null && !(ex is HttpFailure)) { KitProgram.LogError(ex); }
            shareButton.Enabled = true;
            // Restores the subtitle that Render sets, replacing "Uploading the report…".
            if (data != null) { SetSubtitle(data.Machine.DisplayName + (demo ? " · demo" : " · checked " + data.When.ToString("HH:mm"))); }
            HttpFailure hf = ex as HttpFailure;
            // A missing or unknown exception gives the generic reason. An HttpFailure with a
            // status code reads, for example, "The server answered 503."; without a status code
            // its message is used.
            string reason = hf == null
                ? "The server gave an unexpected answer."
                : (hf.StatusCode > 0 ? "The server answered " + hf.StatusCode + "." : hf.Message);
            int c = AskDialog.Show(this, T, Tone.Warn, "Sharing is not available right now — save the report instead", "The report is a single web page you can send to anyone or print. (" + reason + ")", null,
                new Choice("Save report…", ButtonKind.Primary, "\uE74E"), new Choice("Close", ButtonKind.Secondary));
            // Save is deferred so this dialog has closed before the file dialog opens.
            if (c == 0) { Defer(SaveReport); }
        }
    }
}
