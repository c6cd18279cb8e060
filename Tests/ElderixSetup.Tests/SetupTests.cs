/*
 * Runs the setup program's private Main by reflection, with the log and per-user folders sent to a
 * fresh temporary home, so installs, uninstalls, launches and the wizard act on throwaway folders
 * instead of the real profile. Smaller tests check option parsing, argument quoting, the
 * result-file format, the zip guard, folder replacement, bundle recognition and payload hashes.
 * xUnit makes a new instance for each test, so each test gets its own home, and Dispose deletes it
 * afterwards. Tests still share the per-user registry, which is why one test's registration could
 * be seen by another if they ran in parallel.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The jobs share the registry and the user's folders.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elderix.Setup.Tests
{
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// Nothing here creates this folder. Tests that write into it before setup runs create it
        /// themselves.
        /// </summary>
        private readonly string home = Path.Combine(Path.GetTempPath(), "elderix-setup-" + Path.GetRandomFileName());

        private string[] UserFolders(params string[] args)
        {
            // The given switches come first and the redirecting ones are appended.
            // UserFolders("/quiet") gives /quiet /log <home>\setup.log /userappdata <home>\roam
            // /userlocalappdata <home>\local /userprograms <home>\programs.
            return args.Concat(new[] { "/log", Path.Combine(home, "setup.log"), "/userappdata", Path.Combine(home, "roam"),
                "/userlocalappdata", Path.Combine(home, "local"), "/userprograms", Path.Combine(home, "programs") }).ToArray();
        }

        /// <summary>
        /// Runs Main as the program starts it; a message box it shows is closed after a while.
        /// </summary>
        private static int RunMain(params string[] args)
        {
            // The timer first fires after 2000 ms and then every 1000 ms, so a message box that
            // blocks Main gets closed. BeginInvoke runs Close on each form's own UI thread. ToList
            // takes a copy first, because closing forms changes OpenForms while it is being
            // enumerated.
            var closer = new System.Threading.Timer(_ =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.BeginInvoke(new Action(f.Close));
            }, null, 2000, 1000);
            // Main takes one string[] parameter, so args is wrapped in an object array. Without
            // that, Invoke would spread the strings as separate arguments. Disposing the timer in
            // finally stops it from closing forms that belong to later tests.
            try { return (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }); }
            finally { closer.Dispose(); }
        }

        public void Dispose()
        {
            // Failures are swallowed because a test may never have created home, or a file in it
            // may still be held open.
            try { Directory.Delete(home, true); } catch { }
        }

        [Fact]
        public void QuietCurrentUserInstallThenUninstallLeavesNothingBehind()
        {
            // /justme selects the current-user scope. The bundle should then land under the
            // redirected roam folder, the support files under local\Programs, and the registration
            // in the per-user registry.
            Assert.Equal(0, RunMain(UserFolders("/quiet", "/justme")));
            string bundle = Path.Combine(home, "roam", "Autodesk", "ApplicationPlugins", "ELDERIX.bundle");
            string support = Path.Combine(home, "local", "Programs", "Obvevio", "DWG Sheet Stream");
            Assert.True(File.Exists(Path.Combine(bundle, "PackageContents.xml")));
            Assert.True(File.Exists(Path.Combine(bundle, "Contents", "ELDERIX.Engines.bin")));
            Assert.True(File.Exists(Path.Combine(bundle, "Contents", "ELDERIX_UI.ps1")));
            Assert.True(File.Exists(Path.Combine(support, "ELDERIX.exe")));
            Assert.True(File.Exists(Path.Combine(support, "Help", "01-install.html")));
            Assert.Equal(bundle, Discovery.ReadRegistration(InstallScope.CurrentUser).BundlePath);
            Assert.Contains("INFO: Done.", File.ReadAllText(Path.Combine(home, "setup.log")));

            // A settings file is planted under roam\ELDERIX so the uninstall can be shown to
            // remove per-user settings as well.
            Directory.CreateDirectory(Path.Combine(home, "roam", "ELDERIX"));
            File.WriteAllText(Path.Combine(home, "roam", "ELDERIX", "preferences.json"), "{}");
            Assert.Equal(0, RunMain(UserFolders("/quiet", "/uninstall", "/justme")));
            Assert.False(Directory.Exists(bundle));
            Assert.False(Directory.Exists(Path.Combine(home, "local", "Programs", "Obvevio")));
            Assert.False(Directory.Exists(Path.Combine(home, "roam", "ELDERIX")));
            Assert.Null(Discovery.ReadRegistration(InstallScope.CurrentUser));
        }

        [Fact]
        public void ElevatedChildWritesItsResultFile()
        {
            string result = Path.Combine(home, "result.txt");
            Directory.CreateDirectory(home);
            // The all-users uninstall may fail without admin rights. The test only needs the
            // result file to carry the same exit code that Main returned, plus at least one
            // message.
            int code = RunMain(UserFolders("/uninstall", "/quiet", "/elevated", "/allusers", "/result", result));
            OperationResult r = OperationResult.LoadFrom(result);
            Assert.Equal(code, r.ExitCode);
            Assert.NotEmpty(r.Messages);
        }

        [Fact]
        public void LaunchWithoutABundleFails()
        {
            // None of the redirected folders holds a bundle, so launch must fail and write its
            // reason to the log.
            Assert.Equal(ExitCodes.Failed, RunMain(UserFolders("/launch")));
            Assert.Contains("Launch: no DWG Sheet Stream bundle found.", File.ReadAllText(Path.Combine(home, "setup.log")));
        }

        [Fact]
        public void WizardGoesFromWelcomeToReady()
        {
            // Paths is initialised from the folder switches alone, so the ready page shows the
            // redirected roam path. The form itself gets only /justme, which is why rbMe starts
            // checked.
            Paths.Init(SetupOptions.Parse(UserFolders()));
            using (var form = new WizardForm(SetupOptions.Parse(new[] { "/justme" })))
            {
                form.Show();
                // The controls are read from private fields by name, so renaming one of these
                // fields breaks the test at run time.
                Func<string, object> field = name => typeof(WizardForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                var next = (Button)field("btnNext");
                Assert.Equal("Welcome to DWG Sheet Stream 1.1.1", ((Label)field("headTitle")).Text);
                next.PerformClick();
                Assert.Equal("Installation type", ((Label)field("headTitle")).Text);
                Assert.True(((RadioButton)field("rbMe")).Checked);
                next.PerformClick();
                Assert.Equal("Ready to install", ((Label)field("headTitle")).Text);
                Assert.Equal("Install", next.Text);
                Assert.Contains(Path.Combine(home, "roam"), ((Label)field("readyTarget")).Text);
                // page counts from zero: welcome is 0, installation type is 1 and ready is 2.
                Assert.Equal(2, (int)field("page"));
            }
        }

        [Fact]
        public void OptionsParseSwitchesInAnyForm()
        {
            // Switches may start with /, - or -- and match in any case, and -U means uninstall. Of
            // /machine and /JustMe, the later one wins. /log takes the next token ("/quiet") as
            // its value even though it looks like a switch. /unknown does not make Parse throw. A
            // trailing /result with no value leaves ResultPath null.
            SetupOptions o = SetupOptions.Parse(new[] { "--Quiet", "-U", "/machine", "/JustMe", "/log", "/quiet", "/unknown", "/result" });
            Assert.True(o.Quiet && o.Uninstall);
            Assert.Equal(InstallScope.CurrentUser, o.Scope);
            Assert.Equal("/quiet", o.LogPath);
            Assert.Null(o.ResultPath);
            Assert.True(SetupOptions.Parse(new[] { "/run" }).Launch && SetupOptions.Parse(new[] { "/?" }).ShowHelp);
            Assert.Equal(InstallScope.Unspecified, SetupOptions.Parse(new string[0]).Scope);
        }

        [Fact]
        public void QuoteArgQuotesOnlyWhatNeedsIt()
        {
            // A plain word stays unquoted and null becomes an empty pair of quotes. In "C:\My
            // Dir\" the space forces quotes, and the trailing backslash is doubled so it cannot
            // escape the closing quote. For a\"b, the backslash before the quote is doubled and
            // the quote gets its own backslash, giving "a\\\"b".
            Assert.Equal("plain", Native.QuoteArg("plain"));
            Assert.Equal("\"\"", Native.QuoteArg(null));
            Assert.Equal("\"C:\\My Dir\\\\\"", Native.QuoteArg("C:\\My Dir\\"));
            Assert.Equal("\"a\\\\\\\"b\"", Native.QuoteArg("a\\\"b"));
        }

        [Fact]
        public void ResultFileRoundTrips()
        {
            Directory.CreateDirectory(home);
            string file = Path.Combine(home, "r.txt");
            var r = new OperationResult();
            // Each message takes one line, so the newline in "one\ntwo" comes back as a space. The
            // '|' inside "a|b" survives the round trip. Fail(4, ...) sets ExitCode to 4, and an
            // error message reads back with the "ERROR: " prefix.
            r.Info("one\ntwo");
            r.Fail(4, "a|b");
            r.SaveTo(file);
            OperationResult back = OperationResult.LoadFrom(file);
            Assert.Equal(4, back.ExitCode);
            Assert.Equal(new[] { "one two", "ERROR: a|b" }, back.Messages.Select(m => m.ToString()));
            // A file that has messages but no exit-code line loads with ExitCode 1.
            File.WriteAllText(file, "Info|no exit line\n");
            Assert.Equal(1, OperationResult.LoadFrom(file).ExitCode);
        }

        [Fact]
        public void ZipEntryEscapingItsFolderIsRefused()
        {
            var ms = new MemoryStream();
            // leaveOpen is true so ms stays usable after the archive is disposed. The valid entry
            // is written before "../escaped.txt", whose path resolves outside stage.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                using (var w = new StreamWriter(zip.CreateEntry("ok/file.txt").Open())) w.Write("x");
                zip.CreateEntry("../escaped.txt");
            }
            ms.Position = 0;
            string stage = Path.Combine(home, "stage");
            // Extraction throws when it reaches the escaping entry. The entry before it has
            // already been written, and nothing lands outside stage.
            Assert.Throws<InvalidDataException>(() => FileOps.ExtractZip(ms, stage));
            Assert.True(File.Exists(Path.Combine(stage, "ok", "file.txt")));
            Assert.False(File.Exists(Path.Combine(home, "escaped.txt")));
        }

        [Fact]
        public void FoldersAreReplacedAndStaleWorkFoldersCleared()
        {
            string target = Path.Combine(home, "ELDERIX.bundle"), stage = target + ".installing";
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "old.txt"), "old");
            Directory.CreateDirectory(stage);
            File.WriteAllText(Path.Combine(stage, "new.txt"), "new");
            // The old target is replaced entirely by the stage's contents. Neither the .installing
            // stage nor a .previous backup is left behind.
            FileOps.ReplaceFolder(stage, target);
            Assert.True(File.Exists(Path.Combine(target, "new.txt")));
            Assert.False(File.Exists(Path.Combine(target, "old.txt")));
            Assert.False(Directory.Exists(stage) || Directory.Exists(target + ".previous"));

            Directory.CreateDirectory(target + ".removing-1234");
            Directory.CreateDirectory(Path.Combine(home, "Other.bundle.installing"));
            // The .removing- folder derived from ELDERIX.bundle is deleted, while the .installing
            // folder of a different bundle name is kept.
            FileOps.RemoveStaleWorkFolders(home);
            Assert.False(Directory.Exists(target + ".removing-1234"));
            Assert.True(Directory.Exists(Path.Combine(home, "Other.bundle.installing")));
        }

        [Fact]
        public void BundlesAreRecognisedByManifestOrFiles()
        {
            string a = Path.Combine(home, "a.bundle"), b = Path.Combine(home, "b.bundle");
            Directory.CreateDirectory(a);
            // Bundle a is recognised by its manifest's upgrade code alone. Bundle b's manifest
            // lacks that code, and the UI script by itself is not enough. Adding the engines file
            // makes b recognised by its files.
            File.WriteAllText(Path.Combine(a, "PackageContents.xml"), "<ApplicationPackage UpgradeCode=\"{93229737-740C-4542-BA52-5E7E75A369A9}\" />");
            Assert.True(Discovery.IsElderixBundle(a));
            Directory.CreateDirectory(Path.Combine(b, "Contents"));
            File.WriteAllText(Path.Combine(b, "PackageContents.xml"), "<ApplicationPackage ProductCode=\"{00000000-0000-0000-0000-000000000000}\" />");
            File.WriteAllText(Path.Combine(b, "Contents", "ELDERIX_UI.ps1"), "");
            Assert.False(Discovery.IsElderixBundle(b));
            File.WriteAllText(Path.Combine(b, "Contents", "ELDERIX.Engines.bin"), "");
            Assert.True(Discovery.IsElderixBundle(b));
        }

        [Fact]
        public void PayloadCheckFailsOnAWrongHash()
        {
            // The lower-cased expected hash still matches, so the comparison ignores case. A wrong
            // hash gives false, and so does a missing resource; neither throws.
            Assert.True(Engine.VerifyResource("ELDERIX.Payload.zip", SetupInfo.PayloadSha256.ToLowerInvariant()));
            Assert.True(Engine.VerifyResource("ELDERIX.Help.zip", SetupInfo.HelpSha256));
            Assert.False(Engine.VerifyResource("ELDERIX.Payload.zip", SetupInfo.HelpSha256));
            Assert.False(Engine.VerifyResource("ELDERIX.Missing.zip", SetupInfo.HelpSha256));
        }
    }
}
