using System;
using System.Collections.Generic;
using Microsoft.SPOT.Automation.System.Common;
using System.Threading;
using System.Runtime.Remoting;
using System.Diagnostics;
using System.Runtime.Remoting.Lifetime;
using System.Net;
using Microsoft.SPOT.Automation.Common;

namespace ServiceController
{
    /// <summary>
    /// A remoting object for machine controllers. The constructor stores the instance created
    /// inside the service's AppDomain so static code can reach it through Instance.
    /// </summary>
    class ServiceControllerImpl : MarshalByRefObject, IServiceController
    {
        // we're basically just using this as a mechanism
        // to instantiate the static member from within
        // the AppDomain
        public ServiceControllerImpl()
        {
            m_Instance = this;
        }

        public static ServiceControllerImpl Instance
        {
            get{ return m_Instance; }
        }

        // accessible stuff
        static public bool ExecuteTask(string machine, TaskInfo info)
        {
            // Machine names are uppercased everywhere so dictionary keys match whatever case
            // callers use.
            machine = machine.ToUpper();

            MachineInfo minfo;
            lock (m_machineDictionary)
            {
                m_machineDictionary.TryGetValue(machine, out minfo);
            }

            // need to add this machine controller
            if (minfo == null)
            {
                try
                {
                    // An unknown machine is connected on demand; failures are logged inside, so
                    // the caller only sees false.
                    AddMachineControllerInternal(machine);
                }
                catch (Exception)
                {
                    // we've already logged it
                    return false;
                }

                lock (m_machineDictionary)
                {
                    if (!m_machineDictionary.TryGetValue(machine, out minfo))
                        return false;
                }
            }

            // Add this task to the machine queue
            lock (minfo.m_TaskQueue)
            {
                minfo.m_TaskQueue.Enqueue(info);
            }
           
            return true;
        }

        public void OnAutomationEvent(String eventType, MFEventArgs eventArgs)
        {
            // An "update" event is handled here and never queued; its args are ignored.
            if (eventType.ToLower() == "update")
            {
                // Signals to shut down the system, pull a new build, and restart.
                // So...first we save the state of the event queue so we can restore it on restarts
                OnUpdate(false);
            }
            else if (eventArgs == null)
            {
                LogUtil.WriteError(MFServiceController.Instance.m_log, 
                    "The event args for build event \"" + 
                    eventType + "\" were null.  The event will be ignored.", null);
            }
            else
            {
                EventQueue.Instance.Enqueue(eventType, eventArgs);
            }
        }

