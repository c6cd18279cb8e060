namespace Elderix.Setup
{
    /// <summary>
    /// Payload identity. PayloadSha256 is the SHA256 of the payload ZIP and
    /// HelpSha256 the SHA256 of the help; hex.
    /// </summary>
    internal static class SetupInfo
    {
        public const string Version = "1.1.1";
        /// <summary>
        /// Uppercase hex, 64 characters for 32 bytes, so computed hashes must be compared
        /// case-insensitively.
        /// </summary>
        public const string PayloadSha256 = "07833DC49E5CC0CCE6DAD166D2E617A16A097B1D436C296509B411CA7A0B6286";
        public const string HelpSha256 = "08C7F628313E170A4966918CD0BCD63AD46A1CDB2E201F8A341EC6CA64C04F4C";
    }
}
