namespace Box.Backstage.Utils
{
    using Microsoft.Win32;

    /// <summary>
    /// Registry helpers.
    /// </summary>
    public static class RegistryUtils
    {
        #region Methods

        /// <summary>
        /// Reads a value of a key under HKEY_CURRENT_USER.
        /// </summary>
        /// <param name="subKey">The key path under HKEY_CURRENT_USER.</param>
        /// <param name="name">The value name.</param>
        /// <param name="value">The value as text, or null.</param>
        /// <returns>True if the key has the value, else false.</returns>
        public static bool GetCurrentUserSubKeyValue(string subKey, string name, out string value)
        {
            value = null;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey))
            {
                object data = key?.GetValue(name);
                if (data == null)
                {
                    return false;
                }

                value = data.ToString();
                return true;
            }
        }

        #endregion
    }
}
