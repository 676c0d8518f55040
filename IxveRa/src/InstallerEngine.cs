/*
 * Installs and removes a per-user launcher. Install writes the executable embedded in this
 * assembly to a folder, registers a URL protocol handler for it under HKEY_CURRENT_USER, and can
 * add Desktop and Start Menu shortcuts. Install and Uninstall use the same defaults when their
 * folder and key arguments are null or empty, so calls with matching arguments undo each other.
 * Shortcuts are made through late-bound COM, and shortcut errors never reach the caller.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace IxveRa
{
    public static class InstallerEngine
    {
        public const string Version = "1.0.0";

        /// <summary>
        /// Per-user program folder: with LocalApplicationData at C:\Users\a\AppData\Local, the
        /// result is that path plus Programs and the fixed folder name.
        /// </summary>
        public static string DefaultInstallDir()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "ObnoRel");
        }

        public static byte[] ReadEmbeddedClientExe()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // Manifest resource names match exactly, so the launcher must be embedded under this
            // bare name; a null stream means it is absent.
            using (Stream resource = asm.GetManifestResourceStream("ObnoRel.exe"))
            {
                if (resource == null)
                    throw new InvalidOperationException("Embedded ObnoRel.exe resource not found in installer.");
                using (MemoryStream ms = new MemoryStream())
                {
                    resource.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Writes launcher and registers HKCU protocol key.
        /// <param name="targetDir">Install location. If null or empty, default install folder.</param>
        /// <param name="registrySubKey">HKCU registry key path. If null or empty, defaults to Software\Classes\eldalio.</param>
        /// <param name="createShortcuts">Whether to create Desktop/Start Menu shortcuts.</param>
        /// <returns>The path to the installed launcher executable.</returns>
        /// </summary>
        public static string Install(string targetDir, string registrySubKey, bool createShortcuts)
        {
            // Null and empty both mean the default, and Uninstall applies the same rule.
            if (string.IsNullOrEmpty(targetDir)) targetDir = DefaultInstallDir();
            if (string.IsNullOrEmpty(registrySubKey)) registrySubKey = @"Software\Classes\eldalio";

            // The folder is created before the resource is read, so a missing resource throws
            // after the folder exists but before any registry change.
            Directory.CreateDirectory(targetDir);
            string exePath = Path.Combine(targetDir, "ObnoRel.exe");

            // This overwrites any existing launcher, and the file is in place before the registry
            // command points at it.
            File.WriteAllBytes(exePath, ReadEmbeddedClientExe());

            RegistryKey root = Registry.CurrentUser.CreateSubKey(registrySubKey);
            try
            {
                // The unnamed default value gives the display name, and the empty "URL Protocol"
                // value marks the key as a URL scheme handler.
                root.SetValue("", "URL:EldaLio Mod Launcher Protocol");
                root.SetValue("URL Protocol", "");

                using (RegistryKey icon = root.CreateSubKey("DefaultIcon"))
                {
                    icon.SetValue("", "\"" + exePath + "\",0");
                }
                using (RegistryKey cmd = root.CreateSubKey(@"shell\open\command"))
                {
                    // Windows replaces %1 with the full URI. For example, C:\App gives
                    // "C:\App\ObnoRel.exe" "%1", and the quotes keep paths with spaces intact.
                    cmd.SetValue("", "\"" + exePath + "\" \"%1\"");
                }
            }
            finally
            {
                if (root != null) root.Dispose();
            }

            if (createShortcuts)
            {
                string desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EldaLio Mod Launcher.lnk");
                string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "EldaLio");
                Directory.CreateDirectory(startMenuDir);
                string startMenuLnk = Path.Combine(startMenuDir, "EldaLio Mod Launcher.lnk");

                // CreateShortcut swallows its own failures, so Install still returns the path even
                // if no shortcut was made.
                CreateShortcut(desktopLnk, exePath, targetDir, "Sync and launch EldaLio modded games (Dragonwilds, 7 Days to Die, Enshrouded)");
                CreateShortcut(startMenuLnk, exePath, targetDir, "Sync and launch EldaLio modded games (Dragonwilds, 7 Days to Die, Enshrouded)");
            }

            return exePath;
        }

        public static void Uninstall(string targetDir, string registrySubKey, bool removeShortcuts)
        {
            if (string.IsNullOrEmpty(targetDir)) targetDir = DefaultInstallDir();
            if (string.IsNullOrEmpty(registrySubKey)) registrySubKey = @"Software\Classes\eldalio";

            try
            {
                // Passing false means an absent key is not an error, and any other failure is
                // ignored so the later steps still run.
                Registry.CurrentUser.DeleteSubKeyTree(registrySubKey, false);
            }
            catch { }

            if (removeShortcuts)
            {
                try
                {
                    string desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EldaLio Mod Launcher.lnk");
                    if (File.Exists(desktopLnk)) File.Delete(desktopLnk);

                    string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "EldaLio");
                    if (Directory.Exists(startMenuDir)) Directory.Delete(startMenuDir, true);
                }
                catch { }
            }

            if (Directory.Exists(targetDir))
            {
                try
                {
                    // This recursively removes the folder and all its contents; any exception,
                    // such as from a locked file, is ignored.
                    Directory.Delete(targetDir, true);
                }
                catch { }
            }
        }

        private static void CreateShortcut(string lnkPath, string targetExe, string workingDir, string description)
        {
            try
            {
                // If the Windows Script Host shell class is not registered under this ProgID, no
                // shortcut is made.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return;
                object shell = Activator.CreateInstance(t);
                // Members are called by name through reflection, so there is no compile-time COM
                // reference; the link object is written to disk only by Save.
                object link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                Type linkType = link.GetType();
                linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { targetExe });
                linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { workingDir });
                linkType.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { description });
                linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            catch { }
        }
    }
}
