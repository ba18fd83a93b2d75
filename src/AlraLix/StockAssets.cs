/*
 * Describes the stock client files that a game folder must contain and checks a folder against
 * them. Check judges one file in this order: is it a regular file, then its size, then its hash.
 * The hash function is passed in by the caller. Verify runs Check over a whole list, collects
 * every issue and throws them together as one StockProblem. StockRepairTests builds a scratch
 * folder and uses it to test this checking along with the restore, backup, cancellation and
 * locked-file paths of SeltaLix.StockRepair.
 */
using System.Security.Cryptography;

namespace AlraLix;

/// <summary>A stock game file with its expected size and SHA-256 hash.</summary>
internal sealed record StockAsset(string Name, long Size, string Sha, bool Optional = false, bool SeedOnly = false);

/// <summary>A problem found with a stock file, plus whether it can be repaired.</summary>
internal sealed record StockIssue(StockAsset Asset, string Reason, bool CanRepair);

/// <summary>
/// The message names the single file and its reason, or else gives a count and the first name, for
/// example "3 game files need attention, including bottom.tre." Verify throws this only when it has
/// found at least one issue, so issues[0] exists there.
/// </summary>
internal sealed class StockProblem(string root, StockIssue[] issues, bool searched = false)
    : InvalidOperationException(issues.Length == 1
        ? issues[0].Asset.Name + " (" + issues[0].Reason + ")."
        : issues.Length + " game files need attention, including " + issues[0].Asset.Name + ".")
{
    /// <summary>
    /// Folder that was checked; Restore gets it from the caller as well.
    /// </summary>
    internal readonly string Root = root;
    internal readonly StockIssue[] Issues = issues;
    /// <summary>
    /// Set by callers that have already searched for repair sources; Verify leaves it false. The
    /// tests expect it to be true after a restore that could not fix everything.
    /// </summary>
    internal readonly bool Searched = searched;
    /// <summary>
    /// One line per issue, as "name — reason", so every problem shows at once rather than only the
    /// one in Message.
    /// </summary>
    internal string Details => string.Join(Environment.NewLine, Issues.Select(x => x.Asset.Name + " — " + x.Reason));
}

