/*
 * Runs StaticMethods against the real machine. The ping test needs the configured host to answer.
 * The version test runs only where no .NET Framework setup key exists and builds one for the test.
 * The launch test uses a shell script to show that ExecuteAPP waits for the child.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace PresenterDownloadDriver.Tests
{
    public class StaticMethodsTests
    {
        [Fact]
        public void GarnozoPingReachesTheConfiguredHost()
        {
            Assert.True(StaticMethods.GarnozoPing());
        }

        [Fact]
        public void GetDotNetVersionComparesTheRegistryVersion()
        {
            const string setupKey = @"SOFTWARE\Microsoft\NET Framework Setup";
            using (RegistryKey existing = Registry.LocalMachine.OpenSubKey(setupKey))
            {
                // Returning early here keeps a real installation's setup key from being
                // overwritten and then deleted by the cleanup in the finally block.
                if (existing != null)
                    return;
            }
            Assert.False(StaticMethods.GetDotNetVersion("4.5"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(setupKey + @"\NDP\v4\Full"))
            {
                key.SetValue("Version", "4.8.03761");
            }
            try
            {
                Assert.True(StaticMethods.GetDotNetVersion("4.5"));
                // An exactly equal version counts as installed, because the comparison is >=.
                Assert.True(StaticMethods.GetDotNetVersion("4.8.03761"));
                Assert.False(StaticMethods.GetDotNetVersion("4.9"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(setupKey);
            }
        }

        [Fact]
        public void ExecuteAPPWaitsForTheProgram()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                // The script sleeps a second before it writes ran.txt, so the file exists right
                // after the call only if ExecuteAPP waited.
                File.WriteAllText(Path.Combine(dir, "setup.sh"), "#!/bin/sh\nsleep 1\necho done > ran.txt\n");
                Process.Start("chmod", "+x " + Path.Combine(dir, "setup.sh")).WaitForExit();

                StaticMethods.ExecuteAPP(dir, "setup.sh");
                Assert.True(File.Exists(Path.Combine(dir, "ran.txt")));
                // A missing program must be swallowed by ExecuteAPP's catch; if it threw, this
                // test would fail.
                StaticMethods.ExecuteAPP(dir, "missing.exe");
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
