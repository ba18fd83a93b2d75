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
	}
}
