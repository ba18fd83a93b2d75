using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AlraLix {
	static partial class EngineSelfTests {
 /// <summary>True when the action throws T (or a subtype); false when it returns; any other exception propagates.</summary>
 static bool Throws<T>(Action action)where T:Exception{try{action();}catch(T){return true;}return false;}
	/// <summary>
	/// The settings backup and frame-cap file rules on a synthetic folder. Every verb needs a local
	/// drive root, so the steps are reached by reflection, as RunningPlayPolicyTests does.
	/// </summary>
	static void EngineRules(HostSession host){string root=Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),"elder-engine-rules-"+Guid.NewGuid().ToString("N"))).FullName;
		Func<string,string> at=name=>Path.Combine(root,name);const BindingFlags flags=BindingFlags.NonPublic|BindingFlags.Instance;
		try{using(var op=new EngineOperation(host,new StringWriter())){typeof(EngineOperation).GetField("root",flags).SetValue(op,root);
			Func<string,string> call=name=>{try{return (string)typeof(EngineOperation).GetMethod(name,flags).Invoke(op,null);}catch(TargetInvocationException error){return error.InnerException.Message;}};
			File.WriteAllText(at("swgemu.cfg"),".include \"options.cfg\"\r\n.include \"user.cfg\"\r\n");File.WriteAllText(at("options.cfg"),"[SharedFoundation]\r\nframeRateLimit=30\r\n");
			string receipt=call("SettingsBaseline"),path=at(".elder-managed-settings-v2/receipt.txt");byte[] kept=File.ReadAllBytes(path);
			// Later settings changes keep the first backup and its receipt byte for byte.
			File.WriteAllText(at("options.cfg"),"[SharedFoundation]\r\nframeRateLimit=60\r\n");
			Check(receipt.Length==64&&call("SettingsBaseline")==receipt&&File.ReadAllBytes(path).SequenceEqual(kept));
			// The frame cap follows the active user include, which the game reads last.
			Check(call("FpsFile")==at("user.cfg"));File.WriteAllText(at("swgemu.cfg"),".include \"options.cfg\"\r\n# .include \"user.cfg\"\r\n");Check(call("FpsFile")==at("options.cfg"));
			// A changed backup, or an unknown entry beside it, is refused by its stage.
			File.AppendAllText(at(".elder-managed-settings-v2/options.before.cfg"),"#");Check(call("SettingsBaseline")=="settings_baseline_options");
			File.WriteAllText(at(".elder-managed-settings-v2/extra.txt"),"");Check(call("SettingsBaseline")=="settings_baseline_layout");}}
		finally{Directory.Delete(root,true);}
		Console.WriteLine("PASS engine settings backup kept through later changes; frame cap follows the active include; changed or unknown backup entries refused");}
	/// <summary>
	/// The stock check judges SWGEmu.exe from its own bytes and leaves no lease on it, since the same
	/// operation patches it; a replace that fails takes its temporary file with it.
	/// </summary>
	static void ExecutableUnleased(){string root=Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),"elder-engine-exe-"+Guid.NewGuid().ToString("N"))).FullName,exe=Path.Combine(root,"SWGEmu.exe");const BindingFlags flags=BindingFlags.NonPublic|BindingFlags.Instance;
		try{using(var host=HostSession.Open())using(var op=new EngineOperation(host,new StringWriter())){typeof(EngineOperation).GetField("root",flags).SetValue(op,root);
			Func<string,object[],Exception> call=(name,values)=>{try{typeof(EngineOperation).GetMethod(name,flags).Invoke(op,values);return null;}catch(TargetInvocationException error){return error.InnerException;}};
			File.WriteAllBytes(exe,new byte[StockAssets.StockGame.Size]);Check(call("VerifyStock",null) is StockProblem problem&&problem.Issues.Any(x=>x.Asset==StockAssets.StockGame&&x.CanRepair));
			using(new FileStream(exe,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}
			host.Cancel();Check(call("Replace",new object[]{exe,new byte[]{1}}) is OperationCanceledException&&Directory.GetFileSystemEntries(root).Length==1&&new FileInfo(exe).Length==StockAssets.StockGame.Size);}}
		finally{Directory.Delete(root,true);}
		Console.WriteLine("PASS engine stock check leaves SWGEmu.exe unleased for its patch; a failed replace removes its temporary file");}
	/// <summary>
	/// The client catalog is read only under a whole DER P-256 key and a valid SHA-256 signature.
	/// </summary>
	static void CatalogSignature(){var random=new Org.BouncyCastle.Security.SecureRandom();
		Func<int,Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair> pair=bits=>{var generator=new Org.BouncyCastle.Crypto.Generators.ECKeyPairGenerator();generator.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(random,bits));return generator.GenerateKeyPair();};
		var key=pair(256);byte[] payload=System.Text.Encoding.ASCII.GetBytes("{\"schema\":\"gartenix-client-executable-v1\",\"channel\":\"alpha\",\"revisions\":[{\"revision\":1,\"size\":4096,\"sha256\":\""+new string('a',64)+"\",\"fps_offset\":3}]}");
		Func<Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair,byte[]> sign=signer=>{var s=Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA-256withECDSA");s.Init(true,signer.Private);s.BlockUpdate(payload,0,payload.Length);return s.GenerateSignature();};
		Func<byte[],byte[]> envelope=signature=>System.Text.Encoding.ASCII.GetBytes("{\"payload\":\""+Convert.ToBase64String(payload)+"\",\"signature\":\""+Convert.ToBase64String(signature)+"\"}");
		Func<Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair,byte[]> spki=owner=>Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(owner.Public).GetDerEncoded();
		byte[] good=sign(key),bad=(byte[])good.Clone();bad[bad.Length-1]^=1;var small=pair(239);
		Check(LantaBex.ClientExecutableCatalog.Parse(envelope(good),Convert.ToBase64String(spki(key))).Latest.Number==1);
		Check(Throws<Exception>(()=>LantaBex.ClientExecutableCatalog.Parse(envelope(bad),Convert.ToBase64String(spki(key)))));
		Check(Throws<Exception>(()=>LantaBex.ClientExecutableCatalog.Parse(envelope(good),Convert.ToBase64String(spki(key).Concat(new byte[]{0}).ToArray()))));
		Check(Throws<Exception>(()=>LantaBex.ClientExecutableCatalog.Parse(envelope(sign(small)),Convert.ToBase64String(spki(small)))));
		Console.WriteLine("PASS client catalog signature: whole DER P-256 key and SHA-256 signature required");}
	}
}
