using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Collections.Generic;

namespace EldaLio
{
    public class LauncherForm : Form
    {
        /// <summary>
        /// Never null once LoadConfig has run, because every branch there assigns an object;
        /// SaveConfig writes it back whole, including serverUrl.
        /// </summary>
        private LauncherConfig config;
        private string configPath;
        /// <summary>
        /// Keyed by game slug. The constructor replaces this dictionary with whatever
        /// DiscoverInstalledGames returns, so key comparison then follows that dictionary, not this
        /// initializer.
        /// </summary>
        private Dictionary<string, string> discoveredPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Replaced only when FetchManifest succeeds; after a failed refresh the previous contents
        /// stay in use.
        /// </summary>
        private Dictionary<string, GameManifestData> manifests = new Dictionary<string, GameManifestData>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// OnPaint and the click handlers index EngineCore.Games[activeGame] directly, so this must
        /// be one of its keys.
        /// </summary>
        private string activeGame = "dragonwilds";
        private string statusMessage = "Ready. Connected to EldaLio Mod Dispatch on Air.";

        private readonly Color ColPage    = Color.FromArgb(245, 245, 249);
        private readonly Color ColInk     = Color.FromArgb(19, 21, 31);
        private readonly Color ColMuted   = Color.FromArgb(85, 90, 108);
        private readonly Color ColLine    = Color.FromArgb(213, 215, 226);
        private readonly Color ColSurface = Color.FromArgb(232, 233, 241);
        private readonly Color ColRose    = Color.FromArgb(168, 44, 104);
        private readonly Color ColAmber   = Color.FromArgb(154, 90, 12);
        private readonly Color ColViolet  = Color.FromArgb(123, 51, 163);
        private readonly Color ColTeal    = Color.FromArgb(10, 122, 88);
        private readonly Color ColCoral   = Color.FromArgb(181, 69, 43);

        /// <summary>
        /// Filled in during OnPaint. Before the first paint they are empty rectangles, whose
        /// Contains is false, so early clicks hit nothing.
        /// </summary>
        private Rectangle[] tabRects = new Rectangle[3];
        /// <summary>
        /// Index i here matches tabRects[i], so a hit on a tab rectangle maps straight back to its
        /// slug.
        /// </summary>
        private string[] tabSlugs = { "dragonwilds", "7daystodie", "enshrouded" };
        /// <summary>
        /// Like tabRects, these hold the positions from the most recent paint and move as the
        /// window is resized.
        /// </summary>
        private Rectangle btnBrowseRect, btnModeModdedRect, btnModeVanillaRect, btnSyncLaunchRect, btnVanillaLaunchRect, btnRefreshRect;
        /// <summary>Set while RunSyncAndLaunch runs; clicks that arrive meanwhile are ignored.</summary>
        private bool syncInProgress;

        public LauncherForm(string initialServerUrl, string initialGame)
        {
            this.Text = "EldaLio Mod Dispatch — BelbeMex";
            this.ClientSize = new Size(1040, 680);
            this.MinimumSize = new Size(920, 620);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.DoubleBuffered = true;
            this.BackColor = ColPage;
            this.Font = new Font("Segoe UI", 10f, FontStyle.Regular);

            // The settings folder is created up front, so a later SaveConfig does not fail on a
            // missing directory.
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ObnoRel");
            Directory.CreateDirectory(appData);
            configPath = Path.Combine(appData, "launcher-config.json");
            // Loads before the argument overrides below, so arguments win over saved values; an
            // overridden serverUrl is persisted on the next SaveConfig.
            LoadConfig();

            if (!string.IsNullOrEmpty(initialServerUrl)) config.serverUrl = initialServerUrl;
            // Precedence: a command-line slug known to EngineCore.Games, then the saved
            // selectedGame, then "dragonwilds".
            if (!string.IsNullOrEmpty(initialGame) && EngineCore.Games.ContainsKey(initialGame)) activeGame = initialGame;
            else activeGame = config.selectedGame ?? "dragonwilds";

            string steamRoot = EngineCore.DetectSteamRootPath();
            discoveredPaths = EngineCore.DiscoverInstalledGames(steamRoot);
            // User-chosen folders override discovered ones; empty saved values are skipped so the
            // discovered path stays.
            foreach (var kvp in config.customGamePaths)
            {
                if (!string.IsNullOrEmpty(kvp.Value)) discoveredPaths[kvp.Key] = kvp.Value;
            }

            this.MouseDown += OnCanvasMouseDown;
            // Layout depends on ClientSize, so any resize forces a full repaint.
            this.Resize += delegate { this.Invalidate(); };
            // Runs synchronously, so the constructor waits for the server call to finish or fail
            // before returning.
            RefreshManifestSafe();
        }

