using System;
using System.Diagnostics;

namespace Elderix.ZeroDoc
{
    internal static class AntiReverseEngineeringGuard
    {
        /// <summary>
        /// Throws when a managed debugger is attached; Initialize then skips the UI hooks.
        /// </summary>
        public static void EnforceGuard()
        {
            if (Debugger.IsAttached)
                throw new InvalidOperationException("DWG Sheet Stream does not run under a debugger.");
        }
    }
}
