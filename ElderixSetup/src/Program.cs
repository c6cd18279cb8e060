/*
 * Setup entry point: it parses the switches, starts logging and path resolution, and clears
 * leftover temp folders before choosing a path. Run checks help first, then launch, then the
 * elevated child, uninstall and quiet install, and opens the wizard only when none of these
 * applies. An all-users job started without admin rights re-runs this same exe elevated through
 * RunAllUsersHelper. The child writes its OperationResult to a file that the parent reads back and
 * deletes. Folders that FileOps moved aside during the run are removed in Main's finally block,
 * whichever path was taken.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Elderix.Setup
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            SetupOptions opts = SetupOptions.Parse(args);
            // Log and Paths are set up before anything else, because the temp cleanup and every
            // branch of Run log and resolve folders through them.
            Log.Init(opts.LogPath);
            Paths.Init(opts);
            // Folders an earlier run moved in-use files into, and could not remove itself.
            foreach (string dir in Directory.GetDirectories(Path.GetTempPath(), "ELDERIX_Removed_*")) RemoveQuietly(dir);
            try
            {
                // The finally block below runs even if Run throws, so folders moved aside by this
                // run are always tried for removal. Failures are only logged.
                return Run(opts, args);
            }
            finally
            {
                foreach (string dir in FileOps.MovedAsideDirs) RemoveQuietly(dir);
            }
        }

        static int Run(SetupOptions opts, string[] args)
        {
            // Help is checked before every other switch, so /help shows the list and exits with
            // success whatever else is given.
            if (opts.ShowHelp)
            {
                MessageBox.Show("ELDERIX.exe [switches]\n\n" +
                    "/quiet (/silent, /q, /s)\tinstall or uninstall without the wizard\n" +
                    "/uninstall (/u)\tremove DWG Sheet Stream\n" +
                    "/allusers (/machine)\tfor every user of this computer\n" +
                    "/justme (/currentuser, /user)\tfor the current user only\n" +
                    "/log <file>\twrite the log to this file\n" +
                    "/launch (/run)\topen the DWG Sheet Stream window\n" +
                    "/userappdata, /userlocalappdata, /userprograms <folder>\tthe user's folders\n" +
                    "/help (/?, /h)\tthis list\n" +
                    "/elevated, /result <file>, /fromtemp\tused by setup itself", Product.Name + " Setup");
                return ExitCodes.Success;
            }
            // A run with no arguments from either scope's support folder counts as the installed
            // copy and opens the window instead of setup.
            bool installedCopy = args.Length == 0 && new[] { InstallScope.AllUsers, InstallScope.CurrentUser }
                .Any(s => Paths.Same(Path.GetDirectoryName(Application.ExecutablePath), Paths.SupportDir(s)));
            if (opts.Launch || installedCopy) return Launch();

            OperationResult r;
            // The elevated child always works on all users and ignores opts.Scope. It saves its
            // result for the parent that started it before returning the same exit code.
            if (opts.Elevated)
            {
                r = opts.Uninstall ? Engine.Uninstall(InstallScope.AllUsers, null) : Engine.Install(InstallScope.AllUsers, null, false);
                if (!string.IsNullOrEmpty(opts.ResultPath)) r.SaveTo(opts.ResultPath);
                return r.ExitCode;
            }
            if (opts.Uninstall)
            {
                // Without /allusers or /justme, the scope of the existing registration is used.
                InstallScope scope = opts.Scope != InstallScope.Unspecified ? opts.Scope : DefaultScope();
                // An all-users uninstall without admin rights goes to the elevated child. Any
                // other uninstall runs in this process.
                r = scope == InstallScope.AllUsers && !Native.IsElevated() ? RunAllUsersHelper(opts, true, IntPtr.Zero) : Engine.Uninstall(scope, null);
                // User settings are removed on the calling user's side, whatever the uninstall
                // result.
                Engine.RemoveUserSettings(r);
                if (!opts.Quiet)
                    MessageBox.Show(string.Join("\n", r.Messages.Select(m => m.ToString())), Product.Name + " Setup",
                        MessageBoxButtons.OK, r.ExitCode == ExitCodes.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                return r.ExitCode;
            }
            if (opts.Quiet)
            {
                InstallScope scope = opts.Scope != InstallScope.Unspecified ? opts.Scope : DefaultScope();
                if (scope == InstallScope.AllUsers && !Native.IsElevated())
                {
                    r = RunAllUsersHelper(opts, false, IntPtr.Zero);
                    // After a successful elevated install, the unelevated side cleans up the
                    // current user's side.
                    if (r.ExitCode == ExitCodes.Success) Engine.CleanUpUserSide(r);
                }
                else r = Engine.Install(scope, null, true);
                return r.ExitCode;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The wizard's own exit code becomes the process exit code once its window closes.
            using (var form = new WizardForm(opts))
            {
                Application.Run(form);
                return form.ExitCode;
            }
        }

        /// <summary>
        /// Opens the DWG Sheet Stream window from the first bundle found, as the plug-in does.
        /// </summary>
        static int Launch()
        {
            // Only the first bundle found is used. Without one, or without the script inside it,
            // the launch fails with a message.
            FoundBundle bundle = Discovery.FindElderixBundles().FirstOrDefault();
            string script = bundle != null ? Path.Combine(bundle.Path, "Contents", "ELDERIX_UI.ps1") : null;
            if (script == null || !File.Exists(script))
            {
                Log.Write("Launch: no DWG Sheet Stream bundle found.");
                MessageBox.Show("DWG Sheet Stream is not installed. Run setup to install it.", Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return ExitCodes.Failed;
            }
            AcadProduct acad = Discovery.FindAutoCad().FirstOrDefault();
            // The ProgId's version comes from the first detected installation and falls back to 26
            // when none is found or it has no ReleaseVersion.
            int major = acad != null && acad.ReleaseVersion != null ? acad.ReleaseVersion.Major : 26;
            string powershell = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows", @"System32\WindowsPowerShell\v1.0\powershell.exe");
            // If the system copy is missing, the bare name is left for the process start to look
            // up.
            if (!File.Exists(powershell)) powershell = "powershell.exe";
            try
            {
                // Returns as soon as the process starts and does not wait for it. A start failure
                // reaches the catch below.
                Process.Start(new ProcessStartInfo
                {
                    FileName = powershell,
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -STA -WindowStyle Hidden -File \"" + script + "\" -AcadProgId AutoCAD.Application." + major,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                return ExitCodes.Success;
            }
            catch (Exception ex)
            {
                Log.Write("Launch failed: " + ex.Message);
                MessageBox.Show("DWG Sheet Stream could not be started: " + ex.Message, Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return ExitCodes.Failed;
            }
        }

        /// <summary>
        /// The scope of an existing installation, all users first, else all users, the
        /// recommended choice.
        /// </summary>
        public static InstallScope DefaultScope()
        {
            // Trace: an all-users registration gives AllUsers. If there is none, a current-user
            // registration gives CurrentUser. If neither exists, the result is AllUsers.
            if (Discovery.ReadRegistration(InstallScope.AllUsers) != null) return InstallScope.AllUsers;
            if (Discovery.ReadRegistration(InstallScope.CurrentUser) != null) return InstallScope.CurrentUser;
            return InstallScope.AllUsers;
        }

        /// <summary>
        /// Runs this setup elevated for an all-users install or uninstall, passing on the original
        /// user's folders, and reads back the result the child wrote.
        /// </summary>
        public static OperationResult RunAllUsersHelper(SetupOptions opts, bool uninstall, IntPtr owner)
        {
            // This sets the caller's opts.ResultPath to a temp file that GetTempFileName creates
            // empty, so a zero length afterwards means the child wrote no result.
            opts.ResultPath = Path.GetTempFileName();
            var args = new StringBuilder(opts.BuildElevatedArgs(uninstall));
            args.Append(" /userappdata ").Append(Native.QuoteArg(Paths.UserAppData));
            args.Append(" /userlocalappdata ").Append(Native.QuoteArg(Paths.UserLocalAppData));
            args.Append(" /userprograms ").Append(Native.QuoteArg(Paths.UserPrograms));
            // This blocks until the elevated child exits. Its exit code is used only when no
            // result file was written.
            int code = Native.RunElevatedAndWait(Application.ExecutablePath, args.ToString(), owner);
            try
            {
                var info = new FileInfo(opts.ResultPath);
                if (info.Exists && info.Length > 0) return OperationResult.LoadFrom(opts.ResultPath);
                var r = new OperationResult();
                // A child that reported Success but wrote nothing is turned into Failed. For
                // example, ElevationRefused keeps its own code and gets the permission message,
                // and any other code is reported as it is.
                r.Fail(code == ExitCodes.Success ? ExitCodes.Failed : code, code == ExitCodes.ElevationRefused
                    ? "Administrator permission was not given."
                    : "The administrator part of setup ended without a result (code " + code + ").");
                return r;
            }
            finally
            {
                // The result file is always deleted, and a failure to delete it is ignored.
                try { File.Delete(opts.ResultPath); } catch { }
            }
        }

        static void RemoveQuietly(string dir)
        {
            // Never throws: a folder that cannot be removed is only logged.
            try { FileOps.DeleteTree(dir); } catch (Exception ex) { Log.Write("Could not remove " + dir + ": " + ex.Message); }
        }
    }
}
