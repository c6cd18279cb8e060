/*
 * Holds the constant names, registry and MSI identifiers, file names and Start Menu entries that
 * the setup uses to identify the product; it has no behavior.
 */
namespace Elderix.Setup
{
    /// <summary>Invariants of the product.</summary>
    internal static class Product
    {
        public const string Name = "DWG Sheet Stream";
        public const string Publisher = "Lorvetor Selrirex";
        public const string Url = "https://obvevio.com/sheetstream";

        /// <summary>Bundle folder name.</summary>
        public const string BundleFolder = "ELDERIX.bundle";

        /// <summary>Uninstall registry key name.</summary>
        public const string UninstallKeyName = "Obvevio.DWGSheetStream";

        /// <summary>MSI identifiers.</summary>
        public const string ProductCode = "{B779B53C-4AAC-45A8-BECF-8A3C126DAD74}";
        /// <summary>
        /// In MSI terms, the upgrade code is shared across versions of a product, while the product
        /// code identifies one product.
        /// </summary>
        public const string UpgradeCode = "{93229737-740C-4542-BA52-5E7E75A369A9}";

        /// <summary>Setup executable name.</summary>
        public const string SetupExeName = "ELDERIX.exe";

        /// <summary>Start Menu items.</summary>
        public const string StartMenuFolder = "DWG Sheet Stream";
        /// <summary>
        /// Both shortcut names carry the .lnk extension of Windows shell shortcut files.
        /// </summary>
        public const string LaunchShortcutName = "DWG Sheet Stream.lnk";
        public const string HelpShortcutName = "DWG Sheet Stream Help and Tutorials.lnk";
        /// <summary>
        /// A bare HTML file name with no folder part.
        /// </summary>
        public const string TutorialPage = "01-install.html";
    }
}
