/*
 * Turns a validated request into the argument array handed to the engine. The action's numeric
 * value indexes an operation-name table, so the enum order and the table order must match. Some
 * actions append extra flag pairs.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Globalization;

namespace AlraLix {
internal sealed class GenerationRequest {
readonly Size? resolution;
readonly GenerationAction action;readonly string root,manifest,guard,manifestSha,plan,candidate;
internal GenerationRequest(GenerationAction action,string root,string manifest,string guard,string manifestSha,string plan=null,string candidate=null,Size? resolution=null){
// Enum.IsDefined rejects cast values such as (GenerationAction)999 here, so Arguments cannot index
// past the table for undefined values.
if(!Enum.IsDefined(typeof(GenerationAction),action))throw new ArgumentOutOfRangeException("action");
this.resolution=resolution;this.action=action;this.root=root;this.manifest=manifest;this.guard=guard;this.manifestSha=manifestSha;this.plan=plan;this.candidate=candidate;}
internal string[] Arguments(){
	string[] operations={"inspect","prepare","preview","activate","restore","verify-active","setup-begin","patch-preview","patch-apply","patch-restore","settings-adopt","fps-set","fps-restore","verify-running","verify-installed","set-resolution"};
	var args=new List<string>{"--operation",operations[(int)action],"--root",root,"--manifest",manifest,"--guard",guard,"--manifest-sha",manifestSha};
	// Only Activate and PatchApply carry the expected plan and candidate, pinning what may be
	// applied.
	if(action==GenerationAction.Activate||action==GenerationAction.PatchApply)args.AddRange(new[]{"--expected-plan",plan,"--expected-candidate",candidate});
	// The frame rate is fixed at 60 and is not taken from the request.
	if(action==GenerationAction.SetDefaultFps)args.AddRange(new[]{"--fps","60"});
	// A missing or unsupported resolution throws here rather than producing an argument.
	// GetValueOrDefault only avoids reading a null Nullable before the check.
	if(action==GenerationAction.SetResolution){Size value=resolution.GetValueOrDefault();if(!resolution.HasValue||!ResolutionConfig.Supported(value))throw new ArgumentOutOfRangeException("resolution");
		// Invariant formatting keeps digits culture-neutral, so 1920 by 1080 becomes "1920x1080".
		args.AddRange(new[]{"--resolution",FormattableString.Invariant($"{value.Width}x{value.Height}")});}
	return args.ToArray();}
}
internal sealed class LegacyRequest { readonly LegacyAction action;readonly string root,plan,candidate;
 internal LegacyRequest(LegacyAction action,string root,string plan=null,string candidate=null){if(!Enum.IsDefined(typeof(LegacyAction),action))throw new ArgumentOutOfRangeException("action");this.action=action;this.root=root;this.plan=plan;this.candidate=candidate;}
 /// <summary>
 /// Indexed by the LegacyAction value, so these six names must follow that enum's order.
 /// </summary>
 internal string[] Arguments(){string[] operations={"preview","activate","restore","verify-active","readiness","setup-begin"};
 var args=new List<string>{"--operation",operations[(int)action],"--root",root};
 if(action==LegacyAction.Activate)args.AddRange(new[]{"--expected-plan",plan,"--expected-candidate",candidate});return args.ToArray();}}
}
