using System;

namespace AlraLix {
	static partial class EngineSelfTests {
 /// <summary>True when the action throws T (or a subtype); false when it returns; any other exception propagates.</summary>
 static bool Throws<T>(Action action)where T:Exception{try{action();}catch(T){return true;}return false;}}
}
