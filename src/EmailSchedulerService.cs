/*
 * Schedules e-mail account synchronization on a Windows Mobile device around a daily sync window
 * read from the registry. Main lets only one instance proceed. MainLoop then calls StartupRun,
 * which loads the window times and day list through GetSettings and applies either the start or
 * the end settings, depending on whether the current time lies inside today's window. Both
 * provisioning methods walk the numbered account subkeys, build one EMAIL2 provisioning document
 * that sets each included account's LINGER value, apply it through ConfigurationManager, and then
 * ask cemapi to sync the accounts whose linger is positive. MainLoop finally hands its own
 * executable path and the next boundary time to Win32Helper.RunAppAtTime.
 */
using System;
using System.Collections.Generic;
using Win32;
using System.Runtime.InteropServices;
using Microsoft.WindowsMobile.Configuration;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;
using System.Xml;

namespace EmailSchedulerService
{
    class Program
    {
        static void Main(string[] args)
        {
            // Starts at zero so the finally block closes a handle only when CreateEvent returned
            // one.
            IntPtr pHandle = IntPtr.Zero;

            try
            {
                //This section checks to see if another instance of this app is running.

                pHandle = Win32.CoreDLL.CreateEvent(IntPtr.Zero, true, false, "ShowCommandLineEvent");
                // Read straight after CreateEvent so no other call overwrites the code; when the
                // named event already exists, Win32 reports ERROR_ALREADY_EXISTS, which is
                // nonzero.
                int lastError = Marshal.GetLastWin32Error();

                // Only the first instance continues; a second launch skips the watcher and just
                // closes its handle.
                if (0 == lastError)
                {
                    //This runs the MainEventWatcher class, which applies the settings and schedules the next run.

                    MainEventWatcher mainEventWatcher = new MainEventWatcher();
                    mainEventWatcher.MainLoop();
                }
            }
            finally
            {
                // The event stays open for the whole of MainLoop, so the name remains taken while
                // this instance works.
                if (pHandle != IntPtr.Zero)
                    CoreDLL.CloseHandle(pHandle);
            }
        }
    }

    class MainEventWatcher
    {
        /// <summary>
        /// Weekday window bounds, parsed with DateTime.Parse; the comparisons use only their time
        /// of day.
        /// </summary>
        private string StartTime = "";
        private string EndTime = "";
        /// <summary>
        /// The WE variants hold the window for any day not listed in strDaysOfWeek.
        /// </summary>
        private string StartTimeWE = "";
        private string EndTimeWE = "";
        /// <summary>
        /// Matched with IndexOf, so a day counts as listed when its English DayOfWeek name, such as
        /// "Monday", appears anywhere in this string.
        /// </summary>
        private string strDaysOfWeek = "";

        /// <summary>
        /// Both provisioning methods call this only after the new LINGER values are applied.
        /// </summary>
        [DllImport("cemapi.dll")]
        private static extern int MailSyncMessages(string pAccountName, uint pFlags);
        
