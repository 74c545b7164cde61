/*
 * Reads and writes typed values under a fixed subkey of the local-machine SOFTWARE registry key.
 * Get and Put both go through GetKey, which opens the subkey, creates it first when it is missing,
 * and returns an open key that the caller must close. Every failure is swallowed, so Get then
 * returns default(T) and Put does nothing.
 */
using System;
using Microsoft.Win32;

namespace SeldeRo.Common
{
    public static class Settings
    {
        private const string MainKey = @"SOFTWARE";
        private const string SubKey = @"Lumenra\Uploader";

        public static T Get<T>(string key)
        {
            try
            {
                RegistryKey subKey = GetKey(false);

                if (subKey != null)
                {
                    object o = subKey.GetValue(key);
                    subKey.Close();
                    // A missing value gives default(T). A value of another type, for example an
                    // int read with Get<string>, makes the cast throw, and the catch below turns
                    // that into default(T).
                    return (o == null ? default(T) : (T)o);
                }
            }
            catch (Exception)
            {
            }

            return default(T);
        }

        public static void Put<T>(string key, T value)
        {
            try
            {
                RegistryKey subKey = GetKey(true);
                
                if (subKey != null)
                {
                    // SetValue picks the registry value kind from the runtime type of value, so a
                    // later Get should use the same T.
                    subKey.SetValue(key, value);
                    subKey.Close();
                    subKey.Dispose();
                }
            }
            catch (Exception)
            {
            }
        }

        private static RegistryKey GetKey(bool writeable)
        {
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(MainKey, writeable);

                if (key != null)
                {
                    RegistryKey subKey = key.OpenSubKey(SubKey, writeable);

                    if (subKey == null)
                    {
                        // CreateSubKey returns its own handle, which is closed at once; the subkey
                        // is then reopened with the requested access.
                        key.CreateSubKey(SubKey).Close();
                        subKey = key.OpenSubKey(SubKey, writeable);
                    }
                    // Only the parent is closed here; the returned subkey stays open and is owned
                    // by the caller.
                    key.Close();
                    return subKey;
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
