/*
 * Entry point for a Windows launcher that chooses its behaviour from the command-line arguments.
 * It can print the engine version, render the launcher window to an image file, run an end-to-end
 * self-test, handle a URI passed as the first argument, or open the launcher window. Main checks
 * these cases in that order. Arguments that match none of them, and a URI that fails to parse,
 * fall through to the plain window. The self-test builds a fake library tree on disk, then calls
 * EngineCore's discovery, manifest fetch, mod sync, mode switching and URI parsing in sequence,
 * and returns a distinct non-zero exit code for the first step that fails.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace EldaLio
{
    public static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        public static int Main(string[] args)
        {
            // The empty catch swallows any exception from the native DPI call, so startup goes on
            // even when the call can't be made.
            try { SetProcessDPIAware(); } catch { }

            if (args.Length > 0)
            {
                if (args[0] == "--version")
                {
                    Console.WriteLine("ObnoRel " + EngineCore.Version);
                    return 0;
                }
                
                // This case needs an output path. With "--screenshot" alone, no later check
                // matches and the plain window opens. When no third argument is given, the server
                // URL defaults to the local address shown.
                if (args[0] == "--screenshot" && args.Length >= 2)
                {
                    string outPath = args[1];
                    string serverUrl = args.Length >= 3 ? args[2] : "http://127.0.0.1:4040";
                    // The form is rendered once and then disposed by the using block; no message
                    // loop ever runs for it.
                    using (var form = new LauncherForm(serverUrl, "dragonwilds"))
                    {
                        form.RenderScreenshotToFile(outPath);
                    }
                    Console.WriteLine("Saved screenshot to " + outPath);
                    return 0;
                }

                // This case needs both a work directory and a server URL. With fewer arguments it
                // falls through to the plain window.
                if (args[0] == "--self-test" && args.Length >= 3)
                {
                    return RunSelfTest(args[1], args[2]);
                }

                // Both URI schemes are accepted. If ParseEldaLioUri returns null, control falls
                // through to the normal launcher window.
                if (args[0].StartsWith("eldalio://", StringComparison.OrdinalIgnoreCase) ||
                    args[0].StartsWith("dorvodex://", StringComparison.OrdinalIgnoreCase))
                {
                    // "--no-steam" is only recognised as the second argument. Without a third
                    // argument, the form gets a null server URL.
                    bool noSteam = args.Length >= 2 && args[1] == "--no-steam";
                    string serverUrl = args.Length >= 3 ? args[2] : null;
                    var uriData = EngineCore.ParseEldaLioUri(args[0]);
                    if (uriData != null)
                    {
                        using (var form = new LauncherForm(serverUrl, uriData["game"]))
                        {
                            if (uriData["action"] == "launch" || uriData["action"] == "sync" || uriData["action"] == "mode")
                            {
                                form.RunSyncAndLaunch(uriData["mode"], !noSteam && uriData["action"] == "launch");
                                if (noSteam)
                                {
                                    Console.WriteLine("URI_HANDLED:" + uriData["action"] + ":" + uriData["game"] + ":" + uriData["mode"]);
                                    return 0;
                                }
                            }
                            // This path runs the form without the visual-style setup that the
                            // default path does first.
                            Application.Run(form);
                            return 0;
                        }
                    }
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm(null, null));
            return 0;
        }

        /// <summary>
        /// Returns 0 when every step passes, or 1 to 6 for the first step that fails. Directory
        /// creation and WriteAllText both overwrite or reuse existing content, so the test can be
        /// rerun in the same directory.
        /// </summary>
        private static int RunSelfTest(string testWorkDir, string serverUrl)
        {
            Console.WriteLine("Running ObnoRel Windows self-test...");
            Directory.CreateDirectory(testWorkDir);

            string mockSteamDir = Path.Combine(testWorkDir, "MockSteam");
            string mockLibraryDDir = Path.Combine(testWorkDir, "MockLibraryD");

            // One install sits under the main folder and two sit under a second library, so
            // discovery can only find all three by following libraryfolders.vdf.
            string dwInstallDir = Path.Combine(mockSteamDir, "steamapps", "common", "RuneScape Dragonwilds");
            string sevenDaysInstallDir = Path.Combine(mockLibraryDDir, "steamapps", "common", "7 Days To Die");
            string enshroudedInstallDir = Path.Combine(mockLibraryDDir, "steamapps", "common", "Enshrouded");

            Directory.CreateDirectory(dwInstallDir);
            Directory.CreateDirectory(sevenDaysInstallDir);
            Directory.CreateDirectory(enshroudedInstallDir);

            // 1. Create multi-drive libraryfolders.vdf and appmanifest ACF files
            string vdf = "\"libraryfolders\"\n{\n\t\"0\" { \"path\" \"" + mockSteamDir.Replace("\\", "\\\\") + "\" }\n\t\"1\" { \"path\" \"" + mockLibraryDDir.Replace("\\", "\\\\") + "\" }\n}";
            // Backslashes are doubled because VDF strings treat the backslash as an escape. For
            // example, C:\t\MockSteam is written as C:\\t\\MockSteam.
            File.WriteAllText(Path.Combine(mockSteamDir, "steamapps", "libraryfolders.vdf"), vdf);
            File.WriteAllText(Path.Combine(mockSteamDir, "steamapps", "appmanifest_1374490.acf"), "\"AppState\" { \"appid\" \"1374490\" \"installdir\" \"RuneScape Dragonwilds\" }");
            File.WriteAllText(Path.Combine(mockLibraryDDir, "steamapps", "appmanifest_251570.acf"), "\"AppState\" { \"appid\" \"251570\" \"installdir\" \"7 Days To Die\" }");
            File.WriteAllText(Path.Combine(mockLibraryDDir, "steamapps", "appmanifest_1203620.acf"), "\"AppState\" { \"appid\" \"1203620\" \"installdir\" \"Enshrouded\" }");

            // Run backend discovery
            var discovered = EngineCore.DiscoverInstalledGames(mockSteamDir);
            // This only checks that each key is present, not which install path was resolved for
            // it.
            if (!discovered.ContainsKey("dragonwilds") || !discovered.ContainsKey("7daystodie") || !discovered.ContainsKey("enshrouded"))
            {
                Console.Error.WriteLine("FAIL: Multi-drive Steam discovery failed.");
                return 1;
            }
            Console.WriteLine("PASS: Multi-drive Steam VDF/ACF discovery verified.");

            // Set up user saves and mods in Dragonwilds test install
            string savePath = Path.Combine(dwInstallDir, "RSDragonwilds", "Saved", "SaveGames", "Player.sav");
            // A save file and a loose pak are placed before sync. The later checks then show
            // whether the mode switch touched files it does not manage.
            string userModPath = Path.Combine(dwInstallDir, "RSDragonwilds", "Content", "Paks", "~mods", "LocalUserMod.pak");
            Directory.CreateDirectory(Path.GetDirectoryName(savePath));
            Directory.CreateDirectory(Path.GetDirectoryName(userModPath));
            File.WriteAllText(savePath, "IMPORTANT_SAVE_DATA");
            File.WriteAllText(userModPath, "UNMANAGED_USER_PAK");

            // 2. Fetch server manifest
            var manifests = EngineCore.FetchManifest(serverUrl);
            if (!manifests.ContainsKey("dragonwilds"))
            {
                Console.Error.WriteLine("FAIL: Manifest missing dragonwilds.");
                return 2;
            }

            // 3. Sync mods (downloads and verifies)
            int downloaded = EngineCore.SyncGameMods(dwInstallDir, manifests["dragonwilds"], null);
            // The download count is only printed; a count of zero still passes.
            Console.WriteLine("PASS: Synced " + downloaded + " Dragonwilds file(s) from server.");

            // 4. Switch to Vanilla (should stash managed files, NEVER delete unmanaged files/saves)
            int stashed = EngineCore.SetGameLaunchMode(dwInstallDir, "vanilla");
            
            // The number of stashed files is not checked. Only the two unmanaged files are
            // compared byte for byte with what was written.
            if (!File.Exists(savePath) || File.ReadAllText(savePath) != "IMPORTANT_SAVE_DATA")
            {
                Console.Error.WriteLine("FAIL: Save file altered during Vanilla switch!");
                return 3;
            }
            if (!File.Exists(userModPath) || File.ReadAllText(userModPath) != "UNMANAGED_USER_PAK")
            {
                Console.Error.WriteLine("FAIL: Unmanaged mod altered during Vanilla switch!");
                return 4;
            }
            Console.WriteLine("PASS: Vanilla switch stashed " + stashed + " managed file(s) and preserved user files.");

            // 5. Switch back to Modded (should restore files without downloading)
            int restored = EngineCore.SetGameLaunchMode(dwInstallDir, "modded");
            // Restoring modded mode must leave every managed file matching the manifest. A second
            // sync then has to download nothing, and any non-zero count fails the test.
            int reDownloaded = EngineCore.SyncGameMods(dwInstallDir, manifests["dragonwilds"], null);
            if (reDownloaded != 0)
            {
                Console.Error.WriteLine("FAIL: Expected 0 re-downloads after Vanilla->Modded restore, got " + reDownloaded);
                return 5;
            }
            Console.WriteLine("PASS: Modded restore restored " + restored + " file(s) with verified SHA-256 and 0 re-downloads.");

            // 6. Verify eldalio:// URI parser
            var parsed = EngineCore.ParseEldaLioUri("eldalio://launch?game=dragonwilds&mode=modded");
            // All three parsed fields have to match, and a null result fails the test as well.
            if (parsed == null || parsed["action"] != "launch" || parsed["game"] != "dragonwilds" || parsed["mode"] != "modded")
            {
                Console.Error.WriteLine("FAIL: URI parser mismatch.");
                return 6;
            }
            Console.WriteLine("PASS: eldalio:// URI parser verified.");

            return 0;
        }
    }
}
