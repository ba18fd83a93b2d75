/*
 * Prepares a game folder for launch and repairs stock files from verified copies. EnsureGame tries
 * to admit the folder first. If admission fails because files are missing or incompatible, it
 * requires a clean source with at least two verified retail archives, takes the client lock,
 * checks again and then asks StockRepair.Restore to rebuild the stock executable. Restore finds
 * each file in candidate folders from Sources, in a bundled resource or by download, writes it to
 * a staging file, checks its size and hash, and only then replaces or creates the target file.
 * UserIncludeOnlineTests change the player's main config in several ways and require that the
 * launcher still reaches PLAY without changing player settings or receipts.
 */
namespace SeltaLix;

internal static class StockBootstrap
{
    /// <summary>
    /// Only these failures count as "not ready yet" and lead to the repair path. Any other
    /// exception from admission reaches the caller unchanged.
    /// </summary>
    private static bool MissingOrIncompatible(Exception error)
    {
        return error is FileNotFoundException ||
               error is UnsupportedGameException ||
               (error is InvalidOperationException && error.Message == "GAME_SIZE_REFUSED");
    }

    /// <summary>
    /// Returns true once two assets named bottom.tre or data_* exist under root and pass LeaseFile
    /// with their expected size and hash. Assets are tried smallest first, so the cheaper checks
    /// run first. A file that is absent, locked or fails the check is skipped, not reported. With
    /// only one matching file the method returns false.
    /// </summary>
    internal static bool HasRetailData(string root, CancellationToken token)
    {
        var seen = 0;
        foreach (var asset in AlraLix.StockAssets.Game
                     .Where(a => a.Name == "bottom.tre" || a.Name.StartsWith("data_", StringComparison.Ordinal))
                     .OrderBy(a => a.Size))
        {
            token.ThrowIfCancellationRequested();
            var path = Path.Combine(root, asset.Name);
            if (!File.Exists(path)) continue;
            try
            {
                using var file = LaunchSafety.LeaseFile(path, asset.Size, asset.Sha);
                if (++seen == 2) return true;
            }
            catch (Exception error) when (error is IOException ||
                                          error is UnauthorizedAccessException ||
                                          error is InvalidOperationException)
            {
            }
        }
        return false;
    }

    internal static void CheckCopySource(string root, CancellationToken token)
    {
        // The game is only admitted and then released at once. If it fails for a missing or
        // incompatible reason, the folder is still accepted when it holds enough verified retail
        // archives.
        try { using var _ = LaunchSafety.LeaseAdmittedGame(root, false); }
        catch (Exception error) when (MissingOrIncompatible(error))
        {
            if (!HasRetailData(root, token))
                throw new ClientBackupOrFolderException("Choose the folder where Star Wars Galaxies is installed.");
        }
    }

    internal static void EnsureGame(
        string root,
        IProgress<LauncherProgress>? progress,
        CancellationToken token)
    {
        try
        {
            using var _ = LaunchSafety.LeaseAdmittedGame(root, false);
            return;
        }
        catch (Exception error) when (MissingOrIncompatible(error))
        {
            // `throw;` rethrows the original admission error when the folder is not a clean
            // source, so it is not repaired.
            if (!WritableClientCopy.IsCleanSource(root)) throw;
            if (!HasRetailData(root, token))
                throw new ClientBackupOrFolderException("Choose your installed Star Wars Galaxies folder so GarteNix can prepare it.");
        }

        try
        {
            // Checks again under the client lock, because another process may have finished the
            // same repair between the unlocked check and this point.
            using var _ = LaunchSafety.AcquireClientLock(root);
            try
            {
                using var __ = LaunchSafety.LeaseAdmittedGame(root, false);
                return;
            }
            catch (Exception error) when (MissingOrIncompatible(error)) { }
            // The clean-source test is repeated under the lock, because the folder may have
            // changed since the unlocked check.
            if (!WritableClientCopy.IsCleanSource(root))
                throw new ClientBackupOrFolderException("The game folder changed while checking it. Press RETRY.");
            LaunchSafety.EnsureStopped();
            // Only the stock executable is restored here. The candidate sources come from Sources,
            // and nothing was chosen by the user.
            StockRepair.Restore(
                root,
                [new AlraLix.StockIssue(
                    AlraLix.StockAssets.StockGame,
                    "stock executable needed",
                    true)],
                StockRepair.Sources(root, null),
                progress,
                token);
            // Admits the folder once more after the repair. If the result still does not pass
            // admission, that exception goes to the caller.
            using (LaunchSafety.LeaseAdmittedGame(root, false)) { }
        }
        catch (Exception error) when (ClientFolderWriteException.IsDenied(error))
        {
            throw new ClientFolderWriteException(root, error);
        }
    }
}

