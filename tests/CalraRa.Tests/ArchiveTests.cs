/*
 * Runs the report program against a TDS server built from the sample SQL scripts and checks the
 * Archive mode end to end. A good login gives the same tables as the helper log, and
 * ArchiveDbArchiveServer's direct queries return the sample rows. A wrong password ends with code
 * -2, the login error text and no output file. SampleArchive is an xUnit class fixture, so one
 * server is started for all tests of ArchiveTests and stopped by Dispose after them.
 */
using System;
using System.IO;
using ArchiveServer;
using RenleZa;
using Xunit;

namespace CalraRa.Tests
{
    // The sample archive on the archive server stand-in, listening on a free loopback port.
    public class SampleArchive : IDisposable
    {
        public const string User = "reportuser", Password = "archive-secret";
        public readonly TdsServer Server;

        /// <summary>
        /// Host and port are joined by a comma, the way SQL Server data sources are written.
        /// </summary>
        public string Host { get { return "127.0.0.1," + Server.Port; } }

        public SampleArchive()
        {
            string folder = Runner.NewFolder(), script = Path.Combine(folder, "archive.sql"), database = Path.Combine(folder, "archive.sqlite");
            // Both scripts go into one file, so a single sqlite3 run creates the helper log tables
            // and the archive tables in the same database.
            File.WriteAllText(script, File.ReadAllText("sample_vmlog.sql") + File.ReadAllText("sample_archive.sql"));
            Runner.CreateDatabase(script, database);
            Server = new TdsServer(0, database, User, Password);
            Server.Start();
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    public class ArchiveTests : IClassFixture<SampleArchive>
    {
        private readonly SampleArchive _archive;

        public ArchiveTests(SampleArchive archive)
        {
            _archive = archive;
        }

        [Fact]
        public void ArchiveReport_ShowsTheSampleHost()
        {
            string outdir = Runner.NewFolder();

            int code = Runner.Run(out string output, "-c:Archive", "-i:1", "-s:esx01-collector", "-u:" + SampleArchive.User,
                "-h:" + _archive.Host, "-wd:" + SampleArchive.Password, "-outdir:" + outdir);

            Assert.True(code == 0, output);
            HelperTests.AssertSampleTables(Report.Load(outdir));
        }

        [Fact]
        public void ArchiveReport_WithAWrongPassword_EndsWithTheLoginErrorAndMinusTwo()
        {
            string outdir = Runner.NewFolder();

            int code = Runner.Run(out string output, "-c:Archive", "-i:1", "-s:esx01-collector", "-u:" + SampleArchive.User,
                "-h:" + _archive.Host, "-wd:wrong", "-outdir:" + outdir);

            Assert.Equal(-2, code);
            Assert.Contains(Properties.Resources.ERROR_NO_DATA + "Login failed for user '" + SampleArchive.User + "'.", output);
            Assert.Empty(Directory.GetFiles(outdir));
        }

        [Fact]
        public void ArchiveDbQueries_ReturnTheSampleArchivesRows()
        {
            var db = new ArchiveDbArchiveServer("esx01-collector", "1", _archive.Host, "bradeno6_archive", SampleArchive.User, SampleArchive.Password);

            HelperTests.AssertSampleQueries(db);
        }
    }
}
