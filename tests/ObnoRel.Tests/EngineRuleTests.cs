using System;
using System.IO;
using System.Linq;
using System.Text;
using EldaLio;
using Xunit;

namespace ObnoRel.Tests
{
    public class EngineRuleTests
    {
        [Fact]
        public void NormalizeSafeRelPathRejectsUnsafeAndNormalises()
        {
            // Each input must throw: empty or blank text, a parent segment alone or inside a path,
            // a drive-rooted path, an embedded NUL and an empty segment between two slashes.
            foreach (string bad in new[] { "", " ", "..", "Mods/../x", "C:/x", "a\0b", "a//b" })
                Assert.Throws<ArgumentException>(() => EngineCore.NormalizeSafeRelPath(bad));
            // A leading separator is dropped and backslashes become forward slashes, so both
            // spellings give the same "Mods/a.pak".
            Assert.Equal("Mods/a.pak", EngineCore.NormalizeSafeRelPath(@"\Mods\a.pak"));
            Assert.Equal("Mods/a.pak", EngineCore.NormalizeSafeRelPath("/Mods/a.pak"));
        }

        [Fact]
        public void SteamLibraryAndAppManifestParse()
        {
            // Entry 2 repeats entry 0's path and entry 1 spells its key "PATH", so the expected
            // result shows duplicates dropped, keys matched regardless of case and doubled
            // backslashes unescaped.
            string vdf = "\"libraryfolders\" { \"0\" { \"path\" \"C:\\\\Steam\" } \"1\" { \"PATH\"  \"D:\\\\Lib\" } \"2\" { \"path\" \"C:\\\\Steam\" } }";
            Assert.Equal(new[] { @"C:\Steam", @"D:\Lib" }, EngineCore.ParseLibraryFoldersVdf(vdf));
            Assert.Empty(EngineCore.ParseLibraryFoldersVdf(null));
            Assert.Equal(@"Games\Dragonwilds", EngineCore.ParseInstallDirFromAcf("\"AppState\" { \"installdir\" \"Games\\\\Dragonwilds\" }"));
            Assert.Null(EngineCore.ParseInstallDirFromAcf("\"AppState\" { \"appid\" \"1\" }"));
        }

        [Fact]
        public void UriParserFallsBackToDefaults()
        {
            // Only the https form gives null; the dorvodex form below still parses, its unknown
            // action becoming "open" and its game and mode lowercased.
            Assert.Null(EngineCore.ParseEldaLioUri("https://launch?game=enshrouded"));
            var parsed = EngineCore.ParseEldaLioUri("dorvodex://explode?Game=Enshrouded&mode=VANILLA");
            Assert.Equal(new[] { "open", "enshrouded", "vanilla" }, new[] { parsed["action"], parsed["game"], parsed["mode"] });
            // An unknown game falls back to "dragonwilds" and an unknown mode to "modded".
            parsed = EngineCore.ParseEldaLioUri("eldalio://sync?game=unknown&mode=hard");
            Assert.Equal(new[] { "sync", "dragonwilds", "modded" }, new[] { parsed["action"], parsed["game"], parsed["mode"] });
        }

        [Fact]
        public void FetchManifestThrowsOnUnsafeTargetPath()
        {
            using (var s = new Scratch())
            {
                s.Write("mods/dragonwilds/core/Mods/bad:stream.pak", "x");
                string url = s.Serve();
                Assert.Throws<ArgumentException>(() => EngineCore.FetchManifest(url));
            }
        }

        private static ManifestFileEntry Entry(Scratch s, string target, string text)
        {
            string source = s.Write("src/" + target, text);
            // Size is the character count, which equals the byte count only because the test texts
            // are ASCII; the hash is over the UTF-8 bytes the file holds.
            return new ManifestFileEntry { PackId = "core", TargetRelPath = target, Size = text.Length, Sha256 = EngineCore.ComputeSha256Bytes(Encoding.UTF8.GetBytes(text)), DownloadUrl = new Uri(source).AbsoluteUri };
        }

