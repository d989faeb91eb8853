/*
 * Each test writes a settings key and numbered account keys into a private Mono registry, then
 * runs the built program once and compares its printed lines with what is expected. Expected lines
 * include the next scheduled launch, rebuilt from today's date so the assertions hold on any day.
 * Some tests also read a settings value back after the run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Win32;
using Xunit;

namespace EmailSchedulerService.Tests
{
    // Runs the built program under Mono as its users do, with HOME in a temporary folder whose
    // registry each test fills, and reads what the device stand-ins print.
    public class EmailSchedulerServiceTests
    {
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EmailSchedulerService.exe");
        static readonly string AllDays = "Monday Tuesday Wednesday Thursday Friday Saturday Sunday";
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own random HOME folder.
        /// </summary>
        readonly string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        string KeyFolder(string subkey)
        {
            // An empty subkey gives the settings key itself, and numbered subkeys hold the
            // accounts.
            return Path.Combine(home, ".mono/registry/CurrentUser/software/syteria/es settings", subkey);
        }

        // Writes a key as Mono keeps it: name, value, name, value ...
        void SetKey(string subkey, params string[] values)
        {
            string dir = KeyFolder(subkey);
            Directory.CreateDirectory(dir);
            XElement key = new XElement("values");
            // Values go in name/value pairs, so an odd count would index past the end.
            for (int i = 0; i < values.Length; i += 2)
                key.Add(new XElement("value", new XAttribute("name", values[i]), new XAttribute("type", "string"), values[i + 1]));
            key.Save(Path.Combine(dir, "values.xml"));
        }

        void Settings(string startTime, string endTime, params string[] more)
        {
            // Extra pairs are appended after these defaults, so a test can add a DaysOfWeek or
            // weekend time that sits beside the default entry.
            SetKey("", new[] { "StartTime", startTime, "EndTime", endTime, "StartTimeWE", "00:00:02",
                "EndTimeWE", "00:00:03", "DaysOfWeek", AllDays }.Concat(more).ToArray());
        }

        void Account(int number, string name, string startLinger, string endLinger, string include = "True")
        {
            // The GUID is "G" plus the number, which produces output lines such as "EMAIL2 G0".
            SetKey(number.ToString(), "GUID", "G" + number, "AccountName", name, "StartLinger", startLinger,
                "EndLinger", endLinger, "Include", include);
        }

        string[] Run()
        {
            // The path is quoted so a build folder containing spaces stays one argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Exe + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["HOME"] = home;
            using (Process process = Process.Start(info))
            {
                // A run that never ends is killed, so its test fails instead of hanging.
                if (!process.WaitForExit(30000))
                    process.Kill();
                string output = process.StandardOutput.ReadToEnd();
                // Removing empty entries means a run that prints nothing yields an empty array.
                return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        string Value(string name)
        {
            // Single throws if the value is missing or appears twice.
            return XDocument.Load(Path.Combine(KeyFolder(""), "values.xml")).Root.Elements()
                .Single(v => (string)v.Attribute("name") == name).Value;
        }

        static string NextRun(int days, string time)
        {
            // For example, NextRun(1, "00:00:00") expects a launch at midnight tomorrow.
            return "CeRunAppAtTime " + Exe + " " + DateTime.Today.AddDays(days).ToString("yyyy-MM-dd ") + time;
        }

        [Fact]
        public void InsideThePeriodStartLingersApplyAndLingeringAccountsSync()
        {
            Settings("00:00:00", "23:59:59");
            Account(0, "Home", "30", "0");
            Account(1, "Work", "0", "60");
            // The period covers now, so start lingers apply (Home 30, Work 0), and only Home,
            // whose linger is nonzero, syncs. The next run is at today's end time.
            Assert.Equal(new[] { "EMAIL2 G0 LINGER=30", "EMAIL2 G1 LINGER=0", "MailSyncMessages Home 9",
                NextRun(0, "23:59:59") }, Run());
        }

        [Fact]
        public void OutsideThePeriodEndLingersApplyAndImapIdleStops()
        {
            Settings("00:00:00", "00:00:01", "IMAPIDLE", "True", "IMAPAccountName", "Home", "IMAPRunning", "true");
            Account(0, "Home", "30", "0");
            Account(1, "Work", "0", "60");
            // The period ended at 00:00:01, so end lingers apply and Work syncs. The next run is
            // tomorrow's start.
            Assert.Equal(new[] { "EMAIL2 G0 LINGER=0", "EMAIL2 G1 LINGER=60", "MailSyncMessages Work 9",
                NextRun(1, "00:00:00") }, Run());
            Assert.Equal("False", Value("IMAPRunning"));
        }

        [Fact]
        public void InsideThePeriodImapIdleAccountSyncsAndHelperStarts()
        {
            Settings("00:00:00", "23:59:59", "IMAPIDLE", "True", "IMAPAccountName", "Work");
            Account(0, "Work", "0", "0");
            string[] output = Run();
            Assert.Contains("MailSyncMessages Work 9", output);
            Assert.Contains("ImapIdleService started", output);
            Assert.Equal("true", Value("IMAPRunning"));
        }

        // Days: all, today only (tomorrow is a weekend day) or tomorrow only (today is one).
        // The runs inside and after the period are checked by the provisioning tests above.
        [Theory]
        [InlineData("all", "23:59:58", "23:59:59", 0, "23:59:58")]
        [InlineData("today", "00:00:00", "00:00:01", 1, "00:00:02")]
        [InlineData("tomorrow", "00:00:00", "23:59:59", 1, "00:00:00")]
        public void NextRunIsAtThePeriodsNextBoundary(string days, string startTime, string endTime, int inDays, string time)
        {
            // "today" lists only today and "tomorrow" lists only tomorrow. Any other day uses the
            // weekend times.
            string daysOfWeek = days == "all" ? AllDays : DateTime.Today.AddDays(days == "today" ? 0 : 1).DayOfWeek.ToString();
            Settings(startTime, endTime, "DaysOfWeek", daysOfWeek);
            Assert.Equal(new[] { NextRun(inDays, time) }, Run());
        }

        [Fact]
        public void WeekendTimesApplyOnADayNotInDaysOfWeek()
        {
            Settings("00:00:00", "00:00:01", "DaysOfWeek", DateTime.Today.AddDays(1).DayOfWeek.ToString(),
                "StartTimeWE", "00:00:00", "EndTimeWE", "23:59:59");
            Account(0, "Home", "30", "0");
            // Today is not listed, so the weekend period 00:00:00–23:59:59 applies and its start
            // lingers are used.
            Assert.Equal(new[] { "EMAIL2 G0 LINGER=30", "MailSyncMessages Home 9", NextRun(0, "23:59:59") }, Run());
        }

        [Fact]
        public void AccountScanSkipsExcludedAccountsAndEndsAtAGap()
        {
            Settings("00:00:00", "23:59:59");
            Account(0, "Home", "30", "0", "False");
            Account(1, "Work", "", "0");
            Account(3, "Old", "30", "0");
            // Account 0 is excluded. Account 1 has an empty linger, so it prints "LINGER=" and
            // does not sync. Key 2 is missing, so key 3 is never read.
            Assert.Equal(new[] { "EMAIL2 G1 LINGER=", NextRun(0, "23:59:59") }, Run());
        }

        [Fact]
        public void NothingRunsWhileAnotherInstanceHoldsTheEvent()
        {
            Settings("00:00:00", "23:59:59");
            // A manual-reset named event is created before the run, so the program finds the event
            // already present and prints nothing.
            IntPtr handle = CoreDLL.CreateEvent(IntPtr.Zero, true, false, "ShowCommandLineEvent");
            try
            {
                Assert.Empty(Run());
            }
            finally
            {
                CoreDLL.CloseHandle(handle);
            }
        }

        [Fact]
        public void NothingRunsWhenLastChangeIsSet()
        {
            // A nonzero LastChange makes the run print nothing, not even a next launch.
            Settings("00:00:00", "23:59:59", "LastChange", "1");
            Assert.Empty(Run());
        }
    }
}
