using System;
using System.Diagnostics;

namespace DrasaTra
{
    /// <summary>
    /// A failure the player can act on; its message is shown as it is, so it is always written in
    /// Portuguese.
    /// </summary>
    internal sealed class LauncherException : Exception
    {
        public LauncherException(string message) : base(message)
        {
        }
    }

    internal static class AppPaths
    {
        /// <summary>
        /// Full path of the running launcher.exe. Read from the process, not the entry assembly,
        /// which is null under a test host.
        /// </summary>
        public static readonly string ExecutablePath = Process.GetCurrentProcess().MainModule.FileName;
    }
}
