/*
 * Runs sd sync for a file spec with root as its working folder, blocks until sd ends, and throws
 * when its exit code is anything but zero.
 */
using System;
using System.Diagnostics;

namespace Microsoft.SPOT.Automation.Common
{
    /// <summary>
    /// Runs the Source Depot client, sd, found on PATH.
    /// </summary>
    public static class SourceDepotExec
    {
        public static void Sync(string files, string root)
        {
            // files is appended to the command line as it stands, so several specs can be passed
            // separated by spaces.
            ProcessStartInfo start = new ProcessStartInfo("sd", "sync " + files);
            start.WorkingDirectory = root;
            start.UseShellExecute = false;
            using (Process sd = Process.Start(start))
            {
                sd.WaitForExit();
                if (sd.ExitCode != 0)
                {
                    throw new Exception(String.Format("sd sync {0} in {1} returned {2}", files, root, sd.ExitCode));
                }
            }
        }
    }
}
