/*
 * Verifies a signed catalog of client executable revisions, then uses it to recognise an
 * executable image and to read or rewrite the frame-rate cap. The cap is stored as a little-endian
 * float at a per-revision offset. Parse checks a SHA-256 ECDSA signature over the base64 payload
 * before it reads any revision, and ReadCached feeds it the copy cached on disk. A Revision
 * identifies an image by the SHA-256 the image would have with its cap set to 30, so images capped
 * at 60, 120 or 144 still match. RequireAdvance accepts a new catalog only when it extends the
 * installed one.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SeltaLix;

namespace LantaBex;

internal sealed class ClientExecutableCatalog
{
    internal const string ChannelKey = "channels/alpha-client.json";
    /// <summary>
    /// Upper bound in bytes for the envelope and for its decoded payload; ReadCached also passes it
    /// to ReadBounded.
    /// </summary>
    internal const int MetadataLimit = 32 * 1024;
    internal const int GameLimit = 64 * 1024 * 1024;
    /// <summary>
    /// Base64 DER SubjectPublicKeyInfo used by default; Parse requires it to round-trip exactly and
    /// to hold a 256-bit EC key.
    /// </summary>
    internal const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEDrADOtciqJ72mf5MbErl8x+If3PZ9h1WJLUyRPg1aEkrK5oi8PjgXe6cpFwOAR99pQpvNd6ageYmAncBKLStsw==";
    /// <summary>
    /// Record equality compares all four fields, which RequireAdvance relies on; Sha is the hash of
    /// the image with its cap set to 30.
    /// </summary>
    internal sealed record Revision(int Number, int Size, string Sha, int FpsOffset)
    {
        internal string ObjectKey => "client-executables/" + Sha + "/SWGEmu.exe";
        /// <summary>
        /// Checks Size before indexing, and Parse keeps FpsOffset between 3 and Size - 4, so every
        /// read stays in bounds. The float must be whole and supported: 60.0f gives cap 60, while
        /// 59.5f truncates to 59, fails the equality test and returns false.
        /// </summary>
        internal bool TryCap(byte[] image, out int cap)
        {
            cap = 0;
            if (image.Length != Size || image[FpsOffset - 3] != 0xc7 || image[FpsOffset - 2] != 0x45 ||
                image[FpsOffset - 1] != 0x94) return false;
            var value = BinaryPrimitives.ReadSingleLittleEndian(image.AsSpan(FpsOffset, 4));
            cap = (int)value;
            return value == cap && FpsConfig.Supported(cap);
        }
        internal bool Matches(byte[] image)
        {
            if (!TryCap(image, out var cap)) return false;
            // A cap of 30 is already the canonical form, so the image is hashed as it stands.
            if (cap == 30) return Core.Hash(image) == Sha;
            // For any other cap, the image is hashed in three spans with 30.0f fed in place of the
            // cap bytes, leaving the caller's array untouched.
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            Span<byte> substitute = stackalloc byte[4];
            BinaryPrimitives.WriteSingleLittleEndian(substitute, 30);
            digest.AppendData(image.AsSpan(0, FpsOffset));
            digest.AppendData(substitute);
            digest.AppendData(image.AsSpan(FpsOffset + 4));
            return Convert.ToHexString(digest.GetHashAndReset()).Equals(Sha, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns a modified clone; unsupported caps and images that are not this revision fail
        /// Core.Require.
        /// </summary>
        internal byte[] WithCap(byte[] image, int cap)
        {
            Core.Require(FpsConfig.Supported(cap) && Matches(image));
            var result = (byte[])image.Clone();
            BinaryPrimitives.WriteSingleLittleEndian(result.AsSpan(FpsOffset, 4), cap);
            return result;
        }
    }
    /// <summary>
    /// Kept in Number order starting at 1, so the last element is the newest revision.
    /// </summary>
    private readonly Revision[] revisions;
    private readonly byte[] envelope;
    internal Revision Latest => revisions[^1];
    internal bool SupportsSize(long size) => revisions.Any(revision => revision.Size == size);
    /// <summary>
    /// Hands out a copy, so the verified bytes held here stay unchanged.
    /// </summary>
    internal byte[] SignedBytes() => (byte[])envelope.Clone();
    internal static string CachedPath(string root) => Path.Combine(root, "gartenix-update-cache", "client-executable.json");
    private ClientExecutableCatalog(Revision[] revisions, byte[] envelope)
    {
        this.revisions = revisions;
        this.envelope = (byte[])envelope.Clone();
    }
    /// <summary>
    /// Returns null only when no cached file exists; an existing file goes through every check in
    /// Parse.
    /// </summary>
    internal static ClientExecutableCatalog? ReadCached(string root, string publicKey = PublicKey)
    {
        var path = CachedPath(root);
        LaunchSafety.EnsureNoLinks(path, true);
        return Path.Exists(path) ? Parse(Controller.ReadBounded(path, MetadataLimit), publicKey) : null;
    }
    internal static ClientExecutableCatalog Parse(byte[] envelope, string publicKey = PublicKey)
    {
        Core.Require(envelope.Length != 0 && envelope.Length <= MetadataLimit);
        // The envelope must be a flat object holding exactly payload and signature as base64
        // strings.
        using var outer = JsonDocument.Parse(envelope, new JsonDocumentOptions { MaxDepth = 3 });
        var outerFields = Fields(outer.RootElement, "payload", "signature");
        var payloadBytes = Convert.FromBase64String(outerFields["payload"].GetString()!);
        var signature = Convert.FromBase64String(outerFields["signature"].GetString()!);
        Core.Require(payloadBytes.Length != 0 && payloadBytes.Length <= MetadataLimit &&
            signature.Length >= 64 && signature.Length <= 80);
        // BouncyCastle checks the signature: net48 has no SPKI import or DER signature format.
        var spki = Convert.FromBase64String(publicKey);
        var info = Org.BouncyCastle.Asn1.X509.SubjectPublicKeyInfo.GetInstance(
            Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(spki));
        var key = Org.BouncyCastle.Security.PublicKeyFactory.CreateKey(info)
            as Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters;
        var verifier = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA-256withECDSA");
        // Re-encoding the parsed key info and comparing it with the input rejects key bytes that
        // do not round-trip exactly.
        Core.Require(key != null && info.GetDerEncoded().AsSpan().SequenceEqual(spki) &&
            key.Parameters.Curve.FieldSize == 256);
        verifier.Init(false, key);
        verifier.BlockUpdate(payloadBytes, 0, payloadBytes.Length);
        // Nothing inside the payload is parsed until the signature over its raw bytes has been
        // verified.
        Core.Require(verifier.VerifySignature(signature));
        using var document = JsonDocument.Parse(payloadBytes, new JsonDocumentOptions { MaxDepth = 5 });
        var payload = Fields(document.RootElement, "schema", "channel", "revisions");
        Core.Require(payload["schema"].GetString() == "gartenix-client-executable-v1" &&
            payload["channel"].GetString() == "alpha");
        var entries = payload["revisions"];
        var count = entries.GetArrayLength();
        Core.Require(count is >= 1 and <= 128);
        var parsed = new List<Revision>();
        var byHash = new Dictionary<string, Revision>(StringComparer.Ordinal);
        var offsets = new HashSet<int>();
        foreach (var entry in entries.EnumerateArray())
        {
            var item = Fields(entry, "revision", "size", "sha256", "fps_offset");
            var revision = new Revision(item["revision"].GetInt32(), item["size"].GetInt32(),
                item["sha256"].GetString()!, item["fps_offset"].GetInt32());
            // Numbers must run 1, 2, 3 in array order, so the array position fixes the revision
            // number.
            Core.Require(revision.Number == parsed.Count + 1 && revision.Size is >= 4096 and <= GameLimit &&
                LaunchSafety.IsSha(revision.Sha) && revision.FpsOffset >= 3 &&
                revision.FpsOffset <= revision.Size - 4);
            // A repeated hash must keep the same size and offset, so one hash never describes two
            // layouts.
            if (byHash.TryGetValue(revision.Sha, out var previous))
                Core.Require(previous.Size == revision.Size && previous.FpsOffset == revision.FpsOffset);
            byHash[revision.Sha] = revision;
            offsets.Add(revision.FpsOffset);
            // Allows at most eight distinct cap offsets, which bounds how many groups Match
            // hashes.
            Core.Require(offsets.Count <= 8);
            parsed.Add(revision);
        }
        return new ClientExecutableCatalog(parsed.ToArray(), envelope);
    }
    /// <summary>
    /// Requires exactly the named properties, each appearing once under ordinal name matching;
    /// unknown, duplicate or missing names all fail.
    /// </summary>
    private static Dictionary<string, JsonElement> Fields(JsonElement obj, params string[] names)
    {
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var item in obj.EnumerateObject())
            Core.Require(names.Contains(item.Name, StringComparer.Ordinal) && values.TryAdd(item.Name, item.Value));
        Core.Require(values.Count == names.Length);
        return values;
    }
    /// <summary>
    /// A null installed catalog accepts anything. Otherwise every installed revision must reappear
    /// unchanged at the same position, and the new catalog may only append.
    /// </summary>
    internal void RequireAdvance(ClientExecutableCatalog? installed)
    {
        if (installed != null)
            Core.Require(revisions.Length >= installed.revisions.Length && revisions.Take(installed.revisions.Length).SequenceEqual(installed.revisions));
    }
    /// <summary>
    /// Walks revisions newest first, grouped by offset, so the image is hashed once per distinct
    /// offset rather than once per revision. Within a group, FirstOrDefault returns the newest
    /// revision whose hash matches.
    /// </summary>
    internal Revision? Match(byte[] image)
    {
        foreach (var group in revisions.Reverse().Where(r => r.Size == image.Length).GroupBy(r => r.FpsOffset))
        {
            // Every member of a group shares Size and FpsOffset, so the first member's TryCap
            // check holds for all of them.
            var structure = group.First();
            if (structure.TryCap(image, out var observed))
            {
                var canonicalImage = image;
                if (observed != 30)
                {
                    // Cloned so the caller's image keeps its own cap.
                    canonicalImage = (byte[])image.Clone();
                    BinaryPrimitives.WriteSingleLittleEndian(canonicalImage.AsSpan(structure.FpsOffset, 4), 30);
                }
                var canonicalSha = Core.Hash(canonicalImage);
                var match = group.FirstOrDefault(r => r.Sha == canonicalSha);
                if (match != null) return match;
            }
        }
        return null;
    }
}
