/*
 * Runs the automation service. On start it loads the main project file, opens the Application
 * event log under the service's name, serves ServiceControllerImpl over HTTP on the project's
 * ServiceControllerPort, registers an AutomationEventHandler for each HandlerInfo item with the
 * event queue, and then replays any queue saved beside the project file. On stop it clears
 * m_running and calls ServiceControllerImpl's DisconnectAll.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.ServiceProcess;
using Microsoft.Build.BuildEngine;
using Microsoft.SPOT.Automation.Common;

namespace ServiceController
{
    /// <summary>
    /// The service: serves ServiceControllerImpl over HTTP remoting and loads the event handlers
    /// of the main project file.
    /// </summary>
    class MFServiceController : ServiceBase
    {
        public EventLog m_log;
        public string m_QueueFile;
        public volatile bool m_running = false;

        public MFServiceController()
        {
            ServiceName = "MFServiceController";
            // Instance is whichever MFServiceController was constructed last; ServiceUpdate stops
            // the service through it.
            m_Instance = this;
        }

        public static MFServiceController Instance
        {
            get { return m_Instance; }
        }

        protected override void OnStart(string[] args)
        {
            // Must come first: the port, the handlers and the queue file's folder below all come
            // from the loaded project.
            ProjectLoader.Load();

            if (!EventLog.SourceExists(ServiceName))
            {
                EventLog.CreateEventSource(ServiceName, "Application");
            }
            m_log = new EventLog("Application", ".", ServiceName);
            m_running = true;

            // A port property that is missing or not a number makes int.Parse throw out of
            // OnStart.
            int port = int.Parse(ProjectLoader.MainProject.GetEvaluatedProperty("ServiceControllerPort"));
            ChannelServices.RegisterChannel(new HttpChannel(port), false);
            // Sets ServiceControllerImpl.Instance before the first remote call creates the served one.
            new ServiceControllerImpl();
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(ServiceControllerImpl),
                "ServiceControllerService.soap", WellKnownObjectMode.Singleton);

            foreach (BuildItem item in ProjectLoader.MainProject.GetEvaluatedItemsByName("HandlerInfo"))
            {
                try
                {
                    AutomationEventHandler handler = new AutomationEventHandler();
                    handler.BuildItem = item;
                    EventQueue.Instance.Register(handler);
                }
                catch (Exception ex)
                {
                    // A handler that fails to build is logged with its item spec and skipped, and
                    // the remaining items still load.
                    LogUtil.WriteError(m_log, String.Format("Event handler \"{0}\" was not loaded", item.FinalItemSpec), ex);
                }
            }

            m_QueueFile = Path.Combine(Path.GetDirectoryName(ProjectLoader.MainProjectFile), "EventQueue.dat");
            if (File.Exists(m_QueueFile))
            {
                // Restored only after the handlers are registered, so the saved events find their
                // handlers; Restore then deletes the file.
                EventQueue.Instance.Restore(m_QueueFile);
            }
            LogUtil.WriteInformation(m_log, "Service controller started on port " + port);
        }

        protected override void OnStop()
        {
            m_running = false;
            ServiceControllerImpl.Instance.DisconnectAll();
        }

        private static MFServiceController m_Instance = null;
    }
}
