/*
 * Reports whether the WebView2 runtime is registered, and opens its download page when asked.
 */
using System;
using Microsoft.Win32;

namespace WraeclastKitSetup
{
    internal static class WebView2
    {
        private static readonly string[] Keys = new string[]
        {
            @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\" + Const.WebView2Guid,
            @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + Const.WebView2Guid,
        };

        public static bool Installed()
        {
            foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                foreach (string key in Keys)
                    try
                    {
                        using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                        using (RegistryKey k = root.OpenSubKey(key))
                        {
                            string pv = k == null ? null : k.GetValue("pv") as string;
                            if (!string.IsNullOrEmpty(pv) && pv != "0.0.0.0") return true;
                        }
                    }
                    catch (Exception) { }
            return false;
        }

        public static void OpenDownloadPage()
        {
            try
            {
                // UseShellExecute lets the URL open in the default browser; any failure is
                // ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Const.WebView2Url)
                { UseShellExecute = true });
            }
            catch (Exception) { }
        }
    }
}
