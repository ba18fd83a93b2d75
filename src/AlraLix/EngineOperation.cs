using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LantaBex;
using SeltaLix;

namespace AlraLix {
	/// <summary>
	/// Runs one client-folder step and writes its answer as one EHGEN1 line: EHGEN1|NAME|hash... or
	/// EHGEN1|BLOCKED|stage. Every write goes through PutNew, which running verification refuses.
	/// </summary>
	internal sealed class EngineOperation: IDisposable {
		const string Policy="4366282c369ca8df559235e2544f6041423726894d095cb007ca5a5161e4cca5",Patched="addf527c6664d2db4fb59cfcedaba9ce8bac14da071da5098834f3b0a94d2778";
		const string Live="swgemu_live.cfg",Main="swgemu.cfg",Exe="SWGEmu.exe",Anchor=".lantabex-anchor-v1",Clean=".elder-public-clean-v2",Fps=".elder-fps-v1",Settings=".elder-managed-settings-v2",Cache="gartenix-update-cache";
		static readonly string Zero=new string('0',64);
		/// <summary>
		/// The play profile every generation is planned under: the patched executable held at 60 FPS.
		/// </summary>
		static readonly string PatchedSixtyProfile=Core.Hash(Encoding.ASCII.GetBytes("EH_PLAY_PROFILE_V1\n"+Patched+"\n60\n"));
		static readonly string[] Includes={"swgemu_login.cfg",Live,"swgemu_preload.cfg","options.cfg","user.cfg"};
		static readonly string[] Folders={"miles","forcefeedback","screenshots",Cache,".elder-generations-v1",AuthorityLedger.DirectoryName,Clean,Anchor,Fps,Settings};
		/// <summary>
		/// Top-level folders of the game's archive tree; a folder of that name in the client root
		/// would be read before the verified archives.
		/// </summary>
		static readonly string[] Resources={"abstract","appearance","camera","clientdata","creation","datatables","effect","footprint","interiorlayout","misc","object","quest","shader","snapshot","sound","string","terrain","texture","ui","voice"};
		readonly HostSession host;readonly TextWriter output;readonly ClientExecutableCatalog catalog;readonly Action<string,long,long> progress;
		bool started,disposed,runningVerification;
		Action runningProcessCheck;IDisposable runningProcessLease;string profile;
		string root,stage="folder";Dictionary<string,string> args;byte[] manifest,guard;Release release;
		internal Exception StockFailure{get;private set;}
		internal Exception AccessFailure{get;private set;}
		internal string BlockedEntry{get;private set;}
		internal bool UsesLiveConfig{get;private set;}
		sealed class Blocked: Exception{internal readonly string Stage,Entry;internal Blocked(string stage,string entry=null):base(stage){Stage=stage;Entry=entry;}}
		internal EngineOperation(HostSession host,TextWriter output):this(host,output,null,null){}
		/// <summary>
		/// catalog, when given, is the signed client catalog used to read the executable's frame cap;
		/// otherwise the copy cached in the client folder is read.
		/// </summary>
		internal EngineOperation(HostSession host,TextWriter output,ClientExecutableCatalog catalog,Action<string,long,long> progress){
			this.host=host??throw new ArgumentNullException("host");this.output=output??throw new ArgumentNullException("output");this.catalog=catalog;this.progress=progress;profile=PatchedSixtyProfile;}
		internal static bool IsRunningReadOnlyOperation(string operation){return string.Equals(operation,"verify-running",StringComparison.Ordinal);}
		internal int Run(GenerationRequest request){return Start(request.Arguments(),false);}
		/// <summary>
		/// Legacy requests carry no release files, so they act only on what the folder's own
		/// generation history holds; a refused root answers 64.
		/// </summary>
		internal int RunLegacy(LegacyRequest request){return Start(request.Arguments(),true);}
		public void Dispose(){disposed=true;var lease=runningProcessLease;runningProcessLease=null;if(lease!=null)lease.Dispose();}
		int Start(string[] arguments,bool legacy){
			if(disposed)throw new ObjectDisposedException("EngineOperation");
			if(started)throw new InvalidOperationException("ENGINE_SINGLE_RUN");started=true;
			try{host.CheckAlive();
				args=new Dictionary<string,string>(StringComparer.Ordinal);for(int i=0;i+1<arguments.Length;i+=2)args[arguments[i]]=arguments[i+1];
				string operation=args["--operation"];if(operation=="readiness")operation="inspect";
				runningVerification=IsRunningReadOnlyOperation(operation);
				// The host lease is held for the whole step and ended on this thread before Run returns.
				using(host.BeginOperation())return Execute(operation,legacy);}
			finally{var lease=runningProcessLease;runningProcessLease=null;if(lease!=null)lease.Dispose();}}
		int Emit(int code,string name,params string[] values){output.Write("EHGEN1|"+name+"|"+string.Join("|",values)+Environment.NewLine);return code;}
		int Block(string name,bool legacy){return Emit(legacy?64:name=="generation_staging_capacity"?67:66,"BLOCKED",name);}
		int Execute(string operation,bool legacy){
			try{root=LaunchSafety.AdmitRoot(args["--root"]);}
			catch(Exception error) when(error is InvalidOperationException||error is IOException||error is ArgumentException||error is UnauthorizedAccessException||error is NotSupportedException||error is System.ComponentModel.Win32Exception){return Block("folder",legacy);}
			try{
				stage="processes";if(runningVerification){if(runningProcessLease==null){var running=ClientSessions.Acquire(root);runningProcessLease=running;runningProcessCheck=running.ValidateForReadOnly;}}
				else runningProcessCheck=LaunchSafety.EnsureStopped;
				stage="folder";AdmitFolder(root);
				stage="stock";VerifyStock();
				AdmitConfigs(root);UsesLiveConfig=LiveConfig();stage="operation";
				switch(operation){
					case "inspect":return Inspect();
					case "prepare":return Prepare();
					case "preview":{var state=State(false);var plan=Plan(state);return Emit(10,"PREVIEW",plan.Id,plan.CandidateSha,plan.ManifestSha);}
					case "activate":return Activate();
					case "restore":{Stopped();var state=State(false,true);stage="generation_journal";Store().Rollback(state);return Emit(30,"RESTORED",Core.Hash(Read(Path.Combine(root,Live))));}
					case "verify-active":{var state=ValidateRunningPlayState(root);return Emit(20,"ACTIVE",state.ActiveRelease.ManifestSha,Config(state));}
					case "verify-running":case "verify-installed":return VerifyInstalled();
					case "setup-begin":Stopped();return Emit(44,"SETUP_READY",SettingsBaseline());
					case "settings-adopt":Stopped();return Emit(49,"SETTINGS_READY",SettingsBaseline());
					case "patch-preview":case "patch-apply":case "patch-restore":return Patch(operation);
					case "fps-set":return SetFps();
					case "fps-restore":return RestoreFps();
					case "set-resolution":return SetResolution();}
				throw new Blocked("operation");}
			catch(StockProblem problem){StockFailure=problem;return Block("stock",legacy);}
			catch(UnauthorizedAccessException error){AccessFailure=error;return Block("access",legacy);}
			catch(Blocked blocked){BlockedEntry=blocked.Entry;return Block(blocked.Stage,legacy);}
			catch(InvalidOperationException error) when(!(error is ObjectDisposedException)){return Block(error.Message switch{
				"GENERATION_CAPACITY_REVIEW_REQUIRED"=>"generation_history_capacity","AUTHORITY_CAPACITY_REVIEW_REQUIRED"=>"authority_history_capacity",
				VerifiedPromotion.CapacityError=>"generation_staging_capacity","GAME_OR_LAUNCHER_RUNNING" or "PROCESS_INSPECTION_REFUSED"=>"processes",_=>stage},legacy);}
			catch(IOException){return Block(stage,legacy);}}
		static byte[] Read(string path,long max=65536){LaunchSafety.EnsureNoLinks(path);Core.Require(new FileInfo(path).Length<=max);return File.ReadAllBytes(path);}
		/// <summary>
		/// Creates a file that must not exist yet, flushed and read back; refused outright while a
		/// running game is being verified.
		/// </summary>
		void PutNew(string path,byte[] bytes){if(runningVerification)throw new InvalidOperationException("RUNNING_VERIFICATION_READ_ONLY");
			LaunchSafety.EnsureNoLinks(path,true);using(var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
			Core.Require(Core.Hash(Read(path,bytes.Length))==Core.Hash(bytes));}
		void MakeDirectory(string path){if(runningVerification)throw new InvalidOperationException("RUNNING_VERIFICATION_READ_ONLY");LaunchSafety.EnsureNoLinks(path,true);Directory.CreateDirectory(path);LaunchSafety.EnsureNoLinks(path);}
		/// <summary>
		/// Writes the full new bytes beside the file and swaps them in, so a player file is either
		/// old or new, never partial.
		/// </summary>
		void Replace(string path,byte[] bytes){if(!File.Exists(path)){PutNew(path,bytes);return;}
			string temporary=Path.Combine(Path.GetDirectoryName(path),".elder-"+Guid.NewGuid().ToString("N")+".tmp");
			try{PutNew(temporary,bytes);host.CheckAlive();File.Replace(temporary,path,null);}catch{File.Delete(temporary);throw;}Core.Require(Core.Hash(Read(path,bytes.Length))==Core.Hash(bytes));}
		/// <summary>
		/// Calls the installed process check once: no client may run while files change, and while
		/// clients run the read-only snapshot must still hold. Without a check nothing is assumed.
		/// </summary>
		void Stopped(){stage="processes";var check=runningProcessCheck;if(check==null)throw new InvalidOperationException("PROCESS_CHECK_REQUIRED");check();}
		void Preflight(){host.CheckAlive();Core.Require(LaunchSafety.AdmitRoot(root)==root);}
		string Hash(string path,long size){return host.HashImmutable(path,size,(done,total)=>{if(progress!=null)progress("Verifying "+Path.GetFileName(path)+"...",done,total);});}
		static string Binding(string root){return Core.Hash(Encoding.ASCII.GetBytes("EH_CLIENT_BINDING_V1\n"+root.ToUpperInvariant()+"\n"+Patched+"\n"));}
		int Cap(byte[] image){return catalog==null?FpsExecutable.ManagedCap(root,image):FpsExecutable.ManagedCap(image,catalog);}
		bool Enrolled=>Directory.Exists(Path.Combine(root,Clean));
		string Value(string name){return args.TryGetValue(name,out string value)?value:null;}
		/// <summary>
		/// Reads the release files the caller named and checks them against the expected manifest
		/// hash and the channel approval policy.
		/// </summary>
		void Bundle(){if(release!=null)return;stage="generation_manifest";string sha=Value("--manifest-sha");Core.Require(Value("--manifest")!=null&&Value("--guard")!=null);
			manifest=Controller.ReadBounded(Value("--manifest"),262144);guard=Controller.ReadBounded(Value("--guard"),4096);release=Core.Parse(manifest,sha);Approve(guard,release);}
		static string Approve(byte[] guard,Release release){return Core.ParseChannelApproval(guard,release,Core.ApprovalPolicy(release,Policy)).GuardSha;}
		Store Store(){return new Store(root,Live,Preflight,Approve);}
		/// <summary>
		/// The anchor holds the live config as it was before the first generation; until activation
		/// writes it, the current config stands in for it.
		/// </summary>
		StoredState State(bool create,bool recovery=false){stage="generation_anchor";string folder=Path.Combine(root,Anchor),anchorFile=Path.Combine(folder,"anchor.txt"),copy=Path.Combine(folder,Live);byte[] config;
			if(Directory.Exists(folder)||File.Exists(folder)){config=Read(copy);Core.Require(Core.Hash(Read(anchorFile,1024))==Core.Hash(AnchorText(config)));}
			else{config=Read(Path.Combine(root,Live));Core.Require(!Directory.Exists(Path.Combine(root,".elder-generations-v1")));if(create){MakeDirectory(folder);PutNew(copy,config);PutNew(anchorFile,AnchorText(config));}}
			stage="generation_journal";StoredState state=Store().Inspect(Core.Hash(AnchorText(config)),config,(original,transition)=>Core.Require(transition.Profile==profile&&(!transition.Release.IsSet||Core.Hash(Core.ReplaceOwnedSet(original,original,transition.PreviousRelease,transition.Release))==transition.CandidateSha)));
			if(state.State=="rollback_pending"&&!recovery)throw new Blocked("rollback_recovery_required");return state;}
		static byte[] AnchorText(byte[] config){return Encoding.ASCII.GetBytes("EH_LANTABEX_ANCHOR_V1\n"+Core.Hash(config)+"\n");}
		void VerifyArchives(Release active){stage="generation_tre";foreach(var file in Core.Archives(active)){string path=Path.Combine(root,file.Name);LaunchSafety.EnsureNoLinks(path);Core.Require(new FileInfo(path).Length==file.Size&&Hash(path,file.Size)==file.Sha);}}
		/// <summary>
		/// The stock executable is checked as a stock file only until the folder is enrolled or the
		/// executable already carries a manageable frame cap; the config seeds only until enrollment,
		/// after which a missing config blocks at its admission. The executable is hashed from the
		/// bytes read here, not leased through the host, because the same operation replaces it.
		/// </summary>
		void VerifyStock(){bool managed=false;byte[] image=null;string exe=Path.Combine(root,Exe);
			try{image=Read(exe,64<<20);managed=!PinnedExecutablePatch.IsStockHash(Core.Hash(image))&&Cap(image)>0;}catch(Exception error) when(error is IOException||error is InvalidOperationException&&!(error is ObjectDisposedException)){}
			StockAssets.Verify(root,StockAssets.Game.Concat(Enrolled?new StockAsset[0]:StockAssets.DefaultConfigs).Concat(Enrolled||managed?new StockAsset[0]:new[]{StockAssets.StockGame}),(path,size)=>path==exe?Core.Hash(image??Read(path,size)):Hash(path,size));}
		/// <summary>
		/// True when the player edited swgemu.cfg after enrollment beyond the user include's comment
		/// state, or the record can no longer be read; such a folder keeps its own settings.
		/// </summary>
		bool LiveConfig(){if(!Enrolled)return false;
			try{return Core.Hash(Read(Path.Combine(root,Clean,"record.txt"),1024))!=Core.Hash(Record(root));}catch(Exception error) when(error is IOException||error is InvalidOperationException&&!(error is ObjectDisposedException)){return true;}}
		static byte[] Record(string root){return Encoding.ASCII.GetBytes("EH_PUBLIC_CLEAN_V2\n"+Core.Hash(Encoding.ASCII.GetBytes(Regex.Replace(Encoding.ASCII.GetString(Read(Path.Combine(root,Main))),@"(?m)^[ \t]*#[ \t]*(?=\.include ""user\.cfg"")","")))+"\n");}
		/// <summary>
		/// The first change to the folder keeps the stock executable, when given, and records the
		/// public config; an existing record, even a damaged one, is never rewritten.
		/// </summary>
		void Enroll(byte[] stockImage){stage="public_clean_lineage";string folder=Path.Combine(root,Clean);if(!Directory.Exists(folder))MakeDirectory(folder);
			if(stockImage!=null&&!File.Exists(Path.Combine(folder,Exe)))PutNew(Path.Combine(folder,Exe),stockImage);
			if(!File.Exists(Path.Combine(folder,"record.txt")))PutNew(Path.Combine(folder,"record.txt"),Record(root));}
		int Inspect(){string desired=Value("--manifest-sha");var state=State(false);string installed=state.ActiveRelease==null?Zero:state.ActiveRelease.ManifestSha;
			if(desired==null){if(installed==Zero)throw new Blocked("generation_release");desired=installed;}if(installed!=Zero)VerifyArchives(state.ActiveRelease);
			if(state.State=="not_applied"&&state.Transition!=null){Core.Require(state.Transition.ManifestSha==desired&&desired!=installed);return Emit(52,"ACTIVATION_PENDING",installed,desired);}
			stage="game_executable";byte[] image=Read(Path.Combine(root,Exe),64<<20);
			if(PinnedExecutablePatch.IsStockHash(Core.Hash(image)))return Emit(48,"PATCH_REQUIRED",installed,desired);Cap(image);
			if(installed==Zero)return Emit(40,"ELIGIBLE",desired);
			return installed==desired?Emit(41,"READY",installed,desired):Emit(42,"UPDATE",installed,desired);}
		/// <summary>
		/// Moves each downloaded archive from the release's cache folder into the root; archives
		/// already in place must match their pins.
		/// </summary>
		int Prepare(){Bundle();Stopped();stage="generation_staging";string cache=Path.Combine(root,Cache,release.ManifestSha);
			foreach(var file in Core.Archives(release)){string target=Path.Combine(root,file.Name);host.CheckAlive();
				if(File.Exists(target)){Core.Require(new FileInfo(target).Length==file.Size&&Hash(target,file.Size)==file.Sha);continue;}
				if(runningVerification)throw new InvalidOperationException("RUNNING_VERIFICATION_READ_ONLY");
				VerifiedPromotion.Promote(Path.Combine(cache,file.Name),target,file.Size,file.Sha,host.CheckAlive,path=>LaunchSafety.EnsureNoLinks(path));}
			return Emit(43,"PREPARED",release.ManifestSha,Core.ArchiveSetSha(release));}
		/// <summary>
		/// An interrupted activation is resumed as planned; otherwise the owned archive rows of the
		/// live config are rewritten for the release, bound to the current tip, profile and approval.
		/// </summary>
		Transition Plan(StoredState state){
			if(state.State=="not_applied"&&state.Transition!=null){Core.Require(Value("--manifest-sha")==null||state.Transition.ManifestSha==Value("--manifest-sha"));return state.Transition;}
			Bundle();VerifyArchives(release);stage="generation_plan";byte[] current=Read(Path.Combine(root,Live));Release previous=state.ActiveRelease;
			byte[] candidate=release.IsSet?Core.ReplaceOwnedSet(current,current,previous,release):Core.ReplaceOwned(current,current,previous!=null?previous.Name:Regex.Match(Encoding.ASCII.GetString(current),@"(?im)^\s*searchTree_00_26\s*=\s*(\S+)").Groups[1].Value,release);
			return Core.Plan(current,candidate,release,state.Tip,profile,Core.Hash(guard));}
		/// <summary>
		/// Applies exactly the previewed plan. The channel authority is confirmed online and recorded
		/// first, so the folder can later be verified offline for this release.
		/// </summary>
		int Activate(){Stopped();var state=State(true);var plan=Plan(state);stage="generation_plan";Core.Require(plan.Id==Value("--expected-plan")&&plan.CandidateSha==Value("--expected-candidate"));
			Enroll(null);
			if(state.State=="not_applied"&&state.Transition!=null){stage="generation_journal";Store().Resume(state);}
			else{stage="authority";var confirmed=ChannelAuthority.Confirm(manifest,guard,Policy,(key,limit)=>ChannelAuthority.Fetch(key,limit,host.Cancellation));
				new AuthorityLedger(root,Binding(root),Policy,Preflight).CommitConfirmed(confirmed.ConfirmedPointer,manifest,guard,confirmed);
				stage="generation_journal";Store().Apply(plan,manifest,guard,state);}
			return Emit(0,"ACTIVATED",plan.ManifestSha,plan.CandidateSha);}
		/// <summary>
		/// The applied generation, its archives, the live config bytes and the executable's cap all
		/// have to hold; nothing is written.
		/// </summary>
		StoredState ValidateRunningPlayState(string root){stage="generation_anchor";Core.Require(profile==PatchedSixtyProfile&&File.Exists(Path.Combine(root,Anchor,"anchor.txt")));
			var state=State(false);Core.Require((state.State=="applied"||state.State=="rolled_back")&&state.ActiveRelease!=null&&state.Transition!=null);
			string desired=Value("--manifest-sha");Core.Require(desired==null||desired==state.ActiveRelease.ManifestSha);VerifyArchives(state.ActiveRelease);
			stage="generation_journal";Core.Require(Core.Hash(Read(Path.Combine(root,Live)))==Config(state));
			stage="game_executable";int cap=Cap(Read(Path.Combine(root,Exe),64<<20));Core.Require(UsesLiveConfig||cap==60);return state;}
		/// <summary>
		/// Offline or beside running clients, the installed release answers ACTIVE only when its
		/// authority was recorded on this folder; any other candidate is NOT_INSTALLED.
		/// </summary>
		int VerifyInstalled(){if(runningVerification)Stopped();Bundle();var state=State(false);stage="offline_installed_generation";Core.Require((state.State=="applied"||state.State=="rolled_back")&&state.ActiveRelease!=null);
			if(state.ActiveRelease.ManifestSha!=release.ManifestSha)return Emit(53,"NOT_INSTALLED",state.ActiveRelease.ManifestSha,release.ManifestSha);
			new AuthorityLedger(root,Binding(root),Policy,Preflight).Recorded(manifest,guard);stage="public_clean_lineage";Core.Require(Enrolled);
			state=ValidateRunningPlayState(root);return Emit(20,"ACTIVE",state.ActiveRelease.ManifestSha,Config(state));}
		/// <summary>
		/// The live config an installed generation leaves: its candidate, or after a restore its original.
		/// </summary>
		static string Config(StoredState state){return state.State=="applied"?state.Transition.CandidateSha:state.Transition.OriginalSha;}
		/// <summary>
		/// The stock executable takes a 60 FPS cap, which must give the Patched identity; the stock
		/// image is kept in the public-clean folder so patch-restore can put it back.
		/// </summary>
		int Patch(string operation){stage="game_executable";string path=Path.Combine(root,Exe);byte[] image=Read(path,64<<20);
			if(operation=="patch-restore"){Stopped();stage="game_executable";byte[] stock=Read(Path.Combine(root,Clean,Exe),64<<20);Core.Require(PinnedExecutablePatch.IsStockHash(Core.Hash(stock))&&FpsExecutable.Identity(image)==Patched);Replace(path,stock);return Emit(47,"PATCH_RESTORED",Core.Hash(stock));}
			Core.Require(PinnedExecutablePatch.IsStockHash(Core.Hash(image)));byte[] patched=(byte[])image.Clone();Buffer.BlockCopy(BitConverter.GetBytes(60f),0,patched,FpsExecutable.Offset,4);
			Core.Require(FpsExecutable.Identity(patched)==Patched&&FpsExecutable.Cap(patched)==60);string plan=Core.Hash(patched);
			if(operation=="patch-preview")return Emit(45,"PATCH_PREVIEW",plan,Patched);
			Core.Require(plan==Value("--expected-plan")&&Patched==Value("--expected-candidate"));Stopped();Enroll(image);stage="game_executable";Replace(path,patched);return Emit(46,"PATCHED",Patched);}
		/// <summary>
		/// Keeps the player's options.cfg and user.cfg as they were before the launcher first managed
		/// them, under a receipt bound to this folder; later runs only verify the backup.
		/// </summary>
		string SettingsBaseline(){stage="settings_baseline_layout";string folder=Path.Combine(root,Settings),receipt=Path.Combine(folder,"receipt.txt");string[] names={"options.cfg","user.cfg"};
			if(Directory.Exists(folder)){LaunchSafety.EnsureNoLinks(folder);foreach(string entry in Directory.EnumerateFileSystemEntries(folder)){string name=Path.GetFileName(entry);if(!File.Exists(entry)||name!="receipt.txt"&&!names.Any(x=>name==Path.GetFileNameWithoutExtension(x)+".before.cfg"))throw new Blocked("settings_baseline_layout",name);}}
			else MakeDirectory(folder);
			if(!File.Exists(receipt)){foreach(string name in names){string before=Path.Combine(folder,Path.GetFileNameWithoutExtension(name)+".before.cfg"),current=Path.Combine(root,name);
					if(File.Exists(before)){if(!File.Exists(current)||Core.Hash(Read(before))!=Core.Hash(Read(current)))throw new Blocked("settings_baseline_partial",Path.GetFileName(before));}
					else if(File.Exists(current))PutNew(before,Read(current));}
				PutNew(receipt,Receipt(folder));}
			stage="settings_baseline_receipt";byte[] bytes=Read(receipt,4096);string[] lines=Encoding.ASCII.GetString(bytes).Split('\n'),expected=Encoding.ASCII.GetString(Receipt(folder)).Split('\n');
			if(lines.Length!=6||lines[0]!=expected[0]||lines[5].Length!=0)throw new Blocked("settings_baseline_receipt");
			if(lines[1]!=expected[1]||lines[4]!=expected[4])throw new Blocked("settings_baseline_binding");
			if(lines[2]!=expected[2])throw new Blocked("settings_baseline_options");
			if(lines[3]!=expected[3])throw new Blocked("settings_baseline_user");
			return Core.Hash(bytes);}
		byte[] Receipt(string folder){Func<string,string> sha=name=>File.Exists(Path.Combine(folder,name))?Core.Hash(Read(Path.Combine(folder,name))):Zero;
			return Encoding.ASCII.GetBytes("EH_MANAGED_SETTINGS_V2\n"+Binding(root)+"\n"+sha("options.before.cfg")+"\n"+sha("user.before.cfg")+"\n"+Patched+"\n");}
		/// <summary>
		/// The game reads user.cfg after options.cfg, so the frame cap is held in user.cfg while the
		/// main config actively includes it, and in options.cfg otherwise.
		/// </summary>
		string FpsFile(){return Path.Combine(root,Regex.IsMatch(Encoding.ASCII.GetString(Read(Path.Combine(root,Main))),@"(?m)^[ \t]*\.include[ \t]+""user\.cfg""[ \t]*\r?$")?"user.cfg":"options.cfg");}
		/// <summary>
		/// Holds the 60 FPS policy in the settings file the game reads and in the executable. Each
		/// distinct change is recorded once under changes/, so repeating it adds nothing.
		/// </summary>
		int SetFps(){Core.Require(Value("--fps")=="60");Stopped();string folder=Path.Combine(root,Fps),changes=Path.Combine(folder,"changes"),policy=Path.Combine(folder,"policy.txt");
			stage="fps_stage_layout";if(Directory.Exists(folder)){LaunchSafety.EnsureNoLinks(folder);foreach(string entry in Directory.EnumerateFileSystemEntries(folder)){string name=Path.GetFileName(entry);if(!(name=="policy.txt"&&File.Exists(entry)||name=="changes"&&Directory.Exists(entry)))throw new Blocked("fps_stage_layout",name);}
				if(Directory.Exists(changes))foreach(string entry in Directory.EnumerateFileSystemEntries(changes)){string name=Path.GetFileName(entry);if(!Regex.IsMatch(name,"\\A[0-9a-f]{64}\\z")||!Directory.Exists(entry)||Directory.EnumerateFileSystemEntries(entry).Any(x=>Path.GetFileName(x)!="change.txt"))throw new Blocked("fps_stage_layout","changes/"+name);}}
			else MakeDirectory(folder);
			if(!Directory.Exists(changes))MakeDirectory(changes);
			stage="fps_policy";byte[] rule=Encoding.ASCII.GetBytes("EH_FPS_POLICY_V1\n60\n"+Binding(root)+"\n");if(File.Exists(policy))Core.Require(Core.Hash(Read(policy,1024))==Core.Hash(rule));else PutNew(policy,rule);
			string path=FpsFile();byte[] before=File.Exists(path)?Read(path):new byte[0],after=FpsConfig.Set(before,60);
			if(Core.Hash(after)!=Core.Hash(before)){byte[] change=Encoding.ASCII.GetBytes("EH_FPS_CHANGE_V1\n"+Path.GetFileName(path)+"\n"+(FpsConfig.Value(before)??"none")+"\n60\n");string entry=Path.Combine(changes,Core.Hash(change));
				if(!Directory.Exists(entry)){MakeDirectory(entry);PutNew(Path.Combine(entry,"change.txt"),change);}Replace(path,after);}
			stage="game_executable";string exe=Path.Combine(root,Exe);byte[] image=Read(exe,64<<20);if(Cap(image)!=60)Replace(exe,FpsExecutable.ManagedSet(root,image,60));
			return Emit(50,"FPS_SET","60",Core.Hash(rule));}
		/// <summary>
		/// Puts back the frame cap the settings backup holds, or removes the line if it held none.
		/// </summary>
		int RestoreFps(){Stopped();SettingsBaseline();stage="fps_restore";string path=FpsFile(),before=Path.Combine(root,Settings,Path.GetFileNameWithoutExtension(path)+".before.cfg");
			byte[] current=File.Exists(path)?Read(path):new byte[0],restored=FpsConfig.RestoreValue(current,File.Exists(before)?Read(before):new byte[0]);
			if(Core.Hash(restored)!=Core.Hash(current))Replace(path,restored);return Emit(51,"FPS_RESTORED",Core.Hash(restored));}
		int SetResolution(){var match=Regex.Match(Value("--resolution")??"","\\A([0-9]{3,5})x([0-9]{3,5})\\z");Core.Require(match.Success);
			var size=new System.Drawing.Size(int.Parse(match.Groups[1].Value),int.Parse(match.Groups[2].Value));Stopped();stage="public_config_options";string path=Path.Combine(root,"options.cfg");
			byte[] current=File.Exists(path)?Read(path):new byte[0],updated=ResolutionConfig.Set(current,size);if(Core.Hash(updated)!=Core.Hash(current))Replace(path,updated);return Emit(54,"RESOLUTION_SET",Core.Hash(updated));}
		/// <summary>
		/// Root folders must be known: player profiles, the stock miles and force-feedback folders,
		/// or the launcher's own records. Update-cache children are release folders, base-repair or
		/// the client catalog; folders named like archive paths are loose resources.
		/// </summary>
		static void AdmitFolder(string root){int entries=0;var loose=new List<string>();
			foreach(string entry in Directory.EnumerateFileSystemEntries(root)){string name=Path.GetFileName(entry);
				if(!PlayerProfiles.IsFolderName(name)&&++entries>Core.MaximumRootEntries)throw new Blocked("generation_root_capacity");
				if(!Directory.Exists(entry))continue;LaunchSafety.EnsureNoLinks(entry);
				if(Resources.Contains(name.ToLowerInvariant()))loose.Add(name+"/");
				else if(name==Cache){foreach(string child in Directory.EnumerateFileSystemEntries(entry)){string item=Path.GetFileName(child);if(!(Directory.Exists(child)&&(Regex.IsMatch(item,"\\A[0-9a-f]{64}\\z")||item=="base-repair")||File.Exists(child)&&item=="client-executable.json"))throw new Blocked("reserved_client_directory",Cache+"/"+item);}}
				else if(name.Equals("miles",StringComparison.OrdinalIgnoreCase)){foreach(string child in Directory.EnumerateFileSystemEntries(entry))if(!File.Exists(child))throw new Blocked("stock_directory_entry","miles/"+Path.GetFileName(child));}
				else if(!PlayerProfiles.IsFolderName(name)&&!Folders.Contains(name,StringComparer.OrdinalIgnoreCase))throw new Blocked("unrecognized_client_directory",name);}
			if(loose.Count>0)throw new Blocked("loose_resource_file",string.Join(", ",loose));}
		static void AdmitConfigs(string root){foreach(string name in Includes.Prepend(Main)){string path=Path.Combine(root,name);bool optional=name=="options.cfg"||name=="user.cfg";
				if(optional&&!File.Exists(path))continue;byte[] bytes;try{bytes=Read(path);}catch(Exception error) when(error is IOException||error is InvalidOperationException){throw new Blocked(ConfigStage(name));}AdmitConfig(name,bytes);}}
		static string ConfigStage(string name){return "public_config_"+(name==Main?"main":name.StartsWith("swgemu_",StringComparison.Ordinal)?name.Substring(7,name.Length-11):name.Substring(0,name.Length-4));}
		/// <summary>
		/// swgemu.cfg may only include the five stock files, each once; the user include may be
		/// active or commented. No other file includes anything, and only swgemu_login.cfg may name
		/// a login server.
		/// </summary>
		static void AdmitConfig(string name,byte[] bytes){string stage=ConfigStage(name);var seen=new HashSet<string>(StringComparer.Ordinal);
			if(bytes.Length>65536||bytes.Any(b=>b!=9&&b!=10&&b!=13&&(b<32||b>126)))throw new Blocked(stage);
			foreach(string raw in Encoding.ASCII.GetString(bytes).Split('\n')){string line=raw.Trim();if(line.Length==0||line[0]=='#'||line[0]==';')continue;
				if(name!="swgemu_login.cfg"&&Regex.IsMatch(line,"\\AloginServer(Address|Port)[0-9]*\\s*=",RegexOptions.IgnoreCase))throw new Blocked("public_config_login_override",name);
				var include=Regex.Match(line,"\\A\\.include\\s+\"([^\"]+)\"\\z");
				if(name==Main?!include.Success||!Includes.Contains(include.Groups[1].Value)||!seen.Add(include.Groups[1].Value):line.StartsWith(".include",StringComparison.OrdinalIgnoreCase))throw new Blocked(stage);}
			if(name==Main&&!Includes.Take(3).All(seen.Contains))throw new Blocked(stage);
			try{if(name=="swgemu_login.cfg")VpsConnectionPolicy.Canonical(name,bytes);else if(name=="options.cfg"||name=="user.cfg")FpsConfig.Value(bytes);}catch(InvalidOperationException){throw new Blocked(stage);}}
		static string Refused(Action action){try{action();return null;}catch(Blocked blocked){return blocked.Stage+(blocked.Entry==null?"":":"+blocked.Entry);}}
		static void Need(bool yes){if(!yes)throw new InvalidOperationException("ENGINE_ADMISSION_TEST_FAILED");}
		static string Scratch(){return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),"elder-engine-admission-"+Guid.NewGuid().ToString("N"))).FullName;}
		/// <summary>
		/// A synthetic client root: known folders pass, and each unknown, reserved, loose or nested
		/// entry is refused with its own stage and entry name.
		/// </summary>
		internal static void TestPublicDirectoryAdmission(HostSession host){host.CheckAlive();string root=Scratch();
			try{foreach(string name in new[]{"profiles/Account","miles","forcefeedback",Cache+"/"+Zero,Cache+"/base-repair",Anchor})Directory.CreateDirectory(Path.Combine(root,name));
				File.WriteAllText(Path.Combine(root,"Qt5Core.dll"),"x");File.WriteAllText(Path.Combine(root,"miles","mssds3d.flt"),"x");Need(Refused(()=>AdmitFolder(root))==null);
				foreach(var (made,stage) in new[]{(Cache+"/other","reserved_client_directory:"+Cache+"/other"),("miles/plugins","stock_directory_entry:miles/plugins"),("Texture","loose_resource_file:Texture/"),("extra","unrecognized_client_directory:extra")}){
					string path=Path.Combine(root,made);Directory.CreateDirectory(path);Need(Refused(()=>AdmitFolder(root))==stage);Directory.Delete(path);}
				Need(Refused(()=>AdmitFolder(root))==null);}
			finally{Directory.Delete(root,true);}
			Console.WriteLine("PASS engine folder admission: profiles, stock and launcher folders kept; reserved cache, miles, loose resource and unknown folders refused by name");}
		/// <summary>
		/// Synthetic public configs: the stock include list and both user include shapes pass; an
		/// extra include, an include or login server outside its file and a malformed option fail.
		/// </summary>
		internal static void TestPublicConfigAdmission(HostSession host){host.CheckAlive();
			string main=string.Concat(Includes.Select(x=>".include \""+x+"\"\r\n"));Need(main.Length==133&&Core.Hash(Encoding.ASCII.GetBytes(main))==StockAssets.DefaultConfigs[0].Sha);
			Func<string,string,string> admit=(name,text)=>Refused(()=>AdmitConfig(name,Encoding.ASCII.GetBytes(text)));
			foreach(string shape in new[]{"# ","#",""})Need(admit(Main,main.Replace(".include \"user",shape+".include \"user"))==null);
			Need(admit(Main,main+".include \"other.cfg\"\r\n")=="public_config_main"&&admit(Main,main.Replace(".include \"swgemu_live.cfg\"\r\n",""))=="public_config_main"&&admit(Main,main+main)=="public_config_main");
			Need(admit("swgemu_login.cfg",VpsConnectionPolicy.Vps)==null&&admit("swgemu_login.cfg","[ClientGame]\r\nfoo=1")=="public_config_login");
			Need(admit("options.cfg","[SharedFoundation]\r\nframeRateLimit=60\r\n[ClientGraphics]\r\nscreenWidth=1920\r\n")==null&&admit("options.cfg","[SharedFoundation]\r\n[SharedFoundation]\r\n")=="public_config_options");
			Need(admit("user.cfg","[ClientGame]\r\nloginServerAddress0=10.0.0.1\r\n")=="public_config_login_override:user.cfg"&&admit("swgemu_preload.cfg",".include \"user.cfg\"\r\n")=="public_config_preload");
			Console.WriteLine("PASS engine public config admission: stock include list, user include active/commented, extra or misplaced includes, login override and malformed options");}
		/// <summary>
		/// Copies the stock configs from EH_STOCK_CONFIG_FIXTURE, then toggles the user include
		/// through its three shapes: each passes admission with one public-clean record, while an
		/// extra include is refused.
		/// </summary>
		internal static void TestUserIncludeToggleRegression(HostSession host){host.CheckAlive();string source=Environment.GetEnvironmentVariable("EH_STOCK_CONFIG_FIXTURE"),root=Scratch();
			try{foreach(string name in Includes.Prepend(Main))if(File.Exists(Path.Combine(source,name)))File.Copy(Path.Combine(source,name),Path.Combine(root,name));
				Action admit=()=>{foreach(string name in Includes.Prepend(Main))if(File.Exists(Path.Combine(root,name)))AdmitConfig(name,Read(Path.Combine(root,name)));};
				admit();string main=Path.Combine(root,Main),text=File.ReadAllText(main,Encoding.ASCII);byte[] record=Record(root);Need(text.Contains(".include \"user.cfg\""));
				foreach(string shape in new[]{"# ","#",""}){File.WriteAllText(main,Regex.Replace(text,@"(?m)^[ \t]*#?[ \t]*\.include ""user\.cfg""",shape+".include \"user.cfg\""),Encoding.ASCII);admit();Need(Record(root).SequenceEqual(record));}
				File.AppendAllText(main,".include \"other.cfg\"\r\n",Encoding.ASCII);Need(Refused(admit)=="public_config_main");}
			finally{Directory.Delete(root,true);}
			Console.WriteLine("PASS engine user include toggle: stock fixture configs keep one record through active/commented shapes; extra include refused");}
	}
}