/// <summary>
/// Defines the original game-client files and their SHA-256 hashes.
/// The optional helper may be absent, and the default configuration files are SeedOnly: only their presence as regular files is checked.
/// </summary>
internal static class StockAssets
{
    /// <summary>
    /// Each entry holds the exact byte size and a lowercase hex SHA-256, in the same form that the
    /// test Hash and Check's string comparison produce. Only dbghelp.dll is marked Optional. The
    /// tests pin the number of .tre entries at 51, so adding or removing one makes them fail.
    /// </summary>
    internal static readonly StockAsset[] Game =
    [
        new("Mss32.dll", 370688L, "7855b8fbae917cb8449f2d4361ab61b5ecec4df0a11130d797cb0aa99b4260ea"),
        new("bottom.tre", 16205884L, "aeada86b4ac7965aef3b87c7e675b5ecbca9a6aa8e1504d25d1bc4ec08a445d9"),
        new("data_animation_00.tre", 58966791L, "12fd074834f425460a60d8f908ac3c1a7ab4640e4fdf3610e9772ce1171e9a7c"),
        new("data_music_00.tre", 77322894L, "f6ba67daf87dd3a99e9f7a1577ab43fb981fcf04a4bfbfa82d50c9831b036b54"),
        new("data_other_00.tre", 46546173L, "7c7a02670ea47ab7eaec0c7b265642cb7dad3d50550da426db24816caceffd57"),
        new("data_sample_00.tre", 104636589L, "8895e1022b25e336940095e419c19af0ed27edda7177f0ac63fbdb1fe446d0ed"),
        new("data_sample_01.tre", 104848649L, "0af1505081b73ddd301a13ee19abe106db6f75f6d02c31ba6a252b1ed287f6b7"),
        new("data_sample_02.tre", 104806646L, "48a759294a5bbb4898f26857f520f219cfdf7c0a63affb0c948255b89ef183ad"),
        new("data_sample_03.tre", 104479178L, "ec8c406b11854ccb36efc18d5fa95bbbaa5ccd9ecfcdabbd707a11cb7160f76d"),
        new("data_sample_04.tre", 33887496L, "4f11d67fff56d41dccbe15c2eea71cb3e4c171baf62d41725398fbaad5262c17"),
        new("data_skeletal_mesh_00.tre", 104259690L, "fd80201b6864cd1cc0cbc5cf462663ceee4ccfd18a39244812b69381d29cc469"),
        new("data_skeletal_mesh_01.tre", 42575909L, "41c2fbcda58e0c0a9e2c448ce8e8ec820f0e3ec81b2e911ccbe8e48e5905c202"),
        new("data_sku1_00.tre", 104853089L, "bd02fd838ff0e96d4ab594b919dc6e092e107a8557660a071d498bd189e35fb9"),
        new("data_sku1_01.tre", 104861757L, "8db6b96c71998b7843db998aef9ca429d514449e0e3497539b75c0e56df0803c"),
        new("data_sku1_02.tre", 105217918L, "d9e94dfe6be826652da63b0f7368a4989676d7eeb80f5f493a0a6683819d7ad6"),
        new("data_sku1_03.tre", 104461486L, "d3d5fc5b4c26ec3b610d842a3d675a06b84fa862aa2f176eaa5029b42b62cb69"),
        new("data_sku1_04.tre", 104915626L, "946e9841b80b5852024811d712210f2b1b9d71b386c508a7c15feb74c6416304"),
        new("data_sku1_05.tre", 7576262L, "69e244007a58adb665e34bdcbd927ab067df581af754fd81327c81972d4eed04"),
        new("data_sku1_06.tre", 22566812L, "3ff21958a28642137255e6f738416b8237f7775e04b30560c780a775c917c8dc"),
        new("data_sku1_07.tre", 2333549L, "191b5b2b71d061011561031c4f5b135bbc84f2fd8debec885e018ece121f56db"),
        new("data_static_mesh_00.tre", 104681322L, "ad7fc4b0878d09d4c5616378bd815d782b2085c845a8fc046ee68203139a0ed5"),
        new("data_static_mesh_01.tre", 94719985L, "6c656316b37b41f7fe8957b6e83812cfa6eeaca035eec12839ceed2dea5d5c47"),
        new("data_texture_00.tre", 104816351L, "71752a151c392124d9ed76606be30a9777ec523752d8fc16672062efd5519744"),
        new("data_texture_01.tre", 104831553L, "288e1b54dcab1c27be1f6374736c22790e73a2e3185dccf306c1654b8533c097"),
        new("data_texture_02.tre", 104923301L, "468ca6a9b0e251c93b26186951b2fb0ab29f1e379d6c9c40860de509c52567af"),
        new("data_texture_03.tre", 104659874L, "2768fe296c902791e8c42bb3327c66d08b15e62b945b8b9e1bc34d1400c6c246"),
        new("data_texture_04.tre", 104887073L, "8384cc90d6386bf52535adf0470b10fc8b95a90b96ec2cf357707781420dadbd"),
        new("data_texture_05.tre", 104820008L, "7b04dcd4d9522aa98ba5693344a723fed5ed4286670d52f592b83179581adf4b"),
        new("data_texture_06.tre", 104773001L, "bce6db3c01be754f5e4f6600ddf97c854eb63f4b04aac2f3c0c10f6d67215628"),
        new("data_texture_07.tre", 66226334L, "dd715210b5f2ddbc5ee7825bc804d6f4e1b4685b0fc92b8432b643902718e700"),
        new("dbghelp.dll", 676864L, "df50cccdb494e775450cddf44a15ddf5ae2a24c1143167c93f8b577fc56d9e22", true),
        new("default_patch.tre", 60331L, "90d4a7da4110ff33d3b0103786e9ac1173da533379558fdeaa9bd398675ef8f9"),
        new("dpvs.dll", 142336L, "3602af4999237bec1358ce210cfcdab87fda16f2cdebecdc65743df88771a9f9"),
        new("patch_00.tre", 18779819L, "a045fcf9dac95b5cff57989c3c658890f766f7f03f9cf7554679c79fe8bcdbf2"),
        new("patch_01.tre", 17757229L, "adb0ad5d9822abe21ae41b91421cf04b7b1d0da3f7c6f2a405b445bec8ff66da"),
        new("patch_02.tre", 3396766L, "2b24a6682e06041634081e7fefb4da6a67e49b6eba0144600e5845b0da0aa68c"),
        new("patch_03.tre", 20870097L, "94523c1a68638c494eceec5643bbe6526941195b55a944c8642dc978ff35ba18"),
        new("patch_04.tre", 27137114L, "b4f382e9caea42b739bb326d2422c9eb190603da8dc85db43100f76344a2d066"),
        new("patch_05.tre", 25827774L, "d8cfee8c36679737e035aa5faa98b8c334b00f6e033ac78687a20513ce6fb370"),
        new("patch_06.tre", 40724726L, "e2a41cc2c9a7004edb64f13f5b9b419c6058c07984555eb6e8542dd4c02130cb"),
        new("patch_07.tre", 40567157L, "2c419ca8a084a4379b23ff20df88f7b128bf193eada2faa86f9c9ea0420a1ad8"),
        new("patch_08.tre", 36984057L, "1a748195d27879daabf70a7db8cd9989cfdffba4196bc9329c72822a9dec8dc9"),
        new("patch_09.tre", 57214055L, "7e1fcbb9da1b46de2edcba277bef2ad6bcb47b68d68795e746c7ec691926ec81"),
        new("patch_10.tre", 33429694L, "7061404407829d6c28b62be2c57da11b8d0226e7002594dbd34fa2d66dc8d5c4"),
        new("patch_11_00.tre", 103221850L, "8d1d08a4fa8407967af49b493f631abfe97fcd57e1c5e2170bccdc2979fee047"),
        new("patch_11_01.tre", 28868084L, "17d2aa68d1d3e86fdbe7c0134f190e8f9d129ed8c98cd2fa16162c0f4f5cc4e7"),
        new("patch_11_02.tre", 28713778L, "49e263e029c26a162f15cef5a4749dc158576ea88d5b93b9ed599db4a5bd32af"),
        new("patch_11_03.tre", 7517816L, "f988f3faea213d5005491f92944db93d2541aec86bcf44d53b2143e6c9097a39"),
        new("patch_12_00.tre", 32863489L, "eb09b16b8a8c338edd5d462a49b34e39f165168177eadead575b6cf6d9f39556"),
        new("patch_13_00.tre", 6032263L, "340ba8f9315040a992bf26e977966b56a3210d72dd37c1baaf34364c12998376"),
        new("patch_14_00.tre", 36469339L, "5ab2950dca71148ac34f6f6e8784676b820a64204b709247aa7f71ecc494373b"),
        new("patch_sku1_12_00.tre", 6257317L, "202008608c9735c047668bdaeab6a28760782f7f3c1fd1d1f978657302295afd"),
        new("patch_sku1_13_00.tre", 21315L, "94802a98da8850d633420fa1a807505a6b6d22e655d7feb954f07b4c58d4fb20"),
        new("patch_sku1_14_00.tre", 944L, "77b2e74998dd0c772b65359792386b775243a71999b0568cb68e8e1e01ff2e2b"),
        new("s205_r.dll", 1642576L, "02aef1923964aff40a180b9776e553fe3e922b65909c7d256a4e6b46b1fa96cd"),
        new("s206_r.dll", 1618004L, "a922225d7543eb9d535a381f68f9d3094551bd7f90c6fe9033654e3f5bb6ff03"),
        new("s207_r.dll", 1634389L, "d3a38e096b050f0219826a54908963c04f4acdede03c5a42708c2e0c5f60a53d")
    ];