        /// <summary>
        /// Saves the state of the event queue, pulls a new copy of the build, and restarts
        /// the manager.
        /// </summary>
        private void OnUpdate(object argument)
        {
            bool backGround = (bool)argument;

            // The first call suspends the event queue and then does the slow work on a new thread,
            // so the remoting call returns quickly.
            if (!backGround)
            {
                // push the event queue to suspend mode
                // on another thread signal children to prepare for shutdown
                // once they are idle (no tasks queued) signal it is ok to go ahead
                // and save the queue to a file.
                // then pull the new version, overwrite the service binaries
                // and restart

                EventQueue.Instance.Suspend = true;
                Thread suspend = new Thread(new ParameterizedThreadStart(OnUpdate));
                suspend.Start(true);
            }
            else
            {
                LogUtil.WriteInformation(MFServiceController.Instance.m_log, "Updating Automation System");

                // first lets see if we need to update ourselves.
                if (!BuildSelf())
                {
                    // no need to throw the weights on the machine controllers if we are not building new
                    // versions of the system.
                    EventQueue.Instance.Suspend = false;
                    // If the build fails the queue resumes and machine controllers are never asked
                    // to update.
                    return;
                }

                // The dictionary stays locked while updates are sent; ExecuteTask adds no
                // machines then, because only known keys are used.
                lock (m_machineDictionary)
                {
                    // send the update command to all machine controllers
                    TaskInfo info = new TaskInfo(string.Format(@"\\{0}\{1}", Environment.MachineName, ProjectLoader.MainProject.GetEvaluatedProperty("BuildUpdateShare")));
                    info.Type = "update";
                    foreach(KeyValuePair<string, MachineInfo> kvp in m_machineDictionary)
                    {
                        LogUtil.WriteInformation(MFServiceController.Instance.m_log, string.Format("Sending update command to machine controller on {0}", kvp.Value.m_MachineName));
                        ExecuteTask(kvp.Value.m_MachineName, info);
                    }
                }
                
                // Now wait for all the machine controllers to complete their current task list and notify
                // their status other than available
                bool busyMachine = true;
                LogUtil.WriteInformation(MFServiceController.Instance.m_log, "Draining machine controller queues");
                // Waits until every controller has left Available and emptied its queue, checking
                // once a second. There is no timeout, so a controller that never changes state
                // stalls the update for good.
                while (busyMachine)
                {
                    busyMachine = false;
                    // Let the queues drain...
                    Thread.Sleep(1000);

                    lock (m_machineDictionary)
                    {
                        foreach (KeyValuePair<string, MachineInfo> kvp in m_machineDictionary)
                        {
                            int count = 0;
                            lock (kvp.Value.m_TaskQueue)
                            {
                                count = kvp.Value.m_TaskQueue.Count;
                            }

                            if (kvp.Value.m_MCStatus == IMachineControllerStatus.Available || count != 0)
                            {
                                busyMachine = true;
                            }
                        }
                    }
                }

                try
                {
                    // save state to a file
                    LogUtil.WriteInformation(MFServiceController.Instance.m_log, "Saving the event queue to disk");
                    // The queue is saved only after the drain, so events raised while suspended are
                    // part of what gets restored.
                    EventQueue.Instance.Save(MFServiceController.Instance.m_QueueFile);

                    // pull new build, overwrite OldInstall and restart service
                    ServiceUpdate.Update(ProjectLoader.MainProject.GetEvaluatedProperty("BuildUpdateDrop"));
                }
                catch (Exception ex)
                {
                    // if that fails we are kind of hosed ... can't restart self, can't restart machine controllers...
                    // from now on, you have to update manually
                    LogUtil.WriteError(MFServiceController.Instance.m_log, "Exception occurred during update process.  Update should be performed manually", ex);
                }

                // Resumes even after a failed update, so the service keeps working on the old
                // binaries.
                EventQueue.Instance.Suspend = false;
            }
        }

        /// <summary>
        /// Syncs the automation source root and rebuilds the automation tools.  The build log
        /// is written to the temp directory.
        /// </summary>
        /// <returns>true if the build succeeded</returns>
        private bool BuildSelf()
        {
            try
            {
                string depotRootSync = ProjectLoader.MainProject.GetEvaluatedProperty("BuildUpdateRoot");

                // grab the latest source
                SourceDepotExec.Sync("...", depotRootSync);

                // build the main installer project
                MSBuildProcess build = new MSBuildProcess();
                build.Project = ProjectLoader.MainProject.GetEvaluatedProperty("BuildUpdateProject");
                build.TargetVisualStudio = "2010";
                build.WorkingDirectory = depotRootSync;
                // force a rebuild in case a project didn't detect a change to a .h file
                build.Target = "Rebuild";

                int result = build.Build();
                string buildFile = (Environment.GetEnvironmentVariable("temp") + "\\AutomationSystemBuild.log");
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(buildFile, false))
                {
                    sw.WriteLine("Standard Output\r\n");
                    sw.Write(build.StandardOutput);
                    sw.WriteLine("\r\n\r\nStandard Error\r\n");
                    sw.Write(build.StandardError);
                    sw.Close();
                }

                LogUtil.WriteInformation(MFServiceController.Instance.m_log,
                    string.Format(
                    "Automation Tools Build returned {0}.\r\nLog file is saved at {1}",
                    result, buildFile));

                // Only exit code 0 counts as success; the log file is written either way.
                return result == 0;
            }
            catch (Exception ex)
            {
                LogUtil.WriteError(MFServiceController.Instance.m_log, "Exception building automation tools", ex);
                return false;
            }
        }

