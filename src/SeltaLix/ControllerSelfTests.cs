/*
 * Runs the other self-test suites, then checks Controller.ValidateCatalog,
 * Controller.ParseEngineResult and Controller.Readiness against inputs built in place. The
 * catalogue inputs form a hash chain: the manifest digest goes into the guard and the pointer, and
 * the guard digest goes into the pointer. Each case must either satisfy Check or be refused with
 * an InvalidOperationException. The first failure throws and stops the run, so the PASS lines are
 * printed only when every case holds.
 */
using System;

namespace SeltaLix;

internal static class ControllerSelfTests
{
	/// <summary>
	/// Throws a plain Exception rather than InvalidOperationException, so a failed Check inside a
	/// Refuses lambda escapes Refuses instead of counting as a refusal.
	/// </summary>
	private static void Check(bool value)
	{
		if (!value)
		{
			throw new Exception("CONTROLLER_TEST_FAILED");
		}
	}

	/// <summary>
	/// Only InvalidOperationException or a type derived from it counts as a refusal; any other
	/// exception type propagates. If the action returns normally, refused stays false and Check
	/// throws.
	/// </summary>
	private static void Refuses(Action action)
	{
		var refused = false;
		try
		{
			action();
		}
		catch (InvalidOperationException)
		{
			refused = true;
		}

		Check(refused);
	}

