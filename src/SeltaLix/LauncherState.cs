/*
 * Holds the launcher's kind, offline and patch flags, desired and installed Sha strings and a
 * message, plus an InvalidOperationException subtype for backup or folder failures.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeltaLix;

public sealed class LauncherState
{
    public LauncherKind Kind;
    public bool Offline;
    public bool PatchRequired;
    public bool ActivationPending;
    public bool ClientLimitReached;
    public string DesiredSha = "";
    public string InstalledSha = "";
    public string Message = "";
}

internal sealed class ClientBackupOrFolderException : InvalidOperationException
{
    internal ClientBackupOrFolderException(string message) : base(message) { }
}
