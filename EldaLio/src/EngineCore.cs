/*
 * Finds supported games in local Steam libraries, fetches a per-game mod manifest from a server,
 * and keeps each install's mod files matching it. Discovery runs from the Steam registry entries
 * to libraryfolders.vdf, then to each app's ACF file, and finally to an install folder per entry
 * in Games. SyncGameMods removes files dropped from the manifest, downloads missing or changed
 * files, checks their SHA-256 and places them by the ledger's mode. SetGameLaunchMode moves
 * ledger-listed files between the install folder and .eldalio-disabled. Both share the
 * .eldalio-mods.json ledger, so files must be synced before a mode switch can move them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace EldaLio
{
    // --- Configuration & Model Objects ---
    public class GameDef
    {
        public string Slug;
        public string Title;
        /// <summary>
        /// Used to build the appmanifest_&lt;AppId&gt;.acf file name that DiscoverInstalledGames
        /// looks for in each library's steamapps folder.
        /// </summary>
        public string AppId;
        /// <summary>
        /// Folder name under steamapps/common, used when the ACF file is absent, has no installdir
        /// value, or names a folder that does not exist.
        /// </summary>
        public string InstallDirName;
        public string Executable;
        public string DefaultModSubdir;
        public string Summary;
    }

    /// <summary>
    /// One file from the server manifest, filled by FetchManifest. TargetRelPath has already passed
    /// NormalizeSafeRelPath, and Sha256 is compared case-insensitively with the lowercase hex from
    /// ComputeSha256.
    /// </summary>
    public class ManifestFileEntry
    {
        public string Id;
        public string PackId;
        public string SourceRelPath;
        public string TargetRelPath;
        public long Size;
        public string Sha256;
        public string DownloadUrl;
    }

    /// <summary>
    /// Per-game manifest. BuildDigest keeps "vanilla" when the server sends no value or a null one,
    /// and SyncGameMods copies it into the ledger.
    /// </summary>
    public class GameManifestData
    {
        public string Slug;
        public string BuildDigest = "vanilla";
        public int TotalFiles;
        public long TotalBytes;
        public List<ManifestFileEntry> Files = new List<ManifestFileEntry>();
    }

    /// <summary>
    /// Ledger record of a file a sync placed. The lowercase property names become the JSON keys
    /// when JavaScriptSerializer writes the ledger.
    /// </summary>
    public class LocalLedgerFile
    {
        public string targetRelPath { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
        public string packId { get; set; }
    }

    /// <summary>
    /// Contents of .eldalio-mods.json in a game folder. mode is normalised to "vanilla" or "modded"
    /// by ReadLedger, and managedFiles is the set that pruning and mode switching act on.
    /// </summary>
    public class LocalLedger
    {
        public string mode { get; set; }
        public string buildDigest { get; set; }
        public string updatedAt { get; set; }
        public List<LocalLedgerFile> managedFiles { get; set; }

        /// <summary>
        /// These defaults are also what ReadLedger returns when the file is missing or unreadable.
        /// The "o" format gives a round-trip ISO 8601 UTC timestamp.
        /// </summary>
        public LocalLedger()
        {
            mode = "modded";
            buildDigest = "";
            updatedAt = System.DateTime.UtcNow.ToString("o");
            managedFiles = new List<LocalLedgerFile>();
        }
    }

    public class LauncherConfig
    {
        public string serverUrl { get; set; }
        public string selectedGame { get; set; }
        public Dictionary<string, string> customGamePaths { get; set; }

        /// <summary>
        /// selectedGame's default is a key present in Games.
        /// </summary>
        public LauncherConfig()
        {
            serverUrl = "https://portal-origin.eldalio.com";
            selectedGame = "dragonwilds";
            customGamePaths = new Dictionary<string, string>();
        }
    }

    // --- Core Engine ---
    public static class EngineCore
    {
        public const string Version = "1.0.0";

        /// <summary>
        /// Keys compare case-insensitively, so lookups such as ParseEldaLioUri's Games.ContainsKey
        /// and DiscoverInstalledGames' results accept any casing of a slug.
        /// </summary>
        public static readonly Dictionary<string, GameDef> Games = new Dictionary<string, GameDef>(StringComparer.OrdinalIgnoreCase)
        {
            {
                "dragonwilds",
                new GameDef
                {
                    Slug = "dragonwilds",
                    Title = "RuneScape: Dragonwilds",
                    AppId = "1374490",
                    InstallDirName = "RuneScape Dragonwilds",
                    Executable = "RSDragonwilds.exe",
                    DefaultModSubdir = @"RSDragonwilds/Content/Paks/~mods",
                    Summary = "EldaLio server archives (.pak, .utoc, .ucas) and UE4SS Lua hooks."
                }
            },
            {
                "7daystodie",
                new GameDef
                {
                    Slug = "7daystodie",
                    Title = "7 Days to Die",
                    AppId = "251570",
                    InstallDirName = "7 Days To Die",
                    Executable = "7DaysToDie.exe",
                    DefaultModSubdir = "Mods",
                    Summary = "Server-synced XML overhauls, custom prefabs, and Harmony modlets."
                }
            },
            {
                "enshrouded",
                new GameDef
                {
                    Slug = "enshrouded",
                    Title = "Enshrouded",
                    AppId = "1203620",
                    InstallDirName = "Enshrouded",
                    Executable = "enshrouded.exe",
                    DefaultModSubdir = "Mods",
                    Summary = "Companion world archives, shader profiles, and server mod packs."
                }
            }
        };

        /// <summary>
        /// Turns a manifest or ledger path into a forward-slash relative path, or throws
        /// ArgumentException. Example: "\\Mods\\a.pak" becomes "Mods/a.pak". "a/../b", "a//b", "a/"
        /// (empty last segment), "./x" and "C:/x" are all rejected. No accepted path can name a
        /// parent folder or a drive.
        /// </summary>
        public static string NormalizeSafeRelPath(string relPath)
        {
            if (string.IsNullOrWhiteSpace(relPath))
                throw new ArgumentException("Empty relative path");

            if (relPath.IndexOf('\0') >= 0)
                throw new ArgumentException("Null byte in path");

            // Trimming leading slashes after the backslash swap turns "/Mods/x" and "\\Mods\\x"
            // into the relative "Mods/x" instead of a rooted path.
            string normalized = relPath.Replace('\\', '/').TrimStart('/');
            // A colon would allow a drive letter or an NTFS stream name, so any colon rejects the
            // path.
            if (string.IsNullOrEmpty(normalized) || normalized.Contains(":"))
                throw new ArgumentException("Invalid relative path: " + relPath);

            string[] segments = normalized.Split('/');
            foreach (string segment in segments)
            {
                if (string.IsNullOrEmpty(segment) || segment == "." || segment == "..")
                    throw new ArgumentException("Path traversal rejected: " + relPath);
            }
            // Callers replace '/' with Path.DirectorySeparatorChar before combining with the
            // install folder, and use this forward-slash form for ledger entries and set keys.
            return String.Join("/", segments);
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns 64 lowercase hex characters. Missing or
        /// locked files throw, because File.OpenRead is not guarded.
        /// </summary>
        public static string ComputeSha256(string filePath)
        {
            using (FileStream stream = File.OpenRead(filePath))
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(stream);
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hashBytes)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Hashes an in-memory download, so SyncGameMods can reject bad content before anything is
        /// written to disk.
        /// </summary>
        public static string ComputeSha256Bytes(byte[] data)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(data);
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hashBytes)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Collects every quoted "path" value from the VDF text with a regex instead of parsing the
        /// nesting. First-seen order is kept and duplicates are dropped. The escaped double
        /// backslash in VDF is collapsed, so a stored D:\\Games becomes D:\Games.
        /// </summary>
        public static List<string> ParseLibraryFoldersVdf(string vdfText)
        {
            List<string> paths = new List<string>();
            if (string.IsNullOrEmpty(vdfText))
                return paths;

            MatchCollection matches = Regex.Matches(vdfText, "\"path\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase);
            foreach (Match m in matches)
            {
                string pathVal = m.Groups[1].Value.Replace(@"\\", @"\");
                if (!string.IsNullOrWhiteSpace(pathVal) && !paths.Contains(pathVal))
                    paths.Add(pathVal);
            }
            return paths;
        }

        /// <summary>
        /// Returns the first installdir value, unescaped like library paths, or null. On null,
        /// DiscoverInstalledGames falls back to GameDef.InstallDirName.
        /// </summary>
        public static string ParseInstallDirFromAcf(string acfText)
        {
            if (string.IsNullOrEmpty(acfText))
                return null;

            Match m = Regex.Match(acfText, "\"installdir\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase);
            if (m.Success)
                return m.Groups[1].Value.Replace(@"\\", @"\");
            return null;
        }

        /// <summary>
        /// Tries in order: the current user's SteamPath, then SteamExe, then the 32-bit-view
        /// machine InstallPath, then the standard Program Files (x86) folder. A candidate is
        /// accepted only if its directory exists. Registry errors are swallowed so the default
        /// folder is still tried.
        /// </summary>
        public static string DetectSteamRootPath()
        {
            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    if (key != null)
                    {
                        object val = key.GetValue("SteamPath") ?? key.GetValue("SteamExe");
                        if (val != null)
                        {
                            // Forward slashes are changed to backslashes. A SteamExe value names
                            // the executable, so its parent directory is taken instead.
                            string strVal = val.ToString().Replace('/', '\\');
                            if (strVal.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                                strVal = Path.GetDirectoryName(strVal);

                            if (Directory.Exists(strVal))
                                return strVal;
                        }
                    }
                }

                using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam"))
                {
                    if (key != null)
                    {
                        object val = key.GetValue("InstallPath");
                        if (val != null && Directory.Exists(val.ToString()))
                            return val.ToString();
                    }
                }
            }
            catch { }

            // Standard fallback path
            string defaultX86 = @"C:\Program Files (x86)\Steam";
            if (Directory.Exists(defaultX86)) return defaultX86;

            // Null means no Steam folder was found. DiscoverInstalledGames then returns an empty
            // result.
            return null;
        }

        /// <summary>
        /// Maps each found game's slug to its install folder. Games that are not found are simply
        /// absent from the result. Libraries are searched root first, and the first library with an
        /// existing folder wins for that game.
        /// </summary>
        public static Dictionary<string, string> DiscoverInstalledGames(string steamRootPath)
        {
            var results = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(steamRootPath) || !Directory.Exists(steamRootPath))
                return results;

            List<string> libraryLocations = new List<string>();
            string vdfPath = Path.Combine(steamRootPath, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdfPath))
            {
                libraryLocations.AddRange(ParseLibraryFoldersVdf(File.ReadAllText(vdfPath)));
            }

            // The root library is listed in libraryfolders.vdf as well, but it is added at the
            // front if the comparison does not match. That also covers a missing or empty VDF
            // file.
            if (!libraryLocations.Contains(steamRootPath))
                libraryLocations.Insert(0, steamRootPath);

            foreach (GameDef def in Games.Values)
            {
                foreach (string libRoot in libraryLocations)
                {
                    string steamApps = Path.Combine(libRoot, "steamapps");
                    string acfFile = Path.Combine(steamApps, "appmanifest_" + def.AppId + ".acf");

                    if (File.Exists(acfFile))
                    {
                        // The ACF's installdir value takes precedence over the built-in folder
                        // name, because the user's actual folder name may differ.
                        string installDirName = ParseInstallDirFromAcf(File.ReadAllText(acfFile)) ?? def.InstallDirName;
                        string gameDir = Path.Combine(steamApps, "common", installDirName);
                        if (Directory.Exists(gameDir))
                        {
                            results[def.Slug] = gameDir;
                            break;
                        }
                    }

                    // Reached when this library has no ACF file or its named folder is missing.
                    // The default folder name is tried before moving on to the next library.
                    string fallbackDir = Path.Combine(steamApps, "common", def.InstallDirName);
                    if (Directory.Exists(fallbackDir))
                    {
                        results[def.Slug] = fallbackDir;
                        break;
                    }
                }
            }
            return results;
        }

        public static Dictionary<string, string> ParseEldaLioUri(string rawUri)
        {
            if (string.IsNullOrWhiteSpace(rawUri))
                return null;

            Uri uri;
            if (!Uri.TryCreate(rawUri.Trim(), UriKind.Absolute, out uri))
                return null;

            if (!string.Equals(uri.Scheme, "eldalio", StringComparison.OrdinalIgnoreCase) && 
                !string.Equals(uri.Scheme, "dorvodex", StringComparison.OrdinalIgnoreCase))
                return null;

            string host = (uri.Host ?? "").Trim('/').ToLowerInvariant();
            string action = "open";
            if (string.IsNullOrEmpty(host))
            {
                action = (uri.AbsolutePath ?? "").Trim('/').ToLowerInvariant();
            }
            else
            {
                action = host;
            }

            if (action != "launch" && action != "sync" && action != "mode" && action != "open")
                action = "open";

            // Defaults hold unless a query value overrides them. An unknown game slug is ignored,
            // and any mode other than "vanilla" becomes "modded".
            string game = "dragonwilds";
            string mode = "modded";

            string query = uri.Query.TrimStart('?');
            if (!string.IsNullOrEmpty(query))
            {
                foreach (string pair in query.Split('&'))
                {
                    // Splitting into at most two parts keeps values containing '=' whole. Pairs
                    // without '=' are skipped, and a repeated key lets the last occurrence win.
                    string[] parts = pair.Split(new char[] { '=' }, 2);
                    if (parts.Length == 2)
                    {
                        // Lowercasing after unescaping lets game=Enshrouded or game=%45nshrouded
                        // match the lowercase slugs.
                        string key = Uri.UnescapeDataString(parts[0]).ToLowerInvariant();
                        string val = Uri.UnescapeDataString(parts[1]).ToLowerInvariant();

                        if (key == "game" && Games.ContainsKey(val))
                            game = val;

                        if (key == "mode")
                            mode = val == "vanilla" ? "vanilla" : "modded";
                    }
                }
            }

            var parsed = new Dictionary<string, string>();
            parsed["action"] = action;
            parsed["game"] = game;
            parsed["mode"] = mode;
            return parsed;
        }

        /// <summary>
        /// Downloads &lt;serverUrl&gt;/api/mods/manifest and expects {"games": {slug: {buildDigest,
        /// totalFiles, totalBytes, files: [...]}}}. Network and JSON errors propagate. Non-object
        /// game or file entries are skipped, and other missing fields fall back to empty or zero.
        /// </summary>
        public static Dictionary<string, GameManifestData> FetchManifest(string serverUrl)
        {
            // This sets the protocol for the whole process, not only for this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string endpoint = serverUrl.TrimEnd('/') + "/api/mods/manifest";
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                string jsonResponse = wc.DownloadString(endpoint);

                var serializer = new JavaScriptSerializer();
                // The serializer's default length limit of about 2 million characters would reject
                // a large manifest.
                serializer.MaxJsonLength = Int32.MaxValue;
                var rawData = serializer.Deserialize<Dictionary<string, object>>(jsonResponse);

                var parsed = new Dictionary<string, GameManifestData>(StringComparer.OrdinalIgnoreCase);
                if (rawData != null && rawData.ContainsKey("games"))
                {
                    var gamesObj = rawData["games"] as Dictionary<string, object>;
                    if (gamesObj != null)
                    {
                        foreach (var kvp in gamesObj)
                        {
                            var gameData = kvp.Value as Dictionary<string, object>;
                            if (gameData == null) continue;

                            var manifest = new GameManifestData();
                            manifest.Slug = kvp.Key;
                            manifest.BuildDigest = (gameData.ContainsKey("buildDigest") && gameData["buildDigest"] != null)
                                                    ? gameData["buildDigest"].ToString() : "vanilla";
                            manifest.TotalFiles = gameData.ContainsKey("totalFiles") ? Convert.ToInt32(gameData["totalFiles"]) : 0;
                            manifest.TotalBytes = gameData.ContainsKey("totalBytes") ? Convert.ToInt64(gameData["totalBytes"]) : 0L;

                            // JavaScriptSerializer hands JSON arrays back as non-generic
                            // collections, so the list is walked as IEnumerable.
                            if (gameData.ContainsKey("files") && gameData["files"] is System.Collections.IEnumerable)
                            {
                                foreach (object fObj in (System.Collections.IEnumerable)gameData["files"])
                                {
                                    var fInfo = fObj as Dictionary<string, object>;
                                    if (fInfo == null) continue;

                                    var entry = new ManifestFileEntry();
                                    entry.Id = fInfo.ContainsKey("id") ? Convert.ToString(fInfo["id"]) : "";
                                    entry.PackId = fInfo.ContainsKey("packId") ? Convert.ToString(fInfo["packId"]) : "";
                                    entry.SourceRelPath = fInfo.ContainsKey("sourceRelPath") ? Convert.ToString(fInfo["sourceRelPath"]) : "";
                                    // A path rejected by NormalizeSafeRelPath throws here and
                                    // fails the whole fetch instead of skipping only that entry.
                                    entry.TargetRelPath = NormalizeSafeRelPath(Convert.ToString(fInfo["targetRelPath"]));
                                    entry.Size = fInfo.ContainsKey("size") ? Convert.ToInt64(fInfo["size"]) : 0L;
                                    entry.Sha256 = fInfo.ContainsKey("sha256") ? Convert.ToString(fInfo["sha256"]) : "";
                                    entry.DownloadUrl = fInfo.ContainsKey("downloadUrl") ? Convert.ToString(fInfo["downloadUrl"]) : "";
                                    manifest.Files.Add(entry);
                                }
                            }
                            parsed[kvp.Key] = manifest;
                        }
                    }
                }
                return parsed;
            }
        }

        /// <summary>
        /// Never throws for a missing, empty or corrupt ledger; each case yields a fresh
        /// LocalLedger. An unreadable ledger therefore looks like an empty managed set in modded
        /// mode.
        /// </summary>
        public static LocalLedger ReadLedger(string gameInstallDir)
        {
            string ledgerFile = Path.Combine(gameInstallDir, ".eldalio-mods.json");
            if (!File.Exists(ledgerFile))
                return new LocalLedger();

            try
            {
                var serializer = new JavaScriptSerializer();
                LocalLedger parsed = serializer.Deserialize<LocalLedger>(File.ReadAllText(ledgerFile));
                if (parsed == null)
                    return new LocalLedger();
                // Any stored mode other than "vanilla", including null, is read as "modded". The
                // mode checks elsewhere then only need to compare against "vanilla".
                if (parsed.mode != "vanilla") parsed.mode = "modded";
                if (parsed.managedFiles == null) parsed.managedFiles = new List<LocalLedgerFile>();
                return parsed;
            }
            catch
            {
                return new LocalLedger();
            }
        }

        public static void WriteLedger(string gameInstallDir, LocalLedger ledger)
        {
            string ledgerFile = Path.Combine(gameInstallDir, ".eldalio-mods.json");
            var serializer = new JavaScriptSerializer();
            // Written beside the ledger and then swapped in, so an interrupted write never leaves
            // a half-written ledger that ReadLedger would replace with defaults.
            File.WriteAllText(ledgerFile + ".tmp", serializer.Serialize(ledger), Encoding.UTF8);
            // File.Replace needs an existing destination, hence Move for the first write. Passing
            // null keeps no backup of the old ledger.
            if (File.Exists(ledgerFile)) File.Replace(ledgerFile + ".tmp", ledgerFile, null);
            else File.Move(ledgerFile + ".tmp", ledgerFile);
        }

        /// <summary>
        /// Hashes the live copy first, then the stashed copy, and returns the first that matches
        /// the manifest hash. A file present with different content counts as "Needs Sync".
        /// </summary>
        public static string GetFileLocalState(string gameInstallDir, LocalLedger ledger, ManifestFileEntry f)
        {
            string rel = NormalizeSafeRelPath(f.TargetRelPath).Replace('/', Path.DirectorySeparatorChar);
            string modded = Path.Combine(gameInstallDir, rel);
            string disabled = Path.Combine(gameInstallDir, ".eldalio-disabled", rel);

            if (File.Exists(modded) && string.Equals(ComputeSha256(modded), f.Sha256, StringComparison.OrdinalIgnoreCase))
                return "Synced (Modded)";

            if (File.Exists(disabled) && string.Equals(ComputeSha256(disabled), f.Sha256, StringComparison.OrdinalIgnoreCase))
                return "Stashed (Vanilla)";

            return "Needs Sync";
        }

        /// <summary>
        /// Returns how many files were downloaded, where 0 means everything already matched. Steps
        /// run in order: prune, download and place, clear staging, rewrite the ledger. A failed
        /// download or hash check throws before the ledger is rewritten. Files already moved into
        /// place stay, and the old ledger remains on disk.
        /// </summary>
        public static int SyncGameMods(string gameInstallDir, GameManifestData manifest, Action<string> onProgress)
        {
            Directory.CreateDirectory(gameInstallDir);
            LocalLedger ledger = ReadLedger(gameInstallDir);
            string disabledDir = Path.Combine(gameInstallDir, ".eldalio-disabled");
            string stagingDir = Path.Combine(gameInstallDir, ".eldalio-staging");

            // Case-insensitive so that a ledger path differing only in case from a manifest path
            // is not pruned.
            HashSet<string> targetPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestFileEntry f in manifest.Files)
            {
                targetPaths.Add(NormalizeSafeRelPath(f.TargetRelPath));
            }

            // prune stale mods
            foreach (LocalLedgerFile existing in ledger.managedFiles)
            {
                // Ledger entries from the previous sync that the new manifest no longer lists are
                // deleted from both the live folder and the stash. A ledger path rejected by
                // NormalizeSafeRelPath throws here.
                string existingRel = NormalizeSafeRelPath(existing.targetRelPath);
                if (!targetPaths.Contains(existingRel))
                {
                    string relPath = existingRel.Replace('/', Path.DirectorySeparatorChar);
                    string modded = Path.Combine(gameInstallDir, relPath);
                    string disabled = Path.Combine(disabledDir, relPath);
                    if (File.Exists(modded)) File.Delete(modded);
                    if (File.Exists(disabled)) File.Delete(disabled);
                }
            }

            int workCount = 0;
            using (WebClient wc = new WebClient())
            {
                foreach (ManifestFileEntry f in manifest.Files)
                {
                    string rel = NormalizeSafeRelPath(f.TargetRelPath).Replace('/', Path.DirectorySeparatorChar);
                    string moddedPath = Path.Combine(gameInstallDir, rel);
                    string disabledPath = Path.Combine(disabledDir, rel);
                    // In vanilla mode, the stashed copy is checked when it exists, otherwise the
                    // live path. A matching hash at the checked path skips the download.
                    string checkPath = (ledger.mode == "vanilla" && File.Exists(disabledPath)) ? disabledPath : moddedPath;

                    if (File.Exists(checkPath) && string.Equals(ComputeSha256(checkPath), f.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (onProgress != null) onProgress("Downloading " + Path.GetFileName(rel) + "...");

                    // Each file is buffered whole in memory so its hash can be checked before it
                    // reaches the disk.
                    byte[] bytes = wc.DownloadData(f.DownloadUrl);
                    if (!string.Equals(ComputeSha256Bytes(bytes), f.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("SHA-256 verification failed for " + NormalizeSafeRelPath(f.TargetRelPath));
                    }

                    Directory.CreateDirectory(stagingDir);
                    // A GUID name means an earlier staging file with the same target can never
                    // collide with this one.
                    string stagingFile = Path.Combine(stagingDir, Guid.NewGuid().ToString("N") + ".tmp");
                    File.WriteAllBytes(stagingFile, bytes);

                    // Files land where the current mode keeps them, so in vanilla mode new
                    // downloads go into the stash and the game does not load them.
                    string finalPath = (ledger.mode == "vanilla") ? disabledPath : moddedPath;
                    string parent = Path.GetDirectoryName(finalPath);
                    if (!string.IsNullOrEmpty(parent))
                        Directory.CreateDirectory(parent);

                    // File.Move throws if the destination exists, so the old copy is deleted
                    // first.
                    if (File.Exists(finalPath)) File.Delete(finalPath);
                    File.Move(stagingFile, finalPath);
                    workCount++;
                }
            }

            // cleanup staging
            if (Directory.Exists(stagingDir))
            {
                // Staging cleanup is best effort, and failures are ignored so a finished sync
                // still writes its ledger.
                try { Directory.Delete(stagingDir, true); } catch { }
            }

            ledger.buildDigest = manifest.BuildDigest;
            ledger.updatedAt = System.DateTime.UtcNow.ToString("o");
            // The ledger is rebuilt from the manifest alone. The next sync prunes against exactly
            // this set, and the stored mode is left as it was read.
            ledger.managedFiles.Clear();
            foreach (ManifestFileEntry f in manifest.Files)
            {
                ledger.managedFiles.Add(new LocalLedgerFile
                {
                    targetRelPath = NormalizeSafeRelPath(f.TargetRelPath),
                    sha256 = f.Sha256,
                    size = f.Size,
                    packId = f.PackId
                });
            }
            WriteLedger(gameInstallDir, ledger);
            return workCount;
        }

        /// <summary>
        /// Moves every ledger-listed file to the live path for "modded" (any value other than
        /// "vanilla") or into .eldalio-disabled for "vanilla". Returns the number moved. Example: 3
        /// managed files, 2 of them live, switching to vanilla moves 2. Files already at the
        /// destination or missing are skipped, and hashes are not checked.
        /// </summary>
        public static int SetGameLaunchMode(string gameInstallDir, string targetMode)
        {
            string finalMode = (targetMode == "vanilla") ? "vanilla" : "modded";
            LocalLedger ledger = ReadLedger(gameInstallDir);
            string disabledDir = Path.Combine(gameInstallDir, ".eldalio-disabled");
            int moved = 0;

            foreach (LocalLedgerFile f in ledger.managedFiles)
            {
                string rel = NormalizeSafeRelPath(f.targetRelPath).Replace('/', Path.DirectorySeparatorChar);
                string moddedPath = Path.Combine(gameInstallDir, rel);
                string disabledPath = Path.Combine(disabledDir, rel);

                if (finalMode == "vanilla")
                {
                    if (File.Exists(moddedPath))
                    {
                        string parent = Path.GetDirectoryName(disabledPath);
                        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                        if (File.Exists(disabledPath)) File.Delete(disabledPath);
                        // Any copy already at the destination is deleted first, because File.Move
                        // will not overwrite.
                        File.Move(moddedPath, disabledPath);
                        moved++;
                    }
                }
                else
                {
                    if (File.Exists(disabledPath))
                    {
                        string parent = Path.GetDirectoryName(moddedPath);
                        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                        if (File.Exists(moddedPath)) File.Delete(moddedPath);
                        File.Move(disabledPath, moddedPath);
                        moved++;
                    }
                }
            }

            // The new mode is saved even when nothing moved, so a following SyncGameMods places
            // downloads by this mode.
            ledger.mode = finalMode;
            ledger.updatedAt = System.DateTime.UtcNow.ToString("o");
            WriteLedger(gameInstallDir, ledger);
            return moved;
        }
    }
}
