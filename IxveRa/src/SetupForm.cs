/*
 * Owner-drawn setup window with no child controls. Each OnPaint draws text, rules and two button
 * rectangles and stores their bounds, and the MouseDown handler hit-tests those stored bounds.
 * Install runs the default install with shortcuts, starts the installed executable and closes the
 * form; an error goes to the status line at the bottom instead. The shown path comes from
 * DefaultInstallDir, while the registry key shown is literal text.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace IxveRa
{
    public class SetupForm : Form
    {
        /// <summary>
        /// Palette for OnPaint; ColPage also colours the label on the dark Install button.
        /// </summary>
        private readonly Color ColPage = Color.FromArgb(245, 245, 249);
        private readonly Color ColInk = Color.FromArgb(19, 21, 31);
        private readonly Color ColMuted = Color.FromArgb(85, 90, 108);
        private readonly Color ColLine = Color.FromArgb(213, 215, 226);
        private readonly Color ColRose = Color.FromArgb(168, 44, 104);
        private readonly Color ColTeal = Color.FromArgb(10, 122, 88);

        /// <summary>
        /// These are set only in OnPaint, so before the first paint both are empty and no click can
        /// hit them.
        /// </summary>
        private Rectangle btnInstallRect;
        private Rectangle btnCancelRect;
        /// <summary>
        /// Drawn at the bottom of the form; an install error replaces it.
        /// </summary>
        private string status = "Ready to install into %LOCALAPPDATA%\\Programs\\ObnoRel";

        public SetupForm()
        {
            this.Text = "EldaLio Mod Launcher Setup";
            this.ClientSize = new Size(640, 380);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = ColPage;
            // Double buffering avoids flicker, since OnPaint redraws the whole client area every
            // time.
            this.DoubleBuffered = true;

            this.MouseDown += OnMouseDownClick;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            g.Clear(ColPage);

            // Layout uses absolute pixels on the fixed 640×380 client area, so rules run from x=36
            // to 640-36=604.
            int margin = 36;
            int w = this.ClientSize.Width;

            using (Font fontBrand = new Font("Segoe UI", 14, FontStyle.Bold))
            using (Font fontTitle = new Font("Segoe UI", 22, FontStyle.Bold))
            using (Font fontBody = new Font("Segoe UI", 10, FontStyle.Regular))
            using (Font fontMono = new Font("Consolas", 9.5f, FontStyle.Regular))
            using (Font fontBtn = new Font("Segoe UI", 10.5f, FontStyle.Bold))
            using (Brush brushInk = new SolidBrush(ColInk))
            using (Brush brushMuted = new SolidBrush(ColMuted))
            using (Brush brushPage = new SolidBrush(ColPage))
            using (Brush brushTeal = new SolidBrush(ColTeal))
            using (Brush brushRose = new SolidBrush(ColRose))
            using (Pen penLine = new Pen(ColLine, 1f))
            using (Pen penInk = new Pen(ColInk, 1.5f))
            using (Pen penTeal = new Pen(ColTeal, 2f))
            {
                g.DrawString("BelbeMex · EldaLio Setup", fontBrand, brushInk, margin, 18);
                g.DrawLine(penTeal, 0, 52, w, 52);

                g.DrawString("Install EldaLio Mod Launcher.", fontTitle, brushInk, margin - 2, 70);
                g.DrawString("Installs the desktop launcher, Desktop shortcut, and eldalio:// browser protocol.", fontBody, brushMuted, margin, 114);

                g.DrawLine(penInk, margin, 148, w - margin, 148);
                g.DrawString("Install path:  " + InstallerEngine.DefaultInstallDir(), fontMono, brushInk, margin, 162);
                g.DrawLine(penLine, margin, 190, w - margin, 190);
                g.DrawString("URI protocol:  HKCU\\Software\\Classes\\eldalio", fontMono, brushInk, margin, 202);
                g.DrawLine(penLine, margin, 230, w - margin, 230);
                g.DrawString("Games synced:  RuneScape: Dragonwilds, 7 Days to Die, Enshrouded", fontBody, brushInk, margin, 242);
                g.DrawLine(penInk, margin, 272, w - margin, 272);

                StringFormat centerFmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

                // Draw filled Install button
                btnInstallRect = new Rectangle(margin, 294, 240, 44);
                // Install spans x 36–276, and Cancel starts at 36+254=290, leaving a 14-pixel gap;
                // both are 44 high from y=294.
                g.FillRectangle(brushInk, btnInstallRect);
                // small round marker accent
                g.FillEllipse(brushTeal, btnInstallRect.X + 16, btnInstallRect.Y + 18, 8, 8);
                // The label area is shifted 18 pixels right so the centred text clears the marker
                // dot. The 8-pixel dot at y+18 is vertically centred in the 44-pixel button
                // (18+4=22).
                g.DrawString("Install & Open Launcher", fontBtn, brushPage, new Rectangle(btnInstallRect.X + 18, btnInstallRect.Y, btnInstallRect.Width - 18, btnInstallRect.Height), centerFmt);

                // Draw outlined Cancel button
                btnCancelRect = new Rectangle(margin + 254, 294, 110, 44);
                g.DrawRectangle(penInk, btnCancelRect);
                g.DrawString("Cancel", fontBody, brushInk, btnCancelRect, centerFmt);
                // Disposed by hand because it is not in a using statement.
                centerFmt.Dispose();

                g.DrawString(status, fontBody, brushMuted, margin, 348);
            }
        }

        private void OnMouseDownClick(object sender, MouseEventArgs e)
        {
            if (btnInstallRect.Contains(e.Location))
            {
                try
                {
                    // This runs on the UI thread, so the window does not respond until the copy,
                    // registry writes and shortcuts finish.
                    string installedPath = InstallerEngine.Install(null, null, true);
                    status = "Installed to " + installedPath;
                    this.Invalidate();
                    // Starts the installed launcher with no arguments before closing setup.
                    System.Diagnostics.Process.Start(installedPath);
                    this.Close();
                }
                catch (Exception ex)
                {
                    // On failure the form stays open with the message, so Install can be clicked
                    // again.
                    status = "Error: " + ex.Message;
                    this.Invalidate();
                }
            }
            else if (btnCancelRect.Contains(e.Location))
            {
                this.Close();
            }
        }
    }
}