        /// <summary>
        /// A missing file, unreadable JSON or a null result all fall back to a fresh
        /// LauncherConfig; a loaded config also gets an empty customGamePaths if the JSON had none.
        /// </summary>
        private void LoadConfig()
        {
            if (File.Exists(configPath))
            {
                try
                {
                    var serializer = new JavaScriptSerializer();
                    config = serializer.Deserialize<LauncherConfig>(File.ReadAllText(configPath)) ?? new LauncherConfig();
                    if (config.customGamePaths == null) config.customGamePaths = new Dictionary<string, string>();
                }
                catch { config = new LauncherConfig(); }
            }
            else config = new LauncherConfig();
        }

        /// <summary>
        /// Copies activeGame into selectedGame first, so the chosen tab is restored on the next
        /// start. Write errors are swallowed, and the settings then simply do not persist.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                config.selectedGame = activeGame;
                var serializer = new JavaScriptSerializer();
                File.WriteAllText(configPath, serializer.Serialize(config), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Failure leaves manifests untouched and only updates the status line; the invalidate
        /// shows either outcome.
        /// </summary>
        public void RefreshManifestSafe()
        {
            try
            {
                manifests = EngineCore.FetchManifest(config.serverUrl);
                statusMessage = "Manifest synced from " + config.serverUrl;
            }
            catch (Exception ex)
            {
                statusMessage = "Manifest offline (" + ex.Message + "). Local mode switching remains available.";
            }
            this.Invalidate();
        }

        /// <summary>
        /// Uses the discovered or chosen folder when present and non-empty; otherwise builds the
        /// default Steam library path, e.g. "C:\Program Files (x86)\Steam\steamapps\common\"
        /// followed by the game's InstallDirName, which may not exist on disk.
        /// </summary>
        private string GetActiveInstallPath()
        {
            if (discoveredPaths.ContainsKey(activeGame) && !string.IsNullOrEmpty(discoveredPaths[activeGame]))
                return discoveredPaths[activeGame];
            return "C:\\Program Files (x86)\\Steam\\steamapps\\common\\" + EngineCore.Games[activeGame].InstallDirName;
        }

        /// <summary>
        /// Besides drawing, each paint records every clickable rectangle used by OnCanvasMouseDown.
        /// Fonts, brushes and pens are created per paint and disposed by the using blocks.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics gfx = e.Graphics;
            gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            int width = this.ClientSize.Width;
            int height = this.ClientSize.Height;
            int margin = 44;

            gfx.Clear(ColPage);

            using (Font fBrand = new Font("Segoe UI", 16f, FontStyle.Bold))
            using (Font fH1 = new Font("Segoe UI", 10.5f, FontStyle.Bold))
            using (Font fSmall = new Font("Segoe UI", 9.5f, FontStyle.Regular))
            using (Font fBig = new Font("Segoe UI", 26f, FontStyle.Bold))
            using (Font fSub = new Font("Segoe UI", 13.5f, FontStyle.Bold))
            using (Font fLabel = new Font("Segoe UI", 9f, FontStyle.Regular))
            using (Font fValue = new Font("Segoe UI", 10f, FontStyle.Bold))
            using (Font fMono = new Font("Consolas", 9.5f, FontStyle.Regular))
            using (Font fButton = new Font("Segoe UI", 10.5f, FontStyle.Bold))
            {
                using (Brush bInk = new SolidBrush(ColInk))
                using (Brush bMuted = new SolidBrush(ColMuted))
                using (Brush bSurface = new SolidBrush(ColSurface))
                using (Brush bPage = new SolidBrush(ColPage))
                using (Brush bRose = new SolidBrush(ColRose))
                using (Brush bTeal = new SolidBrush(ColTeal))
                using (Brush bAmber = new SolidBrush(ColAmber))
                using (Brush bViolet = new SolidBrush(ColViolet))
                using (Brush bCoral = new SolidBrush(ColCoral))
                using (Pen pLine = new Pen(ColLine, 1f))
                using (Pen pLineStrong = new Pen(ColInk, 1.5f))
                using (Pen pRule = new Pen(ColInk, 2f))
                using (Pen pRuleBlue = new Pen(ColTeal, 2f))
                using (Pen pRuleRose = new Pen(ColRose, 3f))
                {
                    gfx.DrawString("BelbeMex", fBrand, bInk, margin, 16);
                    float brandWidth = gfx.MeasureString("BelbeMex", fBrand).Width;
                    float startX = margin + brandWidth + 6;
                    float startY = 24;
                    gfx.FillEllipse(bRose, startX, startY, 6, 6);
                    gfx.FillEllipse(bViolet, startX + 10, startY - 3, 5, 5);
                    gfx.FillEllipse(bAmber, startX + 15, startY + 4, 7, 7);
                    gfx.FillEllipse(bCoral, startX + 7, startY + 9, 5, 5);
                    gfx.FillEllipse(bTeal, startX + 24, startY + 6, 6, 6);
                    string header = "EldaLio Desktop Dispatch · v" + EngineCore.Version;
                    SizeF hSize = gfx.MeasureString(header, fSmall);
                    gfx.DrawString(header, fSmall, bMuted, width - margin - hSize.Width, 22);

                    gfx.DrawLine(pLine, 0, 56, width, 56);

                    // Decorative dots: marks are positions on a 950-unit scale stretched to the
                    // content width. At width 1040 and margin 44 the last mark gives 44 +
                    // 912*952/950 ≈ 957.9 px. Colours cycle through the five brushes by i % 5.
                    int[] marks = { 18, 42, 61, 118, 149, 173, 248, 289, 312, 398, 434, 492, 548, 577, 645, 702, 738, 814, 856, 912 };
                    int[] tops = { 64, 71, 62, 69, 73, 63, 70, 65, 72, 64, 71, 66, 73, 62, 68, 72, 64, 70, 63, 71 };
                    float[] sizes = { 4.5f, 3.2f, 5.0f, 3.5f, 4.2f, 3.0f, 5.2f, 3.6f, 4.0f, 4.8f, 3.2f, 4.4f, 3.5f, 5.0f, 3.8f, 4.6f, 3.2f, 4.8f, 3.4f, 4.2f };
                    Brush[] pastels = { bRose, bViolet, bAmber, bTeal, bCoral };
                    for (int i = 0; i < marks.Length; i++)
                    {
                        float px = margin + (marks[i] * (width - margin * 2) / 950f);
                        float py = tops[i];
                        float s = sizes[i];
                        gfx.FillEllipse(pastels[i % pastels.Length], px, py, s, s);
                    }

                    gfx.DrawLine(pRuleBlue, 0, 84, width, 84);
                    gfx.DrawString("EldaLio Mod Dispatch", fH1, bInk, margin, 90);
                    string originStr = "Origin: " + config.serverUrl;
                    SizeF oSize = gfx.MeasureString(originStr, fSmall);
                    gfx.DrawString(originStr, fSmall, bMuted, width - margin - oSize.Width, 90);
                    gfx.DrawLine(pLine, 0, 116, width, 116);

                    GameDef activeDef = EngineCore.Games[activeGame];
                    string activePath = GetActiveInstallPath();
                    // Reads the ledger from disk on every repaint, so the mode toggle and status
                    // column follow changes made by EngineCore without extra bookkeeping.
                    LocalLedger ledger = EngineCore.ReadLedger(activePath);
                    // When the server listed nothing for this game, a new GameManifestData with
                    // just the slug lets the rest of the paint read the same fields either way.
                    GameManifestData gData = manifests.ContainsKey(activeGame) ? manifests[activeGame] : new GameManifestData { Slug = activeGame };

                    gfx.DrawString(activeDef.Title, fBig, bInk, margin - 3, 132);
                    gfx.DrawString(activeDef.Summary, fSmall, bMuted, margin, 176);

                    int modeW = 280; int modeH = 38;
                    int modeX = width - margin - modeW;
                    int modeY = 140;
                    gfx.DrawString("CLIENT LAUNCH MODE", fLabel, bMuted, modeX, modeY - 18);
                    btnModeModdedRect = new Rectangle(modeX, modeY, modeW / 2, modeH);
                    btnModeVanillaRect = new Rectangle(modeX + modeW / 2, modeY, modeW / 2, modeH);
                    // Anything other than exactly "vanilla", including null, is shown as modded.
                    bool modded = ledger.mode != "vanilla";
                    gfx.FillRectangle(modded ? bInk : bSurface, btnModeModdedRect);
                    gfx.FillRectangle(!modded ? bInk : bSurface, btnModeVanillaRect);
                    gfx.DrawRectangle(pLineStrong, modeX, modeY, modeW, modeH);
                    StringFormat sfCenterBtn = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    gfx.DrawString("Modded Server", fValue, modded ? bPage : bMuted, btnModeModdedRect, sfCenterBtn);
                    gfx.DrawString("Vanilla Clean", fValue, !modded ? bPage : bMuted, btnModeVanillaRect, sfCenterBtn);

                    gfx.DrawLine(pRule, margin, 212, width - margin, 212);

                    int tabX = margin;
                    int tabY = 224;
                    for (int i = 0; i < tabSlugs.Length; i++)
                    {
                        string slug = tabSlugs[i];
                        GameDef def = EngineCore.Games[slug];
                        string display = def.Title + " (" + def.AppId + ")";
                        SizeF tabSize = gfx.MeasureString(display, fSub);
                        // Hit area spans the text width plus 16 px and 34 px of height; the next
                        // tab starts 38 px after this one's text.
                        tabRects[i] = new Rectangle(tabX, tabY, (int)tabSize.Width + 16, 34);
                        bool selected = string.Equals(slug, activeGame, StringComparison.OrdinalIgnoreCase);
                        gfx.DrawString(display, fSub, selected ? bInk : bMuted, tabX, tabY);
                        if (selected)
                        {
                            gfx.DrawLine(pRuleRose, tabX, tabY + 32, tabX + tabSize.Width, tabY + 32);
                        }
                        tabX += (int)tabSize.Width + 38;
                    }

                    // Shares the tab row, anchored to the right edge; where a wide tab overlaps
                    // it, the click goes to the tab because tabs are tested first.
                    btnRefreshRect = new Rectangle(width - margin - 130, tabY, 130, 30);
                    gfx.DrawRectangle(pLine, btnRefreshRect);
                    gfx.DrawString("Refresh Manifest", fSmall, bInk, btnRefreshRect, sfCenterBtn);

                    gfx.DrawLine(pLine, margin, 260, width - margin, 260);

                    int pathY = 272;
                    gfx.DrawString("STEAM INSTALL DIRECTORY", fLabel, bMuted, margin, pathY);
                    gfx.DrawString(activePath, fMono, bInk, margin, pathY + 18);
                    btnBrowseRect = new Rectangle(width - margin - 130, pathY + 6, 130, 30);
                    gfx.DrawRectangle(pLine, btnBrowseRect);
                    gfx.DrawString("Change Folder...", fSmall, bInk, btnBrowseRect, sfCenterBtn);

                    gfx.DrawLine(pLine, margin, pathY + 46, width - margin, pathY + 46);

                    int metaY = pathY + 56;
                    int col2X = margin + 380;
                    int col3X = margin + 640;
                    gfx.DrawString("TARGET MOD SUBFOLDER", fLabel, bMuted, margin, metaY);
                    gfx.DrawString(activeDef.DefaultModSubdir, fMono, bInk, margin, metaY + 18);
                    gfx.DrawString("SERVER BUILD DIGEST", fLabel, bMuted, col2X, metaY);
                    gfx.DrawString(gData.BuildDigest, fMono, bInk, col2X, metaY + 18);
                    gfx.DrawString("STAGED ARCHIVES ON AIR", fLabel, bMuted, col3X, metaY);
                    gfx.DrawString(gData.Files.Count + " file(s) (" + FormatBytes(gData.TotalBytes) + ")", fValue, bInk, col3X, metaY + 17);

                    gfx.DrawLine(pLineStrong, margin, metaY + 46, width - margin, metaY + 46);

                    int tableY = metaY + 58;
                    int cPack = margin;
                    int cPath = margin + 205;
                    // These three columns are measured from the right edge so they track the
                    // window width, while PACK and path stay fixed on the left.
                    int cHash = width - margin - 300;
                    int cSize = width - margin - 185;
                    int cStatus = width - margin - 110;

                    gfx.DrawString("PACK", fLabel, bMuted, cPack, tableY);
                    gfx.DrawString("TARGET RELATIVE PATH", fLabel, bMuted, cPath, tableY);
                    gfx.DrawString("SHA-256", fLabel, bMuted, cHash, tableY);
                    gfx.DrawString("SIZE", fLabel, bMuted, cSize, tableY);
                    gfx.DrawString("STATUS", fLabel, bMuted, cStatus, tableY);
                    gfx.DrawLine(pLineStrong, margin, tableY + 22, width - margin, tableY + 22);

                    int rowY = tableY + 30;
                    if (gData.Files.Count == 0)
                    {
                        gfx.DrawString("No server mod files currently staged in mods/" + activeGame + " on Air. Ready to launch clean.", fSmall, bMuted, margin, rowY + 8);
                        gfx.DrawLine(pLine, margin, rowY + 40, width - margin, rowY + 40);
                    }
                    else
                    {
                        // At most five manifest entries are listed; the count above still reports
                        // all of them.
                        int maxRows = Math.Min(gData.Files.Count, 5);
                        for (int i = 0; i < maxRows; i++)
                        {
                            var item = gData.Files[i];
                            // Hashes of ten characters or more are cut to their first ten; shorter
                            // or null values are shown as they are.
                            string shortHash = item.Sha256 != null && item.Sha256.Length >= 10 ? item.Sha256.Substring(0, 10) : item.Sha256;
                            string fileState = EngineCore.GetFileLocalState(activePath, ledger, item);
                            // Colour is chosen by text prefix: "Synced" teal, "Stashed" amber,
                            // anything else rose.
                            Brush statusBrush = fileState.StartsWith("Synced") ? bTeal : (fileState.StartsWith("Stashed") ? bAmber : bRose);

                            gfx.DrawString(item.PackId, fValue, bInk, cPack, rowY);
                            gfx.DrawString(item.TargetRelPath, fMono, bInk, cPath, rowY + 1);
                            gfx.DrawString(shortHash, fMono, bMuted, cHash, rowY + 1);
                            gfx.DrawString(FormatBytes(item.Size), fMono, bMuted, cSize, rowY + 1);
                            gfx.DrawString(fileState, fSmall, statusBrush, cStatus, rowY);
                            rowY += 32; gfx.DrawLine(pLine, margin, rowY - 4, width - margin, rowY - 4);
                        }
                    }

                    // The action bar is anchored 76 px above the bottom, so it moves with the
                    // window height.
                    int bottomY = height - 76;
                    gfx.DrawLine(pRule, margin, bottomY - 14, width - margin, bottomY - 14);

                    btnSyncLaunchRect = new Rectangle(margin, bottomY, 250, 46);
                    gfx.FillRectangle(bInk, btnSyncLaunchRect);
                    gfx.FillEllipse(bTeal, btnSyncLaunchRect.X + 16, btnSyncLaunchRect.Y + 19, 8, 8);
                    // The label's rectangle starts 20 px in to leave room for the teal dot drawn
                    // just before.
                    gfx.DrawString("Sync & Launch Modded", fButton, bPage, new Rectangle(btnSyncLaunchRect.X + 20, btnSyncLaunchRect.Y, btnSyncLaunchRect.Width - 20, btnSyncLaunchRect.Height), sfCenterBtn);

                    btnVanillaLaunchRect = new Rectangle(margin + 264, bottomY, 220, 46);
                    gfx.DrawRectangle(pLineStrong, btnVanillaLaunchRect);
                    gfx.DrawString("Switch to Vanilla & Launch", fSmall, bInk, btnVanillaLaunchRect, sfCenterBtn);

                    // Starts at margin + 504, just past the vanilla button that ends at margin +
                    // 484.
                    gfx.DrawString(statusMessage, fSmall, bMuted, margin + 504, bottomY + 14);
                    sfCenterBtn.Dispose();
                }
            }
        }

