/*
 * Reads setup switches, keeps a timestamped log, records operation results in a small text file,
 * works out install folders, wraps the Win32 calls for elevation and file removal, and finds
 * AutoCAD releases, existing plugin bundles, other uninstall entries and this product's own
 * registration. SetupOptions.Parse fills the options, and Paths.Init then copies the user folders
 * from them into static fields that every per-user path depends on. Log.Init has to run before
 * BuildElevatedArgs, because that method forwards Log.FilePath. The elevated command line
 * therefore points the child at the same log file and at a result file. OperationResult.SaveTo
 * writes that result file and LoadFrom reads it back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;

namespace Elderix.Setup
{
    // ====================================================================
    //  1. Command line
    // ====================================================================

    sealed class SetupOptions
    {
        /// <summary>
        /// Each flag is false unless Parse sees its switch.
        /// </summary>
        public bool Quiet, Uninstall, Elevated, FromTemp, ShowHelp, Launch;
        /// <summary>
        /// Keeps the enum's default value when no scope switch is given. If several scope switches
        /// appear, the last one wins.
        /// </summary>
        public InstallScope Scope;
        /// <summary>
        /// Each is filled from the argument that follows /log or /result.
        /// </summary>
        public string LogPath, ResultPath;
        // The folder paths as the ORIGINAL, pre-elevation user sees them.
        public string UserAppData, UserLocalAppData, UserPrograms;

        /// <summary>
        /// Unknown words are ignored. A switch that takes a value always consumes the next
        /// argument, whatever it looks like. For example, "/log /quiet" sets LogPath to "/quiet"
        /// and leaves Quiet false. A value switch given as the last argument is ignored.
        /// </summary>
        public static SetupOptions Parse(string[] args)
        {
            var o = new SetupOptions();
            for (int i = 0; i < args.Length; i++)
            {
                // Strips every leading '/' and '-' and lowercases, so "/Quiet", "--quiet" and
                // "-QUIET" all match. A null argument becomes empty and matches no case.
                string a = (args[i] ?? "").Trim().TrimStart('/', '-').ToLowerInvariant();
                string next = (i + 1 < args.Length) ? args[i + 1] : null;
                switch (a)
                {
                    case "quiet": case "silent": case "verysilent": case "q": case "s":
                        o.Quiet = true; break;
                    case "uninstall": case "u": o.Uninstall = true; break;
                    case "allusers": case "machine": o.Scope = InstallScope.AllUsers; break;
                    case "justme": case "currentuser": case "user": o.Scope = InstallScope.CurrentUser; break;
                    // The i++ skips the value, so it is not parsed again as a switch.
                    case "log": if (next != null) { o.LogPath = next; i++; } break;
                    case "result": if (next != null) { o.ResultPath = next; i++; } break;
                    case "userappdata": if (next != null) { o.UserAppData = next; i++; } break;
                    case "userlocalappdata": if (next != null) { o.UserLocalAppData = next; i++; } break;
                    case "userprograms": if (next != null) { o.UserPrograms = next; i++; } break;
                    case "elevated": o.Elevated = true; break;
                    case "fromtemp": o.FromTemp = true; break;
                    case "help": case "?": case "h": o.ShowHelp = true; break;
                    case "launch": case "run": o.Launch = true; break;
                }
            }
            return o;
        }

        // Built from scratch. The caller's own command line is never re-used.
        public string BuildElevatedArgs(bool uninstall)
        {
            // Only the uninstall flag, the log and the result path are carried over. The
            // user-folder switches are not added here. Log.Init must already have run. A null
            // ResultPath is quoted as an empty argument "".
            var sb = new StringBuilder();
            if (uninstall) sb.Append("/uninstall ");
            // Always /allusers, so the elevated run acts on the machine-wide install and is marked
            // by /elevated.
            sb.Append("/quiet /elevated /allusers");
            sb.Append(" /log ").Append(Native.QuoteArg(Log.FilePath));
            sb.Append(" /result ").Append(Native.QuoteArg(ResultPath));
            return sb.ToString();
        }
    }

    // ====================================================================
    //  2. Log
    // ====================================================================

    static class Log
    {
        /// <summary>
        /// Gate serialises writers inside this process. FileShare.ReadWrite lets another process
        /// that was given the same /log path append at the same time.
        /// </summary>
        static readonly object Gate = new object();
        public static string FilePath { get; private set; }

        /// <summary>
        /// A blank path falls back to a file in the temp folder. GetFullPath resolves a relative
        /// path against the current directory, so the stored path stays valid if that directory
        /// changes and can be handed to another process.
        /// </summary>
        public static void Init(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                path = Path.Combine(Path.GetTempPath(), "ELDERIX_Setup.log");
            FilePath = Path.GetFullPath(path);
            // Skip(1) drops the executable path, so the header lists only the switches.
            Write("----- DWG Sheet Stream Setup 1.1.1 (" + string.Join(" ", Environment.GetCommandLineArgs().Skip(1)) + ") as " + Environment.UserName + (Native.IsElevated() ? " [administrator]" : "") + " -----");
        }

        /// <summary>
        /// Opens, appends and closes for every line, so nothing is left buffered if the process
        /// ends abruptly. Before Init, FilePath is null and the resulting exception is swallowed,
        /// so those lines are dropped.
        /// </summary>
        public static void Write(string line)
        {
            lock (Gate)
            {
                try
                {
                    string dir = Path.GetDirectoryName(FilePath);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    using (var fs = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
                        sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + line);
                }
                catch { /* logging must never take down setup */ }
            }
        }
    }

    // ====================================================================
    //  3. Result, passed back from an elevated child
    // ====================================================================

    sealed class Message
    {
        public Severity Level;
        public string Text;
        public Message(Severity level, string text) { Level = level; Text = text; }
        /// <summary>
        /// Errors get the prefix "ERROR: ", warnings get "Note: ", and info messages get no prefix.
        /// </summary>
        public override string ToString() { return (Level == Severity.Error ? "ERROR: " : (Level == Severity.Warning ? "Note: " : "")) + Text; }
    }

    /// <summary>
    /// ExitCode starts at 0 for a new instance. Only Fail changes it.
    /// </summary>
    sealed class OperationResult
    {
        public int ExitCode;
        public readonly List<Message> Messages = new List<Message>();

        /// <summary>
        /// Optional callback that runs after each message is stored and logged. Any exception it
        /// throws is swallowed.
        /// </summary>
        public Action<Message> OnMessage;

        public void Info(string t) { Add(Severity.Info, t); }
        public void Warn(string t) { Add(Severity.Warning, t); }
        /// <summary>
        /// A later Fail overwrites the code from an earlier one. The last failure's code is the one
        /// reported.
        /// </summary>
        public void Fail(int code, string t) { ExitCode = code; Add(Severity.Error, t); }

        void Add(Severity s, string t)
        {
            var m = new Message(s, t);
            Messages.Add(m);
            Log.Write(s.ToString().ToUpperInvariant() + ": " + t);

            // Copying to a local keeps the delegate from turning null between the check and the
            // call.
            var handler = OnMessage;
            if (handler != null)
            {
                try { handler(m); } catch { /* the caller's problem, not the operation's */ }
            }
        }

        // One line per message.
        public void SaveTo(string path)
        {
            // Format is a first line "EXIT|code", then one "Level|Text" line per message, using
            // the enum name. CR and LF become spaces so each message stays on one line for
            // LoadFrom. For example, Fail(3, "a\nb") is written as "EXIT|3" then "Error|a b".
            var sb = new StringBuilder();
            sb.Append("EXIT|").Append(ExitCode).Append('\n');
            foreach (var m in Messages) sb.Append(m.Level).Append('|').Append(m.Text.Replace('\r', ' ').Replace('\n', ' ')).Append('\n');
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// ExitCode starts at 1, so a file with no valid EXIT line reads as a failure. Messages are
        /// added to the list directly, so they are not logged again and OnMessage is not raised.
        /// </summary>
        public static OperationResult LoadFrom(string path)
        {
            var r = new OperationResult { ExitCode = 1 };
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                // Splits at the first '|' only, so message text may itself contain '|'. Lines
                // without one are skipped.
                int cut = line.IndexOf('|');
                if (cut < 0) continue;
                string head = line.Substring(0, cut), rest = line.Substring(cut + 1);
                if (head == "EXIT") { int c; if (int.TryParse(rest, out c)) r.ExitCode = c; continue; }
                Severity lvl;
                // Lines whose head is not a Severity name are dropped.
                if (Enum.TryParse(head, out lvl)) r.Messages.Add(new Message(lvl, rest));
            }
            return r;
        }
    }

    // ====================================================================
    //  4. Paths. Honours the folders the original user passed in.
    // ====================================================================

    static class Paths
    {
        /// <summary>
        /// Null until Init runs. Every per-user path below is built from these fields.
        /// </summary>
        public static string UserAppData, UserLocalAppData, UserPrograms;

        /// <summary>
        /// A folder passed on the command line wins over this process's own folder. That keeps
        /// per-user paths on the profile named by the caller.
        /// </summary>
        public static void Init(SetupOptions o)
        {
            UserAppData = Pick(o.UserAppData, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            UserLocalAppData = Pick(o.UserLocalAppData, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            UserPrograms = Pick(o.UserPrograms, Environment.GetFolderPath(Environment.SpecialFolder.Programs));
        }

        /// <summary>
        /// The passed value is used only if it is non-blank and rooted. Anything else falls back to
        /// own. For example, "AppData" falls back, while "C:\Users\x\AppData\Roaming" is used.
        /// </summary>
        static string Pick(string passed, string own)
        {
            if (!string.IsNullOrWhiteSpace(passed) && Path.IsPathRooted(passed))
                return Path.GetFullPath(passed.Trim().Trim('"'));
            return own;
        }

        public static string ProgramFiles { get { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); } }
        public static string ProgramData { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); } }
        public static string CommonPrograms { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms); } }

        public static string PluginsRoot(InstallScope s)
        {
            // AllUsers gives ProgramFiles\Autodesk\ApplicationPlugins. Any other scope uses the
            // roaming folder from Paths.Init.
            return Path.Combine(s == InstallScope.AllUsers ? ProgramFiles : UserAppData, "Autodesk", "ApplicationPlugins");
        }

        public static string BundlePath(InstallScope s) { return Path.Combine(PluginsRoot(s), Product.BundleFolder); }

        public static string SupportDir(InstallScope s)
        {
            // The per-user support folder sits under local app data\Programs, not under Program
            // Files.
            return s == InstallScope.AllUsers
                ? Path.Combine(ProgramFiles, "Obvevio", "DWG Sheet Stream")
                : Path.Combine(UserLocalAppData, "Programs", "Obvevio", "DWG Sheet Stream");
        }

        public static string StartMenuDir(InstallScope s)
        {
            return Path.Combine(s == InstallScope.AllUsers ? CommonPrograms : UserPrograms, Product.StartMenuFolder);
        }

        // Every folder an Autodesk product looks in for plugins.
        public static IEnumerable<KeyValuePair<string, bool>> AllPluginRoots()
        {
            // The bool marks a machine-wide root. Only the last root, the user's roaming AppData,
            // is false.
            yield return new KeyValuePair<string, bool>(Path.Combine(ProgramFiles, "Autodesk", "ApplicationPlugins"), true);
            yield return new KeyValuePair<string, bool>(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Autodesk", "ApplicationPlugins"), true);
            yield return new KeyValuePair<string, bool>(Path.Combine(ProgramData, "Autodesk", "ApplicationPlugins"), true);
            yield return new KeyValuePair<string, bool>(Path.Combine(UserAppData, "Autodesk", "ApplicationPlugins"), false);
        }

        // The plugin roots under Program Files, which only an administrator can write to.
        public static bool IsAdminOnlyRoot(string root)
        {
            // Compares with Same, so case and a trailing backslash do not matter. The ProgramData
            // root is machine-wide but is not treated as admin-only here.
            return Same(root, Path.Combine(ProgramFiles, "Autodesk", "ApplicationPlugins"))
                || Same(root, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Autodesk", "ApplicationPlugins"));
        }

        /// <summary>
        /// Null or empty gives false. Otherwise the two full paths are compared ignoring case and
        /// trailing backslashes, so "C:\A\" and "c:\a" are equal.
        /// </summary>
        public static bool Same(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            string x = Path.GetFullPath(a).TrimEnd('\\'), y = Path.GetFullPath(b).TrimEnd('\\');
            return x.Equals(y, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The appended backslash stops "C:\Foo" from matching "C:\Foobar\x". A path equal to the
        /// folder itself, with no trailing backslash, gives false.
        /// </summary>
        public static bool IsInside(string path, string folder)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(folder)) return false;
            string full = Path.GetFullPath(path);
            string root = Path.GetFullPath(folder).TrimEnd('\\') + '\\';
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }

    // ====================================================================
    //  5. Native helpers (UAC elevation, unblocking, restart deletion)
    // ====================================================================

    static class Native
    {
        /// <summary>
        /// Field order and types must match the Unicode SHELLEXECUTEINFO that shell32 expects.
        /// cbSize is taken from Marshal.SizeOf, so reordering or retyping fields breaks the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SHELLEXECUTEINFO
        {
            public int cbSize;
            public uint fMask;
            public IntPtr hwnd;
            public string lpVerb, lpFile, lpParameters, lpDirectory;
            public int nShow;
            public IntPtr hInstApp, lpIDList;
            public string lpClass;
            public IntPtr hkeyClass;
            public uint dwHotKey;
            public IntPtr hIcon, hProcess;
        }

        [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool ShellExecuteExW(ref SHELLEXECUTEINFO info);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint WaitForSingleObject(IntPtr handle, uint ms);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetExitCodeProcess(IntPtr handle, out uint code);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileExW(string existing, string newName, int flags);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool DeleteFileW(string path);

        /// <summary>
        /// Checks membership of the Administrators role in the current token. Under UAC a
        /// non-elevated administrator reports false. Any exception also gives false.
        /// </summary>
        public static bool IsElevated()
        {
            try
            {
                using (var id = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        // Deletes the Zone.Identifier stream.
        public static void Unblock(string file)
        {
            // DeleteFileW reports a missing stream through its return value, which is ignored
            // here. The catch only covers exceptions from the call itself.
            try { DeleteFileW(file + ":Zone.Identifier"); }
            catch { /* not blocked, or not on NTFS */ }
        }

        // Quotes one argument the way the Windows API reassembles it.
        public static string QuoteArg(string s)
        {
            // Follows the CommandLineToArgvW rules. Backslashes stay literal unless a quote
            // follows. Before an embedded quote they are doubled plus one, and before the closing
            // quote they are doubled. For example, C:\My Dir\ becomes "C:\My Dir\\" and a"b
            // becomes "a\"b". A value with no space, tab or quote is returned unchanged. Empty or
            // null becomes "".
            if (s == null) s = "";
            if (s.Length > 0 && s.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return s;
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in s)
            {
                if (c == '\\') { backslashes++; continue; }
                if (c == '"') { sb.Append('\\', backslashes * 2 + 1); sb.Append('"'); }
                else { sb.Append('\\', backslashes); sb.Append(c); }
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        // Runs an executable with an elevation prompt, and waits.
        // Returns ExitCodes.ElevationRefused when the user says No to the prompt.
        public static int RunElevatedAndWait(string exe, string args, IntPtr owner)
        {
            var info = new SHELLEXECUTEINFO();
            info.cbSize = Marshal.SizeOf(typeof(SHELLEXECUTEINFO));
            // NOCLOSEPROCESS makes hProcess come back so the child can be waited on. NOZONECHECKS
            // skips the zone security check on the executable.
            info.fMask = 0x00000040u | 0x00800000u; // SEE_MASK_NOCLOSEPROCESS | SEE_MASK_NOZONECHECKS
            info.hwnd = owner;
            info.lpVerb = "runas";
            info.lpFile = exe;
            info.lpParameters = args;
            info.lpDirectory = Path.GetDirectoryName(exe);
            // The child runs without a visible window.
            info.nShow = 0; // SW_HIDE

            if (!ShellExecuteExW(ref info))
            {
                int err = Marshal.GetLastWin32Error();
                Log.Write("Elevation failed, Win32 error " + err);
                if (err == 1223) return ExitCodes.ElevationRefused; // ERROR_CANCELLED
                return ExitCodes.Failed;
            }
            // A zero handle leaves nothing to wait on, so the run is reported as failed.
            if (info.hProcess == IntPtr.Zero) return ExitCodes.Failed;
            try
            {
                // uint.MaxValue is an infinite wait. The calling thread blocks until the child
                // exits.
                WaitForSingleObject(info.hProcess, uint.MaxValue);
                uint code;
                // If the exit code cannot be read, the result is ExitCodes.Failed.
                return GetExitCodeProcess(info.hProcess, out code) ? (int)code : ExitCodes.Failed;
            }
            finally { CloseHandle(info.hProcess); }
        }

        // Asks Windows to delete a file the next time it boots.
        public static bool DeleteAtRestart(string path)
        {
            // Returns false without trying when not elevated. A null destination with the reboot
            // flag asks Windows to delete the file at the next boot.
            try { return IsElevated() && MoveFileExW(path, null, 0x4 /* MOVEFILE_DELAY_UNTIL_REBOOT */); }
            catch { return false; }
        }

    }

    // ====================================================================
    //  7. Discovery: AutoCAD, the bundle on disk, and the Store's install
    // ====================================================================

    sealed class AcadProduct
    {
        public string Release;
        public Version ReleaseVersion;
        public string Name;
        public string Location;
        /// <summary>
        /// Location must be set, because Path.Combine throws on null.
        /// </summary>
        public string Exe { get { return Path.Combine(Location, "acad.exe"); } }

        /// <summary>
        /// Matches names that start with "AutoCAD 20" plus two digits and a word boundary. "AutoCAD
        /// 2025" and "AutoCAD 2025 - English" match, but "AutoCAD Mechanical 2025" and a null name
        /// do not.
        /// </summary>
        public bool IsPlainAutoCad
        {
            get { return Regex.IsMatch(Name ?? "", @"^AutoCAD 20\d\d\b"); }
        }
    }

    /// <summary>
    /// MachineWide and AdminOnlyRoot describe the plugin root the folder was found in. Version
    /// stays null when the manifest is missing or unreadable.
    /// </summary>
    sealed class FoundBundle
    {
        public string Path;
        public bool MachineWide;
        public bool AdminOnlyRoot;
        public string Version;
        /// <summary>
        /// Prints "version X at path" when a version is known, otherwise just the path.
        /// </summary>
        public override string ToString() { return (string.IsNullOrEmpty(Version) ? "" : "version " + Version + " at ") + Path; }
    }

    /// <summary>
    /// An uninstall entry from FindStoreInstalls. ProductCode is the GUID key name, and PerUser
    /// tells whether it came from HKCU.
    /// </summary>
    sealed class StoreInstall
    {
        public string ProductCode;
        public string DisplayName;
        public string DisplayVersion;
        public bool PerUser;
    }

    /// <summary>
    /// Built by ReadRegistration from this product's own uninstall key. Any field may be null.
    /// </summary>
    sealed class Registration
    {
        public InstallScope Scope;
        public string Version, BundlePath, SupportDir;
    }

    static class Discovery
    {
        // AutoCAD releases the application supports.
        public static List<AcadProduct> FindAutoCad(bool supported = true)
        {
            var found = new List<AcadProduct>();
            try
            {
                // The 64-bit view lets a 32-bit process still see AutoCAD's 64-bit keys.
                using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var autocad = hive.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD"))
                {
                    if (autocad == null) return found;
                    foreach (string name in autocad.GetSubKeyNames())
                    {
                        // Release keys are named "R" plus a version. The R is stripped and the
                        // rest parsed, and keys that do not parse are skipped.
                        if (!name.StartsWith("R", StringComparison.OrdinalIgnoreCase)) continue;
                        Version rel;
                        if (!Version.TryParse(name.Substring(1), out rel)) continue;
                        // The default mode keeps exactly 26.0. With supported false, only releases
                        // from 25.0 up to but not including 26.0 are kept, so R25.1 passes there
                        // and fails the default filter.
                        if (supported ? rel != new Version(26, 0) : (rel < new Version(25, 0) || rel >= new Version(26, 0))) continue;
                        using (var release = autocad.OpenSubKey(name))
                        {
                            if (release == null) continue;
                            foreach (string cfg in release.GetSubKeyNames())
                            {
                                // Only configuration subkeys that start with "ACAD-" and contain
                                // ':' are read.
                                if (!cfg.StartsWith("ACAD-", StringComparison.OrdinalIgnoreCase)) continue;
                                if (cfg.IndexOf(':') < 0) continue;
                                using (var k = release.OpenSubKey(cfg))
                                {
                                    if (k == null) continue;
                                    // AcadLocation is tried before Location. Entries whose folder
                                    // has no acad.exe are dropped, so stale keys for removed
                                    // installs are left out.
                                    string loc = (k.GetValue("AcadLocation") as string) ?? (k.GetValue("Location") as string);
                                    if (string.IsNullOrWhiteSpace(loc)) continue;
                                    if (!File.Exists(Path.Combine(loc, "acad.exe"))) continue;
                                    string pn = k.GetValue("ProductName") as string;
                                    found.Add(new AcadProduct
                                    {
                                        Release = name,
                                        ReleaseVersion = rel,
                                        Name = string.IsNullOrWhiteSpace(pn) ? ("AutoCAD (" + name + ")") : pn,
                                        Location = loc
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Log.Write("AutoCAD detection failed: " + ex.Message); }

            // A registry error stops the scan and is logged, and whatever was found so far is
            // still returned. Plain AutoCAD comes first, then newer releases, then names in order,
            // so "AutoCAD 2026" sorts before "AutoCAD Architecture 2026".
            return found.OrderByDescending(p => p.IsPlainAutoCad)
                        .ThenByDescending(p => p.ReleaseVersion)
                        .ThenBy(p => p.Name)
                        .ToList();
        }

        public static bool IsAutoCadRunning()
        {
            // Any running process named acad counts. If the query fails, AutoCAD is treated as not
            // running.
            try { return Process.GetProcessesByName("acad").Length > 0; }
            catch { return false; }
        }

        // Null if nothing is in the way.
        public static string BusyMessage()
        {
            // The checks run in order and only the first problem is reported.
            if (IsAutoCadRunning()) return "AutoCAD is running. Save your drawings, close AutoCAD, then try again.";
            if (IsElderixWindowOpen()) return "The DWG Sheet Stream window is open. Close it, then try again.";
            return null;
        }

        // The UI is a PowerShell process whose command line names its own script.
        public static bool IsElderixWindowOpen()
        {
            try
            {
                // Any failure of the WMI query is logged and treated as no window open. The script
                // name may appear anywhere in the command line, in any case.
                using (var search = new ManagementObjectSearcher(
                    "SELECT CommandLine FROM Win32_Process WHERE Name = 'powershell.exe' OR Name = 'pwsh.exe'"))
                {
                    // Each ManagementObject is disposed once its command line has been read.
                    foreach (ManagementObject p in search.Get())
                    using (p)
                    {
                        string cmd = p["CommandLine"] as string;
                        if (cmd != null && cmd.IndexOf("ELDERIX_UI.ps1", StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                }
            }
            catch (Exception ex) { Log.Write("Could not check for an open DWG Sheet Stream window: " + ex.Message); }
            return false;
        }

        // 1 = on, 2 = evaluation mode, null if unknown.
        public static int? SmartAppControlState()
        {
            // A missing key, missing value or non-DWORD value gives null. Other integers are
            // returned as they are, and EnvironmentWarnings acts only on 1 and 2.
            try
            {
                using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var k = hive.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CI\Policy"))
                {
                    object v = (k == null) ? null : k.GetValue("VerifiedAndReputablePolicyState");
                    return (v is int) ? (int?)v : null;
                }
            }
            catch { return null; }
        }

        // A policy that switches PowerShell scripts off, which is what runs this interface.
        public static string PowerShellPolicyProblem()
        {
            // Machine policy is checked before user policy, and EnableScripts=0 before the
            // execution policy. So the first hive with a problem decides the message. Policies
            // other than AllSigned and Restricted are not reported.
            foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                    using (var k = root.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\PowerShell"))
                    {
                        if (k == null) continue;
                        object enabled = k.GetValue("EnableScripts");
                        string exec = k.GetValue("ExecutionPolicy") as string;
                        if (enabled is int && (int)enabled == 0)
                            return "Your organisation's Group Policy turns off PowerShell scripts.";
                        if (string.Equals(exec, "AllSigned", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(exec, "Restricted", StringComparison.OrdinalIgnoreCase))
                            return "Your organisation's Group Policy only allows signed PowerShell scripts (" + exec + ").";
                    }
                }
                catch { /* unreadable policy means unknown, not blocked */ }
            }
            return null;
        }

        public static List<string> EnvironmentWarnings()
        {
            // Each check adds at most one warning. An empty list means nothing was found.
            var warnings = new List<string>();
            int? sac = SmartAppControlState();
            if (sac == 1)
                warnings.Add("Smart App Control is on. It blocks programs that are not digitally signed, so Windows will probably stop DWG Sheet Stream from running inside AutoCAD. See Troubleshooting in Tutorial 1.");
            else if (sac == 2)
                warnings.Add("Smart App Control is in evaluation mode. If Windows switches it on later, it may stop DWG Sheet Stream from running.");
            string policy = PowerShellPolicyProblem();
            if (policy != null)
                warnings.Add(policy + " The DWG Sheet Stream window is a PowerShell script, so it will not open. Ask your IT administrator.");
            return warnings;
        }

        // A plugin folder might belong to another product, so read the ids it claims.
        public static bool IsElderixBundle(string dir)
        {
            // A manifest whose ProductCode or UpgradeCode matches is enough. Otherwise, including
            // when a manifest is present but names other ids, the folder qualifies only if
            // Contents holds the UI script plus the engine .bin or the .fas. Any exception answers
            // false.
            try
            {
                if (!Directory.Exists(dir)) return false;
                string pc = Path.Combine(dir, "PackageContents.xml");
                if (File.Exists(pc))
                {
                    string pcode, ucode, ver;
                    ReadPackage(pc, out pcode, out ucode, out ver);
                    if (string.Equals(pcode, Product.ProductCode, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(ucode, Product.UpgradeCode, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                string contents = Path.Combine(dir, "Contents");
                return File.Exists(Path.Combine(contents, "ELDERIX_UI.ps1")) &&
                       (File.Exists(Path.Combine(contents, "ELDERIX.Engines.bin")) || File.Exists(Path.Combine(contents, "ELDERIX.fas")));
            }
            catch { return false; }
        }

        static void ReadPackage(string file, out string productCode, out string upgradeCode, out string version)
        {
            // No DTDs and no external entities.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            // Attributes come only from the root element. A missing attribute gives null. Because
            // DTDs are prohibited, a document that declares one throws instead of being read.
            productCode = upgradeCode = version = null;
            using (var r = XmlReader.Create(file, settings))
            {
                // MoveToContent skips the declaration, comments and whitespace to reach the root
                // element.
                if (r.MoveToContent() == XmlNodeType.Element)
                {
                    productCode = r.GetAttribute("ProductCode");
                    upgradeCode = r.GetAttribute("UpgradeCode");
                    version = r.GetAttribute("AppVersion");
                }
            }
        }

        /// <summary>
        /// Only "*.bundle" folders directly under each root are examined, not nested ones. A root
        /// that is missing or cannot be listed is skipped.
        /// </summary>
        public static List<FoundBundle> FindElderixBundles()
        {
            var found = new List<FoundBundle>();
            foreach (KeyValuePair<string, bool> root in Paths.AllPluginRoots())
            {
                string[] matches;
                try
                {
                    if (!Directory.Exists(root.Key)) continue;
                    matches = Directory.GetDirectories(root.Key, "*.bundle");
                }
                catch { continue; }

                foreach (string dir in matches)
                {
                    if (!IsElderixBundle(dir)) continue;
                    string version = null;
                    try
                    {
                        string pc = Path.Combine(dir, "PackageContents.xml");
                        // A manifest that cannot be read leaves Version null, but the bundle is
                        // still listed.
                        if (File.Exists(pc)) { string a, b; ReadPackage(pc, out a, out b, out version); }
                    }
                    catch { /* a broken manifest is exactly what file scanning catches */ }
                    found.Add(new FoundBundle { Path = dir, MachineWide = root.Value, AdminOnlyRoot = Paths.IsAdminOnlyRoot(root.Key), Version = version });
                }
            }
            return found;
        }

        /// <summary>
        /// HKCU is searched first, then both HKLM views. An entry qualifies when its DisplayName
        /// contains the product name and its key name parses as a GUID, and this setup's own key is
        /// excluded.
        /// </summary>
        public static List<StoreInstall> FindStoreInstalls()
        {
            var found = new List<StoreInstall>();
            var hives = new[]
            {
                new { Hive = RegistryHive.CurrentUser, View = RegistryView.Default, PerUser = true },
                new { Hive = RegistryHive.LocalMachine, View = RegistryView.Registry64, PerUser = false },
                new { Hive = RegistryHive.LocalMachine, View = RegistryView.Registry32, PerUser = false },
            };
            foreach (var h in hives)
            {
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(h.Hive, h.View))
                    using (var unin = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (unin == null) continue;
                        foreach (string sub in unin.GetSubKeyNames())
                        {
                            if (string.Equals(sub, Product.UninstallKeyName, StringComparison.OrdinalIgnoreCase)) continue; // that is us
                            using (var k = unin.OpenSubKey(sub))
                            {
                                if (k == null) continue;
                                string dn = k.GetValue("DisplayName") as string;
                                if (dn == null || dn.IndexOf("DWG Sheet Stream", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                Guid g;
                                if (!Guid.TryParse(sub, out g)) continue;
                                // The same product code seen in a later hive or view is skipped.
                                // The first hit, and its PerUser value, wins.
                                if (found.Any(x => string.Equals(x.ProductCode, sub, StringComparison.OrdinalIgnoreCase))) continue;
                                found.Add(new StoreInstall { ProductCode = sub, DisplayName = dn, DisplayVersion = k.GetValue("DisplayVersion") as string, PerUser = h.PerUser });
                            }
                        }
                    }
                }
                catch { /* registry unreadable */ }
            }
            return found;
        }

        /// <summary>
        /// Returns null when the key does not exist or reading throws. Individual values may still
        /// be null.
        /// </summary>
        public static Registration ReadRegistration(InstallScope scope)
        {
            try
            {
                using (var k = UninstallRegistry.OpenUninstall(scope, false))
                {
                    if (k == null) return null;
                    return new Registration
                    {
                        Scope = scope,
                        Version = k.GetValue("DisplayVersion") as string,
                        BundlePath = k.GetValue("InstallLocation") as string,
                        SupportDir = k.GetValue("ELDERIX_SupportDir") as string
                    };
                }
            }
            catch { return null; }
        }
    }

    static class UninstallRegistry
    {
        /// <summary>
        /// AllUsers maps to HKLM in the 64-bit view, and CurrentUser to HKCU in the default view.
        /// In writable mode the key is created if missing. Read-only mode returns null when it is
        /// absent. The caller disposes the returned key.
        /// </summary>
        public static RegistryKey OpenUninstall(InstallScope scope, bool writable)
        {
            var hive = scope == InstallScope.AllUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
            var view = scope == InstallScope.AllUsers ? RegistryView.Registry64 : RegistryView.Default;
            const string sub = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Product.UninstallKeyName;
            var root = RegistryKey.OpenBaseKey(hive, view);
            return writable ? root.CreateSubKey(sub, true) : root.OpenSubKey(sub);
        }

        /// <summary>
        /// Uses the same hive and view mapping as OpenUninstall. A missing product key or missing
        /// Uninstall key is not an error. Opening Uninstall for writing throws if the process lacks
        /// write access to it, and that exception reaches the caller.
        /// </summary>
        public static void DeleteUninstall(InstallScope scope)
        {
            var hive = scope == InstallScope.AllUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
            var view = scope == InstallScope.AllUsers ? RegistryView.Registry64 : RegistryView.Default;
            using (var root = RegistryKey.OpenBaseKey(hive, view))
            using (var unin = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
            {
                if (unin != null) unin.DeleteSubKeyTree(Product.UninstallKeyName, false);
            }
        }
    }
}