    /// <summary>
    /// Kept out of Game, so Verify over Game does not cover the executable; it must be checked on
    /// its own.
    /// </summary>
    internal static readonly StockAsset StockGame = new("SWGEmu.exe", 22061142L, "58012e57cebc499454812ba7ed96b1289db01e520963b4fc364edb41c322b2a8");

    /// <summary>
    /// True for StockGame and for non-optional entries of Game. IndexOf uses record value equality,
    /// so any record with equal values counts, not just the same instance. Optional entries and
    /// DefaultConfigs give false. The operator &amp;&amp; binds tighter than ||, so the StockGame
    /// test stands alone.
    /// </summary>
    internal static bool CanDownload(StockAsset asset) => asset == StockGame || !asset.Optional && Array.IndexOf(Game, asset) >= 0;

    /// <summary>
    /// Marked SeedOnly, so Check stops after confirming that each one is a regular file. Their
    /// sizes and hashes are never compared, and edited configs pass.
    /// </summary>
    internal static readonly StockAsset[] DefaultConfigs =
    [
        new("swgemu.cfg", 133L, "541aa6fff48e2f405e9daeede71f72b0b7cbee87d89a2e2f1c16085e6b6e7167", SeedOnly: true),
        new("swgemu_preload.cfg", 2018L, "bcd05d88e41c018583e153b18cc85ef9001fe10e503907a6fd525ff7060f490b", SeedOnly: true),
        new("swgemu_live.cfg", 2118L, "c98e17a1820b614d3cffc89a4a3f0bbb527dd2d5aa68f8f4e3ebab92cc241edc", SeedOnly: true),
        new("swgemu_login.cfg", 73L, "2e35b72842e803e2cd31a0c02af6f7ba30f4e87d456063e3377f445ce0473b9c", SeedOnly: true)
    ];
    /// <summary>
    /// Returns null when the file is acceptable. CanRepair is true only when the fix is to replace
    /// content: the file is missing, has the wrong size or has the wrong hash. Directories, links,
    /// denied access and locks return false.
    /// </summary>
    internal static StockIssue? Check(string root, StockAsset asset, Func<string, long, string> hash)
    {
        string path = Path.Combine(root, asset.Name);
        try
        {
            // GetAttributes throws for a missing path, which the handlers below turn into
            // "missing". Reparse points such as symlinks and junctions are refused even for
            // optional entries, so content is never read through them.
            if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                return new(asset, "expected a regular file", false);
            // SeedOnly entries need only this presence check, so a missing one still reaches the
            // "missing" handler above.
            if (asset.SeedOnly) return null;
            long size = new FileInfo(path).Length;
            // The size is compared first so that a file of the wrong length is never hashed. For
            // example, a 2-byte file against an expected 1 byte gives "different size (2 bytes,
            // expected 1)".
            if (size != asset.Size) return new(asset, "different size (" + size + " bytes, expected " + asset.Size + ")", true);
            // The expected size goes to the hash function, which may use it. The test Hash ignores
            // it and reads the whole file.
            string actual = hash(path, asset.Size);
            // A plain ordinal comparison, so the hash function must return lowercase hex to match
            // the catalogue.
            return actual == asset.Sha ? null : new(asset, "different version (SHA-256 " + actual + ", expected " + asset.Sha + ")", true);
        }
        catch (FileNotFoundException) { return asset.Optional ? null : new(asset, "missing", true); }
        catch (DirectoryNotFoundException) { return asset.Optional ? null : new(asset, "missing", true); }
        catch (UnauthorizedAccessException) { return new(asset, "Windows denied read access", false); }
        catch (IOException error) when ((error.HResult & 0xFFFF) is 32 or 33) { return new(asset, "in use by another program", false); }
        catch (IOException) { return new(asset, "could not be read", false); }
        catch (InvalidOperationException error) when (error.Message == "ASSET_LEASE_CHANGED") { return new(asset, "changed during verification", false); }
    }

