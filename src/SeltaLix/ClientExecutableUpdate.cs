using LantaBex;

namespace SeltaLix;

/// <summary>
/// Keeps SWGEmu.exe at the newest revision of the signed client catalog, with the player's
/// frame-rate cap carried over. Without any catalog, the known build gets the crafting hopper
/// patch instead.
/// </summary>
internal static class ClientExecutableUpdate
{
    internal static void Apply(string root, bool online, bool runningClients,
        IProgress<LauncherProgress>? progress, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // A running client holds SWGEmu.exe open, so nothing is fetched or written until it exits.
        if (runningClients) return;
        var cached = ClientExecutableCatalog.ReadCached(root);
        var signed = online ? ChannelAuthority.FetchOptionalClientCatalog(cancellation) : null;
        var catalog = signed == null ? cached : ClientExecutableCatalog.Parse(signed);
        if (catalog == null)
        {
            CraftHopperPolicy.Apply(root, cancellation);
            return;
        }
        // A fetched catalog must extend the cached one, so an older signed catalog cannot roll the
        // client back.
        catalog.RequireAdvance(cached);
        using var _ = LaunchSafety.AcquireClientLock(root, true);
        byte[] current;
        using (var input = LaunchSafety.LeaseAdmittedGame(root, false, false, catalog))
        {
            current = new byte[(int)input.Length];
            input.ReadExactly(current);
        }
        var cache = Path.Combine(root, "gartenix-update-cache");
        LaunchSafety.EnsureNoLinks(cache, true);
        Directory.CreateDirectory(cache);
        LaunchSafety.EnsureNoLinks(cache, false);
        // The catalog is stored before the executable changes, so admission and ManagedSet already
        // know the new revision's size and cap offset.
        if (signed != null && (cached == null || !cached.SignedBytes().AsSpan().SequenceEqual(signed)))
            Replace(cache, ClientExecutableCatalog.CachedPath(root), signed, null, cancellation);
        if (catalog.Latest.Matches(current)) return;
        var cap = FpsExecutable.ManagedCap(current, catalog);
        using var download = new MemoryStream();
        DownloadStore.DownloadExecutable(catalog.Latest, download, progress, cancellation);
        Replace(cache, Path.Combine(root, "SWGEmu.exe"),
            FpsExecutable.ManagedSet(root, download.ToArray(), cap), current, cancellation);
    }

    /// <summary>
    /// Stages the bytes in the update cache, on the same volume as the target, and swaps them in.
    /// When previous is given, the target must still hold exactly those bytes and no game may run.
    /// </summary>
    static void Replace(string cache, string path, byte[] bytes, byte[]? previous,
        CancellationToken cancellation)
    {
        var temporary = Path.Combine(cache, "client-" + Guid.NewGuid().ToString("N") + ".partial");
        var hash = Core.Hash(bytes);
        var created = false;
        try
        {
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None))
            {
                created = true;
                output.Write(bytes);
                output.Flush(true);
            }
            using (LaunchSafety.LeaseFile(temporary, bytes.Length, hash)) { }
            if (previous != null)
            {
                using (LaunchSafety.LeaseFile(path, previous.Length, Core.Hash(previous))) { }
                LaunchSafety.EnsureStopped();
            }
            cancellation.ThrowIfCancellationRequested();
            LaunchSafety.EnsureNoLinks(path, true);
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
            created = false;
            using (LaunchSafety.LeaseFile(path, bytes.Length, hash)) { }
        }
        finally
        {
            if (created) File.Delete(temporary);
        }
    }
}

internal static class ClientExecutableUpdateTests
{
    static void Need(bool value) { if (!value) throw new InvalidOperationException("CLIENT_EXECUTABLE_UPDATE_TEST"); }

    /// <summary>
    /// Starts from the installed executable with its hopper patch undone and the same cap, the
    /// state an older install leaves behind.
    /// </summary>
    internal static void Run(byte[] installed)
    {
        var root = Directory.CreateTempSubdirectory("EH-client-executable-").FullName;
        try
        {
            var exe = Path.Combine(root, "SWGEmu.exe");
            var cap = FpsExecutable.Cap(installed);
            var older = FpsExecutable.Set(FpsExecutable.Canonical(installed), cap);
            File.WriteAllBytes(exe, older);
            ClientExecutableUpdate.Apply(root, true, true, null, CancellationToken.None);
            Need(File.ReadAllBytes(exe).AsSpan().SequenceEqual(older) &&
                !Directory.Exists(Path.Combine(root, "gartenix-update-cache")));
            ClientExecutableUpdate.Apply(root, true, false, null, CancellationToken.None);
            var updated = File.ReadAllBytes(exe);
            var catalog = ClientExecutableCatalog.ReadCached(root);
            // With no published catalog only the hopper patch is added; with one the executable is
            // its newest revision. The cap is kept either way.
            Need(catalog == null ? updated.AsSpan().SequenceEqual(installed) : catalog.Latest.Matches(updated));
            Need(FpsExecutable.ManagedCap(root, updated) == cap);
            var written = File.GetLastWriteTimeUtc(exe);
            ClientExecutableUpdate.Apply(root, false, false, null, CancellationToken.None);
            Need(File.GetLastWriteTimeUtc(exe) == written);
            Console.WriteLine("PASS client executable update: nothing written while clients run, newest catalog revision or hopper patch, FPS cap kept, offline repeat unchanged");
        }
        finally { Directory.Delete(root, true); }
    }
}
