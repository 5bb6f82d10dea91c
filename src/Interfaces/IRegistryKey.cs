/*
 * Registry key operations the custom actions rely on, gathered into one disposable type so they
 * can run against the real registry or another implementation.
 */
using Microsoft.Win32;
using System;

namespace Box.JalvoRa.Installer.CustomActions.Interfaces
{
    public interface IRegistryKey : IDisposable
    {
        IRegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view);

        IRegistryKey OpenSubKey(string name, bool writable);

        void SetValue(string name, object value, RegistryValueKind valueKind);

        void DeleteValue(string name);

        void Flush();

        string[] GetSubKeyNames();

        object GetValue(string name);
    }
}
