/*
 * Runs a borderless, resizable launcher window that draws its own frame, lets the user pick or
 * type a client folder, and runs background operations on that folder. Every layout is written in
 * a fixed 1120×660 design space: PlaceControls scales the real controls to the client size, and
 * OnPaint scales its drawing the same way. Button clicks go through ActAsync, which either
 * switches the view (the modal number) or calls ExecuteAsync. ExecuteAsync owns the busy flag,
 * runs one Controller call on a worker thread, and reads its progress through a timer-driven
 * drain. It then turns the result or failure into the next state, status text or message view. If
 * the user closes the window during an operation, closing waits until that operation ends.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SeltaLix;

internal sealed partial class LauncherForm : Form
{
    /// <summary>
    /// Width of the coordinate space that every Rectangle in this form is written in; the scale
    /// factors are the client width divided by this value.
    /// </summary>
    private const int DesignWidth = 1120;
    /// <summary>
    /// Height of the design space. The artwork fills the top 630 units and a 30-unit strip sits
    /// below it.
    /// </summary>
    private const int DesignHeight = 660;
    private static readonly Color White = Color.FromArgb(235, 237, 229);
    private static readonly Color Muted = Color.FromArgb(164, 182, 202);
    private static readonly Color Gold = Color.FromArgb(210, 186, 122);
    private static readonly Color Edge = Color.FromArgb(67, 89, 119);
    private const string Guide = "https://game-portal.example/#getting-started";
    private const string News =
        "GarteNix has a launcher!\r\n\r\nWelcome to this new phase of the alpha. I hope you enjoy your time here, and if you have any suggestions or bug reports, please let us know on Discord!";
    /// <summary>
    /// Work that ExecuteAsync can run. Each value except CreateCopy maps to one Controller call,
    /// and CreateCopy becomes Inspect once the copy is made.
    /// </summary>
    private enum LauncherAction { Repair, CreateCopy, Inspect, InstallOrUpdate, Play, Setup, Resolution, Restore }

    private readonly Image artwork;
    /// <summary>
    /// Painting fonts, indexed by TextAt's font argument. Sizes are 11, 13, 15, 16, 22 and 26
    /// pixels, bold except indexes 1 and 2.
    /// </summary>
    private readonly Font[] fonts = new Font[6];
    /// <summary>
    /// Buttons keyed by their action id. RefreshMode decides visibility by id, and ActAsync
    /// dispatches on the same ids.
    /// </summary>
    private readonly Dictionary<int, LauncherButton> buttons = new();
    private readonly TextBox folder = new();
    private readonly TextBox news = new();
    /// <summary>
    /// Fires every 100 ms. It advances the indeterminate bar and pulls the latest worker progress
    /// onto the UI thread.
    /// </summary>
    private readonly System.Windows.Forms.Timer animation = new() { Interval = 100 };
    private readonly System.Windows.Forms.Timer serverRefresh = new() { Interval = 30_000 };
    /// <summary>
    /// Cancelled on close or dispose. Every server poll uses its token, and this is how late poll
    /// results are told apart from real failures.
    /// </summary>
    private readonly CancellationTokenSource serverLifetime = new();
    private readonly ServerStatusPoller serverPoller;
    private readonly bool monitorServer;
    /// <summary>
    /// Only changes the colour and label of the server panel. It never affects state or MainAction.
    /// </summary>
    private ServerAvailability serverAvailability;
    private bool serverResourcesDisposed;
    /// <summary>
    /// Full path of the chosen client folder, or empty when none is chosen. An empty value sends
    /// most actions to the folder view instead of running anything.
    /// </summary>
    private string selected = "";
    private string status = "Select one client folder. PLAY requires verified activation.";
    private string dialogTitle = "";
    private string dialogBody = "";
    private string folderError = "";
    private string errorDetails = "";
    private readonly bool rememberFolder;
    /// <summary>
    /// Together with repairProblem, decides whether button 14 shows in the message view and what it
    /// does when clicked.
    /// </summary>
    private bool offerCopy;
    private AlraLix.StockProblem? repairProblem;
    /// <summary>
    /// Result of the last operation. Unknown while an operation runs or before the first
    /// inspection, which leaves the main button without an action.
    /// </summary>
    private LauncherState state = new() { Kind = LauncherKind.Unknown };
    /// <summary>
    /// Token source for the running operation, kept so that a close request can cancel it. Null
    /// when the form is idle.
    /// </summary>
    private CancellationTokenSource? operationCancellation;
    /// <summary>
    /// True from the start of ExecuteAsync until its finally block. While set, only the close,
    /// minimize and guide buttons respond.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set when a close request arrives during an operation. Later progress, dialogs and server
    /// results are ignored, and the form closes once the operation ends.
    /// </summary>
    private bool closePending;
    /// <summary>
    /// Lets the second Close call, made by ExecuteAsync after the operation ends, pass
    /// OnClosingSafely.
    /// </summary>
    private bool allowClose;
    /// <summary>
    /// Current view: 0 main, 1 folder entry, 2 message, 3 confirmation, 4 copy destination. Starts
    /// at the folder view until a saved folder is restored.
    /// </summary>
    private int modal = 1;
    private const int CopyDestinationModal = 4;
    /// <summary>
    /// Tick counter that drives the moving block of the indeterminate progress bar.
    /// </summary>
    private int pulse;
    /// <summary>
    /// One instance is passed to every Controller this form creates, so its contents outlive single
    /// operations until CreateCopy clears them.
    /// </summary>
    private readonly Controller.ReadySession readySession = new();
    private readonly ProgressDisplay display = new();
    private readonly Stopwatch progressClock = new();
    /// <summary>
    /// Increases by one for each ExecuteAsync run. A progress report from an earlier run carries an
    /// older number, and DrainProgress drops it.
    /// </summary>
    private int operationNumber;
    private long transferred;
    private long transferTotal;
    /// <summary>
    /// Progress sink of the running operation. Workers report into it, and DrainProgress takes from
    /// it on the UI thread.
    /// </summary>
    private LatestProgress? activeProgress;
    /// <summary>
    /// Fonts created by SetFont for the text boxes, kept so that they can be reused when the size
    /// is unchanged and disposed with the form.
    /// </summary>
    private Font? folderFont;
    private Font? newsFont;
    /// <summary>
    /// Action held back by the confirmation view until CONFIRM (21) runs it.
    /// </summary>
    private LauncherAction pending;

    internal LauncherForm(bool loadPreferences = true, bool monitorServer = true)
    {
        // With false, no saved folder is read or written, which test runs rely on.
        rememberFolder = loadPreferences;
        this.monitorServer = monitorServer;
        serverPoller = new ServerStatusPoller(null);
        Text = "GarteNix - Launcher";
        Name = "GarteNixManagedLauncher";
        FormBorderStyle = FormBorderStyle.None;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(DesignWidth, DesignHeight);
        MinimumSize = new Size(840, 495);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(3, 10, 22);
        DoubleBuffered = true;
        KeyPreview = true;
        // The stream image is copied into a new Bitmap, because an image loaded from a stream
        // needs that stream to stay open. The copy lets both using blocks close the stream now.
        using (Stream art = Resource("SeltaLix.Background.png")) using (Image source = Image.FromStream(art)) artwork = new Bitmap(source);
        using (Stream icon = Resource("SeltaLix.Icon.ico")) Icon = new Icon(icon);
        int[] sizes = [11, 13, 15, 16, 22, 26];
        // Font i is sized sizes[i]. For example, index 4 is 22 px bold, which the views use for
        // titles.
        for (int i = 0; i < fonts.Length; i++) fonts[i] = new Font("Segoe UI", sizes[i], i == 0 || i >= 3 ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);

        folder.Name = "ClientFolderPath";
        folder.AccessibleName = "Client folder path";
        folder.BorderStyle = BorderStyle.None;
        folder.BackColor = Color.FromArgb(5, 14, 29);
        folder.ForeColor = White;
        // Keeps the typed path within 1023 characters.
        folder.MaxLength = 1023;
        folder.TabIndex = 0;
        // Any edit clears the previous validation message, so a stale error never stays next to
        // new text.
        folder.TextChanged += (_, _) =>
        {
            folderError = "";
            Invalidate();
        };
        folder.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Stops the Enter key from reaching the single-line box, which would otherwise
                // beep. The folder is then submitted as with SAVE.
                e.SuppressKeyPress = true;
                _ = ConfirmFolderAsync();
            }
        };
        Controls.Add(folder);
        news.Name = "LauncherNews";
        news.AccessibleName = "News and updates";
        news.ReadOnly = true;
        news.Multiline = true;
        news.ScrollBars = ScrollBars.Vertical;
        news.BorderStyle = BorderStyle.None;
        news.BackColor = Color.FromArgb(9, 23, 44);
        news.ForeColor = White;
        news.Text = News;
        news.TabIndex = 0;
        Controls.Add(news);

        // Window controls. They are visible in every view and stay enabled while busy.
        AddButton(90, "×", new Rectangle(1070, 0, 50, 30), flat: true);
        // The minimize button's left edge at 1028 is also where WndProc's drag strip ends.
        AddButton(91, "−", new Rectangle(1028, 0, 42, 30), flat: true);
        // Primary view (controls are placed in this order during keyboard focus).
        AddButton(2, "PLAYER GUIDE >", new Rectangle(926, 145, 146, 26), flat: true);
        AddButton(4, "Choose folder", new Rectangle(704, 538, 106, 26), flat: true);
        AddButton(6, "INSTALL", new Rectangle(892, 548, 180, 48), primary: true);
        AddButton(20, "RESTORE CONFIG", new Rectangle(892, 232, 180, 34));
        AddButton(24, "CLIENT SETUP", new Rectangle(892, 274, 180, 34));
        // Add-client view.
        AddButton(10, "BROWSE...", new(721, 390, 136, 38));
        AddButton(11, "SAVE", new(711, 487, 146, 36), primary: true);
        // Message view.
        AddButton(12, "CANCEL", new Rectangle(263, 487, 220, 36));
        // Shares the CANCEL slot's position. RefreshMode never shows buttons 12 and 14 in the same
        // view.
        AddButton(14, "CREATE GAME COPY", new Rectangle(263, 487, 158, 36));
        AddButton(15, "COPY DETAILS", new Rectangle(440, 487, 125, 36));
        AddButton(13, "GOT IT", new Rectangle(711, 487, 146, 36), primary: true);
        AddButton(21, "CONFIRM", new Rectangle(711, 487, 146, 36), primary: true);
        AddButton(22, "CANCEL", new Rectangle(263, 487, 146, 36));
        // A restored folder skips the folder view and starts on the main view. The Shown handler
        // then inspects the folder.
        if (loadPreferences)
        {
            selected = LauncherPreferences.Read();
            if (selected.Length != 0)
            {
                modal = 0;
                status = "Client folder restored. Checking verified state...";
            }
        }
        folder.Text = selected;
        // The repaint is limited to busy periods, the only time the bar or status changes from
        // tick to tick.
        animation.Tick += (_, _) =>
        {
            pulse++;
            DrainProgress();
            if (busy) Invalidate();
        };
        animation.Start();
        // Refreshes the server panel every 30 seconds after Shown starts the timer.
        serverRefresh.Tick += async (_, _) => await RefreshServerStatusAsync();
        FormClosing += OnClosingSafely;
        Shown += async (_, _) =>
        {
            // Shrinks the window to fit the screen's working area with a 16-pixel margin on each
            // side. For example, a 1000×700 working area gives fit = min(968/1120, 668/660) ≈
            // 0.864, so the client becomes 967×570.
            Rectangle work = Screen.FromControl(this).WorkingArea;
            float fit = Math.Min(1f, Math.Min((work.Width - 32f) / DesignWidth, (work.Height - 32f) / DesignHeight));
            // Below 0.75 the window keeps its design size rather than shrinking further.
            if (fit < 1 && fit >= 0.75f) ClientSize = new((int)(DesignWidth * fit), (int)(DesignHeight * fit));
            PlaceControls();
            RefreshMode();
            if (this.monitorServer)
            {
                serverRefresh.Start();
                _ = RefreshServerStatusAsync();
            }
            // Runs after layout and the first server poll start, so the restored folder's state
            // appears without a click.
            if (selected.Length != 0) await ExecuteAsync(LauncherAction.Inspect);
        };
        // Lays out and configures controls before the window is shown, so the first paint already
        // matches the starting view.
        PlaceControls();
        RefreshMode();
    }

    /// <summary>
    /// Expects a form built with loadPreferences false. It drives the views by calling ActAsync
    /// directly, throws a coded InvalidOperationException on the first mismatch, and saves PNG
    /// captures beside the executable.
    /// </summary>
    internal void CheckInitialUiForTests()
    {
        if (selected.Length != 0 || busy || modal != 1 || state.Kind != LauncherKind.Unknown || rememberFolder) throw new InvalidOperationException("UI_INITIAL_STATE");
        // 15 is the number of AddButton calls in the constructor, so adding or removing a button
        // means updating this check.
        if (buttons.Count != 15 || !folder.Visible || news.Visible || buttons[6].Visible || !buttons[11].Visible) throw new InvalidOperationException("UI_INITIAL_CONTROLS");
        // Folder view validation: each refused path keeps the view open with its own message.
        foreach (var (typed, error) in new[] { ("", "Choose a folder or enter its path first."), (@"\\server\share\client", "Choose a local client folder using its full drive path."), (@"C:\GarteNix-missing-" + Guid.NewGuid().ToString("N"), "That folder could not be found. Check the path and try again.") })
        {
            // On platforms whose separator is not a backslash the drive path can never be found
            // missing in the same way, so only that case is skipped.
            if (typed.StartsWith("C:", StringComparison.Ordinal) && Path.DirectorySeparatorChar != '\\') { Console.WriteLine("SKIP folder view validation: a missing folder needs a Windows drive path"); continue; }
            // ActAsync(11) is SAVE, which runs ConfirmFolderAsync. It is run to completion
            // synchronously so that the checks below see its result.
            folder.Text = typed; ActAsync(11).GetAwaiter().GetResult();
            if (folderError != error || modal != 1 || selected.Length != 0) throw new InvalidOperationException("UI_FOLDER_VALIDATION");
        }
        folder.Text = "";
        Console.WriteLine("PASS folder view validation: each refused path keeps the folder view open with its message");
        SetCaptureSizeForTests();
        LauncherState savedState = state;
        bool savedBusy = busy;
        using (var capture = new Bitmap(ClientSize.Width, ClientSize.Height)) { DrawToBitmap(capture, ClientRectangle); capture.Save(Path.Combine(AppContext.BaseDirectory, "ui-test-folder.png"), ImageFormat.Png); }
        // Minimum-size geometry smoke test: every fixed design control remains in the
        // resizable client area and addressable with primary, Browse, and message actions.
        ClientSize = new(840, 495);
        PlaceControls();
        using (var minCapture = new Bitmap(ClientSize.Width, ClientSize.Height)) DrawToBitmap(minCapture, ClientRectangle);
        if (folder.Bounds.Width <= 0 || buttons[11].Bounds.Right > ClientSize.Width) throw new InvalidOperationException("UI_SCALE_BOUNDS");

        // Offline game-copy destination smoke test.
        SetCaptureSizeForTests();
        // canCopy true makes button 14 offer the copy destination view.
        ShowInfo("Choose a writable game folder", "Choose a destination.", "", canCopy: true);
        ActAsync(14).GetAwaiter().GetResult();
        if (modal != CopyDestinationModal || folder.Text != WritableClientCopy.Destination
            || !folder.Visible || !buttons[10].Visible || !buttons[11].Visible || !buttons[12].Visible
            || buttons[11].Text != "COPY GAME" || buttons[6].Visible) throw new InvalidOperationException("UI_COPY_DESTINATION");
        // Cancel from the copy destination view returns to the message view with its recovery
        // buttons, not to the main view.
        ActAsync(12).GetAwaiter().GetResult();
        if (modal != 2 || !buttons[14].Visible) throw new InvalidOperationException("UI_COPY_DESTINATION_CANCEL");
        Console.WriteLine("PASS game copy destination UI: editable default path, Browse, and cancel to recovery");
        SetModal(0);
        using (var capture = new Bitmap(ClientSize.Width, ClientSize.Height)) { DrawToBitmap(capture, ClientRectangle); capture.Save(Path.Combine(AppContext.BaseDirectory, "ui-test-main.png"), ImageFormat.Png); }
        // The checks below replace state and busy directly; the finally block puts them back and
        // returns to the folder view.
        try
        {
            // Public launcher messaging must not expose activation as an install/update button.
            foreach (var kind in new[] { LauncherKind.Install, LauncherKind.Update })
            {
                state = new() { Kind = kind, ActivationPending = true };
                RefreshMode();
                if (buttons[6].Text != "RESUME" || !buttons[6].Enabled || MainAction() != LauncherAction.InstallOrUpdate) throw new InvalidOperationException("UI_RESUME_STATE");
            }
            // A failed activation must never retain a usable PLAY action.
            state = new() { Kind = LauncherKind.Play, ActivationPending = true };
            RefreshMode();
            if (buttons[6].Text != "RESUME" || MainAction() == LauncherAction.Play) throw new InvalidOperationException("UI_RESUME_PLAY_GUARD");
            state = new() { Kind = LauncherKind.Play };
            RefreshMode();
            if (buttons[6].Text != "PLAY" || MainAction() != LauncherAction.Play) throw new InvalidOperationException("UI_VERIFIED_PLAY_STATE");
            // A stopped/blocked operation must be retried before another state-changing action.
            state = new() { Kind = LauncherKind.Blocked };
            RefreshMode();
            if (buttons[6].Text != "RETRY" || !buttons[6].Enabled || MainAction() != LauncherAction.Inspect) throw new InvalidOperationException("UI_RETRY_INSPECT_STATE");
            ShowInfo("Choose a writable game folder", "Windows denied access", "Inspect and denied path", canCopy: true);
            if (!buttons[14].Visible || !buttons[15].Visible || buttons[6].Visible) throw new InvalidOperationException("UI_COPY_RECOVERY_ACTIONS");
            ShowInfo("Information", "Test message");
            if (buttons[14].Visible || buttons[15].Visible) throw new InvalidOperationException("UI_COPY_STALE");
            SetModal(0);
            // Each state is checked with busy set, to confirm that busy overrides the label and
            // disables every state-changing control.
            foreach (var busyState in new LauncherState[] { new() { Kind = LauncherKind.Blocked }, new() { Kind = LauncherKind.Install, ActivationPending = true }, new() { Kind = LauncherKind.Play } })
            {
                state = busyState;
                busy = true;
                RefreshMode();
                if (buttons[6].Text != "WORKING..." || buttons[6].Enabled || buttons[4].Enabled || buttons[20].Enabled || buttons[24].Enabled || folder.Enabled) throw new InvalidOperationException("UI_BUSY_ACTION_GUARDS");
                if (!buttons[90].Enabled || !buttons[91].Enabled || !buttons[2].Enabled) throw new InvalidOperationException("UI_BUSY_WINDOW_CONTROLS");
                busy = false;
            }
        }
        finally { busy = savedBusy; state = savedState; SetModal(1); }
    }

    /// <summary>
    /// Sizes the client to fit both the working area and the largest window Windows allows, then
    /// records the resulting geometry in ui-test-geometry.txt. It throws if the fit would fall
    /// below 0.75 or the close or main button would be clipped.
    /// </summary>
    private void SetCaptureSizeForTests()
    {
        Rectangle work = Screen.FromControl(this).WorkingArea;
        Size maximum = SystemInformation.MaxWindowTrackSize;
        float fit = Math.Min(1f, Math.Min(Math.Min(work.Width - 32, maximum.Width) / (float)DesignWidth, Math.Min(work.Height - 32, maximum.Height) / (float)DesignHeight));
        if (fit < 0.75f) throw new InvalidOperationException("UI_TEST_DESKTOP_TOO_SMALL");
        ClientSize = new((int)(DesignWidth * fit), (int)(DesignHeight * fit));
        PlaceControls();
        // The form has no border, so its outer size must equal its client size, or captures would
        // be cut off.
        if (Width != ClientSize.Width || Height != ClientSize.Height || buttons[90].Right > Width || buttons[6].Right > Width) throw new InvalidOperationException("UI_TEST_CAPTURE_CLIPPED");
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "ui-test-geometry.txt"), $"Bounds={Bounds}; ClientSize={ClientSize}; ClientRectangle={ClientRectangle}; " +
            $"WorkingArea={work}; MaxWindowTrackSize={maximum}; CloseButton={buttons[90].Bounds}; MainButton={buttons[6].Bounds}");
    }

    /// <summary>
    /// Feeds the display two download reports, 0 and then 37,000,000 of 74,000,000 bytes, and
    /// expects 50%. It then saves a crop of the progress area and checks that a report from an
    /// older run is ignored.
    /// </summary>
    internal void CaptureProgressForTests()
    {
        bool savedBusy = busy;
        try
        {
            SetModal(0);
            busy = true;
            display.Reset();
            display.Update(new("Downloading update...", 0, 74_000_000) { Phase = LauncherPhase.Downloading, PhaseDone = 0, PhaseTotal = 74_000_000, Item = 1, Items = 2 }, 0);
            display.Update(new("Downloading update...", 37_000_000, 74_000_000) { Phase = LauncherPhase.Downloading, PhaseDone = 37_000_000, PhaseTotal = 74_000_000, Item = 1, Items = 2 }, 5);
            status = display.Title("");
            transferred = display.Done;
            transferTotal = display.Total;
            RefreshMode();
            if (display.Percent != 50 || buttons[6].Enabled) throw new InvalidOperationException("UI_PROGRESS_GUARD");
            using (var progress = new Bitmap(ClientSize.Width, ClientSize.Height))
            {
                DrawToBitmap(progress, ClientRectangle);
                float sx = ClientSize.Width / (float)DesignWidth, sy = ClientSize.Height / (float)DesignHeight;
                // The crop rectangle is in design units (40, 565, 785×80), scaled the same way as
                // the controls, and covers the status line, the percentage and the bar.
                using (var region = progress.Clone(new((int)(40f * sx), (int)(565f * sy), (int)(785f * sx), (int)(80f * sy)), progress.PixelFormat))
                    region.Save(Path.Combine(AppContext.BaseDirectory, "ui-test-progress.png"), ImageFormat.Png);
            }
            // A late worker update from an earlier run must not rewrite a new run's status.
            operationNumber = 2;
            activeProgress = new(1);
            activeProgress.Report(new("stale", 0, 1));
            DrainProgress();
            if (status != display.Title("")) throw new InvalidOperationException("UI_STALE_PROGRESS");
        }
        finally { busy = savedBusy; activeProgress = null; display.Reset(); SetModal(1); }
    }

    /// <summary>
    /// Missing embedded resources fail at construction with the resource name in the message rather
    /// than as a null stream.
    /// </summary>
    private static Stream Resource(string name) => Assembly.GetExecutingAssembly().GetManifestResourceStream(name) ?? throw new InvalidOperationException("LAUNCHER_RESOURCE_MISSING: " + name);

    private void AddButton(int id, string label, Rectangle design, bool primary = false, bool flat = false)
    {
        // The design rectangle is stored on the button so that PlaceControls can rescale it on
        // every resize.
        var button = new LauncherButton(design, primary, flat)
        {
            Text = label,
            Name = "Action" + id,
            AccessibleName = label,
            TabIndex = buttons.Count + 1,
        };
        // Every button goes through ActAsync with its id. Awaiting inside the async lambda keeps
        // failures on the UI thread.
        button.Click += async (_, _) => await ActAsync(id);
        buttons.Add(id, button);
        Controls.Add(button);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        PlaceControls();
        Invalidate();
    }

    private void PlaceControls()
    {
        // A minimized window can report a zero size, and scaling to it would collapse every
        // control.
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
        float sx = ClientSize.Width / (float)DesignWidth;
        float sy = ClientSize.Height / (float)DesignHeight;
        // Positions are truncated and sizes kept at 1 or more. At 840×495 both factors are 0.75,
        // so the main button (892, 548, 180, 48) becomes (669, 411, 135, 36).
        Rectangle Scale(Rectangle r) => new((int)(r.X * sx), (int)(r.Y * sy),
            Math.Max(1, (int)(r.Width * sx)), Math.Max(1, (int)(r.Height * sy)));
        foreach (LauncherButton button in buttons.Values)
        {
            button.Bounds = Scale(button.Design);
            // The smaller factor keeps button text in proportion when the window is stretched more
            // in one direction than the other.
            button.SetScale(Math.Min(sx, sy));
        }
        // Placed inside the field box that PaintFolder draws at (261, 392, 444, 36).
        folder.Bounds = Scale(new(263, 397, 440, 25));
        news.Bounds = Scale(new(68, 328, 722, 130));
        // At 0.75 scale the folder box asks for 11.25 px; SetFont never goes below 8 px.
        SetFont(folder, ref folderFont, 15 * Math.Min(sx, sy));
        SetFont(news, ref newsFont, 16 * Math.Min(sx, sy));
    }

    private static void SetFont(Control control, ref Font? owned, float size)
    {
        float requested = Math.Max(8, size);
        // A new font is only made when the size changes by 0.1 px or more, so repeated resizes at
        // the same scale reuse the current font.
        if (owned is not null && Math.Abs(owned.Size - requested) < .1f) return;
        Font replacement = new("Segoe UI", requested, FontStyle.Regular, GraphicsUnit.Pixel);
        // The previous font is left to the collector: Mono's TextBox keeps measuring with it after
        // the change, and a disposed font makes it throw.
        control.Font = replacement;
        owned = replacement;
    }

    /// <summary>
    /// Recomputes visibility, enabled state, labels and accessible names of every control from
    /// modal, busy, selected, state and the message flags. It is called after any change to them.
    /// </summary>
    private void RefreshMode()
    {
        foreach (var (id, button) in buttons)
        {
            bool visible = id is 90 or 91 || modal switch
            {
                0 => id is 2 or 4 or 6 or 20 or 24,
                1 => id is 10 or 11 || id == 12 && selected.Length != 0,
                2 => id == 13 || id == 14 && (offerCopy || repairProblem is not null) || id == 15 && errorDetails.Length != 0,
                3 => id is 21 or 22,
                CopyDestinationModal => id is 10 or 11 or 12,
                _ => false,
            };
            button.Visible = visible;
            // Ids 2, 90 and 91 open the guide or move the window, so they stay usable while an
            // operation runs.
            bool interactive = id == 2 || id is 90 or 91;
            button.Enabled = !busy || interactive;
        }
        buttons[4].Text = selected.Length == 0 ? "Choose folder" : "Change folder";
        var main = buttons[6];
        // A busy label takes priority, then ActivationPending, then the state kind. For example,
        // Play with ActivationPending shows RESUME and MainAction returns InstallOrUpdate, never
        // Play.
        main.Text = busy ? "WORKING..." : state.ActivationPending ? "RESUME" : state.Kind switch
        {
            LauncherKind.Install => "INSTALL",
            LauncherKind.Update => "UPDATE",
            LauncherKind.Play => "PLAY",
            LauncherKind.Blocked => "RETRY",
            _ => selected.Length == 0 ? "INSTALL" : "CHECKING...",
        };
        // While a chosen folder has not been classified yet, the main button shows CHECKING... and
        // cannot be clicked, because MainAction has no action for Unknown.
        if (!busy && !state.ActivationPending && selected.Length != 0 && state.Kind == LauncherKind.Unknown) buttons[6].Enabled = false;
        bool copyDestination = modal == CopyDestinationModal;
        buttons[11].Text = copyDestination ? "COPY GAME" : "SAVE";
        buttons[11].AccessibleName = buttons[11].Text;
        folder.AccessibleName = copyDestination ? "Game copy destination" : "Client folder path";
        // The text box is shared by the folder view and the copy destination view. SetModal fills
        // it with the right starting text for each.
        folder.Visible = modal is 1 or CopyDestinationModal;
        folder.Enabled = !busy;
        news.Visible = modal == 0;
        Invalidate();
    }

    /// <summary>
    /// Switches view and clears any folder error. Focus goes to the control the user most likely
    /// needs next: the text box, GOT IT, or the confirmation's CANCEL.
    /// </summary>
    private void SetModal(int value)
    {
        modal = value;
        folderError = "";
        RefreshMode();
        if (value is 1 or CopyDestinationModal)
        {
            // The folder view starts from the current selection, and the copy view from
            // WritableClientCopy's default destination.
            folder.Text = value == 1 ? selected : WritableClientCopy.Destination;
            folder.Focus();
            folder.SelectAll();
        }
        else if (value == 2) buttons[13].Focus();
        else if (value == 3) buttons[22].Focus();
    }

    /// <summary>
    /// Dispatches a button id. The window controls and the guide work at any time; every other id
    /// is ignored while busy, so two operations never overlap.
    /// </summary>
    private async Task ActAsync(int id)
    {
        if (id == 90) { Close(); return; }
        if (id == 91) { WindowState = FormWindowState.Minimized; return; }
        if (id == 2)
        {
            try { Process.Start(new ProcessStartInfo(Guide) { UseShellExecute = true }); }
            catch { ShowInfo("Visit the GarteNix website.", "Your browser could not be opened automatically. You can visit us at:\n\nhttps://game-portal.example/"); }
            return;
        }
        if (busy) return;
        switch (id)
        {
            case 10:
                bool copyDestination = modal == CopyDestinationModal;
                // In copy mode the picker starts in the parent of the default destination and
                // allows new folders; otherwise it starts at the typed path.
                using (var picker = new FolderBrowserDialog
                {
                    Description = copyDestination ? "Choose where to create a new GarteNix folder. A location outside Program Files is recommended."
                        : "Choose your GarteNix client folder. You can paste its path in the address bar.",
                    ShowNewFolderButton = copyDestination,
                    SelectedPath = copyDestination ? Path.GetDirectoryName(WritableClientCopy.Destination) ?? "" : folder.Text
                })
                {
                    try
                    {
                        if (picker.ShowDialog(this) == DialogResult.OK)
                            folder.Text = copyDestination ? Path.Combine(picker.SelectedPath, "GarteNix") : picker.SelectedPath;
                    }
                    catch { folderError = "The folder picker could not open. Paste the folder path above instead."; Invalidate(); }
                }
                break;
            case 11: await ConfirmFolderAsync(); break;
            // Cancel leaves the copy destination view back to the message it came from. Otherwise
            // it goes to the main view only when a folder exists.
            case 12: if (modal == CopyDestinationModal) SetModal(2); else if (selected.Length != 0) SetModal(0); break;
            case 13: SetModal(0); break;
            case 14:
                if (modal == 2 && offerCopy) SetModal(CopyDestinationModal);
                else if (modal == 2 && repairProblem is not null)
                {
                    // Before a search, REPAIR GAME runs Repair without a source. After a search,
                    // the user picks another installation folder, which becomes repairSource.
                    if (!repairProblem.Searched)
                    {
                        SetModal(0);
                        await ExecuteAsync(LauncherAction.Repair);
                    }
                    else
                    {
                        using var picker = new FolderBrowserDialog { Description = "Select another Star Wars Galaxies or SWGEmu installation to get the required game files.", ShowNewFolderButton = false };
                        if (picker.ShowDialog(this) == DialogResult.OK)
                        {
                            SetModal(0);
                            await ExecuteAsync(LauncherAction.Repair, picker.SelectedPath);
                        }
                    }
                }
                break;
            case 15:
                if (modal == 2 && errorDetails.Length != 0)
                {
                    // The clipboard can be held by another process, so a failure only changes the
                    // label and the user can retry.
                    try { Clipboard.SetText(errorDetails); buttons[15].Text = "COPIED"; }
                    catch (ExternalException) { buttons[15].Text = "TRY COPY AGAIN"; }
                }
                break;
            case 4: SetModal(1); break;
            case 20:
                if (selected.Length == 0) SetModal(1);
                else { pending = LauncherAction.Restore; dialogTitle = "Confirm configuration change";
                    dialogBody = "Restore only the verified activation backup in this selected folder. Base archives and UI remain untouched. Close the game first."; SetModal(3); }
                break;
            case 21: SetModal(0); await ExecuteAsync(pending); break;
            case 22: SetModal(0); break;
            case 24:
                if (selected.Length == 0) SetModal(1); else await OpenClientSetupAsync();
                break;
            case 6:
                if (selected.Length == 0) SetModal(1);
                else if (MainAction() is { } action) await ExecuteAsync(action);
                break;
        }
    }

    /// <summary>
    /// Maps the verified state to what the main button runs. A pending activation always resumes
    /// install or update, and a blocked state only re-inspects, so a client is never started
    /// straight from a failed or stopped run.
    /// </summary>
    private LauncherAction? MainAction() => state.ActivationPending ? LauncherAction.InstallOrUpdate : state.Kind switch
    {
        LauncherKind.Install or LauncherKind.Update => LauncherAction.InstallOrUpdate,
        LauncherKind.Play => LauncherAction.Play,
        LauncherKind.Blocked => LauncherAction.Inspect,
        _ => null,
    };

    /// <summary>
    /// Validates the typed path and either starts a copy to it or adopts it as the client folder.
    /// Every rejection sets folderError and leaves the view open.
    /// </summary>
    private async Task ConfirmFolderAsync()
    {
        if (busy) return;
        string typed = folder.Text.Trim();
        // Removes one pair of surrounding quotes, as in a path pasted with quotes: "C:\Games"
        // becomes C:\Games.
        if (typed.Length >= 2 && typed[0] == '"' && typed[^1] == '"') typed = typed[1..^1];
        if (typed.Length == 0) { folderError = "Choose a folder or enter its path first."; Invalidate(); return; }
        // Only a local drive path of the form X:\something passes. C:\ alone (3 characters),
        // relative paths and UNC paths like \\server\share are refused.
        if (!Path.IsPathFullyQualified(typed) || typed.Length < 4 || typed[1] != ':' || typed[2] != '\\' || !char.IsAsciiLetter(typed[0]))
        { folderError = "Choose a local client folder using its full drive path."; Invalidate(); return; }
        // A copy destination does not need to exist yet, so it skips the existence check below.
        if (modal == CopyDestinationModal)
        {
            SetModal(0);
            await ExecuteAsync(LauncherAction.CreateCopy, copyDestination: typed);
            return;
        }
        if (!Directory.Exists(typed)) { folderError = "That folder could not be found. Check the path and try again."; Invalidate(); return; }
        selected = typed;
        // Clears the old folder's verdict so that no earlier PLAY carries over before the new
        // inspection finishes.
        state = new() { Kind = LauncherKind.Unknown };
        // With preferences disabled the folder counts as saved. Otherwise a failed write still
        // keeps the folder for this session and only changes the status text.
        bool remembered = !rememberFolder || LauncherPreferences.Write(typed);
        status = remembered ? "Folder saved. Checking verified state..." : "Client folder selected. Settings could not be saved on this computer.";
        SetModal(0);
        await ExecuteAsync(LauncherAction.Inspect);
    }

    /// <summary>
    /// Runs one action against the selected folder on a worker thread. It resets the progress
    /// state, numbers the run, and turns the outcome into state, status text and possibly a message
    /// view. The finally block always releases busy, and it finishes a close that was requested
    /// during the run.
    /// </summary>
    private async Task ExecuteAsync(LauncherAction action, string? repairSource = null, Size? resolution = null, string? copyDestination = null)
    {
        // Without a folder nothing runs. A second call while busy is ignored rather than queued.
        if (busy || selected.Length == 0) return;
        busy = true;
        transferred = transferTotal = 0;
        display.Reset();
        progressClock.Restart();
        status = action == LauncherAction.Play ? "Starting game..." : "Checking for updates...";
        // State is cleared before the work starts, so a failure partway through can never leave an
        // earlier PLAY available.
        state = new() { Kind = LauncherKind.Unknown };
        var cancellation = new CancellationTokenSource();
        operationCancellation = cancellation;
        CancellationToken token = cancellation.Token;
        // Captured once, so the worker and the error details use the folder the run started with
        // even if selected changes.
        string operationRoot = selected;
        int operation = ++operationNumber;
        var progress = new LatestProgress(operation);
        activeProgress = progress;
        RefreshMode();
        try
        {
            if (action == LauncherAction.CreateCopy)
            {
                // The shared session is emptied before the game moves to a new folder.
                readySession.Clear();
                status = "Copying your SWG installation...";
                string originalSource = operationRoot;
                // Copies from the current folder to the chosen destination. The copy then becomes
                // selected and is inspected in this same run.
                operationRoot = await Task.Run(() => WritableClientCopy.Create(originalSource, copyDestination, progress, token));
                if (rememberFolder) LauncherPreferences.WriteCopySource(originalSource);
                selected = operationRoot;
                if (rememberFolder) LauncherPreferences.Write(selected);
                action = LauncherAction.Inspect;
            }
            LauncherState result = await Task.Run(() =>
            {
                var controller = new Controller(progress, token, readySession);
                return action switch
                {
                    LauncherAction.Inspect => controller.InspectPlayerFolder(operationRoot),
                    LauncherAction.Repair when repairProblem is not null => controller.RepairAndInspect(operationRoot, repairProblem, repairSource),
                    LauncherAction.InstallOrUpdate => controller.InstallOrUpdate(operationRoot),
                    LauncherAction.Play => controller.Play(operationRoot),
                    LauncherAction.Resolution when resolution is Size selectedResolution => controller.SetResolution(operationRoot, selectedResolution),
                    LauncherAction.Setup => controller.Setup(operationRoot),
                    LauncherAction.Restore => controller.Restore(operationRoot),
                    _ => throw new InvalidOperationException("UNKNOWN_UI_ACTION"),
                };
            });
            state = result;
            status = string.IsNullOrWhiteSpace(result.Message) ? "Check completed." : result.Message;
            // Shows the controller's message as a dialog when the client limit is reached, unless
            // the window is closing.
            if (result.ClientLimitReached && !closePending)
                ShowInfo("GarteNix client", result.Message);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, which only comes from a close request, leaves a Blocked state so that
            // the next action is a fresh inspection.
            state = new() { Kind = LauncherKind.Blocked };
            status = "Operation stopped. RETRY to verify client state before another action.";
        }
        catch (Exception failure)
        {
            state = new() { Kind = LauncherKind.Blocked };
            status = "Operation blocked. Your client must be verified before PLAY.";
            // During a requested close no dialog is shown. The finally block still runs and closes
            // the window.
            if (closePending) return;
            Exception root = failure.GetBaseException();
            // Text for COPY DETAILS: product version, action, folder and the innermost exception
            // message.
            string details = $"GarteNix {Application.ProductVersion} | {action}\r\n{operationRoot}\r\n{root.Message}";
            if (root is System.ComponentModel.Win32Exception win32) details += $"\r\nWindows error code: {win32.NativeErrorCode}";
            if (action == LauncherAction.Setup && failure is SetupStartException setup)
            {
                status = "The SWG settings tool could not start.";
                ShowInfo("Client Setup", setup.Message + "\n\nPress RETRY to check the game folder again.", details);
            }
            else
            if (action == LauncherAction.CreateCopy)
            {
                // A failed copy returns to the destination view with the attempted path, so the
                // user can correct it and try again.
                SetModal(CopyDestinationModal);
                folder.Text = copyDestination ?? WritableClientCopy.Destination;
                folderError = ClientFolderWriteException.IsDenied(failure) ? "Windows blocked writing here. Choose a destination outside Program Files." : failure.GetBaseException().Message;
                Invalidate();
            }
            else if (failure is StockDownloadException downloadIncomplete)
            {
                status = "Download interrupted. Press RETRY to continue.";
                ShowInfo("Game file download", downloadIncomplete.Message, details);
            }
            else if (failure is AlraLix.StockProblem problem)
            {
                // A stock problem is repairable if any of its issues can be repaired. Otherwise
                // the advice is to free the files and retry.
                bool repairable = Array.Exists(problem.Issues, issue => issue.CanRepair);
                status = "Your SWG installation needs game files.";
                string guidance = repairable
                    ? (problem.Searched ? "Choose another installed SWG or SWGEmu folder. GarteNix will find the files it needs there." : "Choose REPAIR GAME to find the required files in your local SWG installations. Replaced files are backed up.")
                    : "Windows could not read the game files. Close any program using this installation and press RETRY.";
                // Passing the problem only when repairable decides the label and behaviour of
                // button 14 through ShowInfo.
                ShowInfo("SWG game files needed", guidance + "\n\n" + problem.Message, details + "\r\n" + problem.Details, repair: repairable ? problem : null);
            }
            // Keep every write/read denial actionable; do not collapse it into a generic mutation failure.
            else if (failure is ClientFolderWriteException)
            {
                bool safeToCopy = false;
                // The copy is offered only when the source folder passes IsCleanSource. If
                // checking the folder itself is denied, the offer is withheld rather than failing
                // again.
                try { safeToCopy = WritableClientCopy.IsCleanSource(operationRoot); } catch (Exception inspect) when (inspect is IOException or UnauthorizedAccessException) { }
                status = "Windows denied access to the update files in this folder.";
                ShowInfo("Choose a writable game folder", safeToCopy
                    ? "Windows blocked writing to this installation. Choose CREATE GAME COPY to select a new location for your game."
                    : "Windows blocked access to the update files. This folder contains GarteNix data or cannot be read. Select your original clean SWG folder to set up a new copy.",
                    details, canCopy: safeToCopy);
            }
            else if (ClientFolderWriteException.IsDenied(failure))
            {
                status = "Windows denied access during " + action + ".";
                ShowInfo("Windows denied access", status + "\n" + failure.GetBaseException().Message, details);
            }
            else
            {
                // Only InvalidOperationException and IOException messages are shown as text,
                // limited to 600 characters; other types show only their type name.
                string message = failure is InvalidOperationException or IOException ? failure.Message : failure.GetType().Name;
                if (message.Length > 600) message = message[..600];
                // These two exception types carry messages meant to stand alone, without the retry
                // advice added to other failures.
                bool standaloneMessage = failure is UnsupportedGameException or ClientBackupOrFolderException;
                ShowInfo("GarteNix client", standaloneMessage ? message : status + "\n\n" + message + "\n\nClose the game, client setup and other launchers, then RETRY.", details);
            }
        }
        finally
        {
            busy = false;
            activeProgress = null;
            progressClock.Stop();
            // The operation's token source is disposed here, and the field is cleared so a later
            // close request cannot cancel a disposed source.
            cancellation.Dispose();
            operationCancellation = null;
            RefreshMode();
            if (closePending)
            {
                allowClose = true;
                Close();
            }
        }
    }

    /// <summary>
    /// Runs on each 100 ms tick. It takes the newest report and applies it only if it belongs to
    /// the current run and the form is still busy, open and not closing.
    /// </summary>
    private void DrainProgress()
    {
        var update = activeProgress?.Take();
        if (update is null || IsDisposed || !busy || closePending || update.Operation != operationNumber) return;
        // The elapsed time of the run goes with each report, for the display's rate and time
        // figures.
        display.Update(update.Value, progressClock.Elapsed.TotalSeconds);
        status = display.Title(update.Value.Message);
        transferred = display.Done;
        transferTotal = display.Total;
    }

    /// <summary>
    /// Polls once and shows the result. A null result keeps the last shown status, and results that
    /// arrive after disposal or during a close are dropped.
    /// </summary>
    private async Task RefreshServerStatusAsync()
    {
        if (!monitorServer || IsDisposed || closePending || serverLifetime.IsCancellationRequested) return;
        try
        {
            ServerAvailability? latest = await serverPoller.PollAsync(serverLifetime.Token);
            if (latest is not null && !IsDisposed && !Disposing && !closePending)
            {
                serverAvailability = latest.Value;
                Invalidate();
            }
        }
        catch (OperationCanceledException) when (serverLifetime.IsCancellationRequested) { }
    }

    /// <summary>
    /// Renders the main view once per server status into ui-test-server-*.png crops of the status
    /// panel. It also checks that none of the statuses changes state or enables the main action.
    /// </summary>
    internal void CaptureServerStatusForTests()
    {
        // Real network polling is a manual release check. Normal automatic test runs
        // must remain deterministic and offline while still rendering every status.
        if (monitorServer) throw new InvalidOperationException("UI_NETWORK_TEST_GUARD");
        LauncherState savedState = state;
        SetModal(0);
        foreach (ServerAvailability serverState in new[] { ServerAvailability.Online, ServerAvailability.Offline, ServerAvailability.Unavailable })
        {
            serverAvailability = serverState;
            RefreshMode();
            // A reachable server is never a client verification result.
            if (!ReferenceEquals(state, savedState) || state.Kind != LauncherKind.Unknown || MainAction() != null) throw new InvalidOperationException("STATUS_MUST_NOT_GRANT_PLAY");
            using var capture = new Bitmap(ClientSize.Width, ClientSize.Height);
            DrawToBitmap(capture, ClientRectangle);
            float sx = ClientSize.Width / (float)DesignWidth, sy = ClientSize.Height / (float)DesignHeight;
            // The crop (896, 49, 183×86 design units) covers the status panel at (902, 54, 170×75)
            // plus its 5-unit shadow.
            using var region = capture.Clone(new((int)(896f * sx), (int)(49f * sy), (int)(183f * sx), (int)(86f * sy)), capture.PixelFormat);
            region.Save(Path.Combine(AppContext.BaseDirectory, "ui-test-server-" + serverState + ".png"), ImageFormat.Png);
        }
        serverAvailability = ServerAvailability.Checking;
        SetModal(1);
    }

    /// <summary>
    /// Fills the message view and opens it. Button 14 is labelled for copy, repair or folder choice
    /// from the repair argument, and COPY DETAILS is reset for the new message.
    /// </summary>
    private void ShowInfo(string title, string body, string details = "", bool canCopy = false, AlraLix.StockProblem? repair = null)
    {
        dialogTitle = title; dialogBody = body; offerCopy = canCopy; repairProblem = repair; buttons[14].Text = repair is null ? "CREATE GAME COPY" : repair.Searched ? "CHOOSE SWG FOLDER" : "REPAIR GAME"; buttons[14].AccessibleName = buttons[14].Text; errorDetails = details; buttons[15].Text = "COPY DETAILS"; SetModal(2);
    }

    private void OnClosingSafely(object? sender, FormClosingEventArgs e)
    {
        // Stopping the timer and cancelling the lifetime first keeps polls from running while the
        // form shuts down. The flag skips this once Dispose has already released them.
        if (!serverResourcesDisposed)
        {
            // Stop polling before the HTTP client is disposed and ignore late callbacks.
            serverRefresh.Stop();
            serverLifetime.Cancel();
        }
        // An idle form, or the second Close made after an operation ends, closes normally.
        if (allowClose || !busy) return;
        // A close during an operation is refused and turned into a cancellation request.
        // ExecuteAsync's finally block closes the window once the worker returns.
        e.Cancel = true;
        closePending = true;
        status = "Finishing safely... Please keep the launcher open.";
        operationCancellation?.Cancel();
        RefreshMode();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape from the copy destination view returns to the message view it came from.
        if (keyData == Keys.Escape && !busy && modal == CopyDestinationModal) { SetModal(2); return true; }
        // Escape leaves the message and confirmation views, and the folder view only when a folder
        // already exists. It is ignored while busy.
        if (keyData == Keys.Escape && !busy && modal is 2 or 3 or 1 && (modal != 1 || selected.Length != 0))
        {
            SetModal(0);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void WndProc(ref Message m)
    {
        // 0x84 is the Windows hit-test message. The borderless window answers it itself so that
        // its edges resize it and its top strip drags it.
        if (m.Msg == 0x84)
        {
            long xy = m.LParam.ToInt64();
            // The screen point is packed as two signed 16-bit halves, x low and y high. The signed
            // casts keep coordinates on monitors left of or above the primary one correct.
            Point point = PointToClient(new((short)(xy & 0xffff), (short)((xy >> 16) & 0xffff)));
            const int border = 5;
            if (point.Y >= ClientSize.Height - border)
            {
                // A 5-pixel band along the bottom returns the bottom-left, bottom-right or bottom
                // resize codes (16, 17, 15) according to the corner.
                m.Result = (nint)(point.X < border ? 16 : point.X >= ClientSize.Width - border ? 17 : 15);
                return;
            }
            // Left and right 5-pixel bands return the side resize codes. There is no top band, so
            // the top edge only drags.
            if (point.X < border) { m.Result = (IntPtr)10; return; }
            if (point.X >= ClientSize.Width - border) { m.Result = (IntPtr)11; return; }
            // The caption area is the top 30 design units, left of the minimize button at 1028,
            // both scaled with integer division. At 840×495 that is y below 22 and x below 771.
            if (point.Y >= 0 && point.Y < 30 * ClientSize.Height / DesignHeight && point.X < 1028 * ClientSize.Width / DesignWidth)
            {
                m.Result = (IntPtr)2;
                return;
            }
        }
        base.WndProc(ref m);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        // After this transform every drawing call below uses design coordinates, matching the
        // scaled controls.
        g.ScaleTransform(ClientSize.Width / (float)DesignWidth, ClientSize.Height / (float)DesignHeight);
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.DrawImage(artwork, new Rectangle(0, 0, DesignWidth, 630));
        Fill(g, new Rectangle(0, 630, DesignWidth, 30), Color.FromArgb(3, 10, 22));
        Fill(g, new Rectangle(0, 0, DesignWidth, 30), Color.FromArgb(5, 12, 25));
        Fill(g, new Rectangle(0, 29, DesignWidth, 1), Color.FromArgb(53, 69, 91));
        Fill(g, new Rectangle(16, 11, 7, 7), Gold);
        TextAt(g, 0, new Rectangle(33, 4, 470, 23), "GARTENIX  /  LAUNCHER", Muted);
        TextAt(g, 0, new Rectangle(790, 4, 220, 23), "WINDOWS 64-BIT", Gold, align: StringAlignment.Far);
        // Views 1 and 4 share the folder panel, views 2 and 3 share the message panel, and
        // anything else draws the main view.
        if (modal is 1 or CopyDestinationModal) PaintFolder(g);
        else if (modal is 2 or 3) PaintDialog(g);
        else PaintMain(g);
    }

    private static void Fill(Graphics g, Rectangle area, Color color) { using SolidBrush brush = new(color); g.FillRectangle(brush, area); }
    private static void Border(Graphics g, Rectangle area, Color color) { using Pen pen = new(color); g.DrawRectangle(pen, area.X, area.Y, area.Width - 1, area.Height - 1); }
    private static void PanelAt(Graphics g, Rectangle area)
    {
        // The drop shadow is the panel rectangle offset by 5 units down and right, drawn before
        // the panel.
        Fill(g, new(area.X + 5, area.Y + 5, area.Width, area.Height), Color.FromArgb(2, 7, 17));
        Fill(g, area, Color.FromArgb(9, 23, 44));
        Border(g, area, Edge);
        Fill(g, new(area.X + 1, area.Y + 1, area.Width - 2, 1), Color.FromArgb(108, 128, 147));
    }

    private void TextAt(Graphics g, int font, Rectangle area, string text, Color color, bool wrap = false, StringAlignment align = StringAlignment.Near)
    {
        using SolidBrush brush = new(color);
        using StringFormat format = new() { Alignment = align, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = wrap ? 0 : StringFormatFlags.NoWrap };
        // Text that does not fit ends with an ellipsis. Without wrap it stays on a single line.
        g.DrawString(text, fonts[font], brush, area, format);
    }

    private void PaintMain(Graphics g)
    {
        PanelAt(g, new(902, 54, 170, 75));
        TextAt(g, 0, new(919, 64, 136, 16), "SERVER STATUS", Gold);
        Color statusColor = serverAvailability switch
        {
            ServerAvailability.Online => Color.FromArgb(72, 197, 124),
            ServerAvailability.Offline => Color.FromArgb(230, 103, 91),
            _ => Gold,
        };
        Fill(g, new(919, 96, 5, 5), statusColor);
        TextAt(g, 1, new(933, 84, 122, 24), ServerStatusClient.Label(serverAvailability), statusColor);
        TextAt(g, 0, new(919, 112, 136, 15), "ALPHA", Muted);
        PanelAt(g, new(48, 252, 762, 246));
        Fill(g, new(49, 253, 760, 2), Gold);
        TextAt(g, 0, new Rectangle(68, 267, 722, 16), "NEWS & UPDATES", Gold);
        TextAt(g, 4, new Rectangle(68, 288, 722, 32), "Latest from GarteNix", White);
        Fill(g, new Rectangle(68, 470, 722, 1), Edge);
        TextAt(g, 0, new Rectangle(68, 481, 722, 15), "ALPHA NEWS  /  WELCOME TO GARTENIX", Muted);
        TextAt(g, 0, new Rectangle(48, 520, 604, 16), "GARTENIX CLIENT DIRECTORY", Gold);
        TextAt(g, 1, new Rectangle(48, 540, 636, 28), selected.Length == 0 ? "No client folder selected yet." : selected, White);
        TextAt(g, 1, new Rectangle(48, 572, 628, 20), status, Muted);
        // The percentage only appears while busy and when the display has one to give.
        if (busy && display.Percent is int operationPercent)
            TextAt(g, 3, new Rectangle(684, 569, 126, 24), operationPercent + "%", White, align: StringAlignment.Far);
        Fill(g, new(48, 599, 762, 12), Color.FromArgb(7, 15, 27));
        Border(g, new(48, 599, 762, 12), Edge);
        Color bright = Color.FromArgb(72, 197, 124);
        if (busy && transferTotal > 0)
        {
            // The bar is filled in proportion to bytes done. For example, 37,000,000 of 74,000,000
            // fills 379 of the 758 units; the clamp keeps an overrun inside the track.
            double fraction = Math.Clamp(transferred / (double)transferTotal, 0, 1);
            Fill(g, new(50, 601, (int)(758 * fraction), 8), bright);
            TextAt(g, 1, new(48, 616, 762, 20), display.Detail, White);
        }
        else if (busy)
        {
            // With no known total, a 150-unit block steps 19 units per 100 ms tick, from x = 50 to
            // x = 639, and wraps every 32 ticks (3.2 s).
            Fill(g, new(50 + pulse % 32 * 19, 601, 150, 8), bright);
            TextAt(g, 1, new(48, 616, 762, 20), display.Detail, Muted);
        }
        else if (state.Kind == LauncherKind.Play) Fill(g, new(50, 601, 758, 8), bright);
    }

    private void PaintFolder(Graphics g)
    {
        PanelAt(g, new(236, 277, 648, 263));
        Fill(g, new(237, 278, 646, 2), Gold);
        bool copyDestination = modal == CopyDestinationModal;
        TextAt(g, 0, new Rectangle(263, 294, 594, 16), "GARTENIX  /  SELECT FOLDER", Gold);
        TextAt(g, 5, new Rectangle(263, 319, 594, 36), copyDestination ? "Choose where to copy your game." : "Choose where your journey begins.", White);
        TextAt(g, 1, new Rectangle(263, 359, 594, 25), copyDestination ? "Browse for a location or enter the full path for your new game folder." : "Paste or type your SWG folder path below, or choose BROWSE.", Muted);
        TextAt(g, 0, new Rectangle(263, 379, 440, 16), "TYPE OR PASTE YOUR FOLDER PATH", Gold);
        Fill(g, new(261, 392, 444, 36), Color.FromArgb(5, 14, 29));
        Border(g, new(261, 392, 444, 36), Edge);
        string body = copyDestination ? "A location outside Program Files is recommended." : "Select your existing GarteNix client. Its files will be verified before use.";
        // A validation error replaces the help text and turns red. The wrap flag lets long
        // messages take two lines.
        TextAt(g, 1, new(263, 443, 594, 40), folderError.Length != 0 ? folderError : body, folderError.Length != 0 ? Color.FromArgb(241, 159, 137) : Muted, true);
    }

    private void PaintDialog(Graphics g)
    {
        PanelAt(g, new(236, 277, 648, 263));
        Fill(g, new(237, 278, 646, 2), Gold);
        TextAt(g, 0, new Rectangle(263, 294, 594, 16), "GARTENIX  /  LAUNCHER", Gold);
        TextAt(g, 4, new Rectangle(263, 322, 594, 34), dialogTitle, White);
        // The body text wraps inside a 99-unit-high area, and longer text is cut with an ellipsis.
        TextAt(g, 2, new Rectangle(263, 370, 594, 99), dialogBody, Muted, true);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The flag prevents cancelling or disposing the server timer and token source twice,
            // and tells OnClosingSafely they are gone.
            if (!serverResourcesDisposed)
            {
                serverResourcesDisposed = true;
                serverRefresh.Stop(); serverRefresh.Dispose(); serverLifetime.Cancel(); serverLifetime.Dispose();
            }
            animation.Stop(); animation.Dispose(); artwork.Dispose(); foreach (var font in fonts) font.Dispose(); folderFont?.Dispose(); folderFont = null; newsFont?.Dispose(); newsFont = null; Icon?.Dispose(); operationCancellation?.Dispose(); readySession.Dispose();
        }
        base.Dispose(disposing);
    }
}
