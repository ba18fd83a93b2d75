/*
 * Declares two internal enums of named actions: GenerationAction with sixteen members and
 * LegacyAction with six. No member is given an explicit value, so each one takes its declaration
 * position, starting at zero.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text.Json;
using System.Media;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Windows.Forms;
using AlraLix;

namespace AlraLix;

internal enum GenerationAction
{
    Inspect,
    Prepare,
    Preview,
    Activate,
    Restore,
    VerifyActive,
    SetupBegin,
    PatchPreview,
    PatchApply,
    PatchRestore,
    SettingsAdopt,
    SetDefaultFps,
    RestoreFps,
    VerifyRunning,
    VerifyInstalled,
    SetResolution,
}

internal enum LegacyAction
{
    Preview,
    Activate,
    Restore,
    VerifyActive,
    Readiness,
    SetupBegin,
}
