using System.Buffers;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SeltaLix;

internal static class LaunchSafety
{
    internal const string SetupName = "SwgClientSetup_r.exe";
    internal const string SetupSha = "f93b2e259bf917e9290f4112b5fde5e1b016841aed1e176f498f3f086299195d";
    internal const long SetupSize = 188416;
    internal const string ClientLockName = ".gartenix-client.lock";
    private static readonly Regex ShaPattern = new("\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant);
    private static readonly Regex DeviceName = new("\\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|\\z)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(
        string name, uint access, FileShare share, nint security, uint disposition, uint flags, nint template);
    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(
        Microsoft.Win32.SafeHandles.SafeFileHandle file, StringBuilder path, uint size, uint flags);
    private const uint OpenExisting = 3;
    private const uint BackupSemantics = 0x02000000;

    private static void Need(bool yes, string reason = "LAUNCH_VALIDATION_REFUSED")
    { if (!yes) throw new InvalidOperationException(reason); }
    /// <summary>
    /// Only lowercase hex passes, so callers must compare lowercase hash strings.
    /// </summary>
    internal static bool IsSha(string? value) =>
        value != null && ShaPattern.IsMatch(value) && value != new string('0', 64);

    internal static string FinalPath(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
    {
        var buffer = new StringBuilder(32768);
        var n = GetFinalPathNameByHandleW(handle, buffer, 32768, 0);
        if (n == 0 || n >= 32768)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "PATH_IDENTITY_REFUSED");
        var value = buffer.ToString();
        // Flag 0 asks for a drive-letter path. A UNC result keeps "UNC\" after the prefix is
        // stripped and so fails the drive-letter check below.
        if (value.StartsWith(@"\\?\", StringComparison.Ordinal)) value = value[4..];
        Need(value.Length >= 3 && char.IsAsciiLetter(value[0]) && value[1] == ':' && value[2] == '\\',
            "LOCAL_PATH_REQUIRED");
        return Path.GetFullPath(value).TrimEnd('\\');
    }

    internal static void EnsureNoLinks(string path, bool missingLeaf = false)
    {
        Need(!string.IsNullOrWhiteSpace(path), "PATH_REQUIRED");
        var current = Path.GetFullPath(path);
        while (current is not null)
        {
            try
            {
                Need((File.GetAttributes(current) & FileAttributes.ReparsePoint) == 0, "REPARSE_POINT_REFUSED");
            }
            catch (Exception exception) when (missingLeaf &&
                exception is FileNotFoundException or DirectoryNotFoundException)
            {
                // No attributes, but every existing parent above a missing
                // entry must still be vetted.
            }
            current = Directory.GetParent(current)?.FullName;
        }
    }

    internal static string NormalizeLocalGamePath(string input)
    {
        Need(input is not null && input.Length > 3 && input.Length < 1024, "CLIENT_ROOT_REFUSED");
        Need(input.Length >= 3 && char.IsAsciiLetter(input[0]) && input[1] == ':' && input[2] == '\\',
            "LOCAL_PATH_REQUIRED");
        // Refuses control characters, wildcards, '/' and any second ':', which blocks stream names
        // such as "C:\client:stream".
        Need(!Regex.IsMatch(input[3..], @"[\x00-\x1f<>""|?*:/]"), "CLIENT_ROOT_REFUSED");
        // Windows drops trailing dots and spaces and maps device names such as CON or "NUL.txt" to
        // devices, so such segments could open something other than the named folder.
        foreach (var segment in input[3..].Split('\\'))
            if (segment.Length > 0)
                Need(segment is not "." and not ".." && !segment.EndsWith('.') && !segment.EndsWith(' ') &&
                    !DeviceName.IsMatch(segment), "CLIENT_ROOT_REFUSED");
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(input));
        Need(path.Length > 3 && new DriveInfo(Path.GetPathRoot(path)!).DriveType == DriveType.Fixed,
            "LOCAL_GAME_FOLDER_REQUIRED");
        return path;
    }

    internal static string AdmitRoot(string input)
    {
        var requested = NormalizeLocalGamePath(input);
        Need(Directory.Exists(requested), "CLIENT_ROOT_REFUSED");
        EnsureNoLinks(requested);
        // Access 0 with FILE_FLAG_BACKUP_SEMANTICS is what lets CreateFileW open a directory just
        // to ask for its final path, without read rights.
        using var handle = CreateFileW(
            requested, 0, FileShare.ReadWrite, IntPtr.Zero, OpenExisting, BackupSemantics, IntPtr.Zero);
        if (handle.IsInvalid)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "CLIENT_ROOT_REFUSED");
        var handlePath = FinalPath(handle);
        Need(handlePath.Length > 3 && handlePath.Length < 1024, "CLIENT_ROOT_REFUSED");
        // The resolved path is vetted again, since it can name a different chain of folders than
        // the requested one.
        EnsureNoLinks(handlePath);
        Need(new DriveInfo(Path.GetPathRoot(handlePath)!).DriveType == DriveType.Fixed, "FIXED_DRIVE_REQUIRED");
        return handlePath;
    }

    internal static void VerifyOpenPath(FileStream file, string path)
    {
        EnsureNoLinks(path);
        Need(string.Equals(FinalPath(file.SafeFileHandle), Path.GetFullPath(path).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase), "FILE_IDENTITY_REFUSED");
    }

    internal static FileStream LeaseFile(string path, long size, string sha)
    {
        Need(size > 0 && IsSha(sha), "FILE_PIN_REQUIRED");
        EnsureNoLinks(path);
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            VerifyOpenPath(stream, path);
            Need(stream.Length == size, "FILE_SIZE_REFUSED");
            // Hashing reads the stream to the end; the length is checked again so a file that
            // changed size during hashing is refused.
            Need(Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() == sha && stream.Length == size,
                "FILE_HASH_REFUSED");
            // The path is checked again after hashing, so a path redirected while the file was
            // read no longer matches the handle.
            VerifyOpenPath(stream, path);
            // Hashing consumed the stream; callers get it rewound to the start.
            stream.Position = 0;
            return stream;
        }
        catch (Exception)
        {
            stream.Dispose();
            throw;
        }
    }

