/*
 * Paints the whole launcher scene onto a Graphics in fixed 1120x700 design units and styles the
 * buttons that sit over it. Draw reads a ViewState and repaints everything from back to front on
 * each call: a gradient background, a glow, a rule, then the texts and the realm panel. The
 * exposed rectangles and colours are shared with the window code and with BrandedButton, so the
 * painted text and the buttons line up only while both keep these coordinates.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SeltaLor
{
    /// <summary>
    /// What the launcher window shows; GamePhase is -1 while idle and 0 to 2 while the game is
    /// being prepared or played.
    /// </summary>
    sealed class ViewState
    {
        /// <summary>
        /// Passed unchanged to every Words.Get call in Draw; nothing here normalizes it.
        /// </summary>
        internal string Language = "en";
        internal string Folder = "";
        internal string Notice = "";
        internal int GamePhase = -1;
        /// <summary>
        /// Starts as a new snapshot because Draw reads state.Realm and its members without a null
        /// check.
        /// </summary>
        internal RealmSnapshot Realm = new RealmSnapshot();
    }

    /// <summary>
    /// The launcher scene in the window's 1120x700 design units. The button rectangles leave room
    /// for the ones LauncherWindow places itself: the nav row at y 32, the language buttons from x
    /// 814 to 952, the game language button at 385,572 and minimize and close at 996 and 1040.
    /// </summary>
    static class Art
    {
        /// <summary>
        /// Pale, Gold and Muted are also used by BrandedButton and ClientInstallWindow, so changing
        /// one restyles those too.
        /// </summary>
        internal static readonly Color Pale = Color.FromArgb(236, 230, 210);
        internal static readonly Color Gold = Color.FromArgb(222, 184, 96);
        internal static readonly Color Muted = Color.FromArgb(146, 168, 152);
        /// <summary>
        /// Draw paints nothing inside these rectangles; they are exposed so the buttons placed over
        /// the scene use the same design coordinates as the painted labels beside them.
        /// </summary>
        internal static readonly Rectangle PlayRect = new Rectangle(64, 372, 260, 60);
        internal static readonly Rectangle RegisterRect = new Rectangle(340, 380, 196, 44);
        internal static readonly Rectangle InstallRect = new Rectangle(64, 448, 260, 40);
        internal static readonly Rectangle FolderRect = new Rectangle(64, 572, 305, 25);
        /// <summary>
        /// Lies in the top right corner of RealmPanel (x 760 to 1072, y 372 to 562), on the same
        /// row as the status text at y 386.
        /// </summary>
        internal static readonly Rectangle RefreshRect = new Rectangle(1026, 384, 34, 30);
        static readonly Rectangle RealmPanel = new Rectangle(760, 372, 312, 190);

        /// <summary>
        /// Sets no transform itself: every coordinate below is a design unit, drawn through
        /// whatever transform graphics already carries.
        /// </summary>
        internal static void Draw(Graphics graphics, ViewState state)
        {
            string language = state.Language;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var background = new LinearGradientBrush(new Rectangle(0, 0, 1120, 700), Color.FromArgb(5, 15, 10), Color.FromArgb(14, 44, 31), 60f))
                graphics.FillRectangle(background, 0, 0, 1120, 700);
            // Gold at alpha 16 gives a faint disc from x 620 to 1180, so its right part falls
            // outside the 1120-unit width and is clipped.
            using (var glow = new SolidBrush(Color.FromArgb(16, Gold)))
                graphics.FillEllipse(glow, 620, 90, 560, 560);
            using (var line = new Pen(Color.FromArgb(70, Gold)))
                graphics.DrawLine(line, 48, 90, 1072, 90);
            // The fonts are created on each call and disposed when the block ends, so Draw keeps
            // no GDI objects between paints.
            using (var brand = new Font("Segoe UI", 18f, FontStyle.Bold))
            using (var small = new Font("Segoe UI", 9f))
            using (var headline = new Font("Segoe UI", 34f, FontStyle.Bold))
            using (var body = new Font("Segoe UI", 12f))
            using (var strong = new Font("Segoe UI", 12f, FontStyle.Bold))
            using (var label = new Font("Segoe UI", 9f, FontStyle.Bold))
            {
                // The brand line and the tagline are fixed strings and do not change with the
                // language.
                Text(graphics, "CALDANO.PARTY", brand, Gold, 48, 30);
                Text(graphics, "Trinity WoW Forever Actual", small, Muted, 51, 62);
                Text(graphics, Words.Get(language, "headline"), headline, Pale, 60, 140);
                Text(graphics, Words.Get(language, "intro"), body, Muted, 64, 282);
                using (var panel = new SolidBrush(Color.FromArgb(170, 9, 26, 21)))
                using (var border = new Pen(Color.FromArgb(90, Gold)))
                {
                    graphics.FillRectangle(panel, RealmPanel);
                    graphics.DrawRectangle(border, RealmPanel);
                }
                RealmSnapshot realm = state.Realm;
                // "online" gives green and "offline" red; any other state, an empty one included,
                // falls back to Muted. The same State string is the Words key for the label on the
                // next line.
                Color stateColor = realm.State == "online" ? Color.FromArgb(120, 214, 140)
                    : realm.State == "offline" ? Color.FromArgb(226, 110, 96) : Muted;
                using (var dot = new SolidBrush(stateColor)) graphics.FillEllipse(dot, 780, 392, 12, 12);
                Text(graphics, Words.Get(language, realm.State), strong, stateColor, 798, 386);
                // The player line appears only when both counts are known; otherwise the space at
                // y 420 stays empty.
                if (realm.Players.HasValue && realm.Capacity.HasValue)
                    Text(graphics, Words.Get(language, "players", realm.Players.Value, realm.Capacity.Value), body, Pale, 780, 420);
                Text(graphics, Words.Get(language, "statusHint"), small, Muted, 780, 450);
                // Three cases: not yet checked shows tlsChecking in Muted, checked and ready shows
                // secure in Gold, and checked but not ready shows tlsUnknown in Muted.
                Text(graphics, Words.Get(language, !realm.TlsChecked ? "tlsChecking" : realm.TlsReady ? "secure" : "tlsUnknown"), label, realm.TlsChecked && realm.TlsReady ? Gold : Muted, 780, 496);
                Text(graphics, Words.Get(language, "noCert"), small, Muted, 780, 522);
                Text(graphics, Words.Get(language, "folderLabel"), label, Gold, 64, 550);
                Text(graphics, Words.Get(language, "gameLanguage"), label, Gold, 385, 550);
                Text(graphics, Words.Get(language, "clientHint"), small, Muted, 64, 604);
                // Uses TextRenderer with WordBreak because DrawString at a point does not wrap; a
                // long notice wraps inside the 992x56 box at the bottom.
                if (!string.IsNullOrEmpty(state.Notice))
                    TextRenderer.DrawText(graphics, state.Notice, body, new Rectangle(64, 634, 992, 56), Pale, TextFormatFlags.WordBreak);
            }
        }

        /// <summary>
        /// Creates and disposes one brush for each string drawn.
        /// </summary>
        static void Text(Graphics graphics, string text, Font font, Color color, int x, int y)
        {
            using (var brush = new SolidBrush(color)) graphics.DrawString(text, font, brush, x, y);
        }
    }

    /// <summary>
    /// A flat launcher button that keeps its rectangle in design units; refresh, minimize and close
    /// are made with empty text and show a glyph instead.
    /// </summary>
    sealed class BrandedButton : Button
    {
        /// <summary>
        /// Get-only, so it keeps the rectangle given at construction even when the control's Bounds
        /// are changed later.
        /// </summary>
        internal Rectangle DesignBounds { get; }
        internal string Variant { get; }

        internal BrandedButton(Rectangle designBounds, string text, string variant)
        {
            DesignBounds = designBounds; Variant = variant; Bounds = designBounds;
            // Any non-empty text wins; with empty text, refresh, minimize and close get a glyph
            // and every other variant stays blank.
            Text = text.Length > 0 ? text : variant == "refresh" ? "↻" : variant == "minimize" ? "–" : variant == "close" ? "×" : "";
            FlatStyle = FlatStyle.Flat; UseVisualStyleBackColor = false; Cursor = Cursors.Hand; UseMnemonic = false;
            // Only secondary, folder and language buttons get a one-pixel border.
            FlatAppearance.BorderSize = variant == "secondary" || variant == "folder" || variant == "language" ? 1 : 0;
            FlatAppearance.BorderColor = Color.FromArgb(120, 96, 64);
            bool bold = variant != "folder" && variant != "minimize" && variant != "close";
            // Sizes by variant: primary 15, refresh, minimize and close 13, language and folder 9,
            // and any other variant 10. A "nav" button, for example, gets 10 in bold.
            Font = new Font("Segoe UI", variant == "primary" ? 15f : variant == "refresh" || variant == "minimize" || variant == "close" ? 13f : variant == "language" || variant == "folder" ? 9f : 10f, bold ? FontStyle.Bold : FontStyle.Regular);
            BackColor = variant == "primary" ? Art.Gold : variant == "install" ? Color.FromArgb(42, 80, 54)
                : variant == "nav" || variant == "minimize" || variant == "close" ? Color.FromArgb(6, 18, 12) : Color.FromArgb(15, 38, 29);
            ForeColor = variant == "primary" ? Color.FromArgb(24, 28, 18) : variant == "secondary" || variant == "refresh" ? Art.Gold : Art.Pale;
            // Reads BackColor, so it must come after BackColor is set: most variants hover 30
            // percent lighter, and close hovers red.
            FlatAppearance.MouseOverBackColor = variant == "close" ? Color.FromArgb(150, 40, 32) : ControlPaint.Light(BackColor, .3f);
            // A long folder path is cut with an ellipsis and read from its left edge.
            if (variant == "folder") { TextAlign = ContentAlignment.MiddleLeft; AutoEllipsis = true; }
        }
    }
}
