using System.IO;
using Microsoft.Build.BuildEngine;

namespace ServiceController
{
    /// <summary>
    /// Holds the main project file, which sets the service's ports, the update folders and the
    /// event handlers.
    /// </summary>
    static class ProjectLoader
    {
        /// <summary>
        /// AutomationSystem.proj beside the service's exe.
        /// </summary>
        public static string MainProjectFile = Path.Combine(
            Path.GetDirectoryName(typeof(ProjectLoader).Assembly.Location), "AutomationSystem.proj");

        private static Project m_MainProject = null;

        public static Project MainProject
        {
            get { return m_MainProject; }
        }

        public static void Load()
        {
            Project project = new Project(new Engine());
            project.Load(MainProjectFile);
            m_MainProject = project;
        }
    }
}
