/*
 * Builds a small fixed modal dialog that lists the offered text language codes, marks each code
 * that has a matching voice pack, and preselects the current code. After the dialog closes, the
 * caller reads the chosen bare code from Language, which is null when nothing is selected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Launcher.Engine.Manifest;

namespace Launcher.UI
{
    /// <summary>
    /// The language dialog: the text languages on offer, marked where a voice pack exists.
    /// </summary>
    internal sealed class SettingsForm : Form
    {
        /// <summary>
        /// Kept in the same order as the list items, so a selected index maps back to the bare
        /// code, never the text with the "(voice pack)" mark.
        /// </summary>
        private readonly List<string> codes;
        private readonly ListBox list = new ListBox { Bounds = new Rectangle(12, 32, 236, 134), IntegralHeight = false };

        public SettingsForm(List<string> texts, VoiceCatalog voices, string current)
        {
            // A null list becomes empty, which leaves the list blank and Language null.
            codes = texts ?? new List<string>();
            Text = "renroTro - Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(260, 210);

            foreach (var code in codes)
            {
                // A null catalog, null Packs or null pack gives false through the "== true" test.
                // The code match ignores case, so "EN" is marked by an "en" pack.
                var voiced = voices?.Packs?.Any(p => string.Equals(p?.Lang, code, StringComparison.OrdinalIgnoreCase)) == true;
                list.Items.Add(voiced ? code + "  (voice pack)" : code);
            }
            // FindIndex gives -1 when current is null or not offered, and -1 leaves nothing
            // selected.
            list.SelectedIndex = codes.FindIndex(c => string.Equals(c, current, StringComparison.OrdinalIgnoreCase));

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(92, 176, 75, 23) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(173, 176, 75, 23) };
            Controls.Add(new Label { Text = "Language:", AutoSize = true, Location = new Point(12, 12) });
            Controls.Add(list);
            Controls.Add(ok);
            Controls.Add(cancel);
            // Enter and Esc press these buttons, and their DialogResult closes the dialog with OK
            // or Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// The chosen language code, or null when none is selected.
        /// </summary>
        public string Language => list.SelectedIndex >= 0 ? codes[list.SelectedIndex] : null;
    }
}