    internal static FileStream LeaseAdmittedGame(string root, bool require60, bool allowExistingFps = false,
        LantaBex.ClientExecutableCatalog? catalog = null)
    {
        var path = Path.Combine(root, "SWGEmu.exe");
        EnsureNoLinks(path);
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            VerifyOpenPath(stream, path);
            catalog ??= LantaBex.ClientExecutableCatalog.ReadCached(root,
                LantaBex.ClientExecutableCatalog.PublicKey);
            // The size is checked against known sizes before the whole file is read into memory,
            // which also keeps the int cast in range.
            Need(stream.Length == AlraLix.StockAssets.StockGame.Size ||
                (catalog?.SupportsSize(stream.Length) ?? false), "GAME_SIZE_REFUSED");
            var bytes = new byte[(int)stream.Length];
            stream.ReadExactly(bytes);
            Need(stream.Position == stream.Length, "GAME_SIZE_REFUSED");
            var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            // A stock hash skips FPS inspection unless a 60 cap is required. Any other executable
            // must parse, or it is reported as unsupported with its own hash.
            if (require60 || !LantaBex.PinnedExecutablePatch.IsStockHash(hash))
            {
                int cap;
                try { cap = LantaBex.FpsExecutable.ManagedCap(bytes, catalog); }
                catch (InvalidOperationException exception) when (exception.Message ==
                    "FPS_EXECUTABLE_REFUSED") { throw new UnsupportedGameException(hash); }
                // allowExistingFps admits a parsed executable whatever its cap.
                if (require60 && !allowExistingFps) Need(cap == 60, "GAME_FPS_REFUSED");
            }
            VerifyOpenPath(stream, path);
            stream.Position = 0;
            return stream;
        }
        catch (Exception)
        {
            stream.Dispose();
            throw;
        }
    }

    internal static FileStream AcquireClientLock(string root, bool createIfMissing = true)
    {
        var path = Path.Combine(root, ClientLockName);
        // A missing lock file is tolerated only when it may be created.
        EnsureNoLinks(path, createIfMissing);
        FileStream stream;
        try
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
        }
        catch (FileNotFoundException) when (createIfMissing)
        {
            try
            {
                stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException creation) when (((creation.HResult & 0xffff) == 80) || ((creation.HResult & 0xffff) == 183))
            {
                stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            }
        }
        try
        {
            VerifyOpenPath(stream, path);
            return stream;
        }
        catch (Exception)
        {
            stream.Dispose();
            throw;
        }
    }

    internal static void EnsureStopped()
    {
        var processes = Process.GetProcesses();
        var current = Environment.ProcessId;
        try
        {
            foreach (var process in processes)
            {
                if (process.Id == current) continue;
                var name = process.ProcessName;
                Need(!string.IsNullOrEmpty(name), "PROCESS_INSPECTION_REFUSED");
                var lower = name.ToLowerInvariant();
                Need(!lower.Contains("swg", StringComparison.Ordinal) &&
                    !(lower.Contains("elder", StringComparison.Ordinal) && lower.Contains("launcher", StringComparison.Ordinal)) &&
                    lower != "launcher" && lower != "client", "GAME_OR_LAUNCHER_RUNNING");
            }
        }
        finally
        {
            // Every Process from the snapshot is disposed, including those never inspected after
            // an early refusal.
            foreach (var process in processes) process.Dispose();
        }
    }

    internal static ProcessStartInfo PinnedStartInfo(string root, string basename)
    {
        var info = new ProcessStartInfo(Path.Combine(root, basename))
        {
            WorkingDirectory = root,
            UseShellExecute = false
        };
        if (basename == "SWGEmu.exe")
            foreach (var argument in new[] { "--", "-s", "SwgClient", "allowMultipleInstances=true" })
                info.ArgumentList.Add(argument);
        return info;
    }

    private static Process StartPinned(string root, string basename)
    {
        var process = Process.Start(PinnedStartInfo(root, basename));
        Need(process is not null, "PROCESS_START_FAILED");
        return process!;
    }

    internal static Process LaunchGame(string input, string verifiedConfigSha,
        LantaBex.Release desired, CancellationToken cancellation = default,
        AlraLix.HostSession? cachedAssets = null, bool allowExistingFps = false)
    {
        cancellation.ThrowIfCancellationRequested();
        // Release pins are captured before any file work so that every lease checks against one
        // fixed set.
        Need(IsSha(verifiedConfigSha) && desired is not null, "VERIFIED_ACTIVE_REQUIRED");
        var pins = ReleasePins.Snapshot(desired!);
        var requested = AdmitRoot(input);
        // Leases are taken in this order and released in reverse when the method returns; the
        // started process keeps running after they are dropped.
        using var gate = ClientSessions.AcquireLaunchGate();
        using var eligible = ClientSessions.AcquireAll(requested);
        using var singleton = AcquireClientLock(requested, createIfMissing: true);
        using var gameLease = LeaseAdmittedGame(requested, require60: true, allowExistingFps: allowExistingFps);
        using var archives = LeaseArchives(requested, pins, cancellation, cachedAssets);
        using var vpsPolicy = VpsConnectionPolicy.LeaseVps(requested);
        var config = Path.Combine(requested, "swgemu_live.cfg");
        EnsureNoLinks(config);
        var info = new FileInfo(config);
        // The config size is bounded to 64 KiB before hashing. FileInfo.Length throws if the file
        // is missing.
        Need(info.Length > 0 && info.Length <= 65536, "CONFIG_SIZE_REFUSED");
        using var configLease = LeaseFile(config, info.Length, verifiedConfigSha);
        // Acquire only after provider and every package/config byte are live.
        eligible.Validate();
        // Capacity is checked before start, so a failed session record afterwards cannot exceed
        // it.
        ClientSessions.EnsureCapacity(eligible.Count);
        using (var running = ClientSessions.Acquire(requested)) running.ValidateForReadOnly();
        // Re-admitting the root after all leases catches a root that now resolves to a different
        // final path.
        Need(AdmitRoot(requested) == requested, "CLIENT_ROOT_CHANGED");
        // This is the last cancellation point; once the process starts, it is returned even if
        // recording fails.
        cancellation.ThrowIfCancellationRequested();
        var process = StartPinned(requested, "SWGEmu.exe");
        try
        {
            ClientSessions.VerifyStarted(process, requested);
            ClientSessions.RecordStarted(process, requested, eligible);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Startup already succeeded; this advisory courtesy record cannot
            // turn that successful action into an error. Capacity was checked
            // before start.
            Trace.TraceWarning("Client started but session courtesy record could not be saved: " + exception.GetType().Name);
        }
        return process;
    }

    internal static IDisposable LeaseArchives(string root, ReleasePins pins,
        CancellationToken cancellation = default,
        AlraLix.HostSession? cachedAssets = null)
    {
        // On any failure, leases already taken are disposed. On success, ArchiveLeases owns them
        // all.
        var leases = new List<FileStream>();
        try
        {
            foreach (var pin in pins.Files)
            {
                cancellation.ThrowIfCancellationRequested();
                leases.Add(LeaseArchive(Path.Combine(root, pin.Name), pin.Size, pin.Sha, cachedAssets));
            }
            cancellation.ThrowIfCancellationRequested();
            return new ArchiveLeases(leases);
        }
        catch
        {
            foreach (var item in leases) item.Dispose();
            throw;
        }
    }

    private static FileStream LeaseArchive(string path, long size, string sha,
        AlraLix.HostSession? cache)
    {
        // Without a cache the file is hashed directly. With one, the cache supplies the hash while
        // this handle blocks writers.
        if (cache is null) return LeaseFile(path, size, sha);
        EnsureNoLinks(path);
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            VerifyOpenPath(stream, path);
            Need(stream.Length == size && IsSha(sha), "LAUNCH_VALIDATION_REFUSED");
            Need(cache.HashImmutable(path, size) == sha, "LAUNCH_VALIDATION_REFUSED");
            VerifyOpenPath(stream, path);
            return stream;
        }
        catch { stream.Dispose(); throw; }
    }

    internal static bool SetupAvailable(string path)
    {
        if (!File.Exists(path)) return false;
        try
        {
            using var lease = LeaseFile(path, SetupSize, SetupSha);
            return true;
        }
        catch (InvalidOperationException exception) when (
            exception.Message == "FILE_SIZE_REFUSED" || exception.Message == "FILE_HASH_REFUSED")
        {
            return false;
        }
    }

    internal static Process StartSetup(string root, CancellationToken cancellation,
        Func<ProcessStartInfo, Process?> start)
    {
        var info = PinnedStartInfo(root, SetupName);
        try
        {
            Process? process;
            try { process = start(info); }
            catch (Win32Exception exception) when (exception.NativeErrorCode == 740)
            {
                cancellation.ThrowIfCancellationRequested();
                info.UseShellExecute = true;
                info.Verb = "runas";
                process = start(info);
            }
            Need(process is not null, "PROCESS_START_FAILED");
            return process!;
        }
        catch (Win32Exception exception) { throw new SetupStartException(exception); }
    }

    internal static Process LaunchSetup(string input, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        var root = AdmitRoot(input);
        using var singleton = AcquireClientLock(root, createIfMissing: true);
        // Holding the setup lease until start keeps the pinned installer from being replaced
        // between hashing and launch.
        using var setup = LeaseFile(Path.Combine(root, SetupName), SetupSize, SetupSha);
        EnsureStopped();
        Need(AdmitRoot(root) == root, "CLIENT_ROOT_CHANGED");
        cancellation.ThrowIfCancellationRequested();
        return StartSetup(root, cancellation, Process.Start);
    }

    private sealed class ArchiveLeases : IDisposable
    {
        private readonly List<FileStream> leases;
        internal ArchiveLeases(List<FileStream> leases) => this.leases = leases;
        /// <summary>
        /// The list is cleared so a second Dispose does nothing.
        /// </summary>
        public void Dispose() { foreach (var lease in leases) lease.Dispose(); leases.Clear(); }
    }
}

