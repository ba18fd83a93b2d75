using System;

namespace AlraLix {
  internal static partial class VerifiedAssetCacheTests {
    /// <summary>The action must throw T (or a subtype); returning normally fails the test, any other exception propagates.</summary>
    private static void Refuse<T>(Action action) where T : Exception { try { action(); } catch (T) { return; } Need(false); }
  }
}
