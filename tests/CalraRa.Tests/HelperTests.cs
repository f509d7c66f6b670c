/*
 * Checks the report's table sheets and the helper classes against the sample log: Local, Remote
 * and wrong-password runs, password and template handling, the abort flag, CsvParser, the empty
 * log, Utils and the ArchiveDb queries. AssertSampleTables and AssertSampleQueries hold what the
 * sample data must read back as. ArchiveTests calls them too, so the helper log and the archive
 * database are held to the same rows. ChartValue and FirstOfLastMonth rebuild the sample's values
 * and its time base for the expected numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RenleZa;
using Xunit;

namespace CalraRa.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// Limits a run to the three table sheets, so tests that only check tables skip the charts.
        /// </summary>
        private static readonly string[] TABLE_SHEETS = { "-sheet:VmList", "-sheet:System", "-sheet:Hardware" };

        [Fact]
        public void LocalReport_ShowsTheSampleHostsVmListSystemAndHardware()
        {
            // Reading SampleLog.Folder creates the sample log and sets the helper's environment
            // variables, which the run needs even though folder is not used after.
            string folder = SampleLog.Folder, outdir = Runner.NewFolder();

            int code = Runner.Run(out string output, new[] { "-c:Local", "-i:1", "-outdir:" + outdir }.Concat(TABLE_SHEETS).ToArray());

            Assert.True(code == 0, output);
            AssertSampleTables(Report.Load(outdir));
        }

        [Fact]
        public void RemoteReport_LogsInWithTheCryptogramAndShowsTheSampleHost()
        {
            string folder = SampleLog.Folder, outdir = Runner.NewFolder();
            // -w takes the password in encrypted form, so the sample password is encrypted first.
            // -wd, as in the next test, takes a password as it is.
            Assert.True(ArchiveDb.EncryptString(SampleLog.Password, out string cryptogram));

            int code = Runner.Run(out string output, new[] { "-c:Remote", "-i:1", "-h:localhost", "-p:5000", "-u:SpecialClass",
                "-w:" + cryptogram, "-outdir:" + outdir }.Concat(TABLE_SHEETS).ToArray());

            Assert.True(code == 0, output);
            AssertSampleTables(Report.Load(outdir));
        }

        [Fact]
        public void RemoteReport_WithAWrongPassword_EndsWithNoDataAndMinusTwo()
        {
            string folder = SampleLog.Folder, outdir = Runner.NewFolder();

            int code = Runner.Run(out string output, "-c:Remote", "-i:1", "-h:localhost", "-p:5000", "-u:ExclusiveClass", "-wd:wrong", "-outdir:" + outdir);

            Assert.Equal(-2, code);
            Assert.Contains(Properties.Resources.ERROR_NO_DATA, output);
            Assert.Empty(Directory.GetFiles(outdir));
        }

        [Fact]
        public void PasswordThatDoesNotDecrypt_IsRefused()
        {
            var property = new Property();

            Assert.False(property.ParseArgument(new[] { "-c:Remote", "-i:1", "-h:localhost", "-p:5000", "-u:SharedClass", "-w:plaintext" }));
            // A -w value that does not decrypt is reported as an invalid value of w.
            Assert.Equal(string.Format(Properties.Resources.ERROR_INVALID_PARAM, "", "w", "plaintext"), property.LastErrorMessage);
        }

        [Fact]
        public void SystemSheet_ShowsBracesAsTheyAreAndNoSpeedForANicWithoutLink_WithACommentedTemplate()
        {
            string folder = SampleLog.Folder, work = Runner.NewFolder(), outdir = Runner.NewFolder();
            // The edited log puts braces into a datastore name and removes the link speed rows of
            // the physical NIC with index 1.
            File.WriteAllText(Path.Combine(work, "log.sql"), File.ReadAllText("sample_vmlog.sql") +
                "UPDATE VmInventory SET Value = 'nfs-{backup}' WHERE PropertyName = 'datastore.1.summary.name';\n" +
                "DELETE FROM VmInventory WHERE PropertyName LIKE 'network.pnic.1.linkSpeed.%';\n");
            Runner.CreateDatabase(Path.Combine(work, "log.sql"), Path.Combine(folder, "edited.sqlite"));
            string template = Path.Combine(work, "template.xml");
            // A comment goes right after the template's root element, and the template must still
            // be read with it.
            File.WriteAllText(template, File.ReadAllText("template_comment.xml").Replace("<VMwareReportSetting>", "<VMwareReportSetting>\n  <!-- labels -->"));

            int code = Runner.Run(out string output, "-c:Local", "-i:edited", "-sheet:System", "-template:" + template, "-outdir:" + outdir);

            Assert.True(code == 0, output);
            string html = Report.Load(outdir).Visible;
            Assert.Contains("<td>nfs-{backup}</td>", html);
            // The NIC with index 1 is labelled NIC 2 and its speed cell stays empty, while the
            // other NIC keeps its speed.
            Assert.Contains("物理 NIC 2</th><th style=\"display:\">速度</th><td></td>", html);
            Assert.Contains("<td>1000 MB full duplex</td>", html);
        }

        [Fact]
        public void AbortSetBeforeCreater_ReturnsFalseAndWritesNoFile()
        {
            string folder = SampleLog.Folder, outdir = Runner.NewFolder();
            var property = new Property();
            Assert.True(property.ParseArgument(new[] { "-c:Local", "-i:1", "-outdir:" + outdir }));

            // Abort is set before Create is called, so Create returns false without writing any
            // report file.
            var creater = new ReportCreater(property) { Abort = true };

            Assert.False(creater.Create());
            Assert.Empty(Directory.GetFiles(outdir));
        }

        [Fact]
        public void CsvParser_ReadsQuotedFieldsWithDelimitersQuotesAndNewlines()
        {
            var parser = new CsvParser(',');

            // The first row has a quoted delimiter, doubled quotes and an empty quoted field; the
            // second has a field holding a newline. Parse returns 0 on success and 1 for a quote
            // that is never closed.
            Assert.Equal(0, parser.Parse("\"a,b\",\"say \"\"hi\"\"\",\"\"\n\"x\ny\",z\n"));
            Assert.Equal(new[] { "a,b", "say \"hi\"", "" }, parser.TableData[0]);
            Assert.Equal(new[] { "x\ny", "z" }, parser.TableData[1]);
            Assert.Equal(1, parser.Parse("\"open"));

            // A trailing delimiter gives an empty last field, and text without a final newline is
            // one row.
            Assert.Equal(0, parser.Parse("a,b,"));
            Assert.Equal(new[] { "a", "b", "" }, parser.TableData.Single());

            // Values with quotes and a newline, written back by GetText, must parse again to the
            // same table.
            parser.SetValue(0, 0, "say \"hi\"");
            parser.SetValue(1, 1, "x\ny");
            var again = new CsvParser(',');
            Assert.Equal(0, again.Parse(parser.GetText()));
            Assert.Equal(parser.TableData, again.TableData);
        }

        [Fact]
        public void EmptyLog_HasNoInventoryUpdateTime()
        {
            string folder = SampleLog.Folder, script = Path.Combine(Runner.NewFolder(), "empty.sql");
            File.WriteAllText(script, "CREATE TABLE VmInventory(Target TEXT, DateTime INTEGER, PropertyName TEXT, Value TEXT);");
            Runner.CreateDatabase(script, Path.Combine(folder, "empty.sqlite"));

            var db = new ArchiveDbHelper("empty");

            // A null time together with an empty LastErrorMessage means no inventory rows, not a
            // failed query.
            Assert.Null(db.GetInventoryUpdatedDateTime());
            Assert.Equal("", db.LastErrorMessage);
        }

        [Fact]
        public void Utils_KeepTheSignOfAReadingThePrefixOfAValueAndTheSummerTimeOfATimeT_AndLimitThePoints()
        {
            // The sign of a negative reading is kept, and the word after the number comes back as
            // the unit.
            Assert.Equal(-5.5, Utils.HardwareValueFromCurrentReading("-5.5 摂氏", out string unit));
            Assert.Equal("摂氏", unit);
            Assert.Equal(Utils.SiPrefix.SP_M, Utils.GetSiPrefix("5 MB"));
            Assert.Equal(Utils.SiPrefix.SP_NONE, Utils.GetSiPrefix("512 B"));
            // For these arguments CheckSamplingInterval returns false and puts out an interval
            // large enough that 1000 / interval is at most 300.
            Assert.False(Utils.CheckSamplingInterval(1000, 1, 300, out int interval));
            Assert.True(1000 / interval <= 300, interval.ToString());

            // Setting TZ and clearing the cached zone data makes TimeZoneInfo.Local be read again
            // as a summer-time zone. The finally block restores both, since the variable is
            // process-wide.
            string saved = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
            TimeZoneInfo.ClearCachedData();
            try
            {
                var summer = new DateTime(2026, 7, 1, 12, 0, 0);
                Assert.Equal(1782900000UL, Utils.ToTime_t(summer));
                Assert.Equal(summer, Utils.ToDateTimeFromTime_t(Utils.ToTime_t(summer)));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", saved);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void ArchiveDbQueries_ReturnTheSampleLogsRows()
        {
            string folder = SampleLog.Folder;

            AssertSampleQueries(new ArchiveDbHelper("1"));
        }

        // What the sample logs (helper and archive) hold, read back through the report's sheets.
        internal static void AssertSampleTables(Report report)
        {
            string html = report.Visible;
            Assert.Contains("esx01.example.local", html);

            DateTime lastMonth = FirstOfLastMonth();
            // The power-on and suspend times in the sample lie relative to FirstOfLastMonth, so
            // the expected text is built from it in the page's yyyy/MM/dd HH:mm format.
            Assert.Contains("<td>web01</td><td>パワーオン (" + lastMonth.AddDays(-3).ToString("yyyy/MM/dd HH:mm") + " 起動)</td>", html);
            Assert.Contains("<td>db01</td><td>サスペンド (" + lastMonth.AddDays(2).AddHours(9).ToString("yyyy/MM/dd HH:mm") + " から)</td>", html);
            Assert.Contains("<td>test01</td><td>パワーオフ</td><td>CentOS 7 (64-bit)</td><td>1</td><td>2048 MB</td>", html);
            Assert.Contains("<td>192.0.2.101, 2001:db8::101</td>", html);

            Assert.Contains("<td>VMware ESXi 6.7.0</td>", html);
            Assert.Contains("<td>1000 MB full duplex</td>", html);
            Assert.Contains("<td>100 MB half duplex</td>", html);
            Assert.Contains("<td>192.0.2.20, 2001:db8::20</td>", html);
            Assert.Contains("<td>1024 GB</td>", html);

            // Maps each hardware row's sensor name to its status icon src. ToDictionary throws on
            // a repeated name, so the eight names must also be distinct.
            var rows = Regex.Matches(html, "<td>([^<]+)</td><td><img src=\"([^\"]+)\" alt=\"([^\"]+)\">")
                .Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            Assert.Equal(new[] { "CPU1", "CPU2", "DIMM A1", "PERC H730P Mini", "PS1 Status", "System Board Inlet Temp", "Fan1", "Chassis Intrusion" },
                rows.Keys.ToArray());
            Assert.All(rows.Values, src => Assert.Equal("image/png", report.ImageType(src)));
            // Rows that share an icon point to the same part: CPU1 and CPU2, then the PERC and PS1
            // rows. The five rows listed below use five different icons.
            Assert.Equal(rows["CPU1"], rows["CPU2"]);
            Assert.Equal(rows["PERC H730P Mini"], rows["PS1 Status"]);
            Assert.Equal(5, new[] { "CPU1", "DIMM A1", "PERC H730P Mini", "Fan1", "Chassis Intrusion" }.Select(k => rows[k]).Distinct().Count());
        }

        // The ArchiveDb queries that the report itself doesn't use, on either sample log.
        internal static void AssertSampleQueries(ArchiveDb db)
        {
            DateTime begin = FirstOfLastMonth(), end = begin.AddMonths(1).AddMilliseconds(-1);
            // end is one millisecond before the next month, so the cast gives one day less than
            // the month's length and the +1 restores it: 30 for a 30-day month.
            int days = (int)(end - begin).TotalDays + 1;

            Assert.Equal(begin.AddMonths(1).AddHours(-4), db.GetInventoryUpdatedDateTime());

            var inventory = db.GetInventoryTimelines(null, begin, end);
            // Six inventory snapshots a day, each with the empty target and the three VMs; 180
            // entries for a 30-day month.
            Assert.Equal(days * 6, inventory.Count);
            Assert.All(inventory.Values, targets => Assert.Equal(new[] { "", "vm-101", "vm-102", "vm-103" }, targets.Keys.OrderBy(k => k)));
            Assert.Equal("db01", inventory[begin]["vm-102"]["config.name"].Value);

            var hardware = db.GetHardwareTimelines(begin, end);
            Assert.Equal(days * 6, hardware.Count);
            Assert.All(hardware.Values, sensors => Assert.Equal(8, sensors.Count));
            // Of the eight sensors only three come back as series, and an 86400-second interval
            // gives one point per day.
            var sensorSeries = new ChartDataCreator(db).CreateHardwareStatusSeries(begin, end, 86400);
            Assert.Equal(new[] { "Fan1", "PS1 Status", "System Board Inlet Temp" }, sensorSeries.Keys.Select(k => k.SensorName).OrderBy(k => k));
            var temperature = sensorSeries.Single(s => s.Key.SensorName == "System Board Inlet Temp").Value.ChartSeries.Points;
            Assert.Equal(days, temperature.Count);
            Assert.Equal(21.0, temperature[1].YValues[0]);

            Assert.Equal(new[] { "datastore1", "nfs-backup" }, db.GetHostStorageLastTime(end).Select(s => s.Name).OrderBy(n => n));
            Assert.Equal(new[] { "/" }, db.GetGuestStorageLastTime(new List<string> { "vm-101" }, end).Select(s => s.Name));
            var guestTimeline = db.GetGuestStorageTimelines(new List<string> { "vm-102" }, begin, end);
            Assert.True(guestTimeline.Count >= days);
            Assert.All(guestTimeline, s => Assert.Equal("C:\\", s.Name));
            Assert.Equal(107374182400UL, guestTimeline[0].Capacity);

            var last = db.GetPerformanceLastTime(null, null, null, end);
            // 23 entries, each last sampled one hour before the month ends.
            Assert.Equal(23, last.Count);
            Assert.All(last.Values, v => Assert.Equal(begin.AddMonths(1).AddHours(-1), v.Time));
            var eachVm = db.GetPerformanceLastTimeEachVm(new List<string> { "vm-101" }, new List<ulong> { 5 }, null, end);
            Assert.Equal(new[] { "", "0", "1" }, eachVm.Keys.Select(k => k.Instance).OrderBy(i => i));
            Assert.All(eachVm.Keys, k => Assert.Equal("CPU", k.GroupName));

            // Counter 196609, the default network summary id, on the empty target gives the empty
            // instance and two NIC instances, each with one value an hour. The first value is 500
            // + 3000 × 59 / 100 = 2270.
            var details = db.GetPerformanceDetailsTimelines(new List<string> { "" }, new List<ulong> { 196609 }, null, begin, end);
            Assert.Equal(new[] { "", "vmnic0", "vmnic1" }, details.Keys.Select(k => k.Instance).OrderBy(i => i));
            Assert.All(details.Values, values => Assert.Equal(days * 24, values.Count));
            Assert.Equal(ChartValue(500, 3000, 7, 0), details.Single(d => d.Key.Instance == "").Value[0].Value, 2);
        }

        // The sample's value of a series (base, amplitude, seed) at hour n.
        internal static double ChartValue(double baseValue, double amplitude, int seed, int n)
        {
            // n % 24 makes the squared term repeat daily while n * 7 and the seed shift it. The
            // sum mod 100 is the percentage of amplitude added: seed 7 at hour 1 gives (1 + 259 +
            // 7) % 100 = 67, so 500 + 3000 × 0.67 = 2510.
            return Math.Round(baseValue + amplitude * (((n % 24) * (n % 24) + seed * 37 + n * 7) % 100) / 100.0, 2);
        }

        internal static DateTime FirstOfLastMonth()
        {
            // The first of last month is taken at UTC midnight and then converted to local time,
            // so the result is not local midnight unless the zone is UTC.
            DateTime now = DateTime.UtcNow;
            return new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(-1).ToLocalTime();
        }
    }
}