        // Initialization for the main event watcher.
        public void MainLoop()
        {
            //Get the current value for the last change from the registry.

            string key = "HKEY_CURRENT_USER\\Software\\SyteRia\\ES Settings";

            //This returns the EmailSchedulerService.exe details... required for RunAppAtTime()... used to run the app at the correct
            //time.

            Module[] mod = this.GetType().Assembly.GetModules();
            // The first module's full path is the executable that is passed on for the next
            // scheduled run.
            string fullyQualified = mod[0].FullyQualifiedName;
            bool todayIsWeekday = false;
            System.DateTime periodStart;
            System.DateTime periodEnd;

            // All scheduling is skipped unless LastChange is absent or holds "-1", the default
            // given here.
            if ((string)Registry.GetValue(key, "LastChange", "-1") != "-1")
            {
            }
            else
            {
                //Run the mailsync at App Starup if required

                this.StartupRun();

                //Check to see if today is one of the weekdays in strDaysOfWeek

                if (this.strDaysOfWeek.IndexOf(System.DateTime.Now.DayOfWeek.ToString()) > -1)
                {
                    // The standby branch uses this to detect a switch between weekday and weekend.
                    todayIsWeekday = true;
                    // Parse on a bare time such as "08:00" yields today's date at that time, which
                    // the standby branch relies on when it adds a day.
                    periodStart = System.DateTime.Parse(StartTime);
                    periodEnd = System.DateTime.Parse(EndTime);
                   
                }
                else
                {
                    periodStart = System.DateTime.Parse(StartTimeWE);
                    periodEnd = System.DateTime.Parse(EndTimeWE);
                }

                //time until start of period
                TimeSpan diffStart = periodStart.TimeOfDay - System.DateTime.Now.TimeOfDay;

                //time until end of period
                TimeSpan diffEnd = periodEnd.TimeOfDay - System.DateTime.Now.TimeOfDay;

                //Check to see if before e-mail sync hours (weekday and weekend)
                if (diffStart.Ticks >= 0 && diffEnd.Ticks > 0)
                {
                    // Example with a window of 08:00 to 18:00: at 07:00 diffStart is +1h and
                    // diffEnd +11h, so the next run is at 08:00; at 12:00 diffStart is -4h and
                    // diffEnd +6h, so it is 18:00; at 19:00 both are negative and the standby
                    // branch picks tomorrow's start.
                    Win32Helper.RunAppAtTime(fullyQualified, periodStart);
                }
                //Within e-mail sync hours: run again at the end of the period
                else if (diffStart.Ticks < 0 && diffEnd.Ticks > 0)
                {
                    Win32Helper.RunAppAtTime(fullyQualified, periodEnd);
                }
                //Standby position
                else if (diffStart.Ticks < 0 && diffEnd.Ticks <= 0)
                {
                    //New Start is at least one day in the future
                    periodStart = periodStart.Add(new TimeSpan(1, 0, 0, 0));

                    // Tomorrow's day name decides the window: a listed day followed by an unlisted
                    // one switches to the weekend start time, plus one day because Parse returns
                    // today's date.
                    if ((todayIsWeekday == true) && (strDaysOfWeek.IndexOf(periodStart.DayOfWeek.ToString()) == -1))
                    {
                        periodStart = System.DateTime.Parse(StartTimeWE);
                        periodStart = periodStart.Add(new TimeSpan(1, 0, 0, 0));
                    }
                    else if ((todayIsWeekday == false) && (strDaysOfWeek.IndexOf(periodStart.DayOfWeek.ToString()) > -1))
                    {
                        // The reverse case, an unlisted day followed by a listed one, switches to
                        // the weekday start time.
                        periodStart = System.DateTime.Parse(StartTime);
                        periodStart = periodStart.Add(new TimeSpan(1, 0, 0, 0));
                    }
                    // Otherwise tomorrow uses the same kind of window as today, so the start time
                    // plus one day stands.
                    Win32Helper.RunAppAtTime(fullyQualified, periodStart);
                }
                
            }
        }

        /// <summary>
        /// Chooses between start and end provisioning from the current time alone, using the same
        /// window test that MainLoop uses for scheduling.
        /// </summary>
        private void StartupRun()
        {
            // Must run before any parsing, since the time fields are empty until now.
            GetSettings();

            //this checks to see if today is a weekday (strDaysOfWeek) and whether to base
            //on weekday or weekend sync times.

            System.DateTime periodStart;
            System.DateTime periodEnd;

            if (strDaysOfWeek.IndexOf(System.DateTime.Now.DayOfWeek.ToString()) > -1)
            {
                periodStart = System.DateTime.Parse(StartTime);
                periodEnd = System.DateTime.Parse(EndTime);
            }
            else
            {
                periodStart = System.DateTime.Parse(StartTimeWE);
                periodEnd = System.DateTime.Parse(EndTimeWE);
            }

            TimeSpan diffStart = periodStart.TimeOfDay - System.DateTime.Now.TimeOfDay;

            TimeSpan diffEnd = periodEnd.TimeOfDay - System.DateTime.Now.TimeOfDay;

            // Only a time strictly inside the window applies the start settings; at the exact
            // start time, before it, or at or after the end, the end settings are applied.
            if (diffStart.Ticks < 0 && diffEnd.Ticks > 0)
                this.RunStartProvision();
            else
                this.RunEndProvision();

        }

