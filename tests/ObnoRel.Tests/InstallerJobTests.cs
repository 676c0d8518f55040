/*
 * Runs the setup program's Main in-process through Scratch.Run and checks its version line, a
 * self-test that installs into a given folder and then removes it, and a silent install followed
 * by an uninstall. The installed files land in the scratch data folder.
 */
using System.IO;
using System.Text.RegularExpressions;
using IxveRa;
using Microsoft.Win32;
using Xunit;

namespace ObnoRel.Tests
{
    public class InstallerJobTests
    {
        [Fact]
        public void VersionPrintsNameAndVersion()
        {
            string output;
            Assert.Equal(0, Scratch.Run(Program.Main, out output, "--version"));
            Assert.Equal("ObnoRel-Setup 1.0.0", output.Trim());
        }

        [Fact]
        public void SelfTestInstallsAndRemoves()
        {
            using (var s = new Scratch())
            {
                string output;
                Assert.Equal(0, Scratch.Run(Program.Main, out output, "--self-test", s.At("install")));
                // Two PASS lines are expected, and the install folder must be gone afterwards.
                Assert.Equal(2, Regex.Matches(output, "^PASS:", RegexOptions.Multiline).Count);
                Assert.False(Directory.Exists(s.At("install")));
            }
        }

        [Fact]
        public void SilentInstallThenUninstall()
        {
            using (var s = new Scratch())
            {
                string output;
                Assert.Equal(0, Scratch.Run(Program.Main, out output, "--silent"));
                string exe = s.At("data/Programs/ObnoRel/ObnoRel.exe");
                // The installed ObnoRel.exe must be a byte-for-byte copy of the launcher assembly.
                Assert.Equal(File.ReadAllBytes(typeof(EldaLio.Program).Assembly.Location), File.ReadAllBytes(exe));
                // The handler command quotes the exe path and passes the URI as "%1".
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\eldalio\shell\open\command"))
                    Assert.Equal("\"" + exe + "\" \"%1\"", key.GetValue(""));

                Assert.Equal(0, Scratch.Run(Program.Main, out output, "--uninstall"));
                Assert.False(File.Exists(exe));
                // Uninstall removes the whole eldalio class key, not just its command.
                Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\eldalio"));
            }
        }
    }
}