        private static GameManifestData Manifest(params ManifestFileEntry[] files)
        {
            var manifest = new GameManifestData { BuildDigest = "digest" };
            manifest.Files.AddRange(files);
            return manifest;
        }

        [Fact]
        public void SyncRejectsBadHashAndPrunesStaleManagedFiles()
        {
            using (var s = new Scratch())
            {
                string game = s.At("game");
                var bad = Entry(s, "Mods/bad.pak", "BAD");
                // The hash now belongs to "other", so the downloaded "BAD" bytes cannot match it.
                bad.Sha256 = EngineCore.ComputeSha256Bytes(Encoding.UTF8.GetBytes("other"));
                Assert.Throws<InvalidDataException>(() => EngineCore.SyncGameMods(game, Manifest(bad), null));
                // A failed check must leave neither a ledger nor the target file behind.
                Assert.False(File.Exists(Path.Combine(game, ".eldalio-mods.json")));
                Assert.False(File.Exists(Path.Combine(game, "Mods", "bad.pak")));

                ManifestFileEntry a = Entry(s, "Mods/a.pak", "A"), b = Entry(s, "Mods/b.pak", "B");
                Assert.Equal(2, EngineCore.SyncGameMods(game, Manifest(a, b), null));
                // user.pak is not in the ledger, so the next sync must not treat it as managed.
                string user = s.Write("game/Mods/user.pak", "USER");
                // With a unchanged the count is 0, yet b, now missing from the manifest, is still
                // deleted because the ledger lists it.
                Assert.Equal(0, EngineCore.SyncGameMods(game, Manifest(a), null));
                Assert.False(File.Exists(Path.Combine(game, "Mods", "b.pak")));
                Assert.True(File.Exists(user));
                Assert.Equal(new[] { "Mods/a.pak" }, EngineCore.ReadLedger(game).managedFiles.Select(f => f.targetRelPath));
            }
        }

        [Fact]
        public void VanillaStashesOnlyLedgerFilesAndSyncsIntoStash()
        {
            using (var s = new Scratch())
            {
                string game = s.At("game");
                ManifestFileEntry a = Entry(s, "Mods/a.pak", "A"), b = Entry(s, "Mods/b.pak", "B");
                Assert.Equal("Needs Sync", EngineCore.GetFileLocalState(game, EngineCore.ReadLedger(game), a));
                EngineCore.SyncGameMods(game, Manifest(a), null);
                Assert.Equal("Synced (Modded)", EngineCore.GetFileLocalState(game, EngineCore.ReadLedger(game), a));
                string user = s.Write("game/Mods/user.pak", "USER");

                // Only ledger files move, one here, so the count is 1 and user.pak keeps its text.
                Assert.Equal(1, EngineCore.SetGameLaunchMode(game, "vanilla"));
                Assert.Equal("USER", File.ReadAllText(user));
                Assert.Equal("Stashed (Vanilla)", EngineCore.GetFileLocalState(game, EngineCore.ReadLedger(game), a));

                // In vanilla mode a is already stashed and counts nothing, while the new b is
                // written into .eldalio-disabled instead of the live Mods folder.
                Assert.Equal(1, EngineCore.SyncGameMods(game, Manifest(a, b), null));
                Assert.True(File.Exists(Path.Combine(game, ".eldalio-disabled", "Mods", "b.pak")));
                Assert.False(File.Exists(Path.Combine(game, "Mods", "b.pak")));
            }
        }

        [Fact]
        public void CorruptLedgerReadsAsDefault()
        {
            using (var s = new Scratch())
            {
                // Unreadable JSON must not throw; the ledger falls back to modded mode with no
                // managed files.
                s.Write("game/.eldalio-mods.json", "{ not json");
                LocalLedger ledger = EngineCore.ReadLedger(s.At("game"));
                Assert.Equal("modded", ledger.mode);
                Assert.Empty(ledger.managedFiles);
            }
        }
    }
}
