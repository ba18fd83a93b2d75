/*
 * Recognises one specific client executable and edits its frame-rate cap, and it reads and writes
 * the frameRateLimit setting in an INI-style config text. FpsExecutable reads the cap float at a
 * fixed offset and sets it to 30 to get a canonical image. It passes that image to
 * CraftHopperExecutable.Baseline, which reverts a fixed set of byte edits when they are present
 * and then requires one pinned hash. ManagedCap and ManagedSet try the signed catalog first and
 * fall back to these fixed-layout checks. FpsConfig permits a single [SharedFoundation] section
 * and reads, sets or removes the frameRateLimit line inside it.
 */
using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace LantaBex;

internal static class CraftHopperExecutable
{
    /// <summary>
    /// Each entry holds an offset, the bytes expected in the unpatched image, and the bytes written
    /// in their place. Every replacement is the same length as its expected bytes, so the file size
    /// never changes; the last entry expects a run of 128 zero bytes.
    /// </summary>
    private static readonly (int Offset, string ExpectedHex, string Replacement)[] Edits =
    [
        (0x230, "02", "91"),
        (9442000, "56578bf1e807190000", "e982aa8d0090909090"),
        (9447979, "b10100", "e1928d"),
        (9448063, "5e5dc204", "e9f2928d"),
        (9448104, "5e5dc204", "e9c9928d"),
        (9449268, "8b8bb8000000e871e21700", "e8268e8d00909090909090"),
        (18726160,
            new string('0', 256),
            "53565789cee8c66e72ffe8a11d3bff8b48042b087e2d89c831d2b938000000f7f13b869c0000000f4f869c00000085c07e1131db89c789f153e8127172ff4339fb7cf35f5e5bc3e8b4ffffffc204008b8bb4000000f6411d0875068b8bb8000000e93a548aff8b86c40000003b4508750b8d8e7cffffffe884ffffff5e5dc204")
    ];
    /// <summary>
    /// Lowercase hex SHA-256 of the image with its cap at 30 and every edit applied.
    /// </summary>
    internal const string PatchedSha = "4921184f151a90e85dd5f3789a751e71614339f122ac0c4ff306b7d593230c99";
    internal static string Hash(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    /// <summary>
    /// When apply is true, expected bytes are swapped for replacements; when false, the reverse.
    /// Each edit is checked before it is written, but edits already written stay in place if a
    /// later check throws, and both callers pass arrays they own.
    /// </summary>
    private static void Rewrite(byte[] bytes, bool apply)
    {
        foreach (var edit in Edits)
        {
            var source = Convert.FromHexString(apply ? edit.ExpectedHex : edit.Replacement);
            var replacement = Convert.FromHexString(apply ? edit.Replacement : edit.ExpectedHex);
            var current = bytes.AsSpan(edit.Offset, source.Length);
            if (!current.SequenceEqual(source)) throw new InvalidOperationException("FPS_EXECUTABLE_REFUSED");
            replacement.CopyTo(current);
        }
    }
    /// <summary>
    /// Mutates and returns its argument. An image matching PatchedSha is reverted in place, and the
    /// result must then hash to the pinned unpatched value or the method throws.
    /// </summary>
    internal static byte[] Baseline(byte[] fpsNormalized)
    {
        var hash = Hash(fpsNormalized);
        if (hash == PatchedSha)
        {
            Rewrite(fpsNormalized, false);
            hash = Hash(fpsNormalized);
        }
        if (hash != "addf527c6664d2db4fb59cfcedaba9ce8bac14da071da5098834f3b0a94d2778")
            throw new InvalidOperationException("FPS_EXECUTABLE_REFUSED");
        return fpsNormalized;
    }
    /// <summary>
    /// Returns null when the image is already patched once its cap is set to 30; otherwise returns
    /// a patched copy. For example, an image capped at 144 is hashed with 30.0f in place, patched,
    /// and then gets its original 144.0f bytes copied back.
    /// </summary>
    internal static byte[]? Propose(byte[] installed)
    {
        var canonical = FpsExecutable.Canonical(installed);
        var proposal = (byte[])installed.Clone();
        Array.Copy(canonical, FpsExecutable.Offset, proposal, FpsExecutable.Offset, 4);
        if (Hash(proposal) == PatchedSha) return null;
        Rewrite(proposal, true);
        // Confirms the whole patched image, not only the edited ranges.
        if (Hash(proposal) != PatchedSha)
            throw new InvalidOperationException("FPS_EXECUTABLE_REFUSED");
        Array.Copy(installed, FpsExecutable.Offset, proposal, FpsExecutable.Offset, 4);
        return proposal;
    }
}
public static class FpsConfig
{
    private static void N(bool yes) => Core.Require(yes);
    /// <summary>
    /// Only these four caps are accepted anywhere in this file and in the catalog.
    /// </summary>
    public static bool Supported(int fps) => fps is 30 or 60 or 120 or 144;
    public static string? Value(byte[] bytes) => Parse(bytes).Value;
    public static byte[] Set(byte[] bytes, int fps)
    {
        N(Supported(fps));
        return SetRaw(bytes, fps.ToString(CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// When the baseline has a value, that value is written into current. Otherwise current's
    /// frameRateLimit line is removed along with its line ending, or current is copied unchanged
    /// when it has no such line.
    /// </summary>
    public static byte[] RestoreValue(byte[] current, byte[] baseline)
    {
        var value = Value(baseline);
        if (value != null) return SetRaw(current, value);
        var scan = Parse(current);
        if (scan.Start < 0) return (byte[])current.Clone();
        return Encoding.ASCII.GetBytes(scan.Text[..scan.LineStart] + scan.Text[scan.LineEnd..]);
    }
    /// <summary>
    /// A value equal to the baseline's passes, including both being absent. Any other value must
    /// parse as a supported integer, so 60 passes while 60.0 or a missing line does not.
    /// </summary>
    public static void ValidateCurrent(byte[] current, byte[] baseline)
    {
        var value = Value(current);
        if (value == Value(baseline)) return;
        N(value != null && int.TryParse(value, out var fps) && Supported(fps));
    }
    /// <summary>
    /// Start and End bound the value digits, and LineStart and LineEnd bound the whole setting line
    /// with its newline. Insert is the first header after SharedFoundation or the end of text, and
    /// Eol is the SharedFoundation header's line ending.
    /// </summary>
    private sealed class Scan
    {
        public string Text = "";
        public string Eol = "\r\n";
        public int Start = -1;
        public int Insert = -1;
        public string? Value;
        public int End;
        public int LineStart;
        public int LineEnd;
        public int Sections;
    }
    private static Scan Parse(byte[] bytes)
    {
        // Text is capped at 64 KiB and may hold only printable ASCII, tab, LF and CR.
        N(bytes is { Length: <= 64 * 1024 });
        foreach (var b in bytes) N(b is 9 or 10 or 13 || b is >= 32 and <= 126);
        var scan = new Scan { Text = Encoding.ASCII.GetString(bytes) };
        var inside = false;
        for (int start = 0; start < scan.Text.Length;)
        {
            // Lines split on LF only, so a CR is allowed solely as the last character of a line.
            int lf = scan.Text.IndexOf('\n', start);
            int end = lf < 0 ? scan.Text.Length : lf;
            string line = scan.Text[start..end];
            int next = lf < 0 ? scan.Text.Length : lf + 1;
            string eol = line.EndsWith("\r", StringComparison.Ordinal) ? "\r\n" : "\n";
            if (line.EndsWith('\r')) line = line[..^1];
            N(line.IndexOf('\r') < 0);
            string trim = line.Trim();
            if (trim.Length != 0 && !trim.StartsWith("#") && !trim.StartsWith(";"))
            {
                if (trim.StartsWith("["))
                {
                    var m = Regex.Match(trim, @"\A\[([A-Za-z0-9_/]+)\]\z");
                    N(m.Success);
                    // Insert is set at the first header after SharedFoundation, so a new setting
                    // is added at the end of that section.
                    if (inside && scan.Insert < 0) scan.Insert = start;
                    inside = m.Groups[1].Value.Equals("SharedFoundation", StringComparison.OrdinalIgnoreCase);
                    // A second SharedFoundation header fails the check.
                    if (inside) { N(++scan.Sections == 1); scan.Eol = eol; }
                }
                else if (Regex.IsMatch(trim, @"\AframeRateLimit(?:\s*=|\s*$)", RegexOptions.IgnoreCase))
                {
                    // A key outside SharedFoundation, or a second key, fails. The value takes up
                    // to four digits with an optional fraction of up to six digits and may be
                    // followed only by spaces or tabs; in frameRateLimit = 60, Start lands on the
                    // 6 and Value is 60.
                    N(inside && scan.Start < 0);
                    var m = Regex.Match(line, @"\A(\s*frameRateLimit\s*=\s*)([0-9]{1,4}(?:\.[0-9]{1,6})?)([ \t]*)\z", RegexOptions.IgnoreCase);
                    N(m.Success);
                    scan.Start = start + m.Groups[1].Length;
                    scan.End = scan.Start + m.Groups[2].Length;
                    scan.Value = m.Groups[2].Value;
                    scan.LineStart = start;
                    scan.LineEnd = next;
                }
            }
            start = next;
        }
        if (scan.Insert < 0) scan.Insert = scan.Text.Length;
        return scan;
    }
    private static byte[] SetRaw(byte[] bytes, string value)
    {
        N(Regex.IsMatch(value, @"\A[0-9]{1,4}(?:\.[0-9]{1,6})?\z"));
        var scan = Parse(bytes);
        string text;
        if (scan.Start >= 0) text = scan.Text[..scan.Start] + value + scan.Text[scan.End..];
        else
        {
            // Without a SharedFoundation section, the header is written first; empty text becomes
            // [SharedFoundation] and frameRateLimit=60 on two CRLF-terminated lines.
            string section = scan.Sections == 0 ? "[SharedFoundation]" + scan.Eol : "";
            string line = section + "frameRateLimit=" + value + scan.Eol;
            // Adds a line break when the insert point follows text that has no trailing LF.
            string prefix = scan.Insert > 0 && scan.Text[scan.Insert - 1] != '\n' ? scan.Eol : "";
            text = scan.Text[..scan.Insert] + prefix + line + scan.Text[scan.Insert..];
        }
        var result = Encoding.ASCII.GetBytes(text);
        // The inserted text can push the result past the limit, so the size is checked again.
        N(result.Length <= 64 * 1024);
        return result;
    }
}

public static class FpsExecutable
{
    /// <summary>
    /// Fixed cap offset for the single layout accepted here; as in Revision.TryCap, the three bytes
    /// before it must be C7 45 94.
    /// </summary>
    public const int Offset = 4438;
    private static void N(bool b) { if (!b) throw new InvalidOperationException("FPS_EXECUTABLE_REFUSED"); }
    /// <summary>
    /// Requires this exact length and a little-endian host, because BitConverter reads in host byte
    /// order.
    /// </summary>
    public static int Cap(byte[] b)
    {
        N(b is not null && b.Length == 22061142 && BitConverter.IsLittleEndian);
        var value = BitConverter.ToSingle(b!, Offset);
        var fps = (int)value;
        N(value == fps && FpsConfig.Supported(fps));
        return fps;
    }
    /// <summary>
    /// Returns a clone with the cap at 30.0f and any edits reverted; Baseline throws unless the
    /// result hashes to the pinned unpatched value.
    /// </summary>
    public static byte[] Canonical(byte[] b)
    {
        Cap(b);
        N(b[4435] == 0xc7 && b[4436] == 0x45 && b[4437] == 0x94);
        var normalized = (byte[])b.Clone();
        Buffer.BlockCopy(BitConverter.GetBytes(30f), 0, normalized, Offset, 4);
        return CraftHopperExecutable.Baseline(normalized);
    }
    /// <summary>
    /// Returns the pinned hash only after Canonical accepts the image, so every accepted image
    /// reports the same identity whatever its cap or patch state.
    /// </summary>
    public static string Identity(byte[] b)
    {
        Canonical(b);
        return "addf527c6664d2db4fb59cfcedaba9ce8bac14da071da5098834f3b0a94d2778";
    }
    /// <summary>
    /// A matching catalog revision takes precedence; with no catalog, or no match, the image must
    /// pass the fixed-layout checks.
    /// </summary>
    internal static int ManagedCap(byte[] image, ClientExecutableCatalog? catalog)
    {
        var revision = catalog?.Match(image);
        if (revision == null)
        {
            Canonical(image);
            return Cap(image);
        }
        N(revision.TryCap(image, out var cap));
        return cap;
    }
    internal static int ManagedCap(string root, byte[] image) =>
        ManagedCap(image, ClientExecutableCatalog.ReadCached(root));
    internal static byte[] ManagedSet(string root, byte[] image, int fps)
    {
        // When the catalog has no matching revision, the fixed-offset Set is used instead of the
        // revision's own offset.
        var revision = ClientExecutableCatalog.ReadCached(root)?.Match(image);
        return revision == null ? Set(image, fps) : revision.WithCap(image, fps);
    }
    /// <summary>
    /// Validates the input, writes the new cap into a clone, then validates the result and checks
    /// that Cap reads back fps.
    /// </summary>
    public static byte[] Set(byte[] b, int fps)
    {
        N(FpsConfig.Supported(fps));
        Canonical(b);
        var result = (byte[])b.Clone();
        Buffer.BlockCopy(BitConverter.GetBytes((float)fps), 0, result, Offset, 4);
        Canonical(result);
        N(Cap(result) == fps);
        return result;
    }
}
