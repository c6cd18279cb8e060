namespace Elderix.Setup
{
    /// <summary>
    /// Process exit codes of the setup UI.
    /// 
    /// 0 success, 1 failure, 1602 user cancelled, plus our own codes.
    /// </summary>
    internal static class ExitCodes
    {
        public const int Success = 0;
        public const int Failed = 1;
        /// <summary>
        /// Codes 2 to 5 belong to this setup; keep new codes clear of 0, 1 and 1602.
        /// </summary>
        public const int AutoCadRunning = 2;
        public const int ElevationRefused = 3;
        public const int PayloadDamaged = 4;
        public const int StoreVersionInstalled = 5;

        /// <summary>User cancelled.</summary>
        public const int Cancelled = 1602;
    }
}
