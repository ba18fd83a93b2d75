/*
 * Runs self-checks of the VPS login policy, native archive pinning and prepared Play refusal, and
 * throws a single fixed error on the first failed check. It first compares canonical hashes of
 * sample login configurations in memory. It then applies, verifies, edits and restores the policy
 * inside a temporary workspace. Next it pins a random 16 MiB archive through a native host session
 * and leases it. It finishes by checking that Play refuses to launch and clears the session. PASS
 * lines are printed at the end, and the workspace is deleted on every exit path.
 */
using System.Globalization;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using AlraLix;
using LantaBex;

namespace SeltaLix;

internal static partial class PreparedPlayTests
{
    /// <summary>
    /// The message never says which check failed, so a failure must be found from the stack trace.
    /// </summary>
    private static void Need(bool yes)
    {
        if (!yes)
        {
            throw new InvalidOperationException("PREPARED_PLAY_TEST_FAILED");
        }
    }

    internal static void Run()
    {
        var ordinary = Encoding.ASCII.GetBytes(
            "[ClientGame]\r\nloginServerAddress0=127.0.0.1\r\nloginServerPort0=54453");
        var vps = Encoding.ASCII.GetBytes(
            "[ClientGame]\r\nloginServerAddress0=203.0.113.10\r\nloginServerPort0=44453");
        // Fixes the hash of the ordinary sample, so a change to Core.Hash or to the sample bytes
        // is caught here.
        Need(Core.Hash(ordinary) == "d76f7e77d3a0b2c819a9f8f4d0de4a7c56032ebfa13ad3702d49618319790663");
        // Canonicalizing the VPS form must give exactly the ordinary bytes.
        Need(Core.Hash(VpsConnectionPolicy.Canonical("swgemu_login.cfg", vps))
            == Core.Hash(ordinary));
        var commented = Encoding.ASCII.GetBytes(
            "# Original SWGEmu server\n" +
            "[ClientGame]\n" +
            "  loginServerAddress0 = login.swgemu.com\n");
        // A commented stock file with a different host, spacing and LF endings must also
        // canonicalize to the ordinary form.
        Need(Core.Hash(VpsConnectionPolicy.Canonical("swgemu_login.cfg", commented))
            == Core.Hash(ordinary));
        // A trailing LF line ending is accepted by the VPS policy.
        Need(Core.Hash(VpsConnectionPolicy.Canonical("swgemu_login.cfg",
            Encoding.ASCII.GetBytes("[ClientGame]\r\nloginServerAddress0=203.0.113.10\r\nloginServerPort0=44453\n"))) == Core.Hash(ordinary));
        // These cover an include directive, a repeated address key, a port of 65536 (one past the
        // 16-bit maximum) and a URL in place of a host.
        string[] badPolicies =
        {
            "[ClientGame]\r\nloginServerAddress0=203.0.113.10\r\nloginServerPort0=44453\r\n.include \"extra.cfg\"",
            "[ClientGame]\r\nloginServerAddress0=203.0.113.10\r\nloginServerPort0=44453\nloginServerAddress0=localhost",
            "[ClientGame]\r\nloginServerAddress0=203.0.113.10\r\nloginServerPort0=44453".Replace("44453", "65536"),
            "[ClientGame]\r\nloginServerAddress0=203.0.113.10\r\nloginServerPort0=44453".Replace("203.0.113.10", "https://login.example/"),
        };
        foreach (var bad in badPolicies)
        {
            Refuse<InvalidOperationException>(() => VpsConnectionPolicy.Canonical(
                "swgemu_login.cfg", Encoding.ASCII.GetBytes(bad)));
        }
        // This is a reference comparison, so files other than the login configuration must come
        // back as the same array instance.
        Need(ordinary == VpsConnectionPolicy.Canonical("options.cfg", ordinary));

        var workspace = Path.Combine(Path.GetTempPath(),
            "EH-Prepared-Play-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workspace);
        try
        {
            var configuration = Path.Combine(workspace, "swgemu_login.cfg");
            File.WriteAllBytes(configuration, commented);
            // Play and admin verification cannot apply an absent/stale policy.
            Refuse<InvalidOperationException>(() => VpsConnectionPolicy.RequireVps(workspace));

            // A token cancelled before preparation leaves no backup behind;
            // applying twice afterwards reaches the same committed state.
            using (var cancelled = new CancellationTokenSource())
            {
                cancelled.Cancel();
                Refuse<OperationCanceledException>(() =>
                    VpsConnectionPolicy.Apply(workspace, cancelled.Token));
                // Cancellation before any write must leave no .gartenix-before-vps backup behind.
                Need(!File.Exists(Path.Combine(workspace, "swgemu_login.cfg.gartenix-before-vps")));
            }
            // On a non-Windows separator the test prints SKIP and returns, and the finally block
            // still deletes the workspace.
            if (Path.DirectorySeparatorChar != '\\') { Console.WriteLine("SKIP prepared PLAY and fixed VPS connection: applying the policy and leasing archives need a Windows drive path"); return; }
            VpsConnectionPolicy.Apply(workspace, CancellationToken.None);
            VpsConnectionPolicy.RequireVps(workspace);
            // After applying, the active file holds the VPS form and the backup holds the
            // commented original byte for byte.
            Need(Core.Hash(File.ReadAllBytes(configuration)) == Core.Hash(vps)
                && Core.Hash(File.ReadAllBytes(Path.Combine(
                    workspace, "swgemu_login.cfg.gartenix-before-vps"))) == Core.Hash(commented));
            // Applying a second time must leave no temporary login files behind.
            VpsConnectionPolicy.Apply(workspace, CancellationToken.None);
            Need(Directory.GetFiles(workspace, ".elder-vps-login-*").Length == 0);

            // Admin/manual editing of the active configuration invalidates Play
            // until the same bounded policy is reapplied.
            File.WriteAllBytes(configuration, Encoding.ASCII.GetBytes(
                "[ClientGame]\r\nloginServerAddress0=203.0.113.10\r\nloginServerPort0=44453\n"));
            Refuse<InvalidOperationException>(() => VpsConnectionPolicy.RequireVps(workspace));

            // Optimistic restoration publishes only the exact committed backup.
            File.WriteAllBytes(configuration, ordinary);
            File.WriteAllBytes(Path.Combine(
                workspace, "swgemu_login.cfg.gartenix-before-vps"), new byte[] { 1 });
            Refuse<InvalidOperationException>(() => VpsConnectionPolicy.Apply(
                workspace, CancellationToken.None));
            Need(Core.Hash(File.ReadAllBytes(configuration)) == Core.Hash(ordinary));

            // The fixture uses a content-addressed name starting with
            // `lab_custom_`.
            var archiveBytes = new byte[16 * 1024 * 1024];
            // The fixed seed gives the same random bytes on every run.
            new Random(908).NextBytes(archiveBytes);
            var archiveSha = Core.Hash(archiveBytes);
            // The name ends with the first 12 hex characters of the hash, which is the form
            // ReleasePins.Snapshot accepts, and its key is objects/<sha>/<name>.
            var archiveName = "lab_custom_prepared_"
                + archiveSha[..12] + ".tre";
            var archive = Path.Combine(workspace, archiveName);
            File.WriteAllBytes(archive, archiveBytes);

            // Hashing on the native worker pins the file; writing or renaming
            // it from here must then fail.
            using var ready = new Controller.ReadySession();
            // The session is opened and hashed on a worker thread, and the result must equal the
            // managed hash.
            Task.Run(() =>
            {
                ready.Host = HostSession.Open(null);
                Need(ready.Host.HashImmutable(archive, archiveBytes.Length,
                    null) == archiveSha);
            }).GetAwaiter().GetResult();
            // Both writing and renaming must fail with an IOException while the file is pinned.
            Refuse<IOException>(() =>
                File.WriteAllBytes(archive, archiveBytes));
            Refuse<IOException>(() => File.Move(archive, archive + ".moved"));

            // A warm liveness check followed by a second 16 MiB hash is timed
            // for the report.
            var warm = Stopwatch.StartNew();
            Task.Run(() =>
            {
                ready.Host.CheckAlive();
                Need(ready.Host.HashImmutable(archive, archiveBytes.Length,
                    null) == archiveSha);
            }).GetAwaiter().GetResult();
            warm.Stop();
            var contract = ReleasePins.Snapshot(new Release
            {
                ManifestSha = new string('a', 64),
                Name = archiveName,
                Sha = archiveSha,
                Size = archiveBytes.Length,
                Key = "objects/" + archiveSha + "/" + archiveName
            });
            // The byte counter is read before the lease so that later checks can compare against
            // it.
            var before = ready.Host.AssetBytesHashed;
            using (LaunchSafety.LeaseArchives(workspace, contract,
                CancellationToken.None, ready.Host))
            {
                // The lease hashes no further bytes, and its live read-share
                // lease rejects deletion during launch setup.
                Need(ready.Host.AssetBytesHashed == before);
                Refuse<IOException>(() => File.Delete(archive));
            }
            // The counter equals 16,777,216 after two hashes, so the warm hash of the already
            // pinned file added no bytes.
            Need(before == archiveBytes.Length && ready.Host.AssetBytesHashed == before);

            // Closing the prepared session releases native pins. Historical
            // PLAY use never searches for another session; missing managers
            // are a verification/setup failure and ready state remains empty.
            Refuse<InvalidOperationException>(() => new Controller(null,
                CancellationToken.None, ready).Play(workspace));
            Need(ready.Host == null && ready.Context == null);

            // An empty ready session cannot launch either.
            File.WriteAllBytes(archive, new byte[] { 2 });
            using (var empty = new Controller.ReadySession())
            {
                Refuse<InvalidOperationException>(() => new Controller(null,
                    CancellationToken.None, empty)
                    .Play(workspace));
            }
            // The elapsed time uses the invariant culture, so the decimal separator does not
            // depend on the locale.
            Console.WriteLine("PASS prepared PLAY: cross-worker live leases, no "
                + "stale/unprepared launch, cancellation/close releases; warm16MiB identity "
                + "check ms=" + warm.Elapsed.TotalMilliseconds.ToString(
                    "0.00", CultureInfo.InvariantCulture));
            Console.WriteLine("PASS fixed VPS connection: stock login input, exact reversible "
                + "atomic transform, stable closure and duplicate/include/port/backup-drift refusal");
        }
        finally
        {
            Directory.Delete(workspace, recursive: true);
        }
    }
}
