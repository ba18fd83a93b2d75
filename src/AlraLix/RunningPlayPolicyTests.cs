/*
 * Checks the boundary between the read-only verify-running action and every other generation
 * action, then drives private members of EngineOperation through reflection. In
 * running-verification mode, the operation must refuse to write a new file. Stopped must run the
 * stored process check and refuse without one. ValidateRunningPlayState with the patched profile
 * must refuse on an empty folder without writing to it, and Run for VerifyRunning must return 66
 * and dispose the held lease exactly once. The temp folder is deleted at the end even if a check
 * fails.
 */
namespace AlraLix;
internal static class RunningPlayPolicyTests {
    private static void Check(bool b) { if (!b) throw new InvalidOperationException("RUNNING_PLAY_POLICY_TEST_FAILED"); }
    /// <summary>
    /// Both lookups throw with the member name if a private instance member is missing, so a rename
    /// fails the test instead of skipping a check.
    /// </summary>
    private static System.Reflection.FieldInfo Field(string name) => typeof(EngineOperation).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) ?? throw new Exception(name);
    private static System.Reflection.MethodInfo Method(string name) => typeof(EngineOperation).GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) ?? throw new Exception(name);
    /// <summary>
    /// Reflection wraps the method's exception in TargetInvocationException; only an inner
    /// InvalidOperationException counts as a refusal, and other exceptions propagate.
    /// </summary>
    private static void Refuse(Action action) { bool b = false; try { action(); } catch (System.Reflection.TargetInvocationException e) when (e.InnerException is InvalidOperationException) { b = true; } Check(b); }
    internal static void Run() {
        string[] verbs = ["inspect", "prepare", "preview", "activate", "restore", "verify-active", "setup-begin", "patch-preview", "patch-apply", "patch-restore", "settings-adopt", "fps-set", "fps-restore"];
        // Relies on each verb's index equaling its GenerationAction value; the second argument
        // must be that verb, and none may pass the running read-only filter.
        for (int i = 0; i < verbs.Length; i++)
            Check(new GenerationRequest((GenerationAction)i, "root", "manifest", "guard", "sha", "plan", "candidate", null).Arguments()[1] == verbs[i] && !EngineOperation.IsRunningReadOnlyOperation(verbs[i]));
        Check(new GenerationRequest(GenerationAction.VerifyRunning, "root", "manifest", "guard", "sha", null, null, null).Arguments()[1] == "verify-running");
        Check(EngineOperation.IsRunningReadOnlyOperation("verify-running"));
        // Only the exact text passes: a different case, a trailing space, another verb or null are
        // all rejected.
        foreach (string rejected in new[] { "VERIFY-RUNNING", "verify-running ", "verify-active", null }) Check(!EngineOperation.IsRunningReadOnlyOperation(rejected));
        string root = Path.Combine(Path.GetTempPath(), "elder-running-readonly-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
        string target = Path.Combine(root, "should-not-exist.txt");
        try {
            using var session = HostSession.Open(null);
            using (var operation = new EngineOperation(session, new StringWriter(), null, null)) {
                Check(!(bool)Field("runningVerification").GetValue(operation));
                // Forces running-verification mode directly, since the flag starts false.
                Field("runningVerification").SetValue(operation, true);
                Refuse(() => Method("PutNew").Invoke(operation, new object[] { target, new byte[] { 1, 2, 3 } }));
                Check(!File.Exists(target) && Directory.GetFileSystemEntries(root).Length == 0);
                // The delegate counts its calls, so a count of one shows that Stopped ran the
                // check exactly once.
                int checkedSessions = 0; Field("runningProcessCheck").SetValue(operation, (Action)(() => checkedSessions++));
                Method("Stopped").Invoke(operation, null); Check(checkedSessions == 1);
                Field("runningProcessCheck").SetValue(operation, null); Refuse(() => Method("Stopped").Invoke(operation, null));
                object profile = typeof(EngineOperation).GetField("PatchedSixtyProfile", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.GetValue(null)!;
                Field("profile").SetValue(operation, profile);
                Refuse(() => Method("ValidateRunningPlayState").Invoke(operation, new object[] { root }));
                Check(Directory.GetFileSystemEntries(root).Length == 0);
            }
            using (var operation = new EngineOperation(session, new StringWriter(), null, null)) {
                // Disposals is checked before the operation itself is disposed, so the single
                // disposal comes from Run.
                var lease = new Lease(); Field("runningProcessLease").SetValue(operation, lease);
                Check(operation.Run(new GenerationRequest(GenerationAction.VerifyRunning, "", null, null, null, null, null, null)) == 66);
                Check(lease.Disposals == 1);
            }
        } finally { Directory.Delete(root, true); }
        Console.WriteLine("PASS running PLAY operation boundary; local process guard; missing policy refuses without writes; lease cleanup; no game/network");
    }
    private sealed class Lease : IDisposable { internal int Disposals; public void Dispose() => Disposals++; }
}
