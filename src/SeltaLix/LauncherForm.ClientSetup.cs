using System.Drawing;
using System.Windows.Forms;
using AlraLix;

namespace SeltaLix;

internal sealed partial class LauncherForm
{
    /// <summary>
    /// CLIENT SETUP: shows the resolution dialog for the selected folder. SAVE runs the Resolution
    /// action with the chosen size and the setup tool button runs the Setup action; both go through
    /// ExecuteAsync, which admits the folder again. A saved size that cannot be read (no
    /// options.cfg yet, or a folder the path rules refuse) starts the dialog at the desktop size.
    /// </summary>
    private async Task OpenClientSetupAsync()
    {
        if (busy || selected.Length == 0) return;
        Size desktop = Screen.FromControl(this).Bounds.Size;
        Size? saved = null;
        bool setupAvailable = false;
        try
        {
            saved = ResolutionConfig.ReadFolder(selected);
            setupAvailable = LaunchSafety.SetupAvailable(Path.Combine(selected, LaunchSafety.SetupName));
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or UnauthorizedAccessException) { }
        Size? chosen;
        DialogResult result;
        using (var dialog = new ClientSetupForm(saved ?? desktop, desktop, Screen.AllScreens.Select(screen => screen.Bounds.Size), setupAvailable))
        {
            result = dialog.ShowDialog(this);
            chosen = dialog.SelectedResolution;
        }
        if (result == DialogResult.OK && chosen is Size size) await ExecuteAsync(LauncherAction.Resolution, resolution: size);
        else if (result == DialogResult.Yes) await ExecuteAsync(LauncherAction.Setup);
    }
}
