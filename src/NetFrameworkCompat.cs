// Members that .NET has and net48 lacks (neither Polyfill nor a package gives them), so the call
// sites stay as written. Each behaves as .NET does on the platform the program runs on.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace System.Net.Http
{
    /// <summary>
    /// Declares only the three values that the HttpRequestError property below can return.
    /// </summary>
    internal enum HttpRequestError { Unknown, NameResolutionError, ConnectionError }
}

namespace System
{
    using System.Net.Http;

    internal static class NetFrameworkCompat
    {
        extension(Path)
        {
            internal static bool IsPathFullyQualified(string path)
            {
                if (path == null) throw new ArgumentNullException(nameof(path));
                // Where '/' is the separator, only a path starting with '/' counts as fully
                // qualified.
                if (Path.DirectorySeparatorChar == '/') return path.StartsWith("/", StringComparison.Ordinal);
                bool Separator(char c) => c == '\\' || c == '/';
                // A leading separator qualifies only when followed by '?' or a second separator,
                // as in \\server\share. A path such as \temp stays relative to the current drive.
                if (path.Length >= 2 && Separator(path[0])) return path[1] == '?' || Separator(path[1]);
                // A drive letter, colon and separator qualify, as in C:\x. C:x does not, since it
                // depends on that drive's current folder.
                return path.Length >= 3 && path[1] == ':' && Separator(path[2]) && char.IsAsciiLetter(path[0]);
            }
        }

        extension(double)
        {
            internal static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }

        internal static string Replace(this string text, string oldValue, string newValue, StringComparison comparison)
        {
            if (oldValue == null) throw new ArgumentNullException(nameof(oldValue));
            if (oldValue.Length == 0) throw new ArgumentException("String cannot be of zero length.", nameof(oldValue));
            var result = new Text.StringBuilder();
            int start = 0;
            // Each search resumes after the replaced match, so newValue is never rescanned. For
            // example, "aAa" with "a" to "b" under OrdinalIgnoreCase gives "bbb".
            for (int at; (at = text.IndexOf(oldValue, start, comparison)) >= 0; start = at + oldValue.Length)
                result.Append(text, start, at - start).Append(newValue);
            return result.Append(text, start, text.Length - start).ToString();
        }

        /// <summary>
        /// Copies the span into an array for the byte-array overload.
        /// </summary>
        internal static void AppendData(this IncrementalHash hash, ReadOnlySpan<byte> data) => hash.AppendData(data.ToArray());

        // net48 reports the cause as the inner WebException or SocketException.
        extension(HttpRequestException error)
        {
            // The specific socket errors are matched before the general SocketException arm, so
            // their order matters. A missing or other inner exception gives Unknown.
            internal HttpRequestError HttpRequestError => error.InnerException switch
            {
                WebException { Status: WebExceptionStatus.NameResolutionFailure } => System.Net.Http.HttpRequestError.NameResolutionError,
                WebException { Status: WebExceptionStatus.ConnectFailure } => System.Net.Http.HttpRequestError.ConnectionError,
                SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData } => System.Net.Http.HttpRequestError.NameResolutionError,
                SocketException => System.Net.Http.HttpRequestError.ConnectionError,
                _ => System.Net.Http.HttpRequestError.Unknown,
            };
        }
    }
}
