/*
 * Runs the engine's self-test sequence and returns 0 only if every check passes, since Check
 * throws on the first false condition. One HostSession is shared by the admission, rule, repair
 * and EngineOperation checks, and it is cancelled last because cancellation cannot be undone on
 * that host. Fresh sessions then cover disposal, including disposal while a lease is held. A child
 * process started with --rejected-host-selftest must exit 0, and RunRejectedHost makes that exit
 * code depend on Open refusing the host. The transport checks feed synthetic HttpResponseMessage
 * objects into ChannelAuthority, so no socket is opened.
 */
using System;

namespace AlraLix {
	static partial class EngineSelfTests { static void Check(bool yes){if(!yes)throw new Exception("ENGINE_SELFTEST_FAILED");}
 static GenerationRequest InvalidRoot(){return new GenerationRequest(GenerationAction.Inspect,"",null,null,null);}
 internal static int Run(){
   Console.WriteLine("PASS multi-TRE pure codec/guard/priority tests: "+LantaBex.GenerationSetTests.Run());
   Console.WriteLine("PASS multi-TRE actual Store lifecycle tests: "+LantaBex.GenerationSetStoreTests.Run());
   // The captured Console.Out lets later checks confirm that EngineOperation runs never replace
   // the process-wide writer.
   LantaBex.AuthoritySetTests.Run();var stdout=Console.Out;Check(Throws<ArgumentNullException>(()=>new EngineOperation(null,new System.IO.StringWriter())));
 using(var host=HostSession.Open()){
	EngineOperation.TestPublicDirectoryAdmission(host);EngineOperation.TestPublicConfigAdmission(host);EngineRules(host);CatalogSignature();
	if(!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("EH_STOCK_CONFIG_FIXTURE")))EngineOperation.TestUserIncludeToggleRegression(host);
	// A backslash separator selects direct launch. Otherwise the executable runs under mono with
	// its path quoted, so a base directory with spaces stays one argument.
	StockRepairTests.Run(host);var split=System.IO.Path.Combine(AppContext.BaseDirectory,"GarteNix.exe");var native=System.IO.Path.DirectorySeparatorChar=='\\';using(var child=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(native?split:"mono",(native?"":"\""+split+"\" ")+"--rejected-host-selftest"){UseShellExecute=false})){child.WaitForExit();Check(child.ExitCode==0);}
	Check(host.ImageSha.Length==64);host.CheckAlive();Check(!host.Cancellation.IsCancellationRequested);
	var firstOut=new System.IO.StringWriter();var secondOut=new System.IO.StringWriter();
	using(var first=new EngineOperation(host,firstOut))using(var second=new EngineOperation(host,secondOut)){
		// Two operations on one host each return 66 for an empty root and write the same single
		// line. A second Run on the same operation must throw, so each EngineOperation can run
		// only once.
		Check(first.Run(InvalidRoot())==66);Check(second.Run(InvalidRoot())==66);
		Check(firstOut.ToString()=="EHGEN1|BLOCKED|folder"+Environment.NewLine&&secondOut.ToString()==firstOut.ToString());
		Check(System.Console.Out==stdout);Check(Throws<InvalidOperationException>(()=>first.Run(InvalidRoot())));}
	using(var legacy=new EngineOperation(host,new System.IO.StringWriter()))Check(legacy.RunLegacy(new LegacyRequest(LegacyAction.Readiness,""))==64);
	// The lease keeps the gate monitor entered. On the same thread the reentrant TryEnter succeeds
	// but the active flag refuses the call. On a pool thread TryEnter fails, so both paths end in
	// HOST_BUSY.
	var lease=host.BeginOperation();
	try{Check(Throws<InvalidOperationException>(()=>host.BeginOperation()));Check(System.Threading.Tasks.Task.Run(()=>Throws<InvalidOperationException>(()=>host.BeginOperation())).Result);}
	finally{if(lease!=null)lease.Dispose();}
	host.CheckAlive();
	// An operation created before Cancel must still observe it: Run throws
	// OperationCanceledException rather than running.
	using(var pending=new EngineOperation(host,new System.IO.StringWriter())){host.Cancel();Check(host.Cancellation.IsCancellationRequested);
		Check(Throws<OperationCanceledException>(()=>pending.Run(InvalidRoot())));}
	// Cancellation stays in force for this host, so CheckAlive keeps throwing until the session is
	// disposed.
	Check(Throws<OperationCanceledException>(()=>host.CheckAlive()));}
 // A second Dispose must be a no-op, and a disposed session reports ObjectDisposedException even
 // though Dispose also cancels it.
 var disposed=HostSession.Open();disposed.Dispose();disposed.Dispose();Check(Throws<ObjectDisposedException>(()=>disposed.CheckAlive()));
 using(var host=HostSession.Open()){
	var op=new EngineOperation(host,new System.IO.StringWriter());op.Dispose();op.Dispose();Check(Throws<ObjectDisposedException>(()=>op.Run(InvalidRoot())));
	host.CheckAlive();var busy=host.BeginOperation();
	// Disposing while a lease is held only marks the session. CheckAlive fails at once, but Close
	// waits until the lease is disposed.
	try{host.Dispose();Check(Throws<ObjectDisposedException>(()=>host.CheckAlive()));}finally{if(busy!=null)busy.Dispose();}
	Check(Throws<ObjectDisposedException>(()=>host.CheckAlive()));}
 Check(Throws<ArgumentOutOfRangeException>(()=>new GenerationRequest((GenerationAction)999,"","","","")));
 // Every static field of EngineOperation must be const or readonly, so no mutable static state is
 // shared between operations.
 foreach(var field in typeof(EngineOperation).GetFields(System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic))Check(field.IsLiteral||field.IsInitOnly);
 // GetConstructors lists only public constructors, so zero means Open is the only way to obtain a
 // HostSession.
 Check(typeof(HostSession).GetConstructors().Length==0);TransportTests();ExecutableUnleased();
 RecoveryStoreTests.Run();VerifiedPromotionTests.Run();
 Console.WriteLine("PASS single-file host identity; capability; refusal; no Console mutation; serialization; cancellation/disposal; bounded synthetic HTTP responses; invalid origins/keys; NO real network or client");return 0;}
 /// <summary>
 /// Returns 1 if the session opens and rethrows any InvalidOperationException with a different
 /// message. Only the identity refusal counts as a pass.
 /// </summary>
 internal static int RunRejectedHost(){try{using(HostSession.Open()){}return 1;}catch(InvalidOperationException ex){if(ex.Message!="HOST_IDENTITY_REFUSED")throw;Console.WriteLine("PASS unsupported split/dotnet host refused");return 0;}}
 /// <summary>
 /// Builds a 200 response whose RequestMessage carries the given URI, so the reader can compare the
 /// final request URI with the expected one.
 /// </summary>
 static System.Net.Http.HttpResponseMessage Response(Uri uri,byte[] data){return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK){RequestMessage=new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get,uri),Content=new System.Net.Http.ByteArrayContent(data)};}
 static byte[] Read(System.Net.Http.HttpResponseMessage response,Uri uri,int limit){return LantaBex.ChannelAuthority.ReadResponseAsync(response,uri,limit,System.Threading.CancellationToken.None).GetAwaiter().GetResult();}
 /// <summary>
 /// Only the first response case passes: three bytes, a matching URI and a limit of 3. A declared
 /// length of 4 or 2 that differs from the body, a body over the limit, an empty body, gzip
 /// encoding or a different request URI each throw InvalidOperationException. A 302 status throws
 /// WebException.
 /// </summary>
 static void TransportTests(){
	var uri=new Uri("https://channels.example/channels/alpha.json");
	Check(Throws<InvalidOperationException>(()=>LantaBex.ChannelAuthority.Fetch("../unsafe",1024)));
	Check(Throws<InvalidOperationException>(()=>LantaBex.ChannelAuthority.Fetch("channels/alpha.json",0)));
	Check(Throws<InvalidOperationException>(()=>LantaBex.ChannelAuthority.FetchAsync(new Uri("https://invalid.example/"),10,System.Threading.CancellationToken.None,false).GetAwaiter().GetResult()));
	using(var cancel=new System.Threading.CancellationTokenSource()){cancel.Cancel();Check(Throws<OperationCanceledException>(()=>LantaBex.ChannelAuthority.Fetch("channels/alpha.json",4096,cancel.Token)));}
	using(var response=Response(uri,new byte[]{1,2,3}))Check(Read(response,uri,3).Length==3);
	using(var response=Response(uri,new byte[]{1,2,3})){response.Content.Headers.ContentLength=4;Check(Throws<InvalidOperationException>(()=>Read(response,uri,4)));}
	using(var response=Response(uri,new byte[]{1,2,3})){response.Content.Headers.ContentLength=2;Check(Throws<InvalidOperationException>(()=>Read(response,uri,4)));}
	using(var response=Response(uri,new byte[]{1,2,3}))Check(Throws<InvalidOperationException>(()=>Read(response,uri,2)));
	using(var response=Response(uri,new byte[0]))Check(Throws<InvalidOperationException>(()=>Read(response,uri,4)));
	using(var response=Response(uri,new byte[]{1})){response.Content.Headers.ContentEncoding.Add("gzip");Check(Throws<InvalidOperationException>(()=>Read(response,uri,4)));}
	using(var response=Response(new Uri("https://channels.example/other"),new byte[]{1}))Check(Throws<InvalidOperationException>(()=>Read(response,uri,4)));
	using(var response=Response(uri,new byte[]{1})){response.StatusCode=System.Net.HttpStatusCode.Found;Check(Throws<System.Net.WebException>(()=>Read(response,uri,4)));}
 }}
}
