using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using EldaLio;
using Xunit;

namespace ObnoRel.Tests
{
    public class LauncherJobTests
    {
        /// <summary>
        /// Served from mods/dragonwilds/core/, so this is the pak's target path inside the game
        /// folder.
        /// </summary>
        private const string Pak = "RSDragonwilds/Content/Paks/~mods/EldaLio_Core.pak";

        [Fact]
        public void VersionPrintsNameAndVersion()
        {
            string output;
            Assert.Equal(0, Scratch.Run(Program.Main, out output, "--version"));
            Assert.Equal("ObnoRel 1.0.0", output.Trim());
        }

        [Fact]
        public void SelfTestPassesAgainstDispatchServer()
        {
            using (var s = new Scratch())
            {
                s.Write("mods/dragonwilds/core/" + Pak, "core pak bytes");
                string output;
                Assert.Equal(0, Scratch.Run(Program.Main, out output, "--self-test", s.At("work"), s.Serve()));
                Assert.Equal(5, Regex.Matches(output, "^PASS:", RegexOptions.Multiline).Count);
                Assert.Equal("core pak bytes", File.ReadAllText(s.At("work/MockSteam/steamapps/common/RuneScape Dragonwilds/" + Pak)));
            }
        }

        [Fact]
        public void ScreenshotWritesWindowSizedPng()
        {
            using (var s = new Scratch())
            {
                s.Write("mods/dragonwilds/core/" + Pak, "core");
                string output;
                Assert.Equal(0, Scratch.Run(Program.Main, out output, "--screenshot", s.At("out/shot.png"), s.Serve()));
                using (Image img = Image.FromFile(s.At("out/shot.png")))
                {
                    Assert.Equal(ImageFormat.Png.Guid, img.RawFormat.Guid);
                    Assert.Equal(new Size(1040, 680), img.Size);
                }
            }
        }

        [Fact]
        public void UriSyncThenModeVanillaWithoutSteam()
        {
            using (var s = new Scratch())
            {
                s.Write("mods/enshrouded/worlds/Mods/world.cfg", "world");
                string url = s.Serve();
                string game = Directory.CreateDirectory(s.At("Enshrouded")).FullName;
                s.WriteConfig("enshrouded", game);
                string output;
                Assert.Equal(0, Scratch.Run(Program.Main, out output, "eldalio://sync?game=enshrouded", "--no-steam", url));
                // Each handled URI prints URI_HANDLED followed by action, game and mode, separated
                // by colons.
                Assert.Contains("URI_HANDLED:sync:enshrouded:modded", output);
                Assert.Equal("world", File.ReadAllText(Path.Combine(game, "Mods", "world.cfg")));
                Assert.True(File.Exists(Path.Combine(game, ".eldalio-mods.json")));

                // The save is not in the ledger, so the vanilla switch below must move only
                // world.cfg into .eldalio-disabled and leave the save in place.
                string save = s.Write("Enshrouded/Mods/player.sav", "SAVE");
                Assert.Equal(0, Scratch.Run(Program.Main, out output, "eldalio://mode?game=enshrouded&mode=vanilla", "--no-steam", url));
                Assert.Contains("URI_HANDLED:mode:enshrouded:vanilla", output);
                Assert.False(File.Exists(Path.Combine(game, "Mods", "world.cfg")));
                Assert.Equal("world", File.ReadAllText(Path.Combine(game, ".eldalio-disabled", "Mods", "world.cfg")));
                Assert.Equal("SAVE", File.ReadAllText(save));
            }
        }

        /// <summary>
        /// A subclass so the test can call the protected OnMouseDown.
        /// </summary>
        private class ClickableLauncher : LauncherForm
        {
            public ClickableLauncher(string serverUrl, string game) : base(serverUrl, game) { }

            /// <summary>Paints the window, which stores the click areas, then presses at (x, y).</summary>
            public void ClickAt(Scratch s, int x, int y)
            {
                RenderScreenshotToFile(s.At("paint.png"));
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            }
        }

