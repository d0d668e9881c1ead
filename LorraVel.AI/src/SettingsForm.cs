using System.Drawing;
using System.Windows.Forms;

namespace LorraVel.AI {
    // The Licence key dialog: the LorraVel licence key, and the user's own API key if they pay
    // the AI themselves. OK stores both; Cancel changes nothing.
    internal class SettingsForm : Form {
        readonly TextBox licence = new TextBox();
        readonly TextBox own = new TextBox();

        public SettingsForm() {
            Text = "LorraVel AI · Licence key";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = UI.F(9.5f);
            ClientSize = new Size(440, 250);

            var l1 = new Label { Text = "Licence key (the same as in the LorraVel Operator):", Location = new Point(16, 16), AutoSize = true, ForeColor = UI.Navy };
            licence.SetBounds(16, 40, 408, 24);
            licence.Text = Settings.Licence;
            var l2 = new Label { Text = "Your own API key (optional: jobs are then paid with it):", Location = new Point(16, 84), AutoSize = true, ForeColor = UI.Navy };
            own.SetBounds(16, 108, 408, 24);
            own.UseSystemPasswordChar = true;
            own.Text = Settings.OwnKey;
            var ok = new Pill("OK", true) { Width = 90, Location = new Point(334, 200) };
            var cancel = new Pill("Cancel", false) { Width = 90, Location = new Point(236, 200) };
            ok.Click += (s, e) => { Settings.Licence = licence.Text; Settings.OwnKey = own.Text; DialogResult = DialogResult.OK; Close(); };
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.AddRange(new Control[] { l1, licence, l2, own, ok, cancel });
        }
    }
}
