/*
 * Adds a launcher entry to the AutoCAD quick access toolbar and application menu, and starts an
 * external PowerShell UI script. Initialize attaches ribbon, workspace and document event
 * handlers, and each of them calls RequestEnsure. RequestEnsure subscribes to Application.Idle,
 * and every Idle pass runs EnsureZeroDocButtons until both entries exist or a retry cap is
 * reached. Static flags coordinate the passes with termination, reentrancy and a permanent
 * application-menu failure. The ELDERIX command and the elderix-launch LISP function call
 * LaunchUi, which locates the bundle's Contents folder and starts PowerShell either through
 * StartupSplash or directly.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Autodesk.Windows.ToolBars;
using System.Windows;
using System.Windows.Media.Imaging;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Elderix.ZeroDoc
{
    /// <summary>
    /// External application for AutoCAD: loads when a .bundle exists in ApplicationPlugins.
    /// </summary>
    public sealed class ElderixPlugin : IExtensionApplication
    {
        /// <summary>
        /// Icons are cached for the life of the process. Each stays null until LoadBitmap finds its
        /// file, and EnsureIconsLoaded retries only the ones that are still null.
        /// </summary>
        private static BitmapImage _img16;
        private static BitmapImage _img32;

        /// <summary>
        /// Records whether OnApplicationIdle is attached, so RequestEnsure and StopIdle never add
        /// or remove the handler twice.
        /// </summary>
        private static bool _idleSubscribed;
        /// <summary>
        /// Reentrancy flag, set while EnsureZeroDocButtons runs. It stops a nested Idle pass and
        /// ribbon ItemInitialized events raised during the pass from requesting more work.
        /// </summary>
        private static bool _ensuring;
        /// <summary>
        /// Set once in Terminate and never cleared. After that RequestEnsure does nothing and the
        /// next Idle pass unsubscribes.
        /// </summary>
        private static bool _terminated;
        /// <summary>
        /// Counts Idle passes that ended without success since the last RequestEnsure, which resets
        /// it to zero.
        /// </summary>
        private static int _idleRetries;
        /// <summary>
        /// Set when inserting into the application menu throws. Nothing in this class clears it, so
        /// every later pass skips the menu and reports only the toolbar result.
        /// </summary>
        private static bool _appMenuFailed;
        /// <summary>
        /// After 600 unsuccessful passes, polling stops until another event calls RequestEnsure.
        /// </summary>
        private const int MaxIdleRetries = 600;

        /// <summary>
        /// A single handler instance is assigned to both the toolbar button and the
        /// application-menu item.
        /// </summary>
        private static readonly ElderixLaunchCommand SharedCommand = new ElderixLaunchCommand();

        public void Initialize()
        {
            try
            {
                // If this call throws, the catch below skips AttachUiHooks, so no event is
                // attached and no entries are added.
                AntiReverseEngineeringGuard.EnforceGuard();
                AttachUiHooks();
            }
            catch
            {
                // Bundle load must never throw into AutoCAD/host.
            }
        }

        /// <summary>
        /// The flag is set before cleanup, so an Idle event raised meanwhile unsubscribes instead
        /// of building entries.
        /// </summary>
        public void Terminate()
        {
            try
            {
                _terminated = true;
                StartupSplash.Close();
                DetachUiHooks();
            }
            catch
            {
                // Best effort cleanup.
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AttachUiHooks()
        {
            // Ribbon + workspace lifecycle events
            ComponentManager.ItemInitialized += OnComponentItemInitialized;
            // Only a WSCURRENT change is acted on, so a workspace switch triggers a new ensure
            // pass.
            Application.SystemVariableChanged += OnSystemVariableChanged;

            // Active document availability for QAT / app-menu targets
            var docs = Application.DocumentManager;
            // A null document manager only skips the document events; the first ensure request
            // below still runs.
            if (docs != null)
            {
                docs.DocumentCreated += OnDocumentCollectionChanged;
                docs.DocumentDestroyed += OnDocumentDestroyed;
                docs.DocumentBecameCurrent += OnDocumentCollectionChanged;
            }

            // Entry creation is deferred to the next Idle event instead of running inside
            // Initialize.
            RequestEnsure();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DetachUiHooks()
        {
            // Each removal has its own try block, so one failure does not stop the remaining
            // removals.
            try { ComponentManager.ItemInitialized -= OnComponentItemInitialized; } catch { }
            StopIdle();

            try { Application.SystemVariableChanged -= OnSystemVariableChanged; } catch { }

            try
            {
                var docs = Application.DocumentManager;
                if (docs != null)
                {
                    docs.DocumentCreated -= OnDocumentCollectionChanged;
                    docs.DocumentDestroyed -= OnDocumentDestroyed;
                    docs.DocumentBecameCurrent -= OnDocumentCollectionChanged;
                }
            }
            catch { }
        }

        /// <summary>
        /// Every trigger goes through here. The retry count is reset even when already subscribed,
        /// so each new event allows up to another 600 passes, while the subscription itself is
        /// added at most once.
        /// </summary>
        private static void RequestEnsure()
        {
            try
            {
                if (_terminated) return;
                _idleRetries = 0;
                if (_idleSubscribed) return;
                Application.Idle += OnApplicationIdle;
                _idleSubscribed = true;
            }
            catch
            {
                // Best effort.
            }
        }

        /// <summary>
        /// Does nothing when not subscribed, so it can be called repeatedly from DetachUiHooks and
        /// from the Idle handler.
        /// </summary>
        private static void StopIdle()
        {
            try
            {
                if (!_idleSubscribed) return;
                Application.Idle -= OnApplicationIdle;
                _idleSubscribed = false;
            }
            catch
            {
                // Best effort.
            }
        }

        /// <summary>
        /// Runs one ensure attempt per Idle event. For example, if the toolbar succeeds but the
        /// menu keeps failing without throwing, each pass returns false and _idleRetries climbs to
        /// 600, where polling stops. Once _appMenuFailed is set, the toolbar result alone can end
        /// polling.
        /// </summary>
        private static void OnApplicationIdle(object sender, EventArgs e)
        {
            try
            {
                if (_terminated)
                {
                    StopIdle();
                    return;
                }
                if (_ensuring) return;
                _ensuring = true;
                try
                {
                    // Returns true when both ribbon AND app-menu entries are present.
                    // Stays subscribed until both succeed (or iteration cap).
                    var ribbonOk = EnsureZeroDocButtons();
                    // Because of short-circuiting, the counter is only incremented when the pass
                    // failed, so a successful pass does not consume a retry.
                    if (ribbonOk || (++_idleRetries) >= MaxIdleRetries)
                        StopIdle();
                }
                finally
                {
                    _ensuring = false;
                }
            }
            catch
            {
                // Any unexpected exception ends polling for now. A later ribbon, workspace or
                // document event subscribes again.
                StopIdle();
            }
        }

        private static void OnComponentItemInitialized(object sender, RibbonItemEventArgs e)
        {
            // Events raised while a pass is adding items are ignored, so the pass does not reset
            // its own retry count.
            if (_ensuring) return;
            RequestEnsure();
        }

        private static void OnSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
        {
            try
            {
                // The name is compared without regard to case. Every other system variable is
                // ignored.
                if (e != null && string.Equals(e.Name, "WSCURRENT", StringComparison.OrdinalIgnoreCase))
                    RequestEnsure();
            }
            catch
            {
                // Best effort.
            }
        }

        /// <summary>
        /// Shared by the DocumentCreated and DocumentBecameCurrent events.
        /// </summary>
        private static void OnDocumentCollectionChanged(object sender, DocumentCollectionEventArgs e)
        {
            RequestEnsure();
        }

        private static void OnDocumentDestroyed(object sender, DocumentDestroyedEventArgs e)
        {
            RequestEnsure();
        }
        /// <summary>
        /// Returns at once when both icons are cached. A null or empty folder leaves them null for
        /// a later attempt. The entry code fills only null images, so an icon loaded on a later
        /// pass still reaches an existing entry.
        /// </summary>
        private static void EnsureIconsLoaded(string dir)
        {
            if (_img16 != null && _img32 != null) return;
            if (string.IsNullOrEmpty(dir)) return;
            // Retry any icon that is still null. On a cold first launch the
            // ApplicationPlugins Contents path is not always ready when the
            // plugin initializes, so images could load as null and then be
            // frozen on the toolbar button / app-menu tile.
            if (_img16 == null) _img16 = LoadBitmap(dir, "elderix_16.png");
            if (_img32 == null) _img32 = LoadBitmap(dir, "elderix_32.png");
        }

        /// <summary>
        /// Prefers help.html in the Contents folder. A missing folder, a missing file or any
        /// exception falls back to the fixed web address.
        /// </summary>
        private static Uri GetHelpUri(string dir)
        {
            try
            {
                if (!string.IsNullOrEmpty(dir))
                {
                    string localHelp = Path.Combine(dir, "help.html");
                    if (File.Exists(localHelp))
                        return new Uri(localHelp, UriKind.Absolute);
                }
            }
            catch { }

            return new Uri("https://vendor.example/sheetstream", UriKind.Absolute);
        }

        /// <summary>
        /// Finds each entry by Id, ignoring case, and reuses it, otherwise creates it, so repeated
        /// passes add no duplicates. It returns true only when both entries are in place in this
        /// pass. Once _appMenuFailed is set, it returns the toolbar result alone.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool EnsureZeroDocButtons()
        {
            bool okRibbon = false;
            bool okAppMenu = false;
            Uri helpUri = null;

            try
            {
                string dir = FindBundleContents();
                EnsureIconsLoaded(dir);
                helpUri = GetHelpUri(dir);
            }
            catch
            {
                // Best effort icon and help resolution.
            }

            // Covers an exception from FindBundleContents or EnsureIconsLoaded before GetHelpUri
            // ran, so both tooltips always get a help source.
            if (helpUri == null)
                helpUri = new Uri("https://vendor.example/sheetstream", UriKind.Absolute);

            try
            {
                QuickAccessToolBarSource qat = ComponentManager.QuickAccessToolBar;
                // A toolbar or item list that is not ready yet leaves okRibbon false, so the Idle
                // loop tries again.
                if (qat != null && qat.Items != null)
                {
                    RibbonItem btn = null;
                    // The first item with the matching Id is used.
                    foreach (RibbonItem item in qat.Items)
                    {
                        if (item != null && string.Equals(item.Id, "ID_ELDERIX_QAT_BTN", StringComparison.OrdinalIgnoreCase))
                        {
                            btn = item;
                            break;
                        }
                    }

                    if (btn == null)
                    {
                        RibbonButton b = new RibbonButton();
                        b.Id = "ID_ELDERIX_QAT_BTN";
                        b.Name = "DWG Sheet Stream";
                        b.Text = "DWG Sheet Stream";
                        b.ShowImage = true;
                        b.ShowText = false;
                        // Each size falls back to the other, so one icon file serves both sizes.
                        // With neither file loaded the image stays null until a later pass fills
                        // it.
                        b.Image = _img16 ?? _img32;
                        b.LargeImage = _img32 ?? _img16;
                        b.IsEnabled = true;
                        b.IsVisible = true;
                        b.CommandHandler = SharedCommand;
                        b.ToolTip = new RibbonToolTip
                        {
                            Title = "DWG Sheet Stream (ELDERIX)",
                            Content = "Batch convert PDF drawings to DWG. Works from the Start tab even without an open drawing.",
                            Command = "ELDERIX",
                            IsHelpEnabled = true,
                            HelpSource = helpUri,
                            HelpTopic = "ELDERIX"
                        };
                        // The new button is appended at the end of the toolbar items.
                        qat.Items.Add(b);
                    }
                    else
                    {
                        // An existing button is reused: its enabled and visible flags are restored,
                        // and icons that a later pass loaded are assigned.
                        if (!btn.IsEnabled) btn.IsEnabled = true;
                        if (!btn.IsVisible) btn.IsVisible = true;
                        if (btn.Image == null) btn.Image = _img16 ?? _img32;
                        if (btn.LargeImage == null) btn.LargeImage = _img32 ?? _img16;
                    }
                    // Success means the button exists, whether it was created or reused in this
                    // pass.
                    okRibbon = true;
                }
            }
            catch
            {
                // Ribbon construction can fail transiently during startup.
            }

            // After a failed menu insert the menu is never touched again, so the toolbar result
            // decides whether polling stops.
            if (_appMenuFailed) return okRibbon;

            try
            {
                ApplicationMenu appMenu = ComponentManager.ApplicationMenu;
                // A menu that is not ready leaves okAppMenu false, and the next Idle pass retries.
                if (appMenu != null && appMenu.MenuContent != null && appMenu.MenuContent.Items != null)
                {
                    RibbonItem found = null;
                    foreach (RibbonItem item in appMenu.MenuContent.Items)
                    {
                        if (item != null && string.Equals(item.Id, "ID_ELDERIX_APPMENU_BTN", StringComparison.OrdinalIgnoreCase))
                        {
                            found = item;
                            break;
                        }
                    }

                    if (found == null)
                    {
                        ApplicationMenuItem appBtn = new ApplicationMenuItem();
                        appBtn.Id = "ID_ELDERIX_APPMENU_BTN";
                        appBtn.Name = "DWG Sheet Stream";
                        appBtn.Text = "DWG Sheet Stream";
                        appBtn.ShowImage = true;
                        appBtn.ShowText = true;
                        appBtn.Image = _img16 ?? _img32;
                        appBtn.LargeImage = _img32 ?? _img16;
                        appBtn.IsEnabled = true;
                        appBtn.IsVisible = true;
                        appBtn.CommandHandler = SharedCommand;
                        appBtn.ToolTip = new RibbonToolTip
                        {
                            Title = "DWG Sheet Stream (ELDERIX)",
                            Content = "Batch convert PDF drawings to DWG (works with or without an open DWG).",
                            Command = "ELDERIX",
                            IsHelpEnabled = true,
                            HelpSource = helpUri,
                            HelpTopic = "ELDERIX"
                        };
                        try
                        {
                            // Index 0 places the item first in the application menu content.
                            appMenu.MenuContent.Items.Insert(0, appBtn);
                        }
                        catch
                        {
                            // This failure is permanent for the session, and the pass returns the
                            // toolbar result at once.
                            _appMenuFailed = true;
                            return okRibbon;
                        }
                    }
                    else
                    {
                        if (!found.IsEnabled) found.IsEnabled = true;
                        if (!found.IsVisible) found.IsVisible = true;
                        if (found.Image == null) found.Image = _img16 ?? _img32;
                        if (found.LargeImage == null) found.LargeImage = _img32 ?? _img16;
                    }
                    okAppMenu = true;
                }
            }
            catch
            {
                // Application menu can fail transiently; retried on next Idle.
            }

            return okRibbon && okAppMenu;
        }

        /// <summary>
        /// Returns null for an empty folder, a missing file or any decode error. OnLoad reads the
        /// whole image during EndInit, and Freeze makes the bitmap read-only so it can be used from
        /// other threads.
        /// </summary>
        private static BitmapImage LoadBitmap(string dir, string fileName)
        {
            try
            {
                if (string.IsNullOrEmpty(dir)) return null;
                string path = Path.Combine(dir, fileName);
                if (!File.Exists(path)) return null;

                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                bi.UriSource = new Uri(path, UriKind.Absolute);
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The Session flag runs the command in application context rather than in a document, so
        /// it also works without an open drawing.
        /// </summary>
        [CommandMethod("ELDERIX", CommandFlags.Session)]
        public static void RunElderixCommand()
        {
            LaunchUi();
        }

        /// <summary>
        /// The LISP arguments are ignored, and the function returns nil.
        /// </summary>
        [LispFunction("elderix-launch")]
        public static object LaunchFromLisp(ResultBuffer args)
        {
            LaunchUi();
            return null;
        }

        /// <summary>
        /// Returns a string such as "qat=1;appmenu=0;appmenufailed=0". The loops do not break on a
        /// match, so the last item with the Id decides the result. The menu entry must also be an
        /// ApplicationMenuItem to count.
        /// </summary>
        [LispFunction("elderix-status")]
        public static object StatusFromLisp(ResultBuffer args)
        {
            bool qatOk = false;
            bool appOk = false;

            try
            {
                QuickAccessToolBarSource qat = ComponentManager.QuickAccessToolBar;
                if (qat != null && qat.Items != null)
                {
                    foreach (RibbonItem item in qat.Items)
                    {
                        if (item != null && string.Equals(item.Id, "ID_ELDERIX_QAT_BTN", StringComparison.OrdinalIgnoreCase))
                            qatOk = item.IsVisible && item.IsEnabled;
                    }
                }
            }
            catch
            {
                // Status is advisory only.
            }

            try
            {
                ApplicationMenu appMenu = ComponentManager.ApplicationMenu;
                if (appMenu != null && appMenu.MenuContent != null && appMenu.MenuContent.Items != null)
                {
                    foreach (RibbonItem item in appMenu.MenuContent.Items)
                    {
                        if (item != null && string.Equals(item.Id, "ID_ELDERIX_APPMENU_BTN", StringComparison.OrdinalIgnoreCase))
                            appOk = item.IsVisible && item.IsEnabled && item is ApplicationMenuItem;
                    }
                }
            }
            catch
            {
                // Status is advisory only.
            }

            return "qat=" + (qatOk ? "1" : "0")
                + ";appmenu=" + (appOk ? "1" : "0")
                + ";appmenufailed=" + (_appMenuFailed ? "1" : "0");
        }

        public static void LaunchUi()
        {
            try
            {
                // Returns silently while the splash reports it is busy, so repeated clicks do not
                // start a second launch.
                if (StartupSplash.IsBusy)
                    return;

                try
                {
                    Document doc = Application.DocumentManager?.MdiActiveDocument;
                    if (doc != null)
                        doc.Editor?.WriteMessage("\nLaunching DWG Sheet Stream (ELDERIX)...\n");
                }
                catch
                {
                    // Command-line transparency is useful but must never block launch.
                }

                string scriptPath = FindUiScript();
                // A path from ELDERIX_DEV_UI or a bundle lookup can still be missing here, so this
                // check shows the alert instead of starting a process with a bad script path.
                if (string.IsNullOrEmpty(scriptPath) || !File.Exists(scriptPath))
                {
                    Application.ShowAlertDialog("Error: Could not find ELDERIX_UI.ps1.\nReinstall DWG Sheet Stream from the Autodesk App Store.");
                    return;
                }

                // 25 is used when the version cannot be read. With major 25 the script receives
                // "-AcadProgId AutoCAD.Application.25".
                int major = 25;
                try
                {
                    major = Application.Version.Major;
                }
                catch
                {
                    // Default to AutoCAD 2026 family.
                }

                string progId = "AutoCAD.Application." + major.ToString();
                // Builds the full path from SystemRoot, and falls back to the bare name, which is
                // resolved through the search path, when that file is absent.
                string powershell = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows", @"System32\WindowsPowerShell\v1.0\powershell.exe");
                if (!File.Exists(powershell))
                    powershell = "powershell.exe";

                // The script path is wrapped in quotes so that paths with spaces survive. -STA
                // runs the script in a single-threaded apartment, and the window settings keep the
                // PowerShell console hidden.
                var psi = new ProcessStartInfo
                {
                    FileName = powershell,
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -STA -WindowStyle Hidden -File \"" + scriptPath + "\" -AcadProgId " + progId,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                try
                {
                    // The icons may still be null if no Idle pass has loaded them yet.
                    EnsureIconsLoaded(FindBundleContents());
                }
                catch
                {
                    // Missing icons are tolerated.
                }

                // The splash receives the start action and an error callback. A false return leads
                // to starting the same process directly below. Dispose releases only the Process
                // handle; the started PowerShell keeps running.
                if (!StartupSplash.Show(
                    _img32 ?? _img16,
                    () => Process.Start(psi)?.Dispose(),
                    ex =>
                    {
                        try
                        {
                            Application.ShowAlertDialog("DWG Sheet Stream error: " + ex.Message);
                        }
                        catch
                        {
                            // Never throw from the error callback.
                        }
                    }))
                {
                    Process.Start(psi)?.Dispose();
                }

                try
                {
                    Document doc = Application.DocumentManager?.MdiActiveDocument;
                    if (doc != null)
                        doc.Editor?.WriteMessage("\nDWG Sheet Stream window is opening.\n");
                }
                catch
                {
                    // UI launch has already succeeded by this point.
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Application.ShowAlertDialog("DWG Sheet Stream error: " + ex.Message);
                }
                catch
                {
                    // Never throw from command launcher.
                }
            }
        }

        /// <summary>
        /// Looks first next to the loaded assembly, which must contain ELDERIX_UI.ps1. It then
        /// scans ApplicationPlugins under roaming application data, program data and program files,
        /// in that order. A bundle's Contents qualifies only if it has the script plus one of the
        /// two companion files. It returns the first match, or null.
        /// </summary>
        private static string FindBundleContents()
        {
            try
            {
                string here = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(here) && File.Exists(Path.Combine(here, "ELDERIX_UI.ps1")))
                    return here;
            }
            catch
            {
                // Fall through to standard bundle locations.
            }

            string[] roots =
            {
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
            };

            foreach (string root in roots)
            {
                if (string.IsNullOrEmpty(root)) continue;
                string plugs = Path.Combine(root, "Autodesk", "ApplicationPlugins");
                if (!Directory.Exists(plugs)) continue;
                try
                {
                    foreach (string bundle in Directory.GetDirectories(plugs, "*.bundle"))
                    {
                        string contents = Path.Combine(bundle, "Contents");
                        if (!File.Exists(Path.Combine(contents, "ELDERIX_UI.ps1"))) continue;
                        if (File.Exists(Path.Combine(contents, "ELDERIX.Engines.bin")) ||
                            File.Exists(Path.Combine(contents, "ELDERIX.fas")))
                            return contents;
                    }
                }
                catch
                {
                    // Ignore inaccessible machine-wide folders.
                }
            }

            return null;
        }

        private static string FindUiScript()
        {
            string contents = FindBundleContents();
            if (!string.IsNullOrEmpty(contents))
            {
                string script = Path.Combine(contents, "ELDERIX_UI.ps1");
                if (File.Exists(script)) return script;
            }

            string dev = Environment.GetEnvironmentVariable("ELDERIX_DEV_UI");
            if (!string.IsNullOrEmpty(dev))
            {
                dev = dev.Trim().Trim('"');
                if (Path.IsPathRooted(dev) && File.Exists(dev)) return dev;
            }
            return null;
        }
    }
}
