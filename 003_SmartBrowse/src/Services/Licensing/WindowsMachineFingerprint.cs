/*
 * Builds a MachineFingerprint from the registry MachineGuid, the current user's SID and the
 * machine name. Each read sits in its own try, so a failure leaves only that field empty instead
 * of throwing.
 */
using System;
using System.Security.Principal;
using Microsoft.Win32;
using Lordador.Licensing.Core;

namespace SmartBrowse.Services.Licensing
{
    /// <summary>Windows machine fingerprint (MachineGuid + user SID). Failure degrades to fields that stay empty rather than throwing.</summary>
    public static class WindowsMachineFingerprint
    {
        public static MachineFingerprint Capture() => new MachineFingerprint
        {
            MachineGuid = ReadMachineGuid(),
            UserSid = ReadUserSid(),
            MachineName = Safe(() => Environment.MachineName),
        };

        /// <summary>
        /// Opens the 64-bit registry view explicitly, so a 32-bit process reads the same key
        /// instead of the redirected view.
        /// </summary>
        private static string ReadMachineGuid()
        {
            try
            {
                using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey? key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // A missing key, a missing value or a non-string value all yield an empty string.
                return key?.GetValue("MachineGuid") as string ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        private static string ReadUserSid()
        {
            try
            {
                using WindowsIdentity id = WindowsIdentity.GetCurrent();
                // An identity without a user SID yields an empty string.
                return id?.User?.Value ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// A null result or an exception from the delegate becomes an empty string.
        /// </summary>
        private static string Safe(Func<string?> f)
        {
            try { return f() ?? string.Empty; } catch { return string.Empty; }
        }
    }
}
