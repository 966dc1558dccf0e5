using System;
using System.Diagnostics;
using System.IO;

namespace ServiceController
{
    /// <summary>
    /// Installs a new build of the service from a drop folder and restarts the service.
    /// </summary>
    static class ServiceUpdate
    {
        public static void Update(string drop)
        {
            Install(drop, Path.GetDirectoryName(typeof(ServiceUpdate).Assembly.Location));

            // The service runs under mono-service, whose command line Environment.CommandLine holds.
            // Once this process has ended, a shell removes the lock file that mono-service leaves
            // behind on Exit (given by -l:, or its default) and starts the service again.
            string lockFile = "/tmp/" + Path.GetFileName(typeof(ServiceUpdate).Assembly.Location) + ".lock";
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                if (arg.StartsWith("-l:"))
                {
                    lockFile = arg.Substring(3);
                }
            }
            ProcessStartInfo start = new ProcessStartInfo("/bin/sh", String.Format(
                "-c \"while kill -0 {0} 2>/dev/null; do sleep 1; done; rm -f '{1}'; exec mono {2}\"",
                Process.GetCurrentProcess().Id, lockFile, Environment.CommandLine));
            start.UseShellExecute = false;
            Process.Start(start);
            // mono-service's Stop only runs OnStop, so the process ends here, before OnUpdate
            // resumes the saved queue.
            MFServiceController.Instance.Stop();
            Environment.Exit(0);
        }

        /// <summary>
        /// Each file of the drop takes the place of the folder's file of that name, which moves
        /// into the folder's OldInstall, cleared first of an earlier update's files.
        /// </summary>
        public static void Install(string drop, string folder)
        {
            string oldInstall = Path.Combine(folder, "OldInstall");
            if (Directory.Exists(oldInstall))
            {
                Directory.Delete(oldInstall, true);
            }
            Directory.CreateDirectory(oldInstall);

            foreach (string file in Directory.GetFiles(drop))
            {
                string target = Path.Combine(folder, Path.GetFileName(file));
                if (File.Exists(target))
                {
                    File.Move(target, Path.Combine(oldInstall, Path.GetFileName(file)));
                }
                File.Copy(file, target);
            }
        }
    }
}
