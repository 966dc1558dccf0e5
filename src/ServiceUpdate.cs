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

            // The service runs under mono-service, whose command line Environment.CommandLine holds;
            // a shell starts it again once this process has ended and released its lock file.
            ProcessStartInfo start = new ProcessStartInfo("/bin/sh", String.Format(
                "-c \"while kill -0 {0} 2>/dev/null; do sleep 1; done; exec mono {1}\"",
                Process.GetCurrentProcess().Id, Environment.CommandLine));
            start.UseShellExecute = false;
            Process.Start(start);
            MFServiceController.Instance.Stop();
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
