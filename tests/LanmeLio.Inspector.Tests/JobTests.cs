using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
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
            foreach (var c in ev.All) Assert.Contains("<th>" + WebUtility.HtmlEncode(c.Title) + "</th>", html);
            Assert.DoesNotContain("<script>", html);
            Assert.DoesNotContain("<SSD>", html);
            Assert.Contains("<h1>Lenovo &lt;script&gt;alert(1)&lt;/script&gt; T480s (20L7001UUS)</h1>", html);
            Assert.Contains("Samsung &amp; Co &lt;SSD&gt;", html);
        }

        [Fact]
        public void SharedReportUploadsWithoutNamesAndComesBackAsALink()
        {
            var x = Collector.Collect();
            var ev = Evaluator.Run(x);
            string json = ReportWriter.Json(x, ev, false);
            var root = (IDictionary<string, object>)Json.Parse(json);
            Assert.Equal(ev.Score, root["score"]);
            Assert.Equal(ev.All.Count(), ((object[])root["checks"]).Length);
            foreach (var name in new[] { Environment.MachineName, Environment.UserName })
                Assert.DoesNotMatch(@"(?i)(?<![A-Za-z0-9])" + Regex.Escape(name) + "(?![A-Za-z0-9])", json);

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string folder = Path.Combine(Path.GetTempPath(), "lanmelio-share-" + port);
            new Thread(() => ShareServer.Program.Serve(port, folder)) { IsBackground = true }.Start();

            string old = Environment.GetEnvironmentVariable("LANMELIO_SITE");
            try
            {
                Environment.SetEnvironmentVariable("LANMELIO_SITE", "http://127.0.0.1:" + port);
                string answer = null;
                for (int i = 0; answer == null; i++)
                {
                    try { answer = Http.PostJson(AppInfo.SiteBase + "/api/v1/reports", json, 5000); }
                    catch (HttpFailure) when (i < 50) { Thread.Sleep(100); }   // the server is still starting
                }
                string url = Json.Str(Json.Parse(answer), "url");
                Assert.StartsWith("http://127.0.0.1:" + port + "/r/", url);
                Assert.Equal(url, Call(null, typeof(MainWindow), "SafeLink", url));
            }
            finally
            {
                Environment.SetEnvironmentVariable("LANMELIO_SITE", old);
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
        }
    }
}
