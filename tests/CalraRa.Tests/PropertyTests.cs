/*
 * Checks how Property.ParseArgument and CommandLine read the program's options. It covers which
 * required option is reported missing first in each mode, which values are refused, the defaults,
 * the -begin and -end date forms, and how a plain argument joins the option before it. Each
 * failure is compared with the resource message built from the same parameter name and value.
 */
using System;
using System.IO;
using Xunit;

namespace CalraRa.Tests
{
    public class PropertyTests
    {
        [Fact]
        public void NoArguments_PrintsMissingParameterAndUsage_ExitsMinusOne()
        {
            int code = Runner.Run(out string output);

            Assert.Equal(-1, code);
            // With no arguments, -c is the first option found missing, and the usage text follows
            // the message.
            Assert.StartsWith(string.Format(Properties.Resources.ERROR_NO_INDISPENSABLE_PARAM, "", "c"), output);
            Assert.Contains(Properties.Resources.USAGE, output);
        }

        /// <summary>
        /// Each row gives every option checked before the missing one, so the named option is the
        /// first still absent: i for Local; p, u, h and w for Remote; s and u for Archive.
        /// </summary>
        [Theory]
        [InlineData("i", "-c:Local")]
        [InlineData("p", "-c:Remote", "-i:1")]
        [InlineData("u", "-c:Remote", "-i:1", "-p:5000")]
        [InlineData("h", "-c:Remote", "-i:1", "-p:5000", "-u:SharedClass")]
        [InlineData("w", "-c:Remote", "-i:1", "-p:5000", "-u:SharedClass", "-h:host")]
        [InlineData("s", "-c:Archive", "-i:1")]
        [InlineData("u", "-c:Archive", "-i:1", "-s:src")]
        public void MissingIndispensableParameter_IsNamed(string missing, params string[] args)
        {
            var property = new Property();

            Assert.False(property.ParseArgument(args));
            Assert.Equal(string.Format(Properties.Resources.ERROR_NO_INDISPENSABLE_PARAM, "", missing), property.LastErrorMessage);
        }

        [Theory]
        [InlineData("c", "Helper", "-c:Helper", "-i:1")]
        [InlineData("p", "70000", "-c:Remote", "-i:1", "-p:70000")]
        [InlineData("u", "Guest", "-c:Remote", "-i:1", "-p:5000", "-u:Guest")]
        [InlineData("ct", "-1", "-c:Archive", "-i:1", "-s:src", "-u:sa", "-ct:-1")]
        [InlineData("template", "missing.xml", "-c:Local", "-i:1", "-template:missing.xml")]
        [InlineData("outdir", "missing-dir", "-c:Local", "-i:1", "-outdir:missing-dir")]
        [InlineData("begin", "2025-01-01", "-c:Local", "-i:1", "-begin:2025-01-01")]
        [InlineData("end", "2025-13-01", "-c:Local", "-i:1", "-end:2025-13-01")]
        [InlineData("sampling", "often", "-c:Local", "-i:1", "-sampling:often")]
        [InlineData("cpuid", "x", "-c:Local", "-i:1", "-cpuid:x")]
        [InlineData("diskid", "5", "-c:Local", "-i:1", "-diskid:5")]
        [InlineData("networkid", "65611", "-c:Local", "-i:1", "-networkid:65611")]
        public void InvalidValue_IsRefusedWithItsParameter(string param, string value, params string[] args)
        {
            var property = new Property();

            Assert.False(property.ParseArgument(args));
            Assert.Equal(string.Format(Properties.Resources.ERROR_INVALID_PARAM, "", param, value), property.LastErrorMessage);
        }

        [Fact]
        public void Defaults_AreLastMonthAndTheFilesBesideTheProgram()
        {
            var property = new Property();

            Assert.True(property.ParseArgument(new[] { "-c:Local", "-i:1" }));

            DateTime firstOfThisMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            Assert.Equal(firstOfThisMonth.AddMonths(-1), property.PeriodBegin);
            Assert.Equal(firstOfThisMonth.AddMilliseconds(-1), property.PeriodEnd);
            Assert.Equal(".\\template_comment.xml", property.CommentTemplateFile);
            Assert.Equal(".\\", property.OutputDirectory);
            // -1 leaves the interval to the chart creator, which picks one hour for the sample in
            // ChartTests.
            Assert.Equal(-1, property.SamplingInterval);
            Assert.Equal(new ulong[] { 5, 65611, 131073, 196609 },
                new[] { property.SummaryCpuID, property.SummaryMemoryID, property.SummaryDiskID, property.SummaryNetworkID });
        }

        [Fact]
        public void DateForms_AbsoluteRelativeAndEndOfMonth()
        {
            DateTime today = DateTime.Today;
            var property = new Property();

            // An eight-digit date is that day; a year and month followed by ee is the last
            // millisecond of that month.
            Assert.True(property.ParseArgument(new[] { "-c:Local", "-i:1", "-begin:20240315", "-end:202402ee" }));
            Assert.Equal(new DateTime(2024, 3, 15), property.PeriodBegin);
            Assert.Equal(new DateTime(2024, 3, 1).AddMilliseconds(-1), property.PeriodEnd);

            // Signed y, m and d terms shift from today. The begin goes back 1 year and 2 months on
            // day 01. The end takes the fixed year with today's month and day, one month on and
            // three days back, to the last millisecond of that day.
            Assert.True(property.ParseArgument(new[] { "-c:Local", "-i:1", "-begin:-1y-2m01", "-end:2024+1m-3d" }));
            Assert.Equal(new DateTime(today.Year, today.Month, 1).AddYears(-1).AddMonths(-2), property.PeriodBegin);
            Assert.Equal(new DateTime(2024, today.Month, today.Day).AddMonths(1).AddDays(-3).AddDays(1).AddMilliseconds(-1), property.PeriodEnd);

            // The end of the month the shift reaches, whatever the length of this one.
            for (int shift = 1; shift <= 12; shift++)
            {
                // Month shifts cross into earlier years, and year shifts land on February of leap
                // and common years alike. The expected end is always the first of the next month
                // less one millisecond.
                Assert.True(property.ParseArgument(new[] { "-c:Local", "-i:1", "-end:-0y-" + shift + "mee" }));
                Assert.Equal(new DateTime(today.Year, today.Month, 1).AddMonths(1 - shift).AddMilliseconds(-1), property.PeriodEnd);
                Assert.True(property.ParseArgument(new[] { "-c:Local", "-i:1", "-end:-" + shift + "y02ee" }));
                Assert.Equal(new DateTime(today.Year - shift, 3, 1).AddMilliseconds(-1), property.PeriodEnd);
            }
        }

        [Fact]
        public void CommandLine_APlainArgumentWithAHyphenContinuesTheValueBeforeIt()
        {
            var commandLine = new RenleZa.CommandLine(new[] { "-template:my", "report-2.xml", "-c:Local" });

            // The plain argument is added to -template's value with a space and is not read as an
            // option of its own.
            Assert.Equal("my report-2.xml", commandLine.GetValue("template"));
            Assert.False(commandLine.HasParam("2.xml"));
        }
    }
}