        /// <summary>
        /// Uses rectangles from the last paint, testing tabs first and then the buttons in a fixed
        /// order, so only one action runs per click.
        /// </summary>
        private void OnCanvasMouseDown(object sender, MouseEventArgs e)
        {
            Point pt = e.Location;
            // RunSyncAndLaunch pumps messages through Application.DoEvents, so clicks can arrive
            // mid-sync; this guard drops them.
            if (syncInProgress) return;

            for (int i = 0; i < tabRects.Length; i++)
            {
                if (tabRects[i].Contains(pt))
                {
                    activeGame = tabSlugs[i];
                    // Tab changes are saved immediately; no manifest refetch is needed because
                    // manifests already holds every game the server listed.
                    SaveConfig();
                    this.Invalidate();
                    return;
                }
            }

            if (btnRefreshRect.Contains(pt))
            {
                RefreshManifestSafe();
            }
            else if (btnBrowseRect.Contains(pt))
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "Select installation folder for " + EngineCore.Games[activeGame].Title;
                    dlg.SelectedPath = GetActiveInstallPath();
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        // Stored both in memory and in the config, so the choice takes effect now
                        // and is merged back in by the constructor on the next start.
                        discoveredPaths[activeGame] = dlg.SelectedPath;
                        config.customGamePaths[activeGame] = dlg.SelectedPath;
                        SaveConfig();
                        statusMessage = "Updated install path for " + EngineCore.Games[activeGame].Title;
                        this.Invalidate();
                    }
                }
            }
            else if (btnModeModdedRect.Contains(pt))
            {
                string p = GetActiveInstallPath();
                // The returned count is shown as files restored; the ledger re-read on the next
                // paint updates the toggle.
                int n = EngineCore.SetGameLaunchMode(p, "modded");
                statusMessage = "Switched to Modded mode (" + n + " file(s) restored).";
                this.Invalidate();
            }
            else if (btnModeVanillaRect.Contains(pt))
            {
                string p = GetActiveInstallPath();
                int n = EngineCore.SetGameLaunchMode(p, "vanilla");
                statusMessage = "Switched to Vanilla mode (" + n + " file(s) stashed safely).";
                this.Invalidate();
            }
            else if (btnSyncLaunchRect.Contains(pt))
            {
                RunSyncAndLaunch("modded", true);
            }
            else if (btnVanillaLaunchRect.Contains(pt))
            {
                RunSyncAndLaunch("vanilla", true);
            }
        }

        /// <summary>
        /// Vanilla stashes mod files; modded restores them and then syncs from the active game's
        /// manifest if one was fetched. Either way the game is then started through Steam when
        /// launchSteam is true. Any exception stops before the launch and is shown in the status
        /// line.
        /// </summary>
        public void RunSyncAndLaunch(string mode, bool launchSteam)
        {
            try
            {
                syncInProgress = true;
                string path = GetActiveInstallPath();
                GameDef def = EngineCore.Games[activeGame];

                if (mode == "vanilla")
                {
                    int n = EngineCore.SetGameLaunchMode(path, "vanilla");
                    statusMessage = "Vanilla mode active (" + n + " mod file(s) stashed). Launching " + def.Title + "...";
                    this.Invalidate();
                }
                else
                {
                    // Runs before the sync, so previously stashed files are back in place when
                    // SyncGameMods runs.
                    EngineCore.SetGameLaunchMode(path, "modded");
                    if (manifests.ContainsKey(activeGame))
                    {
                        // The progress callback pumps the message loop so status text repaints
                        // during a long sync; clicks that arrive meanwhile are ignored through
                        // syncInProgress.
                        int updated = EngineCore.SyncGameMods(path, manifests[activeGame], delegate(string msg)
                        {
                            statusMessage = msg;
                            this.Invalidate();
                            Application.DoEvents();
                        });
                        statusMessage = "Synced " + updated + " updated file(s) from Air. Launching " + def.Title + "...";
                    }
                    else
                    {
                        statusMessage = "Modded mode active. Launching " + def.Title + "...";
                    }
                    this.Invalidate();
                }

                if (launchSteam)
                {
                    Process.Start("steam://rungameid/" + def.AppId);
                }
            }
            catch (Exception ex)
            {
                statusMessage = "Sync error: " + ex.Message;
                this.Invalidate();
            }
            finally { syncInProgress = false; }
        }

        /// <summary>
        /// Thresholds are binary: 1536 gives "1.5 KB", 1048576 gives "1.00 MB", and any value below
        /// 1024, including negatives, prints in bytes. The decimal separator follows the current
        /// culture.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            else if (bytes < 1048576) return (bytes / 1024.0).ToString("0.0") + " KB";
            else return (bytes / 1048576.0).ToString("0.00") + " MB";
        }

        /// <summary>
        /// Calls OnPaint directly on an offscreen bitmap at the current client size. As a side
        /// effect the saved click rectangles are updated to match the image.
        /// </summary>
        public void RenderScreenshotToFile(string outPngPath)
        {
            using (Bitmap bmp = new Bitmap(this.ClientSize.Width, this.ClientSize.Height))
            {
                using (Graphics gfx = Graphics.FromImage(bmp))
                {
                    PaintEventArgs pe = new PaintEventArgs(gfx, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    OnPaint(pe);
                }
                string dir = Path.GetDirectoryName(outPngPath);
                // A bare file name has no directory part, so creation is skipped and the file goes
                // to the working directory.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                bmp.Save(outPngPath, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }
}
