/*
 * Sets up the launcher process and picks a mode from the arguments: the rejected-host self test,
 * an instance probe, the diagnostic suites, or the normal window. Every mode except the
 * rejected-host test first opens and checks a host session, so a failed check ends in the catch
 * block with exit code 2. The normal window runs only while this process holds a per-user named
 * mutex through SingleInstance. Probe mode holds an isolated mutex until a named release event is
 * signaled.
 */
using System;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using AlraLix;
using LantaBex;

namespace SeltaLix
{
  internal static class Program
  {
    [STAThread]
    static int Main(string[] args)
    {
      // Probe mode needs exactly two arguments: the flag and a token that ProbeName must accept.
      bool instanceProbe = args.Length == 2 && args[0] == "--instance-selftest-probe";
      // Diagnostic also covers probe mode, which means failures are written only to standard error
      // and no dialog is shown.
      bool diagnostic = (args.Length == 1 && args[0] is "--selftest" or "--rejected-host-selftest") || instanceProbe;
      try
      {
        // The one mode that runs before the host check: --selftest starts this copy outside the
        // single-file host to see HostSession.Open refuse it.
        if (diagnostic && args[0] == "--rejected-host-selftest") { return AlraLix.EngineSelfTests.RunRejectedHost(); }
        using (var host = AlraLix.HostSession.Open(null)) { host.CheckAlive(); }
        if (instanceProbe) { return SingleInstance.Probe(args[1]); }
        if (diagnostic)
        {
          // With ThrowException, an exception on the UI thread is not routed to a Windows Forms
          // error handler, so a failing UI test reaches the catch block and exits with 2.
          Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
          SingleInstanceTests.Run();
          AlraLix.RunningPlayPolicyTests.Run();
          AlraLix.EngineSelfTests.Run();
          AlraLix.VerifiedAssetCacheTests.Run();
          ControllerSelfTests.Run();
          ProgressDisplayTests.Run();
          ServerStatusTests.Run();
          UiSelfTests.Run();
          Console.WriteLine("PASS managed10 basic safety and UI construction tests; no game client or network accessed");
          OnlineRepairTests.Run();
          return 0;
        }
        // Any other arguments end here, with the error dialog and exit code 2.
        if (args.Length != 0) { throw new ArgumentException("No command-line client operations are supported."); }
        // The using keeps the mutex held until Application.Run returns, which is when the window
        // closes.
        using (var single = SingleInstance.Acquire(SingleInstance.NormalName()))
        {
          // A second copy must receive no recovery writes, game launch, or other mutation path.
          if (single == null)
          {
            MessageBox.Show("GarteNix Launcher is already open. Use the existing window.", "GarteNix", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
          }
          Application.EnableVisualStyles();
          Application.SetCompatibleTextRenderingDefault(false);
          Application.Run(new LauncherForm(true, true));
        }
        return 0;
      }
      catch (Exception error)
      {
        Console.Error.WriteLine(error.ToString());
        if (!diagnostic) { MessageBox.Show("The launcher could not start safely. No game operation was started.", "GarteNix", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        // Exit code 2 marks any failed start, while 0 marks success.
        return 2;
      }
    }
  }

  internal sealed class SingleInstance : IDisposable
  {
    private readonly Mutex mutex;
    /// <summary>
    /// True only while this process holds the mutex, and Dispose clears it so a repeated Dispose
    /// does nothing.
    /// </summary>
    private bool owned;
    private SingleInstance(Mutex mutex) { this.mutex = mutex; }

    internal static string NormalName()
    {
      using var identity = WindowsIdentity.GetCurrent();
      string sid;
      // Mono has no SIDs (User throws NotImplementedException); its user name is the per-user key.
      try { sid = identity.User?.Value; } catch (NotImplementedException) { sid = identity.Name; }
      if (string.IsNullOrEmpty(sid)) { throw new InvalidOperationException("LAUNCHER_USER_IDENTITY_UNAVAILABLE"); }
      // The Global prefix makes the name visible across sessions, and the SID keeps each user's
      // guard separate.
      return @"Global\GarteNix.Launcher.User." + sid;
    }

    internal static SingleInstance Acquire(string name)
    {
      // The mutex starts unowned, and WaitOne(0) below tries to take it without waiting.
      var guard = new SingleInstance(new Mutex(false, name));
      try
      {
        try { guard.owned = guard.mutex.WaitOne(0); }
        catch (AbandonedMutexException)
        {
          // The previous owner crashed while holding the guard. Ownership of an abandoned
          // mutex is well defined, so this must not permanently block the replacement app.
          guard.owned = true;
        }
        if (!guard.owned)
        {
          // The handle is closed without calling ReleaseMutex because this process never owned the
          // mutex.
          guard.mutex.Dispose();
          return null;
        }
        return guard;
      }
      catch
      {
        guard.mutex.Dispose();
        throw;
      }
    }

    public void Dispose()
    {
      if (!owned) { return; }
      owned = false;
      try { mutex.ReleaseMutex(); }
      finally { mutex.Dispose(); }
    }

    internal static string ProbeName(string token)
    {
      // Formatting the parsed value with "N" makes tokens that differ only in letter case map to
      // the same name.
      if (!Guid.TryParseExact(token, "N", out Guid parsed)) { throw new ArgumentException("Invalid isolated probe identifier"); }
      return @"Local\GarteNix.Launcher.SelfTest." + parsed.ToString("N");
    }

    internal static int Probe(string token)
    {
      using var instance = Acquire(ProbeName(token));
      // Code 17 means another holder already has this probe mutex, and code 18 means the release
      // event was not signaled within 15 seconds.
      if (instance == null) { return 17; }
      Console.WriteLine("INSTANCE_PROBE_ACQUIRED");
      // The flush lets a reader of standard output see the acquired marker while the mutex is
      // still held.
      Console.Out.Flush();
      // OpenExisting throws if the release event does not exist, so Main's catch block returns 2.
      using var release = EventWaitHandle.OpenExisting(ProbeName(token) + ".Release");
      return release.WaitOne(15000) ? 0 : 18;
    }
  }
}
