/*
 * Self-test for SingleInstance: checks the probe-name format, then that Acquire grants one holder
 * per name and frees it on Dispose. On Windows it also starts this executable as child probes. One
 * probe, started while the guard is held, must exit with 17; another must report holding the guard
 * before this side's Acquire is refused. After the Release event is set, that probe must exit with
 * 0. Any failed check throws InvalidOperationException.
 */
using System.Diagnostics;

namespace SeltaLix;

internal static class SingleInstanceTests
{
    private static void Need(bool yes) { if (!yes) throw new InvalidOperationException("SINGLE_INSTANCE_TEST_FAILED"); }

    internal static void Run()
    {
        string token = Guid.NewGuid().ToString("N"), name = SingleInstance.ProbeName(token);
        Need(name == @"Local\GarteNix.Launcher.SelfTest." + token);
        try { SingleInstance.ProbeName("..\\" + token); Need(false); } catch (ArgumentException) { }
        // Mutex ownership is per thread and reentrant, so the competing copy runs on another thread.
        using (var first = SingleInstance.Acquire(name))
        {
            Need(first != null && Task.Run(() => SingleInstance.Acquire(name)).Result == null);
            // Disposing releases the guard; the second Dispose from using must do nothing.
            first!.Dispose();
            Need(Task.Run(() => { using var again = SingleInstance.Acquire(name); return again != null; }).Result);
        }
        // Treats a non-backslash separator as the Mono case and skips the cross-process checks.
        if (Path.DirectorySeparatorChar != '\\')
            Console.WriteLine("SKIP single-instance probe process: needs cross-process named mutexes and events, which Mono keeps inside one process");
        else
        {
            using var release = new EventWaitHandle(false, EventResetMode.ManualReset, name + ".Release");
            // A probe started while this process holds the guard must give up with 17.
            using (SingleInstance.Acquire(name)) using (var refused = Probe(token)) Need(refused.WaitForExit(15000) && refused.ExitCode == 17);
            using var holder = Probe(token);
            // Waiting for the probe's line first ensures the child holds the guard before this
            // Acquire is tried.
            Need(holder.StandardOutput.ReadLine() == "INSTANCE_PROBE_ACQUIRED" && Task.Run(() => SingleInstance.Acquire(name)).Result == null);
            release.Set();
            Need(holder.WaitForExit(15000) && holder.ExitCode == 0);
        }
        Console.WriteLine("PASS single instance: probe names refuse non-GUID tokens; one holder per name, a second holder refused, released on Dispose");
    }

    private static Process Probe(string token) => Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--instance-selftest-probe " + token)
    { UseShellExecute = false, RedirectStandardOutput = true }) ?? throw new InvalidOperationException("PROBE_START");
}
