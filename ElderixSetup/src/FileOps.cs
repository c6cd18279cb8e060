/*
 * Folder and file helpers for setup: archive extraction into a staging folder, swapping a staged
 * folder into place with a ".previous" backup, and removal by renaming to a ".removing-" name and
 * then deleting. All moves and deletes go through Retry, which tries five times with growing
 * pauses, and deletion never follows junctions or symlinks. RemoveStaleWorkFolders recognizes the
 * ".installing", ".previous" and ".removing-" names these steps leave behind when a run stops
 * midway. Locked files can be moved to a temporary folder and queued for deletion at restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Elderix.Setup
{
    static class FileOps
    {
        /// <summary>
        /// Writes every archive entry under destination and throws InvalidDataException for any
        /// entry that would land outside it, e.g. "..\x"; files already there are overwritten.
        /// </summary>
        public static void ExtractZip(Stream zipStream, string destination)
        {
            // The root ends in exactly one separator, so the prefix check cannot accept a sibling
            // such as "stage2" for "stage".
            string root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(root);
            using (ZipArchive zip = new ZipArchive(zipStream, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // Archive names use forward slashes; converting them lets the
                    // trailing-backslash test below spot folder entries.
                    string name = entry.FullName.Replace('/', '\\');
                    // Entries with an empty name are skipped.
                    if (name.Length == 0) continue;
                    string path = Path.GetFullPath(Path.Combine(root, name));
                    if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Unexpected path in setup data: " + entry.FullName);

                    if (name.EndsWith("\\"))
                    {
                        Directory.CreateDirectory(path);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        entry.ExtractToFile(path, true);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps a failed move in an IOException whose text tells the user which windows to close.
        /// </summary>
        static IOException InUse(string dir, Exception inner)
        {
            return new IOException("A file in " + dir + " is in use. Close the DWG Sheet Stream window and AutoCAD, then try again.", inner);
        }

        /// <summary>
        /// Renames the folder before deleting it, so a folder in use fails quickly with a clear
        /// message and a half-deleted tree never keeps the original name.
        /// </summary>
        public static void RemoveFolder(string dir)
        {
            if (!Directory.Exists(dir)) return;
            // The suffix is the first 8 hex digits of a new GUID, e.g. "X.bundle" becomes
            // "X.bundle.removing-1a2b3c4d", a name RemoveStaleWorkFolders recognizes.
            string doomed = dir.TrimEnd('\\') + ".removing-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try { Retry(() => Directory.Move(dir, doomed)); }
            catch (IOException ioex) { throw InUse(dir, ioex); }
            catch (UnauthorizedAccessException uex) { throw InUse(dir, uex); }
            DeleteTree(doomed);
        }

        // a copy interrupted while extracting leaves a half-finished folder with a recognizable name behind
        public static void RemoveStaleWorkFolders(string pluginsRoot)
        {
            // All errors are swallowed: the cleanup is best-effort and must not stop an install.
            try
            {
                foreach (string folder in Directory.GetDirectories(pluginsRoot, "*.bundle.*"))
                {
                    string name = Path.GetFileName(folder);
                    bool ours = name.StartsWith("ELDERIX.bundle.", StringComparison.OrdinalIgnoreCase)
                             || name.StartsWith("DWG Sheet Stream.bundle.", StringComparison.OrdinalIgnoreCase);
                    bool leftover = name.EndsWith(".installing", StringComparison.OrdinalIgnoreCase)
                                 || name.EndsWith(".previous", StringComparison.OrdinalIgnoreCase)
                                 || name.IndexOf(".removing-", StringComparison.OrdinalIgnoreCase) >= 0;
                    // A folder is deleted only when both its prefix and its suffix match, so other
                    // folders in the Plugins root are left alone.
                    if (ours && leftover) { try { DeleteTree(folder); } catch { } }
                }
            }
            catch { }
        }

        /// <summary>
        /// Moves the current target to ".previous", moves staging into its place, then deletes the
        /// backup; if the second move fails, the backup is moved back when the target is still
        /// missing, and the original exception is rethrown.
        /// </summary>
        public static void ReplaceFolder(string staging, string target)
        {
            string old = target + ".previous";
            DeleteTree(old);

            bool moved = false;
            if (Directory.Exists(target))
            {
                try { Retry(() => Directory.Move(target, old)); }
                catch (IOException ioex) { throw InUse(target, ioex); }
                catch (UnauthorizedAccessException uex) { throw InUse(target, uex); }
                moved = true;
            }
            try
            {
                Retry(() => Directory.Move(staging, target));
            }
            catch
            {
                if (moved && !Directory.Exists(target))
                {
                    try { Directory.Move(old, target); } catch { }
                }
                throw;
            }
            if (moved)
            {
                // Failing to delete the backup is only logged, because the new copy is already in
                // place.
                try { DeleteTree(old); } catch (Exception ex) { Log.Write("Could not delete " + old + ": " + ex.Message); }
            }
        }

        // Deletes a symlink or junction as itself, never what it points to.
        public static void DeleteTree(string dir)
        {
            // A null, empty or missing path is a no-op; the whole tree walk is retried if a delete
            // fails.
            if (String.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            Retry(() => DeleteNoFollow(new DirectoryInfo(dir)));
        }

        /// <summary>
        /// Refresh is needed because Retry can call this again after a partial delete, when cached
        /// state would be out of date.
        /// </summary>
        static void DeleteNoFollow(DirectoryInfo d)
        {
            d.Refresh();
            if (!d.Exists) return;
            if ((d.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                // Deleting a link non-recursively removes the link only, never the target's
                // contents.
                d.Delete(false);
                return;
            }
            foreach (FileSystemInfo child in d.EnumerateFileSystemInfos())
            {
                bool link = (child.Attributes & FileAttributes.ReparsePoint) != 0;
                DirectoryInfo sub = child as DirectoryInfo;
                if (sub != null)
                {
                    if (link) sub.Delete(false);
                    else DeleteNoFollow(sub);
                }
                else
                {
                    // Read-only is cleared only on real files, so a link's target attributes are
                    // never changed.
                    if (!link && (child.Attributes & FileAttributes.ReadOnly) != 0)
                        child.Attributes &= ~FileAttributes.ReadOnly;
                    child.Delete();
                }
            }
            d.Delete(false);
        }

        /// <summary>
        /// Collects temporary folders whose restart deletion could not be queued; this class only
        /// ever adds to it.
        /// </summary>
        public static readonly List<string> MovedAsideDirs = new List<string>();

        /// <summary>
        /// Moves a file in use to a new folder in Temp so its own folder can be replaced or
        /// deleted; errors are logged, never thrown.
        /// </summary>
        public static void MoveAside(string file, OperationResult r)
        {
            try
            {
                // the Temp folder may be on another drive (redirected %TEMP%), and a move cannot cross drives
                string tmpRoot = Path.GetTempPath();
                string srcRoot = Path.GetPathRoot(Path.GetFullPath(file));
                // When Temp is on another drive and setup runs elevated, the Windows Temp folder
                // on the system drive is tried instead; if that still differs, the file stays
                // where it is.
                if (!String.Equals(srcRoot, Path.GetPathRoot(tmpRoot), StringComparison.OrdinalIgnoreCase)
                    && Native.IsElevated())
                    tmpRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"); // on the system drive
                if (!String.Equals(srcRoot, Path.GetPathRoot(tmpRoot), StringComparison.OrdinalIgnoreCase))
                {
                    Log.Write("Not moving " + file + " aside: the temporary folder is on another drive.");
                    return;
                }
                string dir = Path.Combine(tmpRoot, "ELDERIX_Removed_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                string moved = Path.Combine(dir, Path.GetFileName(file));
                File.Move(file, moved);
                // The && means the folder is only queued if the file was; if either fails, the
                // folder is added to MovedAsideDirs.
                bool queued = Native.DeleteAtRestart(moved) && Native.DeleteAtRestart(dir);
                if (!queued) MovedAsideDirs.Add(dir); // removed when setup ends, or by the next run of setup
                Log.Write("Moved in-use file " + file + " to " + moved + (queued
                    ? " (Windows deletes it at the next restart)"
                    : " (removed when setup ends, or by the next run of setup)"));
            }
            catch (Exception ex) { Log.Write("Could not move " + file + " aside: " + ex.Message); }
        }

        /// <summary>
        /// Tries an exclusive read-write open: only an IOException (e.g. a sharing violation)
        /// counts as locked, and any other error, such as access denied, gives false.
        /// </summary>
        public static bool IsLocked(string file)
        {
            if (!File.Exists(file)) return false;
            try { using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } return false; }
            catch (IOException) { return true; }
            catch { return false; }
        }

        /// <summary>
        /// Any error, or a missing folder, gives 0.
        /// </summary>
        public static long FolderSize(string dir)
        {
            try
            {
                return Directory.Exists(dir)
                    ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length)
                    : 0L;
            }
            catch { return 0L; }
        }

        /// <summary>
        /// Up to five attempts: pauses of 400, 800, 1200 and 1600 ms (4 s in total) follow the
        /// first four IO or access failures, and the fifth failure, or any other exception type at
        /// once, propagates.
        /// </summary>
        static void Retry(Action a)
        {
            int attempt = 0;
            while (true)
            {
                try { a(); return; }
                catch (IOException) when (attempt < 4) { }
                catch (UnauthorizedAccessException) when (attempt < 4) { }
                Thread.Sleep(400 * (attempt + 1));
                attempt++;
            }
        }
    }
}
