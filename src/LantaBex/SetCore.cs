/*
 * Validates release manifests and channel approvals, and rewrites the owned part of a plain-text
 * search-path config. Parse checks a v2 manifest's exact fields, limits and name-to-hash binding,
 * and returns its archives in load order. SetHash digests that ordered set, and ParseApproval
 * binds an approval to the digest. ReplaceOwned first runs ValidateTransition, then copies the
 * config line by line, changing only the priority value and the rows from 26 up.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using static LantaBex.Core;

namespace LantaBex;
public static class SetCore
{
    /// <summary>
    /// 4L&lt;&lt;30 is 4,294,967,296 bytes per archive and 32L&lt;&lt;30 is 32 GiB per set, with at
    /// most 64 archives.
    /// </summary>
    static readonly string Zero = new string('0',64); const int MaxFiles = 64; const long MaxFile = 4L<<30, MaxTotal = 32L<<30;
    static void Need(bool b) { Require(b); }
    /// <summary>
    /// \A and \z anchor the whole string, so a trailing newline fails; only 64 lowercase hex
    /// characters pass.
    /// </summary>
    static bool Hex(string? s) => s != null && Regex.IsMatch(s,"\\A[0-9a-f]{64}\\z");
    /// <summary>
    /// Property names must be exactly keys: a duplicate, unknown or missing property fails.
    /// </summary>
    static void Fields(JsonElement e, params string[] keys) { Need(e.ValueKind==JsonValueKind.Object); var seen = new HashSet<string>(StringComparer.Ordinal); foreach(var p in e.EnumerateObject()) Need(seen.Add(p.Name) && keys.Contains(p.Name,StringComparer.Ordinal)); Need(seen.Count==keys.Length); }
    /// <summary>
    /// Only a string of at most 256 printable ASCII characters without backslash is accepted.
    /// </summary>
    static string S(JsonElement e, string key) { Need(e.ValueKind==JsonValueKind.Object && e.TryGetProperty(key,out _)); var v=e.GetProperty(key); Need(v.ValueKind==JsonValueKind.String); var s=v.GetString()!; Need(s.Length<=256 && s.All(c=>c>=' '&&c<='~'&&c!='\\')); return s; }
    /// <summary>
    /// The empty flag both permits an empty array and raises the cap from MaxFiles to 1024; names
    /// must be unique ignoring case.
    /// </summary>
    static string[] Names(JsonElement e, string key, bool empty=false) { var arr=e.GetProperty(key); Need(arr.ValueKind==JsonValueKind.Array && arr.GetArrayLength()<=(empty?1024:MaxFiles) && (empty || arr.GetArrayLength()>0)); var names=new List<string>(); foreach(var x in arr.EnumerateArray()){Need(x.ValueKind==JsonValueKind.String); var n=x.GetString()!; Need(n.Length<=100 && Regex.IsMatch(n,"\\Alab_custom_[a-z0-9_-]+_[0-9a-f]{12}\\.tre\\z")); names.Add(n);} Need(names.Distinct(StringComparer.OrdinalIgnoreCase).Count()==names.Count); return names.ToArray(); }
    /// <summary>
    /// Bytes outside tab, LF, CR and printable ASCII are rejected before parsing, so multibyte
    /// UTF-8 never reaches the parser.
    /// </summary>
    static JsonDocument Document(byte[] bytes,int max) { Need(bytes!=null && bytes.Length>0 && bytes.Length<=max && bytes.All(c=>c==9||c==10||c==13||(c>=32&&c<=126))); return JsonDocument.Parse(bytes,new JsonDocumentOptions{MaxDepth=8,AllowTrailingCommas=false,CommentHandling=JsonCommentHandling.Disallow}); }
    /// <summary>
    /// sha must be the hash of these exact bytes. Each name must end in its sha's first 12
    /// characters, and the running total is checked per file. load_order, as long as files and
    /// unique, is a permutation: files [x,y] with load_order [y,x] give Files [y,x] and copy y into
    /// the single-archive fields. Retired names may not appear in load_order.
    /// </summary>
    public static Release Parse(byte[] bytes,string sha){Need(Hex(sha)&&Hash(bytes)==sha);using var doc=Document(bytes,262144);var root=doc.RootElement;string schema=S(root,"schema");if(schema=="gartenix-tre-release-v1")return ParseLegacy(bytes,sha);Need(schema=="gartenix-tre-release-v2");Fields(root,"schema","release_id","channel","predecessor_manifest_sha256","files","load_order","retire");var rel=S(root,"release_id");var channel=S(root,"channel");var prev=S(root,"predecessor_manifest_sha256");Need(Regex.IsMatch(rel,"\\A[a-z0-9][a-z0-9_-]{0,63}\\z")&&channel=="alpha"&&Hex(prev));var arr=root.GetProperty("files");Need(arr.ValueKind==JsonValueKind.Array&&arr.GetArrayLength()>0&&arr.GetArrayLength()<=MaxFiles);var files=new List<ArchiveEntry>();long total=0;foreach(var e in arr.EnumerateArray()){Fields(e,"name","size","sha256","key");var name=S(e,"name");var asha=S(e,"sha256");var key=S(e,"key");Need(e.GetProperty("size").TryGetInt64(out var size)&&size>0&&size<=MaxFile&&Hex(asha));Need(name.Length<=100 && Regex.IsMatch(name,"\\Alab_custom_[a-z0-9_-]+_"+asha[..12]+"\\.tre\\z")&&key=="objects/"+asha+"/"+name);total+=size;Need(total<=MaxTotal);files.Add(new ArchiveEntry{Name=name,Size=size,Sha=asha,Key=key});}Need(files.Select(f=>f.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()==files.Count);var load=Names(root,"load_order");var retire=Names(root,"retire",true);Need(load.Length==files.Count&&load.All(n=>files.Any(f=>f.Name==n))&&!retire.Intersect(load,StringComparer.OrdinalIgnoreCase).Any());var ordered=load.Select(n=>files.Single(f=>f.Name==n)).ToArray();var first=ordered[0];return new Release{ManifestSha=sha,ReleaseId=rel,Channel=channel,PredecessorManifestSha=prev,Files=ordered,LoadOrder=load,Retire=retire,IsSet=true,Name=first.Name,Sha=first.Sha,Key=first.Key,Size=first.Size};}
    public static long TotalSize(Release r) => Archives(r).Sum(f=>f.Size);
    /// <summary>
    /// Header, count, then name, size, sha and key per archive in order, each newline-terminated,
    /// so reordering archives changes the hash.
    /// </summary>
    public static string SetHash(Release r){var files=Archives(r);var text=new StringBuilder("EH_ARCHIVE_SET_V1\n");text.Append(files.Length.ToString(CultureInfo.InvariantCulture)).Append('\n');foreach(var f in files)text.Append(f.Name).Append('\n').Append(f.Size.ToString(CultureInfo.InvariantCulture)).Append('\n').Append(f.Sha).Append('\n').Append(f.Key).Append('\n');return Hash(Encoding.ASCII.GetBytes(text.ToString()));}
    /// <summary>
    /// Each previous archive must reappear under its exact name with equal size, sha and key, or be
    /// listed in next.Retire; new archives are unconstrained here.
    /// </summary>
    public static void ValidateTransition(Release? previous,Release next){Need(next!=null&&next.IsSet);var nf=Archives(next);var pf=previous==null?Array.Empty<ArchiveEntry>():Archives(previous);foreach(var old in pf){var keep=nf.SingleOrDefault(f=>f.Name==old.Name);if(keep==null)Need(next.Retire.Contains(old.Name,System.StringComparer.Ordinal));else Need(keep.Size==old.Size&&keep.Sha==old.Sha&&keep.Key==old.Key);}}
    /// <summary>
    /// The approval must match this release's manifest hash, set hash and predecessor, plus the
    /// given policy. The evidence hashes must be non-zero hex, five text fields must hold fixed
    /// values, and the two flags must be JSON true, not strings. GuardSha hashes the approval bytes
    /// themselves.
    /// </summary>
    public static ChannelApproval ParseApproval(byte[] bytes,Release r,string policy){Need(r.IsSet&&Hex(policy)&&policy!=Zero);using var doc=Document(bytes,4096);var e=doc.RootElement;Fields(e,"schema","sequence","manifest_sha256","archive_set_sha256","predecessor_manifest_sha256","policy_sha256","coverage_evidence_sha256","runtime_evidence_sha256","staging_guard_sha256","approval_id","channel","audience","scope","validation","runtime_validation","server_retirement","channel_activation_allowed","gunslinger_publication_held");long seq=0;Need(S(e,"schema")=="gartenix-channel-approval-v5"&&e.GetProperty("sequence").TryGetInt64(out seq)&&seq>0&&seq<=int.MaxValue&&S(e,"manifest_sha256")==r.ManifestSha&&S(e,"archive_set_sha256")==SetHash(r)&&S(e,"predecessor_manifest_sha256")==r.PredecessorManifestSha&&S(e,"policy_sha256")==policy);foreach(var field in new[]{"coverage_evidence_sha256","runtime_evidence_sha256","staging_guard_sha256"}){Need(Hex(S(e,field))&&S(e,field)!=Zero);}Need(Regex.IsMatch(S(e,"approval_id"),"\\A[a-z0-9][a-z0-9_-]{0,63}\\z")&&S(e,"channel")=="alpha"&&r.Channel=="alpha"&&Archives(r).All(f=>f.Name.IndexOf("gunslinger",StringComparison.OrdinalIgnoreCase)<0));Need(S(e,"audience")=="public-clean-only"&&S(e,"scope")=="approved-current-release"&&S(e,"validation")=="complete-set-order-retirements-and-exclusions-verified"&&S(e,"runtime_validation")=="multi-tre-install-update-offline-rollback"&&S(e,"server_retirement")=="not-attested");Need(e.GetProperty("channel_activation_allowed").ValueKind==JsonValueKind.True&&e.GetProperty("gunslinger_publication_held").ValueKind==JsonValueKind.True);return new ChannelApproval{Sequence=seq,GuardSha=Hash(bytes),ManifestSha=r.ManifestSha,ArchiveSha=SetHash(r),Release=r};}

    /// <summary>Replaces only owned archive entries and the search priority; everything else is byte-preserved.</summary>
    public static byte[] ReplaceOwned(byte[] current,byte[] verified,Release? previous,Release next){ValidateTransition(previous,next);Need(current!=null&&verified!=null&&Hash(current)==Hash(verified)&&current.Length<=65536&&current.All(c=>c==9||c==10||c==13||(c>=32&&c<=126)));var ascii=Encoding.ASCII.GetString(current);string section="";int sharedFileSections=0,priorityLines=0;var oldArchives=previous==null?Array.Empty<ArchiveEntry>():Archives(previous);var newArchives=Archives(next);var seenOld=new HashSet<int>();var sb=new StringBuilder();bool inserted=false;var newline=ascii.Contains("\r\n")?"\r\n":"\n";
// current must hash like verified and be at most 65536 bytes of plain ASCII text. The single
// maxSearchPriority line in the single SharedFile section must read 25 or 26 on a first install,
// else 25 plus the old count. It becomes 25 plus the new count and is followed once by rows from
// 26 for the new archives. Old rows must name the old archive at that slot and are dropped.
// Example: the test baseline plus archive N gives priority 26, then searchTree_00_26=N, then the
// untouched row 25.
foreach(Match match in Regex.Matches(ascii,"[^\\n]*\\n|[^\\n]+$")){var raw=match.Value;string body=raw.TrimEnd('\n');if(body.EndsWith("\r"))body=body[..^1];Need(body.IndexOf('\r')<0);var t=body.Trim();if(t.Length==0||t.StartsWith("#")||t.StartsWith(";")){sb.Append(raw);continue;}if(t.StartsWith("[")){var m=Regex.Match(t,"\\A\\[([A-Za-z0-9_/]+)\\]\\z");Need(m.Success);section=m.Groups[1].Value;if(section.Equals("SharedFile",StringComparison.OrdinalIgnoreCase))sharedFileSections++;sb.Append(raw);continue;}Need(!t.StartsWith(".include",StringComparison.OrdinalIgnoreCase));var mp=Regex.Match(body,"\\A(\\s*maxSearchPriority\\s*=\\s*)([0-9]+)([ \\t]*)\\z",RegexOptions.IgnoreCase);if(mp.Success){var cur=mp.Groups[2].Value;bool inferred=section.Equals("SharedFile",StringComparison.OrdinalIgnoreCase)&&(previous==null?cur=="25"||cur=="26":cur==(25+oldArchives.Length).ToString(CultureInfo.InvariantCulture));Need(inferred);priorityLines++;sb.Append(mp.Groups[1].Value).Append((25+newArchives.Length).ToString(CultureInfo.InvariantCulture)).Append(mp.Groups[3].Value).Append(newline);if(!inserted){for(int i=0;i<newArchives.Length;i++)sb.Append("searchTree_00_").Append((26+i).ToString(CultureInfo.InvariantCulture)).Append('=').Append(newArchives[i].Name).Append(newline);inserted=true;}continue;}Need(!Regex.IsMatch(t,"\\AmaxSearchPriority\\s*=",RegexOptions.IgnoreCase));var ms=Regex.Match(body,"\\A\\s*searchTree_([0-9]+)_([0-9]+)\\s*=\\s*([^\\s]+)\\s*\\z",RegexOptions.IgnoreCase);if(ms.Success&&int.TryParse(ms.Groups[2].Value,out int row)&&row>=26){Need(section.Equals("SharedFile",StringComparison.OrdinalIgnoreCase)&&ms.Groups[1].Value=="00"&&row<26+oldArchives.Length&&ms.Groups[2].Value==row.ToString(CultureInfo.InvariantCulture)&&seenOld.Add(row)&&ms.Groups[3].Value==oldArchives[row-26].Name);continue;}var stale=Regex.Match(t,"\\AsearchTree_[0-9]+_([0-9]+)\\s*=",RegexOptions.IgnoreCase);if(stale.Success){Need(int.TryParse(stale.Groups[1].Value,out int staleRow)&&staleRow<26);}Need(!Regex.IsMatch(t,"\\AsearchTree_[0-9]+_[0-9]{3,}",RegexOptions.IgnoreCase));foreach(var file in oldArchives.Concat(newArchives))Need(t.IndexOf(file.Name,StringComparison.OrdinalIgnoreCase)<0);sb.Append(raw);}Need(priorityLines==1&&sharedFileSections==1&&inserted&&seenOld.Count==oldArchives.Length);var output=Encoding.ASCII.GetBytes(sb.ToString());Need(output.Length<=65536);return output;}
}
