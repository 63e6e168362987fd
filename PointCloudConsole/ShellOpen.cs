using System;
using System.Diagnostics;

namespace PointCloudConsole
{
    /// <summary>
    /// Mono 6.8 on Linux never reaches xdg-open when it shell-executes a document, folder or URL
    /// (mono/mono#19836: the first, failed direct start leaves its result false); elsewhere the shell is used as asked.
    /// </summary>
    internal static class ShellOpen
    {
        internal static ProcessStartInfo Fix(ProcessStartInfo startInfo)
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix || !startInfo.UseShellExecute) return startInfo;
            return new ProcessStartInfo("xdg-open", "\"" + startInfo.FileName.Replace("\"", "\\\"") + "\"") { UseShellExecute = false };
        }
    }
}