internal sealed class StockDownloadException : IOException
{
    internal StockDownloadException(string file, Exception cause)
        : base("The download of " + file + " could not be verified. Check your connection and press RETRY to continue.", cause)
    {
    }
}

internal static class StockRepair
{
    /// <summary>
    /// True when root, as a full path with any trailing separator removed, names
    /// WritableClientCopy.Destination, ignoring case.
    /// </summary>
    internal static bool IsGameCopy(string root) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)),
            WritableClientCopy.Destination,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the list of candidate folders in priority order: the folder the user chose, then the
    /// remembered copy source, then fixed subfolder names under common parents and under the root,
    /// Games and library folders of every fixed drive.
    /// </summary>
    internal static IEnumerable<string> Sources(string target, string? chosen = null)
    {
        var values = new List<string>();
        if (!string.IsNullOrWhiteSpace(chosen))
            values.Add(chosen);
        var remembered = LauncherPreferences.ReadCopySource();
        if (remembered.Length != 0) values.Add(remembered);

        var roots = new List<string?>
        {
            Path.GetDirectoryName(target), Path.GetPathRoot(target),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        };
        if (remembered.Length != 0) roots.Add(Path.GetDirectoryName(remembered));
        foreach (var drive in DriveInfo.GetDrives())
            if (drive.DriveType == DriveType.Fixed)
            {
                roots.Add(drive.RootDirectory.FullName);
                roots.Add(Path.Combine(drive.RootDirectory.FullName, "Games"));
                roots.Add(Path.Combine(
                    drive.RootDirectory.FullName,
                    "SteamLibrary",
                    "steamapps",
                    "common"));
            }
        foreach (var parent in roots)
            if (!string.IsNullOrEmpty(parent))
                foreach (var name in new[]
                {
                    "StarWarsGalaxies", "Star Wars Galaxies", "SWGEmu",
                    "Sony\\Station\\Star Wars Galaxies",
                    "Steam\\steamapps\\common\\Star Wars Galaxies"
                })
                    values.Add(Path.Combine(parent, name));

        // Duplicates are removed ignoring case, keeping the first and highest-priority entry. The
        // target itself and folders that do not exist are left out. The filter runs lazily, so
        // Directory.Exists is checked each time the result is enumerated.
        return values.Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(path => !string.Equals(
                       Path.TrimEndingDirectorySeparator(path),
                       target,
                       StringComparison.OrdinalIgnoreCase) &&
                           Directory.Exists(path));
    }

    /// <summary>
    /// Hash callback for StockAssets.Check. The length must equal the expected size before hashing,
    /// so a file that is growing or truncated throws IOException instead of giving a hash. The
    /// digest is lower-case hex SHA-256.
    /// </summary>
    private static string Digest(string path, long size)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        LaunchSafety.VerifyOpenPath(stream, path);
        if (stream.Length != size) throw new IOException("File changed while checking.");
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream))
            .ToLowerInvariant();
    }

    /// <summary>
    /// Returns the first source folder whose copy of the asset passes LeaseFile with the expected
    /// size and hash, or null. The caller owns the returned stream and must dispose it.
    /// </summary>
    private static FileStream? FindSource(
        IEnumerable<string> sources,
        AlraLix.StockAsset asset,
        CancellationToken token)
    {
        foreach (var parent in sources)
        {
            token.ThrowIfCancellationRequested();
            try { return LaunchSafety.LeaseFile(Path.Combine(parent, asset.Name), asset.Size, asset.Sha); }
            catch (Exception error) when (error is IOException ||
                                          error is UnauthorizedAccessException ||
                                          error is InvalidOperationException) { }
        }
        return null;
    }

    internal static void Restore(
        string target,
        AlraLix.StockIssue[] issues,
        IEnumerable<string> sources,
        IProgress<LauncherProgress>? progress = null,
        CancellationToken token = default)
    {
        // The sources are made into an array once, so the lazy folder scan is not repeated for
        // each issue.
        var sourceArray = sources.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var unresolved = new List<AlraLix.StockIssue>();
        foreach (var issue in issues)
        {
            token.ThrowIfCancellationRequested();
            var issueAsset = issue.Asset;
            var finalCheck = AlraLix.StockAssets.Check(
                target,
                issueAsset,
                Digest);
            // Every issue is checked again on disk. Null means the file is already correct now, so
            // it is skipped.
            if (finalCheck == null) continue;
            if (!finalCheck.CanRepair) { unresolved.Add(finalCheck); continue; }
            progress?.Report(new LauncherProgress(
                "Looking for a verified copy of " + issueAsset.Name, 0, 0));
            // A seed-only default config comes from the assembly's embedded resource. Every other
            // asset is looked for in the source folders.
            using var source = issueAsset.SeedOnly &&
                               AlraLix.StockAssets.DefaultConfigs.Contains(issueAsset)
                ? typeof(StockRepair).Assembly.GetManifestResourceStream("SeltaLix.Default." + issueAsset.Name)
                  ?? throw new IOException("Bundled settings are unavailable.")
                : FindSource(sourceArray, issueAsset, token);
            var download = source == null && AlraLix.StockAssets.CanDownload(issueAsset);
            // A required asset with no source and no download stays unresolved. An optional one
            // continues so that its bad copy can be moved aside.
            if (source == null && !issueAsset.Optional && !download)
            {
                unresolved.Add(finalCheck);
                continue;
            }
            var update = Path.Combine(target, "gartenix-update-cache", "base-repair");
            // Link checks run before and after the staging folder is created, so files are never
            // staged through a link.
            LaunchSafety.EnsureNoLinks(update, true);
            Directory.CreateDirectory(update);
            LaunchSafety.EnsureNoLinks(update, false);
            // The GUID makes the names of the staging file and the backup unique for each attempt,
            // so FileMode.CreateNew does not collide with earlier leftovers.
            var stageId = Guid.NewGuid().ToString("N");
            var partial = Path.Combine(update, stageId + ".partial");
            var destination = Path.Combine(target, issueAsset.Name);
            var backup = Path.Combine(update, stageId + "-" + issueAsset.Name + ".before");
            // An optional asset with nothing to restore from: if the file still needs repair, it
            // is moved to the backup path and not kept in place.
            if (source == null && !download)
            {
                token.ThrowIfCancellationRequested();
                LaunchSafety.EnsureNoLinks(destination, false);
                var second = AlraLix.StockAssets.Check(
                    target,
                    issueAsset,
                    Digest);
                if (second?.CanRepair == true) File.Move(destination, backup);
                continue;
            }
            var stageCreated = false;
            try
            {
                using (var writer = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stageCreated = true;
                    if (download)
                        DownloadStore.DownloadStock(issueAsset, writer, progress, token);
                    else
                    {
                        // A 512 KiB buffer (524288 bytes). For a 1,200,000-byte asset, progress is
                        // reported at 524288, 1048576 and 1200000.
                        var buffer = new byte[512 * 1024];
                        int read;
                        while ((read = source!.Read(buffer)) > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            writer.Write(buffer, 0, read);
                            progress?.Report(new LauncherProgress("Restoring " + issueAsset.Name, writer.Position, issueAsset.Size));
                        }
                    }
                    // Flush(true) writes the bytes to disk before the staging file is checked and
                    // swapped in.
                    writer.Flush(true);
                }
                // The finished staging file must pass the same size and hash check, so an
                // incomplete download or copy never replaces the target.
                using (LaunchSafety.LeaseFile(partial, issueAsset.Size, issueAsset.Sha)) { }
                token.ThrowIfCancellationRequested();
                LaunchSafety.EnsureNoLinks(update, false);
                LaunchSafety.EnsureNoLinks(destination, true);
                if (File.Exists(destination))
                {
                    // An existing seed-only file is the player's own and is kept. stageCreated is
                    // still true here, so the finally block deletes the staging file.
                    if (issueAsset.SeedOnly) continue;
                    var second = AlraLix.StockAssets.Check(
                        target,
                        issueAsset,
                        Digest);
                    // If the target became correct while staging, it is left as it is and the
                    // staging file is deleted.
                    if (second == null) continue;
                    // File.Replace swaps the verified file in and keeps the old one as the backup.
                    File.Replace(partial, destination, backup);
                }
                else File.Move(partial, destination);
                // The staging file now lives at the destination, so clearing the flag keeps
                // finally from deleting it.
                stageCreated = false;
            }
            finally { if (stageCreated) File.Delete(partial); }
        }
        // Every issue is attempted first. The ones that could not be repaired are reported
        // together in one StockProblem.
        if (unresolved.Count != 0)
            throw new AlraLix.StockProblem(
                target,
                unresolved.ToArray(),
                true);
    }
}

