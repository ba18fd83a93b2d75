/*
 * Reads and rewrites the screenWidth and screenHeight keys of the [ClientGraphics] section in
 * options.cfg text, keeping all other bytes as they were. Read and Set decode the bytes after any
 * UTF-8 mark as Latin-1 and pass the text through Transform. Transform copies the text line by
 * line and records the last parsed values; when a size is given, it rewrites those values in place
 * and inserts any missing key. ReadFolder adds path checks and a 64 KiB size cap before reading.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace AlraLix;

internal static class ResolutionConfig
{
    /// <summary>
    /// Both bounds are inclusive, so 320 × 16384 is supported while 319 or 0 is not.
    /// </summary>
    internal const int Min = 320, Max = 16384;
    internal static bool Supported(System.Drawing.Size size) => size.Width is >= Min and <= Max && size.Height is >= Min and <= Max;
    internal static string Format(System.Drawing.Size size) => FormattableString.Invariant($"{size.Width} × {size.Height}");

    private static string Transform(string text, System.Drawing.Size? replacement, out System.Drawing.Size? configured)
    {
        // Any CRLF in the file makes the inserted lines use CRLF too.
        string eol = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var sb = new StringBuilder(text.Length + 64);
        bool inClient = false; int clientEnd = -1; int width = 0, height = 0; bool hasW = false, hasH = false;
        int start = 0;
        while (start < text.Length)
        {
            // Each slice keeps its own line ending, so appending the slices rebuilds the text
            // exactly.
            int end = text.IndexOf('\n', start); int next = end < 0 ? text.Length : end + 1;
            string line = text[start..next]; string trimmed = line.Trim();
            if (trimmed.StartsWith('['))
            {
                // clientEnd marks where the [ClientGraphics] body ends, at the start of the next
                // header; if there are several such sections, the last one counts.
                if (inClient) clientEnd = sb.Length;
                inClient = trimmed.Equals("[ClientGraphics]", StringComparison.OrdinalIgnoreCase);
            }
            else if (inClient)
            {
                // Group 4 is the value without trailing blanks, which go to group 5, so only the
                // number is swapped while spacing and the line ending stay.
                var match = Regex.Match(line, @"\A([ \t]*)(screenWidth|screenHeight)([ \t]*=[ \t]*)([^\r\n]*?)([ \t]*)(\r?\n|\z)\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (match.Success)
                {
                    bool isWidth = match.Groups[2].Value.Equals("screenWidth", StringComparison.OrdinalIgnoreCase);
                    // NumberStyles.None accepts digits only, so a sign, an inner blank or bad text
                    // leaves 0; a later duplicate key overwrites an earlier one.
                    int.TryParse(match.Groups[4].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed);
                    if (isWidth) { hasW = true; width = parsed; } else { hasH = true; height = parsed; }
                    if (replacement is { } value)
                    {
                        int updated = isWidth ? value.Width : value.Height;
                        string rendered = updated.ToString(CultureInfo.InvariantCulture);
                        var group = match.Groups[4];
                        line = line[..group.Index] + rendered + line[(group.Index + group.Length)..];
                    }
                }
            }
            sb.Append(line); start = next;
        }
        // A missing or unparsed key leaves 0, which fails Supported, so the result is null unless
        // both values are in range.
        configured = Supported(new System.Drawing.Size(width, height)) ? new System.Drawing.Size(width, height) : null;
        // For "[ClientGraphics]\nscreenWidth=800\n[Other]\n" and 1920 × 1080, the width becomes
        // 1920 and "screenHeight=1080\n" is inserted just before "[Other]". If the text has no
        // such section, a new header and both keys go at the end.
        if (replacement is { } requested && !(hasW && hasH))
        {
            // A section still open at the end of the text ends at the end of the text.
            if (inClient) clientEnd = sb.Length;
            int insertAt = clientEnd < 0 ? sb.Length : clientEnd;
            var section = new StringBuilder();
            // Starts a new line first if the text before the insertion point doesn't end with one.
            if (insertAt > 0 && sb[insertAt - 1] != '\n') section.Append(eol);
            if (clientEnd < 0) section.Append("[ClientGraphics]").Append(eol);
            if (!hasW) section.Append("screenWidth=").Append(requested.Width.ToString(CultureInfo.InvariantCulture)).Append(eol);
            if (!hasH) section.Append("screenHeight=").Append(requested.Height.ToString(CultureInfo.InvariantCulture)).Append(eol);
            sb.Insert(insertAt, section);
        }
        return sb.ToString();
    }
    internal static System.Drawing.Size? ReadFolder(string root)
    {
        string admitted = SeltaLix.LaunchSafety.AdmitRoot(root), path = Path.Combine(admitted, "options.cfg");
        SeltaLix.LaunchSafety.EnsureNoLinks(path, true);
        if (!File.Exists(path)) return null;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        SeltaLix.LaunchSafety.VerifyOpenPath(stream, path);
        const int maxBytes = 65_536;
        // The cap is checked before the buffer is allocated.
        if (stream.Length > maxBytes) throw new InvalidDataException("The settings file exceeds the supported size.");
        byte[] original = new byte[(int)stream.Length]; stream.ReadExactly(original);
        return Read(original);
    }
    // Latin-1 maps each byte to one character and back, so bytes outside ASCII are kept as they
    // were; a UTF-8 byte order mark is kept out of the text, so the first header is still seen.
    private static int Mark(byte[] bytes) => bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? 3 : 0;
    internal static System.Drawing.Size? Read(byte[] bytes)
    {
        Transform(Encoding.Latin1.GetString(bytes, Mark(bytes), bytes.Length - Mark(bytes)), null, out System.Drawing.Size? configured); return configured;
    }
    internal static byte[] Set(byte[] bytes, System.Drawing.Size value)
    {
        if (!Supported(value)) throw new ArgumentOutOfRangeException(nameof(value));
        int mark = Mark(bytes);
        string text = Transform(Encoding.Latin1.GetString(bytes, mark, bytes.Length - mark), value, out _);
        // The cap is checked again after keys are inserted, counting the kept mark bytes.
        if (text.Length + mark > 65_536) throw new InvalidDataException("The settings file exceeds the supported size.");
        // Latin-1 turns each character back into its original byte.
        return bytes.Take(mark).Concat(Encoding.Latin1.GetBytes(text)).ToArray();
    }
}
