/*
 * Implements IRegistryKey by forwarding each call to a wrapped Microsoft.Win32 RegistryKey. Opened
 * subkeys come back as new wrappers, and each wrapper owns its key.
 */
using Box.JalvoRa.Installer.CustomActions.Interfaces;
using Microsoft.Win32;
using System;

namespace Box.JalvoRa.Installer.CustomActions.Wrappers
{
    public class RegistryKeyWrapper : IRegistryKey, IDisposable
    {
        private RegistryKey registryKeyInstance = null;

        public RegistryKeyWrapper(RegistryKey key)
        {
            registryKeyInstance = key;
        }

        /// <summary>
        /// Ignores the wrapped key and opens a fresh base key for the given hive and view, so any
        /// wrapper can produce root keys.
        /// </summary>
        public IRegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
        {
            RegistryKey registryKey = RegistryKey.OpenBaseKey(hKey, view);
            if (registryKey == null)
            {
                return null;
            }
            return new RegistryKeyWrapper(registryKey);
        }

        /// <summary>
        /// Returns null rather than a wrapper when the subkey does not exist, so callers must check
        /// for null.
        /// </summary>
        public IRegistryKey OpenSubKey(string name, bool writable)
        {
            RegistryKey registryKey = registryKeyInstance.OpenSubKey(name, writable);
            if (registryKey == null)
            {
                return null;
            }
            return new RegistryKeyWrapper(registryKey);
        }

        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            registryKeyInstance.SetValue(name, value, valueKind);
        }

        public void DeleteValue(string name)
        {
            registryKeyInstance.DeleteValue(name);
        }

        public void Flush()
        {
            registryKeyInstance.Flush();
        }

        /// <summary>
        /// Closes the wrapped key; later calls on this wrapper reach a closed key.
        /// </summary>
        public void Dispose()
        {
            registryKeyInstance.Dispose();
        }

        public string[] GetSubKeyNames()
        {
            return registryKeyInstance.GetSubKeyNames();
        }

        public object GetValue(string name)
        {
            return registryKeyInstance.GetValue(name);
        }
    }
}