/// An installed user include can be active or commented; either shape must
/// reach PLAY without rewriting the player's config, resolution or recovery
/// receipts.
internal static class UserIncludeOnlineTests
{
    internal static void Check(string root, bool initiallyActive, CancellationToken token)
    {
        // The original text is kept and written back in finally, so the config ends as it started
        // even when a check throws.
        var main = Path.Combine(root, "swgemu.cfg");
        var options = Path.Combine(root, "options.cfg");
        var user = Path.Combine(root, "user.cfg");
        var original = File.ReadAllText(main, System.Text.Encoding.ASCII);
        var initial = initiallyActive ? ".include \"user.cfg\"" : "# .include \"user.cfg\"";
        var other = initiallyActive ? "# .include \"user.cfg\"" : ".include \"user.cfg\"";
        var index = original.IndexOf(initial, StringComparison.Ordinal);
        // The initial shape must be present. When it is active, no commented include may also be
        // present, because only the first occurrence is swapped.
        if (index < 0 || (initiallyActive &&
                          (original.Contains("# .include \"user.cfg\"", StringComparison.Ordinal) ||
                           original.Contains("#.include \"user.cfg\"", StringComparison.Ordinal))))
            throw new InvalidOperationException("INCLUDE_ONLINE_MISSING_INITIAL_SHAPE");
        // Swaps only the first occurrence. For example, the active form is replaced by the
        // commented form, and the rest of the text stays the same.
        var swapped = original[..index] + other + original[(index + initial.Length)..];
        var receipts = new[]
        {
            Path.Combine(root, ".elder-public-clean-v2", "record.txt"),
            Path.Combine(root, ".lantabex-anchor-v1", "anchor.txt"),
            Path.Combine(root, ".elder-managed-settings-v2", "receipt.txt"),
            Path.Combine(root, ".elder-fps-v1", "policy.txt")
        };
        var receiptBytes = receipts.Select(File.ReadAllBytes).ToArray();
        var hadResolution = AlraLix.ResolutionConfig.ReadFolder(root);
        // The three shapes are the toggled include, the same commented form without the space
        // after '#', and finally the original. The run therefore ends on the starting state.
        var shapes = new[]
        {
            swapped,
            initiallyActive
                ? swapped.Replace("# .include \"user.cfg\"", "#.include \"user.cfg\"", StringComparison.Ordinal)
                : original.Replace("# .include \"user.cfg\"", "#.include \"user.cfg\"", StringComparison.Ordinal),
            original
        };
        try
        {
            foreach (var text in shapes)
            {
                File.WriteAllText(main, text, System.Text.Encoding.ASCII);
                // Each shape is inspected twice, so a second launch must not change anything the
                // first one left.
                for (var pass = 0; pass < 2; pass++)
                {
                    using var session = new Controller.ReadySession();
                    var state = new Controller(null, token, session).InspectPlayerFolder(root);
                    if (state.Kind != LauncherKind.Play || session.Context == null)
                        throw new InvalidOperationException("INCLUDE_ONLINE_DID_NOT_REACH_PLAY: " + state.Message);
                    var after = hadResolution ==
                        AlraLix.ResolutionConfig.ReadFolder(root);
                    if (File.ReadAllText(main, System.Text.Encoding.ASCII) != text || !after)
                        throw new InvalidOperationException("INCLUDE_ONLINE_CHANGED_PLAYER_PREFERENCE");
                    // The FPS value is read from user.cfg only when the include is active at the
                    // start of a line. Otherwise, or when user.cfg has no value, it is read from
                    // options.cfg. Either way it must be "60".
                    var source = System.Text.RegularExpressions.Regex.IsMatch(
                        text,
                        @"(?m)^\.include ""user\.cfg""\r?$")
                        ? LantaBex.FpsConfig.Value(File.ReadAllBytes(user))
                        : null;
                    source ??= LantaBex.FpsConfig.Value(File.ReadAllBytes(options));
                    if (source != "60") throw new InvalidOperationException("INCLUDE_ONLINE_DROPPED_FPS_CAP");
                    for (var i = 0; i < receipts.Length; i++)
                        if (!File.ReadAllBytes(receipts[i]).SequenceEqual(receiptBytes[i]))
                            throw new InvalidOperationException("INCLUDE_ONLINE_CHANGED_RECOVERY_RECEIPT");
                }
            }
        }
        finally
        {
            // The config is put back as it was at the start, even when a check fails.
            File.WriteAllText(main, original, System.Text.Encoding.ASCII);
        }
        Console.WriteLine("PASS installed user include to PLAY: "+(initiallyActive ? "active->commented->active" : "commented->active->commented"));
    }

