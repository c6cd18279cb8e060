/*
 * Installs and removes the plug-in for one InstallScope, and reports each step through an
 * OperationResult whose OnMessage callback receives the messages. Install checks rights, the
 * SHA-256 hashes of the embedded archives and whether a blocking program is running. It then
 * clears other copies and extracts the payload into a staging folder that FileOps.ReplaceFolder
 * swaps into place. It copies the running setup executable into the support folder and only then
 * writes the uninstall registry entry; help pages and Start menu shortcuts follow as optional
 * steps. Uninstall and both cleanup paths share RemoveSupportFiles and
 * UninstallRegistry.DeleteUninstall, so they all remove the Start menu folder, the support folder
 * and the registry entry the same way.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Elderix.Setup
{
    static class Engine
    {
        /// <summary>Message shown when the Autodesk App Store flavor is installed.</summary>
        public const string StoreMessage = "DWG Sheet Stream from the Autodesk App Store is installed. Uninstall it first " +
            "(Settings > Apps > Installed apps), then run setup again.";

        /// <summary>
        /// Reads an embedded manifest resource by its full name; GetManifestResourceStream gives
        /// null for an unknown name, and the caller owns and must dispose the returned stream.
        /// </summary>
        public static Stream OpenResource(string name)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        }

        public static bool VerifyResource(string name, string expectedSha256)
        {
            using (Stream s = OpenResource(name))
            {
                // A missing resource counts as a failed check, so a truncated setup file is
                // reported as damaged rather than throwing.
                if (s == null) return false;
                using (SHA256 sha = SHA256.Create())
                {
                    // BitConverter gives uppercase pairs joined by dashes, e.g. bytes 0x0A,0xFF
                    // become "0A-FF", then "0AFF"; the case-insensitive compare accepts an
                    // expected hash written in either case.
                    string hex = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "");
                    return String.Equals(hex, expectedSha256, StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        /// <summary>
        /// Returns a result instead of throwing: every refusal or failure is recorded on r with an
        /// ExitCodes value, and includeUserSide decides whether per-user copies, per-user
        /// registration and the store flavor are considered at all.
        /// </summary>
        public static OperationResult Install(InstallScope scope, Action<Message> progress, bool includeUserSide)
        {
            var r = new OperationResult() { OnMessage = progress };
            try
            {
                // The rights check comes first, so a non-elevated all-users attempt fails before
                // any file or registry change.
                if (scope == InstallScope.AllUsers && !Native.IsElevated())
                {
                    r.Fail(ExitCodes.ElevationRefused, "Installing for all users needs administrator rights.");
                    return r;
                }

                // Both archives are hashed before anything is removed, so a damaged download
                // leaves any existing installation untouched.
                if (!VerifyResource("ELDERIX.Payload.zip", SetupInfo.PayloadSha256) ||
                    !VerifyResource("ELDERIX.Help.zip", SetupInfo.HelpSha256))
                {
                    r.Fail(ExitCodes.PayloadDamaged, "This setup file is damaged or incomplete. Download it again.");
                    return r;
                }

                // A non-null text means something is running that would hold the plug-in files
                // open; that text becomes the failure message as is.
                string blocker = Discovery.BusyMessage();
                if (blocker != null)
                {
                    r.Fail(ExitCodes.AutoCadRunning, blocker);
                    return r;
                }

                // The store flavor is only looked for when per-user locations are in play; finding
                // any such install stops setup with StoreMessage.
                if (includeUserSide && Discovery.FindStoreInstalls().Count > 0)
                {
                    r.Fail(ExitCodes.StoreVersionInstalled, StoreMessage);
                    return r;
                }

                // Older copies elsewhere are cleared before extraction; the copy at this target
                // path is skipped there and replaced later by ReplaceFolder.
                string target = Paths.BundlePath(scope);
                r.Info("Installing DWG Sheet Stream 1.1.1 to " + target);

                RemoveOlderCopies(scope, target, r, includeUserSide);
                RemoveOtherScopeRegistration(scope, r, includeUserSide);

                Directory.CreateDirectory(Paths.PluginsRoot(scope));
                // Clears leftover ".installing", ".previous" and ".removing-" folders from an
                // earlier interrupted run before new ones are made.
                FileOps.RemoveStaleWorkFolders(Paths.PluginsRoot(scope));

                // The staging name ends in ".installing", which RemoveStaleWorkFolders recognizes;
                // deleting it first keeps files from an earlier run out of the new copy.
                string stage = target + ".installing";
                FileOps.DeleteTree(stage);
                using (Stream zip = OpenResource("ELDERIX.Payload.zip"))
                    FileOps.ExtractZip(zip, stage);

                // The swap happens only after the whole archive has been extracted, so a failed
                // extraction leaves the installed copy as it was.
                FileOps.ReplaceFolder(stage, target);
                foreach (string file in Directory.GetFiles(target, "*", SearchOption.AllDirectories))
                    Native.Unblock(file);
                r.Info("Copied the plug-in files.");

                string support = Paths.SupportDir(scope);
                Directory.CreateDirectory(support);
                // The running setup executable is copied into the support folder so the uninstall
                // command has a program to run; when setup already runs from there, the copy is
                // skipped, since it would copy a file onto itself.
                string self = Application.ExecutablePath;
                string supportExe = Path.Combine(support, Product.SetupExeName);
                if (!Paths.Same(self, supportExe))
                {
                    // replacing a running program is blocked by Windows, so move a locked copy aside first
                    if (File.Exists(supportExe) && FileOps.IsLocked(supportExe))
                        FileOps.MoveAside(supportExe, r);
                    // Overwrites any existing copy; if MoveAside could not move a locked copy,
                    // this copy can throw and the outer catch fails the install.
                    File.Copy(self, supportExe, true);
                    Native.Unblock(supportExe);
                }

                // The uninstall entry is written only after the plug-in files and ELDERIX.exe are in
                // place, so the command it records exists.
                WriteRegistration(scope, target, support, supportExe);
                r.Info("Registered DWG Sheet Stream in Settings > Apps > Installed apps.");

                // the help pages and tutorials open only when asked for; the plug-in works without them
                string help = Path.Combine(support, "Help");
                // Help errors are caught here, so a failure yields a warning and the install
                // result stays successful.
                try
                {
                    // Help follows the same stage-then-replace pattern as the plug-in folder,
                    // under the support folder.
                    string helpStage = help + ".installing";
                    FileOps.DeleteTree(helpStage);
                    using (Stream h = OpenResource("ELDERIX.Help.zip"))
                        FileOps.ExtractZip(h, helpStage);
                    FileOps.ReplaceFolder(helpStage, help);
                    r.Info("Copied the help pages and tutorials to " + help);
                }
                catch (Exception ex)
                {
                    r.Warn("The help pages could not be copied (" + ex.Message + "). The plug-in itself is installed; " +
                           "run setup again later to add the help.");
                }

                // The shortcuts take their icon from index 0 of the copied setup executable; any
                // failure here is only a warning.
                try
                {
                    string startMenu = Paths.StartMenuDir(scope);
                    Directory.CreateDirectory(startMenu);
                    // The launch shortcut runs the copied setup executable with no arguments,
                    // because null arguments are left unset by Shortcuts.Create.
                    Shortcuts.Create(Path.Combine(startMenu, Product.LaunchShortcutName), supportExe, null,
                        "Batch-convert PDF drawings to DWG with AutoCAD (opens without a drawing)", supportExe + ",0");
                    Shortcuts.Create(Path.Combine(startMenu, Product.HelpShortcutName),
                        Path.Combine(help, "index.html"), null,
                        "Help and tutorials for the DWG Sheet Stream AutoCAD plug-in", supportExe + ",0");
                    r.Info("Added \"DWG Sheet Stream\" to the Start menu.");
                }
                catch (Exception ex)
                {
                    r.Warn("The Start menu entries could not be created (" + ex.Message + "). Start " +
                           "DWG Sheet Stream from AutoCAD instead.");
                }

                // Warnings about the surroundings are added last and never fail the install.
                foreach (string w in Discovery.EnvironmentWarnings()) r.Warn(w);
                r.Info("Done.");
            }
            catch (Exception ex)
            {
                // Any other exception fails the whole operation with ExitCodes.Failed; steps
                // already completed are not rolled back, and the full exception text goes only to
                // the log.
                r.Fail(ExitCodes.Failed, "Setup could not finish: " + ex.Message);
                Log.Write(ex.ToString());
            }
            return r;
        }

        /// <summary>Removes copies and the installation entry that an earlier "Only for me" setup left behind.</summary>
        public static void CleanUpUserSide(OperationResult r)
        {
            // Only per-user bundles are removed; each failure is a warning, so one locked folder
            // does not stop the others.
            foreach (FoundBundle old in Discovery.FindElderixBundles().Where(b => !b.MachineWide))
            {
                try { FileOps.RemoveFolder(old.Path); r.Info("Removed an older copy: " + old); }
                catch (Exception ex) { r.Warn("Could not remove the older copy at " + old.Path + ": " + ex.Message); }
            }

            // Support files and the registry entry are removed only when a current-user
            // registration exists.
            if (Discovery.ReadRegistration(InstallScope.CurrentUser) != null)
            {
                try
                {
                    RemoveSupportFiles(InstallScope.CurrentUser, r);
                    UninstallRegistry.DeleteUninstall(InstallScope.CurrentUser);
                    r.Info("Removed the earlier \"Only for me\" installation entry.");
                }
                catch (Exception ex) { r.Warn("Could not remove the earlier \"Only for me\" installation entry: " + ex.Message); }
            }
        }

        /// <summary>
        /// Decides per found bundle whether to delete it or just warn; failures to delete are
        /// warnings, never failures.
        /// </summary>
        static void RemoveOlderCopies(InstallScope scope, string target, OperationResult r, bool includeUserSide)
        {
            bool elevated = Native.IsElevated();
            foreach (FoundBundle found in Discovery.FindElderixBundles())
            {
                // The copy at the target path is left for ReplaceFolder, which swaps it rather
                // than deleting it.
                if (Paths.Same(found.Path, target)) continue;
                // Without includeUserSide, per-user bundles are ignored entirely.
                if (!found.MachineWide && !includeUserSide) continue;
                // An elevated run never deletes from a machine-wide folder that is not admin-only;
                // the warning is shown only when user-side handling is on.
                if (!found.AdminOnlyRoot && found.MachineWide && elevated)
                {
                    if (includeUserSide)
                        r.Warn("Another copy is in " + found.Path + ", so AutoCAD may load two copies. Setup running as " +
                               "administrator does not delete anything in that shared folder; delete that folder yourself.");
                    continue;
                }
                // A machine-wide copy is only warned about when installing per user or when not
                // elevated. For example, an elevated all-users install reaching this line deletes
                // a machine-wide copy in an admin-only root.
                if (found.MachineWide && (scope == InstallScope.CurrentUser || !elevated))
                {
                    r.Warn("A copy for all users is also installed at " + found.Path + ", so AutoCAD may load two copies. " +
                           "Uninstall it from Settings > Apps, or install for all users instead.");
                    continue;
                }
                // Reached for per-user copies (when includeUserSide is set) and for machine-wide
                // copies in an admin-only root during an elevated all-users install.
                try { FileOps.RemoveFolder(found.Path); r.Info("Removed an older copy: " + found); }
                catch (Exception ex) { r.Warn("Could not remove the older copy at " + found.Path + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Handles the registration of the opposite scope: a per-user entry is removed, but an
        /// all-users entry is only warned about and never removed from here.
        /// </summary>
        static void RemoveOtherScopeRegistration(InstallScope scope, OperationResult r, bool includeUserSide)
        {
            InstallScope other = scope == InstallScope.AllUsers ? InstallScope.CurrentUser : InstallScope.AllUsers;
            // Without includeUserSide, an all-users install leaves any per-user registration
            // alone.
            if (other == InstallScope.CurrentUser && !includeUserSide) return;
            if (Discovery.ReadRegistration(other) == null) return;

            if (other == InstallScope.AllUsers)
            {
                r.Warn("DWG Sheet Stream is also installed for all users. Uninstall that copy from Settings > Apps if you only want it for yourself.");
                return;
            }
            try
            {
                RemoveSupportFiles(other, r);
                UninstallRegistry.DeleteUninstall(other);
                r.Info("Removed the earlier \"Only for me\" installation entry.");
            }
            catch (Exception ex) { r.Warn("Could not remove the earlier installation entry: " + ex.Message); }
        }

        /// <summary>
        /// Writes the entry the Windows installed-apps list reads; the uninstall commands reuse the
        /// copied setup executable and pass the scope, e.g. "/uninstall /quiet /currentuser".
        /// </summary>
        static void WriteRegistration(InstallScope scope, string bundle, string support, string supportExe)
        {
            string scopeArg = scope == InstallScope.AllUsers ? " /allusers" : " /currentuser";
            // Size in KiB across bundle and support folders, e.g. 3,000,000 + 500,000 bytes gives
            // 3,500,000 / 1024 = 3417 after integer division.
            long size = (FileOps.FolderSize(bundle) + FileOps.FolderSize(support)) / 1024;
            using (RegistryKey key = UninstallRegistry.OpenUninstall(scope, true))
            {
                key.SetValue("DisplayName", Product.Name, RegistryValueKind.String);
                key.SetValue("DisplayVersion", SetupInfo.Version, RegistryValueKind.String);
                key.SetValue("Publisher", "Jordan Sample", RegistryValueKind.String);
                key.SetValue("DisplayIcon", supportExe + ",0", RegistryValueKind.String);
                key.SetValue("InstallLocation", bundle, RegistryValueKind.String);
                key.SetValue("ELDERIX_SupportDir", support, RegistryValueKind.String);
                key.SetValue("UninstallString", Native.QuoteArg(supportExe) + " /uninstall" + scopeArg, RegistryValueKind.String);
                key.SetValue("QuietUninstallString", Native.QuoteArg(supportExe) + " /uninstall /quiet" + scopeArg, RegistryValueKind.String);
                key.SetValue("URLInfoAbout", "https://sheetstream.example/", RegistryValueKind.String);
                key.SetValue("HelpLink", "https://sheetstream.example/", RegistryValueKind.String);
                key.SetValue("Comments", "AutoCAD 2027 plug-in: batch-converts PDF drawings to DWG.", RegistryValueKind.String);
                // The invariant culture keeps the digits and the yyyyMMdd order the same whatever
                // the user's locale.
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture), RegistryValueKind.String);
                // At least 1 is written, so a folder size that reads as 0 (FolderSize gives 0 on
                // errors) still shows a size.
                key.SetValue("EstimatedSize", (int)Math.Max(1, size), RegistryValueKind.DWord);
                // Both flags set to 1 leave only the uninstall action for this entry.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Mirrors Install's checks for rights and running programs, then removes the bundle, the
        /// support files and the registry entry.
        /// </summary>
        public static OperationResult Uninstall(InstallScope scope, Action<Message> progress)
        {
            var r = new OperationResult() { OnMessage = progress };
            try
            {
                if (scope == InstallScope.AllUsers && !Native.IsElevated())
                {
                    r.Fail(ExitCodes.ElevationRefused, "Removing an all-users installation needs administrator rights.");
                    return r;
                }

                string blocker = Discovery.BusyMessage();
                if (blocker != null)
                {
                    r.Fail(ExitCodes.AutoCadRunning, blocker);
                    return r;
                }

                Registration reg = Discovery.ReadRegistration(scope);
                // The path recorded at install time wins; an empty or missing registration falls
                // back to the default path for the scope.
                string bundle = reg != null && !String.IsNullOrWhiteSpace(reg.BundlePath) ? reg.BundlePath : Paths.BundlePath(scope);

                // only delete a .bundle folder that sits directly in the Plugins folder and holds the plug-in
                if (bundle.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase) &&
                    Paths.Same(Path.GetDirectoryName(bundle), Paths.PluginsRoot(scope)) &&
                    Discovery.IsElderixBundle(bundle))
                {
                    // All three checks must pass, e.g. a registered path pointing at some other
                    // folder is never deleted, only warned about when it exists.
                    FileOps.RemoveFolder(bundle);
                    r.Info("Removed the plug-in from " + bundle);
                }
                else if (Directory.Exists(bundle))
                {
                    r.Warn("Left " + bundle + " in place because it does not look like a DWG Sheet Stream folder.");
                }

                // Support files and the registry entry are removed even when the bundle folder was
                // left in place, so the entry disappears from the installed-apps list.
                RemoveSupportFiles(scope, r);
                UninstallRegistry.DeleteUninstall(scope);
                r.Info("DWG Sheet Stream was removed. AutoCAD drops its ribbon button the next time it starts.");
            }
            catch (Exception ex)
            {
                r.Fail(ExitCodes.Failed, "Uninstall could not finish: " + ex.Message);
                Log.Write(ex.ToString());
            }
            return r;
        }

        /// <summary>Removes the plug-in's own settings files from %APPDATA%\ELDERIX, but only when nothing of the plug-in remains.</summary>
        public static void RemoveUserSettings(OperationResult r)
        {
            // Any error here is only logged, so a failure never reaches the result or stops an
            // uninstall.
            try
            {
                if (String.IsNullOrEmpty(Paths.UserAppData)) return;
                string dir = Path.Combine(Paths.UserAppData, "ELDERIX");
                if (!Directory.Exists(dir)) return;
                // A junction or symlink at the settings path is left alone, so no deletion follows
                // it elsewhere.
                if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) return;

                // keep it while any copy of the plug-in is installed
                if (Discovery.FindElderixBundles().Count > 0 || Discovery.FindStoreInstalls().Count > 0) return;

                // only ever delete the plug-in's own two files; never anything else that might be in the folder
                string[] entries = Directory.GetFileSystemEntries(dir);
                // Every entry is checked before any is deleted; e.g. a folder holding
                // preferences.json and notes.txt returns at notes.txt with nothing removed.
                foreach (string entry in entries)
                {
                    string name = Path.GetFileName(entry);
                    bool ours = String.Equals(name, "preferences.json", StringComparison.OrdinalIgnoreCase)
                             || String.Equals(name, "instance.json", StringComparison.OrdinalIgnoreCase);
                    // An entry with one of the two names still blocks deletion if it is a folder
                    // or a link.
                    bool isFile = ours && (File.GetAttributes(entry) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0;
                    if (!ours || !isFile) return; // an unexpected item is present: leave the folder untouched
                }
                foreach (string entry in entries) File.Delete(entry);
                Directory.Delete(dir, false); // refuses if the folder holds anything we did not list
                r.Info("Removed your saved DWG Sheet Stream settings (" + dir + ").");
            }
            catch (Exception ex) { Log.Write("Could not remove the DWG Sheet Stream settings folder: " + ex.Message); }
        }

        /// <summary>
        /// Removes the Start menu folder and the support folder for a scope; failures become
        /// warnings or deletion at restart, never exceptions.
        /// </summary>
        static void RemoveSupportFiles(InstallScope scope, OperationResult r)
        {
            string startMenu = Paths.StartMenuDir(scope);
            try { FileOps.DeleteTree(startMenu); }
            catch (Exception ex) { r.Warn("Could not remove the Start menu folder: " + ex.Message); }

            string support = Paths.SupportDir(scope);
            if (!Directory.Exists(support)) return;
            string parent = Path.GetDirectoryName(support);
            string supportExe = Path.Combine(support, Product.SetupExeName);

            // A locked setup copy is moved out of the folder first, so the rest of the folder can
            // still be deleted.
            if (File.Exists(supportExe) && FileOps.IsLocked(supportExe))
                FileOps.MoveAside(supportExe, r); // the setup program being removed may still be running

            try
            {
                FileOps.DeleteTree(support);
                // The parent folder is removed only when it ends up empty; any error there is
                // ignored.
                try { if (Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any()) Directory.Delete(parent); } catch { }
            }
            catch (Exception ex)
            {
                // The non-short-circuit | asks to queue both the executable and the folder for
                // deletion at restart, even if the first request fails; either success counts as
                // handled.
                if (Native.DeleteAtRestart(supportExe) | Native.DeleteAtRestart(support))
                    r.Info("Some files in " + support + " are in use; Windows removes them at the next restart.");
                else
                    r.Warn("Could not remove " + support + " (" + ex.Message + "). You can delete it yourself.");
            }
        }
    }
}
