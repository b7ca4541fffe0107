using Microsoft.Win32;

namespace FingertipDataAddin.Util
{
    /// <summary>
    /// Reads and writes values under HKEY_CURRENT_USER.
    /// </summary>
    public static class RegUtil
    {
        public static string getValueRegEdit(string path, string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
            {
                object value = key == null ? null : key.GetValue(name);
                return value == null ? null : value.ToString();
            }
        }

        /// <summary>
        /// A numeric value is written as a DWORD, as the browser emulation key needs.
        /// </summary>
        public static void SetValueRegEdit(string path, string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
            {
                int number;
                if (int.TryParse(value, out number))
                    key.SetValue(name, number, RegistryValueKind.DWord);
                else
                    key.SetValue(name, value);
            }
        }
    }
}