        public void AddMachineController(string machineName)
        {
            AddMachineControllerInternal(machineName);
        }

        static private void AddMachineControllerInternal(string machineName)
        {
           machineName = machineName.ToUpper();

            // A per-machine lock stops two connects for the same machine from racing, while other
            // machines can connect at the same time.
            Object machLock = MachineLock.GetMachineLock(machineName);
            lock (machLock)
            {
                if (!MFServiceController.Instance.m_running)
                    throw new Exception("MFServiceController is shutting down");

                LogUtil.WriteInformation(MFServiceController.Instance.m_log, string.Format("Machine Controller \"{0}\" connecting", machineName));

                // add new MachineController
                // first check to see if we have a loopback
                bool hasKey = false;
                lock (m_machineDictionary)
                {
                    hasKey = m_machineDictionary.ContainsKey(machineName);
                }

                // A controller that reconnects while still listed is tested with a loopback task;
                // if it cannot be queued, the old entry is dropped and a new one is made.
                if (hasKey)
                {
                    // try sending a loop task
                    TaskInfo info = new TaskInfo(null);
                    info.Assembly = "Microsoft.SPOT.Automation.System.Common.dll";
                    info.Type = "LoopbackTask";
                    bool pass = false;
                    try
                    {
                        pass = ExecuteTask(machineName, info);
                        if (pass)
                        {
                            LogUtil.WriteInformation(MFServiceController.Instance.m_log, string.Format("Machine Controller \"{0}\" already connected and passed loopback test", machineName));
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.WriteError(MFServiceController.Instance.m_log, string.Format("Error performing loop back test on {0}", machineName), ex);
                    }

                    // Until we have a better way to figure if this is a problem
                    // we'll kick the client off ... just in case
                    LogUtil.WriteInformation(MFServiceController.Instance.m_log, string.Format("Machine Controller \"{0}\" already connected.  Did not pass loopback test", machineName));
                    RemoveMachineControllerInternal(machineName);
                }

                IPAddress ipAddress = null;
                if (machineName == Environment.MachineName.ToUpper())
                {
                    // loopback
                    ipAddress = IPAddress.Parse("127.0.0.1");
                }
                else
                {
                    // find the first IP v 4 address
                    IPAddress[] ipAddresses = new IPAddress[0];
                    try
                    {
                        ipAddresses = Dns.GetHostAddresses(machineName);
                    }
                    catch (System.Net.Sockets.SocketException)
                    {
                        // a name that doesn't resolve has no address, which is logged below
                    }
                    // Only IPv4 is accepted, and the first IPv4 address found is used.
                    foreach (IPAddress ip in ipAddresses)
                    {
                        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            ipAddress = ip;
                            break;
                        }
                    }
                }

                if (ipAddress == null)
                {
                    Exception ex = new Exception("Unable to find IP4 host address for " + machineName);
                    LogUtil.WriteError(MFServiceController.Instance.m_log, string.Format("Error acquiring IP4 host address for {0}", machineName), ex);
                    throw ex;
                }

                IMachineController controller = null;
                try
                {
                    // use the ipv4 address to make sure we hook up through ipv4
                    // note:  the endpoint will have to change depending on the build and environment
                    WellKnownClientTypeEntry entry = new WellKnownClientTypeEntry(typeof(IMachineController),
                            "http://" + ipAddress.ToString() + ":" + ProjectLoader.MainProject.GetEvaluatedProperty("MachineControllerPort") + "/MachineControllerService.soap");
                    controller = (IMachineController)Activator.GetObject(typeof(IMachineController),
                        entry.ObjectUrl);
                }
                catch (Exception ex)
                {
                    LogUtil.WriteError(MFServiceController.Instance.m_log, string.Format("Error activating Machine Controller for {0}", machineName), ex);
                    throw ex;
                }

                MachineInfo minfo = new MachineInfo(machineName, controller);
                // Started is the status from the moment of adding until the controller reports its
                // own status.
                minfo.m_MCStatus = IMachineControllerStatus.Started;

                MachineThread thread = new MachineThread(minfo);
                minfo.m_Thread = thread;
                lock (m_machineDictionary)
                {
                    m_machineDictionary.Add(machineName, minfo);
                    LogUtil.WriteInformation(MFServiceController.Instance.m_log, "Successfully added Machine Controller " + machineName);
                }
            }
        }

