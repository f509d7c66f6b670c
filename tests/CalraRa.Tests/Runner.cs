/*
 * Test plumbing shared by all the test classes. Runner calls the program's entry point in-process
 * with Console.Out captured, makes unique temp folders and builds SQLite files from SQL scripts.
 * SampleLog builds the helper sample once and points the program at it through environment
 * variables. Report splits a saved MHTML report into its HTML page and base64 parts. Parallel test
 * runs are turned off because Console.Out and the environment variables are process-wide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalraRa.Tests
{
    // Starts CalraRa.exe's own Main in this process and returns its exit code and console text.
    static class Runner
    {
        public static int Run(out string output, params string[] args)
        {
            var saved = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                // EntryPoint is the Main of the assembly that holds Property. args is wrapped as
                // its single string[] parameter, and the cast needs Main to return int.
                return (int)typeof(Property).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restored and read in finally, so output is set even when Main throws.
                Console.SetOut(saved);
                output = writer.ToString();
            }
        }

        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "calrara-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        // Turns an SQL script into an SQLite file with the sqlite3 command.
        public static void CreateDatabase(string script, string file)
        {
            var info = new ProcessStartInfo("sqlite3", "\"" + file + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(info))
            {
                // Closing stdin ends sqlite3's input. stderr is read to the end before WaitForExit
                // so a full error pipe cannot block the process.
                process.StandardInput.Write(File.ReadAllText(script));
                process.StandardInput.Close();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, error);
            }
        }
    }

    // The helper stand-in's sample VM log as instance "1", in the folder BRADENO_HELPER_DIR names.
    static class SampleLog
    {
        public const string Password = "helper-secret";
        private static string _folder;

        public static string Folder
        {
            get
            {
                if (_folder == null)
                {
                    _folder = Runner.NewFolder();
                    // Built once per test process, with instance "1" reading 1.sqlite. Other tests
                    // add further .sqlite files to the same folder for their own instance names.
                    Runner.CreateDatabase("sample_vmlog.sql", Path.Combine(_folder, "1.sqlite"));
                    Environment.SetEnvironmentVariable("BRADENO_HELPER_DIR", _folder);
                    Environment.SetEnvironmentVariable("BRADENO_HELPER_PASSWORD", Password);
                }
                return _folder;
            }
        }
    }

    // A saved report: its HTML page and its parts by file name.
    class Report
    {
        public string Html;
        public Dictionary<string, KeyValuePair<string, byte[]>> Parts = new Dictionary<string, KeyValuePair<string, byte[]>>();

        public static Report Load(string folder)
        {
            string[] files = Directory.GetFiles(folder, "VmReport_*.mhtml");
            Assert.Single(files);
            string text = File.ReadAllText(files[0]);
            // The boundary from the MIME header splits the file into parts. Parts without the
            // Content-Type and reportmaking Content-Location header, such as the preamble and the
            // closing marker, are skipped.
            string boundary = Regex.Match(text, "boundary=\"([^\"]+)\"").Groups[1].Value;
            var report = new Report();
            foreach (string part in text.Split(new[] { "--" + boundary }, StringSplitOptions.None))
            {
                Match header = Regex.Match(part, @"Content-Type: (\S+)\n.*Content-Location: http://reportmaking/(\S+)\n\n(.*)", RegexOptions.Singleline);
                if (!header.Success) continue;
                byte[] body = Convert.FromBase64String(header.Groups[3].Value.Trim());
                // Keyed by the name after the location prefix, the same src the page uses to refer
                // to the part.
                report.Parts[header.Groups[2].Value] = new KeyValuePair<string, byte[]>(header.Groups[1].Value, body);
                if (header.Groups[1].Value == "text/html")
                    report.Html = Encoding.UTF8.GetString(body);
            }
            return report;
        }

        // The page without the templates' format comments.
        public string Visible
        {
            get { return Regex.Replace(Html, "<!--.*?-->", "", RegexOptions.Singleline); }
        }

        public string ImageType(string src)
        {
            // null when the page refers to a part the report does not contain.
            return Parts.ContainsKey(src) ? Parts[src].Key : null;
        }
    }
}
