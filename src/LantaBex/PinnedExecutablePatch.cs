namespace LantaBex;

/// <summary>
/// The engine's patch verbs start from the pinned stock client build, which has no frame-rate cap
/// that FpsExecutable can read; admission accepts it as it is until it is patched.
/// </summary>
internal static class PinnedExecutablePatch
{
    internal static bool IsStockHash(string hash) => hash == AlraLix.StockAssets.StockGame.Sha;
}