    /// <summary>
    /// Checks every asset before throwing, so one StockProblem carries all failures. The tests rely
    /// on the full-catalogue run reporting every non-optional file together.
    /// </summary>
    internal static void Verify(string root, IEnumerable<StockAsset> assets, Func<string, long, string> hash)
    {
        var issues = new List<StockIssue>();
        foreach (var asset in assets) { var issue = Check(root, asset, hash); if (issue != null) issues.Add(issue); }
        if (issues.Count != 0) throw new StockProblem(root, [.. issues]);
    }
}

internal static class StockRepairTests
{
    static void Check(bool ok)
    {
        if (!ok) throw new InvalidOperationException("STOCK_REPAIR_TEST_FAILED");
    }

    /// <summary>
    /// Reads the whole file, ignoring size, and emits lowercase hex to match the form of the
    /// catalogue hashes.
    /// </summary>
    static string Hash(string path, long size) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();

    /// <summary>
    /// Builds an asset whose size and hash match the given bytes exactly, so tests can create files
    /// that match or differ.
    /// </summary>
    static StockAsset Asset(string name, byte[] contents) =>
        new(name, contents.Length, Convert.ToHexString(SHA256.HashData(contents)).ToLowerInvariant());

    /// <summary>
    /// Cancels the token on the first "Restoring " progress message. This makes Restore get
    /// cancelled partway through, after work has started.
    /// </summary>
    sealed class CancelOnCopy(CancellationTokenSource cancel) : IProgress<SeltaLix.LauncherProgress>
    {
        public void Report(SeltaLix.LauncherProgress value)
        {
            if (value.Message.StartsWith("Restoring ", StringComparison.Ordinal)) cancel.Cancel();
        }
    }

