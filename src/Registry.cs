using Microsoft.Win32;

namespace EmailSchedulerService
{
    // The program relies on Registry.GetValue returning null when the key is missing, as .NET does.
    // Mono returns the default there instead, so the file's unqualified Registry calls resolve to
    // this class, which gives the .NET answer.
    static class Registry
    {
        private const string CurrentUser = "HKEY_CURRENT_USER\\";

        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyName.Substring(CurrentUser.Length)))
                return key == null ? null : key.GetValue(valueName, defaultValue);
        }

        public static void SetValue(string keyName, string valueName, object value)
        {
            Microsoft.Win32.Registry.SetValue(keyName, valueName, value);
        }
    }
}
