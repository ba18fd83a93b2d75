/*
 * Counts and checks running game client processes so that a launcher can refuse to start one once
 * Maximum are live. Discover opens a limited, waitable handle to each process of a given name and
 * wraps those whose executable path resolves cleanly in an Identity, which owns that handle until
 * disposed. Acquire keeps the identities under one client folder, while AcquireAll also keeps
 * processes from other folders that match a Ledger record written by RecordStarted, so clients
 * started from other folders stay counted. Callers compare a snapshot's live Count with
 * EnsureCapacity, and ClientSessionsTests exercises these steps against real probe processes.
 */
namespace SeltaLix;

using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

internal static class ClientSessions
{
    /// <summary>
    /// Live client count at which EnsureCapacity refuses: a count of 3 is refused, while 2 is still
    /// allowed.
    /// </summary>
    internal const int Maximum = 3;
    internal const string LimitMessage = "You can only have up to three characters logged in at once. Opening another client won’t let you log in with more, so this action has been cancelled.";
    internal const string IdentityMessage = "A running SWG client could not be verified safely. Close that client and press RETRY. No new client was started.";
    /// <summary>
    /// These are Win32 values: the access rights for limited query and for waiting, and the
    /// WaitForSingleObject results for a running process (timeout) and an exited one (signalled).
    /// </summary>
    private const uint QueryLimited = 0x1000, Synchronize = 0x00100000, WaitTimeout = 0x102, WaitObject = 0;
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int id);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(SafeProcessHandle process, uint flags, StringBuilder image, ref int size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(SafeProcessHandle process, out long created, out long exited, out long kernel, out long user);
    /// <summary>
    /// Holds an open process handle with the process id, creation time and resolved image path
    /// captured at discovery. It owns the handle, so each Identity must be disposed once and not
    /// used afterwards.
    /// </summary>
    internal sealed class Identity : IDisposable
    {
        internal readonly SafeProcessHandle Handle;
        internal readonly int Id;
        internal readonly long Created;
        internal readonly string Image;
        /// <summary>
        /// The folder containing the image, which Acquire and AcquireAll compare with client roots,
        /// ignoring case.
        /// </summary>
        internal readonly string Root;
        internal Identity(SafeProcessHandle handle, int id, long created, string image) { Handle = handle; Id = id; Created = created; Image = image; Root = Path.GetDirectoryName(image)!; }
        /// <summary>
        /// A zero-millisecond wait never blocks. A timeout means the process is still running and a
        /// signalled handle means it has exited. Any other result, such as a failed wait, throws
        /// the identity message.
        /// </summary>
        internal bool IsAlive() { var result = WaitForSingleObject(Handle, 0); Need(result == WaitObject || result == WaitTimeout); return result == WaitTimeout; }
        /// <summary>
        /// Re-checks a live process: its creation time must still equal the captured one and its
        /// image must still resolve to the same path. An exited process passes without checks
        /// because it no longer counts.
        /// </summary>
        internal void Validate()
        {
            if (!IsAlive()) return;
            long c, e, k, u; Need(GetProcessTimes(Handle, out c, out e, out k, out u) && c == Created);
            Need(string.Equals(ImagePath(Handle, "SWGEmu.exe"), Image, StringComparison.OrdinalIgnoreCase));
        }
        public void Dispose() => Handle.Dispose();
    }
    /// <summary>
    /// Every verification step fails through here, so callers see only IdentityMessage and never
    /// the underlying Win32 error.
    /// </summary>
    private static void Need(bool value) { if (!value) throw new InvalidOperationException(IdentityMessage); }
    /// <summary>
    /// Asks the OS for the process's full image path, opens that file, and returns
    /// LaunchSafety.FinalPath of the open handle. The result therefore comes from the file actually
    /// opened, not from the queried string.
    /// </summary>
    private static string ImagePath(SafeProcessHandle handle, string basename = "SWGEmu.exe")
    {
        // The buffer holds 32768 characters. size goes in as that capacity and comes back as the
        // length written.
        var builder = new StringBuilder(32768); var size = builder.Capacity;
        Need(QueryFullProcessImageNameW(handle, 0, builder, ref size));
        // Refuses a relative path, or one whose file name differs from basename when compared
        // ignoring case.
        var path = builder.ToString(); Need(Path.IsPathFullyQualified(path) && Path.GetFileName(path).Equals(basename, StringComparison.OrdinalIgnoreCase));
        LaunchSafety.EnsureNoLinks(path, false);
        // Sharing read, write and delete lets the running client's executable be opened without
        // blocking other users of the file.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return LaunchSafety.FinalPath(file.SafeFileHandle);
    }
    /// <summary>
    /// basename is the process name without an extension. The image file name must equal that name
    /// plus .exe.
    /// </summary>
    internal static List<Identity> Discover(string basename = "SWGEmu")
    {
        var result = new List<Identity>(); var processes = Process.GetProcessesByName(basename);
        // On any unexpected exception the identities gathered so far are disposed before
        // rethrowing, and every Process object is disposed in all cases.
        try
        {
            foreach (var process in processes)
            {
                SafeProcessHandle? handle = null;
                try
                {
                    var id = process.Id;
                    // Only limited-query and synchronize rights are requested, which is enough for
                    // the image path, the process times and waiting.
                    handle = OpenProcess(QueryLimited | Synchronize, false, id);
                    // A process that cannot be opened is skipped with a warning, so it is left
                    // uncounted instead of failing discovery.
                    if (handle.IsInvalid) { handle.Dispose(); handle = null; Trace.TraceWarning("Unverifiable SWG process ignored by courtesy counter."); continue; }
                    var status = WaitForSingleObject(handle, 0);
                    if (status == WaitObject) { handle.Dispose(); handle = null; continue; }
                    // This check sits outside the inner try, so a failed wait aborts the whole
                    // discovery.
                    Need(status == WaitTimeout);
                    string image;
                    try
                    {
                        image = ImagePath(handle, basename + ".exe");
                        Need(GetProcessTimes(handle, out var created, out _, out _, out _));
                        result.Add(new Identity(handle, id, created, image));
                        // Ownership has passed to the Identity. Clearing the local keeps the
                        // finally block from closing a handle the Identity now uses.
                        handle = null;
                    }
                    catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
                    {
                        // A process that exited during inspection is dropped quietly. Any other
                        // failure leaves the process uncounted and logs a warning.
                        if (WaitForSingleObject(handle, 0) == WaitObject) { handle.Dispose(); handle = null; continue; }
                        Trace.TraceWarning("Unverifiable SWG image ignored by courtesy counter.");
                        continue;
                    }
                }
                finally { handle?.Dispose(); }
            }
            return result;
        }
        catch { foreach (var entry in result) entry.Dispose(); throw; }
        finally { foreach (var process in processes) process.Dispose(); }
    }
    /// <summary>
    /// Identities found under one admitted client root. The snapshot owns and disposes them.
    /// </summary>
    internal sealed class Snapshot : IDisposable
    {
        private readonly string root;
        private readonly List<Identity> identities;
        internal Snapshot(string root, List<Identity> identities) { this.root = root; this.identities = identities; }
        /// <summary>
        /// Evaluated on each read, so processes that exit after the snapshot drop out of the count.
        /// </summary>
        internal int Count => identities.Count(x => x.IsAlive());
        /// <summary>
        /// Refuses in three cases: a client setup process runs from the same folder, a captured
        /// identity no longer matches its process, or a fresh discovery finds a process that is not
        /// among the captured live ones. Processes are keyed as id:creation time, for example
        /// 4120:1337, so a client started after the snapshot makes this throw.
        /// </summary>
        internal void ValidateForReadOnly()
        {
            // Starts empty so that the finally block has a list to dispose even if Discover
            // throws.
            var setups = new List<Identity>();
            try
            {
                setups = Discover("SwgClientSetup_r");
                if (setups.Any(x => x.IsAlive() && string.Equals(x.Root, root, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Close client setup before opening another game client.");
            }
            finally { foreach (var setup in setups) setup.Dispose(); }
            foreach (var identity in identities) identity.Validate();
            using var now = Acquire(root);
            var current = new HashSet<string>(identities.Where(x => x.IsAlive()).Select(x => x.Id + ":" + x.Created), StringComparer.Ordinal);
            foreach (var entry in now.identities) Need(current.Contains(entry.Id + ":" + entry.Created));
        }
        /// <summary>
        /// Clearing after disposal makes a second Dispose do nothing and leaves Count at zero.
        /// </summary>
        public void Dispose() { foreach (var identity in identities) identity.Dispose(); identities.Clear(); }
    }
    /// <summary>
    /// Discovers every client process, keeps those whose folder equals the admitted root and
    /// disposes the rest at once. The caller owns the returned snapshot.
    /// </summary>
    internal static Snapshot Acquire(string input)
    {
        var root = LaunchSafety.AdmitRoot(input);
        var all = Discover();
        var matching = new List<Identity>(); foreach (var identity in all) if (string.Equals(identity.Root, root, StringComparison.OrdinalIgnoreCase)) matching.Add(identity); else identity.Dispose();
        return new Snapshot(root, matching);
    }
    /// <summary>
    /// Mutex ownership belongs to a thread, so Dispose must run on the thread that acquired the
    /// gate or ReleaseMutex throws.
    /// </summary>
    private sealed class MutexLease : IDisposable
    {
        private readonly Mutex mutex;
        internal MutexLease(Mutex mutex) { this.mutex = mutex; }
        public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
    }
    internal static int Count(string root) { using var snapshot = Acquire(root); return snapshot.Count; }
    /// <summary>
    /// Returns true when a client process from any folder is still running. The discovered handles
    /// are released either way.
    /// </summary>
    internal static bool AnyRunning() { var all = Discover(); try { return all.Any(x => x.IsAlive()); } finally { foreach (var identity in all) identity.Dispose(); } }
    /// <summary>
    /// A non-blocking, per-user gate. The name carries the current user's SID in the Global
    /// namespace, so launches by the same user in different sessions exclude each other while other
    /// users are unaffected.
    /// </summary>
    internal static IDisposable AcquireLaunchGate()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var sid = identity.User?.Value ?? throw new InvalidOperationException(IdentityMessage);
        var mutex = new Mutex(false, "Global\\GarteNix.ClientLaunch.User." + sid);
        var acquired = false;
        try
        {
            // WaitOne(0) returns at once. An abandoned mutex still grants ownership, so a holder
            // that died without releasing it does not block later launches.
            try { acquired = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) throw new InvalidOperationException("Another GarteNix client is starting. Wait a moment and press PLAY again.");
            return new MutexLease(mutex);
        }
        catch { if (acquired) mutex.ReleaseMutex(); mutex.Dispose(); throw; }
    }
    /// <summary>
    /// The limit is checked before the sign. A count of 3 or more raises ClientLimitException with
    /// LimitMessage, a negative count raises the identity message, and 0 to 2 pass.
    /// </summary>
    internal static void EnsureCapacity(int count) { if (count >= Maximum) throw new ClientLimitException(); Need(count >= 0); }
    /// <summary>
    /// Confirms that a just-started client runs the client executable directly inside root. A
    /// client that has already exited, including one that exits mid-check with an IO or identity
    /// error, is accepted silently.
    /// </summary>
    internal static void VerifyStarted(Process process, string root)
    {
        if (process.HasExited) return;
        try { Need(string.Equals(ImagePath(process.SafeHandle), Path.Combine(root, "SWGEmu.exe"), StringComparison.OrdinalIgnoreCase)); }
        catch (Exception exception) when (exception is IOException or InvalidOperationException) { if (process.HasExited) return; throw; }
    }
    /// <summary>
    /// The persisted form of an identity: process id, creation time and resolved image path.
    /// </summary>
    internal sealed record Record(int Id, long Created, string Image);
    /// <summary>
    /// A JSON list of started client processes, which lets AcquireAll count them even when they run
    /// from another folder.
    /// </summary>
    internal sealed class Ledger
    {
        private readonly string path;
        internal Ledger(string? testPath = null)
        {
            // A test path replaces the per-user file under local application data.
            path = testPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarteNix", "Launcher", "active-clients-v1.json");
        }
        /// <summary>
        /// Returns an empty list for a missing, oversized, malformed or unreadable file instead of
        /// throwing. Callers then count only processes under the current folder.
        /// </summary>
        internal List<Record> Read()
        {
            try
            {
                LaunchSafety.EnsureNoLinks(path, true);
                if (!File.Exists(path)) return new List<Record>();
                // 32768 is passed as the read bound, and a JSON null becomes an empty list.
                var records = JsonSerializer.Deserialize<List<Record>>(Controller.ReadBounded(path, 32768)) ?? new List<Record>();
                // The whole file is rejected if it holds more than 128 entries, or any entry with
                // a non-positive id or creation time, or with an image that is null, longer than
                // 1024 characters or not fully qualified.
                if (records.Count > 128 || records.Any(x => x == null || x.Id <= 0 || x.Created <= 0 || x.Image == null || x.Image.Length > 1024 || !Path.IsPathFullyQualified(x.Image)))
                {
                    Trace.TraceWarning("GarteNix session records invalid; using current-folder process count.");
                    return new List<Record>();
                }
                return records;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException)
            {
                Trace.TraceWarning("GarteNix session records unavailable; using current-folder process count.");
                return new List<Record>();
            }
        }
        /// <summary>
        /// Replaces the whole file by serialising to a uniquely named temporary file in the same
        /// folder, flushing it, and moving it over the target. The target is therefore only
        /// replaced by a fully written file.
        /// </summary>
        internal void Write(List<Record> records)
        {
            var directory = Path.GetDirectoryName(path)!;
            // The folder is checked before it is created and again afterwards, since it may not
            // exist at the first check.
            LaunchSafety.EnsureNoLinks(directory, true);
            Directory.CreateDirectory(directory);
            LaunchSafety.EnsureNoLinks(directory, false);
            LaunchSafety.EnsureNoLinks(path, true);
            // At most 128 records are written, matching the cap that Read accepts.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(records.Take(128));
            var temporary = Path.Combine(directory, "sessions-" + Guid.NewGuid().ToString("N") + ".tmp");
            // CreateNew fails instead of reusing an existing file, and Flush(true) writes through
            // to disk before the move.
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes); output.Flush(true); }
            LaunchSafety.EnsureNoLinks(path, true); File.Move(temporary, path, true);
        }
    }
    /// <summary>
    /// Live identities counted across all folders by AcquireAll. The snapshot owns and disposes
    /// them.
    /// </summary>
    internal sealed class GlobalSnapshot : IDisposable
    {
        private readonly List<Identity> identities;
        internal GlobalSnapshot(List<Identity> identities) { this.identities = identities; }
        internal int Count => identities.Count(x => x.IsAlive());
        internal void Validate() { foreach (var identity in identities) identity.Validate(); }
        /// <summary>
        /// Only processes still running become records, so exited clients are pruned from the
        /// ledger on the next write.
        /// </summary>
        internal List<Record> Records() => identities.Where(x => x.IsAlive()).Select(x => new Record(x.Id, x.Created, x.Image)).ToList();
        public void Dispose() { foreach (var identity in identities) identity.Dispose(); identities.Clear(); }
    }
    /// <summary>
    /// A live process counts if it runs from currentRoot or if a ledger record matches its id,
    /// creation time and image exactly. For example, a record with the right id but a creation time
    /// of 1 does not match. Counted identities are validated and uncounted ones are disposed.
    /// </summary>
    internal static GlobalSnapshot AcquireAll(string currentRoot, Ledger? ledger = null)
    {
        var records = (ledger ?? new Ledger()).Read();
        var all = Discover();
        var alive = new List<Identity>();
        // On failure every discovered identity is disposed, including those already kept or
        // disposed, and the exception propagates.
        try
        {
            foreach (var identity in all)
            {
                bool counted;
                if (!identity.IsAlive()) counted = false;
                else counted = string.Equals(identity.Root, currentRoot, StringComparison.OrdinalIgnoreCase) || records.Any(x => x.Id == identity.Id && x.Created == identity.Created && string.Equals(x.Image, identity.Image, StringComparison.OrdinalIgnoreCase));
                if (counted) { identity.Validate(); alive.Add(identity); }
                else identity.Dispose();
            }
            return new GlobalSnapshot(alive);
        }
        catch { foreach (var identity in all) identity.Dispose(); throw; }
    }
    /// <summary>
    /// Writes a new ledger made of the live records of before plus the started process. An already
    /// exited process is not recorded, and an image other than the client executable in root throws
    /// before anything is written.
    /// </summary>
    internal static void RecordStarted(Process process, string root, GlobalSnapshot before, Ledger? ledger = null)
    {
        if (process.HasExited) return;
        var image = ImagePath(process.SafeHandle);
        Need(string.Equals(image, Path.Combine(root, "SWGEmu.exe"), StringComparison.OrdinalIgnoreCase));
        Need(GetProcessTimes(process.SafeHandle, out var created, out _, out _, out _));
        var records = before.Records(); records.Add(new Record(process.Id, created, image));
        (ledger ?? new Ledger()).Write(records);
    }
}

