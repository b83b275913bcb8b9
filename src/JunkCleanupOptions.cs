namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// The options a junk scan ran with, which a later clean of its files follows. DefaultSafe
    /// leaves recently changed files alone, as a normal scan does.
    /// </summary>
    internal sealed class JunkCleanupOptions
    {
        public static readonly JunkCleanupOptions DefaultSafe = new JunkCleanupOptions();

        public bool IncludeRecentFiles { get; set; }
    }
}