        /// <summary>
        /// Applies the EndLinger value of every included account and syncs those whose value is
        /// positive.
        /// </summary>
        private void RunEndProvision()
        {
            // Each included account adds one nested characteristic keyed by its GUID, so the whole
            // run is applied in a single ConfigurationManager call.
            string wapString = "<wap-provisioningdoc><characteristic type=\"EMAIL2\">";
            int accountNumber = 0;
            List<string> syncStart = new List<string>();

            // Accounts live in subkeys numbered from 0 upward; Registry.GetValue returns null for
            // a missing subkey, so the loop stops at the first gap and any later numbers are never
            // read.
            while (true)
            {
                string key = "HKEY_CURRENT_USER\\Software\\SyteRia\\ES Settings\\" + accountNumber.ToString();

                if (Registry.GetValue(key, "GUID", "-1") != null)
                {
                    string guid = (string)Registry.GetValue(key, "GUID", "-1");
                    string endLinger = (string)Registry.GetValue(key, "EndLinger", "-1");

                    if (endLinger != null)
                    {
                        // An account marked Include "False" is skipped, but the counter still
                        // advances so the accounts after it are read.
                        if ((string)Registry.GetValue(key, "Include", "-1") == "False")
                        {
                            accountNumber++;
                        }
                        else
                        {
                            wapString += "<characteristic type =\"" + guid +  "\">";
                            // GUID and EndLinger must not contain quotes or angle brackets,
                            // because they are inserted without escaping and LoadXml throws on
                            // malformed markup.
                            wapString += "<parm name=\"LINGER\" value = \"" + endLinger + "\"/>";
                            wapString += "</characteristic>";
                            accountNumber++;

                            // Mapping empty to "0" serves only the numeric test below; the
                            // document already holds the original string, and Convert.ToInt32
                            // throws FormatException on other non-numeric text.
                            if (endLinger == "")
                                endLinger = "0";
                            if (System.Convert.ToInt32(endLinger) > 0)
                            {
                                syncStart.Add((string)Registry.GetValue(key, "AccountName", "-1"));
                            }

                            // With IMAP idle enabled, each included account writes IMAPRunning as
                            // "False", the opposite of what RunStartProvision records inside the
                            // window.
                            string imapIdle = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\SyteRia\\ES Settings", "IMAPIDLE", "-1");

                            if (imapIdle != null)
                                if (imapIdle == "True" || imapIdle == "true")
                                    Registry.SetValue("HKEY_CURRENT_USER\\Software\\SyteRia\\ES Settings", "IMAPRunning", "False");
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    break;
                }
            }

            // Closes both the EMAIL2 characteristic and the root element opened at the top.
            wapString += "</characteristic></wap-provisioningdoc>";

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(wapString);

            // Settings are applied before the sync loop, so MailSyncMessages runs against the new
            // LINGER values.
            ConfigurationManager.ProcessConfiguration(doc, false);

            System.Diagnostics.Debug.WriteLine(System.DateTime.Now.ToLongTimeString() + ": Ran End Provision");

            foreach (string accountName in syncStart)
            {
                MailSyncMessages(accountName, 0x00000009);
            }

        }

        /// <summary>
        /// Mirrors RunEndProvision using StartLinger, with extra handling for the account named in
        /// IMAPAccountName.
        /// </summary>
        private void RunStartProvision()
        {
            string wapString = "<wap-provisioningdoc><characteristic type=\"EMAIL2\">";
            int accountNumber = 0;
            List<string> syncStart = new List<string>();
            // Set when the IMAP account is found, so that ImapIdleService.exe is started after the
            // syncs.
            bool imapStillRunning = false;

            while (true)
            {
                string key = "HKEY_CURRENT_USER\\Software\\SyteRia\\ES Settings\\" + accountNumber.ToString();
                string accountName = (string)Registry.GetValue(key, "AccountName", "-1");
                // The shared IMAP settings are re-read on every pass; only the account whose
                // AccountName equals IMAPAccountName is affected.
                string imapIdle = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\SyteRia\\ES Settings", "IMAPIDLE", "-1");
                string imapAccountName = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\SyteRia\\ES Settings", "IMAPAccountName", "-1");
                bool forceSync = false;

                if (imapIdle != null)
                {
                    // Lower-casing accepts "True", "TRUE" and "true" alike, unlike the exact
                    // comparisons in RunEndProvision.
                    imapIdle = imapIdle.ToLower();
                    // This check runs before the Include test, so an excluded IMAP account still
                    // sets IMAPRunning and starts the idle service; forceSync matters only for
                    // included accounts.
                    if (imapIdle == "true" && accountName == imapAccountName)
                    {
                        forceSync = true;
                        imapStillRunning = true;
                        Registry.SetValue("HKEY_CURRENT_USER\\Software\\SyteRia\\ES Settings", "IMAPRunning", "true");
                    }
                }

                if (Registry.GetValue(key, "GUID", "-1") != null)
                {
                    string guid = (string)Registry.GetValue(key, "GUID", "-1");
                    string startLinger = (string)Registry.GetValue(key, "StartLinger", "-1");

                    if (startLinger != null)
                    {
                        if ((string)Registry.GetValue(key, "Include", "-1") == "False")
                        {
                            accountNumber++;
                        }
                        else
                        {
                            wapString += "<characteristic type =\"" + guid + "\">";
                            wapString += "<parm name=\"LINGER\" value = \"" + startLinger + "\"/>";
                            wapString += "</characteristic>";

                            if (startLinger == "")
                                startLinger = "0";
                            // The IMAP account is synced even when its start linger is 0, because
                            // forceSync bypasses the linger test.
                            if ((System.Convert.ToInt32(startLinger) > 0) || forceSync)
                                syncStart.Add(accountName);
                            accountNumber++;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    break;
                }
            }

            wapString += "</characteristic></wap-provisioningdoc>";

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(wapString);

            ConfigurationManager.ProcessConfiguration(doc, false);

            System.Diagnostics.Debug.WriteLine(System.DateTime.Now.ToLongTimeString() + ": Ran Start Provision");
            
            foreach (string accountName in syncStart)
            {
                MailSyncMessages(accountName, 0x00000009);
            }

            if (imapStillRunning)
            {
                //Start Imap application
                Module[] mod = this.GetType().Assembly.GetModules();
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                // The executable's file name in its full path is swapped for the service's name,
                // e.g. \Program Files\App\EmailSchedulerService.exe becomes \Program
                // Files\App\ImapIdleService.exe, so the service must sit in the same folder.
                process.StartInfo.FileName = mod[0].FullyQualifiedName.Replace(mod[0].Name, "ImapIdleService.exe");
                process.Start();
            }
        }

        private void GetSettings()
        {
            // Determine the required StartTime and EndTime...
            string key = "HKEY_CURRENT_USER\\Software\\SyteRia\\ES Settings";
            // Missing values default to "-1" for the weekday times and to an empty string for the
            // weekend times and the day list; an empty day list makes every day use the weekend
            // window.
            StartTime = (string)Registry.GetValue(key, "StartTime", "-1");
            EndTime = (string)Registry.GetValue(key, "EndTime", "-1");
            StartTimeWE = (string)Registry.GetValue(key, "StartTimeWE", "");
            EndTimeWE = (string)Registry.GetValue(key, "EndTimeWE", "");
            strDaysOfWeek = (string)Registry.GetValue(key, "DaysOfWeek", "");
        }
    }
}
