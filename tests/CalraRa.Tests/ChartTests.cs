/*
 * Checks the charts of Local reports built from the sample log. Summary charts must be 790×160 PNG
 * parts, and each target gets a performance section with the expected chart headings. The sheet,
 * VM and group options prune the report, and the summary counter ids choose which counter a chart
 * draws. ChartDataCreator must average samples into the requested interval or one it picks itself.
 * Reports are parsed by Report.Load and read through regular expressions over the page with its
 * template comments removed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RenleZa;
using Xunit;

namespace CalraRa.Tests
{
    public class ChartTests
    {
        private static Report _defaultReport;

        // The default Local report (all sheets) of the sample log.
        private static Report DefaultReport
        {
            get
            {
                // Built on first use and shared by the tests that only read the default report, so
                // its report run happens once per test process.
                if (_defaultReport == null)
                    _defaultReport = LocalReport();
                return _defaultReport;
            }
        }

        /// <summary>
        /// Runs the program in Local mode on instance 1 into a fresh folder, with any extra options
        /// after the fixed ones. A nonzero exit code fails the test with the program's console
        /// text.
        /// </summary>
        private static Report LocalReport(params string[] options)
        {
            string folder = SampleLog.Folder, outdir = Runner.NewFolder();
            int code = Runner.Run(out string output, new[] { "-c:Local", "-i:1", "-outdir:" + outdir }.Concat(options).ToArray());
            Assert.True(code == 0, output);
            return Report.Load(outdir);
        }

        private static string SummaryChart(Report report, string name)
        {
            // name goes into the pattern unescaped, so callers pass regex-escaped text such as the
            // parentheses of the datastore chart.
            return Regex.Match(report.Visible, "<img class=\"chart\" src=\"([^\"]+)\" alt=\"" + name + "\">").Groups[1].Value;
        }

        // Performance sections by target, each with its charts' names.
        private static Dictionary<string, string[]> PerformanceSections(Report report)
        {
            // Each section runs from its h2 anchor to the first closing div after it, matched
            // lazily across lines. The anchor name becomes the key, and the section's h3 headings
            // are its chart names.
            return Regex.Matches(report.Visible, "<h2><a name=\"([^\"]+)\">[^<]+ パフォーマンス</a></h2>(.*?)</div>", RegexOptions.Singleline)
                .Cast<Match>().ToDictionary(m => m.Groups[1].Value,
                    m => Regex.Matches(m.Groups[2].Value, "<h3>([^<]+)</h3>").Cast<Match>().Select(c => c.Groups[1].Value).ToArray());
        }

        [Fact]
        public void DefaultReport_HoldsTheSummaryChartsAndAPerformanceSectionPerTarget()
        {
            Report report = DefaultReport;

            foreach (string name in new[] { "CPU", "メモリ", "ネットワーク", "物理ディスク", "データストア使用率 \\(%\\)" })
            {
                string src = SummaryChart(report, name);
                Assert.Equal("image/png", report.ImageType(src));
                using (var image = Image.FromStream(new MemoryStream(report.Parts[src].Value)))
                    Assert.Equal(new Size(790, 160), image.Size);
            }

            var sections = PerformanceSections(report);
            Assert.Equal(new[] { "esx01.example.local", "web01", "db01", "test01" }, sections.Keys);
            Assert.Equal(new[] { "CPU/usage (%)", "メモリ/consumed (KB)", "ディスク/usage (KBps)", "ネットワーク/usage (KBps)", "システム/uptime (s)" },
                sections["esx01.example.local"]);
            Assert.Equal(new[] { "CPU/usage (%)", "メモリ/consumed (KB)" }, sections["test01"]);
            Assert.All(Regex.Matches(report.Visible, "<img class=\"chart\" src=\"([^\"]+)\"").Cast<Match>(),
                m => Assert.Equal("image/png", report.ImageType(m.Groups[1].Value)));
        }

        [Fact]
        public void SelectionOptions_KeepOnlyTheChosenSheetsTargetsAndGroups_AndNoChartFileStays()
        {
            // Only files are compared, so the output folder that NewFolder makes in the temp
            // directory does not count. Any new file there after the run is a chart image left
            // behind.
            var tempFiles = new HashSet<string>(Directory.GetFiles(Path.GetTempPath()));
            Report report = LocalReport("-sheet:Performance", "-vm:vm-101", "-group:CPU", "-group:システム");
            string html = report.Visible;
            Assert.DoesNotContain(Directory.GetFiles(Path.GetTempPath()), f => !tempFiles.Contains(f));

            // With -vm:vm-101 the contents keep the host and a single VM, web01.
            Assert.Equal(new[] { "esx01.example.local", "web01" }, Regex.Matches(html, "<li><a href=\"#([^\"]+)\">").Cast<Match>().Select(m => m.Groups[1].Value));
            Assert.DoesNotContain("name=\"Summary\"", html);
            Assert.DoesNotContain("name=\"VMList\"", html);
            Assert.DoesNotContain("name=\"System\"", html);
            Assert.DoesNotContain("name=\"Hardware\"", html);

            var sections = PerformanceSections(report);
            Assert.Equal(new[] { "esx01.example.local", "web01" }, sections.Keys);
            Assert.Equal(new[] { "CPU/usage (%)", "システム/uptime (s)" }, sections["esx01.example.local"]);
            Assert.Equal(new[] { "CPU/usage (%)" }, sections["web01"]);
        }

        [Fact]
        public void SummaryCounterIds_PickTheCounterEachChartShows()
        {
            Report swapped = LocalReport("-sheet:Summary", "-cpuid:65611", "-memoryid:5");

            // Swapping the CPU and memory ids swaps the chart images byte for byte. The network
            // chart, whose id is unchanged, stays the same.
            Assert.Equal(DefaultReport.Parts[SummaryChart(DefaultReport, "メモリ")].Value, swapped.Parts[SummaryChart(swapped, "CPU")].Value);
            Assert.Equal(DefaultReport.Parts[SummaryChart(DefaultReport, "CPU")].Value, swapped.Parts[SummaryChart(swapped, "メモリ")].Value);
            Assert.Equal(DefaultReport.Parts[SummaryChart(DefaultReport, "ネットワーク")].Value, swapped.Parts[SummaryChart(swapped, "ネットワーク")].Value);
        }

        [Fact]
        public void ChartSeries_AverageTheSamplesOfEachIntervalAndFindTheIntervalThemselves()
        {
            string folder = SampleLog.Folder;
            var creator = new ChartDataCreator(new ArchiveDbHelper("1"));
            DateTime begin = HelperTests.FirstOfLastMonth(), end = begin.AddMonths(1).AddMilliseconds(-1);
            // end is one millisecond short of the next month, so TotalHours falls just below a
            // whole number and Round brings it back. A 30-day month without a clock change gives
            // 720 hours and 360 two-hour points.
            int hours = (int)Math.Round((end - begin).TotalHours);

            var twoHourly = creator.CreateHostStorageSeries(null, begin, end, 7200);
            var points = twoHourly.Single(s => s.Key.Name == "datastore1").Value.ChartSeries.Points;
            Assert.Equal(hours / 2, points.Count);
            // The sample's hourly value at hour n; each two-hour point must equal the mean of
            // hours 2i and 2i+1.
            Func<int, double> used = n => 100 - 100 * ((double)(659706976665 - n * 357913941L) / 1099511627776);
            for (int i = 0; i < 3; i++)
                Assert.Equal((used(2 * i) + used(2 * i + 1)) / 2, points[i].YValues[0], 6);

            var automatic = creator.CreatePerformaceSeries(new List<string> { "vm-101" }, new List<ulong> { 5 }, new List<string> { "" }, begin, end, -1);
            var data = automatic.Single().Value;
            // An interval of -1 lets the creator pick the interval itself, here one hour, so there
            // is one point per hour.
            Assert.Equal(3600, data.SamplingInterval);
            Assert.Equal(hours, data.ChartSeries.Points.Count);
            // Point 5 is hour 5 unchanged: 10 + 60 × ((25 + 407 + 35) % 100) / 100 = 50.2.
            Assert.Equal(HelperTests.ChartValue(10, 60, 11, 5), data.ChartSeries.Points[5].YValues[0], 6);

            // A sampled timeline ends with the interval that holds its end, for one counter and for several.
            DateTime tenDays = begin.AddDays(10);
            foreach (var counters in new[] { new List<ulong> { 5 }, new List<ulong> { 5, 65611 } })
            {
                // The end passed is tenDays minus one millisecond, yet the last value is stamped
                // tenDays itself, with one timeline per counter.
                var timelines = creator.Archive.GetPerformanceTimelines(new List<string> { "vm-101" }, counters, new List<string> { "" }, begin, tenDays.AddMilliseconds(-1), 7200);
                Assert.Equal(counters.Count, timelines.Count);
                Assert.All(timelines.Values, values => Assert.Equal(tenDays, values.Last().Time));
            }
        }
    }
}
