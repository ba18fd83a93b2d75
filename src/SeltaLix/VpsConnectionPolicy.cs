/*
 * Rewrites the client's login configuration to point at a fixed server, and makes a separate
 * writable copy of a client folder that has no launcher records. VpsConnectionPolicy validates the
 * current login file with Canonical, keeps a one-time backup of its exact bytes, then swaps in the
 * new content through a flushed temporary file and File.Replace, all while holding the exclusive
 * client lock. WritableClientCopy scans a source tree into file and directory lists, checks free
 * space, copies into a hidden stage folder beside the destination, adds player profiles, and
 * renames the stage into place only once every step has passed. ClientFolderWriteException tells
 * access-denied failures apart from other errors. WritableClientCopyTests drives both paths on
 * real folders, and on Windows it adds a deny ACL and read-only attributes to exercise the failure
 * cases.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using LantaBex;

namespace SeltaLix
{
  // Reversible repointing of the stock login configuration. The file is re-read and
  // hash-verified under the client lock, with the game stopped, before any byte changes.
  internal static class VpsConnectionPolicy
  {
    internal const string Name = "swgemu_login.cfg";
    internal const string BackupName = Name + ".gartenix-before-vps";
    internal const string Address = "203.0.113.10";
    internal const int Port = 44453;
    /// <summary>
    /// Canonical returns this text for any login file it accepts, so Original is what a valid file
    /// maps to, whatever address or port it actually holds.
    /// </summary>
    internal const string Original = "[ClientGame]\r\nloginServerAddress0=127.0.0.1\r\nloginServerPort0=54453";
    /// <summary>
    /// The port is written out as a literal here, so changing Port does not change the content that
    /// is written or verified.
    /// </summary>
    internal const string Vps = "[ClientGame]\r\nloginServerAddress0=" + Address + "\r\nloginServerPort0=44453";

    /// <summary>
    /// Only the login file is checked; bytes for any other name come back unchanged. The file is
    /// accepted only as printable ASCII plus tab, CR and LF, with one case-insensitive [ClientGame]
    /// header before any setting, and only the two login keys, each at most once. The address is
    /// required and must parse as a DNS name or an IPv4 address. The port may be absent, but if
    /// present it must be bare digits from 1 to 65535. For example,
    /// "[clientgame]\nloginServerAddress0 = example.com" passes and yields the bytes of Original.
    /// </summary>
    internal static byte[] Canonical(string name, byte[] bytes)
    {
      if (name != Name) { return bytes; }
      foreach (byte value in bytes) { Core.Require(value == 9 || value == 10 || value == 13 || (value >= 32 && value <= 126)); }
      bool section = false;
      bool address = false;
      bool port = false;
      foreach (string raw in Encoding.ASCII.GetString(bytes).Split('\n'))
      {
        string line = raw.TrimEnd('\r');
        // A CR anywhere except directly before the LF counts as a bad line ending and fails the
        // check.
        Core.Require(!line.Contains('\r'));
        line = line.Trim();
        // Blank lines and lines starting with # or ; are ignored, wherever they appear.
        if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';')) { continue; }
        if (line.Equals("[ClientGame]", StringComparison.OrdinalIgnoreCase))
        {
          Core.Require(!section);
          section = true;
          continue;
        }
        int separator = line.IndexOf('=');
        // Every setting must come after the header, and its key cannot be empty: "=80" fails
        // because the separator sits at index 0.
        Core.Require(section && separator > 0);
        string key = line.Substring(0, separator).Trim();
        string setting = line.Substring(separator + 1).Trim();
        if (key.Equals("loginServerAddress0", StringComparison.OrdinalIgnoreCase))
        {
          Core.Require(!address && Uri.CheckHostName(setting) is UriHostNameType.Dns or UriHostNameType.IPv4);
          address = true;
        }
        else if (key.Equals("loginServerPort0", StringComparison.OrdinalIgnoreCase))
        {
          // NumberStyles.None rules out signs, so "+80" fails. A value too large for int makes
          // TryParse return false and fails as well.
          Core.Require(!port && int.TryParse(setting, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) && parsed >= 1 && parsed <= 65535);
          port = true;
        }
        else
        {
          Core.Require(false);
        }
      }
      Core.Require(address);
      return Encoding.ASCII.GetBytes(Original);
    }

    /// <summary>
    /// Hands LaunchSafety.LeaseFile the exact byte count and hash of the Vps text, so the lease is
    /// bound to that content.
    /// </summary>
    internal static FileStream LeaseVps(string root) { return LaunchSafety.LeaseFile(Path.Combine(root, Name), Encoding.ASCII.GetByteCount(Vps), Core.Hash(Encoding.ASCII.GetBytes(Vps))); }

    /// <summary>
    /// Needs an exact string match with Vps; line endings or spacing that differ from the constant
    /// fail, even where Canonical would accept them.
    /// </summary>
    internal static void RequireVps(string root) { Core.Require(Encoding.ASCII.GetString(Controller.ReadBounded(Path.Combine(root, Name), 65536)) == Vps); }

    /// <summary>
    /// Repeating the call is harmless. A file that already matches Vps returns before the game
    /// check or any write. The first real change leaves a backup of the prior bytes, and later runs
    /// require that backup to match the current file.
    /// </summary>
    internal static void Apply(string input, CancellationToken cancellation = default)
    {
      cancellation.ThrowIfCancellationRequested();
      string root = LaunchSafety.AdmitRoot(input);
      using (LaunchSafety.AcquireClientLock(root, true))
      {
        string path = Path.Combine(root, Name);
        byte[] current = Controller.ReadBounded(path, 65536);
        // Runs only for its checks; the returned bytes are thrown away. A malformed or foreign
        // file stops the change before anything is written.
        Canonical(Name, current);
        if (Encoding.ASCII.GetString(current) == Vps) { return; }
        LaunchSafety.EnsureStopped();
        string backup = Path.Combine(root, BackupName);
        LaunchSafety.EnsureNoLinks(backup, true);
        // An existing backup is kept only if it holds exactly the current bytes. If the file
        // changed after an earlier run, the process stops instead of overwriting the first backup.
        if (File.Exists(backup))
        {
          Core.Require(Core.Hash(Controller.ReadBounded(backup, 65536)) == Core.Hash(current));
        }
        else
        {
          // CreateNew fails rather than replace a backup that appeared after the existence check.
          // Flush(true) pushes the backup to disk before the login file is touched.
          using var saved = new FileStream(backup, FileMode.CreateNew, FileAccess.Write, FileShare.None);
          saved.Write(current);
          saved.Flush(true);
        }
        string temporary = Path.Combine(root, ".elder-vps-login-" + Guid.NewGuid().ToString("N") + ".tmp");
        // Set as soon as the temporary file exists and cleared once File.Replace has consumed it,
        // so the finally block deletes only a leftover temporary file.
        bool pending = false;
        try
        {
          using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
          {
            pending = true;
            output.Write(Encoding.ASCII.GetBytes(Vps));
            output.Flush(true);
          }
          // Re-reads the login file after the slow write to catch edits made in the meantime. The
          // game and link checks, and the last cancellation point, are also repeated right before
          // the swap.
          Core.Require(Core.Hash(Controller.ReadBounded(path, 65536)) == Core.Hash(current));
          LaunchSafety.EnsureStopped();
          LaunchSafety.EnsureNoLinks(root, false);
          LaunchSafety.EnsureNoLinks(path, false);
          cancellation.ThrowIfCancellationRequested();
          // Passing null for the backup argument means File.Replace keeps no second copy; the
          // .gartenix-before-vps file made above is the only backup.
          File.Replace(temporary, path, null);
          pending = false;
          // Reads the result back to confirm the swap produced exactly the Vps text.
          RequireVps(root);
        }
        finally
        {
          if (pending)
          {
            LaunchSafety.EnsureNoLinks(temporary, false);
            File.Delete(temporary);
          }
        }
      }
    }
  }

  internal sealed class ClientFolderWriteException : IOException
  {
    internal ClientFolderWriteException(string root, Exception cause) : base("Windows denied access to the launcher's files in " + root, cause) { }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, there are three alternatives:
    /// UnauthorizedAccessException, a Win32Exception with native code 5, or an IOException whose
    /// HResult is 0x80070005, the HRESULT form of that same code 5.
    /// </summary>
    internal static bool IsDenied(Exception error)
    {
      return error is UnauthorizedAccessException || error is System.ComponentModel.Win32Exception native && native.NativeErrorCode == 5 || error is IOException io && io.HResult == unchecked((int)0x80070005);
    }
  }

  internal static class WritableClientCopy
  {
    /// <summary>
    /// The default location for the copy, under the current user's local application data folder.
    /// </summary>
    internal static string Destination => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarteNix", "Game");
    private static bool CoordinationFile(string name) { return name.Equals(LaunchSafety.ClientLockName, StringComparison.OrdinalIgnoreCase) || name.Equals(".alralix-lock", StringComparison.OrdinalIgnoreCase); }
    private static bool Cache(string name) { return name.Equals("gartenix-update-cache", StringComparison.OrdinalIgnoreCase); }

    /// <summary>
    /// Looks only at top-level entries. The two coordination lock names are allowed as files. Any
    /// other entry whose name starts with either launcher prefix, such as a
    /// ".elder-managed-settings-v2" folder, makes the source unclean.
    /// </summary>
    internal static bool IsCleanSource(string root)
    {
      foreach (string entry in Directory.EnumerateFileSystemEntries(root))
      {
        string name = Path.GetFileName(entry);
        if (CoordinationFile(name) && File.Exists(entry)) { continue; }
        // Any other ".elder-" or ".gartenix" entry at the top level means the launcher has already
        // managed this folder, so it must not be cloned.
        if (name.StartsWith(".elder-", StringComparison.OrdinalIgnoreCase) || name.StartsWith(".gartenix", StringComparison.OrdinalIgnoreCase)) { return false; }
      }
      return true;
    }

    /// <summary>
    /// Checks the chosen folder with StockBootstrap.CheckCopySource before CopyTree applies its own
    /// checks.
    /// </summary>
    internal static string Create(string selected, string destination, IProgress<LauncherProgress> progress, CancellationToken token)
    {
      string root = LaunchSafety.AdmitRoot(selected);
      StockBootstrap.CheckCopySource(root, token);
      return CopyTree(root, destination, progress, token);
    }

    internal static string CopyTree(string source, string destination, IProgress<LauncherProgress> progress, CancellationToken token)
    {
      source = LaunchSafety.AdmitRoot(source);
      destination = LaunchSafety.NormalizeLocalGamePath(destination);
      // A separator is appended before the prefix test, so C:\Games\X\copy is inside C:\Games\X
      // but C:\Games\X2 is not. Either folder nested in the other is refused.
      bool Within(string a, string r) { return a.Equals(r, StringComparison.OrdinalIgnoreCase) || a.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
      if (Within(destination, source) || Within(source, destination)) { throw new InvalidOperationException("Choose a game folder separate from the GarteNix copy."); }
      if (!IsCleanSource(source)) { throw new InvalidOperationException("This installation already contains GarteNix records. Select your original clean SWG folder to make a new copy."); }
      LaunchSafety.EnsureNoLinks(destination, true);
      if (Path.Exists(destination)) { throw new InvalidOperationException("A folder or file already exists at that path. Use Change folder for an existing installation, or choose a new path for the copy."); }
      var files = new System.Collections.Generic.List<(string Path, long Length)>();
      var directories = new System.Collections.Generic.List<string>();
      long total = 0;
      // Walks the tree depth-first, adding each folder before its children, so folders can later
      // be created in list order. At the top level it skips the update cache, the coordination
      // files and the profiles folder. The checked addition throws rather than wrap the byte
      // total.
      void Scan(string directory)
      {
        token.ThrowIfCancellationRequested();
        LaunchSafety.EnsureNoLinks(directory, false);
        foreach (string entry in Directory.EnumerateFileSystemEntries(directory))
        {
          token.ThrowIfCancellationRequested();
          string name = Path.GetFileName(entry);
          if (directory == source && (Cache(name) || CoordinationFile(name) || PlayerProfiles.IsFolderName(name))) { continue; }
          LaunchSafety.EnsureNoLinks(entry, false);
          if (Directory.Exists(entry)) { directories.Add(entry); Scan(entry); continue; }
          long length = new FileInfo(entry).Length;
          total = checked(total + length);
          files.Add((entry, length));
        }
      }
      Scan(source);
      string driveRoot = Path.GetPathRoot(destination);
      var drive = new DriveInfo(driveRoot);
      // Only the scanned files count toward the space needed. For example, a total of
      // 5,368,709,120 bytes is reported as "5.0 GB".
      if (drive.AvailableFreeSpace < total) { throw new InvalidOperationException($"The game copy needs {total / 1024.0 / 1024 / 1024:0.0} GB free on {driveRoot}."); }
      string containing = Path.GetDirectoryName(destination);
      Directory.CreateDirectory(containing);
      LaunchSafety.EnsureNoLinks(containing, false);
      // The stage is placed in the same parent folder as the destination, so the final
      // Directory.Move is a rename on one volume, and a partly copied tree never shows up at the
      // destination path.
      string stage = Path.Combine(containing, ".copy-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(stage);
      bool installed = false;
      string Staged(string path) { return Path.Combine(stage, Path.GetRelativePath(source, path)); }
      try
      {
        foreach (string directory in directories)
        {
          token.ThrowIfCancellationRequested();
          Directory.CreateDirectory(Staged(directory));
        }
        byte[] buffer = new byte[512 * 1024];
        long copied = 0;
        foreach (var file in files)
        {
          token.ThrowIfCancellationRequested();
          LaunchSafety.EnsureNoLinks(file.Path, false);
          // Each file is reopened and checked against its scanned length, so a file that grew or
          // shrank after the scan aborts the copy. New files get default attributes, so a
          // read-only source file becomes writable in the copy.
          using var input = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
          LaunchSafety.VerifyOpenPath(input, file.Path);
          if (input.Length != file.Length) { throw new IOException("A source file changed during the copy. Please retry."); }
          using var output = new FileStream(Staged(file.Path), FileMode.CreateNew, FileAccess.Write, FileShare.None);
          int read;
          while ((read = input.Read(buffer)) != 0)
          {
            token.ThrowIfCancellationRequested();
            output.Write(buffer, 0, read);
            copied += read;
            // Progress is reported after every 512 KiB chunk, with total as the denominator.
            progress?.Report(new LauncherProgress("Copying your SWG installation...", copied, total));
          }
        }
        token.ThrowIfCancellationRequested();
        PlayerProfiles.CopyIfMissing(stage, Path.Combine(source, PlayerProfiles.FolderName), PlayerProfiles.VirtualStoreSource(source), token);
        token.ThrowIfCancellationRequested();
        // Checks again at the end so that launcher records added to the source during the copy
        // abort the install.
        if (!IsCleanSource(source)) { throw new IOException("The source installation changed during the copy. Please retry."); }
        LaunchSafety.EnsureNoLinks(stage, false);
        Directory.Move(stage, destination);
        installed = true;
        return destination;
      }
      finally
      {
        // On any exception or cancellation before the move, the partial stage folder is removed.
        // After a successful move the stage path no longer exists.
        if (!installed && Directory.Exists(stage)) { Directory.Delete(stage, true); }
      }
    }
  }

  internal static class WritableClientCopyTests
  {
    private static void Check(bool value) { if (!value) { throw new InvalidOperationException("WRITABLE_COPY_TEST_FAILED"); } }
    /// <summary>
    /// Builds a throwaway tree with a 800000-byte read-only archive. Off Windows it checks only
    /// that the source counts as clean. On Windows it denies the current user file creation in the
    /// source and checks that CacheContext fails with a denied ClientFolderWriteException and
    /// leaves no lock or cache behind. It then runs a cancelled copy, a real copy, a refused
    /// overwrite, profile cases, lock behaviour and refusal of a managed folder, restoring the ACL
    /// and attributes in finally.
    /// </summary>
    internal static void Run()
    {
      string tree = Directory.CreateTempSubdirectory("EH-folder-selection-").FullName;
      string source = Directory.CreateDirectory(Path.Combine(tree, "protected")).FullName;
      string archive = Path.Combine(Directory.CreateDirectory(Path.Combine(source, "nested")).FullName, "archive.tre");
      File.WriteAllText(Path.Combine(source, "SWGEmu.exe"), "fixture");
      File.WriteAllBytes(archive, new byte[800000]);
      FileAttributes original = File.GetAttributes(archive) | FileAttributes.ReadOnly;
      File.SetAttributes(archive, original);
      if (Path.DirectorySeparatorChar != '\\')
      {
        Check(WritableClientCopy.IsCleanSource(source));
        Console.WriteLine("SKIP Windows access recovery: ACL denial, client and profile copies and client locks need a Windows drive path");
        File.SetAttributes(archive, FileAttributes.Normal); Directory.Delete(tree, true); return;
      }
      var info = new DirectoryInfo(source);
      var security = info.GetAccessControl(System.Security.AccessControl.AccessControlSections.Access);
      try
      {
        using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
        {
          var restricted = info.GetAccessControl(System.Security.AccessControl.AccessControlSections.Access);
          restricted.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            identity.User!,
            System.Security.AccessControl.FileSystemRights.CreateFiles | System.Security.AccessControl.FileSystemRights.AppendData,
            System.Security.AccessControl.AccessControlType.Deny));
          info.SetAccessControl(restricted);
        }
        var catalog = new Controller.Catalog { Channel = new ApprovedChannel { ManifestSha = new string('a', 64) } };
        var controller = new Controller(null, default);
        try { controller.CacheContext(source, catalog, false); throw new Exception("EXPECTED_PERMISSIONS_FAILURE"); }
        catch (ClientFolderWriteException denied) { Check(ClientFolderWriteException.IsDenied(denied.GetBaseException())); }
        Check(WritableClientCopy.IsCleanSource(source));
        Check(!File.Exists(Path.Combine(source, ".gartenix-client.lock")) && !Directory.Exists(Path.Combine(source, "gartenix-update-cache")));
        string target = Path.Combine(tree, "player", "Game");
        using (var cancel = new CancellationTokenSource())
        {
          // CancelCopy cancels on the first progress report, after one chunk has been written. The
          // check that "player" is empty shows that the stage folder was deleted.
          try { WritableClientCopy.CopyTree(source, target, new CancelCopy(cancel), cancel.Token); throw new Exception("EXPECTED_CANCEL"); }
          catch (OperationCanceledException) { Check(!Directory.Exists(target) && !Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(target)!).Any()); }
        }
        Check(WritableClientCopy.CopyTree(source, target, null, default) == target);
        Check(!Directory.Exists(Path.Combine(target, "profiles")));
        Check(File.ReadAllBytes(archive).SequenceEqual(File.ReadAllBytes(Path.Combine(target, "nested", "archive.tre"))));
        // The copy must not carry over the read-only bit, and the source archive must keep its
        // original attributes.
        Check((File.GetAttributes(Path.Combine(target, "nested", "archive.tre")) & FileAttributes.ReadOnly) == 0);
        Check(File.GetAttributes(archive) == original && File.ReadAllText(Path.Combine(target, "SWGEmu.exe")) == "fixture");
        try { WritableClientCopy.CopyTree(source, target, null, default); throw new Exception("EXISTING_COPY_OVERWRITTEN"); }
        catch (InvalidOperationException op) { Check(op.Message.Contains("already exists")); }
        CheckProfileCopy(tree, target);
        using (LaunchSafety.AcquireClientLock(target, true)) { }
        string exclusive = Path.Combine(target, ".gartenix-client.lock");
        File.SetAttributes(exclusive, FileAttributes.ReadOnly);
        try
        {
          // Confirms that the read-only attribute really blocks writing, so the following shared
          // lock, which is opened read-only, is shown to work on a read-only lock file.
          try { using (new FileStream(exclusive, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) { throw new Exception("READ_ONLY_TEST_INVALID"); } }
          catch (UnauthorizedAccessException) { }
          using var readLock = LaunchSafety.AcquireClientLock(target, false);
          Check(readLock.CanRead && !readLock.CanWrite);
          try { using var other = LaunchSafety.AcquireClientLock(target, true); throw new Exception("LOCK_NOT_EXCLUSIVE"); }
          catch (IOException contention) { Check((contention.HResult & 0xffff) == 32); }
        }
        finally { File.SetAttributes(exclusive, FileAttributes.Normal); }
        Directory.CreateDirectory(Path.Combine(target, ".elder-managed-settings-v2"));
        Check(!WritableClientCopy.IsCleanSource(target));
        try { WritableClientCopy.CopyTree(target, Path.Combine(tree, "wrong"), null, default); throw new Exception("MOVED_BOUND_CLIENT"); }
        catch (InvalidOperationException bound) { Check(bound.Message.Contains("records")); }
        Console.WriteLine("PASS Windows access recovery: folder selection denied under real NTFS ACL, clean writable copy, original preserved, cancel and retry, exclusive read-only lock, managed copy refused");
      }
      finally
      {
        info.SetAccessControl(security);
        File.SetAttributes(archive, FileAttributes.Normal);
        Directory.Delete(tree, true);
      }
    }

    /// <summary>
    /// Copies a folder that has "Profiles/Account", holding one file open with no sharing. The copy
    /// must place the other profile files under "profiles/Account" and skip the locked one. A game
    /// folder that already has profiles gets nothing merged in, not even the missing test.inp. With
    /// a virtual-store source, its macros.txt must win, physical profiles fill in the rest, the
    /// sources stay unchanged, and no ".eh-profiles-*" temporary folders remain.
    /// </summary>
    private static void CheckProfileCopy(string tree, string existingGame)
    {
      string oldLauncher = Directory.CreateDirectory(Path.Combine(tree, "source with profiles")).FullName;
      string profileRoot = Directory.CreateDirectory(Path.Combine(oldLauncher, "Profiles", "Account")).FullName;
      string macros = Path.Combine(profileRoot, "macros.txt");
      string bindings = Path.Combine(profileRoot, "test.inp");
      File.WriteAllText(macros, "source macros");
      File.WriteAllText(bindings, "source bindings");
      File.WriteAllText(Path.Combine(oldLauncher, "SWGEmu.exe"), "fixture");
      string locked = Path.Combine(profileRoot, "locked.uis");
      File.WriteAllText(locked, "locked");
      string second = Path.Combine(tree, "chosen location", "My Custom Game");
      using (File.Open(locked, FileMode.Open, FileAccess.Read, FileShare.None))
      {
        Check(WritableClientCopy.CopyTree(oldLauncher, second, null, default) == second);
      }
      string customProfiles = Path.Combine(second, "profiles", "Account");
      Check(File.ReadAllText(Path.Combine(customProfiles, "macros.txt")) == "source macros");
      Check(File.ReadAllText(Path.Combine(customProfiles, "test.inp")) == "source bindings");
      Check(!File.Exists(Path.Combine(customProfiles, "locked.uis")));

      string preserved = Directory.CreateDirectory(Path.Combine(existingGame, "profiles", "Account")).FullName;
      string destinationMacros = Path.Combine(preserved, "macros.txt");
      File.WriteAllText(destinationMacros, "destination macros");
      PlayerProfiles.CopyIfMissing(existingGame, Path.GetDirectoryName(profileRoot), null, default);
      try { WritableClientCopy.CopyTree(oldLauncher, existingGame, null, default); throw new Exception("PROFILE_DESTINATION_OVERWRITTEN"); }
      catch (InvalidOperationException existing) { Check(existing.Message.Contains("already exists")); }
      Check(File.ReadAllText(destinationMacros) == "destination macros" && !File.Exists(Path.Combine(preserved, "test.inp")));

      string virtualizedLauncher = Directory.CreateDirectory(Path.Combine(tree, "virtualized profiles")).FullName;
      string activeProfiles = Directory.CreateDirectory(Path.Combine(virtualizedLauncher, "Account")).FullName;
      File.WriteAllText(Path.Combine(activeProfiles, "macros.txt"), "active virtualized macros");
      string third = Directory.CreateDirectory(Path.Combine(tree, "virtualized copy")).FullName;
      PlayerProfiles.CopyIfMissing(third, Path.GetDirectoryName(profileRoot), virtualizedLauncher, default);
      string thirdProfiles = Path.Combine(third, "profiles", "Account");
      Check(File.ReadAllText(Path.Combine(thirdProfiles, "macros.txt")) == "active virtualized macros");
      Check(File.ReadAllText(Path.Combine(thirdProfiles, "test.inp")) == "source bindings");
      Check(File.ReadAllText(macros) == "source macros" && File.ReadAllText(bindings) == "source bindings");
      Check(!Directory.EnumerateDirectories(tree, ".eh-profiles-*").Any());
      Console.WriteLine("PASS optional local profiles: missing, locked, physical and virtualized profiles, custom destination, existing profiles preserved");
    }

    /// <summary>
    /// Cancels the copy on every progress report, so the copy stops after its first chunk.
    /// </summary>
    private sealed class CancelCopy : IProgress<LauncherProgress> { private readonly CancellationTokenSource cancel; public CancelCopy(CancellationTokenSource cancel) { this.cancel = cancel; } public void Report(LauncherProgress value) { cancel.Cancel(); } }
  }
}
