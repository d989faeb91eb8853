/*
 * Schedules a device application launch through coredll.dll's CeRunAppAtTime and exposes the event
 * and handle calls the tests use. RunAppAtTime copies a DateTime field by field into the
 * sequential SYSTEMTIME layout before the native call.
 */
using System;
using System.Runtime.InteropServices;

namespace Win32
{
    // The SYSTEMTIME structure that the device's time calls take.
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemTime
    {
        public ushort Year;
        public ushort Month;
        public ushort DayOfWeek;
        public ushort Day;
        public ushort Hour;
        public ushort Minute;
        public ushort Second;
        public ushort Milliseconds;
    }

    public class CoreDLL
    {
        [DllImport("coredll.dll", SetLastError = true)]
        public static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        [DllImport("coredll.dll")]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("coredll.dll")]
        public static extern bool CeRunAppAtTime(string pwszAppName, ref SystemTime lpTime);
    }

    public class Win32Helper
    {
        // Asks the device to launch the application at the given local time.
        public static void RunAppAtTime(string applicationName, DateTime time)
        {
            SystemTime st = new SystemTime();
            st.Year = (ushort)time.Year;
            st.Month = (ushort)time.Month;
            // The DayOfWeek enum counts Sunday as 0, which is also the SYSTEMTIME convention.
            st.DayOfWeek = (ushort)time.DayOfWeek;
            st.Day = (ushort)time.Day;
            st.Hour = (ushort)time.Hour;
            st.Minute = (ushort)time.Minute;
            st.Second = (ushort)time.Second;
            st.Milliseconds = (ushort)time.Millisecond;
            CoreDLL.CeRunAppAtTime(applicationName, ref st);
        }
    }
}
