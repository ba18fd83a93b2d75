using System;
using System.IO;
using System.Threading;
using LantaBex;

namespace SeltaLix;

/// <summary>
/// Applies crafting hopper-refresh throttling directly to SWGEmu.exe.
/// Only the admitted official executable is rewritten; unverified SWGEmu
/// executables are never modified.
/// </summary>
internal static class CraftHopperPolicy
{
	/// <summary>
	/// Reads the admitted executable through the shared launcher lock, then
	/// closes it before the final exclusive lease and atomic replacement.
	/// </summary>
	internal static void Apply(string root, CancellationToken cancellation)
	{
		cancellation.ThrowIfCancellationRequested();
		using var _ = LaunchSafety.AcquireClientLock(root, true);
		var path = Path.Combine(root, "SWGEmu.exe");
		byte[] current;
		using (var input = LaunchSafety.LeaseAdmittedGame(root, false,
			false, null))
		{
			// ReadExactly throws if the admitted executable is shorter than the stock size.
			current = new byte[AlraLix.StockAssets.StockGame.Size];
			input.ReadExactly(current);
		}
		var proposed = CraftHopperExecutable.Propose(current);
		// Null means no rewrite is proposed, and the executable is left untouched.
		if (proposed == null)
		{
			return;
		}
		LaunchSafety.EnsureStopped();
		// A fresh random name with CreateNew never overwrites an existing file.
		var temporary = Path.Combine(root, ".elder-crafting-" +
			Guid.NewGuid().ToString("N") + ".tmp");
		var created = false;
		try
		{
			using (var candidate = new FileStream(temporary, FileMode.CreateNew,
				FileAccess.Write, FileShare.None))
			{
				// This is set only after creation succeeds, so the finally block deletes only a
				// file this call made.
				created = true;
				candidate.Write(proposed);
				candidate.Flush(true);
			}
			var proposedHash = CraftHopperExecutable.Hash(proposed);
			// These leases are released at once. They only check the temporary file and the
			// unchanged original before replacement.
			using (LaunchSafety.LeaseFile(temporary, proposed.Length,
				proposedHash))
			{
			}
			using (LaunchSafety.LeaseFile(path, current.Length,
				CraftHopperExecutable.Hash(current)))
			{
			}
			LaunchSafety.EnsureStopped();
			cancellation.ThrowIfCancellationRequested();
			File.Replace(temporary, path, null);
			// File.Replace consumes the temporary file, so it must not be deleted afterwards.
			created = false;
			using (LaunchSafety.LeaseFile(path, proposed.Length,
				proposedHash))
			{
			}
		}
		finally
		{
			if (created)
			{
				File.Delete(temporary);
			}
		}
	}
}
