/*
 * Wraps one subkey of HKEY_CURRENT_USER, opened writable and created if absent when the accessor
 * is built, and treats a null value in SetValue as deleting that name. SettingKey enumerates the
 * settings that SignatureForm2 loads and saves.
 */
using System;
using Microsoft.Win32;

namespace PdfSigning
{
    /// <summary>
    /// One key under HKEY_CURRENT_USER, created on first use.
    /// </summary>
    internal class RegistryAccessor : IDisposable
    {
        private RegistryKey key;

        public RegistryAccessor(string keyPath)
        {
            // CreateSubKey opens the key if it already exists, so constructing an accessor never
            // erases stored values.
            key = Registry.CurrentUser.CreateSubKey(keyPath);
        }

        public object GetValue(string name)
        {
            // Returns null for a name the key doesn't hold.
            return key.GetValue(name);
        }

        public bool SetValue(string name, object value)
        {
            if (value == null)
            {
                // With throwOnMissingValue false, clearing a name that is not there does nothing
                // instead of throwing.
                key.DeleteValue(name, false);
            }
            else
            {
                key.SetValue(name, value);
            }
            // Always true; a failed write shows up as an exception from SetValue, not as false.
            return true;
        }

        public void Dispose()
        {
            if (key != null)
            {
                key.Close();
                // Nulling the key makes a second Dispose harmless, but GetValue or SetValue after
                // Dispose throws NullReferenceException.
                key = null;
            }
        }
    }

    internal enum SettingKey
    {
        UseProxy,
        UseSystemProxy,
        UseProxyCredentials,
        BypassProxyOnLocal,
        ProxyHost,
        ProxyPort,
        ProxyUserName,
        ProxyPassword,
        EnableTimestamp,
        TimestampUrl,
        CheckRevocation,
        UseOcsp,
        RetryCount,
        ExtraCrlPaths,
        EnablePdfPreview,
        FileServiceUrl,
        UseHttpTransfer,
        HttpUploadUrl
    }
}