        [Fact]
        public void WindowButtonsSwitchTabToggleModeAndSyncLaunch()
        {
            using (var s = new Scratch())
            {
                s.Write("mods/dragonwilds/core/" + Pak, "core");
                string url = s.Serve();
                string steamRoot = s.At("steam");
                // HOME points into the scratch folder so setup.sh leaves the user's registry alone.
                var psi = new ProcessStartInfo("sh", "\"" + Scratch.RepoFile("stubs/steam/setup.sh") + "\" \"" + steamRoot + "\"") { UseShellExecute = false };
                psi.EnvironmentVariables["HOME"] = s.Root;
                using (Process p = Process.Start(psi)) { p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
                string game = Path.Combine(steamRoot, "steamapps", "common", "RuneScape Dragonwilds");
                s.WriteConfig("dragonwilds", game);
                string oldPath = System.Environment.GetEnvironmentVariable("PATH");
                // PATH uses ':' as separator here and is process-wide, so it is restored in the
                // finally block even when an assert fails.
                System.Environment.SetEnvironmentVariable("PATH", Path.Combine(steamRoot, "bin") + ":" + oldPath);
                try
                {
                    // The form is opened on enshrouded; the first tab click is expected to leave
                    // dragonwilds selected in the config file.
                    using (var form = new ClickableLauncher(url, "enshrouded"))
                    {
                        form.ClickAt(s, 60, 240); // first game tab
                        Assert.Contains("\"selectedGame\":\"dragonwilds\"", File.ReadAllText(s.ConfigPath));

                        form.ClickAt(s, 100, 625); // Sync & Launch Modded
                        Assert.Equal("core", File.ReadAllText(Path.Combine(game, Pak)));
                        string log = Path.Combine(steamRoot, "launches.log");
                        // The log may appear only after the click returns, so this polls up to 100
                        // times at 100 ms, ten seconds in all.
                        for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);
                        Assert.Contains("run game 1374490", File.ReadAllText(log));

                        // Vanilla Clean stashes the ledger's pak in .eldalio-disabled, and Modded
                        // Server at (780, 158) moves it back.
                        form.ClickAt(s, 920, 158); // Vanilla Clean
                        Assert.Equal("vanilla", EngineCore.ReadLedger(game).mode);
                        Assert.True(File.Exists(Path.Combine(game, ".eldalio-disabled", Pak)));
                        form.ClickAt(s, 780, 158); // Modded Server
                        Assert.Equal("modded", EngineCore.ReadLedger(game).mode);
                        Assert.True(File.Exists(Path.Combine(game, Pak)));

                        // A Vanilla Clean click that arrives while a sync downloads is ignored.
                        s.Write("mods/dragonwilds/core/" + Pak, "core v2");
                        // The served pak now reads "core v2", so after the refresh its hash
                        // differs and the next sync has a file to download.
                        form.ClickAt(s, 990, 250); // Refresh Manifest
                        Assert.NotEqual(System.IntPtr.Zero, form.Handle); // BeginInvoke needs the handle
                        // BeginInvoke only queues the Vanilla Clean click; it cannot run before
                        // the sync started on the next line is under way.
                        form.BeginInvoke(new MethodInvoker(() => form.ClickAt(s, 920, 158)));
                        form.ClickAt(s, 100, 625); // Sync & Launch Modded; its progress runs the click
                        // Had the queued click been honoured, the pak would sit in
                        // .eldalio-disabled and the mode would read vanilla.
                        Assert.Equal("core v2", File.ReadAllText(Path.Combine(game, Pak)));
                        Assert.False(File.Exists(Path.Combine(game, ".eldalio-disabled", Pak)));
                        Assert.Equal("modded", EngineCore.ReadLedger(game).mode);
                    }
                }
                finally { System.Environment.SetEnvironmentVariable("PATH", oldPath); }
            }
        }
    }
}
