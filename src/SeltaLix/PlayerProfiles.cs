/*
 * Copies the game's local profiles folder into a prepared stage, merging a VirtualStore copy and a
 * physical copy into a temporary sibling folder. The sibling is moved into place only when the
 * destination is still absent and something was copied. Files are copied through partial names and
 * never overwrite what already exists, so the first source to supply a path keeps it. I/O, access
 * and invalid-operation failures become trace warnings, while cancellation and other exceptions
 * still propagate after the temporary folder is removed.
 */
using System.Diagnostics;

namespace SeltaLix;

internal static class PlayerProfiles
{
    internal const string FolderName = "profiles";

    /// <summary>
    /// The match ignores case, so "Profiles" and "PROFILES" also count.
    /// </summary>
    internal static bool IsFolderName(string name) => name.Equals(FolderName, StringComparison.OrdinalIgnoreCase);

    // Only a SWG location stored under a Program Files tree can use Windows'
    // path-specific VirtualStore namespace.
    internal static string? VirtualStoreSource(string gameRoot)
    {
        // The x86 folder is tried first, and the first Program Files root containing the game
        // decides the result.
        foreach (var folderId in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            var programFiles = Environment.GetFolderPath(folderId);
            if (programFiles.Length == 0)
            {
                continue;
            }
            var root = Path.TrimEndingDirectorySeparator(programFiles);
            // Appending the separator stops a sibling such as "Program Files Extra" from matching,
            // and stops the Program Files folder itself from matching.
            if (!gameRoot.StartsWith(root + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // For example, C:\Program Files (x86)\Game gives Program Files (x86)\Game, so the
            // result is <LocalAppData>\VirtualStore\Program Files (x86)\Game\profiles.
            var relative = Path.GetRelativePath(Path.GetPathRoot(gameRoot)!, gameRoot);
            var data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return data.Length == 0 ? null : Path.Combine(data, "VirtualStore", relative, FolderName);
        }
        return null;
    }

    // Physical folders are copied defensively. VirtualStore is included only to
    // restore stock SWGEmu's previous profiles when those profiles remain there.
    internal static void CopyIfMissing(string gameStage, string? physicalSource,
        string? virtualSource, CancellationToken token)
    {
        var destination = Path.Combine(gameStage, FolderName);
        // Path.Exists also counts a file, so any entry already at the destination blocks the copy,
        // and Directory.Exists returns false for a null source.
        if (Path.Exists(destination) || (!Directory.Exists(physicalSource)
            && !Directory.Exists(virtualSource)))
        {
            return;
        }

        // Build in an all-or-nothing sibling before publishing. Profiles are a
        // convenience inside a disposable stage and must never abort Play.
        var staging = Path.Combine(Path.GetDirectoryName(gameStage)!, ".eh-profiles-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(staging);
            LaunchSafety.EnsureNoLinks(staging, false);
            // VirtualStore is copied first, and later copies skip existing paths, so its files win
            // wherever both sources have the same relative path.
            CopyOptionalTree(virtualSource, staging, token);
            CopyOptionalTree(physicalSource, staging, token);
            // The token is checked after both copies and before the move, so a cancelled run never
            // publishes a partial folder; the finally block still deletes the staging folder.
            token.ThrowIfCancellationRequested();
            // Renaming into the empty destination never replaces a raced folder.
            if (Directory.EnumerateFileSystemEntries(staging).Any())
            {
                Directory.Move(staging, destination);
            }
        }
        catch (Exception e) when (Unavailable(e))
        {
            Trace.TraceWarning("Local SWG profiles could not be copied: " + e.GetType().Name);
        }
        finally
        {
            try
            {
                if (Directory.Exists(staging))
                {
                    // After a successful move the staging path no longer exists, so only
                    // unpublished or failed copies are deleted here.
                    Directory.Delete(staging, true);
                }
            }
            catch (Exception e) when (Unavailable(e))
            {
                Trace.TraceWarning("Temporary SWG profile copy could not be removed: "
                    + e.GetType().Name);
            }
        }
    }

    private static void CopyOptionalTree(string? source, string destination,
        CancellationToken token)
    {
        if (source == null || !Directory.Exists(source))
        {
            return;
        }

        // Check the root before enumerating it. Reparse points below are
        // skipped, and each entry fails independently of the others.
        try
        {
            // If the root check or enumeration throws, the outer catch skips this whole source
            // with one warning.
            LaunchSafety.EnsureNoLinks(source, false);
            foreach (var item in Directory.EnumerateFileSystemEntries(source))
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    var attributes = File.GetAttributes(item);
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }
                    var target = Path.Combine(destination, Path.GetFileName(item));
                    if ((attributes & FileAttributes.Directory) != 0)
                    {
                        // A file at this path is a malformed user profiles
                        // folder and must not replace destination/profiles.
                        if (File.Exists(target))
                        {
                            continue;
                        }
                        // CreateDirectory succeeds on an existing folder, so a second source
                        // merges into folders the first one created.
                        Directory.CreateDirectory(target);
                        CopyOptionalTree(item, target, token);
                    }
                    else if (!Path.Exists(target))
                    {
                        CopyFile(item, target, token);
                    }
                }
                catch (Exception e) when (Unavailable(e))
                {
                    Trace.TraceWarning("A local SWG profile entry could not be copied: "
                        + e.GetType().Name);
                }
            }
        }
        catch (Exception e) when (Unavailable(e))
        {
            Trace.TraceWarning("A local SWG profile directory could not be read: "
                + e.GetType().Name);
        }
    }

    private static void CopyFile(string source, string destination,
        CancellationToken token)
    {
        // Reject links before opening the source, then re-check the opened path.
        LaunchSafety.EnsureNoLinks(source, false);
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read,
            FileShare.Read);
        LaunchSafety.VerifyOpenPath(input, source);
        // The partial name is unique beside the destination, so the final File.Move is a rename on
        // the same volume.
        var partial = destination + ".eh-copy-" + Guid.NewGuid().ToString("N");
        var created = false;
        try
        {
            using (var output = new FileStream(partial, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                // The flag is set only after CreateNew succeeds, so the finally block never
                // deletes a file this call did not create.
                created = true;
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = input.Read(buffer)) != 0)
                {
                    token.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                }
            }
            // No overwrite: a concurrently created SWG profile wins.
            File.Move(partial, destination, false);
            created = false;
        }
        finally
        {
            if (created)
            {
                File.Delete(partial);
            }
        }
    }

    /// <summary>
    /// Only these types are treated as non-fatal; OperationCanceledException and any other
    /// exception pass through these filters.
    /// </summary>
    private static bool Unavailable(Exception error) =>
        error is IOException or UnauthorizedAccessException or InvalidOperationException;
}
