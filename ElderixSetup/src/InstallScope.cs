namespace Elderix.Setup
{
    /// <summary>Install or uninstall target: every user, or just the running user.</summary>
    internal enum InstallScope
    {
        /// <summary>
        /// Listed first, so it is the value of any scope left unset.
        /// </summary>
        Unspecified,
        AllUsers,
        CurrentUser,
    }
}
