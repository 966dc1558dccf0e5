/*
 * MachineThread runs one background thread for a machine. It takes tasks from the MachineInfo's
 * queue under a lock on that queue and sends each to the machine's controller, logging a failed
 * call and going on to the next task. Stop only clears a flag, so the thread ends at its next
 * check, after any task it is sending. MachineLock hands out one lock object per machine name.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.SPOT.Automation.Common;
using Microsoft.SPOT.Automation.System.Common;

namespace ServiceController
{
    /// <summary>
    /// Hands the tasks queued for one machine, in order, to its machine controller.
    /// </summary>
    class MachineThread
    {
        private MachineInfo m_Info;
        private volatile bool m_Running = true;

        public MachineThread(MachineInfo info)
        {
            m_Info = info;
            Thread thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            m_Running = false;
        }

        private void Run()
        {
            while (m_Running)
            {
                TaskInfo task = null;
                lock (m_Info.m_TaskQueue)
                {
                    // The lock is held only to dequeue, so other threads can queue tasks while one
                    // is being sent.
                    if (m_Info.m_TaskQueue.Count > 0)
                    {
                        task = m_Info.m_TaskQueue.Dequeue();
                    }
                }
                if (task == null)
                {
                    // ExecuteTask queues without a signal, so the queue is polled.
                    Thread.Sleep(100);
                    continue;
                }

                try
                {
                    // A task whose call throws is logged and not queued again.
                    m_Info.m_Controller.ExecuteTask(task);
                }
                catch (Exception ex)
                {
                    LogUtil.WriteError(ServiceControllerImpl.Log, String.Format("Error sending task \"{0}\" to Machine Controller {1}", task.Description, m_Info.m_MachineName), ex);
                }
            }
        }
    }

    /// <summary>
    /// One lock object for each machine name.
    /// </summary>
    static class MachineLock
    {
        private static Dictionary<string, Object> m_Locks = new Dictionary<string, Object>();

        public static Object GetMachineLock(string machineName)
        {
            lock (m_Locks)
            {
                Object machLock;
                // A lock is created on first request and kept for the life of the process; names
                // are compared case-sensitively, so names differing in case get different locks.
                if (!m_Locks.TryGetValue(machineName, out machLock))
                {
                    machLock = new Object();
                    m_Locks.Add(machineName, machLock);
                }
                return machLock;
            }
        }
    }
}
