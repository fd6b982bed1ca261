using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

// LANMELIO_WMI_ROWS and LANMELIO_SITE are process-wide, and the modal dialogs are found through
// Application.OpenForms: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeLio.Inspector.Tests
{
    static class Support
    {
        /// <summary>Runs the action on a fresh STA thread, where forms and modal loops work.</summary>
        public static void Sta(Action action)
        {
            Exception error = null;
            var t = new Thread(() => { try { action(); } catch (Exception ex) { error = ex; } });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            if (!t.Join(60000)) throw new TimeoutException("The UI thread did not finish.");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Runs the action with the WMI stand-in answering from these rows.</summary>
        public static T WithRows<T>(string rows, Func<T> action)
        {
            string path = Path.GetTempFileName();
            string old = Environment.GetEnvironmentVariable("LANMELIO_WMI_ROWS");
            try
            {
                File.WriteAllText(path, rows);
                Environment.SetEnvironmentVariable("LANMELIO_WMI_ROWS", path);
                return action();
            }
            finally
            {
                Environment.SetEnvironmentVariable("LANMELIO_WMI_ROWS", old);
                File.Delete(path);
            }
        }

        /// <summary>Collector.Collect() over these WMI rows (the stand-in's format).</summary>
        public static Inspection Collect(string rows) => WithRows(rows, Collector.Collect);

        /// <summary>The main window with its handle, as the program shows it, over this inspection if given.</summary>
        public static MainWindow Window(Inspection x = null)
        {
            var w = new MainWindow(false, null);
            if (x != null) typeof(MainWindow).GetField("data", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(w, x);
            _ = w.Handle;
            return w;
        }

        /// <summary>The window's check (Start, as F5 runs it), until its new inspection has arrived.</summary>
        public static void Check(MainWindow w)
        {
            object before = Field(w, "data");
            Call(w, typeof(MainWindow), "Start");
            Pump(() => Field(w, "data") != before);
        }

        /// <summary>Handles the UI thread's messages until the condition holds.</summary>
        public static void Pump(Func<bool> done)
        {
            for (DateTime end = DateTime.Now.AddSeconds(30); !done(); Thread.Sleep(10))
            {
                if (DateTime.Now > end) throw new TimeoutException("The window did not get there.");
                Application.DoEvents();
            }
        }

        /// <summary>Clicks a FlatButton (or any control) the way a mouse click ends.</summary>
        public static void Click(Control c) => Call(c, typeof(Control), "OnClick", EventArgs.Empty);

        public static void ClickButton(Control owner, string text) =>
            Click(owner.Controls.OfType<FlatButton>().Single(b => b.Text == text));

        /// <summary>
        /// Answers the next AskDialog (or message box): a UI timer, started before the modal call on
        /// the same thread, clicks the choice once the dialog is open. Dispose it after the modal call.
        /// </summary>
        public static System.Windows.Forms.Timer Answer(string choice)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 30 };
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    var b = f.Controls.Cast<Control>().FirstOrDefault(x => (x is FlatButton || x is Button) && x.Text == choice);
                    if (b == null) continue;
                    timer.Stop();
                    Click(b);
                    return;
                }
            };
            timer.Start();
            return timer;
        }

        public static object Call(object target, Type type, string method, params object[] args) =>
            type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(target, args);

        public static object Field(object target, string name) =>
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        /// <summary>A laptop (or desktop) with nothing in it: no battery, no devices.</summary>
        public static Inspection Bare(bool laptop)
        {
            var x = new Inspection { Machine = new MachineInfo { Maker = "Lenovo", Model = "20L7001UUS", IsLaptop = laptop }, Battery = new BatteryInfo() };
            x.Devices.Queried = true;
            return x;
        }
    }
}
