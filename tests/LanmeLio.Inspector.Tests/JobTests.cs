/*
 * Runs the program's main jobs from end to end. It collects from the configured row file, scores
 * the built-in demo data, writes the HTML report, shares a report through a local share server and
 * re-checks a window. Window tests open MainWindow through Support and drive it by calling its
 * members by name. They check the outcome by reading its data, eval, notice and sharedUrl fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LanmeLio.Kit;
using Xunit;
using static LanmeLio.Inspector.Tests.Support;

namespace LanmeLio.Inspector.Tests
{
    /// <summary>One test per job the program does, through the code the program runs.</summary>
    public class JobTests
    {
        static Check Find(Evaluation ev, string id) => ev.All.Single(c => c.Id == id);

        [Fact]
        public void CheckingThisPcReadsTheSampleLaptop()
        {
            // The README's command points the WMI stand-in at stubs/sample-laptop.txt.
            var x = Collector.Collect();
            var ev = Evaluator.Run(x);
            Assert.Equal(80, x.Battery.HealthPct);
            Assert.Equal("80%", Find(ev, "battery").Value);
            var usb = Find(ev, "disk-ext-1");
            Assert.Equal(CheckStatus.Info, usb.Status);
            Assert.StartsWith("Cruzer Blade · USB drive", usb.Detail);
            Assert.Equal((CheckStatus.Pass, "Intel Dual Band Wireless-AC 8265."), (Find(ev, "wifi").Status, Find(ev, "wifi").Detail));
            Assert.Equal(CheckStatus.Pass, Find(ev, "activation").Status);
        }

        [Fact]
        public void DemoReportScoresTheWornThinkPad()
        {
            var ev = Evaluator.Run(DemoData.Create());
            // Battery 72.4%: round((90 − 72.4) × 1.2) = 21; one dead key: 10.
            Assert.Equal(69, ev.Score);
            Assert.Equal("Fair — check the issues", ev.Verdict);
            Assert.Equal(new[] { "battery", "test-keyboard" }, ev.Attention.Select(c => c.Id));
            Assert.Equal("Keyboard: 1 key not working", ev.Attention[1].Headline);
            Assert.Equal("microphone", ev.NextTest);
        }

        [Fact]
        public void SavedReportHoldsEveryCheckAndEncodesText()
        {
            var x = DemoData.Create();
            x.Machine.FriendlyModel = "<script>alert(1)</script> T480s";
            x.Disks[0].Model = "Samsung & Co <SSD>";
            var ev = Evaluator.Run(x);
            string html = ReportWriter.Html(x, ev);
            // Each check's title must appear HTML-encoded as a table header.
            foreach (var c in ev.All) Assert.Contains("<th>" + WebUtility.HtmlEncode(c.Title) + "</th>", html);
            Assert.DoesNotContain("<script>", html);
            Assert.DoesNotContain("<SSD>", html);
            // The model and disk names carry markup that must come out encoded, never as tags.
            Assert.Contains("<h1>Lenovo &lt;script&gt;alert(1)&lt;/script&gt; T480s (20L7001UUS)</h1>", html);
            Assert.Contains("Samsung &amp; Co &lt;SSD&gt;", html);
        }

        [Fact]
        public void SharedReportUploadsWithoutSerialsAndShowsItsLink() => Sta(() =>
        {
            // Binding to port 0 lets the system pick a free port, which is then released for the
            // server to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The server runs on a background thread, so it does not keep the test process alive.
            new Thread(() => ShareServer.Program.Main(new[] { port.ToString() })) { IsBackground = true }.Start();
            // Up to 50 failed connects are swallowed with 100 ms waits, about five seconds in all.
            // After that, the when filter lets the next failure escape and fail the test.
            for (int i = 0; ; i++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); break; }
                catch (SocketException) when (i < 50) { Thread.Sleep(100); }   // the server is still starting
            }
            const string serial = "QX7-BATTERY-SERIAL-90210";
            // A recognisable serial replaces the sample's, so its absence from the upload can be
            // checked. The Contains assert proves the replacement happened.
            string rows = File.ReadAllText(Environment.GetEnvironmentVariable("LANMELIO_WMI_ROWS")).Replace("SerialNumber = \"1234\"", "SerialNumber = " + serial);
            Assert.Contains(serial, rows);

            // LANMELIO_SITE points sharing at the local server. It is restored in finally so later
            // tests see the old value.
            string old = Environment.GetEnvironmentVariable("LANMELIO_SITE");
            try
            {
                Environment.SetEnvironmentVariable("LANMELIO_SITE", "http://127.0.0.1:" + port);
                using (var w = Window())
                {
                    // The window checks the PC using the changed rows.
                    WithRows(rows, () => { Check(w); return w; });
                    // Where no browser opens, Links.Open shows the link in a message box.
                    using (Answer("OK"))
                    {
                        // The inner answer confirms the upload, and the outer OK covers the
                        // message box that shows the link. Pump then waits until the upload sets
                        // sharedUrl.
                        using (Answer("Upload and copy link")) Call(w, typeof(MainWindow), "ShareReport");
                        Pump(() => Field(w, "sharedUrl") != null);
                    }
                    string url = (string)Field(w, "sharedUrl");
                    Assert.StartsWith("http://127.0.0.1:" + port + "/r/", url);
                    Assert.Contains(url, (string)Field(Field(w, "notice"), "text"));

                    // The uploaded JSON must hold no serial, the same score and every check id in
                    // the same order.
                    string uploaded = new WebClient().DownloadString(url);
                    Assert.DoesNotContain(serial, uploaded);
                    var root = Json.Parse(uploaded);
                    var ev = (Evaluation)Field(w, "eval");
                    Assert.Equal(ev.Score, ((IDictionary<string, object>)root)["score"]);
                    Assert.Equal(ev.All.Select(c => c.Id), ((object[])((IDictionary<string, object>)root)["checks"]).Select(c => Json.Str(c, "id")));
                }
            }
            finally { Environment.SetEnvironmentVariable("LANMELIO_SITE", old); }
        });

        [Fact]
        public void CheckAgainKeepsHandsOnResults() => Sta(() =>
        {
            using (var w = Window())
            {
                Check(w);
                // The fan answer fails the test, then a second Check runs. The hands-on result,
                // its deduction and the score must all survive it.
                Call(w, typeof(MainWindow), "StartTest", "fan");
                using (Answer("Grinding or rattling")) ClickButton((FanCard)Field(w, "fan"), "Stop and answer");
                int score = ((Evaluation)Field(w, "eval")).Score;
                Check(w);
                Assert.Equal(CheckStatus.Fail, ((Inspection)Field(w, "data")).Test("fan").Status);
                var ev = (Evaluation)Field(w, "eval");
                Assert.Contains(ev.Attention, c => c.Id == "test-fan" && c.Deduction > 0);
                Assert.Equal(score, ev.Score);
            }
        });
    }
}
