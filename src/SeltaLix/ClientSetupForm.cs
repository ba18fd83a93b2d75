using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AlraLix;

namespace SeltaLix;

/// <summary>
/// The CLIENT SETUP dialog. It picks the game resolution from common sizes, the detected screens
/// and the desktop, or a typed size such as "2016 x 1134", and offers the native SWG setup tool.
/// SAVE closes with OK only for a size ResolutionConfig supports; the setup tool button closes with
/// Yes. The dialog itself writes nothing.
/// </summary>
internal sealed class ClientSetupForm : Form
{
    private static readonly Size[] Common =
    [
        new(800, 600), new(1024, 768), new(1152, 864), new(1280, 720), new(1280, 768), new(1280, 800),
        new(1280, 960), new(1280, 1024), new(1360, 768), new(1366, 768), new(1400, 1050), new(1440, 900),
        new(1536, 864), new(1600, 900), new(1600, 1200), new(1680, 1050), new(1920, 1080), new(1920, 1200),
        new(2048, 1152), new(2560, 1080), new(2560, 1440), new(2560, 1600), new(2880, 1800), new(3440, 1440),
        new(3840, 1600), new(3840, 2160), new(5120, 1440), new(5120, 2160), new(5120, 2880), new(7680, 4320),
    ];
    private static readonly Regex Typed = new(@"\A\s*(\d{1,5})\s*[x×X]\s*(\d{1,5})\s*\z", RegexOptions.CultureInvariant);
    private readonly ComboBox sizes = new();
    private readonly Label error = new();
    private readonly Font body = new("Segoe UI", 15, FontStyle.Regular, GraphicsUnit.Pixel);
    private readonly Font caption = new("Segoe UI", 11, FontStyle.Bold, GraphicsUnit.Pixel);

    internal ClientSetupForm(Size current, Size desktop, IEnumerable<Size> detected, bool setupAvailable)
    {
        Text = "GarteNix - Client Setup";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        ClientSize = new Size(460, 292);
        BackColor = Color.FromArgb(9, 23, 44);
        ForeColor = Color.FromArgb(235, 237, 229);
        Font = body;
        Controls.Add(new Panel { Bounds = new(0, 0, 460, 2), BackColor = Color.FromArgb(210, 186, 122) });
        AddLabel("GARTENIX  /  CLIENT SETUP", new(24, 18, 412, 16), Color.FromArgb(210, 186, 122)).Font = caption;
        AddLabel("Choose the game resolution, or type a size such as 2560 x 1440.", new(24, 42, 412, 40), Color.FromArgb(164, 182, 202));
        sizes.Name = "GameResolution";
        sizes.AccessibleName = "Game resolution";
        sizes.DropDownStyle = ComboBoxStyle.DropDown;
        sizes.FlatStyle = FlatStyle.Flat;
        sizes.BackColor = Color.FromArgb(5, 14, 29);
        sizes.ForeColor = ForeColor;
        sizes.MaxLength = 32;
        sizes.Bounds = new(24, 90, 220, 28);
        // Unsupported sizes are left out; the list runs from the smallest width and height up.
        foreach (Size size in Common.Concat(detected).Append(current).Append(desktop).Where(ResolutionConfig.Supported)
            .Distinct().OrderBy(size => size.Width).ThenBy(size => size.Height)) sizes.Items.Add(ResolutionConfig.Format(size));
        sizes.Text = ResolutionConfig.Format(current);
        sizes.TextChanged += (_, _) => error.Text = "";
        Controls.Add(sizes);
        AddButton("DesktopSize", "DESKTOP " + ResolutionConfig.Format(desktop), new(256, 88, 180, 32), false).Click += (_, _) => sizes.Text = ResolutionConfig.Format(desktop);
        error.Bounds = new(24, 126, 412, 40);
        error.ForeColor = Color.FromArgb(241, 159, 137);
        Controls.Add(error);
        var tool = AddButton("ClientSetupTool", "SWG SETUP TOOL", new(24, 176, 412, 34), false);
        tool.Enabled = setupAvailable;
        tool.DialogResult = DialogResult.Yes;
        AddLabel(setupAvailable ? "Opens the original SWG settings tool for sound, graphics and controls." : "This folder has no compatible SWG setup tool.",
            new(24, 212, 412, 20), Color.FromArgb(164, 182, 202)).Font = caption;
        var cancel = AddButton("CancelSetup", "CANCEL", new(24, 240, 146, 36), false);
        cancel.DialogResult = DialogResult.Cancel;
        var save = AddButton("SaveResolution", "SAVE", new(290, 240, 146, 36), true);
        save.Click += (_, _) =>
        {
            // An unsupported or unreadable size keeps the dialog open with the allowed range shown.
            if (SelectedResolution is null)
                error.Text = FormattableString.Invariant($"Enter a width and height from {ResolutionConfig.Min} to {ResolutionConfig.Max}, such as 1920 x 1080.");
            else DialogResult = DialogResult.OK;
        };
        AcceptButton = save;
        CancelButton = cancel;
    }

    /// <summary>The size in the box when ResolutionConfig supports it; otherwise null.</summary>
    internal Size? SelectedResolution
    {
        get
        {
            Match match = Typed.Match(sizes.Text);
            if (!match.Success) return null;
            Size size = new(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
            return ResolutionConfig.Supported(size) ? size : null;
        }
    }

    private Label AddLabel(string text, Rectangle bounds, Color color)
    {
        var label = new Label { Text = text, Bounds = bounds, ForeColor = color, BackColor = Color.Transparent };
        Controls.Add(label);
        return label;
    }

    private LauncherButton AddButton(string name, string label, Rectangle bounds, bool primary)
    {
        var button = new LauncherButton(bounds, primary, false) { Name = name, Text = label, AccessibleName = label, Bounds = bounds };
        button.SetScale(1);
        Controls.Add(button);
        return button;
    }

    protected override void Dispose(bool disposing)
    {
        // The fonts go after the controls that use them, which recalculate text while leaving.
        base.Dispose(disposing);
        if (disposing) { body.Dispose(); caption.Dispose(); }
    }
}
