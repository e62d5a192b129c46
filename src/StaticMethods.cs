/*
 * Static helpers for the main window. They read a string resource from the running WPF
 * application, ping the host named in the PingHost app setting, and end the process. They also
 * compare the registry's .NET Framework 4 version against a requested one, and launch a program
 * and block until it exits. The ping and launch helpers write any exception to Trace and return
 * false or nothing, rather than letting it escape.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using Microsoft.Win32;

namespace PresenterDownloadDriver
{
    /// <summary>
    /// Helpers the main window calls
    /// </summary>
    static class StaticMethods
    {
        public static string GetResource(string key)
        {
            // The "as string" cast yields null both for a missing key and for a resource that is
            // not a string.
            return Application.Current.Resources[key] as string;
        }

        public static bool GarnozoPing()
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    // If PingHost is missing, the null host makes Send throw, and the catch turns
                    // that into false.
                    return ping.Send(ConfigurationManager.AppSettings["PingHost"]).Status == IPStatus.Success;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(String.Format("Ping error: {0}", ex.ToString()));
            }
            return false;
        }

        public static void ExitProgram()
        {
            Environment.Exit(0);
        }

        public static bool GetDotNetVersion(string version)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                string installed = key?.GetValue("Version") as string;
                if (installed == null)
                {
                    return false;
                }
                // For example, an installed "4.8.03761" against a requested "4.5" compares
                // 4.8.3761 with 4.5 and returns true.
                return new Version(installed) >= new Version(version);
            }
        }

        public static void ExecuteAPP(string path, string filename)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(Path.Combine(path, filename));
                info.WorkingDirectory = path;
                info.UseShellExecute = true;
                // Shell execute lets a non-exe file be opened. The wait blocks the caller until
                // the child ends, and is skipped if no process object comes back.
                Process.Start(info)?.WaitForExit();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(String.Format("Can not run {0}: {1}", filename, ex.ToString()));
            }
        }
    }
}
