/*
 * Defines user-facing exceptions, both deriving from InvalidOperationException, for an unsupported
 * game executable hash and for a failure to start the settings tool.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LantaBex;

namespace SeltaLix;

/// <summary>
/// Shows only the first 16 characters of sha, so a shorter string throws
/// ArgumentOutOfRangeException.
/// </summary>
sealed class UnsupportedGameException : InvalidOperationException
{ internal UnsupportedGameException(string sha) : base("This version of SWGEmu.exe is not supported. Share this file ID with GarteNix support: " + sha[..16]) { } }

sealed class SetupStartException : InvalidOperationException
{
    internal const int ElevationRequired = 740, ElevationCancelled = 1223;
    internal int NativeErrorCode { get; }
    internal SetupStartException(System.ComponentModel.Win32Exception error)
        : base(MessageFor(error.NativeErrorCode), error) => NativeErrorCode = error.NativeErrorCode;
    /// <summary>
    /// Codes 740 and 1223 get fixed wording; any other code appends the system's message for it.
    /// </summary>
    static string MessageFor(int code) => code switch
    { ElevationRequired => "Windows requires administrator permission to open the SWG settings tool (error 740).",
      ElevationCancelled => "The Windows permission prompt was declined. To open the SWG settings tool, try again and approve the prompt.",
      _ => "Windows could not open the SWG settings tool (error " + code + "). " + new System.ComponentModel.Win32Exception(code).Message };
}