/// <summary>
/// A self-check that runs without a test framework. Each Need counts an assertion and throws on
/// failure, and Run prints the total when it passes.
/// </summary>
internal static class ClientSessionsTests
{
    private static int assertions;
    private static void Need(bool value) { assertions++; if (!value) throw new InvalidOperationException("SESSION_TEST_FAILED"); }
    /// <summary>
    /// Passes only if the action throws InvalidOperationException or a subclass such as
    /// ClientLimitException, with the given message when one is supplied. Returning normally counts
    /// as a failure.
    /// </summary>
    private static void Refuse(Action action, string? message = null) { try { action(); } catch (InvalidOperationException exception) { Need(message == null || exception.Message == message); return; } throw new InvalidOperationException("SESSION_TEST_EXPECTED_REFUSAL"); }
    /// <summary>
    /// Starts a copy of the probe executable with a unique named manual-reset event as its
    /// argument, then waits up to 15 seconds for its ready line. Close sets the event and expects
    /// exit code 0 within 15 seconds.
    /// </summary>
    private sealed class Probe : IDisposable
    {
        private readonly System.Threading.EventWaitHandle exit;
        internal readonly Process Process;
        internal Probe(string root, string basename = "SWGEmu.exe")
        {
            var token = "Local\\GarteNix.SessionProbe." + Guid.NewGuid().ToString("N");
            exit = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, token);
            Process = Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(root, basename),
                WorkingDirectory = root,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                ArgumentList = { token }
            }) ?? throw new InvalidOperationException("PROBE_START");
            var ready = Process.StandardOutput.ReadLineAsync();
            Need(ready.Wait(TimeSpan.FromSeconds(15)) && ready.Result == "SESSION_PROBE_READY");
        }
        internal void Close() { exit.Set(); Need(Process.WaitForExit(15000) && Process.ExitCode == 0); }
        public void Dispose() { if (!Process.HasExited) Close(); Process.Dispose(); exit.Dispose(); }
    }
    private static string MakeRoot(string parent, string name, string probe)
    {
        var root = Path.Combine(parent, name);
        Directory.CreateDirectory(root);
        // Copies the executable, library, json and pdb files beside the probe so each copy can run
        // from its own folder.
        foreach (var file in Directory.EnumerateFiles(Path.GetDirectoryName(probe)!)) if (Path.GetExtension(file) is ".exe" or ".dll" or ".json" or ".pdb") File.Copy(file, Path.Combine(root, Path.GetFileName(file)));
        return LaunchSafety.AdmitRoot(root);
    }
    internal static void Run()
    {
        Need(true);
        // Exact policy is tested before, independently of, the expensive OS-backed admission.
        Refuse(() => ClientSessions.EnsureCapacity(ClientSessions.Maximum), ClientSessions.LimitMessage);
        ClientSessions.EnsureCapacity(2);
        // Off Windows, and when no probe executable is supplied, the run stops after the policy
        // checks above.
        if (Path.DirectorySeparatorChar != '\\') { Console.WriteLine("SKIP real-session processes: client roots need a Windows drive path and the probes a cross-process named event"); return; }
        var hook = Environment.GetEnvironmentVariable("EH_SESSION_PROBE_EXE");
        if (string.IsNullOrEmpty(hook)) { Console.WriteLine("SKIP real-session processes: EH_SESSION_PROBE_EXE not provided (courtesy message checked)"); return; }
        Need(File.Exists(hook) && Path.GetFileName(hook) == "SWGEmu.exe");
        var parent = Path.Combine(Path.GetTempPath(), "EH-Session-Test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(parent);
        try
        {
            var root1 = MakeRoot(parent, "a", hook);
            var root2 = MakeRoot(parent, "b", hook);
            var foreignRoot = MakeRoot(parent, "foreign", hook);
            var ledger = new ClientSessions.Ledger(Path.Combine(parent, "records", "active.json"));
            using var first = new Probe(root1);
            using var foreign = new Probe(foreignRoot);
            // Only the first probe runs under root1, and the foreign folder has no ledger record
            // yet, so both counts are 1.
            using (var snapshot = ClientSessions.Acquire(root1)) { Need(snapshot.Count == 1); snapshot.ValidateForReadOnly(); }
            using (var global = ClientSessions.AcquireAll(root1, ledger)) Need(global.Count == 1);
            using var second = new Probe(root2);
            using (var global = ClientSessions.AcquireAll(root1, ledger)) ClientSessions.RecordStarted(second.Process, root2, global, ledger);
            // A fresh Ledger on the same file shows that the record persisted, so the root2 client
            // counts alongside the root1 client.
            var crossLedger = new ClientSessions.Ledger(Path.Combine(parent, "records", "active.json"));
            using (var global = ClientSessions.AcquireAll(root1, crossLedger)) Need(global.Count == 2);
            using var third = new Probe(root2);
            using (var global = ClientSessions.AcquireAll(root1, crossLedger)) ClientSessions.RecordStarted(third.Process, root2, global, crossLedger);
            using (var global = ClientSessions.AcquireAll(root1, crossLedger))
            {
                Need(global.Count == 3);
                Refuse(() => ClientSessions.EnsureCapacity(global.Count), ClientSessions.LimitMessage);
            }
            // Closing one client frees a slot: the count falls to 2 and capacity is allowed again.
            second.Close();
            using (var before = ClientSessions.AcquireAll(root1, crossLedger)) { Need(before.Count == 2); ClientSessions.EnsureCapacity(before.Count); }
            // Saved here and written back at the end.
            var records = crossLedger.Read();
            var unusable = new ClientSessions.Ledger(Path.Combine(parent, "fake.json"));
            using (var own = ClientSessions.Acquire(foreignRoot)) Need(own.Count == 1);
            // A creation time of 1 cannot equal the foreign probe's real one, so the record does
            // not match and the foreign client stays uncounted.
            unusable.Write(new List<ClientSessions.Record> { new ClientSessions.Record(foreign.Process.Id, 1, Path.Combine(foreignRoot, "SWGEmu.exe")) });
            using (var global = ClientSessions.AcquireAll(root1, unusable)) Need(global.Count == 1);
            // Unparseable content falls back to an empty ledger instead of failing.
            File.WriteAllText(Path.Combine(parent, "fake.json"), "not-json");
            using (var global = ClientSessions.AcquireAll(root1, unusable)) Need(global.Count == 1);
            using (var snapshot = ClientSessions.Acquire(root1))
            {
                // A client started after the snapshot makes validation refuse. Once it exits, the
                // same snapshot validates again.
                using (var exiting = new Probe(root1)) { Refuse(snapshot.ValidateForReadOnly); exiting.Close(); snapshot.ValidateForReadOnly(); }
            }
            // A copy running under the setup name from root1 must block read-only validation.
            File.Copy(Path.Combine(root1, "SWGEmu.exe"), Path.Combine(root1, "SwgClientSetup_r.exe"));
            using (var setup = new Probe(root1, "SwgClientSetup_r.exe"))
            using (var snapshot = ClientSessions.Acquire(root1)) Refuse(snapshot.ValidateForReadOnly);
            using (ClientSessions.AcquireLaunchGate())
            {
                // Contention is tried from another task because the mutex is re-entrant on its
                // owning thread. Releasing it afterwards lets the next acquisition succeed.
                Need(Task.Run(() => { try { using (ClientSessions.AcquireLaunchGate()) return false; } catch (InvalidOperationException) { return true; } }).GetAwaiter().GetResult());
            }
            using (ClientSessions.AcquireLaunchGate()) { }
            crossLedger.Write(records);
        }
        finally { Directory.Delete(parent, true); }
        Console.WriteLine("PASS session courtesy limit: " + assertions + " assertions, real benign OS processes, restart/across-root records, foreign exclusion, close/reopen slot, gate race and exact fourth message");
    }
}

/// <summary>
/// Thrown when Maximum clients already run; PLAY reports it as a courtesy message, not a failure.
/// </summary>
internal sealed class ClientLimitException : InvalidOperationException
{
    internal ClientLimitException() : base(ClientSessions.LimitMessage) { }
}