    /// A stale or unreadable receipt must still let either include choice reach
    /// PLAY, while changes to protected files are refused.
    internal static void CheckStaleBackup(string root, CancellationToken token)
    {
        var main = Path.Combine(root, "swgemu.cfg");

        // Writes the text, requires PLAY with the live config, and requires that the VPS policy
        // and a full admission lease succeed. The main config must still hold exactly what was
        // written.
        void RequirePlay(string text)
        {
            File.WriteAllText(main, text, System.Text.Encoding.ASCII);
            using var session = new Controller.ReadySession();
            var state = new Controller(null, token, session).InspectPlayerFolder(root);
            if (state.Kind != LauncherKind.Play || session.Context?.UsesLiveConfig != true)
                throw new InvalidOperationException(
                    "LIVE_CONFIG_RECOVERY_DID_NOT_REACH_PLAY: " + state.Message);
            VpsConnectionPolicy.RequireVps(root);
            using var lease = LaunchSafety.LeaseAdmittedGame(root, true, true);
            if (File.ReadAllText(main, System.Text.Encoding.ASCII) != text)
                throw new InvalidOperationException("LIVE_CONFIG_RECOVERY_REWROTE_USER_INCLUDE");
        }

        // Passes only when inspection throws InvalidOperationException before a context is set. If
        // inspection returns normally, the test fails. If it throws with a context set, that
        // exception goes to the caller.
        void RequireBlocked()
        {
            using var session = new Controller.ReadySession();
            try { new Controller(null, token, session).InspectPlayerFolder(root); }
            catch (InvalidOperationException) when (session.Context == null) { return; }
            throw new InvalidOperationException(
                "LIVE_CONFIG_RECOVERY_ACCEPTED_CHANGED_PROTECTED_FILE");
        }

        var live = Path.Combine(root, "swgemu_live.cfg");
        var receipt = Path.Combine(
            root,
            ".elder-public-clean-v2",
            "record.txt");
        var original = File.ReadAllBytes(main);
        var originalLive = File.ReadAllBytes(live);
        // Adds a leading comment line and converts line endings to LF, so the config differs from
        // the recorded original while the include stays intact.
        var outside = "# Local settings\n" + System.Text.Encoding.ASCII
            .GetString(original).Replace("\r\n", "\n", StringComparison.Ordinal);
        string[] preserved =
        {
            receipt,
            Path.Combine(root, ".lantabex-anchor-v1", "anchor.txt"),
            Path.Combine(root, ".elder-managed-settings-v2", "receipt.txt"),
            Path.Combine(root, ".elder-fps-v1", "policy.txt"),
            Path.Combine(root, "options.cfg"),
            Path.Combine(root, "user.cfg"),
            Path.Combine(root, "SWGEmu.exe")
        };
        var protectedBytes = preserved.Select(File.ReadAllBytes).ToArray();
        try
        {
            // The include goes from active to commented, to commented with a space, and back to
            // active. The four steps end in the active state.
            foreach (var prefix in new[] { "", "#", "# ", "" })
                RequirePlay(outside.Replace(
                    ".include \"user.cfg\"",
                    prefix + ".include \"user.cfg\"",
                    StringComparison.Ordinal));
            for (var i = 0; i < preserved.Length; i++)
                if (!File.ReadAllBytes(preserved[i]).SequenceEqual(protectedBytes[i]))
                    throw new InvalidOperationException(
                        "LIVE_CONFIG_RECOVERY_CHANGED_BACKUP_OR_SETTINGS");

            // A receipt that cannot be parsed must not stop PLAY, and it must be left byte for
            // byte as it was.
            File.WriteAllText(receipt, "Unreadable historical receipt\n", System.Text.Encoding.ASCII);
            RequirePlay(System.Text.Encoding.ASCII.GetString(original));
            if (File.ReadAllText(receipt, System.Text.Encoding.ASCII) !=
                "Unreadable historical receipt\n")
                throw new InvalidOperationException("LIVE_CONFIG_RECOVERY_OVERWROTE_DAMAGED_BACKUP");

            // An extra include in the main config and a change to the live archive config must
            // both be refused.
            File.AppendAllText(main, "\n.include \"other.cfg\"\n", System.Text.Encoding.ASCII);
            RequireBlocked();
            File.WriteAllBytes(main, original);
            File.AppendAllText(live, "\n# Changed live archive config\n", System.Text.Encoding.ASCII);
            RequireBlocked();
            Console.WriteLine(
                "PASS live config recovery: stale or unreadable receipt, both include choices to PLAY, player files preserved, protected changes refused");
        }
        finally
        {
            // Restores the main and live configs and the first receipt, then applies the VPS
            // policy again, so the folder is usable after the test even if it failed.
            File.WriteAllBytes(main, original);
            File.WriteAllBytes(live, originalLive);
            File.WriteAllBytes(receipt, protectedBytes[0]);
            VpsConnectionPolicy.Apply(root, token);
        }
    }
}
