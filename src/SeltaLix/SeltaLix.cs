/*
 * Supports the launcher with stored preferences, progress text, self-tests and state enums.
 * LauncherPreferences keeps two path strings as small files under the user's local application
 * data, refusing bad values and any path that runs through a reparse point. ProgressDisplay turns
 * each LauncherProgress report plus a clock reading in seconds into a percent, a title and a
 * detail line with size, smoothed speed and time left. The test classes drive ProgressDisplay,
 * LatestProgress, ClientSetupForm, ResolutionConfig and LauncherForm, throwing on the first failed
 * check.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Text.Json;
using System.Drawing;
using System.Media;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Windows.Forms;
using AlraLix;

namespace SeltaLix;

internal static class LauncherPreferences
{
    private const string FolderName = "SWGGarteNix-Managed10-Experimental";

    /// <summary>
    /// Recomputed on every access from the current user's local application data folder.
    /// </summary>
    private static string PreferenceDirectory
    {
        get
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData, FolderName);
        }
    }

    internal static string Read()
    {
        return ReadValue("client-folder.txt");
    }

    internal static string ReadCopySource()
    {
        return ReadValue("copy-source.txt");
    }

    internal static bool WriteCopySource(string value)
    {
        return WriteValue("copy-source.txt", value);
    }

    /// <summary>
    /// Returns an empty string when the folder or file is missing, the file is empty or over 4096
    /// bytes, the bytes are not valid UTF-8, the text fails Valid, a reparse point is found, or
    /// anything else throws.
    /// </summary>
    private static string ReadValue(string name)
    {
        try
        {
            var directory = PreferenceDirectory;
            var path = Path.Combine(directory, name);
            if (!Directory.Exists(directory)) return "";
            // The folder chain is checked before the file is touched, so a linked folder is
            // refused first.
            NoLinks(directory);
            if (!File.Exists(path)) return "";
            NoLinks(path);
            using FileStream file = new(
                path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (file.Length <= 0 || file.Length > 4096) return "";
            using StreamReader reader = new(
                file, new UTF8Encoding(false, true), true, 4096);
            string value = reader.ReadToEnd();
            return Valid(value) ? value : "";
        }
        catch
        {
            return "";
        }
    }

    internal static bool Write(string value)
    {
        return WriteValue("client-folder.txt", value);
    }

    /// <summary>
    /// Writes a new temporary file in the same folder, flushes it, then moves it over the target,
    /// so the target holds either the old or the new full content. Returns false for an invalid
    /// value or any exception.
    /// </summary>
    private static bool WriteValue(string name, string value)
    {
        if (!Valid(value)) return false;
        string? temp = null;
        try
        {
            var directory = PreferenceDirectory;
            // Checks the chain above the preference folder before CreateDirectory, so the folder
            // is never created through a link.
            NoLinks(Path.GetDirectoryName(directory) ?? throw new IOException("PREFERENCE_PARENT"));
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
            NoLinks(directory);
            var path = Path.Combine(directory, name);
            if (File.Exists(path)) NoLinks(path);
            // A random name opened with CreateNew fails rather than reusing an existing file.
            temp = Path.Combine(directory, "preference-" + Guid.NewGuid().ToString("N") + ".tmp");
            byte[] bytes = new UTF8Encoding(false, true).GetBytes(value);
            using (FileStream file = new(
                temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(bytes);
                // Flush(true) asks the operating system to write the bytes through to disk before
                // the move.
                file.Flush(true);
            }
            // The folder and target are checked again just before the move, since they could have
            // changed while the temporary file was written.
            NoLinks(directory);
            if (File.Exists(path)) NoLinks(path);
            File.Move(temp, path, true);
            // Cleared so the finally block does not delete the file that now sits at path.
            temp = null;
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Removes the temporary file only when something failed before the move; errors while
            // deleting are ignored.
            if (temp != null) try { File.Delete(temp); } catch { }
        }
    }

    /// <summary>
    /// Accepts 1 to 1023 characters with no control characters that form a fully qualified path,
    /// such as C:\Games\Client. Relative forms like Client or \Client fail.
    /// </summary>
    private static bool Valid(string value)
    {
        if (value.Length == 0 || value.Length > 1023) return false;
        foreach (char character in value) if (char.IsControl(character)) return false;
        return Path.IsPathFullyQualified(value);
    }

    /// <summary>
    /// Walks from the full path up through each parent to the root and throws if any of them
    /// carries the ReparsePoint attribute, which symbolic links and junctions have. GetAttributes
    /// also throws for a missing entry, and callers treat that as failure.
    /// </summary>
    private static void NoLinks(string path)
    {
        for (string? current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
        {
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("PREFERENCE_LINK_REFUSED");
        }
    }
}

internal sealed class ProgressDisplay
{
    /// <summary>
    /// The previous speed sample, also used to spot a change of phase or file, or a drop in bytes.
    /// </summary>
    private long lastDone;
    private int lastItem;
    private LauncherPhase lastPhase;

    internal LauncherPhase Phase { get; private set; }
    internal long Done { get; private set; }
    internal long Total { get; private set; }
    internal int Item { get; private set; }
    internal int Items { get; private set; }
    internal double BytesPerSecond { get; private set; }
    /// <summary>
    /// Null while the total is unknown, otherwise done/total as a truncated 0–100. For example,
    /// 500000 of 1000000 gives 50.
    /// </summary>
    internal int? Percent => Total <= 0
        ? null
        : (int)Math.Clamp((double)Done / Total * 100d, 0d, 100d);

    /// <summary>
    /// lastTime -1 makes the next Update start a fresh speed sample.
    /// </summary>
    internal void Reset()
    {
        Phase = LauncherPhase.Checking;
        Done = Total = 0;
        Item = Items = 0;
        BytesPerSecond = 0d;
        lastTime = -1d;
        lastDone = 0;
        lastItem = 0;
    }

    internal void Update(LauncherProgress update, double seconds)
    {
        Phase = update.Phase;
        // Per-phase figures win when they are not negative; otherwise the overall figures are
        // used, and negatives become 0.
        Done = Math.Max(0, update.PhaseDone >= 0 ? update.PhaseDone : update.Done);
        Total = Math.Max(0, update.PhaseTotal >= 0 ? update.PhaseTotal : update.Total);
        // Done is capped at Total only when Total is known.
        if (Total > 0) Done = Math.Min(Done, Total);
        Item = update.Item;
        Items = update.Items;
        // Speed restarts at zero outside downloading, on the first sample, on a new phase or file,
        // or when bytes go backwards, as in a retry.
        if (Phase != LauncherPhase.Downloading || lastTime < 0 ||
            lastPhase != Phase || lastItem != Item || Done < lastDone)
        {
            BytesPerSecond = 0d;
            lastTime = seconds;
            lastDone = Done;
        }
        else if (seconds - lastTime >= 0.2)
        {
            // Runs only once at least 0.2 s has passed, so short gaps don't make the rate jumpy.
            // The first rate is taken as is; later ones blend 60% old with 40% new, so 500000 then
            // 1000000 B/s gives 700000.
            double instant = (Done - lastDone) / (seconds - lastTime);
            BytesPerSecond = BytesPerSecond == 0
                ? instant : 0.6 * BytesPerSecond + 0.4 * instant;
            lastTime = seconds;
            lastDone = Done;
        }
        lastPhase = Phase;
        lastItem = Item;
    }

    /// <summary>
    /// Verifying and other phases show the caller's fallback text; the file counter appears only
    /// when there is more than one item.
    /// </summary>
    internal string Title(string fallback)
    {
        return Phase switch
        {
            LauncherPhase.Downloading =>
                Items > 1 ? $"Downloading update — file {Item} of {Items}" : "Downloading update",
            LauncherPhase.Verifying => fallback,
            LauncherPhase.Applying => "Applying update",
            LauncherPhase.Starting => "Starting game",
            _ => fallback,
        };
    }

    internal string Detail
    {
        get
        {
            // Without a known total only a fixed message is shown.
            if (Total <= 0)
                return Phase == LauncherPhase.Applying ? "Finishing the update..." : "Please keep the launcher open.";
            // Decimal megabytes with one decimal, so 500000 of 1000000 bytes shows 0.5 MB / 1.0
            // MB.
            string text = $"{Done / 1000000.0:0.0} MB / {Total / 1000000.0:0.0} MB";
            if (Phase == LauncherPhase.Downloading && BytesPerSecond > 0)
            {
                text += $"  |  {BytesPerSecond / 1000000.0:0.0} MB/s";
                // Remaining bytes divided by speed, rounded up, capped at 86400 and at least 1.
                // For example, 500000 left at 500000 B/s shows 1s left.
                double remaining = (Total - Done) / BytesPerSecond;
                if (remaining > 0 && double.IsFinite(remaining))
                    text += $"  |  {Math.Max(1, (int)Math.Ceiling(Math.Min(remaining, 86400.0)))}s left";
            }
            return text;
        }
    }

    /// <summary>
    /// -1 means no speed sample has been taken yet.
    /// </summary>
    private double lastTime = -1d;
}

/// <summary>
/// Feeds a fixed sequence of reports through ProgressDisplay and LatestProgress and prints PASS
/// only if every check holds.
/// </summary>
internal static class ProgressDisplayTests
{
    private static void Need(bool yes)
    {
        if (!yes) throw new Exception("PROGRESS_DISPLAY_TEST_FAILED");
    }

    internal static void Run()
    {
        ProgressDisplay display = new();
        display.Update(new LauncherProgress("Checking", 0, 0), 0);
        Need(display.Percent is null);
        display.Update(Downloading(0, 1), 0);
        Need(display.Percent == 0 && display.BytesPerSecond == 0);
        display.Update(Downloading(500_000, 1), 1);
        Need(display.Percent == 50 && Math.Abs(display.BytesPerSecond - 500000) < 1 &&
             display.Detail.Contains("MB/s") && display.Title("").Contains("1 of 2"));
        display.Update(Downloading(1_000_000, 1), 2);
        Need(display.Percent == 100);
        // Moving to file 2 resets the speed and shows that file's own 0%.
        display.Update(Downloading(0, 2), 3);
        Need(display.Percent == 0 && display.BytesPerSecond == 0);
        display.Update(Downloading(500_000, 2), 4);
        // Bytes falling from 500000 to 0 on the same file count as a restart.
        display.Update(Downloading(0, 2), 5);
        Need(display.Percent == 0 && display.BytesPerSecond == 0);
        // 2000000 against a 1000000 total is capped, giving 100%.
        display.Update(Downloading(2_000_000, 1), 6);
        Need(display.Percent == 100);
        display.Update(new LauncherProgress("Applying", 0, 0) { Phase = LauncherPhase.Applying }, 7);
        Need(display.Percent is null && display.BytesPerSecond == 0);
        display.Update(new LauncherProgress("Verifying file: base.tre", 10, 20) { Phase = LauncherPhase.Verifying }, 8);
        Need(display.Percent == 50 && display.Title("Verifying file: base.tre") == "Verifying file: base.tre" &&
             !display.Detail.Contains("MB/s"));
        display.Reset();
        Need(display.Percent is null && display.BytesPerSecond == 0);

        // After ten thousand reports only the last one can be taken, tagged with operation 71, and
        // a second Take returns null.
        LatestProgress latest = new(71);
        for (int i = 0; i < 10_000; i++) latest.Report(Downloading(i));
        LatestProgress.Update? drained = latest.Take();
        Need(drained is not null && drained.Operation == 71 && drained.Value.PhaseDone == 9999 &&
             latest.Take() is null);
        Console.WriteLine("PASS phase progress: real per-file 0/50/100%, unknown-total spinner, speed/ETA, retry/file reset, bounded latest-only UI queue");
    }

    /// <summary>
    /// Per-file figures are out of 1000000 for one of two items, while the overall figures are
    /// offset to 100000000 of 200000000 so a test can tell which pair was used.
    /// </summary>
    internal static LauncherProgress Downloading(long done, int item = 1)
    {
        return new LauncherProgress("Downloading", 100_000_000 + done, 200_000_000)
        {
            Phase = LauncherPhase.Downloading,
            PhaseDone = done,
            PhaseTotal = 1_000_000,
            Item = item,
            Items = 2
        };
    }
}

internal static class ResolutionTests
{
    private static void Check(bool valid)
    {
        if (!valid) throw new InvalidOperationException("RESOLUTION_PICKER_TEST_FAILED");
    }

    internal static void Run()
    {
        // saved is the starting selection, huge is what the DesktopSize button picks, and custom
        // is reachable only by typing.
        Size saved = new(1366, 768), huge = new(3440, 1440), custom = new(2016, 1134);
        using (ClientSetupForm form = new(saved, huge,
            new[] { saved, huge }, true))
        {
            form.Show();
            var combo = (ComboBox)form.Controls.Find("GameResolution", true).Single();
            var save = (Button)form.Controls.Find("SaveResolution", true).Single();
            var native = (Button)form.Controls.Find("DesktopSize", true).Single();
            Check(form.SelectedResolution == saved && combo.Items.Count >= 30);
            foreach (Size size in new[] { saved, new Size(1920, 1080), new Size(2560, 1440), huge, new Size(3840, 2160) })
            {
                combo.SelectedItem = ResolutionConfig.Format(size);
                Check(form.SelectedResolution == size);
            }
            // A rejected size keeps the dialog open and clears the selection.
            combo.Text = "100x99999";
            save.PerformClick();
            Check(form.DialogResult != DialogResult.OK && form.SelectedResolution == null);
            native.PerformClick();
            Check(form.SelectedResolution == huge);
            // Spaces around the x are accepted.
            combo.Text = "2016 x 1134";
            save.PerformClick();
            Check(form.DialogResult == DialogResult.OK && form.SelectedResolution == custom);
            form.Close();
        }
        byte[] original = Encoding.ASCII.GetBytes(
            "# graphics\r\n[Other]\r\nscreenWidth=123\r\n" +
            "[ClientGraphics]\r\n\tscreenWIDTH = 800  \r\n" +
            "[ClientGraphics]\r\nwindowed=1\r\n[ClientAudio]\r\nsoundProvider=\"Windows Speaker Configuration\"\r\n");
        // The expected text shows keys matched case-insensitively only inside [ClientGraphics],
        // surrounding whitespace kept, the [Other] screenWidth left alone, and the missing
        // screenHeight added at the end of the last [ClientGraphics] section.
        byte[] updated = ResolutionConfig.Set(original, saved);
        Check(ResolutionConfig.Read(updated) == saved &&
            Encoding.ASCII.GetString(updated) ==
                "# graphics\r\n[Other]\r\nscreenWidth=123\r\n" +
                "[ClientGraphics]\r\n\tscreenWIDTH = 1366  \r\n" +
                "[ClientGraphics]\r\nwindowed=1\r\nscreenHeight=768\r\n" +
                "[ClientAudio]\r\nsoundProvider=\"Windows Speaker Configuration\"\r\n");
        // Setting the same size again leaves the bytes unchanged.
        Check(ResolutionConfig.Set(updated, saved).AsSpan().SequenceEqual(updated));
        string text = "[ClientAudio]\nsoundProvider=\"foo\"";
        var added = ResolutionConfig.Set(Encoding.ASCII.GetBytes(text), custom);
        // With no [ClientGraphics] section one is appended, ending the unterminated last line
        // first and using its \n line ending.
        Check(Encoding.ASCII.GetString(added) == text + "\n[ClientGraphics]\nscreenWidth=2016\nscreenHeight=1134\n");
        // An empty file also gains a section that reads back as the size.
        Check(ResolutionConfig.Read(ResolutionConfig.Set([], huge)) == huge);
        // A UTF-8 byte order mark and bytes outside ASCII are kept, and the first header is still seen.
        Check(ResolutionConfig.Set(Encoding.UTF8.GetBytes("\uFEFF[ClientGraphics]\n# Auflösung\nscreenWidth=800\n"), saved).AsSpan()
            .SequenceEqual(Encoding.UTF8.GetBytes("\uFEFF[ClientGraphics]\n# Auflösung\nscreenWidth=1366\nscreenHeight=768\n")));
        Console.WriteLine("PASS Windows resolution picker: native controls select laptop, HD, QHD, ultrawide, 4K, desktop and custom sizes; invalid input stays in the dialog");
    }
}

/// <summary>
/// Runs the resolution tests, then shows a LauncherForm and calls its test hooks for initial
/// layout, progress and server status.
/// </summary>
internal static class UiSelfTests
{
    internal static void Run()
    {
        ResolutionTests.Run();
        using LauncherForm form = new(false, false);
        form.Show();
        form.CheckInitialUiForTests();
        form.CaptureProgressForTests();
        form.CaptureServerStatusForTests();
        form.Close();
    }
}

public enum LauncherKind
{
    Unknown,
    Install,
    Update,
    Play,
    Blocked,
}

public enum LauncherPhase
{
    Checking,
    Verifying,
    Downloading,
    Applying,
    Starting,
}

internal enum ServerAvailability
{
    Checking,
    Online,
    Offline,
    Unavailable,
}
