/*
 * Drives the hands-on test cards and the main window through the same entry points a user would
 * trigger, then checks the TestResult each card reports. Card-level tests go through Run, which
 * hooks Completed before Begin and then performs scripted input. Window-level tests open a window
 * over an Inspection, start a test by id and read the outcome back from that Inspection. Input is
 * fed by calling the named handlers through Call. Prompts are set up with Answer around the action
 * that raises them. Tests that build controls run inside Sta.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;
using static LanmeLio.Inspector.Tests.Support;

namespace LanmeLio.Inspector.Tests
{
    /// <summary>The hands-on tests whose logic runs without a person, as the window runs them.</summary>
    public class CardTests
    {
        /// <summary>
        /// Completed is hooked before Begin because a card with nothing to test can report during
        /// Begin itself, as the charger test shows by passing no action. The fixed size gives
        /// layout-derived rectangles such as BodyRect the same values on every run. The result
        /// stays null if the card never completes.
        /// </summary>
        static TestResult Run(TestCard card, Inspection x, System.Action<TestCard> act = null)
        {
            TestResult result = null;
            card.Completed = r => result = r;
            card.Size = new Size(1000, 700);
            card.Begin(x);
            act?.Invoke(card);
            return result;
        }

        /// <summary>
        /// Mouse events go to the TouchpadCard handler of that name at point p, with one click and
        /// no wheel delta.
        /// </summary>
        static void Mouse(TestCard card, string handler, MouseButtons button, Point p) =>
            Call(card, typeof(TouchpadCard), handler, new MouseEventArgs(button, 1, p.X, p.Y, 0));

        [Fact]
        public void TouchpadListsWhatDidNotWork() => Sta(() =>
        {
            var r = Run(new TouchpadCard(new Theme()), Bare(true), card =>
            {
                var pad = (Rectangle)Call(card, typeof(TouchpadCard), "PadRect", card.BodyRect);
                // The points sit one pixel in from the left and top edges and two in from the
                // right and bottom, because Right and Bottom lie just outside the rectangle; this
                // keeps every corner point inside the pad.
                int l = pad.Left + 1, rt = pad.Right - 2, t = pad.Top + 1, b = pad.Bottom - 2;
                foreach (var p in new[] { new Point(l, t), new Point(rt, t), new Point(l, b), new Point(rt, b) })
                    Mouse(card, "OnMouseMove", MouseButtons.None, p);
                // A left click inside the pad, together with the four corners, makes 5 of the 7
                // checks. That leaves right click and scroll, which the failure detail then lists.
                Mouse(card, "OnMouseDown", MouseButtons.Left, new Point(l + 200, t + 100));
                // A right click outside the pad does not count.
                Mouse(card, "OnMouseDown", MouseButtons.Right, new Point(l + 200, b + 40));
                Assert.Equal("5 of 7 checks done", ((TouchpadCard)card).StatusText);
                ClickButton(card, "Something didn't work");
            });
            Assert.Equal((CheckStatus.Fail, "2 checks failed", "Did not work: right click, scroll."), (r.Status, r.Value, r.Detail));
        });

        [Fact]
        public void FanPassesWhenTheAnswerIsSoundsFine() => Sta(() =>
        {
            var r = Run(new FanCard(new Theme()), Bare(true), card =>
            {
                // The answer is set up before the click and disposed after it, so the question the
                // click raises gets that choice.
                using (Answer("Sounds fine")) ClickButton(card, "Stop and answer");
            });
            Assert.Equal((CheckStatus.Pass, "Sounds fine"), (r.Status, r.Value));
        });

        [Fact]
        public void ChargerWithoutBatteryFailsALaptopAndSkipsADesktop() => Sta(() =>
        {
            // No action is passed, so the result comes from Begin alone. Bare(true) is the laptop
            // case and Bare(false) the desktop, as the test name says.
            var r = Run(new ChargerCard(new Theme()), Bare(true));
            Assert.Equal((CheckStatus.Fail, "No battery"), (r.Status, r.Value));
            r = Run(new ChargerCard(new Theme()), Bare(false));
            Assert.Equal(CheckStatus.Skip, r.Status);
        });

        [Fact]
        public void MicrophoneWithoutInputFailsALaptop() => Sta(() =>
        {
            // Mono has no winmm: no input device.
            var r = Run(new MicCard(new Theme()), Bare(true));
            Assert.Equal((CheckStatus.Fail, "No microphone"), (r.Status, r.Value));
        });

        [Fact]
        public void KeyboardMapsModifiersAndExtendedKeys()
        {
            // Map is called by name with no instance. A result of -1 means the event maps to no
            // key in KeyboardLayout.
            int Map(int vk, int scan, int flags) => (int)Call(null, typeof(KeyboardCard), "Map", vk, scan, flags);
            int Key(string name) => KeyboardLayout.IndexOf(name);
            Assert.Equal(Key("Left Shift"), Map(0xA0, 0x2A, 0));
            // Extended Left Shift and a Left Ctrl with scan bit 0x200 are synthesized companions.
            Assert.Equal(-1, Map(0xA0, 0x2A, 1));
            Assert.Equal(-1, Map(0xA2, 0x21D, 0));
            Assert.Equal(Key("Windows"), Map(0x5C, 0x5C, 1));
            Assert.Equal(Key("Print Screen"), Map(0x2C, 0x37, 1));
            // Other keys go by scan code and the extended flag: the arrow, not numpad 4.
            Assert.Equal(Key("Left Arrow"), Map(0x25, 0x4B, 1));
            // This has the same scan code as the arrow but no extended flag, and no layout key
            // answers to it.
            Assert.Equal(-1, Map(0x64, 0x4B, 0));
            // A scan value wider than one byte still resolves to a key.
            Assert.Equal(Key("Q"), Map(0x51, 0x110, 0));
        }

        [Fact]
        public void KeyboardMarksMissingKeysAsNotWorking() => Sta(() =>
        {
            var card = new KeyboardCard(new Theme());
            // No key is pressed before Done, so the chosen answer turns every required key into a
            // dead one.
            var r = Run(card, Bare(true), c =>
            {
                using (Answer("Mark as not working")) ClickButton(c, "Done");
            });
            // These are the indexes of the required keys in layout order; DeadKeys must equal this
            // list exactly, order included.
            var required = Enumerable.Range(0, KeyboardLayout.Keys.Count).Where(i => KeyboardLayout.Keys[i].Required).ToList();
            Assert.Equal((CheckStatus.Fail, required.Count + " keys not working"), (r.Status, r.Value));
            Assert.Equal(required, r.DeadKeys);
            Assert.Empty(r.PressedKeys);
            // Copies: the card's own sets can change later without touching the recorded result.
            Assert.NotSame(Field(card, "dead"), r.DeadKeys);
            Assert.NotSame(Field(card, "pressed"), r.PressedKeys);
        });

        /// <summary>
        /// Opens a main window over x, starts the test by id and reads its result from x before the
        /// window is disposed. It suits tests that finish inside StartTest.
        /// </summary>
        static TestResult StartTest(string id, Inspection x)
        {
            using (var w = Window(x))
            {
                Call(w, typeof(MainWindow), "StartTest", id);
                return x.Test(id);
            }
        }

        [Fact]
        public void KeyboardTestCapturesTheMainWindow() => Sta(() =>
        {
            using (var w = Window(Bare(true)))
            {
                Call(w, typeof(MainWindow), "StartTest", "keyboard");
                // The keyboard card's window field must hold the main window's handle.
                Assert.Equal(w.Handle, (IntPtr)Field(Field(w, "keyboard"), "window"));
            }
        });

        [Fact]
        public void UsbTestCountsAConnectedDevice() => Sta(() =>
        {
            var x = Bare(true);
            using (var w = Window(x))
            {
                Call(w, typeof(MainWindow), "StartTest", "usb");
                var card = (UsbCard)Field(w, "usb");
                Assert.Equal("Waiting for the first USB device…", card.StatusText);
                // A device-interface broadcast whose Size is its marshalled size is built in
                // unmanaged memory so the message's LParam can point at it. The false argument
                // skips freeing old contents, since the block is freshly allocated. FreeHGlobal
                // runs in finally, so the memory is released even if WndProc throws.
                var filter = new DevBroadcastInterface { Size = Marshal.SizeOf(typeof(DevBroadcastInterface)), DeviceType = NativeMethods.DBT_DEVTYP_DEVICEINTERFACE, ClassGuid = NativeMethods.UsbDeviceInterface };
                IntPtr p = Marshal.AllocHGlobal(filter.Size);
                try
                {
                    Marshal.StructureToPtr(filter, p, false);
                    // The message goes straight into WndProc, with the arrival code in WParam and
                    // the broadcast in LParam.
                    Call(w, typeof(MainWindow), "WndProc", Message.Create(w.Handle, 0x219, (IntPtr)NativeMethods.DBT_DEVICEARRIVAL, p));
                }
                finally { Marshal.FreeHGlobal(p); }
                // Single fails the test if the button is missing or appears twice. After one
                // arrival the button must be enabled.
                var pass = card.Controls.OfType<FlatButton>().Single(b => b.Text == "All ports worked");
                Assert.True(pass.Enabled);
                Click(pass);
            }
            // A single arrival must give the value "1 connection".
            Assert.Equal((CheckStatus.Pass, "1 connection"), (x.Test("usb").Status, x.Test("usb").Value));
        });

        [Fact]
        public void ScreenProblemFailsTheScreenTest() => Sta(() =>
        {
            var x = Bare(true);
            using (var w = Window(x))
            using (var clicks = new Timer { Interval = 30 })
            {
                // Each tick clicks the full-screen form on to its next color.
                clicks.Tick += delegate
                {
                    // The open forms are copied first because a click can close a form and change
                    // Application.OpenForms during the loop.
                    foreach (var f in Application.OpenForms.OfType<ScreenTestForm>().ToList())
                        Call(f, typeof(ScreenTestForm), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                };
                // The timer runs on the UI thread, so its ticks keep firing while StartTest waits
                // on the screen test. The ticks carry the test to its end, where the prepared
                // answer is given.
                clicks.Start();
                using (Answer("I saw a problem")) Call(w, typeof(MainWindow), "StartTest", "screen");
                Assert.Equal(CheckStatus.Fail, x.Test("screen").Status);
                // Besides failing, the screen test must carry its full TestDef deduction in the
                // window's evaluation.
                var c = ((Evaluation)Field(w, "eval")).Tests.Single(t => t.Id == "test-screen");
                Assert.Equal(TestDef.All.Single(d => d.Id == "screen").Deduction, c.Deduction);
            }
        });

        [Fact]
        public void DemoPreviewShowsTheKeyboardTestUnderWay() => Sta(() =>
        {
            // The demo arguments ask for a preview with the keyboard test under way.
            using (var w = new MainWindow(true, new[] { "--demo", "--demo-test", "keyboard" }))
            {
                Call(w, typeof(MainWindow), "Start");
                var card = (KeyboardCard)Field(w, "keyboard");
                Assert.NotNull(card.Parent);
                Assert.Equal(("Keyboard test", true, false), (card.Title, card.Showing, card.IsRunning));
                // Some keys, but not all, must be marked pressed, which shows partial progress.
                Assert.InRange(((System.Collections.Generic.HashSet<int>)Field(card, "pressed")).Count, 1, KeyboardLayout.Keys.Count - 1);
            }
        });

        [Fact]
        public void SpeakersWithoutOutputFailALaptop() => Sta(() =>
        {
            var r = StartTest("speakers", Bare(true));
            Assert.Equal((CheckStatus.Fail, "No audio output"), (r.Status, r.Value));
        });

        [Fact]
        public void WebcamWithoutCameraFailsALaptopAndSkipsAQueriedDesktop() => Sta(() =>
        {
            var r = StartTest("webcam", Bare(true));
            Assert.Equal((CheckStatus.Fail, "No camera found"), (r.Status, r.Value));
            // Bare(false) is the queried desktop, where a missing camera is skipped instead of
            // failed.
            Assert.Equal(CheckStatus.Skip, StartTest("webcam", Bare(false)).Status);
        });
    }
}
