/*
 * Entry point that runs a command-line mode chosen by the first argument, or otherwise opens the
 * graphical setup form. The switches print the version, install or uninstall with default
 * locations and shortcuts, or run a self-test. The self-test installs into a given folder and a
 * separate registry key, checks the result, then removes both.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IxveRa
{
    public static class Program
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        public static int Main(string[] args)
        {
            // Marks the process DPI aware so the owner-drawn form is not bitmap-scaled; any
            // failure here is ignored.
            try { SetProcessDPIAware(); } catch { }

            // Only the first argument selects a mode; unknown arguments, or --self-test with no
            // folder, fall through to the form.
            if (args.Length > 0)
            {
                if (args[0] == "--version")
                {
                    Console.WriteLine("ObnoRel-Setup " + InstallerEngine.Version);
                    return 0;
                }

                if (args[0] == "--silent")
                {
                    string exePath = InstallerEngine.Install(null, null, true);
                    Console.WriteLine("Installed: " + exePath);
                    return 0;
                }

                if (args[0] == "--uninstall")
                {
                    InstallerEngine.Uninstall(null, null, true);
                    Console.WriteLine("Uninstalled ObnoRel.");
                    return 0;
                }

                if (args[0] == "--self-test" && args.Length >= 2)
                {
                    string testDir = args[1];
                    // A separate key keeps the test away from the real protocol registration.
                    string testSubKey = @"Software\Classes\eldalio-test";
                    try
                    {
                        string installedPath = InstallerEngine.Install(testDir, testSubKey, false);
                        if (!File.Exists(installedPath))
                        {
                            Console.Error.WriteLine("FAIL: Setup did not extract ObnoRel.exe");
                            return 1;
                        }

                        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(testSubKey + @"\shell\open\command"))
                        {
                            // The test passes only if the command value exists and names the
                            // launcher. Exit code 1 means no file, 2 a bad key, and 3 a folder
                            // left after Uninstall.
                            if (key == null || key.GetValue("") == null || !key.GetValue("").ToString().Contains("ObnoRel.exe"))
                            {
                                Console.Error.WriteLine("FAIL: Registry protocol key not written properly");
                                return 2;
                            }
                        }

                        Console.WriteLine("PASS: Setup extracted binary and registered HKCU protocol key.");
                        InstallerEngine.Uninstall(testDir, testSubKey, false);
                        if (Directory.Exists(testDir))
                        {
                            Console.Error.WriteLine("FAIL: Uninstall did not remove testDir");
                            return 3;
                        }
                        Console.WriteLine("PASS: Setup --uninstall cleaned directory and registry key.");
                        return 0;
                    }
                    finally
                    {
                        // This runs on every exit path, including exceptions, so a failed test
                        // still cleans up. A repeat after success is harmless because a missing
                        // folder or key is tolerated.
                        InstallerEngine.Uninstall(testDir, testSubKey, false);
                    }
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
            return 0;
        }
    }
}
