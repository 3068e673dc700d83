/*
 * Shows a fixed dialog of four translated texts stacked top to bottom, with a row of buttons below
 * that open two configured addresses or close the dialog. Captions come from Words in the
 * normalized language, and each button takes its look from ClientDownloadWindow.Button.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace SeltaLor {
    /// <summary>
    /// Install guide for the store app route: the steps to get the client through Battle.net,
    /// with links to the app and to the guide.
    /// </summary>
    internal sealed class ClientInstallWindow : Form {
        private readonly string language;

        internal ClientInstallWindow(string language) {
            // Normalized once here; every later lookup, the button captions included, reads this
            // field.
            this.language = Words.Normalize(language);
            Text = Words.Get(this.language, "installTitle") + " · CALDANO.PARTY";
            Font = new Font("Segoe UI", 10f); ClientSize = new Size(620, 540);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(9, 26, 21); ForeColor = Art.Pale;
            // AutoScroll lets long step text scroll; the 560 width cap on the labels makes them
            // wrap inside the 620-wide client area less the 48 units of side padding.
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(24, 18, 24, 8) };
            Controls.Add(panel);
            foreach (string key in new[] { "installTitle", "installIntro", "installSteps", "installVersion" })
                panel.Controls.Add(new Label { Text = Words.Get(this.language, key), AutoSize = true, MaximumSize = new Size(560, 0), UseMnemonic = false, Margin = new Padding(0, 0, 0, 14),
                    Font = new Font("Segoe UI", key == "installTitle" ? 17f : 10f, key == "installTitle" ? FontStyle.Bold : FontStyle.Regular),
                    ForeColor = key == "installTitle" || key == "installVersion" ? Art.Gold : Art.Pale });
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(24, 8, 14, 14), WrapContents = true };
            Controls.Add(actions);
            actions.Controls.Add(Button("getBattleNet", () => Open(Config.BattleNetDownload)));
            actions.Controls.Add(Button("installGuide", () => Open(Config.ClientInstallGuide)));
            // Also serves as CancelButton, so Escape closes the dialog just as the button does.
            var close = Button("close", Close); actions.Controls.Add(close);
            CancelButton = close;
        }
        private Button Button(string key, Action action) {
            var button = ClientDownloadWindow.Button(Words.Get(language, key));
            // The delegate wraps action so that the Open calls and Close fit one Action signature.
            button.Click += delegate { action(); };
            return button;
        }
        /// <summary>
        /// A link that can't be opened shows its address instead, as the launcher does.
        /// </summary>
        private void Open(string address) {
            // UseShellExecute hands the address to the system's default handler; any failure shows
            // the message with the address appended, so the user can still open it by hand.
            try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); }
            catch { MessageBox.Show(this, Words.Get(language, "externalError") + address, "CALDANO.PARTY"); }
        }
    }
}