    internal static void Run(HostSession host)
    {
        // Every file the test creates lives under this folder. The finally block deletes it
        // recursively, even after a failed check or the early return.
        var temp = Directory.CreateTempSubdirectory("EH-stock-repair-").FullName;
        try
        {
            var root = Directory.CreateDirectory(Path.Combine(temp, "Game")).FullName;
            var sibling = Directory.CreateDirectory(Path.Combine(temp, "StarWarsGalaxies")).FullName;
            var emuFolder = Directory.CreateDirectory(Path.Combine(temp, "SWGEmu")).FullName;
            var good = Asset("test1.tre", [1, 2, 3]);
            var replace = Asset("test2.dll", [4, 5, 6]);
            // The bytes differ but the length is the same 3 bytes, so the size check passes and
            // the issue is "different version" rather than "different size".
            File.WriteAllBytes(Path.Combine(root, replace.Name), [9, 9, 9]);
            var unrelatedLaunchpad = Path.Combine(root, "Qt5Core.dll");
            File.WriteAllText(unrelatedLaunchpad, "separate launchpad version");
            File.WriteAllText(Path.Combine(root, "SwgClientSetup_r.exe"), "unrelated setup build");
            // Leases, the setup-tool check and restores admit only Windows drive paths.
            var drivePaths = Path.DirectorySeparatorChar == '\\';
            // A file with unrelated contents under the setup-tool name must not count as an
            // available setup tool.
            if (drivePaths) Check(!SeltaLix.LaunchSafety.SetupAvailable(Path.Combine(root, "SwgClientSetup_r.exe")));
            Check(StockAssets.Game.Count(x => x.Name.EndsWith(".tre", StringComparison.Ordinal)) == 51);
            Check(!StockAssets.Game.Any(x => x.Name.Equals("Qt5Core.dll", StringComparison.OrdinalIgnoreCase) ||
                x.Name == "SwgClientSetup_r.exe"));
            try
            {
                // The game folder holds none of the catalogue files, so every non-optional entry
                // should be reported as missing. The optional dbghelp.dll returns null, and
                // Qt5Core.dll, which is not in the catalogue, must not appear.
                StockAssets.Verify(root, StockAssets.Game, (path, size) => host.HashImmutable(path, size));
                throw new Exception("INCOMPLETE_GAME_ACCEPTED");
            }
            catch (StockProblem error)
            {
                Check(error.Issues.Length == StockAssets.Game.Count(x => !x.Optional) &&
                    error.Details.Contains("bottom.tre") && !error.Details.Contains("Qt5"));
            }
            StockIssue[] issues;
            // good is absent, so it is "missing"; replace has the wrong bytes, so it is "different
            // version". These two issues drive the restores below.
            try { StockAssets.Verify(root, [good, replace], Hash); throw new Exception("NO_STOCK_REPORT"); }
            catch (StockProblem error) { issues = error.Issues; Check(issues.Length == 2 && error.Details.Contains("missing") && error.Details.Contains("different version")); }

            // The SWGEmu folder gets a wrong copy of good and the sibling folder gets the correct
            // one. This tests whether Restore picks the source whose hash matches.
            File.WriteAllBytes(Path.Combine(emuFolder, good.Name), [1, 2, 9]);
            File.WriteAllBytes(Path.Combine(sibling, good.Name), [1, 2, 3]);
            // Only folders under the scratch folder are kept, so real installs elsewhere on the
            // machine cannot affect the result.
            var sources = SeltaLix.StockRepair.Sources(root).Where(p => p.StartsWith(temp, StringComparison.OrdinalIgnoreCase)).ToArray();
            Check(sources.Contains(sibling) && sources.Contains(emuFolder));
            if (!drivePaths) { Console.WriteLine("SKIP player base repair: the setup-tool check and restores need a Windows drive path (backups and the locked-file check after them skipped too)"); return; }
            using var cancel = new CancellationTokenSource();
            // Cancellation must propagate, and good must not be written in full.
            try { SeltaLix.StockRepair.Restore(root, issues, sources, new CancelOnCopy(cancel), cancel.Token); throw new Exception("CANCEL_IGNORED"); }
            catch (OperationCanceledException) { Check(!File.Exists(Path.Combine(root, good.Name))); }
            // No source yet holds a correct replace, so the restore should fix good, then throw
            // with Searched set and only replace still failing.
            try { SeltaLix.StockRepair.Restore(root, issues, sources); throw new Exception("INCOMPLETE_REPAIR_ACCEPTED"); }
            catch (StockProblem error) { Check(error.Searched && error.Issues.Length == 1 && error.Issues[0].Asset == replace); }
            // The restored bytes prove that the sibling copy was used, not the wrong SWGEmu one.
            Check(File.ReadAllBytes(Path.Combine(root, good.Name)).SequenceEqual<byte>([1, 2, 3]));

            File.WriteAllBytes(Path.Combine(emuFolder, replace.Name), [4, 5, 6]);
            SeltaLix.StockRepair.Restore(root, issues, sources);
            StockAssets.Verify(root, [good, replace], Hash);
            // Repeats the restore after everything passes. The single backup checked below shows
            // that the repeat added no second backup and that the original wrong bytes were kept.
            SeltaLix.StockRepair.Restore(root, issues, sources);
            var backup = Directory.GetFiles(Path.Combine(root, "gartenix-update-cache", "base-repair"));
            Check(backup.Length == 1 && File.ReadAllBytes(backup[0]).SequenceEqual<byte>([9, 9, 9]));
            Check(File.ReadAllText(unrelatedLaunchpad) == "separate launchpad version");

            // An optional asset whose 2 bytes against an expected 1 give a repairable "different
            // size" issue.
            var reporter = Asset("reporter.dll", [5]) with { Optional = true };
            File.WriteAllBytes(Path.Combine(root, reporter.Name), [7, 8]);
            var preservedIssue = StockAssets.Check(root, reporter, Hash);
            // With no sources, the optional file is expected to be moved aside into a ".before"
            // backup rather than replaced. After that, Verify accepts it because an absent
            // optional file is fine.
            SeltaLix.StockRepair.Restore(root, [preservedIssue!], [], token: CancellationToken.None);
            Check(!File.Exists(Path.Combine(root, reporter.Name)));
            Check(File.ReadAllBytes(Directory.GetFiles(Path.Combine(root, "gartenix-update-cache", "base-repair"), "*-reporter.dll.before").Single()).SequenceEqual<byte>([7, 8]));
            StockAssets.Verify(root, [reporter], Hash);
            // FileShare.None blocks other reads. Attributes and length can still be read, but the
            // full read inside Hash fails with a sharing error, which Check reports as not
            // repairable.
            using (new FileStream(Path.Combine(root, replace.Name), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                var lockedIssue = StockAssets.Check(root, replace, Hash);
                Check(lockedIssue != null && !lockedIssue.CanRepair && lockedIssue.Reason.Contains("in use"));
            }

            Console.WriteLine("PASS player base repair: full catalogue reports missing files together, other launchpad and setup tolerated, sibling discovery, verified repair, cancellation, retry, original backup and locked file");
        }
        finally { Directory.Delete(temp, true); }
    }
}