	internal static void Run()
	{
		// The other suites run first, and a throw from any of them ends Run before the controller
		// cases.
		PreparedPlayTests.Run();
		ClientSessionsTests.Run();
		DownloadStoreTests.Run();
		LaunchSafetyTests.Run();
		WritableClientCopyTests.Run();
		MultiTreControllerTests.Run();
		InstalledDownloadTests.Run();
		OfflineIdentityTests.Run();
		// These are 64-character hex-shaped values: hash is the archive digest, sha fills the
		// evidence and desired-state digests, and zero is the all-zero digest.
		var hash = new string('a', 64);
		var sha = new string('b', 64);
		var zero = new string('0', 64);
		// hash[..12] takes the first 12 characters, so the same archive name appears in name, key,
		// load_order and the guard's archive_name.
		var manifest = "{\"schema\":\"gartenix-tre-release-v1\",\"release_id\":\"test-release\",\"channel\":\"alpha\",\"files\":[{\"name\":\"lab_custom_test_" + hash[..12] + ".tre\",\"size\":1,\"sha256\":\"" + hash + "\",\"key\":\"objects/" + hash + "/lab_custom_test_" + hash[..12] + ".tre\"}],\"load_order\":[\"lab_custom_test_" + hash[..12] + ".tre\"]}";
		var manifestBytes = System.Text.Encoding.ASCII.GetBytes(manifest);
		var releaseSha = LantaBex.Core.Hash(manifestBytes);
		var guard = "{\"schema\":\"gartenix-channel-approval-v4\",\"sequence\":1,\"manifest_sha256\":\"" + releaseSha + "\",\"archive_sha256\":\"" + hash + "\",\"archive_name\":\"lab_custom_test_" + hash[..12] + ".tre\",\"archive_size\":1,\"policy_sha256\":\"4366282c369ca8df559235e2544f6041423726894d095cb007ca5a5161e4cca5\",\"coverage_evidence_sha256\":\"" + sha + "\",\"runtime_evidence_sha256\":\"" + sha + "\",\"staging_guard_sha256\":\"" + sha + "\",\"approval_id\":\"test\",\"channel\":\"alpha\",\"audience\":\"public-clean-only\",\"scope\":\"approved-current-release\",\"validation\":\"cumulative-content-and-exclusions-verified\",\"runtime_validation\":\"wine-install-offline-intro-config-fps\",\"server_retirement\":\"not-attested\",\"channel_activation_allowed\":true,\"gunslinger_publication_held\":true}";
		var guardBytes = System.Text.Encoding.ASCII.GetBytes(guard);
		var guardSha = LantaBex.Core.Hash(guardBytes);
		var pointer = "{\"schema\":\"gartenix-channel-v2\",\"release_id\":\"test-release\",\"manifest_url\":\"https://releases.example/releases/test-release/" + releaseSha + "/manifest.json\",\"manifest_sha256\":\"" + releaseSha + "\",\"manifest_size\":" + manifestBytes.Length + ",\"sequence\":1,\"previous_pointer_sha256\":\"" + zero + "\",\"guard_sha256\":\"" + guardSha + "\"}";
		var pointerBytes = System.Text.Encoding.ASCII.GetBytes(pointer);
		var catalogue = Controller.ValidateCatalog(pointerBytes, manifestBytes, guardBytes);
		// Release.Sha is expected to equal the archive digest, not the manifest digest.
		Check(catalogue.Release.Sha == hash && catalogue.Channel.Sequence == 1);
		// The pointer contains a single "{", so this inserts exactly one extra schema key ahead of
		// the original one.
		Refuses(() => Controller.ValidateCatalog(System.Text.Encoding.ASCII.GetBytes(pointer.Replace("{", "{\"schema\":\"duplicate\",")), manifestBytes, guardBytes));
		Refuses(() => Controller.ValidateCatalog(System.Text.Encoding.ASCII.GetBytes(pointer.Replace("https://", "http://")), manifestBytes, guardBytes));
		Refuses(() => Controller.ValidateCatalog(pointerBytes, System.Text.Encoding.ASCII.GetBytes(manifest + " "), guardBytes));
		// Replace changes both true flags and also the guard bytes, so the guard digest no longer
		// matches the pointer either.
		Refuses(() => Controller.ValidateCatalog(pointerBytes, manifestBytes, System.Text.Encoding.ASCII.GetBytes(guard.Replace("true", "false"))));
		// These buffers are one byte over 4096 and 262144, so inputs of those sizes must be
		// refused.
		Refuses(() => Controller.ValidateCatalog(new byte[4097], manifestBytes, guardBytes));
		Refuses(() => Controller.ValidateCatalog(pointerBytes, new byte[262145], guardBytes));
		try
		{
			Controller.ParseEngineResult(66, "EHGEN1|BLOCKED|unrecognized_client_directory\n", "My Backup");
			// This throw is not caught by the ClientBackupOrFolderException handler, so a missing
			// diagnostic fails the run.
			throw new Exception("MISSING_FOLDER_DIAGNOSTIC");
		}
		catch (ClientBackupOrFolderException x)
		{
			Check(x.Message.Contains("My Backup"));
		}
		// A result needs exactly one line: a missing newline or an extra line is refused.
		Refuses(() => Controller.ParseEngineResult(20, "EHGEN1|ACTIVE|" + hash + "|" + sha, null));
		Refuses(() => Controller.ParseEngineResult(20, "EHGEN1|ACTIVE|" + hash + "|" + sha + "\nextra\n", null));
		Refuses(() => Controller.ParseEngineResult(50, "EHGEN1|FPS_SET|144|" + hash + "\n", null));
		Refuses(() => Controller.ParseEngineResult(20, "EHGEN1|ACTIVE|../file|" + sha + "\n", null));
		// The zero digest is refused as the first hash of ACTIVE under code 20, but PATCH_REQUIRED
		// under code 48 accepts it.
		Refuses(() => Controller.ParseEngineResult(20, "EHGEN1|ACTIVE|" + zero + "|" + sha + "\n", null));
		Check(Controller.ParseEngineResult(48, "EHGEN1|PATCH_REQUIRED|" + zero + "|" + sha + "\n", null).Hashes[0] == zero);
		// A CRLF ending is accepted, and FPS_SET carries a single hash.
		var fps = Controller.ParseEngineResult(50, "EHGEN1|FPS_SET|60|" + hash + "\r\n", null);
		Check(fps.Fps == 60 && fps.Hashes.Length == 1);
		var pending = Controller.ParseEngineResult(52, "EHGEN1|ACTIVATION_PENDING|" + zero + "|" + sha + "\n", null);
		var fresh = Controller.Readiness(pending, sha, false);
		Check(fresh.Kind == LauncherKind.Install && fresh.ActivationPending && !fresh.PatchRequired && !fresh.Offline);
		var mixed = Controller.Readiness(Controller.ParseEngineResult(52, "EHGEN1|ACTIVATION_PENDING|" + hash + "|" + sha + "\n", null), sha, false);
		Check(mixed.Kind == LauncherKind.Update && mixed.ActivationPending);
		Refuses(() => Controller.Readiness(pending, sha, true));
		Refuses(() => Controller.Readiness(pending, hash, false));
		// A pending result whose current hash already equals the desired one is refused, as are a
		// wrong code, a wrong status, and too few or too many fields.
		Refuses(() => Controller.Readiness(Controller.ParseEngineResult(52, "EHGEN1|ACTIVATION_PENDING|" + sha + "|" + sha + "\n", null), sha, false));
		Refuses(() => Controller.Readiness(Controller.ParseEngineResult(41, "EHGEN1|ACTIVATION_PENDING|" + hash + "|" + sha + "\n", null), sha, false));
		Refuses(() => Controller.Readiness(Controller.ParseEngineResult(52, "EHGEN1|READY|" + hash + "|" + sha + "\n", null), sha, false));
		Refuses(() => Controller.Readiness(Controller.ParseEngineResult(52, "EHGEN1|ACTIVATION_PENDING|" + hash + "\n", null), sha, false));
		Refuses(() => Controller.Readiness(Controller.ParseEngineResult(52, "EHGEN1|ACTIVATION_PENDING|" + hash + "|" + sha + "|" + hash + "\n", null), sha, false));
		// A zero desired hash or a code 41 pending result is refused during parsing, before
		// Readiness is called.
		Refuses(() => Controller.ParseEngineResult(52, "EHGEN1|ACTIVATION_PENDING|" + hash + "|" + zero + "\n", null));
		Refuses(() => Controller.ParseEngineResult(41, "EHGEN1|ACTIVATION_PENDING|" + zero + "|" + sha + "\n", null));
		Refuses(() => Controller.ParseEngineResult(52, "EHGEN1|ACTIVATION_PENDING|" + zero + "|" + sha, null));
		Refuses(() => Controller.Readiness(Controller.ParseEngineResult(52, "EHGEN1|ACTIVATION_PENDING|" + zero + "|" + sha + "\n", null), sha, true));
		// READY under code 41 with matching hashes is the only case here that yields Play.
		var ready = Controller.Readiness(Controller.ParseEngineResult(41, "EHGEN1|READY|" + sha + "|" + sha + "\n", null), sha, false);
		Check(ready.Kind == LauncherKind.Play && !ready.ActivationPending);
		Refuses(() => Controller.ParseEngineResult(66, "EHGEN1|BLOCKED|generation_recovery\n", null));
		// Journal and anchor stages must report unverified recovery metadata, say no repair was
		// attempted, and name the stage.
		foreach (var stage in new[] { "generation_journal", "generation_anchor" })
		{
			try
			{
				Controller.ParseEngineResult(66, "EHGEN1|BLOCKED|" + stage + "\n", null);
				throw new Exception("EXPECTED_DIAGNOSTIC");
			}
			catch (InvalidOperationException x)
			{
				Check(x.Message.Contains("Recovery metadata could not be verified.", StringComparison.Ordinal) && x.Message.Contains("no automatic repair was attempted", StringComparison.Ordinal) && x.Message.Contains("stage=" + stage, StringComparison.Ordinal));
			}
		}
		try
		{
			Controller.ParseEngineResult(66, "EHGEN1|BLOCKED|processes\n", null);
			throw new Exception("EXPECTED_DIAGNOSTIC");
		}
		catch (InvalidOperationException x)
		{
			// Non-recovery stages such as processes must not carry the recovery-metadata wording.
			Check(!x.Message.Contains("Recovery metadata could not", StringComparison.Ordinal) && x.Message.Contains("stage=processes", StringComparison.Ordinal));
		}
		try
		{
			Controller.ParseEngineResult(67, "EHGEN1|BLOCKED|generation_staging_capacity\n", null);
			throw new Exception("EXPECTED_DIAGNOSTIC");
		}
		catch (InvalidOperationException x)
		{
			// The message ends with the exit code and stage in the form "[H=code stage=name]." and
			// is compared exactly.
			Check(x.Message == "Not enough staging capacity. Existing files were preserved. Free space or retained staging files need review before retrying. [H=67 stage=generation_staging_capacity].");
		}
		try
		{
			Controller.ParseEngineResult(66, "EHGEN1|BLOCKED|rollback_recovery_required\n", null);
			throw new Exception("EXPECTED_DIAGNOSTIC");
		}
		catch (InvalidOperationException x)
		{
			Check(x.Message == "An interrupted configuration restore was verified. Use RESTORE CONFIG to finish recovery. Existing files were preserved. [H=66 stage=rollback_recovery_required].");
		}
		Console.WriteLine("PASS recovery classification: typed exact pending/desired, malformed/cross-code/offline refusal, never PLAY");
		Console.WriteLine("PASS controller bounded strict catalogue/hash/approval; duplicate/untrusted URL/oversize refusal; engine result framing and fixed60");
	}
}