        /// <summary>
        /// Marks the entry ShuttingDown and stops its thread before removing it, with the
        /// dictionary locked throughout.
        /// </summary>
        static public void RemoveMachineControllerInternal(string machineName)
        {
            machineName = machineName.ToUpper();
            lock (m_machineDictionary)
            {
                if (m_machineDictionary.ContainsKey(machineName))
                {
                    m_machineDictionary[machineName].m_MCStatus = IMachineControllerStatus.ShuttingDown;
                    m_machineDictionary[machineName].m_Thread.Stop();
                    m_machineDictionary.Remove(machineName);
                    LogUtil.WriteInformation(MFServiceController.Instance.m_log, "Successfully removed Machine Controller " + machineName);
                }
            }

        }
        public void RemoveMachineController(string machineName)
        {
            RemoveMachineControllerInternal(machineName);
        }

        internal void DisconnectAll()
        {
            LogUtil.WriteInformation(MFServiceController.Instance.m_log, string.Format("Disconnecting {0} Machine Controllers", m_machineDictionary.Count));

            lock (m_machineDictionary)
            {
                foreach (string key in m_machineDictionary.Keys)
                {
                    try
                    {
                        // Each controller is stopped on its own, so one failure does not keep the
                        // rest from disconnecting.
                        m_machineDictionary[key].m_Thread.Stop();
                        m_machineDictionary[key].m_Controller.Disconnect();
                    }
                    catch (Exception ex)
                    {
                        LogUtil.WriteError(MFServiceController.Instance.m_log, string.Format("Error disconnectiong Machine Controller {0}", key), ex);
                    }
                }
                m_machineDictionary.Clear();
            }
        }

        static public EventLog Log
        {
            get { return MFServiceController.Instance.m_log; }
        }

        // Internal Stuff
        private static Dictionary<string, MachineInfo> m_machineDictionary = new Dictionary<string, MachineInfo>();

        /// <summary>
        /// Statuses from unknown machines are dropped. This write takes the dictionary lock, as the
        /// drain loop in OnUpdate does when it reads it.
        /// </summary>
        public void UpdateMachineController(String machine, IMachineControllerStatus status)
        {
            machine = machine.ToUpper();
            lock (m_machineDictionary)
            {
                if (m_machineDictionary.ContainsKey(machine))
                {
                    m_machineDictionary[machine].m_MCStatus = status;
                }
            }
        }

        private static ServiceControllerImpl m_Instance = null;
    }

    class MachineInfo
    {
        public MachineThread m_Thread;
        public IMachineController m_Controller;
        public string m_MachineName;
        public Queue<TaskInfo> m_TaskQueue = new Queue<TaskInfo>();
        /// <summary>
        /// ShuttingDown is the default until AddMachineControllerInternal sets Started.
        /// </summary>
        public IMachineControllerStatus m_MCStatus = IMachineControllerStatus.ShuttingDown;

        public MachineInfo(string machineName, IMachineController controller)
        {
            m_Controller = controller;
            m_MachineName = machineName;
        }
    }

}