internal static class LaunchSafetyTests
{
    private static void Need(bool yes) { if (!yes) throw new InvalidOperationException("LAUNCH_SAFETY_TEST_FAILED"); }
    /// <summary>
    /// IOException and ArgumentException count as refusals too, since file locks and bad paths
    /// surface as those.
    /// </summary>
    private static void Refuses(Action action)
    {
        var refused = false;
        try { action(); } catch (Exception exception) when (exception is InvalidOperationException or IOException or ArgumentException) { refused = true; }
        Need(refused);
    }

    internal static void Run()
    {
        var startInfo = LaunchSafety.PinnedStartInfo(
            @"C:\Program Files (x86)\StarWarsGalaxies", "SWGEmu.exe");
        Need(startInfo.FileName == Path.Combine(@"C:\Program Files (x86)\StarWarsGalaxies", "SWGEmu.exe") &&
            startInfo.WorkingDirectory == @"C:\Program Files (x86)\StarWarsGalaxies" &&
            !startInfo.UseShellExecute);
        Need(startInfo.ArgumentList.SequenceEqual(["--", "-s", "SwgClient", "allowMultipleInstances=true"]));
        var setupInfo = LaunchSafety.PinnedStartInfo(
            @"C:\Program Files (x86)\StarWarsGalaxies", LaunchSafety.SetupName);
        Need(setupInfo.FileName == Path.Combine(
                @"C:\Program Files (x86)\StarWarsGalaxies", LaunchSafety.SetupName) &&
            setupInfo.WorkingDirectory == @"C:\Program Files (x86)\StarWarsGalaxies" &&
            !setupInfo.UseShellExecute && setupInfo.ArgumentList.Count == 0);
        Console.WriteLine("PASS multiclient PLAY: native override, protected install path, and untouched Client Setup arguments");
        using (var expectedProcess = new Process())
        {
            var setupAttempts = 0;
            Need(ReferenceEquals(LaunchSafety.StartSetup(
                @"C:\Program Files (x86)\StarWarsGalaxies", default,
                info =>
                {
                    setupAttempts++;
                    Need(setupAttempts == 1 && !info.UseShellExecute && info.ArgumentList.Count == 0);
                    return expectedProcess;
                }), expectedProcess) && setupAttempts == 1);
            setupAttempts = 0;
            Need(ReferenceEquals(LaunchSafety.StartSetup(
                @"C:\Program Files (x86)\StarWarsGalaxies", default,
                info =>
                {
                    Need(info.FileName == setupInfo.FileName &&
                        info.WorkingDirectory == @"C:\Program Files (x86)\StarWarsGalaxies" &&
                        info.ArgumentList.Count == 0);
                    if (++setupAttempts == 1)
                    {
                        Need(!info.UseShellExecute);
                        // Error 740 is the documented manifest-elevation path.
                        throw new Win32Exception(740);
                    }
                    Need(setupAttempts == 2 && info.UseShellExecute && info.Verb == "runas");
                    return expectedProcess;
                }), expectedProcess) && setupAttempts == 2);
            foreach (var code in new[] { 5, 2, 1223 })
            {
                var error = new Win32Exception(code);
                setupAttempts = 0;
                try
                {
                    LaunchSafety.StartSetup(
                        @"C:\Program Files (x86)\StarWarsGalaxies", default, info =>
                    {
                        var attempt = ++setupAttempts;
                        if (code == 1223 && attempt == 1) throw new Win32Exception(740);
                        Need(info.UseShellExecute == (code == 1223));
                        throw error;
                    });
                    throw new Exception("SETUP_START_ERROR_SWALLOWED");
                }
                catch (SetupStartException exception)
                {
                    Need(exception.NativeErrorCode == code && ReferenceEquals(exception.GetBaseException(), error));
                    Need(setupAttempts == (code == 1223 ? 2 : 1));
                    Need(exception.Message.Contains(
                        code == 1223 ? "prompt was declined" : "error " + code, StringComparison.Ordinal));
                }
            }
        }
        Console.WriteLine("PASS Client Setup requests Windows consent only after error 740 and reports declined prompts");
        Need(!LaunchSafety.IsSha(null) && !LaunchSafety.IsSha(new string('0', 64)) && !LaunchSafety.IsSha(new string('A', 64)) &&
            LaunchSafety.IsSha(new string('a', 64)));
        var badRoots = new[] { "", @"C:\", @"\\server\share\client", @"C:\client\..\other",
            @"C:\client.", @"C:\CON", @"C:\client:stream" };
        foreach (var root in badRoots) Refuses(() => LaunchSafety.AdmitRoot(root));
        var temp = Path.Combine(Path.GetTempPath(), "GarteNix-LaunchSafety-Test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            LaunchSafety.EnsureNoLinks(Path.Combine(temp, "not-created", "child"), missingLeaf: true);
            Refuses(() => LaunchSafety.EnsureNoLinks(Path.Combine(temp, "not-created", "child")));
            Refuses(() => LaunchSafety.LaunchGame(temp, new string('a', 64), new LantaBex.Release()));
            // The remaining checks need drive-letter paths and Windows file sharing.
            if (Path.DirectorySeparatorChar != '\\') { Console.WriteLine("SKIP launch safety: file leases, client lock and game admission need a Windows drive path"); return; }
            var root = LaunchSafety.AdmitRoot(temp);
            var file = Path.Combine(root, "fixture.bin");
            var bytes = new byte[] { 1, 2, 3, 4 };
            File.WriteAllBytes(file, bytes);
            var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            using (var lease = LaunchSafety.LeaseFile(file, bytes.Length, sha))
            {
                Need(lease.Length == 4);
                // While the lease is held, writing and deleting must both fail.
                Refuses(() => { using var write = new FileStream(file,
                    FileMode.Open, FileAccess.Write, FileShare.ReadWrite); write.WriteByte(9); });
                Refuses(() => File.Delete(file));
            }
            Refuses(() => { using var wrongSize = LaunchSafety.LeaseFile(file, 5, sha); });
            Refuses(() => { using var wrongHash = LaunchSafety.LeaseFile(file, 4, new string('a', 64)); });
            using (var gate = LaunchSafety.AcquireClientLock(root, createIfMissing: true))
            {
                gate.WriteByte(42);
                gate.Flush(true);
                Refuses(() => { using var duplicate = LaunchSafety.AcquireClientLock(root, createIfMissing: true); });
            }
            using (var reacquired = LaunchSafety.AcquireClientLock(root, createIfMissing: true))
                Need(reacquired.Length == 1);
            Refuses(() => { using var missingGame = LaunchSafety.LeaseAdmittedGame(root, false); });
            // A zero-filled executable must get past the size check and then be refused as
            // unsupported, with its hash prefix in the message.
            var sameSize = new byte[22061142];
            var gamePath = Path.Combine(root, "SWGEmu.exe");
            File.WriteAllBytes(gamePath, sameSize);
            try
            {
                using var unknown = LaunchSafety.LeaseAdmittedGame(root, false);
                throw new Exception("UNKNOWN_GAME_ACCEPTED");
            }
            catch (UnsupportedGameException exception)
            {
                Need(exception.Message.Contains(LantaBex.Core.Hash(sameSize)[..16]));
            }
            File.Delete(gamePath);
            Console.WriteLine("PASS executable diagnostics: unrecognized same-size client reports its own file ID");
        }
        finally { Directory.Delete(temp, recursive: true); }
    }
}
