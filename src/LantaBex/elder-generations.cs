/*
 * Keeps a chain of generations for one live config file, with one folder per transition id inside
 * a metadata directory beside it. Apply stores a generation's manifest, guard, before and after
 * copies and receipt, swaps a staged copy into the live file and then writes an applied marker;
 * Resume and Rollback drive the same folders through applied, rollback-intent and rolled-back
 * markers. Inspect rebuilds every folder with LoadOne and links the folders from the anchor
 * receipt by parent receipt hash. It returns the tip and state that Apply, Resume and Rollback
 * must be given back. Reads and writes refuse reparse points along the path, and writes are
 * checked by hash afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using static LantaBex.Core;

namespace LantaBex;

/// <summary>
/// Tip is the receipt hash, or the rolled-back marker hash, that the next transition must name as
/// its parent.
/// </summary>
public sealed class StoredState{public string Tip;public Transition Transition;public string State;public Release ActiveRelease;}
public sealed class Store{readonly string root,meta,target;readonly Action preflight;
/// <summary>
/// Only the exact name swgemu_live.cfg is accepted, and the root and its ancestors must be free of
/// reparse points. A null guardValidator falls back to Core.ValidateGuard.
/// </summary>
public const int MaximumGenerations=256;const int Limit=MaximumGenerations;readonly Func<byte[],Release,string> validateGuard;public Store(string selectedRoot,string liveConfig,Action revalidate,Func<byte[],Release,string> guardValidator=null){Require(revalidate!=null&&Path.GetFileName(liveConfig)==liveConfig&&liveConfig=="swgemu_live.cfg");root=Path.GetFullPath(selectedRoot);target=Path.Combine(root,liveConfig);meta=Path.Combine(root,".elder-generations-v1");preflight=revalidate;validateGuard=guardValidator??Core.ValidateGuard;NoLinks(root);}
/// <summary>
/// Walks from the full path up to the volume root. File.GetAttributes throws on a missing level, so
/// the path must already exist.
/// </summary>
static void NoLinks(string path){string p=Path.GetFullPath(path);for(;p!=null;p=Directory.GetParent(p)==null?null:Directory.GetParent(p).FullName)Require((File.GetAttributes(p)&FileAttributes.ReparsePoint)==0);}
/// <summary>
/// The trailing ReadByte must hit end of file, so a file that grew during the read is rejected
/// rather than silently truncated to its first length.
/// </summary>
static byte[]Read(string path,int max){NoLinks(path);using(var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){Require(s.Length>=0&&s.Length<=max);byte[]b=new byte[(int)s.Length];for(int n=0;n<b.Length;){int m=s.Read(b,n,b.Length-n);Require(m>0);n+=m;}Require(s.ReadByte()<0);return b;}}
/// <summary>
/// CreateNew fails if the file exists, so stored evidence is never overwritten. The bytes are
/// flushed to disk and read back, and their hash must match.
/// </summary>
static void Put(string path,byte[]b){NoLinks(Path.GetDirectoryName(path));using(var s=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){s.Write(b,0,b.Length);s.Flush(true);}Require(Hash(Read(path,b.Length))==Hash(b));}
/// <summary>
/// Accepts only 64 lowercase hex characters, so an id can never add path segments in Dir.
/// </summary>
static string H(string s){Require(s!=null&&Regex.IsMatch(s,"\\A[0-9a-f]{64}\\z"));return s;}
/// <summary>
/// Allows only LF and printable ASCII, so a receipt with CR or tab bytes fails before it is split.
/// </summary>
static string Text(byte[]b){foreach(byte v in b)Require(v==10||(v>=32&&v<=126));return System.Text.Encoding.ASCII.GetString(b);}
string Dir(string id){return Path.Combine(meta,H(id));}static string Join(string dir,string file){return Path.Combine(dir,file);}
/// <summary>
/// Binds the event kind to the id, the receipt hash and both content hashes. The hash of the
/// rolled-back form also serves as a chain tip.
/// </summary>
static byte[]Marker(Transition t,string kind){return System.Text.Encoding.ASCII.GetBytes("EH_GEN_EVENT_V1\n"+kind+"\n"+t.Id+"\n"+Hash(t.Receipt)+"\n"+t.OriginalSha+"\n"+t.CandidateSha+"\n");}
/// <summary>
/// A missing marker reads as false, but a marker with any other content fails instead of being
/// ignored.
/// </summary>
bool HasMarker(string dir,string kind,Transition t){string p=Join(dir,kind+".txt");if(!File.Exists(p))return false;Require(Hash(Read(p,1024))==Hash(Marker(t,kind)));return true;}
void Mark(string dir,string kind,Transition t){if(!HasMarker(dir,kind,t))Put(Join(dir,kind+".txt"),Marker(t,kind));}
/// <summary>
/// When original and candidate hash the same, the live file cannot show which side is in place, so
/// the markers decide. For example, an unchanged file with only applied.txt is applied, and adding
/// rolled-back.txt makes it not_applied.
/// </summary>
string Classify(string dir,Transition t,byte[]actual){if(t.OriginalSha!=t.CandidateSha)return Core.Classify(t,actual);Require(t.Release!=null&&t.Release.IsSet);if(Hash(actual)!=t.CandidateSha)return "recovery_required";if(HasMarker(dir,"rolled-back",t))return "not_applied";if(HasMarker(dir,"rollback-intent",t))return "applied";if(!HasMarker(dir,"applied",t))return "not_applied";return "applied";}
/// <summary>
/// Only the ten known names may appear, with no subfolders and no links.
/// </summary>
Transition LoadOne(string id){string dir=Dir(id);NoLinks(dir);Require(Directory.Exists(dir));int n=0;var names=new HashSet<string>(StringComparer.Ordinal){"manifest.json","publication-guard.json","receipt.txt","before.cfg","after.cfg","publish.tmp","restore.tmp","applied.txt","rollback-intent.txt","rolled-back.txt"};foreach(string p in Directory.EnumerateFileSystemEntries(dir)){Require(++n<=names.Count&&names.Contains(Path.GetFileName(p)));NoLinks(p);Require(!Directory.Exists(p));}
// The receipt must split into twelve fields, the last empty. Core.Plan rebuilds the transition
// from its hashes, the manifest and both config copies, and the rebuilt id and receipt must match
// the stored ones exactly. Leftover staging files must hold the candidate or the original. The
// discarded applied check still rejects a malformed marker.
byte[]receipt=Read(Join(dir,"receipt.txt"),4096);var f=Text(receipt).Split('\n');Require(f.Length==12&&(f[0]=="EH_GENERATION_V1"||f[0]=="EH_GENERATION_V2")&&f[11]=="");Release release=Core.Parse(Read(Join(dir,"manifest.json"),256<<10),H(f[2]));validateGuard(Read(Join(dir,"publication-guard.json"),4096),release);byte[]oldBytes=Read(Join(dir,"before.cfg"),64<<10),newBytes=Read(Join(dir,"after.cfg"),64<<10);Transition t=Core.Plan(oldBytes,newBytes,release,H(f[1]),H(f[3]),H(f[4]));Require(t.Id==id&&Hash(t.Receipt)==Hash(receipt));foreach(string file in new[]{"publish.tmp","restore.tmp"})if(File.Exists(Join(dir,file)))Require(Hash(Read(Join(dir,file),64<<10))==(file=="publish.tmp"?t.CandidateSha:t.OriginalSha));HasMarker(dir,"applied",t);bool rollbackIntent=HasMarker(dir,"rollback-intent",t);Require(!HasMarker(dir,"rolled-back",t)||rollbackIntent);return t;}
/// <summary>
/// Without a metadata folder, the live file must still equal anchorConfig. Otherwise each entry, at
/// most MaximumGenerations of them, must be a folder that LoadOne accepts.
/// </summary>
public StoredState Inspect(string anchorReceipt,byte[]anchorConfig,Action<byte[],Transition> validateTransition){H(anchorReceipt);Require(validateTransition!=null);preflight();byte[]visible=Read(target,64<<10);if(!Directory.Exists(meta)){Require(!File.Exists(meta)&&Hash(visible)==Hash(anchorConfig));return new StoredState{Tip=anchorReceipt,Transition=null,State="baseline",ActiveRelease=null};}NoLinks(meta);var all=new Dictionary<string,Transition>(StringComparer.Ordinal);int n=0;foreach(string entry in Directory.EnumerateFileSystemEntries(meta)){Require(++n<=Limit&&Directory.Exists(entry));string id=Path.GetFileName(entry);Transition t=LoadOne(id);all.Add(id,t);}
// Each round needs exactly one transition whose parent is the expected tip and whose original
// matches the expected content, so forks, gaps and orphans fail. For example, T2 must name
// hash(T1.Receipt) and start from T1's candidate. A rolled-back T1 instead hands on its marker
// hash and its original.
string expectedParent=anchorReceipt;byte[]expectedOriginal=anchorConfig;Transition latest=null;Release active=null;while(all.Count>0){Transition next=null;foreach(Transition t in all.Values)if(t.ParentReceipt==expectedParent){Require(next==null);next=t;}Require(next!=null);all.Remove(next.Id);Require(next.OriginalSha==Hash(expectedOriginal));next.PreviousRelease=active;validateTransition(expectedOriginal,next);string dir=Dir(next.Id);bool intent=HasMarker(dir,"rollback-intent",next),rolled=HasMarker(dir,"rolled-back",next),applied=HasMarker(dir,"applied",next);
// A rolled-back transition can itself have a newer transition
// immediately above it.  The compensating fact names the exact
// rollback receipt as its parent, advancing the authority tip past
// the old pair without weakening that pair's original/candidate
// predecessor check.
if(intent){if(all.Count>0){Require(rolled);expectedParent=Hash(Marker(next,"rolled-back"));expectedOriginal=next.Original;latest=next;continue;}string state=Classify(dir,next,visible);Require(state!="recovery_required");if(rolled)Require(state=="not_applied");return new StoredState{Tip=rolled?Hash(Marker(next,"rolled-back")):Hash(next.Receipt),Transition=next,State=rolled&&state=="not_applied"?"rolled_back":"rollback_pending",ActiveRelease=state=="applied"?next.Release:active};}
// A later transition can only begin after the earlier one has been
// driven forward.  Historical rolled-back pairs remain in the index,
// proving their exact provenance through every later compensation.
if(all.Count>0)Require(applied);latest=next;expectedParent=Hash(next.Receipt);expectedOriginal=next.Candidate;active=next.Release;}
// Reached only when the metadata folder exists but is empty.
if(latest==null){Require(Hash(visible)==Hash(anchorConfig));return new StoredState{Tip=anchorReceipt,Transition=null,State="baseline",ActiveRelease=null};}
// An unapplied latest transition reports the release that was active before it.
string latestState=Classify(Dir(latest.Id),latest,visible);Require(latestState!="recovery_required");return new StoredState{Tip=expectedParent,Transition=latest,State=latestState,ActiveRelease=latestState=="applied"?latest.Release:latest.PreviousRelease};}
/// <summary>
/// The loop throws at the 256th existing entry, so at most 255 folders may exist before the new
/// one, which keeps the total within the 256 that Inspect accepts. Every evidence file, including
/// the receipt, is stored and checked before File.Replace consumes publish.tmp. The applied marker
/// comes only after the live hash equals the candidate.
/// </summary>
public void Apply(Transition plan,byte[]manifest,byte[]guard,StoredState verified){Require(plan!=null&&verified!=null&&(verified.State=="baseline"||verified.State=="applied"||verified.State=="rolled_back")&&verified.Tip==plan.ParentReceipt);preflight();int n=0;if(Directory.Exists(meta)){NoLinks(meta);foreach(string entry in Directory.EnumerateFileSystemEntries(meta)){Require(Directory.Exists(entry));NoLinks(entry);if(++n>=Limit)throw new InvalidOperationException("GENERATION_CAPACITY_REVIEW_REQUIRED");}}else Require(!File.Exists(meta));if(verified.Transition!=null&&verified.State=="applied"){var verifiedTransition=LoadOne(verified.Transition.Id);Require(Hash(Read(target,64<<10))==verifiedTransition.CandidateSha);Mark(Dir(verifiedTransition.Id),"applied",verifiedTransition);}else if(verified.State=="rolled_back")Require(HasMarker(Dir(verified.Transition.Id),"rolled-back",verified.Transition));preflight();Require(Hash(Read(target,64<<10))==plan.OriginalSha&&Hash(manifest)==plan.ManifestSha);validateGuard(guard,Core.Parse(manifest,plan.ManifestSha));if(!Directory.Exists(meta)){Require(!File.Exists(meta));Directory.CreateDirectory(meta);}NoLinks(meta);string dir=Dir(plan.Id);Require(!File.Exists(dir)&&!Directory.Exists(dir));Directory.CreateDirectory(dir);NoLinks(dir);Put(Join(dir,"manifest.json"),manifest);Put(Join(dir,"publication-guard.json"),guard);Put(Join(dir,"before.cfg"),plan.Original);Put(Join(dir,"after.cfg"),plan.Candidate);Put(Join(dir,"receipt.txt"),plan.Receipt);Put(Join(dir,"publish.tmp"),plan.Candidate);preflight();Require(Hash(Read(target,64<<10))==plan.OriginalSha);File.Replace(Join(dir,"publish.tmp"),target,null);Require(Hash(Read(target,64<<10))==plan.CandidateSha);Mark(dir,"applied",plan);}
/// <summary>
/// Reuses a staged publish.tmp only when it holds the candidate. For an applied state, only the
/// missing marker is written. A pending rollback must go through Rollback instead.
/// </summary>
public void Resume(StoredState verified){Require(verified!=null&&verified.Transition!=null&&(verified.State=="not_applied"||verified.State=="applied"));Transition plan=LoadOne(verified.Transition.Id);Require(Hash(plan.Receipt)==verified.Tip);preflight();string dir=Dir(plan.Id);string state=Classify(dir,plan,Read(target,64<<10));Require(state!="recovery_required");Require(!HasMarker(dir,"rollback-intent",plan));if(state=="not_applied"){string tmp=Join(dir,"publish.tmp");if(File.Exists(tmp))Require(Hash(Read(tmp,64<<10))==plan.CandidateSha);else Put(tmp,plan.Candidate);preflight();Require(Hash(Read(target,64<<10))==plan.OriginalSha);File.Replace(tmp,target,null);Require(Hash(Read(target,64<<10))==plan.CandidateSha);}Mark(dir,"applied",plan);}
/// <summary>
/// The intent marker is written before restore.tmp and the swap, so an interruption leaves
/// rollback_pending for Inspect and a repeated call. When Classify already reports not_applied, the
/// intent marker must exist and only the rolled-back marker is added.
/// </summary>
public void Rollback(StoredState verified){Require(verified!=null&&verified.Transition!=null&&(verified.State=="applied"||verified.State=="rollback_pending"||verified.State=="rolled_back"));Transition plan=LoadOne(verified.Transition.Id);Require(Hash(plan.Receipt)==verified.Tip||Hash(Marker(plan,"rolled-back"))==verified.Tip);preflight();string dir=Dir(plan.Id);string state=Classify(dir,plan,Read(target,64<<10));Require(state!="recovery_required");if(state=="not_applied"){Require(HasMarker(dir,"rollback-intent",plan));Mark(dir,"rolled-back",plan);return;}Mark(dir,"rollback-intent",plan);string tmp=Join(dir,"restore.tmp");if(File.Exists(tmp))Require(Hash(Read(tmp,64<<10))==plan.OriginalSha);else Put(tmp,plan.Original);preflight();Require(Hash(Read(target,64<<10))==plan.CandidateSha);File.Replace(tmp,target,null);Require(Hash(Read(target,64<<10))==plan.OriginalSha);Mark(dir,"rolled-back",plan);}}
