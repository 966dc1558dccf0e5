using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Microsoft.SPOT.Automation.Common
{
    /// <summary>
    /// Builds a project with the machine's MSBuild, here xbuild from Mono.
    /// </summary>
    public class MSBuildProcess
    {
        public string Project { get; set; }
        /// <summary>
        /// The Visual Studio version whose tools build the project: "2010" is tools version 4.0.
        /// </summary>
        public string TargetVisualStudio { get; set; }
        public string WorkingDirectory { get; set; }
        public string Target { get; set; }
        public string StandardOutput { get; private set; }
        public string StandardError { get; private set; }

        /// <returns>xbuild's exit code</returns>
        public int Build()
        {
            string tools = TargetVisualStudio == "2010" ? "4.0" : TargetVisualStudio;
            ProcessStartInfo start = new ProcessStartInfo("xbuild",
                String.Format("/nologo /t:{0} /toolsversion:{1} \"{2}\"", Target, tools, Project));
            start.WorkingDirectory = WorkingDirectory;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process build = Process.Start(start))
            {
                Task<string> error = build.StandardError.ReadToEndAsync();
                StandardOutput = build.StandardOutput.ReadToEnd();
                StandardError = error.Result;
                build.WaitForExit();
                return build.ExitCode;
            }
        }
    }
}
