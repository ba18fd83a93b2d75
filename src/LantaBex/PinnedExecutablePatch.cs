namespace LantaBex;

/// <summary>
/// The engine's patch verbs start from the pinned stock client build; admission takes that build
/// as it is, without reading a frame-rate cap, until it has been patched.
/// </summary>
internal static class PinnedExecutablePatch
{
    internal static bool IsStockHash(string hash) => hash == AlraLix.StockAssets.StockGame.Sha;
}
