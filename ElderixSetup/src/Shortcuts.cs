/*
 * Creates a .lnk file by late-bound calls to the WScript.Shell COM object, setting the target, an
 * optional argument string, description and icon, then saving.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Elderix.Setup
{
    /// <summary>Creates Start menu shortcuts through Windows Script Host, so no extra library is needed.</summary>
    static class Shortcuts
    {
        /// <summary>
        /// Throws InvalidOperationException when the ProgID is not registered; the icon uses the
        /// "path,index" form, and both COM objects are released in finally blocks even when a call
        /// fails.
        /// </summary>
        public static void Create(string lnkPath, string target, string arguments, string description, string icon)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) throw new InvalidOperationException("Windows Script Host is not available");
            object shell = Activator.CreateInstance(t);
            try
            {
                object link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                try
                {
                    Type lt = link.GetType();
                    lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
                    if (!String.IsNullOrEmpty(arguments))
                        lt.InvokeMember("Arguments", BindingFlags.SetProperty, null, link, new object[] { arguments });
                    // Only executable targets get a working directory (their own folder); document
                    // targets such as an .html page get none.
                    if (target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link,
                            new object[] { Path.GetDirectoryName(target) });
                    lt.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { description });
                    lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { icon });
                    lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
                }
                finally { Marshal.FinalReleaseComObject(link); }
            }
            finally { Marshal.FinalReleaseComObject(shell); }
        }
    }
}
