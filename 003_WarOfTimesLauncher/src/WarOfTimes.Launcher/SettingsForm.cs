/*
 * A fixed dialog for the launcher's update channel. Two radio buttons mirror
 * LauncherSettings.Channel. Save, Check for updates and Repair game files all go through Accept,
 * which writes the chosen channel back and closes with OK. Cancel closes without touching the
 * settings. After the dialog returns, the caller reads ChannelChanged, CheckRequested and
 * RepairRequested.
 */
using WoT.Settings;

namespace WarOfTimes.Launcher;

/// <summary>
/// The update channel, plus Check for updates and Repair. The dialog changes the channel in
/// <see cref="LauncherSettings"/> itself; the caller saves it and acts on the flags.
/// </summary>
internal sealed class SettingsForm : Form
{
    private readonly LauncherSettings _settings;
    private readonly RadioButton _stable;
    private readonly RadioButton _beta;

    public bool ChannelChanged { get; private set; }
    public bool CheckRequested { get; private set; }
    public bool RepairRequested { get; private set; }

    public SettingsForm(LauncherSettings settings, string installRoot, string? installedVersion)
    {
        _settings = settings;

        Text = "Settings";
        ClientSize = new Size(460, 300);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Fonts.Body(10F);

        // Any channel other than "beta", null included, shows as Stable. Both buttons have the
        // form as their parent, so WinForms unchecks one when the other is picked.
        _stable = Choice("Stable: tested releases", 58, settings.Channel != "beta");
        _beta = Choice("Beta: the next version early, with its rough edges", 86, settings.Channel == "beta");

        var check = new FlatButton { Text = "Check for updates", Bounds = new Rectangle(24, 170, 200, 32) };
        // Check and Repair also accept, so a channel picked just before clicking them is kept as
        // well.
        check.Click += (_, _) => { CheckRequested = true; Accept(); };
        var repair = new FlatButton { Text = "Repair game files", Bounds = new Rectangle(236, 170, 200, 32) };
        repair.Click += (_, _) => { RepairRequested = true; Accept(); };
        var save = new FlatButton { Text = "Save", Primary = true, Align = ContentAlignment.MiddleCenter, Bounds = new Rectangle(236, 246, 96, 34) };
        save.Click += (_, _) => Accept();
        var cancel = new FlatButton { Text = "Cancel", Align = ContentAlignment.MiddleCenter, Bounds = new Rectangle(340, 246, 96, 34) };
        // Setting DialogResult closes the modal dialog without calling Accept, so the settings and
        // all three flags stay as they were.
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;

        Controls.AddRange(
        [
            Label("UPDATE CHANNEL", Fonts.Title(10.5F), Theme.Bronze, new Rectangle(24, 24, 400, 22)),
            _stable,
            _beta,
            Label((installedVersion is null ? "Development build" : "Version " + installedVersion) + " in " + installRoot,
                Fonts.Body(9F), Theme.Muted, new Rectangle(24, 128, 412, 34)),
            check,
            repair,
            save,
            cancel,
        ]);
    }

    private void Accept()
    {
        // Only "beta" or "stable" is ever written back. If Channel held anything else, for example
        // null, then picking Stable and saving counts as a change, because "stable" differs from
        // null.
        string channel = _beta.Checked ? "beta" : "stable";
        ChannelChanged = channel != _settings.Channel;
        _settings.Channel = channel;
        DialogResult = DialogResult.OK;
    }

    private RadioButton Choice(string text, int top, bool chosen) => new()
    {
        Text = text,
        Checked = chosen,
        ForeColor = Theme.Text,
        Bounds = new Rectangle(28, top, 408, 26),
    };

    private static Label Label(string text, Font font, Color color, Rectangle bounds) => new()
    {
        Text = text,
        Font = font,
        ForeColor = color,
        Bounds = bounds,
        AutoEllipsis = true,
    };
}
